using System;
using System.IO;
using System.IO.Compression;
using System.Collections.Generic;

using System.Linq;
using System.Threading;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Shapes;

using System.Security.Cryptography;

using ccTalk;
using HID;

using CPIUserSoftwareLicence;
using System.ServiceProcess;

using CR5000ControlWPF.Properties;

namespace CR5000ControlWPF
{
    /// <summary>
    /// Interaction logic for scriptedview.xaml
    /// </summary>
    public partial class scriptedview : Window
    {
        private statusMessage readBuildCode(int deviceID)
        {
            statusMessage status = new statusMessage();
            string t = _cct.getPeripheralBuildCode((peripheralTypes)deviceID);

            // An empty build code counts as a failed read.
            if (t.Length > 0)
            {
                status = createBGWTaskEntry(string.Format("{0} Build Code: {1}", getPeripheralDescription(deviceID), t), scriptTaskResult.pass, true);
            }
            else
            {
                status = createBGWTaskEntry(string.Format("{0} Build Code could not be determined", getPeripheralDescription(deviceID)), scriptTaskResult.fail, true);
            }

            return status;
        }

        private statusMessage sendPoll()
        {
            statusMessage status = new statusMessage();


            // Pass only when the poll is acknowledged.
            if (_cct.sendPoll())
            {
                status = createBGWTaskEntry("Poll response: ACK", scriptTaskResult.pass, true);
            }
            else
            {
                status = createBGWTaskEntry(string.Format("{0} did not respond to poll", _productName), scriptTaskResult.fail, true);
            }

            return status;
        }

        private void readRetailFaultCode()
        {
            string faultMessageResponse = string.Empty;

            ccTalk.ccTalkRetailFaultCode rcc = _cct.requestRetailFaultCode();

            faultMessageResponse = rcc.translateFaultCode(Properties.Resources.xyzFaultCodes);
            // Reported as not_applicable whatever the code says, so this step never fails the
            // script.
            reportDirectProgress(createBGWTaskEntry(string.Format("Self Test Response: {0}", faultMessageResponse), scriptTaskResult.not_applicable, true));
        }

        private void readFatalNonFatalFaultCodes()
        {
            ccTalk.ccTalkRetailFaultCode rcc = _cct.requestRetailFaultCode();

            reportDirectProgress(createBGWTaskEntry(string.Format("{0} Fatal/Non-Fatal Fault Analysis", _productName), scriptTaskResult.not_applicable, true));
            // Any non-zero x, y or z value counts as a fatal fault, and that same response is then
            // translated for the message.
            if ((rcc.xValue + rcc.yValue + rcc.zValue) > 0)
            {
                reportDirectProgress(createBGWTaskEntry(string.Format("Fatal Fault Detected: {0}", rcc.translateFaultCode(Properties.Resources.xyzFaultCodes)), scriptTaskResult.fail, true));
            }
            else
            {
                reportDirectProgress(createBGWTaskEntry("No fatal faults detected", scriptTaskResult.pass, true));
            }

            List<string> nonFatalFaults = new List<string>();
            ccTalk.ccTalkNonFatalFaultCodes nfrc = _cct.requestNonFaultCodes();

            bool bNonZeroValues = false;
            // The raw values are checked first; translation is only done when at least one value
            // is non-zero.
            foreach (int val in nfrc.xValues)
            {
                if (val > 0)
                {
                    bNonZeroValues = true;
                }
            }

            if (bNonZeroValues)
            {
                // The list translated here comes from a second request to the device, not from
                // nfrc.
                foreach (string s in _cct.requestNonFaultCodes().translateFaultCodes(Properties.Resources.xyzFaultCodes))
                {
                    // Entries ending in "OK", in any case, are healthy. Each entry must have at
                    // least two characters, or Substring throws ArgumentOutOfRangeException.
                    if (s.Substring(s.Length - 2, 2).ToUpper() != "OK")
                    {
                        nonFatalFaults.Add(string.Format("Non-Fatal Fault: {0}", s));
                    }
                }

                if (nonFatalFaults.Count > 0)
                {
                    foreach (string s in nonFatalFaults)
                    {
                        reportDirectProgress(createBGWTaskEntry(s, scriptTaskResult.fail, true));
                    }
                }
            }


        }

        private statusMessage displayActivityRegister()
        {
            return createBGWTaskEntry(_cct.getActivityRegister().currentStatusSummary, scriptTaskResult.not_applicable, true);
        }

        private statusMessage displayOptoStates()
        {
            return createBGWTaskEntry(_cct.requestOptoStates().currentStatusSummary, scriptTaskResult.not_applicable, true);
        }

        private statusMessage displayInputLines()
        {
            return createBGWTaskEntry(_cct.requestInputStates().currentStatusSummary, scriptTaskResult.not_applicable, true);
        }


        /// <summary>
        /// Reset the device, cater for fatal condition where controller waits indefinitely during initialisation
        /// </summary>
        private void performReset()
        {
            // Three stages follow in order: the device must drop off within 2 s, reappear within
            // 30 s, then clear its initialising flag within __INIT_MAX_SECONDS. A failure at any
            // stage skips the later ones. Nothing at all is reported when the reset command itself
            // is not accepted.
            if (_cct.resetDevice())
            {
                reportDirectProgress(createBGWTaskEntry("Resetting device...", scriptTaskResult.not_applicable, true));

                bool connected = false;

                DateTime maxTime = DateTime.Now.AddMilliseconds(2000);

                // wait for a few seconds (coded to max wait of 2 sec before moving on) before expecting a device disconnect
                do
                {
                    // Presence is re-checked back to back without pausing for up to 2 s. If the
                    // device still answers when the window closes, the reset is reported as
                    // failed.
                    connected = checkDevicePresent(false);
                }
                while (connected && DateTime.Now < maxTime);

                if (!connected)
                {
                    // expected as a device reset results in a direct disconnect
                    reportDirectProgress(createBGWTaskEntry("Device has been disconnected", scriptTaskResult.not_applicable, true));

                    // wait for up to 30 seconds for a device to reconnect
                    maxTime = DateTime.Now.AddMilliseconds(30000);

                    do
                    {
                        System.Threading.Thread.Sleep(1000);
                        // Each attempt looks the device up again by its stored serial number and,
                        // on success, replaces _cct. The first attempt comes 1 s after the
                        // disconnect is seen.
                        connected = initDeviceResetAlternative();
                    }
                    while (!connected && DateTime.Now < maxTime);

                    if (connected)
                    {
                        reportDirectProgress(createBGWTaskEntry("Device reset has completed", scriptTaskResult.pass, true));

                        ccTalk.ccTalkActivityRegister car = null;

                        // allow until max of init timeout value for the device to leave the initialisation state
                        maxTime = DateTime.Now.AddSeconds(__INIT_MAX_SECONDS);
                        do
                        {
                            System.Threading.Thread.Sleep(1000);
                            car = _cct.getActivityRegister();
                            // In this loop connected means still initialising. Leaving the loop
                            // with it false means initialisation finished; with it true the time
                            // limit ran out. The do-while reads the register at least once, so car
                            // is set before the checks below use it.
                            connected = car.recyclerInitialising;
                        }
                        while (connected && DateTime.Now < maxTime);

                        if (!connected)
                        {
                            reportDirectProgress(createBGWTaskEntry("Device has initialised", scriptTaskResult.pass, true));

                            if (car.faultCondition)
                            {
                                reportDirectProgress(createBGWTaskEntry("Failed to reset device - fault detected on restart", scriptTaskResult.fail, true));
                                reportDirectProgress(createBGWTaskEntry(car.currentStatusSummary, scriptTaskResult.not_applicable, true));
                                reportDirectProgress(createBGWTaskEntry(_cct.requestInputStates().currentStatusSummary, scriptTaskResult.not_applicable, true));
                                reportDirectProgress(createBGWTaskEntry(_cct.requestOptoStates().currentStatusSummary, scriptTaskResult.not_applicable, true));

                                //THIS IS WHERE ISSUES WITH THE FIRMWARE QUALITY ARE DISPLAYED
                                if (car.reserved6) reportDirectProgress(createBGWTaskEntry(getDiagnosticOutput(), scriptTaskResult.not_applicable, true));

                            }
                        }
                        else
                        {
                            reportDirectProgress(createBGWTaskEntry("Failed to reset device - initialisation did not finish within time limit", scriptTaskResult.fail, true));
                            reportDirectProgress(createBGWTaskEntry(car.currentStatusSummary, scriptTaskResult.not_applicable, true));
                            reportDirectProgress(createBGWTaskEntry(_cct.requestInputStates().currentStatusSummary, scriptTaskResult.not_applicable, true));
                            reportDirectProgress(createBGWTaskEntry(_cct.requestOptoStates().currentStatusSummary, scriptTaskResult.not_applicable, true));

                            //THIS IS WHERE ISSUES WITH THE FIRMWARE QUALITY ARE DISPLAYED
                            if (car.reserved6) reportDirectProgress(createBGWTaskEntry(getDiagnosticOutput(), scriptTaskResult.not_applicable, true));

                        }
                    }
                    else
                    {
                        reportDirectProgress(createBGWTaskEntry("Failed to reset device - device did not reconnect", scriptTaskResult.fail, true));
                    }
                }
                else
                {
                    reportDirectProgress(createBGWTaskEntry("Failed to reset device - device did not disconnect", scriptTaskResult.fail, true));
                }
            }
        }

        private void performResetIgnoreResult()
        {
            // Same stages and limits as performReset, but every failure is reported as
            // not_applicable rather than fail. A fault condition after initialising is not
            // examined.
            if (_cct.resetDevice())
            {
                reportDirectProgress(createBGWTaskEntry("Resetting device...", scriptTaskResult.not_applicable, true));

                bool connected = false;

                DateTime maxTime = DateTime.Now.AddMilliseconds(2000);

                // wait for a few seconds (coded to max wait of 2 sec before moving on) before expecting a device disconnect
                do
                {
                    connected = checkDevicePresent(false);
                }
                while (connected && DateTime.Now < maxTime);
                

                if (!connected)
                {
                    // expected as a device reset results in a direct disconnect
                    reportDirectProgress(createBGWTaskEntry("Device has been disconnected", scriptTaskResult.not_applicable, true));

                    // wait for up to 30 seconds for a device to reconnect
                    maxTime = DateTime.Now.AddMilliseconds(30000);

                    do
                    {
                        System.Threading.Thread.Sleep(1000);
                        connected = initDeviceResetAlternative();
                    }
                    while (!connected && DateTime.Now < maxTime);

                    if (connected)
                    {
                        reportDirectProgress(createBGWTaskEntry("Device reset has completed", scriptTaskResult.pass, true));

                        ccTalk.ccTalkActivityRegister car = null;

                        // allow until max of init timeout value for the device to leave the initialisation state
                        maxTime = DateTime.Now.AddSeconds(__INIT_MAX_SECONDS);
                        do
                        {
                            System.Threading.Thread.Sleep(1000);
                            car = _cct.getActivityRegister();
                            // As in performReset, connected here means still initialising.
                            connected = car.recyclerInitialising;
                        }
                        while (connected && DateTime.Now < maxTime);

                        if (!connected)
                        {
                            reportDirectProgress(createBGWTaskEntry("Device has initialised", scriptTaskResult.pass, true));

                            // ignore fault condition as likely to appear at this stage if doors are open etc.
                        }
                        else
                        {
                            reportDirectProgress(createBGWTaskEntry("Failed to reset device - device did not completely initialisation within limit", scriptTaskResult.not_applicable, true));
                        }
                    }
                    else
                    {
                        reportDirectProgress(createBGWTaskEntry("Failed to reset device - device did not reconnect", scriptTaskResult.not_applicable, true));
                    }
                }
                else
                {
                    reportDirectProgress(createBGWTaskEntry("Failed to reset device - device did not disconnect", scriptTaskResult.not_applicable, true));
                }
            }
        }

        private void waitForReset()
        {
            // No reset command is sent and the disconnect stage is skipped. This starts straight
            // away by waiting up to 20 s for the device to reappear, then applies the same
            // initialisation and fault checks as performReset.
            reportDirectProgress(createBGWTaskEntry("Resetting device...", scriptTaskResult.not_applicable, true));

            bool connected = false;
            DateTime maxTime = DateTime.Now.AddMilliseconds(2000);


            maxTime = DateTime.Now.AddMilliseconds(20000);

            do
            {
                System.Threading.Thread.Sleep(1000);
                connected = initDeviceResetAlternative();
            }
            while (!connected && DateTime.Now < maxTime);

            if (connected)
            {
                reportDirectProgress(createBGWTaskEntry("Device reset has completed", scriptTaskResult.pass, true));

                ccTalk.ccTalkActivityRegister car = null;

                // allow until max of init timeout value for the device to leave the initialisation state
                maxTime = DateTime.Now.AddSeconds(__INIT_MAX_SECONDS);
                do
                {
                    System.Threading.Thread.Sleep(1000);
                    car = _cct.getActivityRegister();
                    // As in performReset, connected here means still initialising.
                    connected = car.recyclerInitialising;
                }
                while (connected && DateTime.Now < maxTime);

                if (!connected)
                {
                    reportDirectProgress(createBGWTaskEntry("Device has initialised", scriptTaskResult.pass, true));

                    if (car.faultCondition)
                    {
                        reportDirectProgress(createBGWTaskEntry("Failed to reset device - fault detected on restart", scriptTaskResult.fail, true));
                        reportDirectProgress(createBGWTaskEntry(car.currentStatusSummary, scriptTaskResult.not_applicable, true));
                        reportDirectProgress(createBGWTaskEntry(_cct.requestInputStates().currentStatusSummary, scriptTaskResult.not_applicable, true));
                        reportDirectProgress(createBGWTaskEntry(_cct.requestOptoStates().currentStatusSummary, scriptTaskResult.not_applicable, true));
                        //THIS IS WHERE ISSUES WITH THE FIRMWARE QUALITY ARE DISPLAYED
                        if (car.reserved6) reportDirectProgress(createBGWTaskEntry(getDiagnosticOutput(), scriptTaskResult.not_applicable, true));
                    }
                }
                else
                {
                    reportDirectProgress(createBGWTaskEntry("Failed to reset device - initialisation did not finish within time limit", scriptTaskResult.fail, true));
                    reportDirectProgress(createBGWTaskEntry(car.currentStatusSummary, scriptTaskResult.not_applicable, true));
                    reportDirectProgress(createBGWTaskEntry(_cct.requestInputStates().currentStatusSummary, scriptTaskResult.not_applicable, true));
                    reportDirectProgress(createBGWTaskEntry(_cct.requestOptoStates().currentStatusSummary, scriptTaskResult.not_applicable, true));
                    //THIS IS WHERE ISSUES WITH THE FIRMWARE QUALITY ARE DISPLAYED
                    if (car.reserved6) reportDirectProgress(createBGWTaskEntry(getDiagnosticOutput(), scriptTaskResult.not_applicable, true));
                }
            }
            else
            {
                reportDirectProgress(createBGWTaskEntry("Failed to reset device - device did not reconnect", scriptTaskResult.fail, true));
            }
        }

        private void waitForResetIgnoreResult()
        {
            // Same as waitForReset, but failures are reported as not_applicable, and a fault after
            // initialising gets only its message, without the register, input and opto dumps.
            reportDirectProgress(createBGWTaskEntry("Resetting device...", scriptTaskResult.not_applicable, true));

            bool connected = false;
            DateTime maxTime = DateTime.Now.AddMilliseconds(2000);


            maxTime = DateTime.Now.AddMilliseconds(20000);

            do
            {
                System.Threading.Thread.Sleep(1000);
                connected = initDeviceResetAlternative();
            }
            while (!connected && DateTime.Now < maxTime);

            if (connected)
            {
                reportDirectProgress(createBGWTaskEntry("Device reset has completed", scriptTaskResult.pass, true));

                ccTalk.ccTalkActivityRegister car = null;

                // allow until max of init timeout value for the device to leave the initialisation state
                maxTime = DateTime.Now.AddSeconds(__INIT_MAX_SECONDS);
                do
                {
                    System.Threading.Thread.Sleep(1000);
                    car = _cct.getActivityRegister();
                    // As in performReset, connected here means still initialising.
                    connected = car.recyclerInitialising;
                }
                while (connected && DateTime.Now < maxTime);

                if (!connected)
                {
                    reportDirectProgress(createBGWTaskEntry("Device has initialised", scriptTaskResult.pass, true));

                    if (car.faultCondition)
                        reportDirectProgress(createBGWTaskEntry("Failed to reset device - fault detected on restart", scriptTaskResult.not_applicable, true));
                }
                else
                {
                    reportDirectProgress(createBGWTaskEntry("Failed to reset device - initialisation did not finish within time limit", scriptTaskResult.not_applicable, true));
                }
            }
            else
            {
                reportDirectProgress(createBGWTaskEntry("Failed to reset device - device did not reconnect", scriptTaskResult.not_applicable, true));
            }
        }

        /// <summary>
        /// In the case where a controller but where the controller looses communications before uploading a new image
        /// the application must try and find the device via its serial number at the comm port low level
        /// </summary>
        /// <returns>Result of the connection success/failure via the serial number already read</returns>
        private bool initDeviceResetAlternative()
        {
            bool result = false;

            // With no stored serial number there is nothing to search for, so this returns false
            // and leaves _cct untouched.
            if (Settings.Default.lastDeviceSerialNumber != string.Empty)
            {
                HID.HIDDeviceInfo cctalkDevice = clsCCTalkSupport.getDeviceBySerialNumber(Settings.Default.lastDeviceSerialNumber);
                if (cctalkDevice != null)
                {
                    HIDDevice d = new HIDDevice();
                    if (d.Open(cctalkDevice))
                    {
                        // On success the shared _cct is replaced by a connection on the newly
                        // opened device, so later calls go to the reconnected device.
                        _cct = new clsCCTalk(d);
                        reportDirectProgress(createBGWTaskEntry(string.Format("{0} Connected", _productName), scriptTaskResult.pass, true));
                        result = true;
                    }
                    else
                    {
                        // Failures are reported as not_applicable. This runs once per second
                        // inside the retry loops, and the callers report the overall pass or fail.
                        reportDirectProgress(createBGWTaskEntry(string.Format("Connect to {0} but failed to open for communication", _productName), scriptTaskResult.not_applicable, true));

                    }
                }
                else
                {
                    reportDirectProgress(createBGWTaskEntry(string.Format("Could not connect to {0}", _productName), scriptTaskResult.not_applicable, true));
                }
            }
            else
            {
                reportDirectProgress(createBGWTaskEntry(string.Format("Could not connect to {0} (No HID device identified for connection)", _productName), scriptTaskResult.not_applicable, true));

            }

            return result;
        }
        private bool checkPeripheralFitted(int deviceID)
        {
            // The device ID is cast straight to peripheralTypes, so callers pass the enum's
            // numeric value.
            return _cct.isPeripheralDeviceFitted((peripheralTypes)deviceID);
        }

        private void initCCTalk()
        {
            // _cct is cleared first, so it stays null whenever the lookup or the open fails, and
            // any later _cct call then throws NullReferenceException.
            _cct = null;

            if (Settings.Default.lastDeviceSerialNumber != string.Empty)
            {
                HID.HIDDeviceInfo cctalkDevice = clsCCTalkSupport.getDeviceBySerialNumber(Settings.Default.lastDeviceSerialNumber);
                if (cctalkDevice != null)
                {
                    HIDDevice d = new HIDDevice();
                    if (d.Open(cctalkDevice))
                    {
                        _cct = new clsCCTalk(d);
                    }
                }
            }
        }


        private int CountDeviceFirmwareInFolder(peripheralTypes DeviceType)
        {
            int iCount = 0;

            string s = string.Empty;

            // Hoppers share XCH and both denominators share XCD, so the count covers the files for
            // all of them together. These prefixes must match findLatestFirmwareRevisionFile for
            // the same device.
            switch (DeviceType)
            {
                case peripheralTypes.CONTROLLER:
                    s = "XCC";
                    break;

                case peripheralTypes.COIN_ACCEPTOR:
                    s = "XCV";
                    break;

                case peripheralTypes.HOPPER_1:
                    s = "XCH";
                    break;
                case peripheralTypes.HOPPER_2:
                    s = "XCH";
                    break;
                case peripheralTypes.HOPPER_3:
                    s = "XCH";
                    break;
                case peripheralTypes.HOPPER_4:
                    s = "XCH";
                    break;
                case peripheralTypes.DENOMINATOR_1:
                    s = "XCD";
                    break;
                case peripheralTypes.DENOMINATOR_2:
                    s = "XCD";
                    break;
                case peripheralTypes.DOOR:
                    s = "XCL";
                    break;

                default:
                    s = "XXX";
                    break;
            }

            if (Directory.Exists(_fwxSourceFolder))
            {
                // A missing folder gives 0, which doExactFirmwareUpgrade treats as a failure.
                iCount = Directory.GetFiles(_fwxSourceFolder, string.Format("{0}*S1*.bin", s)).Length;
            }

            return iCount;
        }

        private void doExactFirmwareUpgrade(int deviceID, bool ForceUpdate)
        {
            reportDirectProgress(createBGWTaskEntry(string.Format("Check if {0} firmware is set to specific version", getPeripheralDescription(deviceID)), scriptTaskResult.not_applicable, true));

            // first off, get any bootloader upgrades out of the way with the old method as these only need to be on occasions and usually accompany more recent controller upgrades
            if (deviceID == 1) bootloaderUpdate();

            bool bDeviceIsFitted = false;

            // The controller (ID 1) is always treated as fitted and goes on to programming without
            // asking isPeripheralDeviceFitted.
            if (deviceID == 1) bDeviceIsFitted = true;
            else bDeviceIsFitted = _cct.isPeripheralDeviceFitted((peripheralTypes)deviceID);


            if (bDeviceIsFitted)
            {
                string sCurrentVersion = _cct.getPeripheralFirmware((peripheralTypes)deviceID);
                DateTime maxTime = DateTime.Now.AddSeconds(__INIT_MAX_SECONDS);
                // An empty version string means the device has not answered yet, so this retries
                // every 500 ms until __INIT_MAX_SECONDS pass. If it is still empty afterwards, the
                // empty string is reported and parsed as it is.
                while(sCurrentVersion=="" && DateTime.Now < maxTime)
                {
                    System.Threading.Thread.Sleep(500);
                    sCurrentVersion = _cct.getPeripheralFirmware((peripheralTypes)deviceID);
                }
                reportDirectProgress(createBGWTaskEntry(string.Format("Current {0} firmware is {1}", getPeripheralDescription(deviceID), sCurrentVersion), scriptTaskResult.not_applicable, true));

                firmwareRevisionBreakdown fwCurrentVersion = new firmwareRevisionBreakdown(sCurrentVersion);
                // The target comes from the exact-match folder _fwxSourceFolder, not from
                // _fwSourceFolder, which doFirmwareUpradeIfRequired uses for minimum versions.
                firmwareRevisionBreakdown fwRequestedVersion = new firmwareRevisionBreakdown(findLatestFirmwareRevisionFile(_fwxSourceFolder, deviceID));


                if (fwRequestedVersion.deviceType == fwCurrentVersion.deviceType)
                {
                    int iCount = CountDeviceFirmwareInFolder(fwRequestedVersion.deviceType);

                    // Exactly one candidate file is required. With none,
                    // findLatestFirmwareRevisionFile has returned its default name; with several,
                    // the choice would rest on sort order. Both cases stop here with a fail.
                    if (iCount == 1)
                    {
                        // Any difference triggers programming, so this path also moves a device to
                        // an older version. ForceUpdate reprograms even an identical version.
                        if (fwCurrentVersion.comparableValue != fwRequestedVersion.comparableValue || ForceUpdate == true)
                        {

                            if (ForceUpdate == true && fwCurrentVersion.comparableValue == fwRequestedVersion.comparableValue)
                                reportDirectProgress(createBGWTaskEntry(string.Format("{0} Firmware Programming not required, but currently in Force Update mode. Please wait for programming to complete.", getPeripheralDescription(deviceID)), scriptTaskResult.not_applicable, true));
                            else
                                reportDirectProgress(createBGWTaskEntry(string.Format("{0} Firmware Programming is required. Please wait for programming to complete.", getPeripheralDescription(deviceID)), scriptTaskResult.not_applicable, true));

                            int iDelayAtStart = 0;

                            // Controller requires extra delay
                            if (deviceID == 1) iDelayAtStart = 6000;

                            // For device 2 only, the device is reset with failures ignored, polled
                            // for up to about 10 s, then left for a further 5 s before programming
                            // starts. A successful reconnect during the reset replaces _cct.
                            if (deviceID == 2)
                            {
                                performResetIgnoreResult();
                                pollLoop();
                                System.Threading.Thread.Sleep(5000);
                            } 



                            // The path is rebuilt from the folder, the parsed file name and .bin,
                            // so the name must come through firmwareRevisionBreakdown unchanged to
                            // point at the file that was counted.
                            ccTalk.firmwareProgramFeedback resultFirmwareProgramming = _cct.programDeviceFirmwareWithFeedback( System.IO.Path.Combine(_fwxSourceFolder, string.Format(@"{0}.bin", fwRequestedVersion.fileNameWithoutExtension)), (peripheralTypes)deviceID, iDelayAtStart, false);
                            if (resultFirmwareProgramming == firmwareProgramFeedback.OK)
                            {
                                // The arguments are given as new then old, and the placeholders
                                // are {2} then {1}, so the message reads from old to new.
                                reportDirectProgress(createBGWTaskEntry(string.Format("{0} Firmware programmed successfully from {2} to {1}", getPeripheralDescription(deviceID), fwRequestedVersion.fileNameWithoutExtension, fwCurrentVersion.fileNameWithoutExtension), scriptTaskResult.pass, true));

                                // wait for controller initialisation to complete
                                if (deviceID == 1)
                                {
                                    // force a recreation of the hid device reference
                                    initCCTalk();

                                    // initCCTalk has just rebuilt _cct from the stored serial
                                    // number, and leaves it null if the controller is not found.
                                    // Completion is waited for only when the start of
                                    // initialisation has been seen.
                                    if (waitForInitialisationToStart(false))
                                        waitForInitialisationToComplete();
                                }
                            }
                            else if (resultFirmwareProgramming == firmwareProgramFeedback.ERROR_AT_START)
                            {
                                reportDirectProgress(createBGWTaskEntry(string.Format("{0} Firmware failed to start progamming from {1} to {2}", getPeripheralDescription(deviceID), fwCurrentVersion.fileNameWithoutExtension, fwRequestedVersion.fileNameWithoutExtension), scriptTaskResult.fail, true));
                            }
                            else if (resultFirmwareProgramming == firmwareProgramFeedback.ERROR_IN_BLOCK)
                            {
                                reportDirectProgress(createBGWTaskEntry(string.Format("{0} Firmware failed during progamming of blocks from {1} to {2}", getPeripheralDescription(deviceID), fwCurrentVersion.fileNameWithoutExtension, fwRequestedVersion.fileNameWithoutExtension), scriptTaskResult.fail, true));
                            }
                            else if (resultFirmwareProgramming == firmwareProgramFeedback.ERROR_AT_END)
                            {
                                reportDirectProgress(createBGWTaskEntry(string.Format("{0} Firmware failed to finish progamming from {1} to {2}", getPeripheralDescription(deviceID), fwCurrentVersion.fileNameWithoutExtension, fwRequestedVersion.fileNameWithoutExtension), scriptTaskResult.fail, true));
                            }
                            else
                            {
                                reportDirectProgress(createBGWTaskEntry(string.Format("{0} Firmware failed to program from {1} to {2}", getPeripheralDescription(deviceID), fwCurrentVersion.fileNameWithoutExtension, fwRequestedVersion.fileNameWithoutExtension), scriptTaskResult.fail, true));
                            }
                        }
                        else
                        {
                            reportDirectProgress(createBGWTaskEntry(string.Format("{0} Firmware Programming not required. Already at required version and Force Update mode is disabled", getPeripheralDescription(deviceID)), scriptTaskResult.pass, true));
                        }
                    }
                    else
                    {
                        reportDirectProgress(createBGWTaskEntry(string.Format("There are {0} versions of firmware for {1} in Specific Match Folder ({2}). Please remove all unnecesary files before trying again.", iCount, getPeripheralDescription(deviceID), _fwxSourceFolder), scriptTaskResult.fail, true));
                    }

                }
                else
                {
                    reportDirectProgress(createBGWTaskEntry(string.Format("{0} Specific Firmware Check failed: Device types do not match", getPeripheralDescription(deviceID)), scriptTaskResult.fail, true));
                }

            }
            else
            {
                reportDirectProgress(createBGWTaskEntry(string.Format("{0} is not fitted - cannot consider for firmware programming", getPeripheralDescription(deviceID)), scriptTaskResult.fail, true));
                reportDirectProgress(createBGWTaskEntry(string.Format("If {0} is fitted, please check cable to Door Controller, the Sorter is locked, Hopper Chute is shut and Hopper Bar is down. ", getPeripheralDescription(deviceID)), scriptTaskResult.fail, true));
            }
        }

        /// <summary>
        /// Polls the device until it answers or the time limit is reached
        /// </summary>
        /// <returns>true if poll is answered</returns>
        private bool pollLoop()
        {
            reportDirectProgress(createBGWTaskEntry("Starting poll loop before programming.", scriptTaskResult.not_applicable, true));
            // One poll is sent immediately. Only if it fails does the loop retry every 500 ms
            // until 10 s have passed, so the wait is about 10 s plus the time of the last poll.
            bool pollAnswered = _cct.sendPoll();

            // device needs more time to respond to poll after new firmware programming
            DateTime maxTime = DateTime.Now.AddMilliseconds(10000);
            if (!pollAnswered)
            {
                do
                {
                    reportDirectProgress(createBGWTaskEntry("Polling before programming.", scriptTaskResult.not_applicable, true));
                    System.Threading.Thread.Sleep(500);
                    pollAnswered = _cct.sendPoll();
                }
                while (!pollAnswered && DateTime.Now < maxTime);
            }
            return pollAnswered;
        }

        private void doFirmwareUpradeIfRequired(int deviceID)
        {
            reportDirectProgress(createBGWTaskEntry(string.Format("Consider firmware upgrade for {0}", getPeripheralDescription(deviceID)), scriptTaskResult.not_applicable, true));


            // first off, get any bootloader upgrades out of the way with the old method as these only need to be on occasions and usually accompany more recent controller upgrades
            if (deviceID == 1) bootloaderUpdate();

            // Unlike doExactFirmwareUpgrade, the controller gets no special fitted treatment here
            // and there is no wait for an empty version string.
            if (_cct.isPeripheralDeviceFitted((peripheralTypes)deviceID))
            {
                string sCurrentVersion = _cct.getPeripheralFirmware((peripheralTypes)deviceID);

                reportDirectProgress(createBGWTaskEntry(string.Format("Current {0} firmware is {1}", getPeripheralDescription(deviceID), sCurrentVersion), scriptTaskResult.not_applicable, true));

                firmwareRevisionBreakdown fwCurrentVersion = new firmwareRevisionBreakdown(sCurrentVersion);
                // The minimum comes from _fwSourceFolder. With no matching file it is the default
                // name ending in -S1-00-00.
                firmwareRevisionBreakdown fwMinVersion = new firmwareRevisionBreakdown(findLatestFirmwareRevisionFile(_fwSourceFolder, deviceID));


                if (fwMinVersion.deviceType == fwCurrentVersion.deviceType)
                {
                    // Programming happens only when the current version is below the minimum.
                    // Equal or newer firmware is left alone, so this path never downgrades.
                    if (fwCurrentVersion.comparableValue < fwMinVersion.comparableValue)
                    {
                        reportDirectProgress(createBGWTaskEntry(string.Format("{0} Firmware Upgrade is required. Please wait for upgrade to complete.", getPeripheralDescription(deviceID)), scriptTaskResult.not_applicable, true));

                        int iDelayAtStart = 0;

                        // Controller requires extra delay
                        if (deviceID == 1) iDelayAtStart = 6000;

                        // Unlike doExactFirmwareUpgrade, device 2 gets no reset or poll loop
                        // before programming on this path.
                        ccTalk.firmwareProgramFeedback resultFirmwareProgramming = _cct.programDeviceFirmwareWithFeedback(System.IO.Path.Combine(_fwSourceFolder, string.Format(@"{0}.bin", fwMinVersion.fileNameWithoutExtension)), (peripheralTypes)deviceID, iDelayAtStart, false);
                        if (resultFirmwareProgramming == firmwareProgramFeedback.OK)
                        {
                            reportDirectProgress(createBGWTaskEntry(string.Format("{0} Firmware upgraded successfully to {1}", getPeripheralDescription(deviceID), fwMinVersion.fileNameWithoutExtension), scriptTaskResult.pass, true));

                            // wait for controller initialisation to complete
                            if (deviceID == 1)
                            {
                                // force a recreation of the hid device reference
                                initCCTalk();
                                if (waitForInitialisationToStart(false))
                                    waitForInitialisationToComplete();
                            }
                        }
                        else if (resultFirmwareProgramming == firmwareProgramFeedback.ERROR_AT_START)
                        {
                            reportDirectProgress(createBGWTaskEntry(string.Format("{0} Firmware failed to start progamming from {1} to {2}", getPeripheralDescription(deviceID), fwCurrentVersion.fileNameWithoutExtension, fwMinVersion.fileNameWithoutExtension), scriptTaskResult.fail, true));
                        }
                        else if (resultFirmwareProgramming == firmwareProgramFeedback.ERROR_IN_BLOCK)
                        {
                            reportDirectProgress(createBGWTaskEntry(string.Format("{0} Firmware failed during progamming of blocks from {1} to {2}", getPeripheralDescription(deviceID), fwCurrentVersion.fileNameWithoutExtension, fwMinVersion.fileNameWithoutExtension), scriptTaskResult.fail, true));
                        }
                        else if (resultFirmwareProgramming == firmwareProgramFeedback.ERROR_AT_END)
                        {
                            reportDirectProgress(createBGWTaskEntry(string.Format("{0} Firmware failed to finish progamming from {1} to {2}", getPeripheralDescription(deviceID), fwCurrentVersion.fileNameWithoutExtension, fwMinVersion.fileNameWithoutExtension), scriptTaskResult.fail, true));
                        }
                        else
                        {
                            reportDirectProgress(createBGWTaskEntry(string.Format("{0} Firmware failed to upgrade from {1} to {2}", getPeripheralDescription(deviceID), fwCurrentVersion.fileNameWithoutExtension, fwMinVersion.fileNameWithoutExtension), scriptTaskResult.fail, true));
                        }

                    }
                    else
                    {
                        reportDirectProgress(createBGWTaskEntry(string.Format("{0} Firmware Upgrade not required. Already at minimum required version", getPeripheralDescription(deviceID)), scriptTaskResult.pass, true));
                    }

                }
                else
                {
                    reportDirectProgress(createBGWTaskEntry(string.Format("{0} Firmware Upgrade Check failed: Device types do not match", getPeripheralDescription(deviceID)), scriptTaskResult.fail, true));
                }

            }
            else
            {
                reportDirectProgress(createBGWTaskEntry(string.Format("{0} is not fitted - cannot consider for upgrade", getPeripheralDescription(deviceID)), scriptTaskResult.fail, true));
            }

        }

        private void reportDirectProgress(statusMessage message)
        {
            // Each message is sent as a one-item list at 0 percent, so the ProgressChanged handler
            // must expect a List<statusMessage>.
            List<statusMessage> lstFirstMessage = new List<statusMessage>();
            lstFirstMessage.Add(message);

            // live report message
            if (_bgw != null)
            {
                // Messages are dropped without error when there is no worker or it is not running.
                // ReportProgress throws InvalidOperationException unless the worker has
                // WorkerReportsProgress set.
                if (_bgw.IsBusy)
                    _bgw.ReportProgress(0, lstFirstMessage);
            }
        }

        private string findLatestFirmwareRevisionFile(string folder, int deviceID)
        {
            string sPrefix = string.Empty;


            // IDs 3 to 6 share XCH and 7 and 8 share XCD, so every device sharing a prefix is
            // given the same newest file from a folder. These prefixes must stay in step with
            // CountDeviceFirmwareInFolder. An unknown ID gives XXX and falls to the default name
            // unless a file with that prefix exists.
            switch (deviceID)
            {
                case 1:
                    sPrefix = "XCC";
                    break;

                case 2:
                    sPrefix = "XCV";
                    break;

                case 3:
                    sPrefix = "XCH";
                    break;
                case 4:
                    sPrefix = "XCH";
                    break;
                case 5:
                    sPrefix = "XCH";
                    break;
                case 6:
                    sPrefix = "XCH";
                    break;
                case 7:
                    sPrefix = "XCD";
                    break;
                case 8:
                    sPrefix = "XCD";
                    break;
                case 9:
                    sPrefix = "XCL";
                    break;

                default:
                    sPrefix = "XXX";
                    break;
            }

            List<string> files = new List<string>();
            if (Directory.Exists(folder))
            {
                foreach (string s in Directory.GetFiles(folder, string.Format("{0}*S1*.bin", sPrefix)))
                    files.Add(s);
            }

            if (files.Count > 0)
            {
                // The last entry after sorting is taken as the newest, so sort order has to match
                // version order. That holds only while the version fields keep a fixed width:
                // "-S1-10-00" sorts before "-S1-9-00", but "-S1-02-10" correctly sorts after
                // "-S1-02-09".
                files.Sort();
                // Only the file name is kept by GetFileNameWithoutExtension, so it does not matter
                // that GetFiles already returns paths that include the folder. The result is the
                // file name without .bin, which is what firmwareRevisionBreakdown parses.
                sPrefix = System.IO.Path.GetFileNameWithoutExtension(System.IO.Path.Combine(folder, files[files.Count - 1]));
            }
            else
            {
                // assume a lowest spec match string with low default version if not found
                sPrefix += "-S1-00-00";
            }

            return sPrefix;
        }


        private statusMessage readCoinIDStatusMessage(int deviceID, int index)
        {
            statusMessage status = new statusMessage();
            string coinID = _cct.getCoinID(index, getPeripheralTypeAddress(deviceID));

            // An empty coin ID is taken as a failed read.
            if (coinID.Length > 0)
            {
                status = createBGWTaskEntry(string.Format("Coin at {0} position {1} is {2}", getPeripheralDescription(deviceID), index, coinID), scriptTaskResult.pass, true);
            }
            else
            {

                status = createBGWTaskEntry(string.Format("Failed to read {0} coin at position {1}", getPeripheralDescription(deviceID), index), scriptTaskResult.fail, true);
            }

            return status;
        }

        private statusMessage readCoinIssueStatusMessage(int deviceID, int index)
        {
            statusMessage status = new statusMessage();
            int coinIssue = _cct.getCoinIssue(index, getPeripheralTypeAddress(deviceID));
            // Any value below 0 is taken as a failed read; 0 counts as a valid issue.
            if (coinIssue > -1)
            {
                status = createBGWTaskEntry(string.Format("Coin issue at {0} position {1} is {2}", getPeripheralDescription(deviceID), index, coinIssue), scriptTaskResult.pass, true);
            }
            else
            {

                status = createBGWTaskEntry(string.Format("Failed to read {0} coin issue at position {1}", getPeripheralDescription(deviceID), index), scriptTaskResult.fail, true);
            }

            return status;
        }

        private string readCoinID(int deviceID, int index)
        {
            return _cct.getCoinID(index, getPeripheralTypeAddress(deviceID));
        }

        private void doCoinSpecUpgradeIfRequired()
        {

            reportDirectProgress(createBGWTaskEntry("Began checking all coin specs", scriptTaskResult.not_applicable, true));

            // Without _scl loaded, nothing is read or checked and a fail is reported.
            if (_scl != null)
            {
                reportDirectProgress(createBGWTaskEntry("Coin Specs previously programmed to Coin Acceptor", scriptTaskResult.not_applicable, true));
                // Positions are numbered 1 to 16. i is zero-based and shifted by one for both the
                // label and the request.
                for (int i = 0; i < 16; i++)
                {
                    reportDirectProgress(createBGWTaskEntry(string.Format("Coin Acceptor Position {0:D2}: {1} issue {2}", i + 1, _cct.getPeripheralCurrencyName(peripheralTypes.COIN_ACCEPTOR), _cct.getCoinIssue(i + 1, peripheralAddress.COIN_ACCEPTOR)), scriptTaskResult.not_applicable, true));
                }

                reportDirectProgress(createBGWTaskEntry("Coin Specs previously programmed to Transfer Chamber", scriptTaskResult.not_applicable, true));
                for (int i = 0; i < 16; i++)
                {
                    reportDirectProgress(createBGWTaskEntry(string.Format("Transfer Chamber Position {0:D2}: {1} issue {2}", i + 1, _cct.getPeripheralCurrencyName(peripheralTypes.DENOMINATOR_1), _cct.getCoinIssue(i + 1, peripheralAddress.DENOMINATOR_1)), scriptTaskResult.not_applicable, true));
                }

                reportDirectProgress(createBGWTaskEntry("Coin Specs previously programmed to Active Cashbox", scriptTaskResult.not_applicable, true));
                for (int i = 0; i < 16; i++)
                {
                    reportDirectProgress(createBGWTaskEntry(string.Format("Active Cashbox Position {0:D2}: {1} issue {2}", i + 1, _cct.getPeripheralCurrencyName(peripheralTypes.DENOMINATOR_2), _cct.getCoinIssue(i + 1, peripheralAddress.DENOMINATOR_2)), scriptTaskResult.not_applicable, true));
                }

                List<coinSpec> coinSpecListMinToProgram = buildLatestCoinSpecs(_csSourceFolder);
                reportDirectProgress(createBGWTaskEntry("Built list of current coin specs from local spec source folder", scriptTaskResult.not_applicable, true));

                // Presence is checked only when every required spec was found in the source
                // folder.
                if (confirmAllRequiredSpecsFound(coinSpecListMinToProgram))
                {
                    checkCoinSpecsPresent(coinSpecListMinToProgram, _csSourceFolder);
                }

            }
            else
            {
                reportDirectProgress(createBGWTaskEntry("Unable to check coin specs, requirements are not loaded", scriptTaskResult.fail, true));
            }

            reportDirectProgress(createBGWTaskEntry("Finished checking all coin specs", scriptTaskResult.not_applicable, true));
        }

        private void doCoinIssueUpgradeIfRequired()
        {
            // Runs without the _scl check and the confirmAllRequiredSpecsFound check that
            // doCoinSpecUpgradeIfRequired makes before using the list.
            List<coinSpec> coinSpecListMinToProgram = buildLatestCoinSpecs(_csSourceFolder);
            checkCoinSpecIssues(coinSpecListMinToProgram, _csSourceFolder);
        }
    }
}
