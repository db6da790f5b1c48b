/*
 * Runs a diagnostic window for a device reached over HID by the serial number last saved in
 * settings, and shows its activity register, opto states and input states as pairs of LED
 * controls. Reads run as a chain of BackgroundWorkers on the UI dispatcher: setupActivityRegister
 * starts the activity register read, its completion calls setupOptoStates, that completion calls
 * setupInputStates, and that completion calls setupActivityRegister again, skipping any step whose
 * option is off. Button clicks only store a code in _btn, and setupActivityRegister acts on it
 * between reads, so commands are sent between reads rather than during one. If the device gives no
 * poll answer at load, a two-second timer retries the connection and starts the chain once a poll
 * succeeds.
 */
using CPIUserSoftwareLicence.Control;
using CR5000ControlWPF.Properties;
using CR5000ControlWPF.Utilities;
using ccTalk;
using HID;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Media;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace CR5000ControlWPF
{
    /// <summary>
    /// Interaction logic for DiagnosticPanel.xaml
    /// </summary>
    public partial class DiagnosticPanel : Window
    {
        /// <summary>
        /// Retry timer for connecting; it is created only when the first poll fails and is stopped
        /// and cleared once a poll succeeds or the window unloads.
        /// </summary>
        DispatcherTimer _ds;
        /// <summary>
        /// One-shot 500 ms timer that unchecks the solenoid radio buttons after a test;
        /// fireSolenoid replaces it on every call.
        /// </summary>
        DispatcherTimer _dtc;
        /// <summary>
        /// Device link; it stays null until an HID device with the saved serial number opens, and
        /// every read and command goes through it.
        /// </summary>
        ccTalk.clsCCTalk _cct = null;
        /// <summary>
        /// Worker for the current polling step; completion handlers and radOn_Checked dispose and
        /// clear it before the next step assigns a new one.
        /// </summary>
        BackgroundWorker _bgwAR;
        /// <summary>
        /// Worker that sends a single solenoid test command away from the UI thread; a new one is
        /// made per test.
        /// </summary>
        BackgroundWorker _bgwS;
        /// <summary>
        /// Connection failure messages collected by the constructor.
        /// </summary>
        List<string> _err = new List<string>();
        /// <summary>
        /// Replaced by the constructor argument; used in dialog titles, warnings and the child
        /// windows.
        /// </summary>
        private string _productName = "CRX000";
        /// <summary>
        /// Pending action code set by click handlers and consumed once by setupActivityRegister:
        /// 11–13, 21–23 and 31–33 drive motors, 40–47 fire solenoids, 51–54 open the log, open the
        /// service record, save the SDD file or park the rotor; 0 means nothing pending, and a
        /// second click before the chain reaches the check overwrites the first.
        /// </summary>
        private int _btn = 0;
        /// <summary>
        /// Stores the product name and tries to open the remembered device; the link is not polled
        /// here, as Window_Loaded does that once the window exists.
        /// </summary>
        public DiagnosticPanel(string ProductName)
        {
            InitializeComponent();
            _productName = ProductName;

            // An empty setting means no device has been remembered, so no lookup is attempted and
            // _cct stays null.
            if (Settings.Default.lastDeviceSerialNumber != string.Empty)
            {
                HIDDeviceInfo hdiDHID = ccTalk.clsCCTalkSupport.getDeviceBySerialNumber(Settings.Default.lastDeviceSerialNumber);

                if (hdiDHID != null)
                {
                    // A device that is found but fails to open leaves _cct null and adds no
                    // message.
                    HIDDevice hDevice = new HIDDevice();
                    if (hDevice.Open(hdiDHID))
                        _cct = new ccTalk.clsCCTalk(hDevice);
                }
                else
                {
                    _err.Add(string.Format("Could not connect to {0}. (Could not find HID)", _productName));
                }
            }
            else
            {
                _err.Add(string.Format("Could not connect to {0}. (No HID)", _productName));
            }
        }

        /// <summary>
        /// Shows the slider start values, then makes one synchronous poll; a reply starts the
        /// polling chain, while no link or no reply shows the failed icon and starts the retry
        /// timer.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            txtSpeedTC.Text = slSpeedTC.Value.ToString();
            txtSpeedAC.Text = slSpeedAC.Value.ToString();
            txtSpeedS.Text = slSpeedS.Value.ToString();
            // The null test short-circuits, so sendPoll is only called on an opened link.
            if(_cct != null && _cct.sendPoll())
            {
                setConnectedImage(true);
                setupActivityRegister();       
            }
            else
            {
                setConnectedImage(false);
                setUpDeviceSniffer();
            }
        }

        #region Display methods
        /// <summary>
        /// Clears both LEDs and lights exactly one: the first argument when value is true, the
        /// second when false; callers that pass the Off LED first, such as accountancyReady and
        /// input pairs 06–08, light Off for a true flag.
        /// </summary>
        private void setLEDState(UserControls.ucLEDRound onLED, UserControls.ucLEDRound offLED, bool value)
        {
            onLED.LEDOn = offLED.LEDOn = false;
            if(value)
                onLED.LEDOn = true;
            else
                offLED.LEDOn = true;
        }
        #region Activity Register
        /// <summary>
        /// Runs on a pool thread; with no link Result stays null.
        /// </summary>
        private void displayActivityRegisterDoWork(object sender, DoWorkEventArgs e)
        {
            if(_cct != null)
                e.Result = _cct.getActivityRegister();
        }
        /// <summary>
        /// Runs on the UI thread once the read ends; LEDs are painted only on success and only if
        /// the option is still on, and setupOptoStates is called even after an error so the chain
        /// keeps going.
        /// </summary>
        private void displayActivityRegisterComplete(object sender, RunWorkerCompletedEventArgs e)
        {
            if( e.Error == null)
            {
                // Checked at completion, so switching the option off during a read stops the
                // repaint; radACOff_Checked has already blanked the LEDs.
                if (radACOn.IsChecked.Value)
                {
                    ccTalkActivityRegister activityRegister = (ccTalkActivityRegister)e.Result;
                    setLEDState(ledAR01On, ledAR01Off, activityRegister.recyclerInitialising);
                    setLEDState(ledAR02On, ledAR02Off, activityRegister.hopperConfigurationChanged);
                    setLEDState(ledAR03On, ledAR03Off, activityRegister.internalOperationExecuting);
                    setLEDState(ledAR04On, ledAR04Off, activityRegister.faultCondition);
                    setLEDState(ledAR05On, ledAR05Off, activityRegister.processingMoneyIn);
                    setLEDState(ledAR06On, ledAR06Off, activityRegister.processingMoneyOut);
                    setLEDState(ledAR07On, ledAR07Off, activityRegister.validatorSingulatingCoins);
                    setLEDState(ledAR08On, ledAR08Off, activityRegister.transferBeltRunning);
                    setLEDState(ledAR09On, ledAR09Off, activityRegister.activeCashboxBeltRunning);
                    setLEDState(ledAR10On, ledAR10Off, activityRegister.nonFatalFaultCondition);
                    setLEDState(ledAR11Off, ledAR11On, activityRegister.accountancyReady);
                }
                // The worker is disposed only on success; after an error the next step simply
                // overwrites the field.
                if (_bgwAR != null)
                {
                    _bgwAR.Dispose();
                    _bgwAR = null;
                }
            }
            // Passes control to the opto step whatever the result, which keeps the loop alive
            // after a failed read.
            setupOptoStates();
        }
        private void displayActivityRegister(ccTalkActivityRegister activityRegister)
        {
            setLEDState(ledAR01Off, ledAR01Off, activityRegister.recyclerInitialising);
            setLEDState(ledAR02Off, ledAR02Off, activityRegister.hopperConfigurationChanged);
            setLEDState(ledAR03Off, ledAR03Off, activityRegister.internalOperationExecuting);
            setLEDState(ledAR04Off, ledAR04Off, activityRegister.faultCondition);
            setLEDState(ledAR05Off, ledAR05Off, activityRegister.processingMoneyIn);
            setLEDState(ledAR06Off, ledAR06Off, activityRegister.processingMoneyOut);
            setLEDState(ledAR07Off, ledAR07Off, activityRegister.validatorSingulatingCoins);
            setLEDState(ledAR08Off, ledAR08Off, activityRegister.transferBeltRunning);
            setLEDState(ledAR09Off, ledAR09Off, activityRegister.activeCashboxBeltRunning);
        }
        #endregion
        #region Input States
        /// <summary>
        /// Pool-thread read of the input states; a null link leaves Result null.
        /// </summary>
        private void displayInputStatesDoWork(object sender, DoWorkEventArgs e)
        {
            if (_cct != null)
                e.Result = _cct.requestInputStates();
        }
        /// <summary>
        /// Paints the eight input pairs only on success with the option on, then disposes the
        /// worker whatever the outcome and returns to the head of the chain.
        /// </summary>
        private void displayInputStatesComplete(object sender, RunWorkerCompletedEventArgs e)
        {
            if(e.Error == null && radILOn.IsChecked.Value)
            {
                ccTalkInputStates inputStates = (ccTalkInputStates)e.Result;
                setLEDState(ledIL01On, ledIL01Off, inputStates.hopperRetainerBar);
                setLEDState(ledIL02On, ledIL02Off, inputStates.hopperChuteCover);
                setLEDState(ledIL03On, ledIL03Off, inputStates.exitCupSensor);
                setLEDState(ledIL04On, ledIL04Off, inputStates.wakeUpSensor);
                setLEDState(ledIL05On, ledIL05Off, inputStates.doorControllerPCBDetect);
                // Pairs 06–08 pass the Off LED first, so a true flag lights the Off LED for these
                // three.
                setLEDState(ledIL06Off, ledIL06On, inputStates.transferTrackMotorError);
                setLEDState(ledIL07Off, ledIL07On, inputStates.doorSwitchDetect);
                setLEDState(ledIL08Off, ledIL08On, inputStates.doorOpenSwitch);
            }
            if (_bgwAR != null)
            {
                _bgwAR.Dispose();
                _bgwAR = null;
            }
            // Closes the loop; setupActivityRegister polls again and decides whether another round
            // runs.
            setupActivityRegister();
        }
        /// <summary>
        /// Paints input states from a reading passed in, with every pair On-first, unlike the
        /// completion handler above.
        /// </summary>
        private void displayInputStates(ccTalkInputStates inputState)
        {
            setLEDState(ledIL01On, ledIL01Off, inputState.hopperRetainerBar);
            setLEDState(ledIL02On, ledIL02Off, inputState.hopperChuteCover);
            setLEDState(ledIL03On, ledIL03Off, inputState.exitCupSensor);
            setLEDState(ledIL04On, ledIL04Off, inputState.wakeUpSensor);
            setLEDState(ledIL05On, ledIL05Off, inputState.doorControllerPCBDetect);
            setLEDState(ledIL06On, ledIL06Off, inputState.transferTrackMotorError);
            setLEDState(ledIL07On, ledIL07Off, inputState.doorSwitchDetect);
            setLEDState(ledIL08On, ledIL08Off, inputState.doorOpenSwitch);
        }
        #endregion
        #region OptoStates
        /// <summary>
        /// Fast opto read, chosen when the extra opto rows are hidden; only six values are painted
        /// from it.
        /// </summary>
        private void displayOptoStatesFastDoWork(object sender, DoWorkEventArgs e)
        {
            if (_cct != null)
                e.Result = _cct.requestOptoStatesFast();
        }
        /// <summary>
        /// Paints pairs 01–04, 09 and 10, the only opto rows setOptoStateSpeed leaves visible in
        /// fast mode.
        /// </summary>
        private void displayOptoStatesFastComplete(object sender, RunWorkerCompletedEventArgs e)
        {
            if(e.Error == null && radOSOn.IsChecked.Value)
            {
                ccTalkOptoStates optoStates = (ccTalkOptoStates)e.Result;
                setLEDState(ledOS01On, ledOS01Off, optoStates.sorterExitHopper1);
                setLEDState(ledOS02On, ledOS02Off, optoStates.sorterExitHopper2);
                setLEDState(ledOS03On, ledOS03Off, optoStates.sorterExitHopper3);
                setLEDState(ledOS04On, ledOS04Off, optoStates.sorterExitHopper4);
                setLEDState(ledOS09On, ledOS09Off, optoStates.transferTrackToExitCup);
                setLEDState(ledOS10On, ledOS10Off, optoStates.transferTrackToActiveCashbox);
            }
            if (_bgwAR != null)
            {
                _bgwAR.Dispose();
                _bgwAR = null;
            }
            // Moves on to the input step, even when the read failed.
            setupInputStates();
        }
        /// <summary>
        /// Full opto read, used when row 05 is visible.
        /// </summary>
        private void displayOptoStatesSlowDoWork(object sender, DoWorkEventArgs e)
        {
            if (_cct != null)
                e.Result = _cct.requestOptoStates();
        }
        /// <summary>
        /// Paints all 21 opto pairs on success with the option on; row 14 is drawn from the negated
        /// reading.
        /// </summary>
        private void displayOptoStatesSlowComplete(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Error == null)
            {
                if (radOSOn.IsChecked.Value)
                {
                    ccTalkOptoStates optoStates = (ccTalkOptoStates)e.Result;
                    setLEDState(ledOS01On, ledOS01Off, optoStates.sorterExitHopper1);
                    setLEDState(ledOS02On, ledOS02Off, optoStates.sorterExitHopper2);
                    setLEDState(ledOS03On, ledOS03Off, optoStates.sorterExitHopper3);
                    setLEDState(ledOS04On, ledOS04Off, optoStates.sorterExitHopper4);
                    setLEDState(ledOS05On, ledOS05Off, optoStates.hopperExit1);
                    setLEDState(ledOS06On, ledOS06Off, optoStates.hopperExit2);
                    setLEDState(ledOS07On, ledOS07Off, optoStates.hopperExit3);
                    setLEDState(ledOS08On, ledOS08Off, optoStates.hopperExit4);
                    setLEDState(ledOS09On, ledOS09Off, optoStates.transferTrackToExitCup);
                    setLEDState(ledOS10On, ledOS10Off, optoStates.transferTrackToActiveCashbox);
                    setLEDState(ledOS11On, ledOS11Off, optoStates.transferTrackFlagOpto);
                    setLEDState(ledOS12On, ledOS12Off, optoStates.activeCashboxToTransferChamber);
                    setLEDState(ledOS13On, ledOS13Off, optoStates.activeCashboxTrackFlagOpto);
                    //Invert reading 
                    setLEDState(ledOS14On, ledOS14Off, !optoStates.sortModuleFittedOpto);
                    setLEDState(ledOS15On, ledOS15Off, optoStates.transferChamberFull);
                    setLEDState(ledOS16On, ledOS16Off, optoStates.validatorAcceptorPathOpto);
                    setLEDState(ledOS17On, ledOS17Off, optoStates.validatorAcceptorRejectPathOpto);
                    setLEDState(ledOS18On, ledOS18Off, optoStates.debrisFlapClosedOpto);
                    setLEDState(ledOS19On, ledOS19Off, optoStates.validatorDiameterOpto1);
                    setLEDState(ledOS20On, ledOS20Off, optoStates.validatorDiameterOpto2);
                    setLEDState(ledOS21On, ledOS21Off, optoStates.validatorDiameterOpto3);
                }
                // As in the activity handler, the worker is disposed only on success.
                if (_bgwAR != null)
                {
                    _bgwAR.Dispose();
                    _bgwAR = null;
                }
            }
            // Moves on to the input step whatever the result.
            setupInputStates();
        }

        /// <summary>
        /// Paints every opto pair from a reading passed in, with row 14 not inverted, unlike the
        /// slow completion handler.
        /// </summary>
        private void displayOptoStates(ccTalkOptoStates optpState)
        {
            setLEDState(ledOS01On, ledOS01Off, optpState.sorterExitHopper1);
            setLEDState(ledOS02On, ledOS02Off, optpState.sorterExitHopper2);
            setLEDState(ledOS03On, ledOS03Off, optpState.sorterExitHopper3);
            setLEDState(ledOS04On, ledOS04Off, optpState.sorterExitHopper4);
            setLEDState(ledOS05On, ledOS05Off, optpState.hopperExit1);
            setLEDState(ledOS06On, ledOS06Off, optpState.hopperExit2);
            setLEDState(ledOS07On, ledOS07Off, optpState.hopperExit3);
            setLEDState(ledOS08On, ledOS08Off, optpState.hopperExit4);
            setLEDState(ledOS09On, ledOS09Off, optpState.transferTrackToExitCup);
            setLEDState(ledOS10On, ledOS10Off, optpState.transferTrackToActiveCashbox);
            setLEDState(ledOS11On, ledOS11Off, optpState.transferTrackFlagOpto);
            setLEDState(ledOS12On, ledOS12Off, optpState.activeCashboxToTransferChamber);
            setLEDState(ledOS13On, ledOS13Off, optpState.activeCashboxTrackFlagOpto);
            setLEDState(ledOS14On, ledOS14Off, optpState.sortModuleFittedOpto);
            setLEDState(ledOS15On, ledOS15Off, optpState.transferChamberFull);
            setLEDState(ledOS16On, ledOS16Off, optpState.validatorAcceptorPathOpto);
            setLEDState(ledOS17On, ledOS17Off, optpState.validatorAcceptorRejectPathOpto);
            setLEDState(ledOS18On, ledOS18Off, optpState.debrisFlapClosedOpto);
            setLEDState(ledOS19On, ledOS19Off, optpState.validatorDiameterOpto1);
            setLEDState(ledOS20On, ledOS20Off, optpState.validatorDiameterOpto2);
            setLEDState(ledOS21On, ledOS21Off, optpState.validatorDiameterOpto3);
        }
        #endregion
        #endregion

        /// <summary>
        /// Adds 100 ms for each enabled option and uses 200 ms when none is on: activity and opto
        /// on gives 200, all three give 300, none gives 200.
        /// </summary>
        private int calculateTimerIntervalMS()
        {
            int endValue = 0;

            if (radACOn.IsChecked.Value)
                endValue = endValue + 100;
            if (radOSOn.IsChecked.Value)
                endValue = endValue + 100;
            if (radILOn.IsChecked.Value)
                endValue = endValue + 100;
            if (endValue == 0)
                endValue = 200;
            return endValue;
        }
        /// <summary>
        /// Ticks run on the UI thread every two seconds until deviceSniffer gets a poll reply and
        /// stops the timer.
        /// </summary>
        private void setUpDeviceSniffer()
        {
            //periodically comb through the HID scanning for the device
            _ds = new DispatcherTimer();
            _ds.Tick += new EventHandler(deviceSniffer);
            _ds.Interval = new TimeSpan(0, 0, 0, 2);
            _ds.Start();
        }
        /// <summary>
        /// Chooses the read by the visibility of row 05, which setOptoStateSpeed controls: visible
        /// gives the full read, hidden the fast one; with the option off it goes straight to the
        /// input step without a read.
        /// </summary>
        private void setupOptoStates()
        {
            if (radOSOn.IsChecked.Value)
            {
                if (spOS05.IsVisible)
                {
                    _bgwAR = new BackgroundWorker();
                    _bgwAR.DoWork += new DoWorkEventHandler(displayOptoStatesSlowDoWork);
                    _bgwAR.RunWorkerCompleted += new RunWorkerCompletedEventHandler(displayOptoStatesSlowComplete);
                    _bgwAR.RunWorkerAsync();
                }
                else
                {
                    _bgwAR = new BackgroundWorker();
                    _bgwAR.DoWork += new DoWorkEventHandler(displayOptoStatesFastDoWork);
                    _bgwAR.RunWorkerCompleted += new RunWorkerCompletedEventHandler(displayOptoStatesFastComplete);
                    _bgwAR.RunWorkerAsync();
                }
            }
            else
                setupInputStates();
        }
        /// <summary>
        /// With the option off the step is skipped and control returns to setupActivityRegister
        /// with no read.
        /// </summary>
        private void setupInputStates()
        {
            if (radILOn.IsChecked.Value)
            {
                _bgwAR = new BackgroundWorker();
                _bgwAR.DoWork += new DoWorkEventHandler(displayInputStatesDoWork);
                _bgwAR.RunWorkerCompleted += new RunWorkerCompletedEventHandler(displayInputStatesComplete);
                _bgwAR.RunWorkerAsync();
            }
            else
                setupActivityRegister();
        }
        /// <summary>
        /// Head of the polling loop and the only place queued clicks run; it polls synchronously on
        /// the UI thread each round, and if the window is unloaded, the link is null or the poll
        /// fails, it returns without starting another step, so the chain ends until something calls
        /// here again.
        /// </summary>
        private void setupActivityRegister()
        {
            // The polling chain ends when the window closes
            if (IsLoaded && _cct != null && _cct.sendPoll())
            {
                //check if a button has been hit
                //then fire it if we are connected
                //fire a solenoid
                if (_btn > 0)
                {
                    // Ranges: 40–48 go to fireSolenoid, 11–39 to motorButtonHandler and above 50
                    // to the switch; for example 23 runs motor 2 forwards at the AC slider speed,
                    // while codes such as 49, 50 or 5 do nothing but are still cleared.
                    if (_btn > 39 && _btn < 49)
                        fireSolenoid(_btn);
                    else if (_btn > 10 && _btn < 40) //a motor start
                        motorButtonHandler(_btn);
                    else if (_btn > 50)
                    {
                        // The window actions run inside this call and the child windows open
                        // modally, so the chain pauses until they close.
                        switch (_btn)
                        {
                            case 51: //fault log
                                launchRFCWindow();
                                break;
                            case 52: //srevice record
                                launchVSRWindow();
                                break;
                            case 53: //SDD
                                saveSDD();
                                break;
                            case 54: //park rotor
                                runMotorPark();
                                break;
                        }

                    }
                    // Cleared after handling so each click acts once.
                    _btn = 0;
                }
                // With every option off no read is started, but queued clicks still need
                // servicing, so a 500 ms timer calls back here instead.
                if (!radACOn.IsChecked.Value && !radILOn.IsChecked.Value && !radOSOn.IsChecked.Value)                   //if nothing is enabled play back slowly
                {
                    // keep handling the buttons without blocking the window; radOn_Checked restarts the chain once an option is on
                    DispatcherTimer idle = new DispatcherTimer { Interval = new TimeSpan(0, 0, 0, 0, 500) };
                    // The tick stops its own timer so it fires once, and checks the options again
                    // because radOn_Checked may already have started a new chain; calling here as
                    // well would run two chains at once.
                    idle.Tick += delegate { idle.Stop(); if (!radACOn.IsChecked.Value && !radILOn.IsChecked.Value && !radOSOn.IsChecked.Value) setupActivityRegister(); };
                    idle.Start();
                }
                else
                {
                    // The activity read goes first; if it is off, the round starts at the opto
                    // step.
                    if (radACOn.IsChecked.Value)
                    {
                        _bgwAR = new BackgroundWorker();
                        _bgwAR.DoWork += new DoWorkEventHandler(displayActivityRegisterDoWork);
                        _bgwAR.RunWorkerCompleted += new RunWorkerCompletedEventHandler(displayActivityRegisterComplete);
                        _bgwAR.RunWorkerAsync();
                    }
                    else
                        setupOptoStates();

                }
            }
        }
        #region Device management
        /// <summary>
        /// Repeats the constructor's lookup on each tick; with no saved serial the tick does
        /// nothing and the timer keeps running.
        /// </summary>
        private void deviceSniffer(object sender, EventArgs e)
        {
            //scan the HID list for a device
            if(Settings.Default.lastDeviceSerialNumber != string.Empty)
            {
                HIDDeviceInfo hdiDHID = ccTalk.clsCCTalkSupport.getDeviceBySerialNumber(Settings.Default.lastDeviceSerialNumber);

                if (hdiDHID != null)
                {
                    HIDDevice hDevice = new HIDDevice();
                    // A device that is found but does not answer is opened again with a new
                    // HIDDevice on every tick.
                    if (hDevice.Open(hdiDHID))
                        _cct = new ccTalk.clsCCTalk(hDevice);

                    // _cct may be a link kept from an earlier tick if this tick's open failed.
                    if(_cct != null && _cct.sendPoll())
                    {
                        // The timer stops before the chain starts, so later ticks cannot start a
                        // second chain.
                        _ds.Stop();
                        _ds = null;
                        setConnectedImage(true);
                        setupActivityRegister();
                    }
                    else
                        setConnectedImage(false);
                }
            }
        }
        /// <summary>
        /// Swaps the icon and tooltip; the relative pack URIs point to PNG resources built into
        /// this assembly.
        /// </summary>
        private void setConnectedImage(bool connected)
        {
            if(connected)
            {
                imgConnection.Source = new BitmapImage(new Uri("/CR5000ControlWPF;component/resources/device64good.png", System.UriKind.Relative));
                imgConnection.ToolTip = "Connected";
            }                
            else
            {
                imgConnection.Source = new BitmapImage(new Uri("/CR5000ControlWPF;component/resources/device64fail.png", System.UriKind.Relative));
                imgConnection.ToolTip = "Not connected";
            }
        }
        #endregion
        /// <summary>
        /// Closing unloads the window, which runs the cleanup below.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            //close the window
            Close();
        }

        /// <summary>
        /// Stops the retry timer and disposes the current worker; Dispose does not abort a read
        /// already running, so the chain carries on until it next reaches setupActivityRegister,
        /// where the IsLoaded check ends it.
        /// </summary>
        private void Window_Unloaded(object sender, RoutedEventArgs e)
        {
            if (_ds != null)
            {
                _ds.Stop();
                _ds = null;
            }
            if (_bgwAR != null)
            {
                _bgwAR.Dispose();
                _bgwAR = null;
            }
        }

        #region Motors
        /// <summary>
        /// Reads the tens digit as the motor and the units digit as the direction: 11–19 is motor 1
        /// with the TC slider, 21–29 motor 2 with the AC slider, 31–39 motor ID 4 with the S
        /// slider; for example 32 gives motor 4 and direction 2, which sends forward with speed 0.
        /// </summary>
        private void motorButtonHandler(int buttonID)
        {
            int motorID = 0;
            int direction = 0;
            bool motorForwards = false;
            int speed = 0;

            if (buttonID > 10 && buttonID < 20)
            {
                motorID = 1;
                direction = buttonID - 10;
                speed = (int)slSpeedTC.Value;
            }
            if (buttonID > 20 && buttonID < 30)
            {
                motorID = 2;
                direction = buttonID - 20;
                speed = (int)slSpeedAC.Value;
            }
            if (buttonID > 30 && buttonID < 40)
            {
                motorID = 4;
                direction = buttonID - 30;
                speed = (int)slSpeedS.Value;
            }

            // Units 1 run in reverse at the slider speed, 2 stops by sending speed 0, and 3 runs
            // forward; any other units digit keeps reverse with the slider speed.
            switch (direction)
            {
                case 1:
                    motorForwards = false;
                    break;
                case 2:
                    motorForwards = true;
                    speed = 0;
                    break;
                case 3:
                    motorForwards = true;
                    break;
            }
            motorHandler(motorID, motorForwards, speed);
        }

        /// <summary>
        /// Speeds above 160 need a Yes in a modal warning, and No sends nothing; it runs inside the
        /// polling chain, so the chain waits for the answer.
        /// </summary>
        private void motorHandler(int motorID, bool motorDirectionForward, int speed)
        {
            //If a motor speed of > 160 is usedd warn the user of potential damage to the unit
            if(speed > 160)
            {
                if(MessageBox.Show(string.Format("160 is the maximum safe operating speed rating for worm drives in {1}.{0}{0}Do you really want to exceed this?"
                    , Environment.NewLine, _productName), string.Format("{0} Diagnostics", _productName), MessageBoxButton.YesNo, MessageBoxImage.Exclamation) == MessageBoxResult.Yes)
                    _cct.operateMotors(motorID, motorDirectionForward, speed);
            }
            else
                _cct.operateMotors(motorID, motorDirectionForward, speed);
        }
        //Transfer
        private void btnTTRev_Click(object sender, RoutedEventArgs e)
        {
            // Motor buttons only queue a code; the command is sent when the chain next reaches
            // setupActivityRegister, so nothing happens while disconnected.
            _btn = 11;            
        }

        private void btnTTStop_Click(object sender, RoutedEventArgs e)
        {
            _btn = 12;
        }

        private void btnTTFwd_Click(object sender, RoutedEventArgs e)
        {
            _btn = 13;
        }
        //Active Cashbox
        private void btnACRev_Click(object sender, RoutedEventArgs e)
        {
            // Codes 21–23 drive motor 2 with the AC speed slider.
            _btn = 21;
        }

        private void btnACStop_Click(object sender, RoutedEventArgs e)
        {
            _btn = 22;
        }

        private void btnACFwd_Click(object sender, RoutedEventArgs e)
        {
            _btn = 23;
        }
        //Sorter Module
        private void btnVSRev_Click(object sender, RoutedEventArgs e)
        {
            // Codes 31–33 drive motor ID 4, not 3, with the S speed slider.
            _btn = 31;
        }

        private void btnVSStop_Click(object sender, RoutedEventArgs e)
        {
            _btn = 32;
        }

        private void btnVSFwd_Click(object sender, RoutedEventArgs e)
        {
            _btn = 33;
        }
        #endregion
        /// <summary>
        /// Queues code 51, which opens the fault code viewer on the next round.
        /// </summary>
        private void btnRFC_Click(object sender, RoutedEventArgs e)
        {
			//Log Viewer (-> Register64)
            _btn = 51;
        }
        /// <summary>
        /// Opens modally from inside the chain, so polling pauses while the viewer is open.
        /// </summary>
        private void launchRFCWindow()
        {
            FaultCodeViewer fcv = new FaultCodeViewer(_productName);
            fcv.ShowDialog();
            fcv = null;
        }
        /// <summary>
        /// Queues code 52, which opens the service record window on the next round.
        /// </summary>
        private void btnVSR_Click(object sender, RoutedEventArgs e)
        {            
            //Firmware and product SN (-> Register177)
            _btn = 52;
        }
        /// <summary>
        /// Modal like the fault viewer, so polling waits for it to close.
        /// </summary>
        private void launchVSRWindow()
        {
            ServiceRecord sr = new ServiceRecord(_productName);
            sr.ShowDialog();
            sr = null;
        }
        /// <summary>
        /// Queues code 53, which runs saveSDD on the next round.
        /// </summary>
        private void btnSDD_Click(object sender, RoutedEventArgs e)
        {
            //Save SDD to PC
            _btn = 53;
        }
        /// <summary>
        /// The dialog result is ignored: a cancelled dialog leaves FileName empty, so nothing is
        /// read and File.Exists on the empty name returns false. Otherwise the SDD data is read
        /// synchronously and written over any existing file, and the return value is whether the
        /// file exists afterwards.
        /// </summary>
        private bool saveSDD()
        {
            Microsoft.Win32.SaveFileDialog sfd = new Microsoft.Win32.SaveFileDialog();

            // The last browse path is only read here; this method does not update it.
            if (Settings.Default.lastSDDBrowsePath.Length == 0)
                sfd.InitialDirectory = System.Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            else
                sfd.InitialDirectory = Settings.Default.lastSDDBrowsePath;

            sfd.Filter = "SDD File|*.bin";
            sfd.Title = "Save an SDD File";
            sfd.ShowDialog();

            if (sfd.FileName != string.Empty)
            {
                byte[] sddFile = _cct.readSDDFile();
                // An empty read writes nothing and leaves any existing file in place.
                if (sddFile.Length != 0)
                {
                    // The old file is deleted before writing, so a failed write, whose exception
                    // is swallowed, leaves no file and a false return.
                    if (File.Exists(sfd.FileName))                    
                        File.Delete(sfd.FileName);

                    try
                    {
                        File.WriteAllBytes(sfd.FileName, sddFile);                        
                    }
                    catch { }
                    sddFile = null;
                }
            }
            return (File.Exists(sfd.FileName));
        }

        /// <summary>
        /// Polls again before parking so the icon reflects the link; with no link it does nothing,
        /// and if the poll fails it shows the failed icon and skips the command.
        /// </summary>
        private void runMotorPark()
        {
            if (_cct != null)
            {
                if(_cct.sendPoll())
                {
                    setConnectedImage(true);
                    //continue
                    if (_cct.parkRotor())                    
                        MessageBox.Show(string.Format("Wait for Singulator rotor to stop.{0}Once rotor has stopped it is safe to remove the rotor and clean the deck."
                            , Environment.NewLine), string.Format("{0} Diagnostics", _productName), MessageBoxButton.OK, MessageBoxImage.Asterisk);                    
                    else
                        MessageBox.Show(string.Format("Failed to park singulator motor.{0}Are you sure your validator and controller firmware support this command?"
                            , Environment.NewLine), string.Format("{0} Diagnostics", _productName), MessageBoxButton.OK, MessageBoxImage.Hand);
                }
                else
                    setConnectedImage(false);
            }
        }

        /// <summary>
        /// Takes the seventh character of the sender's name as the solenoid number, so "radSol3"
        /// gives 3 and code 43; the digits 8 and 9 fall to the default of 44, and a non-digit there
        /// makes Convert throw a FormatException.
        /// </summary>
        private void radSol_Checked(object sender, RoutedEventArgs e)
        {
            //determine the solenoid ID passed in the name
            int solenoidID = Convert.ToInt32((((RadioButton)sender).Name.Substring(6, 1)));
            switch (solenoidID)
            {
                
                case 0: //Debris Flap (Not settable on CR2000 - CR4000)
                    _btn = 40;
                    break;
                case 1: //Sorter Hopper 1
                    _btn = 41;
                    break;
                case 2: //Sorter Hopper 2
                    _btn = 42;
                    break;
                case 3: //Sorter Hopper 3
                    _btn = 43;
                    break;
                case 4: //Sorter Hopper 4
                    _btn = 44;
                    break;
                case 5: //to AC
                    _btn = 45;
                    break;
                case 6: //from AC
                    _btn = 46;
                    break;
                case 7: //Validator Accept
                    _btn = 47;
                    break;
                default:
                    _btn = 44;
                    break;
            }
        }
        /// <summary>
        /// Maps code 40–47 to a solenoid (40 and unknown codes give EXIT_CUP_ENTRY), arms the timer
        /// that unchecks the radio buttons, then sends the test command on a worker.
        /// </summary>
        private void fireSolenoid(int buttonID)
        {
            solenoidValues sol;
            switch (buttonID)
            {
                
                case 40:
                    sol = solenoidValues.EXIT_CUP_ENTRY;
                    break;
                case 41:
                    sol = solenoidValues.SORTER_HOPPER_1;
                    break;
                case 42:
                    sol = solenoidValues.SORTER_HOPPER_2;
                    break;
                case 43:
                    sol = solenoidValues.SORTER_HOPPER_3;
                    break;
                case 44:
                    sol = solenoidValues.SORTER_HOPPER_4;
                    break;
                case 45:
                    sol = solenoidValues.TRANSFER_TO_CASHBOX;
                    break;
                case 46:
                    sol = solenoidValues.CASHBOX_TO_TRANSFER;
                    break;
                case 47:
                    sol = solenoidValues.VALIDATOR_ACCEPT;
                    break;
                default:
                    sol = solenoidValues.EXIT_CUP_ENTRY;
                    break;
            }

            //first switch off all th solenoids
            if (_dtc != null)
            {
                if (_dtc.IsEnabled)
                    _dtc.Stop();
                _dtc = null;
            }

            // A new timer per call means the buttons are cleared 500 ms after the latest test, not
            // the first.
            _dtc = new DispatcherTimer();
            _dtc.Tick += new EventHandler(radSolOff);
            _dtc.Interval = new TimeSpan(0, 0, 0, 0, 500);
            _dtc.Start();

            // The worker has no completion handler, so a failed command is not reported.
            _bgwS = new BackgroundWorker();
            _bgwS.DoWork += new DoWorkEventHandler(_bgwS_DoWork);
            _bgwS.RunWorkerAsync(sol);
        }

        /// <summary>
        /// Runs on a pool thread; the solenoid arrives boxed in Argument and is unboxed here.
        /// </summary>
        void _bgwS_DoWork(object sender, DoWorkEventArgs e)
        {
            var sol = (solenoidValues)e.Argument;
            _cct.testSolenoid(sol);
        }

        /// <summary>
        /// Unchecks the solenoid radio buttons, then stops and drops the timer so it runs once per
        /// test.
        /// </summary>
        private void radSolOff(object sender, EventArgs e)
        {
            //switch off the solenoid options
            RadioButton rbS0 = this.radSol0;
            RadioButton rbS1 = this.radSol1;
            RadioButton rbS2 = this.radSol2;
            RadioButton rbS3 = this.radSol3;
            RadioButton rbS4 = this.radSol0;
            RadioButton rbS5 = this.radSol4;
            RadioButton rbS6 = this.radSol5;
            RadioButton rbS7 = this.radSol6;
            RadioButton rbS8 = this.radSol7;

            rbS8.IsChecked = rbS7.IsChecked = rbS6.IsChecked = rbS5.IsChecked
                = rbS4.IsChecked = rbS3.IsChecked = rbS2.IsChecked = rbS1.IsChecked
                = rbS0.IsChecked = false;
            _dtc.Stop();
            _dtc = null;

        }

        /// <summary>
        /// Unlike the other buttons this sends its command straight from the click, outside the
        /// polling chain.
        /// </summary>
        private void btnDF_Click(object sender, RoutedEventArgs e)
        {
            _cct.switchDebrisFlap(true, 0);
        }

        /// <summary>
        /// Turning a group off blanks its LEDs, since completion handlers stop painting while the
        /// option is off.
        /// </summary>
        private void radACOff_Checked(object sender, RoutedEventArgs e)
        {
            clearAC();
        }

        private void radOSOff_Checked(object sender, RoutedEventArgs e)
        {
            clearOS();
        }

        private void radILOff_Checked(object sender, RoutedEventArgs e)
        {
            clearIL();
        }

        /// <summary>
        /// Turns off both LEDs of a pair; the null check covers events raised while the XAML is
        /// still loading, when named LEDs may not be assigned yet.
        /// </summary>
        private void clearLED(UserControls.ucLEDRound onLED, UserControls.ucLEDRound offLED)
        {
            if(onLED != null)
                onLED.LEDOn = offLED.LEDOn = false;
        }

        /// <summary>
        /// Blanks all 21 opto pairs, including the rows hidden in fast mode.
        /// </summary>
        private void clearOS()
        {
            clearLED(ledOS01On, ledOS01Off);
            clearLED(ledOS02On, ledOS02Off);
            clearLED(ledOS03On, ledOS03Off);
            clearLED(ledOS04On, ledOS04Off);
            clearLED(ledOS05On, ledOS05Off);
            clearLED(ledOS06On, ledOS06Off);
            clearLED(ledOS07On, ledOS07Off);
            clearLED(ledOS08On, ledOS08Off);
            clearLED(ledOS09On, ledOS09Off);
            clearLED(ledOS10On, ledOS10Off);
            clearLED(ledOS11On, ledOS11Off);
            clearLED(ledOS12On, ledOS12Off);
            clearLED(ledOS13On, ledOS13Off);
            clearLED(ledOS14On, ledOS14Off);
            clearLED(ledOS15On, ledOS15Off);
            clearLED(ledOS16On, ledOS16Off);
            clearLED(ledOS17On, ledOS17Off);
            clearLED(ledOS18On, ledOS18Off);
            clearLED(ledOS19On, ledOS19Off);
            clearLED(ledOS20On, ledOS20Off);
            clearLED(ledOS21On, ledOS21Off);
        }

        /// <summary>
        /// Blanks all eight input pairs.
        /// </summary>
        private void clearIL()
        {
            clearLED(ledIL01On, ledIL01Off);
            clearLED(ledIL02On, ledIL02Off);
            clearLED(ledIL03On, ledIL03Off);
            clearLED(ledIL04On, ledIL04Off);
            clearLED(ledIL05On, ledIL05Off);
            clearLED(ledIL06On, ledIL06Off);
            clearLED(ledIL07On, ledIL07Off);
            clearLED(ledIL08On, ledIL08Off);
        }

        /// <summary>
        /// Blanks all eleven activity register pairs.
        /// </summary>
        private void clearAC()
        {
            clearLED(ledAR01On, ledAR01Off);
            clearLED(ledAR02On, ledAR02Off);
            clearLED(ledAR03On, ledAR03Off);
            clearLED(ledAR04On, ledAR04Off);
            clearLED(ledAR05On, ledAR05Off);
            clearLED(ledAR06On, ledAR06Off);
            clearLED(ledAR07On, ledAR07Off);
            clearLED(ledAR08On, ledAR08Off);
            clearLED(ledAR09On, ledAR09Off);
            clearLED(ledAR10On, ledAR10Off);
            clearLED(ledAR11On, ledAR11Off);
        }

        /// <summary>
        /// The name is compared case-insensitively: "radOSFast" hides rows 05–08 and 11–21 and
        /// leaves six, and any other button shows all 21; the visibility of row 05 then picks the
        /// read in setupOptoStates, and Hidden keeps the layout space.
        /// </summary>
        private void setOptoStateSpeed(RadioButton button)
        {
            // Skipped while the rows are not yet assigned during loading.
            if (spOS01 != null)
            {
                if (button.Name.ToUpper() == "RADOSFAST")
                {
                    spOS05.Visibility = spOS06.Visibility = spOS07.Visibility = spOS08.Visibility
                        = spOS11.Visibility = spOS12.Visibility = Visibility.Hidden;

                    spOS13.Visibility = spOS14.Visibility = spOS15.Visibility = spOS16.Visibility
                        = spOS17.Visibility = spOS18.Visibility = Visibility.Hidden;

                    spOS19.Visibility = spOS20.Visibility = spOS21.Visibility = Visibility.Hidden;
                }
                else
                {
                    spOS05.Visibility = spOS06.Visibility = spOS07.Visibility = spOS08.Visibility
                        = spOS11.Visibility = spOS12.Visibility = Visibility.Visible;

                    spOS13.Visibility = spOS14.Visibility = spOS15.Visibility = spOS16.Visibility
                        = spOS17.Visibility = spOS18.Visibility = Visibility.Visible;

                    spOS19.Visibility = spOS20.Visibility = spOS21.Visibility = Visibility.Visible;
                }
            }
        }

        private void radSpeed_Checked(object sender, RoutedEventArgs e)
        {
            setOptoStateSpeed((RadioButton)sender);
        }
        /// <summary>
        /// Counts the options that are on after the change and restarts the chain only when fewer
        /// than two are on, meaning this was the first one turned on and the chain was idling; with
        /// two or more on, the running chain picks up the new option on its next round.
        /// </summary>
        private void radOn_Checked(object sender, RoutedEventArgs e)
        {

            // Skipped while the radio buttons are still being created during loading.
            if (radILOn != null)
            {
                int enabled = 0;
                if (radACOn.IsChecked.Value)
                    enabled++;
                if (radOSOn.IsChecked.Value)
                    enabled++;
                if (radILOn.IsChecked.Value)
                    enabled++;
                if (enabled < 2)
                {
                    // Disposing the worker does not stop a read already running.
                    if (_bgwAR != null)
                    {
                        _bgwAR.Dispose();
                        _bgwAR = null;
                    }
                    setupActivityRegister();
                }
            }
        }

        /// <summary>
        /// Runs motor 1 through the 18 speed values in order, flipping direction every step and
        /// holding each for one second with Thread.Sleep, so the UI thread is blocked for about 18
        /// seconds; zero entries send speed 0.
        /// </summary>
        private void btnTTStop_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            int[] pitch = new int[] {186, 186, 140, 250, 186, 140, 0, 98, 98, 78, 98, 140, 186, 0, 140, 186, 250, 186};
            int delay = 1000;

            bool direction = true;

            for(int cnt = 0; cnt < pitch.Length; cnt++)
            {
                _cct.operateMotors(1, direction, pitch[cnt]);
                System.Threading.Thread.Sleep(delay);
                direction = !direction;
            }
        }

        /// <summary>
        /// Queues code 54, which runs runMotorPark on the next round.
        /// </summary>
        private void btnParkRotor_Click(object sender, RoutedEventArgs e)
        {
            //Park singulator motor rotor
            _btn = 54;
        }		
    }
}
