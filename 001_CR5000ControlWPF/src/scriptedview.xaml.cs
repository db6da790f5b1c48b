namespace CR5000ControlWPF {
    
    
    /// <summary>
    /// scriptedview
    /// </summary>
    public partial class scriptedview : System.Windows.Window, System.Windows.Markup.IComponentConnector {
        
        


        
        private int __PRIME_CASHBOX_TIMEOUT = 20;

        
        /// <summary>
        /// Used as the transfer chamber stop limit for both cashbox and hopper purges.
        /// </summary>
        private int __PURGE_CASHBOX_TIMEOUT = 90;

        
        private int __POST_PAYOUT_TIMEOUT = 20;

        
        private int __INIT_MAX_SECONDS = 60;

        
        /// <summary>
        /// initDevice replaces this before each run, fill and purge, closing the previous device
        /// first.
        /// </summary>
        private ccTalk.clsCCTalk _cct = null;

        
        private System.Collections.Generic.List<string> _err = new System.Collections.Generic.List<string>();

        
        private string[] _scl = null;

        
        private string[] _shl = null;

        
        private System.Collections.Generic.List<CR5000ControlWPF.transactionTest> _ttt = null;

        
        private System.Xml.XmlDocument _xml = null;

        
        private string _fwSourceFolder = string.Empty;

        
        private string _fwxSourceFolder = string.Empty;

        
        private string _csSourceFolder = string.Empty;

        
        private string _rmFileName = string.Empty;

        
        private System.ComponentModel.BackgroundWorker _bgw = null;

        
        private bool _wdog = false;

        
        private bool _logResults = false;

        
        private string _logFP = string.Empty;

        
        private string _sumFP = string.Empty;

        
        private string _sddFP = string.Empty;

        
        private int snForTest = 0;

        
        private int snForController = 0;

        
        /// <summary>
        /// Set by doCancellation and read and cleared in processing_RunWorkerCompleted.
        /// </summary>
        private bool abortTest = false;

        
        private bool bulkFillMode = false;

        
        /// <summary>
        /// Set by doBulkFillCancel and cleared by the next ProgressChanged event, which ends bulk
        /// fill.
        /// </summary>
        private bool bulkFillModeEnd = false;

        
        /// <summary>
        /// Set by doOK when the operator acknowledges an interactive prompt.
        /// </summary>
        private bool isOK = false;

        
        private int ttto = 0;

        
        private string _productName = "CRX000";


        public scriptedview(string ProductName) {
            this.InitializeComponent();
            _productName = ProductName;
            // Run stays disabled until loadScript finds a document with child nodes.
            btnRun.IsEnabled = false;
        }

        
        private void Window_Loaded(object sender, System.Windows.RoutedEventArgs e) {
            lblTitle.Content = string.Format("Run {0} Script", _productName);

            // Code for Throbber Control
            System.Windows.Media.Brush _fillR1 = cpbThrobber.C1.Fill = cpbThrobber.C2.Fill = cpbThrobber.C3.Fill = cpbThrobber.C4.Fill = cpbThrobber.C5.Fill = cpbThrobber.C6.Fill = cpbThrobber.C7.Fill = cpbThrobber.C8.Fill = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources[getProductSpecificColorBrush()];

            // If there is current device information - try and locate the device in WMI if present - if located, 
            // obtain it's serial number and open the HID as a new instance of clsCCTalk class - allowing for interactions
            // with device
            initDevice(true);

            // An empty setting means no script has been chosen yet, so Run stays disabled as set
            // in the constructor.
            if (CR5000ControlWPF.Properties.Settings.Default.lastLoadedScript.Length > 0) loadScript(CR5000ControlWPF.Properties.Settings.Default.lastLoadedScript);

            // Check if device has been located and whether a script has been loaded - display information to console                       
            if (_cct != null) setConnectedImage(true); else setConnectedImage(false);

        }

        /// <summary>
        /// Any product name other than the two listed, including the "CRX000" default, gets the
        /// CR5000 brush.
        /// </summary>
        private string getProductSpecificColorBrush() {
            string l_body_color_brush = "CR5000Green";
            switch (_productName) {
                case "CR5000": l_body_color_brush = "CR5000Green";
                    break;
                case "CR6000": l_body_color_brush = "CR6000Yellow";
                    break;
            }

            return l_body_color_brush;
        }


        /// <summary>
        /// Checks whether the device is present in the current scope of WMI - updates the interface with 
        /// status of discovery
        /// </summary>
        /// <param name="silent">Controls whether interface is updated</param>
        /// <returns>True if device is present or false</returns>
        private bool checkDevicePresent(bool silent = false) {
            bool _result = false;

            // Check if device information exists - update interface if desired to reflect status
            if (CR5000ControlWPF.Properties.Settings.Default.lastDeviceSerialNumber != string.Empty) {
                // A null result is treated as the device being absent.
                HID.HIDDeviceInfo l_di = ccTalk.clsCCTalkSupport.getDeviceBySerialNumber(CR5000ControlWPF.Properties.Settings.Default.lastDeviceSerialNumber);
                if (l_di != null) {
                    _result = true;
                    if (!silent) reportDirectProgress(createBGWTaskEntry($"{_productName} is present in WMI", scriptTaskResult.pass));
                }
                else {
                    if (!silent) reportDirectProgress(createBGWTaskEntry($"{_productName} is not present in WMI", scriptTaskResult.not_applicable));
                }
            }
            else {
                // A blank stored serial number is reported as a failure, whereas a device that is
                // merely absent is reported as not applicable.
                if (!silent) reportDirectProgress(createBGWTaskEntry($"Could not search for unknown {_productName}", scriptTaskResult.fail));
            }

            return _result;
        }


        /// <summary>
        /// Initialises a new connection to the device, via HID - provided the device is present in the current scope of WMI
        /// </summary>
        /// <param name="displayResult">Controls whether search for device and/or initialisation is reported to user</param>
        private bool initDevice(bool displayResult = true) {
            bool _result = false;

            // Only open device if previously connected to device and reference to HIDDeviceInfo is not null - 
            // provides indication of device being present
            if (CR5000ControlWPF.Properties.Settings.Default.lastDeviceSerialNumber != string.Empty) {
                HID.HIDDeviceInfo l_di = ccTalk.clsCCTalkSupport.getDeviceBySerialNumber(CR5000ControlWPF.Properties.Settings.Default.lastDeviceSerialNumber);
                if (l_di != null) {
                    HID.HIDDevice l_hd = new HID.HIDDevice();
                    // The new handle is opened before the old one is closed, so the current _cct
                    // is kept if Open fails. That path reports nothing and returns false.
                    if (l_hd.Open(l_di)) {
                        if (_cct != null) _cct.device.Close(); // Release the connection this one replaces
                        _cct = new ccTalk.clsCCTalk(l_hd);
                        if (displayResult) createTaskEntry($"{_productName} Connected", scriptTaskResult.pass);
                        _result = true;
                    }
                }
                else if (displayResult) createTaskEntry($"Could not connect to {_productName}", scriptTaskResult.fail);
            }
            else if (displayResult) createTaskEntry($"Could not connect to {_productName} (No HID device identified for connection)", scriptTaskResult.fail);


            return _result;
        }


        private void btnExit_Click(object sender, System.Windows.RoutedEventArgs e) {
            // Collapse beginning state display of interface
            cvsResult.Visibility = cvsTransact.Visibility = System.Windows.Visibility.Collapsed;
            Close();
        }

        private void btnRun_Click(object sender, System.Windows.RoutedEventArgs e) {
            // Reset counter and collapse beginning state display of interface
            snForTest = 0;
            cvsResult.Visibility = cvsTransact.Visibility = txtPC.Visibility = System.Windows.Visibility.Collapsed;

            // Fill and Purge stay blocked for the whole run. processing_ProgressChanged re-enables
            // them when a "Cancel" message arrives.
            btnFill.IsHitTestVisible = btnPurge.IsHitTestVisible = false;
            btnCancel.IsHitTestVisible = true; // Makes it possible to cancel ongoing test
            runScript();
        }

        private void btnLoad_Click(object sender, System.Windows.RoutedEventArgs e) {
            // Collapse beginning state display of interface
            cvsResult.Visibility = cvsTransact.Visibility = txtPC.Visibility = System.Windows.Visibility.Collapsed;
            selectScript();
        }

        private void btnCancel_Click(object sender, System.Windows.RoutedEventArgs e) {
            doCancellation(true);
        }


        /// <summary>
        /// Process button request to do manual purge (5000 cashbox, 62xx Hoppers)
        /// </summary>
        private void btnPurge_Click(object sender, System.Windows.RoutedEventArgs e) {
            doManualPurge();
        }

        /// <summary>
        /// Process button request to do manual fill
        /// </summary>
        private void btnFill_Click(object sender, System.Windows.RoutedEventArgs e) {
            doManualFill();
        }
        private void btnInteractOK_Click(object sender, System.Windows.RoutedEventArgs e) {
            doOK();
        }

        private void btnInteractCancel_Click(object sender, System.Windows.RoutedEventArgs e) {
            doCancellation(true);
        }


        /// <summary>
        /// Process user acknowleging completion of operator action in tray and process
        /// </summary>
        private void doOK() {
            isOK = true;
        }


        /// <summary>
        /// Handle cancellation of ongoing test and reset of interface
        /// </summary>
        /// <param name="UserCancelled">Indicates whether by user or other agent</param>
        private void doCancellation(bool UserCancelled) {
            // During bulk fill, cancel ends the fill through the device rather than cancelling a
            // script worker.
            if (bulkFillMode)
                doBulkFillCancel();
            else {
                reportDirectProgress(createBGWTaskEntry("User has cancelled current test", scriptTaskResult.fail));
                // abortTest is what makes processing_RunWorkerCompleted skip the overall result.
                // Both callers pass true.
                abortTest = UserCancelled;        // Hook for post test actions for abort

                // check if background is instantiated and busy - cancel it
                if (_bgw != null) {
                    if (_bgw.IsBusy) {
                        txtPC.Visibility = System.Windows.Visibility.Visible; // Restore visibility of progress bar which resolves display bug
                        _bgw.CancelAsync();
                    }
                }

                // Collapse on-screen items whether or not background thread is ongoing       
                cvsInteract.Visibility = cvsTransact.Visibility = grdBlind.Visibility = System.Windows.Visibility.Collapsed;
                cvsCancel.Visibility = System.Windows.Visibility.Visible;
            }
        }


        /// <summary>
        /// Process manual fill operation - handles bulk acceptor fill
        /// </summary>
        private void doManualFill() {
            // check if background is instantiated and busy - cancel it
            if (_bgw != null) {
                if (_bgw.IsBusy) {
                    _bgw.CancelAsync();
                    while (_bgw.IsBusy) {
                        // The worker's completion, which clears IsBusy, runs on this thread: let it through
                        Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background, new System.Action(delegate { }));
                        System.Threading.Thread.Sleep(200);
                    }
                }
            }

            // Re-initialise device
            if (initDevice()) {
                // Disable ui and enable requesting thread to be used to handle instructions to user
                btnFill.IsHitTestVisible = btnPurge.IsHitTestVisible = btnLoad.IsHitTestVisible = btnRun.IsHitTestVisible = btnExit.IsHitTestVisible = false;

                // Instantiate bgw process end-user dialog
                bulkFillMode = true;
                // bulkFillMode is set before the worker starts. manualFill_DoWork waits while it
                // is true, and doCancellation sends cancel to doBulkFillCancel instead of the
                // worker while it is set.
                _bgw = new System.ComponentModel.BackgroundWorker();
                _bgw.WorkerReportsProgress = true;
                _bgw.WorkerSupportsCancellation = true;
                _bgw.DoWork += new System.ComponentModel.DoWorkEventHandler(manualFill_DoWork);
                _bgw.ProgressChanged += new System.ComponentModel.ProgressChangedEventHandler(processing_ProgressChanged);
                _bgw.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(manualFill_RunWorkerCompleted);
                _bgw.RunWorkerAsync();
            }
        }


        /// <summary>
        /// Handles cancellation of bulk filler mode by sending instruction to ccTalk device and resetting user interface
        /// </summary>
        private void doBulkFillCancel() {
            // This does not stop the fill worker. It sets bulkFillModeEnd, so the next
            // ProgressChanged event clears bulkFillMode, and that lets manualFill_DoWork leave its
            // wait loop.
            if (_cct.bulkModeExit())
                reportDirectProgress(createBGWTaskEntry("Ending bulk fill", scriptTaskResult.not_applicable));
            else
                reportDirectProgress(createBGWTaskEntry("Failed to end bulk fill", scriptTaskResult.fail));
            cvsInteract.Visibility = cvsTransact.Visibility = grdBlind.Visibility = System.Windows.Visibility.Collapsed;
            bulkFillModeEnd = true;
        }



        /// <summary>
        /// Process ending of background operations intialised for manual fill - reset interface
        /// </summary>
        private void manualFill_RunWorkerCompleted(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e) {
            // Re-enable disabled buttons for further user activity
            btnFill.IsHitTestVisible = btnPurge.IsHitTestVisible = btnLoad.IsHitTestVisible = btnRun.IsHitTestVisible = btnExit.IsHitTestVisible = true;
            // Runs after the bulk fill worker ends, whether the fill was cancelled or
            // bulkModeEnter failed.
            grdBlind.Visibility = cvsInteract.Visibility = txtPC.Visibility = System.Windows.Visibility.Collapsed;
        }


        /// <summary>
        /// Processes user request to enter bulk (note acceptor) fill mode
        /// </summary>
        private void manualFill_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e) {
            // Update user with information about current processing being undertaken and command device to enter bulk mode 
            if (_cct.bulkModeEnter(true)) {
                reportDirectProgress(new statusMessage(interactiveMessageType.SHOWWITHBUTTON, "Open fill flap and insert coins...", true, "IX:"));
                // This loop exits only when processing_ProgressChanged clears bulkFillMode after a
                // bulk fill cancel.
                while (bulkFillMode) {
                    System.Threading.Thread.Sleep(200);
                }
            }
            else
                reportDirectProgress(createBGWTaskEntry("Failed to start bulk fill", scriptTaskResult.fail));
        }


        /// <summary>
        /// Sends request to coin device to purge cashbox contents to box or storage
        /// </summary>
        private void doManualPurge() {
            // check if background is instantiated and busy - cancel it
            if (_bgw != null) {
                if (_bgw.IsBusy) {
                    _bgw.CancelAsync();
                    while (_bgw.IsBusy) {
                        // The worker's completion, which clears IsBusy, runs on this thread: let it through
                        Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background, new System.Action(delegate { }));
                        System.Threading.Thread.Sleep(200);
                    }
                }
            }

            // Re-initialise device
            if (initDevice()) {
                // Disable ui and enable requesting thread to be used to handle instructions to user
                btnFill.IsHitTestVisible = btnPurge.IsHitTestVisible = btnLoad.IsHitTestVisible = btnRun.IsHitTestVisible = btnExit.IsHitTestVisible = false;

                _bgw = new System.ComponentModel.BackgroundWorker();
                _bgw.WorkerReportsProgress = true;
                _bgw.WorkerSupportsCancellation = true;
                _bgw.DoWork += new System.ComponentModel.DoWorkEventHandler(manualPurge_DoWork);
                _bgw.ProgressChanged += new System.ComponentModel.ProgressChangedEventHandler(processing_ProgressChanged);
                _bgw.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(manualPurge_RunWorkerCompleted);
                // The chain starts with the cashbox. manualPurge_RunWorkerCompleted then starts
                // the next peripheral in turn.
                _bgw.RunWorkerAsync(ccTalk.peripheralTypes.DENOMINATOR_2); // Initiates call to doWork() method of bgw with a parameter set to the denominator
            }
        }


        /// <summary>
        /// Handle process to check whether further purge operations would by applicable - exhaust all possible combinations
        /// for ccTalk devices including hoppers
        /// </summary>
        private void manualPurge_RunWorkerCompleted(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e) {
            // This reads the peripheral that manualPurge_DoWork stored in e.Result, so DoWork must
            // set it on every path.
            ccTalk.peripheralTypes _PT = (ccTalk.peripheralTypes)e.Result;
            ccTalk.peripheralTypes _nextPT = ccTalk.peripheralTypes.All;

            // The purge runs as a chain of workers, one at a time: DENOMINATOR_2 (cashbox), then
            // HOPPER_1 to HOPPER_4, then All, which ends the chain. Any value not listed here also
            // maps to All and stops the chain.
            switch (_PT) {
                case ccTalk.peripheralTypes.DENOMINATOR_2: _nextPT = ccTalk.peripheralTypes.HOPPER_1;
                    break;
                case ccTalk.peripheralTypes.HOPPER_1: _nextPT = ccTalk.peripheralTypes.HOPPER_2;
                    break;
                case ccTalk.peripheralTypes.HOPPER_2: _nextPT = ccTalk.peripheralTypes.HOPPER_3;
                    break;
                case ccTalk.peripheralTypes.HOPPER_3: _nextPT = ccTalk.peripheralTypes.HOPPER_4;
                    break;
                case ccTalk.peripheralTypes.HOPPER_4: _nextPT = ccTalk.peripheralTypes.All;
                    break;
            }

            if (_nextPT == ccTalk.peripheralTypes.All) {
                btnFill.IsHitTestVisible = btnPurge.IsHitTestVisible = btnLoad.IsHitTestVisible = btnRun.IsHitTestVisible = btnExit.IsHitTestVisible = true;
                grdBlind.Visibility = cvsInteract.Visibility = txtPC.Visibility = System.Windows.Visibility.Collapsed;
            }
            else {
                // Each step gets a fresh worker assigned to _bgw, so cancel and the manual fill
                // and purge handlers always act on the step that is running.
                _bgw = new System.ComponentModel.BackgroundWorker();
                _bgw.WorkerReportsProgress = true;
                _bgw.WorkerSupportsCancellation = true;
                _bgw.DoWork += new System.ComponentModel.DoWorkEventHandler(manualPurge_DoWork);
                _bgw.ProgressChanged += new System.ComponentModel.ProgressChangedEventHandler(processing_ProgressChanged);
                _bgw.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(manualPurge_RunWorkerCompleted);
                _bgw.RunWorkerAsync(_nextPT); // Initiates call to doWork() method of bgw with a parameter set to the next peripheral
            }
        }


        /// <summary>
        /// Handles background work on cashbox or hopper purge - first determines if peripheral is fitted and proceeds to 
        /// part thereof if it is
        /// </summary>
        private void manualPurge_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e) {
            ccTalk.peripheralTypes _PT = (ccTalk.peripheralTypes)e.Argument;
            bool _result = true;

            // Handle purge of cashbox - if fitted
            if (_PT == ccTalk.peripheralTypes.DENOMINATOR_2) {
                if (_cct.isPeripheralDeviceFitted(ccTalk.peripheralTypes.DENOMINATOR_2)) {
                    reportDirectProgress(new statusMessage(interactiveMessageType.SHOWWITHOUTBUTTON, "Purge Cashbox (Manual). Please Wait ...000", true, "IX:"));
                    reportDirectProgress(createBGWTaskEntry("Cashbox (Manual) Purge", scriptTaskResult.not_applicable));
                    _result = _cct.purgeCashbox();

                    // Each wait runs only if the step before it succeeded. The cashbox waits for
                    // the belt to start, while the hopper purge waits for the transfer chamber to
                    // start.
                    if (_result) _result = waitForCashboxBeltStart();
                    if (_result) _result = waitForTransferChamberToStop(__PURGE_CASHBOX_TIMEOUT);
                }
            }
            else if (_PT == ccTalk.peripheralTypes.HOPPER_1 || _PT == ccTalk.peripheralTypes.HOPPER_2 || _PT == ccTalk.peripheralTypes.HOPPER_3 || _PT == ccTalk.peripheralTypes.HOPPER_4) {
                if (_cct.isPeripheralDeviceFitted(_PT)) {
                    int hopperID = getHopperIDFromPeripheral(_PT);
                    reportDirectProgress(new statusMessage(interactiveMessageType.SHOWWITHOUTBUTTON, $"Purge Hopper {hopperID} (Manual). Please Wait ...000", true, "IX:"));
                    reportDirectProgress(createBGWTaskEntry($"Hopper {hopperID} (Manual) Purge", scriptTaskResult.not_applicable));
                    _result = manualHopperPurge(hopperID);
                }
            }
            // The chain advances on the argument alone: e.Result is set to it whether or not the
            // peripheral is fitted and whether or not the purge succeeded, so one failed step does
            // not stop the later ones.
            e.Result = _PT;
        }


        /// <summary>
        /// Simple converter to return HopperID from peripheralTypes enum
        /// </summary>
        /// <param name="type">Peripheral type (hopper)</param>
        private int getHopperIDFromPeripheral(ccTalk.peripheralTypes type) {
            // Any non-hopper type gives 0.
            int hopperID = 0;
            switch (type) {
                case ccTalk.peripheralTypes.HOPPER_1: hopperID = 1;
                    break;
                case ccTalk.peripheralTypes.HOPPER_2: hopperID = 2;
                    break;
                case ccTalk.peripheralTypes.HOPPER_3: hopperID = 3;
                    break;
                case ccTalk.peripheralTypes.HOPPER_4: hopperID = 4;
                    break;
            }

            return hopperID;
        }

        private bool manualHopperPurge(int hopperID) {
            bool _result = true;

            reportDirectProgress(new statusMessage(interactiveMessageType.SHOWWITHOUTBUTTON, $"Purge Hopper {hopperID} (Manual). Please Wait ...000", true, "IX:"));
            reportDirectProgress(createBGWTaskEntry($"Hopper {hopperID} (Manual) Purge", scriptTaskResult.not_applicable));
            _result = _cct.purgeHopper(hopperID);

            if (_result) _result = waitForTransferChamberToStart();
            // The hopper purge uses the cashbox purge timeout as its stop limit.
            if (_result) _result = waitForTransferChamberToStop(__PURGE_CASHBOX_TIMEOUT);
            return _result;
        }

        /// <summary>
        /// Sets the image of the connection indicator and the tooltip to be used
        /// </summary>
        private void setConnectedImage(bool connected) {
            if (connected) {
                imgConnection.Source = new System.Windows.Media.Imaging.BitmapImage(new System.Uri(@"/CR5000ControlWPF;component/resources/device64good.png", System.UriKind.Relative));
                imgConnection.ToolTip = "Connected";
            }
            else {
                imgConnection.Source = new System.Windows.Media.Imaging.BitmapImage(new System.Uri(@"/CR5000ControlWPF;component/resources/device64fail.png", System.UriKind.Relative));
                imgConnection.ToolTip = "Not connected";
            }
        }


        /// <summary>
        /// Support routine to write task entries to interface
        /// </summary>
        /// <param name="message">Message to be written to interface</param>
        /// <param name="result">Used to determine whether score indicator should be pass or fail</param>
        /// <param name="showIcon">Control of display</param>
        private void createTaskEntry(string message, scriptTaskResult result, bool showIcon = true) {
            // This adds straight to lstMessage, so it must run on the UI thread. Worker code uses
            // createBGWTaskEntry with reportDirectProgress instead.
            System.Windows.Controls.ListBoxItem _item = new System.Windows.Controls.ListBoxItem();
            _item.Style = System.Windows.Application.Current.Resources["listBoxItemLight"] as System.Windows.Style;
            _item.Margin = new System.Windows.Thickness(10, 0, 10, 0);

            System.Windows.Controls.StackPanel _stack = new System.Windows.Controls.StackPanel();
            _stack.Orientation = System.Windows.Controls.Orientation.Horizontal;
            if (showIcon) {
                switch (result) {
                    case scriptTaskResult.fail: _stack.Children.Add(createImage("transaction48fail", "Failed"));
                        break;
                    case scriptTaskResult.pass: _stack.Children.Add(createImage("transaction48good", "Passed"));
                        break;
                    default: _stack.Children.Add(createImage("info", "Info Only"));
                        break;
                }
            }
            _stack.Children.Add(createLabel(message, System.Windows.Application.Current.Resources["inputLabelLight"] as System.Windows.Style));
            _item.Content = _stack;
            lstMessage.Items.Add(_item);
        }


        /// <summary>
        /// This entry variant accepts a statusMessage object which may contain a simple message type used to indicate
        /// status of script message (using values from the scriptTaskResult enum) - the expected pass, fail etc
        /// </summary>
        /// <param name="message">statusMessage class clone containing message to display, status to show result and a possible icon</param>
        private System.Windows.Controls.ListBoxItem displayBGWTaskEntry(statusMessage message) {
            // Builds the item without adding it. The caller decides where it goes.
            System.Windows.Controls.ListBoxItem _item = new System.Windows.Controls.ListBoxItem();
            _item.Style = System.Windows.Application.Current.Resources["listBoxItemLight"] as System.Windows.Style;
            _item.Margin = new System.Windows.Thickness(10, 0, 10, 0);

            System.Windows.Controls.StackPanel _stack = new System.Windows.Controls.StackPanel();
            _stack.Orientation = System.Windows.Controls.Orientation.Horizontal;

            if (message.displayIcon) _stack.Children.Add(createImage(message.iconURI, message.iconToolTip));
            _stack.Children.Add(createLabel(message.messageText, System.Windows.Application.Current.Resources["inputLabelLight"] as System.Windows.Style));
            _item.Content = _stack;
            return _item;
        }


        /// <summary>
        /// Overload method used by background process to supply feedback in a device independent manner to the BGW object
        /// In addition set whether specific test results are to be logged in log file - focuses on test results of history
        /// </summary>
        private statusMessage createBGWTaskEntry(string message, scriptTaskResult result, bool showIcon = true) {
            statusMessage _sm = new statusMessage();

            // With showIcon false, displayIcon keeps its default and no icon or tooltip is
            // assigned.
            if (showIcon) {
                _sm.displayIcon = true;
                switch (result) {
                    case scriptTaskResult.fail:
                        _sm.iconURI = "transaction48fail";
                        // These tooltip strings act as signals as well as labels.
                        // processing_ProgressChanged cancels the worker when it sees "Failed" and
                        // re-enables Fill and Purge when it sees "Cancel", both compared
                        // case-insensitively, so renaming them changes control flow.
                        _sm.iconToolTip = "Failed";
                        break;
                    case scriptTaskResult.pass:
                        _sm.iconURI = "transaction48good";
                        _sm.iconToolTip = "Passed";
                        break;
                    case scriptTaskResult.cancel:
                        _sm.iconURI = "info";
                        _sm.iconToolTip = "Cancel";
                        break;
                    default:
                        _sm.iconURI = "info";
                        _sm.iconToolTip = "Info Only";
                        break;
                }
            }
            _sm.messageText = message;
            // Logging happens when the message is created, whether or not it is ever displayed.
            if (_logResults) addResultToLogFile(message);
            return _sm;
        }


        /// <summary>
        /// Handles provision of standard text label widget (used by code not XAML definition)
        /// </summary>
        private System.Windows.Controls.Label createLabel(string content, System.Windows.Style labelStyle) {
            System.Windows.Controls.Label _label = new System.Windows.Controls.Label();
            _label.Style = labelStyle;
            _label.Content = content;
            return _label;
        }


        /// <summary>
        /// Handles creation of image widget for display on interface
        /// </summary>
        private System.Windows.Controls.Image createImage(string imageName, string tooltip = "", int width = 16, int height = 16) {
            System.Windows.Controls.Image _image = new System.Windows.Controls.Image();
            System.Windows.Media.Imaging.BitmapImage _bmp = new System.Windows.Media.Imaging.BitmapImage();
            // imageName is a file name without ".png" under the resources folder of this assembly.
            System.Uri _resource = new System.Uri(@"/CR5000ControlWPF;component/resources/" + imageName + ".png", System.UriKind.Relative);
            _bmp.BeginInit();
            _bmp.UriSource = _resource;
            _bmp.EndInit();
            _image.Width = width;
            _image.Height = height;
            _image.Source = _bmp;
            // An empty tooltip leaves the image without one.
            if (tooltip.Length > 0) _image.ToolTip = tooltip;
            return _image;
        }


        private void selectScript() {
            string _fp = selectFileDialog(CR5000ControlWPF.Properties.Settings.Default.lastLoadedScript);
            // An empty path means the dialog was dismissed without a choice.
            if (_fp.Length > 0) {
                CR5000ControlWPF.Properties.Settings.Default.lastLoadedScript = _fp;
                CR5000ControlWPF.Properties.Settings.Default.Save();
                loadScript(_fp);
                // Run is gated by both IsEnabled, set in loadScript, and IsHitTestVisible, set
                // here. Both must allow it for a click to reach btnRun_Click.
                btnRun.IsHitTestVisible = true; ;
            }
            else {
                lstMessage.Items.Add(displayBGWTaskEntry(createBGWTaskEntry("No script file selected. Run script not available.", scriptTaskResult.fail)));
                btnRun.IsHitTestVisible = false; ;
            }
        }


        /// <summary>
        /// Handles user interaction via standard file selection dialog for locating ccTalk scripts
        /// </summary>
        /// <param name="defaultLocation">If last file was loaded file path will be used, else use Personal folder</param>
        private string selectFileDialog(string defaultLocation) {
            string _result = string.Empty;
            using (System.Windows.Forms.OpenFileDialog _ofd = new System.Windows.Forms.OpenFileDialog()) {
                if (defaultLocation.Length == 0)
                    _ofd.InitialDirectory = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);
                else
                    _ofd.InitialDirectory = defaultLocation;
                _ofd.Filter = "CR5000/CR6000 script files (*.crs)|*.crs";
                if (_ofd.ShowDialog() == System.Windows.Forms.DialogResult.OK) _result = _ofd.FileName;
            }
            return _result;
        }


        private void loadScript(string filepath) {
            createTaskEntry($"Started loading script {System.IO.Path.GetFileName(filepath)}", scriptTaskResult.not_applicable);
            _xml = new System.Xml.XmlDocument();
            // With no resolver, external DTDs and entities referenced by the script are not
            // fetched.
            _xml.XmlResolver = null;
            try {
                _xml.Load(filepath);
                createTaskEntry($"Finished loading script {System.IO.Path.GetFileName(filepath)}", scriptTaskResult.not_applicable);
            }
            catch {
                createTaskEntry($"Finished loading script {System.IO.Path.GetFileName(filepath)}", scriptTaskResult.not_applicable);
            }

            // Enable the run script option if not currently busy with another script
            if (_xml.ChildNodes.Count > 0) {
                btnRun.IsEnabled = true;
                btnRun.Focus();
            }
            else btnRun.IsEnabled = false;
        }


        private void runScript() {
            lstMessage.Items.Clear();
            if (_xml != null) {
                // ChildNodes[1] is taken as the script body. A file whose root element is its only
                // top-level node, or whose second node has no children, is rejected as empty or
                // corrupt.
                if (_xml.ChildNodes.Count > 1) {
                    if (_xml.ChildNodes[1].ChildNodes.Count > 0) {
                        // If the device cannot be opened, initDevice reports the reason and no
                        // worker is started.
                        if (initDevice()) {
                            // Instantiate new background worker thread and previously loaded script document element
                            _bgw = new System.ComponentModel.BackgroundWorker();
                            _bgw.WorkerReportsProgress = true;
                            _bgw.WorkerSupportsCancellation = true;
                            _bgw.DoWork += new System.ComponentModel.DoWorkEventHandler(processing_DoWork);
                            _bgw.ProgressChanged += new System.ComponentModel.ProgressChangedEventHandler(processing_ProgressChanged);
                            _bgw.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(processing_RunWorkerCompleted);
                            _bgw.RunWorkerAsync(_xml.DocumentElement); // Initiates call to doWork() method of bgw with a parameter set to the script
                        }
                    }
                    else createTaskEntry("XML script is empty or corrupt", scriptTaskResult.fail);
                }
                else createTaskEntry("XML script is empty or corrupt", scriptTaskResult.fail);
            }
            else createTaskEntry("Script not loaded", scriptTaskResult.fail);
        }


        /// <summary>
        /// On completion of test triggers a data collection at the point of log file generation
        /// </summary>
        private void processing_RunWorkerCompleted(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e) {
            // abortTest is cleared after it is read, so the next run is not treated as aborted. A
            // cancelled run skips checkOverallResult.
            if (!abortTest) checkOverallResult(true);
            else {
                reportDirectProgress(createBGWTaskEntry("User has requested cancellation, please wait ...", scriptTaskResult.not_applicable));
                abortTest = false;
            }
        }


        /// <summary>
        /// Update interface with report sent in message text - used for both message interactions with
        /// BWG and also with ccTalk controller invocation from clsCCTalk instance
        /// </summary>
        private void processing_ProgressChanged(object sender, System.ComponentModel.ProgressChangedEventArgs e) {
            // While bulkFillModeEnd is set, the event's content is thrown away and the event only
            // serves to close bulk fill mode.
            if (!bulkFillModeEnd) {
                // A positive percentage only moves the progress bar. Zero or below means UserState
                // holds a List<statusMessage> to route.
                if (e.ProgressPercentage > 0)
                    pbProgram.Value = e.ProgressPercentage;
                else {
                    // Each message is routed by the first three characters of its text ("TX:",
                    // "IX:", "OX:"). These prefixes are checked before the SUMMARY type, so a
                    // summary whose text starts with one of them is routed by prefix. Summary text
                    // is shown with its first character dropped.
                    foreach (statusMessage _sm in ((System.Collections.Generic.List<statusMessage>)e.UserState)) {
                        // Used strictly for transaction window messages - set visibility of coins to insert and updates levels of coins during test
                        if (_sm.messageText.Substring(0, 3) == "TX:")
                            handleTransactionWindowMessage(_sm.messageText);

                        // Handle interactive user callouts to show additional windows
                        else if (_sm.messageText.Substring(0, 3) == "IX:")
                            handleInteractWindowMessage(_sm.messageText);

                        // Handle interactive user callouts with OK Buttons
                        else if (_sm.messageText.Substring(0, 3) == "OX:")
                            handleInteractOKWindowMessage(_sm.messageText);

                        // Handle summary display separately
                        else if (_sm.interactiveMassageType == interactiveMessageType.SUMMARY)
                            txtConfigSummary.Text = "Config Summary: " + _sm.messageText.Substring(1, _sm.messageText.Length - 1);

                        else lstMessage.Items.Add(displayBGWTaskEntry(_sm));

                        // Stop test on current failure and hide spinning progress widget
                        if (_sm.displayIcon && _sm.iconToolTip.ToLower() == "failed") _bgw.CancelAsync();

                        // Handle cancellation of ongoing script
                        if (_sm.iconToolTip.ToLower() == "cancel") {
                            btnCancel.IsHitTestVisible = false; // Test no longer running - nothing left to cancel
                            btnFill.IsHitTestVisible = btnPurge.IsHitTestVisible = true;
                            cvsCancel.Visibility = System.Windows.Visibility.Collapsed;
                        }
                    }
                    // ensure ListBox auto scrolls with new items
                    if (lstMessage.Items.Count > 2)
                        lstMessage.ScrollIntoView(lstMessage.Items[lstMessage.Items.Count - 1]);
                }
            }
            else {
                // The flag is reset before the worker is cancelled, so later progress events are
                // handled normally again.
                bulkFillModeEnd = false; // the bgw will save updates to UI for bulkFillModeEnd and executor of doBulkFillCancel which set it - timing issue - fix here
                _bgw.CancelAsync();
                // manualFill_DoWork polls this flag every 200 ms. Clearing it is what ends that
                // worker, so CancelAsync above is not enough on its own.
                bulkFillMode = false; // To kick off closing of job started in manualFill_DoWork()
            }
        }

        private void processing_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e) {
            // Cleared at the start of each run so the previous run's value is not carried over.
            _sddFP = string.Empty; // Initial state

            // Process user supplied script
            processScript((System.Xml.XmlElement)e.Argument);

            // handle user cancellation
            if (_bgw.CancellationPending) {
                // Uses the cancel result so that its "Cancel" tooltip makes
                // processing_ProgressChanged re-enable Fill and Purge and hide the cancel panel.
                reportDirectProgress(createBGWTaskEntry("Test has been cancelled", scriptTaskResult.cancel));
            }
        }
    }
}
