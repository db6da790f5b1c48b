/*
 * Runs the recycler hardware checks and maintenance steps on the script's background worker and
 * reports each outcome through reportDirectProgress. The looped cashbox test alternates a cashbox
 * dump into the transfer chamber with a bulk fill, and skips the fill whenever the dump fails. The
 * compatibility check reads the validator disk and each fitted hopper's track from their build
 * codes, then compares them with records loaded from a CSV cross-reference. The bootloader update
 * flashes the controller in a fixed order (bootflasher, then bootloader, then serial number and
 * creation date), and each step runs only if the one before it succeeded.
 */
using System;
using System.IO;
using System.Linq;
using System.Timers;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Collections.Generic;
using System.Speech.Synthesis;
namespace CR5000ControlWPF
{
    /// <summary>
    /// Interaction logic for scriptedview.xaml
    /// </summary>
    public partial class scriptedview : Window
    {
        #region internal methods
        /// <summary>
        /// Appends one record to the summary file at _sumFP, and only when _logResults is set;
        /// failure reasons are added only for a FAIL.
        /// </summary>
        private void addToSummaryLog(bool isPass, List<string> ReasonForFail)
        {
            if (_logResults)
            {
                // Fields are time (with milliseconds), test serial, controller serial, then PASS
                // or FAIL, separated by tabs; D6 zero-pads the serials, so 42 becomes 000042.
                string entry = string.Format("{0}\t{1:D6}\tController {3:D6}\t{2}\t",
                    DateTime.Now.ToString("HH:mm:ss:fff"), snForTest, (isPass ? "PASS" : "FAIL"), snForController);
                if (!isPass)
                {
                    foreach (string reason in ReasonForFail)
                        entry += string.Format("\t{0}", reason);
                }
                // Ends the record with four line breaks, which leaves blank lines between entries
                // in the file.
                entry = string.Format("{0}{1}{1}{1}{1}", entry, Environment.NewLine);

                // File.AppendAllText creates the file if it does not yet exist.
                File.AppendAllText(_sumFP, entry);
            }
        }

        /// <summary>
        /// Builds the test parameters with a fixed fourth value of 30 and a final flag of false,
        /// then runs the loop test on the calling thread.
        /// </summary>
        private void SetUpLoopTest(int TimeLimitDispense, int TimeLimitFill, int TimeLimitFillStop, int NumberOfLoops, int MaxNumberOfCoins)
        {
            RecycleTestInfo info = new RecycleTestInfo(TimeLimitDispense, TimeLimitFill, TimeLimitFillStop, 30, NumberOfLoops, MaxNumberOfCoins, false);

            DoLoopTest(info);
        }

        /// <summary>
        /// Runs maxNumIterations cycles, each made of a dispense followed by a fill; the result of
        /// the fill is not used.
        /// </summary>
        private void DoLoopTest(RecycleTestInfo info)
        {
            for (int loopiously = 0; loopiously < info.maxNumIterations; loopiously++)
            {
                // Cancellation does not end the loop early; each remaining iteration just skips
                // its work.
                if (!_bgw.CancellationPending)
                {
                    reportDirectProgress(createBGWTaskEntry(string.Format("Starting Cashbox Performance Test {0:D3} of {1:D3}", loopiously + 1, info.maxNumIterations), scriptTaskResult.not_applicable));

                    // A failed poll skips only this iteration, so later iterations still try
                    // again.
                    if (!_cct.sendPoll())
                        reportDirectProgress(createBGWTaskEntry("No comms prior to Cashbox Performance test. Aborting.", scriptTaskResult.fail));

                    else
                        if (DoCashboxDirectDispense(info))
                            DoCashboxDirectFill(info);
                }
            }
        }

        /// <summary>
        /// Enters bulk mode, waits for the transfer chamber to start, lets it run, then exits bulk
        /// mode and waits for the chamber to stop. Returns true only if every stage succeeded.
        /// </summary>
        private bool DoCashboxDirectFill(RecycleTestInfo info)
        {
            bool success = false;

            if (!_bgw.CancellationPending)
            {
                if (_cct.bulkModeEnter(true))
                {
                    reportDirectProgress(createBGWTaskEntry("Requested bulk fill (via flap) mode", scriptTaskResult.not_applicable));

                    if (waitForTransferChamberToStart())
                    {
                        // Thread.Sleep takes milliseconds, so timeLimitFill is read as a
                        // millisecond count here.
                        Thread.Sleep(info.timeLimitFill);
                        success = true;
                    }
                    else
                        reportDirectProgress(createBGWTaskEntry("Bulk fill did not appear to start", scriptTaskResult.fail));
                }
                else
                    reportDirectProgress(createBGWTaskEntry("Unexpected response to bulk fill request", scriptTaskResult.fail));

                // The exit request is sent only after a fill actually started and ran; success is
                // reset so that it then reflects only the stop stage.
                if (success)
                {
                    success = false;

                    if (_cct.bulkModeExit())
                    {
                        if (waitForTransferChamberToStop(info.timeLimitFillStop))
                        {
                            reportDirectProgress(createBGWTaskEntry(string.Format("Bulk fill stopped within {0} seconds of requested", info.timeLimitFillStop), scriptTaskResult.pass));
                            success = true;
                        }
                        else
                            reportDirectProgress(createBGWTaskEntry(string.Format("Bulk fill failed to stop within {0} seconds of request", info.timeLimitFillStop), scriptTaskResult.fail));
                    }
                    else
                        _bgw.ReportProgress(0, "Unexpected response when requesting bulk fill exit");
                }
            }

            return success;
        }

        /// <summary>
        /// Asks the cashbox to dump coins, then requires the belt to start and stop within
        /// timeLimitDispense. Returns true only if all three stages succeed.
        /// </summary>
        private bool DoCashboxDirectDispense(RecycleTestInfo info)
        {
            bool success = false;

            if (!_bgw.CancellationPending)
            {

                // The count is cast to a byte, so values above 255 wrap around: 300 becomes 44.
                if (_cct.cashboxDumpCoins((byte)info.maxNumCoinsOrDenoms))
                {
                    reportDirectProgress(createBGWTaskEntry(string.Format("Requested cashbox dump {0} coins to transfer chamber", info.maxNumCoinsOrDenoms), scriptTaskResult.not_applicable));

                    // The belt has to be seen starting before the stop wait counts, so a belt that
                    // never moved cannot pass as "stopped".
                    if (waitForCashboxBeltStart())
                    {
                        if (waitForCashboxBeltStop(info.timeLimitDispense))
                        {
                            reportDirectProgress(createBGWTaskEntry(string.Format("Cashbox dump completed within {0} seconds", info.timeLimitDispense), scriptTaskResult.pass));

                            success = true;
                        }
                        else
                            reportDirectProgress(createBGWTaskEntry(string.Format("Cashbox dump failed to complete within {0} seconds", info.timeLimitDispense), scriptTaskResult.fail));
                    }
                    else
                        reportDirectProgress(createBGWTaskEntry("Cashbox belt did not begin running after request to dump coins made", scriptTaskResult.fail));

                }
                else
                    reportDirectProgress(createBGWTaskEntry("Unexpected response when requesting cashbox dumps coins", scriptTaskResult.fail));
            }

            return success;
        }

        /// <summary>
        /// Returns true only when the validator disk matches every entry of _scl, the number of
        /// fitted hoppers equals _shl.Length, and each hopper's track is allowed by its record in
        /// _shl. Reports one fail message, or a single pass.
        /// </summary>
        private bool systemCompatibilityCheck()
        {
            bool compatible = true;
            List<CompatibilityXRef> records = new List<CompatibilityXRef>();
            string validDisk = string.Empty, hopperTrack = string.Empty;
            List<string> hopperTracks = new List<string>();


            if (_cct.isPeripheralDeviceFitted(ccTalk.peripheralTypes.COIN_ACCEPTOR))
            {
                // A trimmed build code longer than three characters is reduced to its fourth
                // character. A shorter code is kept whole, and a validator that is not fitted
                // leaves the value empty.
                validDisk = _cct.getPeripheralBuildCode(ccTalk.peripheralTypes.COIN_ACCEPTOR).Trim();
                if (validDisk.Length > 3)
                    validDisk = validDisk.Substring(3, 1);
            }

            // Tracks are collected in the order HOPPER_1 to HOPPER_4 and only for fitted hoppers,
            // so the list positions line up with _shl by position, not by hopper number.
            if (_cct.isPeripheralDeviceFitted(ccTalk.peripheralTypes.HOPPER_1))
                hopperTracks.Add(getHopperTrackType(ccTalk.peripheralTypes.HOPPER_1).ToUpper());
            if (_cct.isPeripheralDeviceFitted(ccTalk.peripheralTypes.HOPPER_2))
                hopperTracks.Add(getHopperTrackType(ccTalk.peripheralTypes.HOPPER_2).ToUpper());
            if (_cct.isPeripheralDeviceFitted(ccTalk.peripheralTypes.HOPPER_3))
                hopperTracks.Add(getHopperTrackType(ccTalk.peripheralTypes.HOPPER_3).ToUpper());
            if (_cct.isPeripheralDeviceFitted(ccTalk.peripheralTypes.HOPPER_4))
                hopperTracks.Add(getHopperTrackType(ccTalk.peripheralTypes.HOPPER_4).ToUpper());


            records = getCompatibilityRecords();

            // Stops at the first entry whose disk differs from the validator's. An empty _scl
            // passes this step.
            foreach (string scli in _scl)
            {
                hopperTrack = searchInCompatibilityRecords(scli, records).ValidatorDisk;
                if (validDisk != hopperTrack)
                {
                    compatible = false;
                    break;
                }
            }

            // An empty disk forces a failure even when every record also held an empty disk.
            if (validDisk.Length == 0)
            {
                compatible = false;
                reportDirectProgress(createBGWTaskEntry(string.Format("Unable to determine the current Validator Disk type (build code missing from validator)", hopperTracks.Count, _shl.Length), scriptTaskResult.fail));
            }

            if (compatible)
            {
                // If the number of fitted hoppers differs from _shl.Length, the track checks are
                // skipped entirely.
                if (_shl.Length != hopperTracks.Count)
                    compatible = false;

                if (compatible)
                {
                    CompatibilityXRef compxref = null;
                    for (int hopperIndexi = 0; hopperIndexi < _shl.Length; hopperIndexi++)
                    {
                        compxref = this.searchInCompatibilityRecords(_shl[hopperIndexi], records);

                        // Anything other than A, B or C, including the "X" that getHopperTrackType
                        // returns for an unreadable build code, fails.
                        switch (hopperTracks[hopperIndexi])
                        {
                            case "A":
                                if (!compxref.TrackA)
                                    compatible = false;
                                break;
                            case "B":
                                if (!compxref.TrackB)
                                    compatible = false;
                                break;
                            case "C":
                                if (!compxref.TrackC)
                                    compatible = false;
                                break;
                            default:
                                compatible = false;
                                break;
                        }
                        if (!compatible)
                        {
                            reportDirectProgress(createBGWTaskEntry(string.Format("Incorrect hopper track detected. Hopper {0} must use Track {1} but is Track {2}", hopperIndexi + 1, compxref.TrackSummary, hopperTracks[hopperIndexi]), scriptTaskResult.fail));
                            break;
                        }
                    }
                }
                else
                    reportDirectProgress(createBGWTaskEntry(string.Format("Incorrect number of hoppers fitted ({0} fitted but should be {1})", hopperTracks.Count, _shl.Length), scriptTaskResult.fail));
            }
            else
                reportDirectProgress(createBGWTaskEntry(string.Format("Selected currency requires a validator fitted with disk {0} but your validator is fitted with disk {1}", hopperTrack, validDisk), scriptTaskResult.fail));

            if (compatible)
                reportDirectProgress(createBGWTaskEntry("Validators and Hoppers in connected system are compatible", scriptTaskResult.pass));

            return compatible;
        }

        /// <summary>
        /// Looks up a record by ccTalk ID. ccTalkID must be at least six characters long, or
        /// Substring throws.
        /// </summary>
        private CompatibilityXRef searchInCompatibilityRecords(string ccTalkID, List<CompatibilityXRef> records)
        {
            CompatibilityXRef foundRecord = new CompatibilityXRef();

            // A "*" as the sixth character turns the lookup into a prefix match on the first five
            // characters, with only the argument uppercased. Otherwise the whole ID is compared
            // with case ignored on both sides.
            if (ccTalkID.Substring(5, 1) == "*")
            {

                foreach (CompatibilityXRef record in records)
                    if (ccTalkID.ToUpper().Substring(0, 5) == record.CCTalkID.Substring(0, 5))
                    {
                        // For a prefix match, the returned copy keeps the caller's ID, asterisk
                        // included, rather than the record's ID.
                        foundRecord = new CompatibilityXRef(ccTalkID, record.ValidatorDisk, record.TrackA, record.TrackB, record.TrackC);
                        break;
                    }
            }
            else
            {
                foreach (CompatibilityXRef record in records)
                {
                    if (ccTalkID.ToUpper() == record.CCTalkID.ToUpper())
                    {
                        foundRecord = new CompatibilityXRef(record.CCTalkID, record.ValidatorDisk, record.TrackA, record.TrackB, record.TrackC);
                        break;
                    }
                }
            }
            // When nothing matches, a default-constructed record comes back instead of null, so
            // callers can read its fields without a null check.
            return foundRecord;
        }

        /// <summary>
        /// Loads every line of validatorhopperxref.csv from the application config folder into a
        /// record. Creates the folder, and the file from the embedded resource, if either is
        /// missing.
        /// </summary>
        private List<CompatibilityXRef> getCompatibilityRecords()
        {
            List<CompatibilityXRef> records = new List<CompatibilityXRef>();

            string configFolder = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Properties.Resources.folderConfig);
            if (!System.IO.Directory.Exists(configFolder))
                Directory.CreateDirectory(configFolder);
            configFolder = Path.Combine(configFolder, "validatorhopperxref.csv");
            // The embedded copy is written only when no file exists, so an edited file on disk is
            // what gets read from then on.
            if (!File.Exists(configFolder))
                File.WriteAllText(configFolder, Properties.Resources.validatorhopperxref);

            string recordLine = string.Empty;

            using (System.IO.FileStream fileStream = System.IO.File.OpenRead(configFolder))
            {
                using (StreamReader textReader = new StreamReader(fileStream))
                {
                    // Each line, blank ones included, goes to the CompatibilityXRef string
                    // constructor for parsing.
                    while (!textReader.EndOfStream)
                        records.Add(new CompatibilityXRef(textReader.ReadLine()));
                }
            }

            return records;
        }

        /// <summary>
        /// Returns the fourth character of the hopper's trimmed build code. Returns "X" when the
        /// hopper is not fitted or its code has three characters or fewer.
        /// </summary>
        private string getHopperTrackType(ccTalk.peripheralTypes peripheralType)
        {
            string hopperTrack = "X", currentFirmware = string.Empty;

            if (_cct.isPeripheralDeviceFitted(peripheralType))
            {
                currentFirmware = _cct.getPeripheralBuildCode(peripheralType).Trim();
                if (currentFirmware.Length > 3)
                    hopperTrack = currentFirmware.Substring(3, 1);
            }
            return hopperTrack;
        }

        /// <summary>
        /// Upgrades the controller bootloader only when its current version number is 5 or lower.
        /// Returns true only when the whole flash, restore and reset chain completes, so a
        /// bootloader that is already up to date also returns false.
        /// </summary>
        private bool bootloaderUpdate()
        {
            bool bootOK = false;

            reportDirectProgress(createBGWTaskEntry("Checking controller bootloader version.", scriptTaskResult.not_applicable));
            string controllerBootloader = _cct.getPeripheralBootloader(ccTalk.peripheralTypes.CONTROLLER);

            // Requires more than eleven characters and a "B" at index 4 before parsing; any other
            // value skips the update silently.
            if (controllerBootloader.Length > 11 && controllerBootloader.Substring(4, 1).ToUpper() == "B")
            {
                int ctrlFirmwareNum = 0;
                bool upgradeStillGood = false;

                // Characters 7–8 and 10–11 are joined and parsed, so a string laid out like
                // XCC-S1-03-70 gives "0370", which is 370.
                if (Int32.TryParse(string.Format("{0}{1}", controllerBootloader.Substring(7, 2), controllerBootloader.Substring(10, 2)), out ctrlFirmwareNum))
                {
                    if (ctrlFirmwareNum <= 5)
                        upgradeStillGood = true;
                    else
                        reportDirectProgress(createBGWTaskEntry("Current controller bootloader version is up to date.", scriptTaskResult.pass));
                }
                else
                    reportDirectProgress(createBGWTaskEntry("Current controller bootloader version is not recognised or is missing.", scriptTaskResult.fail));

                if (upgradeStillGood)
                {
                    // Passes false for appendPrefix, so the message text has no "IX:" prefix.
                    reportDirectProgress(new statusMessage(interactiveMessageType.SHOWWITHOUTBUTTON, "DO NOT TURN OFF000", true));
                    reportDirectProgress(createBGWTaskEntry("Checking bootloader files are available.", scriptTaskResult.not_applicable));

                    string bootloaderFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Properties.Resources.folderConfig);
                    if (!Directory.Exists(bootloaderFolder))
                        Directory.CreateDirectory(bootloaderFolder);

                    string bootFlasherPath = Path.Combine(bootloaderFolder, "XCC-B1-00-07.bin");
                    // Each firmware image is written from embedded resources only if it is not
                    // already in the config folder.
                    if (!File.Exists(bootFlasherPath))
                        File.WriteAllBytes(bootFlasherPath, Properties.Resources.XCC_B1_00_07_SML_BOOT);

                    string bootLoaderPath = Path.Combine(bootloaderFolder, "XCC-S1-00-84.bin");
                    if (!File.Exists(bootLoaderPath))
                        File.WriteAllBytes(bootLoaderPath, Properties.Resources.XCC_S1_00_84);

                    // Sets the controller clock to whole seconds since 1970-01-01 UTC.
                    _cct.setRealTimeClock((uint)DateTime.UtcNow.Subtract(new DateTime(1970, 1, 1, 0, 0, 0)).TotalSeconds);

                    // The serial number and creation date are read before flashing so
                    // doConfigureBootloader can write them back after the bootloader changes.
                    int controllerSerialNo = _cct.getSerialNumber();
                    DateTime controllerCreateDate = _cct.getCreationDate();

                    reportDirectProgress(createBGWTaskEntry("Checking bootloader update can be performed.", scriptTaskResult.not_applicable));
                    string controllerFirmware = _cct.getPeripheralFirmware(ccTalk.peripheralTypes.CONTROLLER);
                    int ctrlFirmware = 0;

                    // Uses the same index layout as the bootloader parse. Application firmware
                    // below 76, or a number that cannot be parsed, cancels the update. A missing
                    // "S" at index 4 is only reported, and the update still goes ahead.
                    if (controllerFirmware.Substring(4, 1).ToUpper() == "S")
                    {
                        if (Int32.TryParse(string.Format("{0}{1}", controllerFirmware.Substring(7, 2), controllerFirmware.Substring(10, 2)), out ctrlFirmware))
                        {
                            if (ctrlFirmware < 76)
                            {
                                reportDirectProgress(createBGWTaskEntry("Current controller application firmware is older than V76. Cannot proceed with bootloader update.", scriptTaskResult.fail));
                                upgradeStillGood = false;
                            }
                        }
                        else
                        {
                            reportDirectProgress(createBGWTaskEntry("Unable to determine current controller application firmware. Cannot proceed with bootloader update.", scriptTaskResult.fail));
                            upgradeStillGood = false;
                        }
                    }
                    else
                        reportDirectProgress(createBGWTaskEntry("Controller application firmware not installed.", scriptTaskResult.not_applicable));

                    // Each stage runs only if upgradeStillGood is still true, so the first failure
                    // stops everything after it.
                    if (upgradeStillGood)
                    {
                        reportDirectProgress(createBGWTaskEntry("Uploading bootflasher firmware to controller.", scriptTaskResult.not_applicable));
                        upgradeStillGood = doBootflasherUpgrade(bootLoaderPath);
                    }

                    if (upgradeStillGood)
                    {
                        reportDirectProgress(createBGWTaskEntry("Uploading bootloader to controller.", scriptTaskResult.not_applicable));
                        upgradeStillGood = doBootloaderUpgrade(bootFlasherPath);
                    }
                    if (upgradeStillGood)
                    {
                        // The controller is waited on through a reset after each of the last two
                        // stages, before it is used again.
                        waitForResetIgnoreResult();

                        reportDirectProgress(createBGWTaskEntry("Resetting serial number and creation date.", scriptTaskResult.not_applicable));
                        upgradeStillGood = doConfigureBootloader(controllerSerialNo, controllerCreateDate);

                        if (upgradeStillGood)
                        {
                            waitForResetIgnoreResult();
                            bootOK = true;
                        }
                    }
                    // The overlay shown at the start of the upgrade is hidden on every path out of
                    // this block, failures included.
                    reportDirectProgress(new statusMessage(interactiveMessageType.HIDE, ""));
                }
            }
            return bootOK;
        }

        /// <summary>
        /// Waits up to __INIT_MAX_SECONDS for the controller to report its firmware, then programs
        /// firmwarePath and reinitialises communications. Returns true on programming success,
        /// whatever the initialisation waits report.
        /// </summary>
        private bool doBootflasherUpgrade(string firmwarePath)
        {
            bool bootOK = false;

            string currentFirmware = _cct.getPeripheralFirmware(ccTalk.peripheralTypes.CONTROLLER);
            DateTime maxTime = DateTime.Now.AddSeconds(__INIT_MAX_SECONDS);

            // Polls every 500 ms because the controller may return an empty string while it is
            // still starting.
            while (currentFirmware == string.Empty && DateTime.Now < maxTime)
            {
                Thread.Sleep(500);
                currentFirmware = _cct.getPeripheralFirmware(ccTalk.peripheralTypes.CONTROLLER);
            }

            reportDirectProgress(createBGWTaskEntry(string.Format("Current controller firmware is {0}", currentFirmware), scriptTaskResult.not_applicable));

            // The parsed revisions are used only for their file names in messages; a string that
            // is not exactly 12 characters parses to defaults without error.
            firmwareRevisionBreakdown oldFile = new firmwareRevisionBreakdown(currentFirmware);
            firmwareRevisionBreakdown newFile = new firmwareRevisionBreakdown(Path.GetFileNameWithoutExtension(firmwarePath));

            int timeoutms = 6000;
            // Programs with a 6000 ms timeout. Each non-OK feedback value maps to its own fail
            // message.
            ccTalk.firmwareProgramFeedback returnStatus = _cct.programDeviceFirmwareWithFeedback(firmwarePath, ccTalk.peripheralTypes.CONTROLLER, timeoutms, false);

            if (returnStatus == ccTalk.firmwareProgramFeedback.OK)
            {
                reportDirectProgress(createBGWTaskEntry(string.Format("Controller Firmware programmed successfully from {1} to {0}", newFile.fileNameWithoutExtension, oldFile.fileNameWithoutExtension), scriptTaskResult.pass));
                // Communications are set up again because the controller restarts into its new
                // firmware.
                initCCTalk();

                if (waitForInitialisationToStart(false))
                    waitForInitialisationToComplete();
                bootOK = true;
            }
            else if (returnStatus == ccTalk.firmwareProgramFeedback.ERROR_AT_START)
                reportDirectProgress(createBGWTaskEntry(string.Format("Bootflasher firmware failed to start progamming from {0} to {1}", oldFile.fileNameWithoutExtension, newFile.fileNameWithoutExtension), scriptTaskResult.fail));
            else if (returnStatus == ccTalk.firmwareProgramFeedback.ERROR_IN_BLOCK)
                reportDirectProgress(createBGWTaskEntry(string.Format("Bootflasher firmware failed during progamming of blocks from {0} to {1}", oldFile.fileNameWithoutExtension, newFile.fileNameWithoutExtension), scriptTaskResult.fail));
            else if (returnStatus == ccTalk.firmwareProgramFeedback.ERROR_AT_END)
                reportDirectProgress(createBGWTaskEntry(string.Format("Bootflasher firmware failed to finish progamming from {0} to {1}", oldFile.fileNameWithoutExtension, newFile.fileNameWithoutExtension), scriptTaskResult.fail));
            else
                reportDirectProgress(createBGWTaskEntry(string.Format("Bootflasher firmware failed to program from {0} to {1}", oldFile.fileNameWithoutExtension, newFile.fileNameWithoutExtension), scriptTaskResult.fail));

            return bootOK;
        }

        /// <summary>
        /// Same wait and program sequence as doBootflasherUpgrade, but it reads the bootloader
        /// string. Success also needs the controller to answer a poll after reinitialisation.
        /// </summary>
        private bool doBootloaderUpgrade(string firmwarePath)
        {
            bool bootOK = false;
            string currentFirmware = _cct.getPeripheralBootloader(ccTalk.peripheralTypes.CONTROLLER);
            DateTime maxTime = DateTime.Now.AddSeconds(__INIT_MAX_SECONDS);

            while (currentFirmware == string.Empty && DateTime.Now < maxTime)
            {
                Thread.Sleep(500);
                currentFirmware = _cct.getPeripheralBootloader(ccTalk.peripheralTypes.CONTROLLER);
            }
            reportDirectProgress(createBGWTaskEntry(string.Format("Current controller bootloader is {0}", currentFirmware), scriptTaskResult.not_applicable));

            firmwareRevisionBreakdown oldFile = new firmwareRevisionBreakdown(currentFirmware);
            firmwareRevisionBreakdown newFile = new firmwareRevisionBreakdown(Path.GetFileNameWithoutExtension(firmwarePath));

            int timeoutms = 6000;

            ccTalk.firmwareProgramFeedback returnStatus = _cct.programDeviceFirmwareWithFeedback(firmwarePath, ccTalk.peripheralTypes.CONTROLLER, timeoutms, false);

            if (returnStatus == ccTalk.firmwareProgramFeedback.OK)
            {
                reportDirectProgress(createBGWTaskEntry(string.Format("Controller bootloader programmed successfully from {1} to {0}", newFile.fileNameWithoutExtension, oldFile.fileNameWithoutExtension), scriptTaskResult.pass));
                initCCTalk();

                bootOK = _cct.sendPoll();
            }
            else if (returnStatus == ccTalk.firmwareProgramFeedback.ERROR_AT_START)
                reportDirectProgress(createBGWTaskEntry(string.Format("Bootloader failed to start progamming from {0} to {1}", oldFile.fileNameWithoutExtension, newFile.fileNameWithoutExtension), scriptTaskResult.fail));
            else if (returnStatus == ccTalk.firmwareProgramFeedback.ERROR_IN_BLOCK)
                reportDirectProgress(createBGWTaskEntry(string.Format("Bootloader failed during progamming of blocks from {0} to {1}", oldFile.fileNameWithoutExtension, newFile.fileNameWithoutExtension), scriptTaskResult.fail));
            else if (returnStatus == ccTalk.firmwareProgramFeedback.ERROR_AT_END)
                reportDirectProgress(createBGWTaskEntry(string.Format("Bootloader failed to finish progamming from {0} to {1}", oldFile.fileNameWithoutExtension, newFile.fileNameWithoutExtension), scriptTaskResult.fail));
            else
                reportDirectProgress(createBGWTaskEntry(string.Format("Bootloader failed to program from {0} to {1}", oldFile.fileNameWithoutExtension, newFile.fileNameWithoutExtension), scriptTaskResult.fail));

            return bootOK;
        }

        /// <summary>
        /// Writes the saved serial number and creation date back to the controller through its
        /// bootloader, and reports the values on failure.
        /// </summary>
        private bool doConfigureBootloader(int serialNumber, DateTime creationDate)
        {
            bool bootOK = false;

            // The cast to uint reinterprets a negative serial number, so -1 becomes 4294967295.
            if (_cct.configureBootloader(creationDate, (uint)serialNumber))
                bootOK = true;
            else
                reportDirectProgress(createBGWTaskEntry(string.Format("Failed to set serial number and/or creation date to {0} and {1} after bootloader change.", serialNumber, creationDate.ToString("dd-MMM-yyyy")), scriptTaskResult.fail));

            return bootOK;
        }

        #endregion
    }
}
