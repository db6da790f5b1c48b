using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.ComponentModel;
using System.Xml;
using System.Diagnostics;
using System.Threading;
using System.IO;

using ccTalk;
using HID;

using CR5000ControlWPF.Properties;

namespace CR5000ControlWPF
{
    #pragma warning disable 1591

    /// <summary>
    /// Interaction logic for CR5000Window.xaml
    /// </summary>
	public partial class CR5000Window : Window
	{

        // Declare standard PRIVATE variables
        private clsCCTalk _cct = null;
        /// <summary>
        /// Bound through coinSpecs. It is only changed on the UI thread, as WPF requires for a
        /// collection bound to a list control.
        /// </summary>
        private ObservableCollection<ListBoxItem> _spcs = new ObservableCollection<ListBoxItem>();
        /// <summary>
        /// Kept until DetermineProductName recognises the bootloader string. The product-specific
        /// styles fall back to Green for it.
        /// </summary>
        private string _productName = "CRX000";

        // Declare standard PUBLIC variables
        public ObservableCollection<ListBoxItem> coinSpecs { get { return _spcs; } }
        /// <summary>
        /// The window does not announce changes to this property, so bindings read it once.
        /// </summary>
        public string ProductName { get { return _productName; } set { _productName = value; } }

        /// <summary>
        /// Constructor, initialises the display and the cctalk connection
        /// </summary>
		public CR5000Window()
		{
            // Initialise the UI components
			this.InitializeComponent();

            // Get the title - change widths for each condition
			Title = getTitleAndVersion(false);

            // Lets the XAML bind to coinSpecs and ProductName on this window.
            this.DataContext = this;

            // The device list is shown before the window appears. Cancelling it shuts the
            // application down.
            DeviceListWindow frm = new DeviceListWindow(getTitleAndVersion(true));
            // Only display the UI if a device is connected, initalisation is done in the single instance handling
            if (!frm.ShowDialog().Value)
            {
                // No connection after pressing cancel - Shutdown the appl;ication
                Application.Current.Shutdown();
            }
            frm = null;
		}

        /// <summary>
        /// Called after loading of the main window. Updates all values from CT
        /// </summary>
		private void Window_Loaded(object sender, RoutedEventArgs e)
		{
            // Force launch connection window
            initNewConnection(true);
        }

        /// <summary>
        /// clears the current display
        /// </summary>
        private void clearDisplay()
        {
            // Set image state properties
            setConnectedImage(false);
            // Clear each of the peripheral borders
            brdAcc.Visibility = brdCtr.Visibility = brdDnm1.Visibility = brdDnm2.Visibility = brdDor.Visibility = 
                brdHop1.Visibility = brdHop2.Visibility = brdHop3.Visibility = brdHop4.Visibility = System.Windows.Visibility.Hidden;
        }

        /// <summary>
        /// Starts a new connection with a different device
        /// </summary>
        /// <param name="launchScripted">Indicated weather to call the new thread using the new or legacy calls</param>
        private void initNewConnection(bool launchScripted = false)
        {
            // Show the analysis and initialisation display
            grdBlind.Visibility = System.Windows.Visibility.Visible;
            lblStatus.Content = "Determine operating mode ...";
            // Initialise the current HID and CTALK connections
            initCCTalk();
            // A null connection means either no serial number is saved or the saved device could
            // not be found or opened. In that case no identify worker runs.
            if (_cct != null)
            {
                // Connection was sucessful
                // Set up the new background worker to initialise each peripheral
                _bgw = new BackgroundWorker();
                _bgw.DoWork += IdentifyConnectedDevice_DoWork;
                _bgw.RunWorkerCompleted += IndentifyConnectedDevice_Completed;
                _bgw.WorkerSupportsCancellation = true;
                // The flag is passed through as the worker's result, so the completed handler can
                // hand it on to initDisplay.
                _bgw.RunWorkerAsync(launchScripted);
            }
            // Always display the device selection window after the function has processed
            DeviceListWindow frm = new DeviceListWindow(getTitleAndVersion(true));
            // ShowDialog pumps the dispatcher, so the identify worker's completed handler, and the
            // peripheral loads it starts, can run while this dialog is still open.
            frm.ShowDialog();
            frm.Close();
            frm = null;
        }

        /// <summary>
        /// Called after the background thread has completed processing
        /// </summary>
        private void IndentifyConnectedDevice_Completed(object sender, RunWorkerCompletedEventArgs e)
        {
            // Identify the connected device
            DetermineProductName();
            // Process the normal initialisation workflow (I.e. interrogate and get values from each of the peripherals)
            initDisplay((bool)e.Result);
        }

        /// <summary>
        /// The background thread that attempts to identify the connected device
        /// </summary>
        private void IdentifyConnectedDevice_DoWork(object sender, DoWorkEventArgs e)
        {
            // Store the call method deteremined (new or legacy)
            e.Result = (bool)e.Argument;
            // Simply attempt to read the activity register. If it is being initialised wait until it finishes
            ccTalkActivityRegister activity = _cct.getActivityRegister();
            // Blocks this worker for up to 60 seconds while the device reports it is initialising,
            // so product detection happens only after the device has settled.
            waitForInitToFinish(60);
        }

        /// <summary>
        /// initialises the main display / retrieves values from CT unit
        /// </summary>
        private void initDisplay(bool launchScripted = false)
        {
            // Show the analysis and initialisation display
            grdBlind.Visibility = System.Windows.Visibility.Visible;
            lblStatus.Content = "Initialising ...";
            // Initialise the current HID and CTALK connections
            initCCTalk();
            // initCCTalk has just replaced the connection, so each call to initDisplay works on a
            // fresh link to the saved device.
            if (_cct != null)
            {
                // A device is connected - make sure it responds to a poll
                if (_cct.sendPoll())
                {
                    // The connected image is only set after a successful poll, so an open device
                    // that does not answer still shows as not connected.
                    setConnectedImage(true);
                    // Set up the new background worker to initialise each peripheral
                    _bgw = new BackgroundWorker();
                    _bgw.DoWork += peripheralLoadDoWork;
                    // Either completed handler drives the same peripheral chain. launchScripted
                    // only selects which one is attached.
                    if (launchScripted) _bgw.RunWorkerCompleted += peripheralLoadCompleteLaunchScript;
                    else _bgw.RunWorkerCompleted += peripheralLoadComplete;
                    // Handle warning messages
                    _bgw.ProgressChanged += peripheralLoadProgressChanged;
                    // Set up some simple values
                    _bgw.WorkerReportsProgress = true;
                    // Must be true, because peripheralLoadProgressChanged calls CancelAsync on
                    // this worker.
                    _bgw.WorkerSupportsCancellation = true;
                    lblStatus.Content = "Initialising controller";
                    // The controller is always loaded first. Its completed handler starts the next
                    // peripheral.
                    _bgw.RunWorkerAsync(peripheralTypes.CONTROLLER);
                }
                else
                {
                    // No response to poll
                    grdBlind.Visibility = System.Windows.Visibility.Hidden;
                    // The blind is lowered so the user can reach the menus, even though no values
                    // were loaded.
                    lblStatus.Content = "Did not respond to poll";
                }
            }
            else
            {
                DeviceListWindow frm = new DeviceListWindow(getTitleAndVersion(true));
                // Recursion continues until a device connects or the user cancels. launchScripted
                // is not carried into the retry.
                bool selected = frm.ShowDialog().Value;
                frm.Close();
                frm = null;
                // No connection after pressing cancel - Shutdown the application
                if (selected) initDisplay(false);
                else Application.Current.Shutdown();
            }
        }

        /// <summary>
        /// Used to generate a dialog message based on conditions found with a peripheral, without the dialog's close event being hooked into causing the CPBWorker to get stuck
        /// </summary>
        private void peripheralLoadProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // Progress codes map as follows: 1 means the hopper retainer bar input is active, 2
            // means the hopper chute cover input is active, and 3 means initialisation did not
            // finish within the wait. ProgressChanged runs on the UI thread, so the modal
            // MessageBox blocks there until OK is pressed.
            if (e.ProgressPercentage == 1)
            {
                MessageBox.Show("Please close the hopper bar and click OK.", string.Format("{0} Initialising", _productName), MessageBoxButton.OK, MessageBoxImage.Hand);
            }
            else if (e.ProgressPercentage == 2)
            {
                MessageBox.Show("Please close the hopper chute cover and click OK", string.Format("{0} Initialising", _productName), MessageBoxButton.OK, MessageBoxImage.Hand);
            }
            else if (e.ProgressPercentage == 3)
            {
                MessageBox.Show("Please ensure all peripherals are connected, hopper bar and chute are in their locked positions and power is On, then click OK", string.Format("{0} Initialising", _productName), MessageBoxButton.OK, MessageBoxImage.Hand);
            }
            // The main worker never checks CancellationPending, so this only sets the flag.
            // CancelAsync would throw if WorkerSupportsCancellation had not been set to true.
            _bgw.CancelAsync();
            // Each warning starts a fresh reconnect worker, which ends in initDisplay(true).
            // Closing the message box is the user's acknowledgement before the retry begins.
            _bgwAlt = new BackgroundWorker();
            _bgwAlt.DoWork += _bgwAlt_DoWork;
            _bgwAlt.RunWorkerCompleted += _bgw_RunWorkerCompleted;
            _bgwAlt.RunWorkerAsync();

        }

        /// <summary>
        /// Alternate Background worker thread - Doesnt have the Activity interrogator so should resolve the thread conflict
        /// </summary>
        private void _bgwAlt_DoWork(object sender, DoWorkEventArgs e)
        {
            // Clear the connection so it reservses the port
            _cct = null;
            // Wait 10 seconds
            Thread.Sleep(10000);
            // Runs after a ten-second pause during which _cct is null. Any UI handler touching
            // _cct in that window would fail.
            initCCTalk();
            // Waits up to 60 seconds more for the device to leave its initialising state before
            // the completed handler reloads the display.
            waitForInitToFinish(60);
        }

        /// <summary>
        /// called after the alternate bgw has completed
        /// </summary>
        private void _bgw_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            initDisplay(true);
        }


        /// <summary>
        /// Initialises the current ccTalk connection
        /// </summary>
        private void initCCTalk()
        {
            // Cleared first so that any failed lookup or open leaves _cct null. Every caller tests
            // for that.
            _cct = null;
            // An empty saved serial number means no device has been chosen yet, so _cct stays
            // null.
            if(Properties.Settings.Default.lastDeviceSerialNumber != string.Empty)
            {
                HIDDeviceInfo dev = clsCCTalkSupport.getDeviceBySerialNumber(Properties.Settings.Default.lastDeviceSerialNumber);
                if (dev != null)
                {
                    HIDDevice hid = new HIDDevice();
                    // The ccTalk wrapper is only built over a HID device that opened successfully.
                    if (hid.Open(dev))
                    {
                        _cct = new clsCCTalk(hid);
                    }
                }
            }
        }

        /// <summary>
        /// Initialises a peripheral and prepares values for display.
        /// function makes use of a bgw, as each call requires CTalk to send instructions and wait for a reply from the recycler
        /// </summary>
		private void peripheralLoadDoWork(object sender, DoWorkEventArgs e)
		{
			// The argument is the peripheral to read next. It is supplied by initDisplay for the
			// controller and by the completed handlers for each following peripheral.
			peripheralTypes type = (peripheralTypes)e.Argument;

            // Input states are read before anything else. An open retainer bar or chute cover
            // stops the load without waiting for initialisation.
            ccTalkInputStates inputStatus = _cct.requestInputStates();

            
            // During initialisation the window has been locked (safety)
            if (inputStatus.hopperRetainerBar)
            {
                // e.Result stays null here, so the completed handler returns early and the chain
                // of peripheral loads stops. The progress handler then starts the reconnect
                // attempt.
                _bgw.ReportProgress(1);
            }
            else if (inputStatus.hopperChuteCover)
            {
                _bgw.ReportProgress(2);
            }
            else
            {
                // Before reading the peripheral,
                // wait for initialisation to complete
                ccTalkActivityRegister activity = _cct.getActivityRegister();
                // If there is a non fatal faultcode - initialising is not going to complete
                if(activity.faultCondition)
                {
                    // With a fault condition set, initialisation is not expected to finish, so
                    // values are read straight away instead of waiting up to 60 seconds.
                    e.Result = peripheralLoadDoWorkStub(type, inputStatus, activity);
                }
                else
                {
                    // Wait for the initialisation to finish
                    // if there are no active alarms (e.g. jam).
                    if (waitForInitToFinish(60))
                    {
                        // Reached only when initialisation ended within 60 seconds, or was not
                        // running at all.
                        e.Result = peripheralLoadDoWorkStub(type, inputStatus, activity);
                    }
                    else
                    {
                        // Initialising did not finish after 60 seconds
                        _bgw.ReportProgress(3);
                    }
                }
            }
		}

        /// <summary>
        /// Simple call to set the thread's result - to repeated too many times
        /// </summary>
        /// <param name="typ">Peripheral Type</param>
        /// <param name="ipt">Input Status</param>
        /// <param name="act">Activity Register</param>
        /// <returns>Value of the peripheral</returns>
        private peripheralValues peripheralLoadDoWorkStub(peripheralTypes typ, ccTalkInputStates ipt, ccTalkActivityRegister act)
        {
            // Default result for an unfitted peripheral: it is hidden and has no values, so the
            // display method skips its labels and hides its border. Being non-null, it still lets
            // the chain move on to the next peripheral.
            peripheralValues value = new peripheralValues(typ, System.Windows.Visibility.Hidden);
            // Only attempt to read states if peripheral is fitted
            if (_cct.isPeripheralDeviceFitted(typ)) value = readPeripheralBGW(typ);
            else
            {
                // These warnings can be raised while a value is still returned, so the chain may
                // continue alongside the reconnect worker that the progress handler starts.
                if (ipt.hopperRetainerBar) _bgw.ReportProgress(1);
                else if (ipt.hopperChuteCover) _bgw.ReportProgress(2);
            }
            return value;
        }
        
        /// <summary>
        /// Wait for a peripheral to finish initialisation. Because some initialisations take long (Door changer learn)
        /// the product is allowed to finish.
        /// </summary>
        /// <param name="maxWait">The number of seconds after which alarm-free initialisation will be considered complicated</param>
        /// <returns>The state of the initialising during calling</returns>
        private bool waitForInitToFinish(int maxWait)
        {
            // maxWait is in seconds. With 60 and 500 ms sleeps, this makes about 120 polls at most
            // after the first read.
            DateTime maxTimeToWait = DateTime.Now.AddSeconds(maxWait);
            ccTalkActivityRegister activity = _cct.getActivityRegister();
            // If the device is not initialising on the first read, the method returns true after a
            // single register read and no sleep.
            if (activity.recyclerInitialising)
            {
                do
                {
                    Thread.Sleep(500);
                    activity = _cct.getActivityRegister();
                } while (activity.recyclerInitialising && (DateTime.Now < maxTimeToWait));
            }
            // Returns true when the last read showed initialisation finished, and false on
            // timeout. A fault flag does not end the wait early.
            return !activity.recyclerInitialising;
        }

        /// <summary>
        /// Called after a CT peripheral has been intialised and switched to
        /// </summary>
		private void peripheralLoadComplete(object sender, RunWorkerCompletedEventArgs e)
		{
			peripheralValues value = (peripheralValues)e.Result;
			// A null result means the worker stopped on a warning or timeout. The chain ends here
			// and the blind stays up until the reconnect path reloads.
			if (value == null) return;
			displayPeripheralBGW(value);

			// Fixed load order: controller, coin acceptor, denominator 1, denominator 2, door,
			// then hoppers 1 to 4. Each step starts only after the previous one has completed, so
			// only one worker talks to the device at a time.
			switch (value.type)
			{
				case peripheralTypes.CONTROLLER :
                    lblStatus.Content = "Initialising coin acceptor";
					// The same worker is restarted from its own completed handler. This is allowed
					// because a BackgroundWorker is no longer busy once RunWorkerCompleted is
					// raised.
					_bgw.RunWorkerAsync(peripheralTypes.COIN_ACCEPTOR);
					break;
				case peripheralTypes.COIN_ACCEPTOR :
                    lblStatus.Content = "Initialising denominator (1)";
					_bgw.RunWorkerAsync(peripheralTypes.DENOMINATOR_1);
					break;
				case peripheralTypes.DENOMINATOR_1 :
					lblStatus.Content = "Initialising denominator (2)";
					_bgw.RunWorkerAsync(peripheralTypes.DENOMINATOR_2);
					break;
				case peripheralTypes.DENOMINATOR_2 :
					lblStatus.Content = "Initialising door controller";
					_bgw.RunWorkerAsync(peripheralTypes.DOOR);
					break;
				case peripheralTypes.DOOR :
					lblStatus.Content = "Initialising hopper (1)";
					_bgw.RunWorkerAsync(peripheralTypes.HOPPER_1);
					break;
				case peripheralTypes.HOPPER_1 :
					lblStatus.Content = "Initialising hopper (2)";
					_bgw.RunWorkerAsync(peripheralTypes.HOPPER_2);
					break;
				case peripheralTypes.HOPPER_2 :
					lblStatus.Content = "Initialising hopper (3)";
					_bgw.RunWorkerAsync(peripheralTypes.HOPPER_3);
					break;
				case peripheralTypes.HOPPER_3 :
					lblStatus.Content = "Initialising hopper (4)";
					_bgw.RunWorkerAsync(peripheralTypes.HOPPER_4);
					break;
				case peripheralTypes.HOPPER_4 :
					// Last step of the chain. The duplicate check may overwrite the status label
					// set by the controller read, and the blind is lifted only here.
					lblStatus.Content = "";
                    // Do final check for overlapping values
                    doDuplicateHopperCheck();
                    // Release the blind
                    grdBlind.Visibility = Visibility.Hidden;
					break;
			}
		}

        /// <summary>
        /// Called after a CT peripheral has been intialised and switched to
        /// </summary>
        private void peripheralLoadCompleteLaunchScript(object sender, RunWorkerCompletedEventArgs e)
        {
            // Same peripheral sequence as peripheralLoadComplete. initDisplay attaches one or the
            // other depending on launchScripted.
            peripheralValues value = (peripheralValues)e.Result;
            // Unlike peripheralLoadComplete, a null result simply skips the block, with the same
            // effect of ending the chain.
            if (value != null)
            {
                displayPeripheralBGW(value);

                switch (value.type)
                {
                    case peripheralTypes.CONTROLLER:
                        lblStatus.Content = "Initialising coin acceptor";
                        _bgw.RunWorkerAsync(peripheralTypes.COIN_ACCEPTOR);
                        break;
                    case peripheralTypes.COIN_ACCEPTOR:
                        lblStatus.Content = "Initialising denominator (1)";
                        _bgw.RunWorkerAsync(peripheralTypes.DENOMINATOR_1);
                        break;
                    case peripheralTypes.DENOMINATOR_1:
                        lblStatus.Content = "Initialising denominator (2)";
                        _bgw.RunWorkerAsync(peripheralTypes.DENOMINATOR_2);
                        break;
                    case peripheralTypes.DENOMINATOR_2:
                        lblStatus.Content = "Initialising door controller";
                        _bgw.RunWorkerAsync(peripheralTypes.DOOR);
                        break;
                    case peripheralTypes.DOOR:
                        lblStatus.Content = "Initialising hopper (1)";
                        _bgw.RunWorkerAsync(peripheralTypes.HOPPER_1);
                        break;
                    case peripheralTypes.HOPPER_1:
                        lblStatus.Content = "Initialising hopper (2)";
                        _bgw.RunWorkerAsync(peripheralTypes.HOPPER_2);
                        break;
                    case peripheralTypes.HOPPER_2:
                        lblStatus.Content = "Initialising hopper (3)";
                        _bgw.RunWorkerAsync(peripheralTypes.HOPPER_3);
                        break;
                    case peripheralTypes.HOPPER_3:
                        lblStatus.Content = "Initialising hopper (4)";
                        _bgw.RunWorkerAsync(peripheralTypes.HOPPER_4);
                        break;
                    case peripheralTypes.HOPPER_4:
                        lblStatus.Content = "";
                        // Do final check for overlapping values
                        doDuplicateHopperCheck();
                        // Release the blind
                        grdBlind.Visibility = Visibility.Hidden;
                        break;
                }
            }
        }

        /// <summary>
        /// Reads and returns a clsPeripheral object containing the values of the corresponding phyiscal unit. Data is not displayed at this stage
        /// </summary>
        /// <param name="peripheralType">The type of physical unit</param>
        /// <returns>Filled peripheral structure</returns>
        private peripheralValues readPeripheralBGW(peripheralTypes peripheralType)
		{
            peripheralValues value = new peripheralValues(peripheralType, Visibility.Visible);
			switch (peripheralType)
			{
				case peripheralTypes.COIN_ACCEPTOR :
					value = readCoinAcceptor(value);
					break;
				case peripheralTypes.CONTROLLER :
					value = readController(value);
					break;
				case peripheralTypes.DENOMINATOR_1 :
					value = readTransferChamber(value);
					break;
				case peripheralTypes.DENOMINATOR_2 :
					value = readActiveCashbox(value);
					break;
				case peripheralTypes.DOOR :
					value = readDoorController(value);
					break;
				case peripheralTypes.HOPPER_1 :
					// readHopper fills the same object in place, so its return value is not needed
					// here.
					readHopper(value, peripheralTypes.HOPPER_1, 1);
					break;
				case peripheralTypes.HOPPER_2 :
					readHopper(value, peripheralTypes.HOPPER_2, 2);
					break;
				case peripheralTypes.HOPPER_3 :
					readHopper(value, peripheralTypes.HOPPER_3, 3);
					break;
				case peripheralTypes.HOPPER_4 :
					readHopper(value, peripheralTypes.HOPPER_4, 4);
					break;
			}
            return value;
		}

        /// <summary>
        /// Establishes the mode of the product based on the firmware string
        /// </summary>
        /// <param name="firmwareRevision">The firmware revision string</param>
        /// <returns>True if the string revision code is at Bootloader level</returns>
        private bool isBootloader(string firmwareRevision)
        {
            // A string shorter than 6 characters is never treated as bootloader mode.
            bool is_bootloader = false;
            // String size has to be 6 characters to check
            if (firmwareRevision.Length > 5)
            {
                // Bootloader mode is signalled by the fifth character (index 4) being 'B' in
                // either case. For example, "xxxxbx" gives true.
                if (firmwareRevision.ToUpper().Substring(4, 1) == "B") is_bootloader = true;
            }
            return is_bootloader;
        }

        /// <summary>
        /// Reads the current states from the coin acceptor
        /// </summary>
        private peripheralValues readCoinAcceptor(peripheralValues peripheral)
        {
            peripheralValues value = peripheral;
            // This value is visible in Bezel Mode
            value.values.Add(_cct.getPeripheralProductCode(peripheralTypes.COIN_ACCEPTOR));
            value.values.Add(_cct.getPeripheralFirmware(peripheralTypes.COIN_ACCEPTOR));
            // values[1] is the firmware string added on the line above.
            if (!isBootloader(value.values[1]))
            {
                value.values.Add(_cct.getPeripheralBootloader(peripheralTypes.COIN_ACCEPTOR));
                value.values.Add(_cct.getPeripheralSerialNumber(peripheralTypes.COIN_ACCEPTOR).ToString());
                value.values.Add(_cct.getPeripheralBuildCode(peripheralTypes.COIN_ACCEPTOR));
                value.values.Add(_cct.getPeripheralCurrencyName(peripheralTypes.COIN_ACCEPTOR));
                // Channels 1 to 16 are read. displayCoinAcceptor only shows the list when all 16
                // headlines are present.
                for (int index = 1; index < 17; index++) value.coinHeadlines.Add(buildCoinChannel(index));
            }
            // Populate with blanks if window is in bootloader mode. important to display something to the user
            else
            {
                // Two real values plus four blanks make six entries, so displayCoinAcceptor still
                // fills all six labels in bootloader mode. The coin list stays empty.
                for (int index = 0; index < 4; index++) value.values.Add("");
            }
            return value;
        }

        /// <summary>
        /// Reads the current states from the central unit
        /// </summary>	
        private peripheralValues readController(peripheralValues peripheral)
        {
            // Before any read, the device clock is set from the PC: UTC seconds since the Unix
            // epoch, cast to uint. For example, one day after the epoch is sent as 86400. The
            // clock read back at index 10 reflects this write.
            peripheralValues value = peripheral;

            // Set the device RTC to the PC's current time
            _cct.setRealTimeClock((uint)DateTime.UtcNow.Subtract(new DateTime(1970, 1, 1, 0, 0, 0)).TotalSeconds);

            // Adds twelve entries in a fixed order, 0 to 11. displayController reads them by these
            // indices, so the order must not change.
            value.values.Add(_cct.getManufacturer());
            value.values.Add(_cct.getCategory());
            value.values.Add(_cct.getProductID());
            value.values.Add(_cct.getBuildCode());
            value.values.Add(_cct.getCreationDate().ToString("dd-MMM-yyyy"));
            value.values.Add(_cct.getSerialNumber().ToString());
            value.values.Add(_cct.getPeripheralFirmware(peripheralTypes.CONTROLLER));
            value.values.Add(_cct.getPeripheralBootloader(peripheralTypes.CONTROLLER));
            value.values.Add(_cct.getCommsRevision());
            value.values.Add(_cct.getModifiedDate().ToString("dd-MMM-yyyy"));
            // This exact format with the invariant culture is what rtc_Tick parses back each
            // second.
            value.values.Add(_cct.getRealTimeClock().ToString("dd-MMM-yyyy HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture));
            // Runs on the worker thread. displayCurrentStatus marshals its label handler changes
            // to the UI thread itself.
            value.values.Add(displayCurrentStatus());

            return value;
        }

        /// <summary>
        /// Reads the current peripheral properties from the transfer chamber
        /// </summary>
        private peripheralValues readTransferChamber(peripheralValues peripheral)
        {
            peripheralValues value = peripheral;

            // Order read by displayTransferChamber: firmware, bootloader, build, serial, currency.
            value.values.Add(_cct.getPeripheralFirmware(peripheralTypes.DENOMINATOR_1));
            value.values.Add(_cct.getPeripheralBootloader(peripheralTypes.DENOMINATOR_1));
            value.values.Add(_cct.getPeripheralBuildCode(peripheralTypes.DENOMINATOR_1));
            value.values.Add(_cct.getPeripheralSerialNumber(peripheralTypes.DENOMINATOR_1).ToString());
            value.values.Add(_cct.getPeripheralCurrencyName(peripheralTypes.DENOMINATOR_1));
            return value;
        }

        /// <summary>
        /// Reads the current states from the cashbox
        /// </summary>
        private peripheralValues readActiveCashbox(peripheralValues peripheral)
        {
            peripheralValues value = peripheral;
            // Order read by displayActiveCashbox: firmware, bootloader, build, cashbox value,
            // currency, serial. The level is stored separately and does not take a list slot.
            value.values.Add(_cct.getPeripheralFirmware(peripheralTypes.DENOMINATOR_2));
            value.values.Add(_cct.getPeripheralBootloader(peripheralTypes.DENOMINATOR_2));
            value.values.Add(_cct.getPeripheralBuildCode(peripheralTypes.DENOMINATOR_2));
            value.values.Add(_cct.getCashboxValue().ToString());
            value.values.Add(_cct.getPeripheralCurrencyName(peripheralTypes.DENOMINATOR_2));
            value.level = _cct.getPeripheralLevelSensor(peripheralTypes.DENOMINATOR_2);
            value.values.Add(_cct.getPeripheralSerialNumber(peripheralTypes.DENOMINATOR_2).ToString());
            return value;
        }
        /// <summary>
        /// Reads the current state from the door changer
        /// </summary>
        private peripheralValues readDoorController(peripheralValues peripheral)
        {
            peripheralValues value = peripheral;
            value.values.Add(_cct.getPeripheralFirmware(peripheralTypes.DOOR));
            value.values.Add(_cct.getPeripheralBootloader(peripheralTypes.DOOR));
            value.values.Add(_cct.getPeripheralBuildCode(peripheralTypes.DOOR));
            return value;
        }
        /// <summary>
        /// Reads the current states of one of the physical hoppers
        /// </summary>
        private peripheralValues readHopper(peripheralValues peripheral, peripheralTypes peripheralType, int hopperID)
        {
            peripheralValues value = peripheral;
            // Order read by displayHopper: firmware, bootloader, coin ID, balance, capacity, build
            // code. The capacity at index 4 is not displayed.
            value.values.Add(_cct.getPeripheralFirmware(peripheralType));
            value.values.Add(_cct.getPeripheralBootloader(peripheralType));
            value.values.Add(_cct.getPeripheralHopperExtendedCoinID(peripheralType));
            value.values.Add(_cct.getHopperBalance(hopperID).ToString());
            // Padded to four digits, so a capacity of 250 is shown as "0250".
            value.values.Add(_cct.getPeripheralHopperCapacity(peripheralType).ToString("D4"));
            value.values.Add(_cct.getPeripheralBuildCode(peripheralType));
            // The level is kept outside the values list and is turned into a style and a
            // description in displayHopper.
            value.level = _cct.getPeripheralLevelSensor(peripheralType);
            return value;
        }

        /// <summary>
        /// Renders values read from a peripheral
        /// </summary>
        private void displayPeripheralBGW(peripheralValues peripheral)
        {
            switch (peripheral.type)
            {
                case peripheralTypes.COIN_ACCEPTOR:
                    displayCoinAcceptor(peripheral);
                    break;
                case peripheralTypes.CONTROLLER:
                    displayController(peripheral);
                    break;
                case peripheralTypes.DENOMINATOR_1:
                    displayTransferChamber(peripheral);
                    break;
                case peripheralTypes.DENOMINATOR_2:
                    displayActiveCashbox(peripheral);
                    break;
                case peripheralTypes.DOOR:
                    displayDoorController(peripheral);
                    break;
                case peripheralTypes.HOPPER_1:
                    displayHopper(peripheral, lblHop1Firmware, lblHop1Bootloader, lblHop1CoinID, txtHop1Balance, lblHop1BuildCode, radHop1, lblHop1FillLevel, brdHop1);
                    break;
                case peripheralTypes.HOPPER_2:
                    displayHopper(peripheral, lblHop2Firmware, lblHop2Bootloader, lblHop2CoinID, txtHop2Balance, lblHop2BuildCode, radHop2, lblHop2FillLevel, brdHop2);
                    break;
                case peripheralTypes.HOPPER_3:
                    displayHopper(peripheral, lblHop3Firmware, lblHop3Bootloader, lblHop3CoinID, txtHop3Balance, lblHop3BuildCode, radHop3, lblHop3FillLevel, brdHop3);
                    break;
                case peripheralTypes.HOPPER_4:
                    displayHopper(peripheral, lblHop4Firmware, lblHop4Bootloader, lblHop4CoinID, txtHop4Balance, lblHop4BuildCode, radHop4, lblHop4FillLevel, brdHop4);
                    break;
            }
        }

        ///<summary>
        ///Render the acceptor values gathered from a background worker thread onto the appropriate fields
        ///</summary>
        private void displayCoinAcceptor(peripheralValues acceptor)
        {
            // Both normal and bootloader reads produce six entries, at indices 0 to 5.
            if (acceptor.values.Count > 4)
            {
                lblAccType.Content = acceptor.values[0];
                lblAccFirmware.Content = acceptor.values[1];
                lblAccBootloader.Content = acceptor.values[2];
                lblAccSerialNumber.Content = acceptor.values[3];
                lblAccBuild.Content = acceptor.values[4];
                lblAccCurrency.Content = acceptor.values[5];
            }
            // The list is cleared even when no headlines are shown, so a bootloader-mode acceptor
            // leaves an empty channel list.
            _spcs.Clear();
            // Needs all 16 channel headlines. A partial set shows nothing.
            if (acceptor.coinHeadlines.Count > 15)
            {
                foreach (coinHeadline headLine in acceptor.coinHeadlines)
                    _spcs.Add(displayCoinChannel(headLine));
            }
            brdAcc.Visibility = acceptor.visibility;
        }

        ///<summary>
        ///Render the controller values gathered from a background worker thread onto the appropriate fields
        ///</summary>
        private void displayController(peripheralValues controller)
        {
            // Indices 0 to 11 are used here. readController always adds twelve entries in this
            // order.
            if (controller.values.Count > 10)
            {
                lblCtrManufacturer.Content = controller.values[0];
                lblCtrCatagory.Content = controller.values[1];
                lblCtrProduct.Content = controller.values[2];
                lblCtrBuildCode.Content = controller.values[3];
                lblCtrCreationDate.Content = controller.values[4];
                lblCtrSerialNumber.Content = controller.values[5];
                lblCtrFirmware.Content = controller.values[6];
                lblCtrBootloader.Content = controller.values[7];
                lblCtrCommsRev.Content = controller.values[8];
                lblCtrModDate.Content = controller.values[9];
                lblRTC.Content = controller.values[10];
                // Restarts the local one-second timer from the freshly read device clock.
                startRTCUpdates();
                lblDeviceStatus.Content = controller.values[11];

            }
            brdCtr.Visibility = controller.visibility;
        }

        /// <summary>
        /// Manages updating the RTC display to try to relieve some of the 
        /// burden on the CT bus. 
        /// </summary>
        private void startRTCUpdates()
        {
            // Any earlier timer is stopped first. Otherwise each reload would leave another timer
            // adding a second to the same label.
            if (_rtc != null)
            {
                _rtc.Stop();
                _rtc = null;
            }

            // The timer that advances the RTC display
            _rtc = new DispatcherTimer();

            // Tick once per second
            _rtc.Interval = new TimeSpan(0, 0, 1);

            // Attach event handler
            _rtc.Tick += new EventHandler(rtc_Tick);

            // DispatcherTimer ticks on the UI thread, so rtc_Tick can update the label directly.
            _rtc.Start();
        }

        /// <summary>
        /// Function called by timer to update the RTC display
        /// </summary>
        private void rtc_Tick(object sender, EventArgs e)
        {
            // Runs only while the label holds the 20-character "dd-MMM-yyyy HH:mm:ss" text written
            // by readController with the invariant culture. Any other content, such as an empty
            // label before the first controller read, leaves the tick doing nothing. The display
            // is advanced locally each second instead of being re-read from the device.
            if (lblRTC.Content.ToString().Length == 20)
            {
                string rtcVal = lblRTC.Content.ToString();
                // Fixed offsets in that format: day at 0-1, month abbreviation at 3-5, year at
                // 7-10, hour at 12-13, minute at 15-16, second at 18-19. Changing the format
                // string at either end breaks this parse.
                int year = Convert.ToInt32(rtcVal.Substring(7, 4));
                DateTime month = DateTime.ParseExact(rtcVal.Substring(3, 3), "MMM", System.Globalization.CultureInfo.InvariantCulture);
                int date = Convert.ToInt32(rtcVal.Substring(0, 2));
                int hr = Convert.ToInt32(rtcVal.Substring(12, 2));
                int mn = Convert.ToInt32(rtcVal.Substring(15, 2));
                int sc = Convert.ToInt32(rtcVal.Substring(18, 2));

                DateTime dt = new DateTime(year, month.Month, date, hr, mn, sc);
                // AddSeconds carries over into minute, hour, day, month and year, so 23:59:59 on
                // the last day of a month rolls cleanly into the next day.
                DateTime secondLater = dt.AddSeconds(1);
                lblRTC.Content = secondLater.ToString("dd-MMM-yyyy HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Called by recursive background calls to display the peripheral just initialised
        /// </summary>
        private void displayPeripheral(peripheralTypes peripheralType)
        {
            // Reads the device synchronously on the UI thread. It is used after a coin macro
            // upload, not during the background load.
            switch (peripheralType)
            {
                case peripheralTypes.COIN_ACCEPTOR:
                    displayCoinAcceptor();
                    break;
                case peripheralTypes.CONTROLLER:
                    displayController();
                    break;
                case peripheralTypes.DENOMINATOR_1:
                    displayDenominator1();
                    break;
                case peripheralTypes.DENOMINATOR_2:
                    displayDenominator2();
                    break;
                case peripheralTypes.DOOR:
                    displayDoorController();
                    break;
                case peripheralTypes.HOPPER_1:
                    displayHopper1();
                    break;
                case peripheralTypes.HOPPER_2:
                    displayHopper2();
                    break;
                case peripheralTypes.HOPPER_3:
                    displayHopper3();
                    break;
                case peripheralTypes.HOPPER_4:
                    displayHopper4();
                    break;
            }
        }

        /// <summary>
        /// Render the controller values gathered from a background worker thread onto the appropriate fields
        /// </summary>
        /// <param name="denominator1">The values from the thread</param>
        private void displayTransferChamber(peripheralValues denominator1)
        {
            if (denominator1.values.Count > 3)
            {
                lblDnm1Firmware.Content = denominator1.values[0];
                lblDnm1Bootloader.Content = denominator1.values[1];
                lblDnm1Build.Content = denominator1.values[2];
                lblDnm1Serial.Content = denominator1.values[3];
                // The currency is optional: four values are enough to show the other labels.
                if (denominator1.values.Count > 4) lblDnm1Currency.Content = denominator1.values[4];
            }
            brdDnm1.Visibility = denominator1.visibility;
        }

        ///<summary>
        ///Render the controller values gathered from a background worker thread onto the appropriate fields
        ///</summary>
        ///<param name="denominator2">The values resulting from the background thread</param>
        private void displayActiveCashbox(peripheralValues denominator2)
        {
            // The fill level style is looked up by a resource key from the level object, and the
            // cashbox passes true where hoppers pass false.
            if (denominator2.values.Count > 3)
            {
                lblDnm2Firmware.Content = denominator2.values[0];
                lblDnm2Bootloader.Content = denominator2.values[1];
                lblDnm2Build.Content = denominator2.values[2];
                lblDnm2Value.Content = denominator2.values[3];
                radDnm2.Style = Application.Current.Resources[denominator2.level.getIndicatorStyle(true)] as Style;
                lblDnm2FillLevel.Content = denominator2.level.getFillDescription(true);
                if (denominator2.values.Count > 4) lblDnm2Currency.Content = denominator2.values[4];
                if (denominator2.values.Count > 5) lblDnm2SerialNumber.Content = denominator2.values[5];
            }
            brdDnm2.Visibility = denominator2.visibility;
        }
        /// <summary>
        /// Render the controller values gathered from a background worker thread onto the appropriate fields
        /// </summary>
        /// <param name="doorController">The values from the background process</param>
        private void displayDoorController(peripheralValues doorController)
        {
            if (doorController.values.Count > 2)
            {
                lblDorFirmware.Content = doorController.values[0];
                lblDorBootloader.Content = doorController.values[1];
                lblDorBuildCode.Content = doorController.values[2];
            }
            brdDor.Visibility = doorController.visibility;
        }
        ///<summary>
        ///Render the controller values gathered from a background worker thread onto the appropriate fields
        ///</summary>
        private void displayHopper(
            peripheralValues hopper,
            Label firmwareLabel,
            Label bootLoaderLabel,
            Label coinIDLabel,
            TextBox balanceTextBox,
            Label buildCodeLabel,
            RadioButton fillLevelRadio,
            Label fillLevelLabel,
            Border hopperBorder)
        {
            // All six values are required. Index 4 (capacity) is skipped, and the build code comes
            // from index 5.
            if (hopper.values.Count > 5)
            {
                firmwareLabel.Content = hopper.values[0];
                bootLoaderLabel.Content = hopper.values[1];
                coinIDLabel.Content = hopper.values[2];
                balanceTextBox.Text = hopper.values[3];
                buildCodeLabel.Content = hopper.values[5];
                fillLevelRadio.Style = Application.Current.Resources[hopper.level.getIndicatorStyle(false)] as Style;
                fillLevelLabel.Content = hopper.level.getFillDescription(false);
            }
            hopperBorder.Visibility = hopper.visibility;
        }

        /// <summary>
        /// Get the version + build
        /// </summary>
        /// <returns>The title including the version</returns>
        private string getTitleAndVersion(bool isShort)
        {
            // The short form fits the device selection window.
            string title = "Velmora CR5000/CR6000 Configuration Manager V";
            // Include much shorter title if we need to fit on the device selection window
            if (isShort) title = "Velmora CR5000/CR6000CM V";
            title += string.Format("{0}.", System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.Major);
            title += string.Format("{0}.", System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.Minor);
            title += string.Format("{0}.", System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.Build);
            // Only the revision is zero-padded to three digits. For example, a revision of 7 is
            // shown as "007", while the other parts are unpadded.
            title += string.Format("{0:D3}", System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.Revision);
            return title;
        }

        #region Controller Control Stuff
        /// <summary>
        /// Sets the CT Images state to connected or otherwise 
        /// </summary>
        /// <param name="connected">True or False</param>
        private void setConnectedImage(bool connected)
        {
            // Relative pack URIs to images embedded in this assembly.
            if (connected) imgConnection.Source = new BitmapImage(new Uri("/CR5000ControlWPF;component/resources/device64good.png", UriKind.Relative));
            else imgConnection.Source = new BitmapImage(new Uri("/CR5000ControlWPF;component/resources/device64fail.png", UriKind.Relative));
        }
        /// <summary>
        /// Display the values from the controller with no threading
        /// </summary>
        private void displayController()
        {
            // Synchronous read on the UI thread. Unlike the background path, it sets no clock or
            // status label.
            lblCtrManufacturer.Content = _cct.getManufacturer();
            lblCtrCatagory.Content = _cct.getCategory();
            lblCtrProduct.Content = _cct.getProductID();
            lblCtrBuildCode.Content = _cct.getBuildCode();
            lblCtrCreationDate.Content = _cct.getCreationDate().ToString("dd-MMM-yyyy");
            lblCtrSerialNumber.Content = _cct.getSerialNumber();
            lblCtrFirmware.Content = _cct.getPeripheralFirmware(peripheralTypes.CONTROLLER);
            lblCtrBootloader.Content = _cct.getPeripheralBootloader(peripheralTypes.CONTROLLER);
            lblCtrCommsRev.Content = _cct.getCommsRevision();
            lblCtrModDate.Content = _cct.getModifiedDate().ToString("dd-MMM-yyyy");
            brdCtr.Visibility = Visibility.Visible;
        }
        #endregion

        #region Cash Acceptor Stuff
        /// <summary>
        /// Display the values from the acceptor, with no background threading
        /// </summary>
        private void displayCoinAcceptor()
        {
            lblAccType.Content = _cct.getPeripheralProductCode(peripheralTypes.COIN_ACCEPTOR);
            lblAccFirmware.Content = _cct.getPeripheralFirmware(peripheralTypes.COIN_ACCEPTOR);
            lblAccBootloader.Content = _cct.getPeripheralBootloader(peripheralTypes.COIN_ACCEPTOR);
            lblAccSerialNumber.Content = _cct.getPeripheralSerialNumber(peripheralTypes.COIN_ACCEPTOR);
            lblAccBuild.Content = _cct.getPeripheralBuildCode(peripheralTypes.COIN_ACCEPTOR);
            lblAccCurrency.Content = _cct.getPeripheralCurrencyName(peripheralTypes.COIN_ACCEPTOR);
            _spcs.Clear();
            // Reads all 16 channels synchronously from the device.
            for (int index = 1; index < 17; index++) _spcs.Add(displayCoinChannel(index));
            brdAcc.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Display a listbox item representing a coin spec
        /// </summary>
        /// <param name="index">The channel number</param>
        /// <returns>The list item for the channel</returns>
        private ListBoxItem displayCoinChannel(int index)
        {
            ListBoxItem lvi = new ListBoxItem();

            // Same content as displayCoinChannelDirect, but read on the calling thread.
            String coin = _cct.getCoinIDComplex(index);
            // An empty coin ID gives a list item with no content. A leading '.' marks an
            // unprogrammed channel.
            if (coin.Length > 0)
            {
                if (coin.Substring(0, 1) != ".") lvi.Content = buildUsedSpecPanel(index, coin, _cct.getCombinedCoinIssue(index));
                else lvi.Content = buildEmptySpecPanel(index);
            }
            return lvi;
        }

        /// <summary>
        /// Display a listbox item representing a coin spec whilst synchronously reading the cct
        /// </summary>
        /// <param name="index">The channel number</param>
        /// <returns>The list item for the channel</returns>
        private ListBoxItem displayCoinChannelDirect(int index)
        {
            ListBoxItem lvi = new ListBoxItem();

            String coin = _cct.getCoinIDComplex(index);
            if (coin.Length > 0)
            {
                if (coin.Substring(0, 1) != ".") lvi.Content = buildUsedSpecPanel(index, coin, _cct.getCombinedCoinIssue(index));
                else lvi.Content = buildEmptySpecPanel(index);
            }
            return lvi;
        }

        /// <summary>
        /// Build the stackpanel for a channel with a coin spec
        /// </summary>
        /// <param name="index">The Channel number</param>
        /// <param name="coinID">The Coin ID</param>
        /// <param name="coinIssue">The current coin issue</param>
        /// <returns>the stacpkanel to assign to the list item, or throw to the backgroundworker function</returns>
        private StackPanel buildUsedSpecPanel(int index, string coinID, int coinIssue)
        {
            StackPanel lvicp = new StackPanel();
            lvicp.Orientation = Orientation.Horizontal;
            lvicp.Children.Add(createLabel(string.Format("{0:D2}:", index), Application.Current.Resources[getProductSpecificStyle("inputLabel")] as Style));
            lvicp.Children.Add(createLabel(string.Format("{0} issue {1}", coinID, coinIssue), Application.Current.Resources["inputLabelLight"] as Style));
            // The button name carries the two-digit channel that the click handlers parse.
            lvicp.Children.Add(createChannelImageButton(14, 14, 12, 12, "programcoin", "change64good", string.Format("btnChannelChange{0:D2}", index)));
            lvicp.Children.Add(createChannelImageButton(14, 14, 12, 12, "deletecoin", "delete64red", string.Format("btnChannelDelete{0:D2}", index)));
            return lvicp;
        }

        /// <summary>
        /// buid the stackpanel for a channel with no coin spec
        /// </summary>
        /// <param name="index">The channel</param>
        /// <returns>The formed StackPanel</returns>
        private StackPanel buildEmptySpecPanel(int index)
        {
            StackPanel lvicp = new StackPanel();
            lvicp.Orientation = Orientation.Horizontal;
            lvicp.Children.Add(createLabel(string.Format("{0:D2}: Empty", index), Application.Current.Resources["inputLabelLight"] as Style));
            lvicp.Children.Add(createChannelImageButton(14, 14, 12, 12, "programcoin", "upload64green", string.Format("btnChannelChange{0:D2}", index)));
            return lvicp;
        }

        /// <summary>
        /// Display a listbox item representing a coin spec
        /// </summary>
        /// <param name="coin">The channel headline read by the background worker</param>
        /// <returns>The list item for the channel</returns>
        private ListBoxItem displayCoinChannel(coinHeadline coin)
        {
            ListBoxItem lvi = new ListBoxItem();
            StackPanel lvicp = new StackPanel();
            lvicp.Orientation = Orientation.Horizontal;
            // An empty coin ID leaves an empty panel in the item.
            if (coin.coinID.Length > 0)
            {
                if (coin.coinID.Substring(0, 1) != ".")
                {
                    lvicp.Children.Add(createLabel(string.Format("{0:D2}:", coin.index), Application.Current.Resources[getProductSpecificStyle("inputLabel")] as Style));
                    lvicp.Children.Add(createLabel(string.Format("{0} issue {1}", coin.coinID, coin.issue), Application.Current.Resources["inputLabelLight"] as Style));
                    lvicp.Children.Add(createChannelImageButton(18, 18, 16, 16, "programcoin", "change64good", string.Format("btnChannelChange{0:D2}", coin.index)));
                    lvicp.Children.Add(createChannelImageButton(18, 18, 16, 16, "deletecoin", "delete64red", string.Format("btnChannelDelete{0:D2}", coin.index)));
                }
                else
                {
                    lvicp.Children.Add(createLabel(string.Format("{0:D2}: Empty", coin.index), Application.Current.Resources["inputLabelLight"] as Style));
                    lvicp.Children.Add(createChannelImageButton(18, 18, 16, 16, "programcoin", "upload64green", string.Format("btnChannelChange{0:D2}", coin.index)));
                }

            }
            lvi.Content = lvicp;
            return lvi;
        }

        /// <summary>
        /// Reads one acceptor channel for the background load. The issue is only read for a channel
        /// whose ID does not start with '.'.
        /// </summary>
        private coinHeadline buildCoinChannel(int index)
        {
            coinHeadline coin = new coinHeadline();
            coin.coinID = _cct.getCoinIDComplex(index);
            coin.index = index;
            if (coin.coinID.Length > 0)
            {
                // A coin ID starting with '.' marks an empty channel. An empty ID leaves the issue
                // at its default.
                if (coin.coinID.Substring(0, 1) != ".") coin.issue = _cct.getCombinedCoinIssue(index);
            }
            return coin;
        }

        /// <summary>
        /// Create an image button referenced to a channel
        /// </summary>
        /// <param name="eventType">the event of the active button</param>
        /// <param name="imageFileTitle">The title of the image resource to use</param>
        /// <param name="buttonName">The name to assign to the button</param>
        /// <returns>The button</returns>
        private Button createChannelImageButton(int heightButton, int widthButton, int heightImage, int widthImage, string eventType, string imageFileTitle, string buttonName)
        {
            Button btn = new Button();
            // The channel number is encoded in the last two characters of the name, such as
            // "btnChannelDelete07". handleChannelProgramButton and handleChannelDeleteButton parse
            // it back from there, so the name must keep the two-digit suffix.
            btn.Name = buttonName;
            btn.Height = heightButton;
            btn.Width = widthButton;
            // Matched case-insensitively. Any other event type gives a button with no click
            // handler or tooltip.
            switch (eventType.ToLower())
            {
                case "programcoin":
                    btn.Click += handleChannelProgramButton;
                    btn.ToolTip = createToolTip("Program Coin Spec", "Program this channel with a new coin specs");
                    break;
                case "deletecoin":
                    btn.Click += handleChannelDeleteButton;
                    btn.ToolTip = createToolTip("Delete Coin Spec", "Delete the coin spec currently programmed to this channel");
                    break;
            }
            btn.Content = createImage(heightImage, widthImage, imageFileTitle);
            return btn;
        }

        private ToolTip createToolTip(string title, string content)
        {
            ToolTip tt = new ToolTip();
            // An empty title gives a tooltip with just the content label.
            if (title.Length > 0)
            {
                StackPanel sp = new StackPanel();
                Label label = createLabel(title, null);
                label.FontWeight = FontWeights.Bold;
                sp.Children.Add(label);
                sp.Children.Add(createLabel(content, null));
                tt.Content = sp;
            }
            else tt.Content = createLabel(content, null);
            return tt;
        }


        /// <summary>
        /// Generate an Image object based on a pngresource
        /// </summary>
        /// <param name="height">The render height</param>
        /// <param name="width">The render width</param>
        /// <param name="imageFileTitle">the file name, minus the .png extension</param>
        /// <returns>The image</returns>
        private Image createImage(int height, int width, string imageFileTitle)
        {
            Image img = new Image();
            BitmapImage bimg = new BitmapImage();
            Uri uri = new Uri(string.Format("/CR5000ControlWPF;component/resources/{0}.png", imageFileTitle), UriKind.Relative);
            // UriSource must be set between BeginInit and EndInit for the BitmapImage to load it.
            bimg.BeginInit();
            bimg.UriSource = uri;
            bimg.EndInit();
            img.Width = width;
            img.Height = height;
            img.Source = bimg;
            return img;
        }

        /// <summary>
        /// create a label with a content and style
        /// </summary>
        /// <param name="content">the label's content</param>
        /// <param name="style">the label to use - maybe null</param>
        /// <returns>The label</returns>
        private Label createLabel(string content, Style style)
        {
            Label label = new Label();
            label.Content = content;
            if (style != null) label.Style = style;
            return label;
        }
        #endregion

        #region Hopper Controlller Control Stuff
        /// <summary>
        /// Display Hopper 1 Values synchronously from device reading
        /// </summary>
        private void displayHopper1()
        {
            lblHop1Firmware.Content = _cct.getPeripheralFirmware(peripheralTypes.HOPPER_1);
            lblHop1Bootloader.Content = _cct.getPeripheralBootloader(peripheralTypes.HOPPER_1);
            lblHop1CoinID.Content = _cct.getPeripheralHopperExtendedCoinID(peripheralTypes.HOPPER_1);
            txtHop1Balance.Text = _cct.getHopperBalance(1).ToString();
            brdHop1.Visibility = Visibility.Visible;
        }
        /// <summary>
        /// Display Hopper 2 Values synchronously from device reading
        /// </summary>
        private void displayHopper2()
        {
            lblHop2Firmware.Content = _cct.getPeripheralFirmware(peripheralTypes.HOPPER_2);
            lblHop2Bootloader.Content = _cct.getPeripheralBootloader(peripheralTypes.HOPPER_2);
            lblHop2CoinID.Content = _cct.getPeripheralHopperExtendedCoinID(peripheralTypes.HOPPER_2);
            txtHop2Balance.Text = _cct.getHopperBalance(2).ToString();
            brdHop2.Visibility = Visibility.Visible;
        }
        /// <summary>
        /// Display Hopper 3 Values synchronously from device reading
        /// </summary>
        private void displayHopper3()
        {
            lblHop3Firmware.Content = _cct.getPeripheralFirmware(peripheralTypes.HOPPER_3);
            lblHop3Bootloader.Content = _cct.getPeripheralBootloader(peripheralTypes.HOPPER_3);
            lblHop3CoinID.Content = _cct.getPeripheralHopperExtendedCoinID(peripheralTypes.HOPPER_3);
            txtHop3Balance.Text = _cct.getHopperBalance(3).ToString();
            brdHop3.Visibility = Visibility.Visible;
        }
        /// <summary>
        /// Display Hopper 4 Values synchronously from device reading
        /// </summary>
        private void displayHopper4()
        {
            lblHop4Firmware.Content = _cct.getPeripheralFirmware(peripheralTypes.HOPPER_4);
            lblHop4Bootloader.Content = _cct.getPeripheralBootloader(peripheralTypes.HOPPER_4);
            lblHop4CoinID.Content = _cct.getPeripheralHopperExtendedCoinID(peripheralTypes.HOPPER_4);
            txtHop4Balance.Text = _cct.getHopperBalance(4).ToString();
            brdHop4.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Check if the same hopper type is assigned to multiple positions. display warning
        /// if so. Must be done synchronously.
        /// </summary>
        private void doDuplicateHopperCheck()
        {
            // Setup default values
            string h1 = "H1";
            // Unfitted hoppers keep distinct placeholder names, so they never match each other.
            // Only fitted hoppers take their coin ID.
            string h2 = "H2";
            string h3 = "H3";
            string h4 = "H4";
            // update the 'hopperID' to assigned coinID if a hopper is fitted
            if (_cct.isPeripheralDeviceFitted(peripheralTypes.HOPPER_1)) h1 = _cct.getPeripheralHopperExtendedCoinID(peripheralTypes.HOPPER_1).ToUpper();
            // IDs are upper-cased so the comparison ignores case.
            if (_cct.isPeripheralDeviceFitted(peripheralTypes.HOPPER_2)) h2 = _cct.getPeripheralHopperExtendedCoinID(peripheralTypes.HOPPER_2).ToUpper();
            if (_cct.isPeripheralDeviceFitted(peripheralTypes.HOPPER_3)) h3 = _cct.getPeripheralHopperExtendedCoinID(peripheralTypes.HOPPER_3).ToUpper();
            if (_cct.isPeripheralDeviceFitted(peripheralTypes.HOPPER_4)) h4 = _cct.getPeripheralHopperExtendedCoinID(peripheralTypes.HOPPER_4).ToUpper();

            // h0 true if h0 overlaps with h1, h2 or h3
            bool h0 = ((h1 == h2) || (h1 == h3)) || (h1 == h4);
            // h1 true if h1 overlaps with h0 or h2 or h3
            bool h1e = ((h2 == h1) || (h2 == h3)) || (h2 == h4);
            // h2 true if h2 overlaps with h0 or h1 or h3
            bool h2e = ((h3 == h1) || (h3 == h2)) || (h3 == h4);
            // h3 true if h3 overlaps with h0 or h1 or h2
            bool h3e = ((h4 == h1) || (h4 == h2)) || (h4 == h3);

            // display a warning message to headline messenger if any of the overlap conditions are true
            if (h0) lblDeviceStatus.Content = string.Format("Duplicate hoppers assigned to {0}. Remove Hopper 1, reset and reassign duplicate.", h1.Trim());
            // Messages are written in hopper order, so when several overlap the last one wins. For
            // example, if hoppers 1 and 3 share an ID, the label names Hopper 3.
            if (h1e) lblDeviceStatus.Content = string.Format("Duplicate hoppers assigned to {0}. Remove Hopper 2, reset and reassign duplicate.", h2.Trim());
            if (h2e) lblDeviceStatus.Content = string.Format("Duplicate hoppers assigned to {0}. Remove Hopper 3, reset and reassign duplicate.", h3.Trim());
            if (h3e) lblDeviceStatus.Content = string.Format("Duplicate hoppers assigned to {0}. Remove Hopper 4, reset and reassign duplicate.", h4.Trim());
        }
        #endregion

        #region Denominator Control Stuff
        /// <summary>
        /// Display the Transfer Chamber's values synchronously from reading the ct device
        /// </summary>
        private void displayDenominator1()
        {
            lblDnm1Firmware.Content = _cct.getPeripheralFirmware(peripheralTypes.DENOMINATOR_1);
            lblDnm1Bootloader.Content = _cct.getPeripheralBootloader(peripheralTypes.DENOMINATOR_1);
            lblDnm1Build.Content = _cct.getPeripheralBuildCode(peripheralTypes.DENOMINATOR_1);
            lblDnm1Currency.Content = _cct.getPeripheralCurrencyName(peripheralTypes.DENOMINATOR_1);
            brdDnm1.Visibility = Visibility.Visible;
        }
        /// <summary>
        /// Display the Cash Box Values synchronously from reading the ct device
        /// </summary>
        private void displayDenominator2()
        {
            lblDnm2Firmware.Content = _cct.getPeripheralFirmware(peripheralTypes.DENOMINATOR_2);
            lblDnm2Bootloader.Content = _cct.getPeripheralBootloader(peripheralTypes.DENOMINATOR_2);
            lblDnm2Build.Content = _cct.getPeripheralBuildCode(peripheralTypes.DENOMINATOR_2);
            lblDnm2Currency.Content = _cct.getPeripheralCurrencyName(peripheralTypes.DENOMINATOR_2);
            brdDnm2.Visibility = Visibility.Visible;
        }
        #endregion

        #region Door Controller Stuff

        /// <summary>
        /// Display the door controller values synchronously from reading the ct device
        /// </summary>
        private void displayDoorController()
        {
            lblDorFirmware.Content = _cct.getPeripheralFirmware(peripheralTypes.DOOR);
            lblDorBootloader.Content = _cct.getPeripheralBootloader(peripheralTypes.DOOR);
            brdDor.Visibility = Visibility.Visible;
        }
        #endregion

        #region Event Handlers
        /// <summary>
        /// Called when the coin ID ChangeID button is Clicked
        /// </summary>
        private void handleChannelProgramButton(object sender, RoutedEventArgs e)
        {
            int value = 0;
            Button btn = (Button)sender;
            // Reads the two-digit channel suffix from the button name, so "btnChannelChange07"
            // gives channel 7. If the suffix does not parse, nothing happens. Unlike delete, no
            // 1-16 range check is made here.
            if (int.TryParse(btn.Name.Substring(btn.Name.Length - 2, 2), out value))
            {
                launchFirmwareUpload(peripheralTypes.COIN_ACCEPTOR, firmwareFileType.COINSPEC, value);
            }
        }

        /// <summary>
        /// Called whist the channel delete button is clicked
        /// </summary>
        private void handleChannelDeleteButton(object sender, RoutedEventArgs e)
        {
            int value = 0;
            Button btn = (Button)sender;
            if (int.TryParse(btn.Name.Substring(btn.Name.Length - 2, 2), out value))
            {
                // Channels are numbered 1 to 16, matching the loops that build the list.
                if (value > 0 && value < 17)
                {
                    if (_cct.deleteCoinSpec(value))
                    {
                        lblStatus.Content = string.Format("Deleted channel {0}", value);
                        // The list is re-read from the device so it shows the channel as empty.
                        rebuildSpecList();
                    }
                    else lblStatus.Content = "ERROR: Could not delete coin spec";
                }
            }
        }

        /// <summary>
        /// Called after the channel delete button is clicked. rebuilds the window's spec list
        /// </summary>
        private void rebuildSpecList()
        {
            _spcs.Clear();
            for (int index = 1; index < 17; index++) _spcs.Add(displayCoinChannelDirect(index));
        }
        /// <summary>
        /// Called when the Controller Firmware Button is Clicked
        /// </summary>
        private void btnCtrFW_Click(object sender, RoutedEventArgs e)
        {
            launchFirmwareUpload(peripheralTypes.CONTROLLER, firmwareFileType.FIRMWARE);
        }
        /// <summary>
        /// Called when the Acceptor Firmware Button is Clicked
        /// </summary>
        private void btnAccFW_Click(object sender, RoutedEventArgs e)
        {
            launchFirmwareUpload(peripheralTypes.COIN_ACCEPTOR, firmwareFileType.FIRMWARE);
        }

        /// <summary>
        /// Called when the Denominator 1 Firmware Button is Clicked
        /// </summary>
        private void btnDnm1FW_Click(object sender, RoutedEventArgs e)
        {
            launchFirmwareUpload(peripheralTypes.DENOMINATOR_1, firmwareFileType.FIRMWARE);
        }

        /// <summary>
        /// Called when the Denominator 2 Firmware Button is Clicked
        /// </summary>
        private void btnDnm2FW_Click(object sender, RoutedEventArgs e)
        {
            launchFirmwareUpload(peripheralTypes.DENOMINATOR_2, firmwareFileType.FIRMWARE);
        }
        /// <summary>
        /// Called when the Door Controller Firmware Button is Clicked
        /// </summary>
        private void btnDorFW_Click(object sender, RoutedEventArgs e)
        {
            launchFirmwareUpload(peripheralTypes.DOOR, firmwareFileType.FIRMWARE);
        }
        /// <summary>
        /// Called when the Hopper 1 Firmware Button is Clicked
        /// </summary>
        private void btnHop1FW_Click(object sender, RoutedEventArgs e)
        {
            launchFirmwareUpload(peripheralTypes.HOPPER_1, firmwareFileType.FIRMWARE);
        }
        /// <summary>
        /// Called when the Hopper 2 Firmware Button is Clicked
        /// </summary>
        private void btnHop2FW_Click(object sender, RoutedEventArgs e)
        {
            launchFirmwareUpload(peripheralTypes.HOPPER_2, firmwareFileType.FIRMWARE);
        }
        /// <summary>
        /// Called when the Hopper 3 Firmware Button is Clicked
        /// </summary>
        private void btnHop3FW_Click(object sender, RoutedEventArgs e)
        {
            launchFirmwareUpload(peripheralTypes.HOPPER_3, firmwareFileType.FIRMWARE);
        }
        /// <summary>
        /// Called when the Hopper 4 Firmware Button is Clicked
        /// </summary>
        private void btnHop4FW_Click(object sender, RoutedEventArgs e)
        {
            launchFirmwareUpload(peripheralTypes.HOPPER_4, firmwareFileType.FIRMWARE);
        }
        /// <summary>
        /// Called when the coin macro Button is Clicked
        /// </summary>
        private void btnMacro_Click(object sender, RoutedEventArgs e)
        {
            launchFirmwareUpload(peripheralTypes.All, firmwareFileType.COINMACRO);
        }
        /// <summary>
        /// The channel is only meaningful for coin spec uploads. It defaults to 0 for the others.
        /// </summary>
        private void launchFirmwareUpload(peripheralTypes pType, firmwareFileType fType, int channel = 0)
        {
            FirmwareUpload frm = new FirmwareUpload(pType, fType, _productName, channel);
            if (frm.ShowDialog() == true)
            {
                if (fType == firmwareFileType.COINSPEC)
                {
                    lblStatus.Content = "Coin Spec updated. Reset required.";
                    // After a coin spec upload, the list is rebuilt by reading all 16 channels
                    // synchronously on the UI thread.
                    _spcs.Clear();
                    for (int index = 1; index < 17; index++) _spcs.Add(displayCoinChannelDirect(index));
                }
                else if (fType == firmwareFileType.COINMACRO)
                {
                    lblStatus.Content = "Coin Master List updated.";
                    displayPeripheral(peripheralTypes.COIN_ACCEPTOR);
                }
                else if (fType == firmwareFileType.FIRMWARE)
                {
                    lblStatus.Content = "Programming complete.";
                    // The connection is reopened before the reset is sent, so the reset goes over
                    // a fresh link.
                    initCCTalk();
                    performReset();
                }
            }
            else
            {
                if (fType == firmwareFileType.COINSPEC)
                    lblStatus.Content = "Error updating coin spec.";
                else if (fType == firmwareFileType.COINMACRO)
                    lblStatus.Content = "Could not update coin macro";
                else
                    lblStatus.Content = "Error programming firmware.";
            }
            frm = null;
        }

        /// <summary>
        /// Handles the invokation of the deletion GUI
        /// </summary>
        /// <param name="channel">Any given channel, last value will be lost if selected to delete</param>
        private void launchDeleteWindow(int channel)
        {
            DeleteWindow frm = new DeleteWindow(channel, _productName);
            frm.ShowDialog();
            frm = null;
        }

        /// <summary>
        /// Handles the invokation of the transaction management GUI
        /// </summary>
        private void launchTransactionWindow()
        {
			ccTalkRetailFaultCode liveRetailerCCT = _cct.requestRetailFaultCode();
			// The transaction window only opens when no retail fault code is active. Otherwise the
			// translated fault is shown instead.
			if (liveRetailerCCT.xValue + liveRetailerCCT.yValue + liveRetailerCCT.zValue == 0 )
			{
				TransactionView frm = new TransactionView();
				frm.ShowDialog();
				frm = null;

				// Force an update of the transfer chamber values and the display
				initDisplay();
			}
			else
			{
				// Some form of retail fault code present
                lblDeviceStatus.Content = liveRetailerCCT.translateFaultCode(Properties.Resources.xyzFaultCodes);
				return;
			}
		 
        }
        /// <summary>
        /// Handles the invokation of the diagnostic interrogation GUI
        /// </summary>
        private void launchDiagnosticsWindow()
        {
            DiagnosticPanel frm = new DiagnosticPanel(_productName);
            frm.ShowDialog();
            frm = null;
        }

        /// <summary>
        /// handles the invokation of the memory reader GUI
        /// </summary>
        private void launchMemoryReaderWindow()
        {
            // The only launcher here that checks for a connection first.
            if (_cct != null)
            {
                MemoryReader frm = new MemoryReader(_productName);
                frm.ShowDialog();
                frm = null;
                initDisplay();
            }
            else lblStatus.Content = string.Format("{0} is not connected.", _productName);
        }
        
        /// <summary>
        /// Handles the invokation of the Scripted View from Config
        /// </summary>
		private void launchScriptedViewWindow()
		{
			scriptedview frm = new scriptedview(_productName);
            frm.ShowDialog();
            frm = null;
            initDisplay();
        }

        /// <summary>
        /// Handles the invokation of the Direct Pay Out Control GUI
        /// </summary>
        private void launchDirectPayOutControl()
        {
            DirectPayOut frm = new DirectPayOut(_productName);
            frm.ShowDialog();
            frm = null;
            initDisplay();
        }

        /// <summary>
        /// Handles the invokation of the CR5000 Demunit Window
        /// </summary>
        private void launchShowDemoWindow()
        {
            CR5000Demo frm = new CR5000Demo();
            frm.ShowDialog();
            frm = null;
            initDisplay();
        }

        /// <summary>
        /// Handles the invokation of the cashbox mix test GUI
        /// </summary>
        private void launchCCM()
        {
            CashboxMixTest frm = new CashboxMixTest();
            frm.ShowDialog();
            frm = null;
            initDisplay();
        }

        /// <summary>
        /// Handles the invocation of the attach sensor GUI
        /// </summary>
        private void launchDSS()
        {
            CashboxMixTestWithLevel frm = new CashboxMixTestWithLevel();
            frm.ShowDialog();
            frm = null;
            initDisplay();
        }

        /// <summary>
        /// Handles the invokation of the Shop Demo GUI
        /// </summary>
        private void launchDemo()
        {
            ShopDemo frm = new ShopDemo();
            frm.ShowDialog();
            frm = null;
            initDisplay();
        }

        /// <summary>
        /// Handles the invokation of the Currency chager GUI
        /// </summary>
        private void launchChangeCurrencyWindow()
        {
            CurrencyChange frm = new CurrencyChange();
            frm.ShowDialog();
            frm = null;
            initDisplay();
        }

        /// <summary>
        /// Handles the invokation of the customer data GUI
        /// </summary>
        private void launchCustomerDataWindow()
        {
            CustomerData frm = new CustomerData(_productName);
            frm.ShowDialog();
            frm = null;
            initDisplay();
        }

        /// <summary>
        /// Invokes the ABout window.
        /// </summary>
		private void launchAboutWindow()
		{
			aboutBox frm = new aboutBox();
			frm.ShowDialog();
			frm.Close();
			frm = null;
		}
        /// <summary>
        /// Invokes the FrontPanel window
        /// </summary>
        private void launchFrontPanelWindow()
        {
            FrontPanel frm = new FrontPanel(_productName);
            frm.ShowDialog();
            // After the front panel window closes, a reset is forced through the reset button
            // handler.
            frm = null;
            // Force a lock then reset
            btnReset_Click(this, new RoutedEventArgs());
        }
        /// <summary>
        /// Invokes the Qulaitest editor window
        /// </summary>
        private void launchQTestEditorWindow()
        {
            QualiTestEditor frm = new QualiTestEditor();
            frm.ShowDialog();
            frm = null;
        }
        /// <summary>
        /// Invokes the Coin Spec Update window
        /// </summary>
        private void launchCoinSpecUpdateTest()
        {
            CoinSpecRepeat frm = new CoinSpecRepeat();
            frm.ShowDialog();
            frm = null;
        }
        /// <summary>
        /// Invokes the non-fatal fault window
        /// </summary>
        private void launchNFFWindow()
        {
            nonfatal frm = new nonfatal(getNFFReport());
            frm.ShowDialog();
            frm = null;
        }

        /// <summary>
        /// Called when the Exit button is Clicked
        /// </summary>
		private void btnExit_Click(object sender, RoutedEventArgs e)
		{
            Application.Current.Shutdown();
		}

        /// <summary>
        /// Called when the Reset button is Clicked
        /// </summary>
        private void btnReset_Click(object sender, RoutedEventArgs e)
        {
            performReset();
        }

        /// <summary>
        /// Called when the Transaction button is Clicked
        /// </summary>
        private void btnTrans_Click(object sender, RoutedEventArgs e)
        {
            launchTransactionWindow();
        }

        /// <summary>
        /// Called when the Diagnostic button is Clicked
        /// </summary>
        private void btnDiag_Click(object sender, RoutedEventArgs e)
        {
            launchDiagnosticsWindow();
        }
        #endregion

        #region Reset Methods
        /// <summary>
        /// Event handler to wait for CT to restart
        /// </summary>
        private void resetDelayResponse(object sender, EventArgs e)
        {
            // Stopped and cleared first so the ten-second delay fires only once.
            _tmr.Stop();
            _tmr = null;

            // Initialise a new CCTalk connection to set the process responsible for polling off and on
            initCCTalk();

            // Set up a bgw for monitoring the CT complete its start sequence
            _bgw = new BackgroundWorker();
            _bgw.DoWork += new DoWorkEventHandler(waitForResetStartDoWork);
            _bgw.RunWorkerCompleted += new RunWorkerCompletedEventHandler(waitforResetStartComplete);
            // The worker waits for the device to report that it has started initialising after the
            // reset.
            _bgw.RunWorkerAsync();
        }

        /// <summary>
        /// Waits for the start of an initialisation after the device has been informed to reset
        /// </summary>
        private void waitForResetStartDoWork(object sender, DoWorkEventArgs e)
        {
            // Polls every 200 ms for up to 5 seconds, about 25 reads. It stops early once
            // initialising or a fault is seen.
            DateTime maxTimeToWait = DateTime.Now.AddMilliseconds(5000);
            ccTalkActivityRegister securityRegister;
            do
            {
                Thread.Sleep(200);
                securityRegister = _cct.getActivityRegister();
            } while (!securityRegister.recyclerInitialising && !securityRegister.faultCondition && (DateTime.Now < maxTimeToWait));
            // The last register read is returned whether or not the wait timed out. The completed
            // handler tells the cases apart.
            e.Result = securityRegister;
        }

        /// <summary>
        /// Called after the attempt to wait
        /// </summary>
        private void waitforResetStartComplete(object sender, RunWorkerCompletedEventArgs e)
        {
            ccTalkActivityRegister securityRegister = (ccTalkActivityRegister)e.Result;
            // Only a clean start of initialisation leads on to waiting for its end. Both error
            // branches reload the display straight away.
            if (!securityRegister.faultCondition && securityRegister.recyclerInitialising)
            {
                lblDeviceStatus.Content = string.Format("Initialising {0}. Please wait ...", _productName);
                _bgw = new BackgroundWorker();
                _bgw.DoWork += new DoWorkEventHandler(waitForResetEndDoWork);
                _bgw.RunWorkerCompleted += new RunWorkerCompletedEventHandler(waitforResetEndComplete);
                _bgw.RunWorkerAsync();
            }
            else
            {
                if (securityRegister.faultCondition)
                {
                    lblDeviceStatus.Content = "Error: Fault detected while waiting for intialisation to start";
                    initDisplay();
                }
                else if (!securityRegister.recyclerInitialising)
                {
                    lblDeviceStatus.Content = "Error: Initialisation did not start as expected";
                    initDisplay();
                }
            }
        }

        /// <summary>
        /// Waits for the device to end its initialisation
        /// </summary>
        private void waitForResetEndDoWork(object sender, DoWorkEventArgs e)
        {
            // Polls every 200 ms for up to 60 seconds, about 300 reads. It stops early once
            // initialisation ends or a fault appears.
            DateTime maxTimeToWait = DateTime.Now.AddMilliseconds(60000);
            ccTalkActivityRegister securityRegister;
            do
            {
                Thread.Sleep(200);
                securityRegister = _cct.getActivityRegister();
            } while (securityRegister.recyclerInitialising && !securityRegister.faultCondition && (DateTime.Now < maxTimeToWait));
            e.Result = securityRegister;

        }

        /// <summary>
        /// After waiting to complete, return result to user
        /// </summary>
        private void waitforResetEndComplete(object sender, RunWorkerCompletedEventArgs e)
        {
            ccTalkActivityRegister securityRegister = (ccTalkActivityRegister)e.Result;
            // The status text reports the outcome, but the display is reloaded in every case.
            if (!securityRegister.faultCondition && !securityRegister.recyclerInitialising)
            {
                lblDeviceStatus.Content = "Fininshed initialising. Reading current configuration.";
            }
            else
            {
                if (securityRegister.faultCondition) lblDeviceStatus.Content = "Error: Fault detected while intialising";
                else if (securityRegister.recyclerInitialising) lblDeviceStatus.Content = "Error: Initialisation did not complete as expected";
            }
            // initDisplay reconnects, raises the blind and reloads all peripherals.
            initDisplay();
        }
        #endregion

        #region Reset Before Window Change Stuff
        /// <summary>
        /// performs a reset before the window have a property changed
        /// </summary>
        private void performReset()
        {
            // Both status labels show the same message while the device restarts.
            lblDeviceStatus.Content = lblStatus.Content = string.Format("Resetting {0}. Please wait ...", _productName);
            // Hide Values
            grdBlind.Visibility = Visibility.Visible;

            // Stop the RTC display timer
            if (_rtc != null)
            {
                // The clock display is stopped so it does not keep counting during the reset. It
                // is restarted when the controller is read again.
                _rtc.Stop();
                _rtc = null;
            }
            
            // Clear the current display
            clearDisplay();
            
            // Preform the reset. The timer allows a little time to elapse before proceeding - This gives
            // Enough time for the device to reset polling
            if (_cct.resetDevice())
            {
                // Only a reset that the device accepts starts the delay. If resetDevice returns
                // false, no reconnect is scheduled and the blind stays shown.
                _tmr = new DispatcherTimer();

                // Wait 10 seconds before reconnecting
                _tmr.Tick += new EventHandler(resetDelayResponse);
                // A ten-second delay before reconnecting.
                _tmr.Interval = new TimeSpan(0, 0, 10);
                _tmr.Start();
            }
        }
        #endregion

        #region Direct Access Controls
        /// <summary>
        /// Handles the modify Active Cashbox button being clicked
        /// </summary>
        private void btnModifyCashbox_Click(object sender, RoutedEventArgs e)
        {
            // This only ever sets the cashbox value to zero.
            ConfirmPrompt frm = new ConfirmPrompt("Reset Cashbox Value", "Are you sure you want to set the cashbox value to 0 (zero)?", "Cashbox Value");
            bool result = frm.ShowDialog().Value;
            frm = null;

            if (result)
            {
                if (_cct.setCashboxValue(0))
                {
                    // The value is read back from the device instead of showing the requested
                    // zero.
                    lblDnm2Value.Content = _cct.getCashboxValue().ToString();
                    lblStatus.Content = "Cashbox value updated.";
                }
            }
        }

        /// <summary>
        /// Checks the textbox's content is numeric
        /// </summary>
        /// <returns>the numeric nature of the text</returns>
        private bool confirmNumeric(TextBox textBox)
        {
            int value = 0;
            bool result = true;

            // Text that is not an int, including values beyond the int range, is replaced by "0"
            // and rejected.
            if (!int.TryParse(textBox.Text, out value))
            {
                textBox.Text = "0";
                result = false;
            }
            return result;
        }

        /// <summary>
        /// Called when any of the 4 hopper coin id buttons are clicked
        /// </summary>
        private void btnHopCoinID_Click(object sender, RoutedEventArgs e)
        {
            Button btn = (Button)sender;
            peripheralTypes hType = peripheralTypes.All;
            // The hopper number is the seventh character (index 6) of the button name, so a name
            // like "btnHop2..." gives 2. A non-digit there makes Convert.ToInt32 throw. A digit
            // outside 1-4 falls back to hopper 1.
            switch (Convert.ToInt32(btn.Name.Substring(6, 1)))
            {
                case 1:
                    hType = peripheralTypes.HOPPER_1;
                    break;
                case 2:
                    hType = peripheralTypes.HOPPER_2;
                    break;
                case 3:
                    hType = peripheralTypes.HOPPER_3;
                    break;
                case 4:
                    hType = peripheralTypes.HOPPER_4;
                    break;
                default :
                    hType = peripheralTypes.HOPPER_1;
                    break;
            }
            ChangeValue changeValue = new ChangeValue(hType);
            // Only a confirmed change triggers a reset.
            if (changeValue.ShowDialog() == true) performReset();
            changeValue = null;
        }
        /// <summary>
        /// Called when any of the 4 hopper balance buttons are clicked
        /// </summary>
        private void btnHopBalance_Click(object sender, RoutedEventArgs e)
        {
            Button btn = (Button)sender;
            // Same index-6 digit rule as the coin ID buttons. For an unexpected digit, the textbox
            // falls back to hopper 1, but hIndex keeps the parsed value and is what gets sent to
            // the device.
            int hIndex = Convert.ToInt32(btn.Name.Substring(6, 1));
            TextBox txt;
            switch (hIndex)
            {
                case 1:
                    txt = txtHop1Balance;
                    break;
                case 2:
                    txt = txtHop2Balance;
                    break;
                case 3:
                    txt = txtHop3Balance;
                    break;
                case 4:
                    txt = txtHop4Balance;
                    break;
                default:
                    txt = txtHop1Balance;
                    break;
            }
            if (confirmNumeric(txt))
            {
                ConfirmPrompt frm = new ConfirmPrompt("Reset Hopper Balance", string.Format("Are you sure you want to set the balance in hopper {0} to {1}?", hIndex, txt.Text), "Hopper Balance");
                bool result = frm.ShowDialog().Value;
                frm = null;

                if (result)
                {
                    // Safe to convert because confirmNumeric has just validated the text. The box
                    // is then refreshed from the device value.
                    if (_cct.setHopperBalance(hIndex, Convert.ToInt32(txt.Text)))
                        txt.Text = _cct.getHopperBalance(hIndex).ToString();
                    else
                        lblStatus.Content = string.Format("Could not set hopper {0:D2} balance.", hIndex);
                }
            }
            else
            {
                lblStatus.Content = string.Format("Hopper {0:D2} is an invalid value.", hIndex);
            }
        }
        #endregion

        #region Menu options
        /// <summary>
        /// Exits the application from the main menu
        /// </summary>
        private void mnuExit_Click(object sender, RoutedEventArgs e)
        {
            Application.Current.Shutdown();
        }

        /// <summary>
        /// IResets the device system from the main menu
        /// </summary>
        private void mnuReset_Click(object sender, RoutedEventArgs e)
        {
            performReset();
        }

        /// <summary>
        /// Initialises the diagnostics window from the main menu
        /// </summary>
        private void mnuDiag_Click(object sender, RoutedEventArgs e)
        {
            launchDiagnosticsWindow();
        }

        /// <summary>
        /// Initialises the transaction management window from the main menu
        /// </summary>
        private void mnuTrans_Click(object sender, RoutedEventArgs e)
        {
            launchTransactionWindow();
        }

        /// <summary>
        /// Initialises the Data Management window
        /// </summary>
        private void mnuCustomerData_Click(object sender, RoutedEventArgs e)
        {
            launchCustomerDataWindow();
        }

        /// <summary>
        /// Initialises the about window from the main menu
        /// </summary>
        private void mnuAbout_Click(object sender, RoutedEventArgs e)
        {
            launchAboutWindow();
        }

        #region Help File
        private string helpFileFolder()
        {
            return System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Properties.Resources.folderConfig);
        }

        private string helpFilePath()
        {
            return System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), System.IO.Path.Combine(Properties.Resources.folderConfig, Properties.Resources.fileNameHelpFile));
        }

        private void saveHelpFileToDisk()
        {
            // FileMode.Create replaces any existing file of this name.
            using (FileStream fs = new FileStream(helpFilePath(), FileMode.Create))
            {
                byte[] bytes = Properties.Resources.CR5000CMUserGuide;
                fs.Write(bytes, 0, bytes.Length);
                fs.Flush();
                fs.Close();
            }
        }

        /// <summary>
        /// Initialises the help window from the main menu
        /// </summary>
        private void mnuHelp_Click(object sender, RoutedEventArgs e)
        {
            // The guide is written out of the embedded resource only when no copy exists yet, so
            // an existing file is never replaced.
            if (!System.IO.Directory.Exists(helpFileFolder())) System.IO.Directory.CreateDirectory(helpFileFolder());
            if (!System.IO.File.Exists(helpFilePath())) saveHelpFileToDisk();
            // Opens the guide with the application associated with its file type.
            Process.Start(helpFilePath());
        }
        #endregion

        /// <summary>
        /// Initialises the Front Panel window from the main menu
        /// </summary>
        private void mnuFP_Click(object sender, RoutedEventArgs e)
        {
            launchFrontPanelWindow();
        }

        /// <summary>
        /// Called when the software support menu option is clicked
        /// </summary>
        private void MenuItem_Click(object sender, RoutedEventArgs e)
        {
            exportSDDFile();
        }

        /// <summary>
        /// Builds a string representing the current fault situation
        /// </summary>
        private string displayCurrentStatus()
        {
            // Called on the peripheral load worker: the label's handlers belong to the UI thread
            Dispatcher.Invoke(() => lblDeviceStatus.MouseUp -= lblDeviceStatus_MouseUp);
            string returnStatus = string.Empty;
            ccTalkRetailFaultCode liveRetailerCCT = _cct.requestRetailFaultCode();
            // A zero sum of the x, y and z parts means no retail fault code is active. This
            // assumes none of the parts is negative.
            if (liveRetailerCCT.xValue + liveRetailerCCT.yValue + liveRetailerCCT.zValue == 0)
            {
                // Break report into component strings with value test
                List<string> report = getNFFReport();
                if (nffContainsErrors(report))
                {
                    returnStatus = "Non-fatal faults detected. Click here to view.";
                    // The label is only clickable while non-fatal faults are reported. Otherwise
                    // it stays detached from the earlier removal.
                    Dispatcher.Invoke(() => lblDeviceStatus.MouseUp += lblDeviceStatus_MouseUp);
                }
                else returnStatus = "OK";
            }
            else returnStatus = liveRetailerCCT.translateFaultCode(Properties.Resources.xyzFaultCodes);
            return returnStatus;
        }

        /// <summary>
        /// Determines if any of the non-fatal fault lines report a fault
        /// </summary>
        /// <param name="nonFatalFaults">The translated non-fatal fault lines</param>
        /// <returns>True if any line does not end in OK</returns>
        private bool nffContainsErrors(List<string> nonFatalFaults)
        {
            bool state = false;
            foreach (string nf in nonFatalFaults)
            {
                // Every report line must be at least two characters long, because its last two
                // characters are compared. A line that does not end in "OK" counts as a fault.
                if(nf.Substring(nf.Length-2,2) != "OK")
                {
                    state = true;
                    break;
                }
            }
            return state;
        }

        /// <summary>
        /// Builds a string representing the current fault situation
        /// </summary>
        private List<string> getNFFReport()
        {
            List<string> returnStatus = new List<string>();
            string[] nffCodes = _cct.requestNonFaultCodes().translateFaultCodes(Properties.Resources.xyzFaultCodes);
            foreach (string report in nffCodes) returnStatus.Add(report);
            return returnStatus;
        }

        /// <summary>
        /// Retieves a string representing a fault code
        /// </summary>
        private string faultCodeDescription(int xCode, int yCode, int zCode)
        {
            string strMsg = string.Empty;
            XmlDocument xml = new XmlDocument();
            xml.LoadXml(Properties.Resources.xyzFaultCodes);
            // A zero sum means no fault, and the result is "OK".
            if (xCode+yCode+zCode > 0)
            {
                foreach (XmlElement x in xml.DocumentElement.ChildNodes)
                {
                    try
                    {
                        // The XML is walked as x, then y, then z. Elements whose value attribute
                        // does not parse are skipped by the empty catch. A matched x with no
                        // matching y leaves the text ending in " >> ".
                        if (Int32.Parse(x.GetAttribute("value")) == xCode)
                        {
                            strMsg = x.GetAttribute("desc") + " >> ";
                            foreach (XmlElement y in x.ChildNodes)
                            {
                                try
                                {
                                    if (Int32.Parse(y.GetAttribute("value")) == yCode)
                                    {
                                        strMsg = strMsg + y.GetAttribute("desc") + " >> ";
                                        foreach (XmlElement z in y.ChildNodes)
                                        {
                                            try
                                            {
                                                if (Int32.Parse(z.GetAttribute("value")) == zCode)
                                                {
                                                    strMsg = strMsg + z.GetAttribute("desc");
                                                    break;
                                                }
                                            }
                                            catch { }
                                        }
                                        break;
                                    }
                                }
                                catch { }
                            }
                            // Only the first element matching xCode is used.
                            break;
                        }
                    }
                    catch { }
                }
            }
            else strMsg = "OK";
            return strMsg;
        }

        /// <summary>
        /// Handles the Scripted View GUI
        /// </summary>
        private void mnuScript_Click(object sender, RoutedEventArgs e)
        {
            launchScriptedViewWindow();
        }

        /// <summary>
        /// View the cashbox mix test
        /// </summary>
        private void mnuCCM_Click(object sender, RoutedEventArgs e)
        {
            launchCCM();
        }

        /// <summary>
        /// View the qualitest editor
        /// </summary>
        private void mnuQTE_Click(object sender, RoutedEventArgs e)
        {
            launchQTestEditorWindow();
        }

        /// <summary>
        /// View the coin spec update window
        /// </summary>
        private void mnuCUT_Click(object sender, RoutedEventArgs e)
        {
            launchCoinSpecUpdateTest();
        }

        /// <summary>
        /// prepares and then invokes the save file dialog
        /// </summary>
        private void exportSDDFile()
        {
            string currentPath = Properties.Settings.Default.lastSDDExportPath;
            // An empty saved path falls back to the user's Documents folder.
            if (currentPath.Length == 0) currentPath = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            Microsoft.Win32.SaveFileDialog sd = new Microsoft.Win32.SaveFileDialog();
            sd.Filter = "SDD Files (*.bin)|*.bin";
            sd.InitialDirectory = currentPath;
            if (sd.ShowDialog() == true)
            {
                // The chosen folder is remembered before the write, whether or not the save
                // succeeds.
                Properties.Settings.Default.lastSDDExportPath = System.IO.Path.GetDirectoryName(sd.FileName);
                Properties.Settings.Default.Save();
                if (saveSDD(sd.FileName)) lblDeviceStatus.Content = "SDD File saved.";
                else lblDeviceStatus.Content = "Error: SDD did not saved.";
            }
        }

        /// <summary>
        /// reads the current sdd contained in the ctalk device and processes it an approrpiatley named file
        /// </summary>
        /// <param name="filename">The file to write</param>
        private bool saveSDD(string filename)
        {
            // Deleted first so that the existence check at the end only reflects this write.
            if (File.Exists(filename)) File.Delete(filename);
             byte[] data = _cct.readSDDFile();
             try
             {
                 // Empty data writes no file. Write errors are swallowed, and both cases return
                 // false.
                 if (data.Length > 0) File.WriteAllBytes(filename, data);
             }
             catch { }
             data = null;
             return File.Exists(filename);
        }

        /// <summary>
        /// Launches the NFF routine when label is clicked
        /// </summary>
        private void lblDeviceStatus_MouseUp(object sender, MouseButtonEventArgs e)
        {
            launchNFFWindow();
        }

        /// <summary>
        /// Clears the coin acceptor channels on the accep[tor screen
        /// </summary>
        private void btnAccRA_Click(object sender, RoutedEventArgs e)
        {
            // Prepend ProductName to the caption
            if (MessageBox.Show("Are you sure you want to remove all Coin Specs?", string.Format("{0} Config Manager", _productName), MessageBoxButton.YesNo, MessageBoxImage.Question)== MessageBoxResult.Yes){
                // All channels are cleared, then a reset reloads the display from the device.
                _cct.deleteCoinSpecAllChannels();
                performReset();
            }
        }

        /// <summary>
        /// Launches the currency change code on the transfer chamber
        /// </summary>
        private void mnuChangeCurrency_Click(object sender, RoutedEventArgs e)
        {
            launchChangeCurrencyWindow();
        }


        /// <summary>
        /// Launches the cashbox SENSOR GUI
        /// </summary>
        private void mnuDSS_Click(object sender, RoutedEventArgs e)
        {
            launchDSS();
        }

        /// <summary>
        /// Launches the shoping demo GUI
        /// </summary>
        private void mnuDemo_Click(object sender, RoutedEventArgs e)
        {
            launchDemo();
        }

        /// <summary>
        /// Launches the Direct Coin Pay Out GUI
        /// </summary>
        private void mnuDPO_Click(object sender, RoutedEventArgs e)
        {
            launchDirectPayOutControl();
        }

        /// <summary>
        /// Launches the Scripted Config GUI
        /// </summary>
        private void btnQual_Click(object sender, RoutedEventArgs e)
        {
            launchScriptedViewWindow();
        }

        #region special functions
        /// <summary>
        /// Launches the Mem reader diagnostic
        /// </summary>
        private void mnuMem_Click(object sender, RoutedEventArgs e)
        {
            launchMemoryReaderWindow();
        }
        
        /// <summary>
        /// Launches the Show Demo GUI
        /// </summary>
        private void mnuShowDemo_Click(object sender, RoutedEventArgs e)
        {
            launchShowDemoWindow();
        }
        #endregion
        #endregion

        #region Style Selectors
        /// <summary>
        /// Based on the current product, return the correct inline style resource title
        /// </summary>
        /// <param name="styleBase">the name shared by all styles</param>
        /// <returns>the style reerence</returns>
        private string getProductSpecificStyle(string styleBase)
        {
            // Any product name other than the two listed, including the initial placeholder, gets
            // the Green suffix. For example, "inputLabel" becomes "inputLabelGreen".
            string appendix = "Green";
            switch (_productName)
            {
                case "CR5000":
                    appendix = "Green";
                    break;
                case "CR6000":
                    appendix = "Yellow";
                    break;
            }
            return string.Format("{0}{1}", styleBase, appendix);
        }

        /// <summary>
        /// Based on the current product, return the correct color brush resource title
        /// </summary>
        /// <returns>the brush's name</returns>
        private string getProductSpecificColorBrush()
        {
            string brushname = "CR5000Green";
            switch (_productName)
            {
                case "CR5000":
                    brushname = "CR5000Green";
                    break;
                case "CR6000":
                    brushname = "CR6000Yellow";
                    break;
            }
            return brushname;
        }
        #endregion

        /// <summary>
        /// Returns the connected device product as a string using the bootloader revision string. Also assigns styles
        /// </summary>
        private void DetermineProductName()
        {
            // Sets the product name from the bootloader revision string and then applies the
            // matching styles and texts.
            string bootVersion = _cct.getBootloaderRev();
            // Only a 12-character string is checked. Its fifth character (index 4) selects the
            // product, and any other value keeps the current _productName.
            if (bootVersion.Length == 12)
            {
                switch (bootVersion.Substring(4, 1))
                {
                    case "B":
                        _productName = "CR5000";
                        break;
                    case "E":
                        _productName = "CR6000";
                        break;
                }
            }
            // Applied even when the product was not recognised, so tooltips and titles use
            // whatever name is current.
            AssignProductStyle();
        }

        /// <summary>
        /// Assigns specific styles based on the founcd product
        /// </summary>
        private void AssignProductStyle()
        {
            // Every value label shares this one style. Tooltips and titles below embed the current
            // product name.
            Style labelInput = Application.Current.Resources[getProductSpecificStyle("inputLabel")] as Style;
            lblRTC.Style =
            lblDeviceStatus.Style =
            
            lblCtrManufacturer.Style =
            lblCtrCatagory.Style =
            lblCtrProduct.Style =
            lblCtrBuildCode.Style =
            lblCtrCreationDate.Style =

            lblCtrSerialNumber.Style =
            lblCtrFirmware.Style =
            lblCtrBootloader.Style =
            lblCtrCommsRev.Style =
            lblCtrModDate.Style =
            
            lblAccType.Style =
            lblAccFirmware.Style =
            lblAccBootloader.Style =
            lblAccSerialNumber.Style =
            lblAccBuild.Style =
            lblAccCurrency.Style =

            lblDnm1Firmware.Style =
            lblDnm1Bootloader.Style =
            lblDnm1Build.Style =
            lblDnm1Serial.Style =
            lblDnm1Currency.Style =
            
            lblDnm2Firmware.Style =
            lblDnm2Bootloader.Style =
            lblDnm2Build.Style =
            lblDnm2SerialNumber.Style =
            lblDnm2FillLevel.Style =
            lblDnm2Currency.Style =
            
            lblDorFirmware.Style =
            lblDorBootloader.Style =
            lblDorBuildCode.Style =
            
            lblHop1Firmware.Style =
            lblHop1Bootloader.Style =
            lblHop1CoinID.Style =
            lblHop1FillLevel.Style =
            lblHop1BuildCode.Style =

            lblHop2Firmware.Style =
            lblHop2Bootloader.Style =
            lblHop2CoinID.Style =
            lblHop2FillLevel.Style =
            lblHop2BuildCode.Style =

            lblHop3Firmware.Style =
            lblHop3Bootloader.Style =
            lblHop3CoinID.Style =
            lblHop3FillLevel.Style =
            lblHop3BuildCode.Style =

            lblHop4Firmware.Style =
            lblHop4Bootloader.Style =
            lblHop4CoinID.Style =
            lblHop4FillLevel.Style =
            lblHop4BuildCode.Style = labelInput;

            // Assign button tooltips
            btnCtrFW.ToolTip = string.Format("Program the connected {0} with new controller firmware", _productName);
            btnAccFW.ToolTip = string.Format("Program the connected {0} with new coin acceptor firmware", _productName);
            btnDnm1FW.ToolTip = string.Format("Program the connected {0} with new transfer chamber firmware", _productName);
            btnDnm2FW.ToolTip = string.Format("Program the connected {0} with new active cashbox firmware", _productName);
            btnDorFW.ToolTip = string.Format("Program the connected {0} with new door controller firmware", _productName);
            btnHop1FW.ToolTip = string.Format("Program the connected {0} with new hopper firmware", _productName);
            btnHop2FW.ToolTip = string.Format("Program the connected {0} with new hopper firmware", _productName);
            btnHop3FW.ToolTip = string.Format("Program the connected {0} with new hopper firmware", _productName);
            btnHop4FW.ToolTip = string.Format("Program the connected {0} with new hopper firmware", _productName);
            
            lblDeviceStatusTitle.Content = string.Format("{0} Status:", _productName);
            lblConnectionTT.Content = string.Format("Current connection status of {0}", _productName);
            lblTransTT.Content = string.Format("Use the {0} to process coin transactions", _productName);
            lblResetTT.Content = string.Format("Reset the connected {0} and refresh the display", _productName);

            mnuReset.Header = string.Format("Reset the connected {0}", _productName);
            lblRTCTitle.Content = string.Format("{0} Real Time Clock  ", _productName);
            // All nine throbber segments take the product-specific brush.
            cpbThrobber.C0.Fill = 
                cpbThrobber.C1.Fill =
                cpbThrobber.C2.Fill =
                cpbThrobber.C3.Fill =
                cpbThrobber.C4.Fill =
                cpbThrobber.C5.Fill =
                cpbThrobber.C6.Fill =
                cpbThrobber.C7.Fill =
                cpbThrobber.C8.Fill =
                Application.Current.Resources[getProductSpecificColorBrush()] as Brush;
        }



        /// <summary>
        /// Reinitialisation limit in milliseconds
        /// </summary>
        private const int __REINITIALISE_LIMIT = 60000;

        /// <summary>
        /// Background worker that loads the peripherals and waits for resets
        /// </summary>
        private BackgroundWorker _bgw = null;

        /// <summary>
        /// Backup BGW used to reconnect after an initialisation warning
        /// </summary>
        private BackgroundWorker _bgwAlt = null;

        /// <summary>
        /// Handles pausing a reset
        /// </summary>
        private DispatcherTimer _tmr;

        /// <summary>
        /// Updates the RTC display
        /// </summary>
        private DispatcherTimer _rtc;


    }
    #pragma warning restore 1591

}
