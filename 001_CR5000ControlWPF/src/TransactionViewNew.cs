#pragma warning disable 1591

namespace CR5000ControlWPF {
    
    
    /// <summary>
    /// TransactionViewNew
    /// </summary>
    public class TransactionViewNew : System.Windows.Window, System.Windows.Markup.IComponentConnector {
        private System.ComponentModel.BackgroundWorker _bgw;
        internal System.Windows.Controls.Image imgTrINOUT;
        internal System.Windows.Controls.Label lblPhaseTitle;
        internal System.Windows.Controls.Label lblPhaseDesc;
        internal System.Windows.Controls.Image imgTResult;
        internal System.Windows.Controls.Grid grdKeys;
        internal System.Windows.Controls.Button btnIn07;
        internal System.Windows.Controls.Button btnIn08;
        internal System.Windows.Controls.Button btnIn09;
        internal System.Windows.Controls.Button btnIn04;
        internal System.Windows.Controls.Button btnIn05;
        internal System.Windows.Controls.Button btnIn06;
        internal System.Windows.Controls.Button btnIn01;
        internal System.Windows.Controls.Button btnIn02;
        internal System.Windows.Controls.Button btnIn03;
        internal System.Windows.Controls.Button btnIn00;
        internal System.Windows.Controls.Button btnIn11;
        internal System.Windows.Controls.Label lblH1Title;
        internal System.Windows.Controls.Label lblHop1;
        internal System.Windows.Controls.Label lblH2Title;
        internal System.Windows.Controls.Label lblHop2;
        internal System.Windows.Controls.Label lblH3Title;
        internal System.Windows.Controls.Label lblHop3;
        internal System.Windows.Controls.Label lblH4Title;
        internal System.Windows.Controls.Label lblHop4;
        internal System.Windows.Controls.Button btnPrimeAlt;
        internal System.Windows.Controls.Label lblM1Title;
        internal System.Windows.Controls.Label lblMag1;
        internal System.Windows.Controls.Label lblM2Title;
        internal System.Windows.Controls.Label lblMag2;
        internal System.Windows.Controls.Label lblM3Title;
        internal System.Windows.Controls.Label lblMag3;
        internal System.Windows.Controls.Label lblM4Title;
        internal System.Windows.Controls.Label lblMag4;
        internal System.Windows.Controls.Label lblM5Title;
        internal System.Windows.Controls.Label lblMag5;
        internal System.Windows.Controls.Label lblM6Title;
        internal System.Windows.Controls.Label lblMag6;
        internal System.Windows.Controls.Label lblCashboxValue;
        internal System.Windows.Controls.ListBox lstCashIn;
        internal System.Windows.Controls.ListBox lstCashOut;
        internal System.Windows.Controls.TextBox txtCost;
        internal System.Windows.Controls.Label lblPaid;
        internal System.Windows.Controls.TextBlock ttPaid;
        internal System.Windows.Controls.Label lblChange;
        internal System.Windows.Controls.TextBlock ttDispense;
        internal System.Windows.Controls.Button btnProcess;
        internal System.Windows.Controls.Label btnStartCont;
        internal System.Windows.Controls.Button btnCancel;
        internal System.Windows.Controls.Button btnBulk;
        internal System.Windows.Controls.Label lblBulkBtn;
        internal System.Windows.Controls.Button btnPurge;
        internal System.Windows.Controls.Label ttPurgeTitle;
        internal System.Windows.Controls.Label ttPurgeContent;
        internal System.Windows.Controls.Button btnPurgeOptions;
        internal System.Windows.Controls.Button btnExitAlt;
        internal System.Windows.Controls.Grid grdBlind;
        internal CR5000ControlWPF.UserControls.circularProgressBar cpbThrobber;
        internal System.Windows.Controls.Border brdPurgeOptions;
        internal System.Windows.Controls.CheckBox chkPurgeCashbox;
        internal System.Windows.Controls.CheckBox chkPurgeHopper1;
        internal System.Windows.Controls.CheckBox chkPurgeHopper2;
        internal System.Windows.Controls.CheckBox chkPurgeHopper3;
        internal System.Windows.Controls.CheckBox chkPurgeHopper4;
        private bool _contentLoaded;
        private System.Windows.Threading.DispatcherTimer _tmr = new System.Windows.Threading.DispatcherTimer();
        private ccTalk.clsCCTalk _cct = null;
        private System.Collections.Generic.List<string> _err = new System.Collections.Generic.List<string>();
        private int _tgt = 0;
        private int _chg = 0;
        private System.Collections.Generic.List<string> _mcl = new System.Collections.Generic.List<string>();
        private bool OutOnly = false;
        private string _productName = string.Empty;
        private bool _exitIn = false;

        public TransactionViewNew(string ProductName) {
            InitializeComponent();
            _productName = ProductName;
            AssignProductStyle();
            initComms();
            if (_cct != null) {
                for (int coinIndex = 0; coinIndex < 32; coinIndex++) {
                    _mcl.Add(_cct.requestMasterCoinListID(coinIndex + 1));
                }
            }
            txtCost.Text = string.Empty;
        }

        private void AssignProductStyle() {
            System.Windows.Style labelStyle = (System.Windows.Style)System.Windows.Application.Current.Resources[getProductSpecificStyle("inputLabel")];
            lblH4Title.Style = labelStyle;
            lblH3Title.Style = labelStyle;
            lblH2Title.Style = labelStyle;
            lblH1Title.Style = labelStyle;
            lblM6Title.Style = labelStyle;
            lblM5Title.Style = labelStyle;
            lblM4Title.Style = labelStyle;
            lblM3Title.Style = labelStyle;
            lblM2Title.Style = labelStyle;
            lblM1Title.Style = labelStyle;
            ttPaid.Text = string.Format("Displays the total value of coins inserted into the {0}", _productName);
            ttDispense.Text = string.Format("Displays the value the {0} will dispense", _productName);
            ttPurgeTitle.Content = string.Format("Purge {0}", _productName);
            ttPurgeContent.Content = string.Format("Purge coins from {0}. Use checkboxes to select which peripherals purge their coins", _productName);
            Title = string.Format("{0} Transaction View", _productName);
            lblPhaseDesc.Content = string.Format("Image is green if {0} is waiting for coins to be paid in", _productName);
            System.Windows.Media.Brush throbberBrush = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources[getProductSpecificColorBrush()];
            cpbThrobber.C8.Fill = throbberBrush;
            cpbThrobber.C7.Fill = throbberBrush;
            cpbThrobber.C6.Fill = throbberBrush;
            cpbThrobber.C5.Fill = throbberBrush;
            cpbThrobber.C4.Fill = throbberBrush;
            cpbThrobber.C3.Fill = throbberBrush;
            cpbThrobber.C2.Fill = throbberBrush;
            cpbThrobber.C1.Fill = throbberBrush;
            cpbThrobber.C0.Fill = throbberBrush;
        }

        private string getProductSpecificStyle(string styleBase) {
            string colour = "Green";
            switch (_productName) {
                case "CR5000":
                    colour = "Green";
                    break;
                case "CR6000":
                    colour = "Yellow";
                    break;
            }
            return string.Format("{0}{1}", styleBase, colour);
        }

        private string getProductSpecificColorBrush() {
            string brushName = "CR5000Green";
            switch (_productName) {
                case "CR5000":
                    brushName = "CR5000Green";
                    break;
                case "CR6000":
                    brushName = "CR6000Yellow";
                    break;
            }
            return brushName;
        }

        private void initComms() {
            if (CR5000ControlWPF.Properties.Settings.Default.lastDeviceSerialNumber != string.Empty) {
                HID.HIDDeviceInfo deviceInfo = ccTalk.clsCCTalkSupport.getDeviceBySerialNumber(CR5000ControlWPF.Properties.Settings.Default.lastDeviceSerialNumber);
                if (deviceInfo != null) {
                    HID.HIDDevice device = new HID.HIDDevice();
                    if (device.Open(deviceInfo)) {
                        // Release the connection this one replaces
                        if (_cct != null) _cct.device.Close();
                        _cct = new ccTalk.clsCCTalk(device);
                    } else {
                        _err.Add("Could not open CR5000 connection.");
                    }
                } else {
                    _err.Add("Could not connect to CR5000. (Could not find HID)");
                }
            } else {
                _err.Add("Could not connect to CR5000. (No HID)");
            }
        }

        private void btnIn_Click(object sender, System.Windows.RoutedEventArgs e) {
            brdPurgeOptions.Visibility = System.Windows.Visibility.Hidden;
            bool acceptInput = true;
            if (_tmr != null && _tmr.IsEnabled) {
                acceptInput = false;
            }
            if (acceptInput) {
                System.Windows.Controls.Button button = (System.Windows.Controls.Button)sender;
                handleButtonPress(System.Convert.ToInt32(button.Name.Substring(5, 2)));
            }
        }

        private void handleButtonPress(int value) {
            if (value < 10) {
                txtCost.Text += value.ToString();
            } else {
                switch (value) {
                    case 10:
                        txtCost.Text += ".";
                        break;
                    case 11:
                        txtCost.Text = string.Empty;
                        break;
                    case 12:
                        if (txtCost.Text.Length > 0) {
                            txtCost.Text = txtCost.Text.Substring(0, txtCost.Text.Length - 1);
                        }
                        break;
                }
            }
        }

        private void btnProcess_Click(object sender, System.Windows.RoutedEventArgs e) {
            if (!OutOnly) {
                beginProcess();
            } else {
                prepareMoneyOutTransaction();
            }
        }

        private void beginProcess() {
            // A transaction is already running
            if (_tmr != null && _tmr.IsEnabled) return;
            brdPurgeOptions.Visibility = System.Windows.Visibility.Hidden;
            _tgt = 0;
            _chg = 0;
            _exitIn = false;
            lstCashIn.Items.Clear();
            lstCashOut.Items.Clear();
            lblPaid.Content = "0";
            lblChange.Content = "0";
            imgTResult.Visibility = System.Windows.Visibility.Hidden;
            if (txtCost.Text.Length > 0) {
                if (int.TryParse(txtCost.Text, out _tgt)) {
                    if (_cct.sendPoll()) {
                        if (_cct.clearMoneyCounters()) {
                            if (_cct.modifyInhibitStatus(true)) {
                                imgTrINOUT.Source = new System.Windows.Media.Imaging.BitmapImage(new System.Uri("pack://application:,,,/Resources/t32inon.png"));
                                _tmr = new System.Windows.Threading.DispatcherTimer();
                                _tmr.Tick += monitorMoneyIn;
                                _tmr.Interval = new System.TimeSpan(0, 0, 0, 0, 100);
                                _tmr.Start();
                            }
                        }
                    }
                }
            }
        }

        private void monitorMoneyIn(object sender, System.EventArgs e) {
            ccTalk.ccTalkActivityRegister register = _cct.getActivityRegister();
            if (register.processingMoneyIn && !register.faultCondition) {
                int moneyIn = _cct.requestMoneyIn();
                lblPaid.Content = moneyIn;
                if (_exitIn) {
                    _tmr.Stop();
                    stopInTransaction(false);
                }
                if (moneyIn >= _tgt) {
                    _exitIn = true;
                }
            }
        }

        private void monitorMoneyOut(object sender, System.EventArgs e) {
            ccTalk.ccTalkActivityRegister register = _cct.getActivityRegister();
            if (!register.processingMoneyOut && !register.faultCondition) {
                stopOutTransaction(false);
            } else {
                lblChange.Content = _cct.requestMoneyOut();
            }
        }

        private void stopInTransaction(bool isForced) {
            btnCancel.IsEnabled = false;
            if (_tmr.IsEnabled) {
                _tmr.Stop();
                _tmr = null;
            }
            _cct.modifyInhibitStatus(false);
            int moneyIn = _cct.requestMoneyIn();
            if (!isForced && moneyIn >= _tgt) {
                _chg = moneyIn - _tgt;
                lblChange.Content = _chg;
                _tgt = 0;
                bool busy;
                do {
                    ccTalk.ccTalkActivityRegister register = _cct.getActivityRegister();
                    busy = register.processingMoneyIn || register.internalOperationExecuting;
                } while (busy);
                if (_chg > 0) {
                    prepareMoneyOutTransaction();
                } else {
                    imgTResult.Source = new System.Windows.Media.Imaging.BitmapImage(new System.Uri("pack://application:,,,/Resources/transaction48good.png"));
                    imgTResult.Visibility = System.Windows.Visibility.Visible;
                    imgTrINOUT.Source = new System.Windows.Media.Imaging.BitmapImage(new System.Uri("pack://application:,,,/Resources/t32inoff.png"));
                    updateCashInList();
                    buildMagazineAndHopperContent();
                }
            } else if (isForced && moneyIn > 0) {
                _chg = moneyIn;
                lblChange.Content = _chg;
                _tgt = 0;
                bool busy;
                do {
                    ccTalk.ccTalkActivityRegister register = _cct.getActivityRegister();
                    busy = register.processingMoneyIn || register.internalOperationExecuting;
                } while (busy);
                if (_cct.clearMoneyCounters()) {
                    if (_cct.requestPayOut(_chg)) {
                        imgTrINOUT.Source = new System.Windows.Media.Imaging.BitmapImage(new System.Uri("pack://application:,,,/Resources/t32outon.png"));
                        _tmr = new System.Windows.Threading.DispatcherTimer();
                        _tmr.Tick += monitorMoneyOut;
                        _tmr.Interval = new System.TimeSpan(0, 0, 0, 0, 500);
                        _tmr.Start();
                    }
                }
            } else {
                imgTrINOUT.Source = new System.Windows.Media.Imaging.BitmapImage(new System.Uri("pack://application:,,,/Resources/t32inoff.png"));
            }
            btnCancel.IsEnabled = true;
        }

        private void prepareMoneyOutTransaction() {
            OutOnly = false;
            if (_cct.clearMoneyCounters()) {
                if (_chg > 0) {
                    if (_cct.requestPayOut(_chg)) {
                        ccTalk.ccTalkActivityRegister register = _cct.getActivityRegister();
                        System.DateTime deadline = System.DateTime.Now.AddMilliseconds(1000d);
                        bool waiting;
                        do {
                            register = _cct.getActivityRegister();
                            waiting = !register.processingMoneyOut && System.DateTime.Now < deadline;
                        } while (waiting);
                        imgTrINOUT.Source = new System.Windows.Media.Imaging.BitmapImage(new System.Uri("pack://application:,,,/Resources/t32outon.png"));
                        _tmr = new System.Windows.Threading.DispatcherTimer();
                        _tmr.Tick += monitorMoneyOut;
                        _tmr.Interval = new System.TimeSpan(0, 0, 0, 0, 500);
                        _tmr.Start();
                    }
                }
            }
        }

        private void stopOutTransaction(bool isForced) {
            if (_tmr.IsEnabled) {
                _tmr.Stop();
            }
            ccTalk.ccTalkActivityRegister register = _cct.getActivityRegister();
            do {
                register = _cct.getActivityRegister();
            } while (register.processingMoneyOut);
            int moneyOut = _cct.requestMoneyOut();
            moneyOut = _cct.requestMoneyOut();
            displayMoneyOut(moneyOut);
            if (isForced) {
                imgTResult.Source = new System.Windows.Media.Imaging.BitmapImage(new System.Uri("pack://application:,,,/Resources/transaction48fail.png"));
                imgTResult.Visibility = System.Windows.Visibility.Visible;
            } else {
                if (moneyOut == _chg) {
                    imgTResult.Source = new System.Windows.Media.Imaging.BitmapImage(new System.Uri("pack://application:,,,/Resources/transaction48good.png"));
                } else {
                    imgTResult.Source = new System.Windows.Media.Imaging.BitmapImage(new System.Uri("pack://application:,,,/Resources/transaction48fail.png"));
                }
                imgTResult.Visibility = System.Windows.Visibility.Visible;
            }
            imgTrINOUT.Source = new System.Windows.Media.Imaging.BitmapImage(new System.Uri("pack://application:,,,/Resources/t32inoff.png"));
            updateCashInList();
            if (moneyOut > 0) {
                _tmr = new System.Windows.Threading.DispatcherTimer();
                _tmr.Tick += monitorPayOutComplete;
                _tmr.Interval = new System.TimeSpan(0, 0, 0, 0, 500);
                _tmr.Start();
            }
            btnStartCont.Content = "Start";
        }

        private void monitorPayOutComplete(object sender, System.EventArgs e) {
            ccTalk.ccTalkActivityRegister register = _cct.getActivityRegister();
            if (!register.processingMoneyIn && !register.processingMoneyOut && !register.faultCondition) {
                _tmr.Stop();
                _tmr = null;
                updateCashOutList();
                buildMagazineAndHopperContent();
            }
        }

        private void displayMoneyOut(int moneyOut) {
            lblChange.Content = moneyOut.ToString();
        }

        private void btnCancel_Click(object sender, System.Windows.RoutedEventArgs e) {
            brdPurgeOptions.Visibility = System.Windows.Visibility.Hidden;
            if (_tmr != null && _tmr.IsEnabled) {
                if (_tgt > 0) {
                    stopInTransaction(true);
                } else {
                    stopOutTransaction(true);
                }
            }
        }

        private void btnExit_Click(object sender, System.Windows.RoutedEventArgs e) {
            brdPurgeOptions.Visibility = System.Windows.Visibility.Hidden;
            Close();
        }

        private void Window_Unloaded(object sender, System.Windows.RoutedEventArgs e) {
            if (_tmr != null) {
                _tmr.Stop();
                _tmr = null;
            }
        }

        private void updateCashInList() {
            lstCashIn.Items.Clear();
            if (_cct.sendPoll()) {
                int[] coinsIn = _cct.requestCoinsInByType();
                for (int coinIndex = 0; coinIndex < coinsIn.Length; coinIndex++) {
                    if (coinsIn[coinIndex] > 0) {
                        lstCashIn.Items.Add(buildListBoxItem(string.Format("{0:D2} x {1}", coinsIn[coinIndex], _mcl[coinIndex]), "listBoxItemGreen", coinIndex == 0));
                    }
                }
            }
        }

        private void updateCashOutList() {
            if (_cct.sendPoll()) {
                int[] coinsOut = _cct.requestCoinsOutByType();
                for (int coinIndex = 0; coinIndex < coinsOut.Length; coinIndex++) {
                    if (coinsOut[coinIndex] > 0) {
                        lstCashOut.Items.Add(buildListBoxItem(string.Format("{0:D2} x {1}", coinsOut[coinIndex], _mcl[coinIndex]), "listBoxItemGreen", coinIndex == 0));
                    }
                }
            }
        }

        private System.Windows.Controls.ListBoxItem buildListBoxItem(string content, string stylename = "listBoxItemLight", bool isFirstItem = false) {
            System.Windows.Controls.ListBoxItem item = new System.Windows.Controls.ListBoxItem();
            item.Style = this.FindResource(stylename) as System.Windows.Style;
            if (!isFirstItem) {
                item.Margin = new System.Windows.Thickness(10d, 0d, 0d, 0d);
            }
            item.Content = content;
            return item;
        }

        private string getHopperCoinID(ccTalk.peripheralTypes peripheralType, int hopperID) {
            string coinID = string.Empty;
            coinID = _cct.getPeripheralHopperExtendedCoinID(peripheralType).Trim();
            if (coinID.Length == 0) {
                coinID = "......";
            }
            if (coinID.Substring(0, 1) != ".") {
                coinID += string.Format(" ({0:D4})", _cct.getHopperBalance(hopperID));
            }
            return coinID;
        }

        private void buildMagazineContent() {
            System.Threading.Thread.Sleep(500);
            int[] contents = _cct.requestMagazineContents();
            string slotText = string.Empty;
            for (int slot = 0; slot < 6; slot++) {
                slotText = "......";
                if (slot < contents.Length) {
                    if (contents[slot] == 0) {
                        slotText = "......";
                    } else if (contents[slot] == 255) {
                        slotText = "[UNKNOWN]";
                    } else if (contents[slot] == -1) {
                        slotText = "[ERROR]";
                    } else {
                        slotText = _mcl[contents[slot] - 1];
                    }
                }
                ((System.Windows.Controls.Label)this.FindName(string.Format("lblMag{0}", slot + 1))).Content = slotText;
                lblCashboxValue.Content = buildCashboxValue().ToString();
            }
        }

        private int buildCashboxValue() {
            int value = 0;
            if (_cct.sendPoll()) {
                value = _cct.getCashboxValue();
            }
            return value;
        }

        private void buildMagazineAndHopperContent() {
            initComms();
            if (_cct.sendPoll()) {
                if (_cct.isPeripheralDeviceFitted(ccTalk.peripheralTypes.HOPPER_1)) {
                    lblHop1.Content = getHopperCoinID(ccTalk.peripheralTypes.HOPPER_1, 1);
                } else {
                    lblHop1.Content = "Not fitted";
                    chkPurgeHopper1.Visibility = System.Windows.Visibility.Hidden;
                }
                if (_cct.isPeripheralDeviceFitted(ccTalk.peripheralTypes.HOPPER_2)) {
                    lblHop2.Content = getHopperCoinID(ccTalk.peripheralTypes.HOPPER_2, 2);
                } else {
                    lblHop2.Content = "Not fitted";
                    chkPurgeHopper2.Visibility = System.Windows.Visibility.Hidden;
                }
                if (_cct.isPeripheralDeviceFitted(ccTalk.peripheralTypes.HOPPER_3)) {
                    lblHop3.Content = getHopperCoinID(ccTalk.peripheralTypes.HOPPER_3, 3);
                } else {
                    lblHop3.Content = "Not fitted";
                    chkPurgeHopper3.Visibility = System.Windows.Visibility.Hidden;
                }
                if (_cct.isPeripheralDeviceFitted(ccTalk.peripheralTypes.HOPPER_4)) {
                    lblHop4.Content = getHopperCoinID(ccTalk.peripheralTypes.HOPPER_4, 4);
                } else {
                    lblHop4.Content = "Not fitted";
                    chkPurgeHopper4.Visibility = System.Windows.Visibility.Hidden;
                }
                buildMagazineContent();
            }
        }

        private void Window_Loaded(object sender, System.Windows.RoutedEventArgs e) {
            if (_cct == null) {
                System.Windows.MessageBox.Show(string.Join(" ", _err), Title);
                Close();
                return;
            }
            if (_cct.isPeripheralDeviceFitted(ccTalk.peripheralTypes.DENOMINATOR_2)) chkPurgeCashbox.Visibility = System.Windows.Visibility.Visible;
            if (_cct.isPeripheralDeviceFitted(ccTalk.peripheralTypes.HOPPER_1)) chkPurgeHopper1.Visibility = System.Windows.Visibility.Visible;
            if (_cct.isPeripheralDeviceFitted(ccTalk.peripheralTypes.HOPPER_2)) chkPurgeHopper2.Visibility = System.Windows.Visibility.Visible;
            if (_cct.isPeripheralDeviceFitted(ccTalk.peripheralTypes.HOPPER_3)) chkPurgeHopper3.Visibility = System.Windows.Visibility.Visible;
            if (_cct.isPeripheralDeviceFitted(ccTalk.peripheralTypes.HOPPER_4)) chkPurgeHopper4.Visibility = System.Windows.Visibility.Visible;
            buildMagazineAndHopperContent();
        }

        private void primeMagazine() {
            if (_cct.sendPoll()) {
                grdBlind.Visibility = System.Windows.Visibility.Visible;
                _cct.primeMagazine();
                _bgw = new System.ComponentModel.BackgroundWorker();
                _bgw.DoWork += monitorCashbox;
                _bgw.RunWorkerCompleted += finishCashbox;
                _bgw.RunWorkerAsync();
            }
        }

        private void monitorCashbox(object sender, System.ComponentModel.DoWorkEventArgs e) {
            System.DateTime started = System.DateTime.Now;
            ccTalk.ccTalkActivityRegister register;
            bool waitingForStart;
            do {
                register = _cct.getActivityRegister();
                waitingForStart = !register.internalOperationExecuting && (System.DateTime.Now - started).TotalSeconds < 1d;
            } while (waitingForStart);
            started = System.DateTime.Now;
            bool running;
            do {
                register = _cct.getActivityRegister();
                running = (register.internalOperationExecuting || register.activeCashboxBeltRunning) && (System.DateTime.Now - started).TotalSeconds < 60d;
            } while (running);
        }

        private void finishCashbox(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e) {
            buildMagazineContent();
            _bgw.Dispose();
            _bgw = null;
            grdBlind.Visibility = System.Windows.Visibility.Hidden;
        }

        private void purgeAll() {
            grdBlind.Visibility = System.Windows.Visibility.Visible;
            purgeContainer(0);
        }

        private void btnPrime_Click_1(object sender, System.Windows.RoutedEventArgs e) {
            brdPurgeOptions.Visibility = System.Windows.Visibility.Hidden;
            primeMagazine();
        }

        private void btnBulk_Click(object sender, System.Windows.RoutedEventArgs e) {
            brdPurgeOptions.Visibility = System.Windows.Visibility.Hidden;
            if (_cct.sendPoll()) {
                if (lblBulkBtn.Content.ToString().ToLower() == "bulk fill on") {
                    if (_cct.bulkModeEnter(true)) {
                        lblBulkBtn.Content = "Bulk Fill OFF";
                    }
                } else {
                    if (_cct.bulkModeExit()) {
                        lblBulkBtn.Content = "Bulk Fill ON";
                        grdBlind.Visibility = System.Windows.Visibility.Visible;
                        _bgw = new System.ComponentModel.BackgroundWorker();
                        _bgw.DoWork += monitorBulkFill;
                        _bgw.RunWorkerCompleted += finishBulkFill;
                        _bgw.RunWorkerAsync();
                    }
                }
            }
        }

        private void monitorBulkFill(object sender, System.ComponentModel.DoWorkEventArgs e) {
            System.DateTime started = System.DateTime.Now;
            bool running;
            bool hasStarted = false;
            // The loader usually starts about 5 seconds after bulk mode ends, then runs up to 2.5 minutes
            do {
                ccTalk.ccTalkActivityRegister register = _cct.getActivityRegister();
                hasStarted = hasStarted || register.internalOperationExecuting;
                running = register.internalOperationExecuting ? (System.DateTime.Now - started).TotalSeconds < 150d : !hasStarted && (System.DateTime.Now - started).TotalSeconds < 15d;
            } while (running);
        }

        private void finishBulkFill(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e) {
            buildMagazineAndHopperContent();
            _bgw.Dispose();
            _bgw = null;
            grdBlind.Visibility = System.Windows.Visibility.Hidden;
        }

        private void btnPurge_Click(object sender, System.Windows.RoutedEventArgs e) {
            brdPurgeOptions.Visibility = System.Windows.Visibility.Hidden;
            if (chkPurgeCashbox.Visibility == System.Windows.Visibility.Hidden) chkPurgeCashbox.IsChecked = false;
            if (chkPurgeHopper1.Visibility == System.Windows.Visibility.Hidden) chkPurgeHopper1.IsChecked = false;
            if (chkPurgeHopper2.Visibility == System.Windows.Visibility.Hidden) chkPurgeHopper2.IsChecked = false;
            if (chkPurgeHopper3.Visibility == System.Windows.Visibility.Hidden) chkPurgeHopper3.IsChecked = false;
            if (chkPurgeHopper4.Visibility == System.Windows.Visibility.Hidden) chkPurgeHopper4.IsChecked = false;
            purgeAll();
        }

        private void purgeContainer(int id) {
            bool purging = false;
            if (id == 0) {
                if (chkPurgeCashbox.IsChecked.Value) {
                    _cct.purgeCashbox();
                    purging = true;
                }
            } else if (id > 0 && id < 5) {
                if (((System.Windows.Controls.CheckBox)this.FindName(string.Format("chkPurgeHopper{0}", id))).IsChecked.Value) {
                    _cct.purgeHopper(id);
                    purging = true;
                }
            }
            id++;
            if (purging) {
                _bgw = new System.ComponentModel.BackgroundWorker();
                _bgw.DoWork += monitorPurgeContainer;
                _bgw.RunWorkerCompleted += finishPurgeContainer;
                _bgw.RunWorkerAsync(id);
            } else if (id < 5) {
                purgeContainer(id);
            } else {
                grdBlind.Visibility = System.Windows.Visibility.Hidden;
            }
        }

        private void monitorPurgeContainer(object sender, System.ComponentModel.DoWorkEventArgs e) {
            e.Result = (int)e.Argument;
            System.DateTime deadline = System.DateTime.Now.AddMilliseconds(120000d);
            ccTalk.ccTalkActivityRegister register;
            bool running;
            do {
                System.Threading.Thread.Sleep(500);
                register = _cct.getActivityRegister();
                running = (register.transferBeltRunning || register.internalOperationExecuting) && !register.faultCondition && System.DateTime.Now < deadline;
            } while (running);
        }

        private void finishPurgeContainer(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e) {
            int nextId = (int)e.Result;
            if (nextId < 5) {
                if (_bgw != null) {
                    _bgw.Dispose();
                    _bgw = null;
                }
                purgeContainer(nextId);
            } else {
                buildMagazineContent();
                buildMagazineAndHopperContent();
                grdBlind.Visibility = System.Windows.Visibility.Hidden;
            }
        }

        private void btnPurgeOptionsLabel_Click(object sender, System.Windows.Input.MouseButtonEventArgs e) {
            handlePurgeOptionToggle();
        }

        private void btnPurgeOptions_Click(object sender, System.Windows.RoutedEventArgs e) {
            handlePurgeOptionToggle();
        }

        private void handlePurgeOptionToggle() {
            if (brdPurgeOptions.IsVisible) {
                brdPurgeOptions.Visibility = System.Windows.Visibility.Hidden;
            } else {
                brdPurgeOptions.Visibility = System.Windows.Visibility.Visible;
            }
        }
        
        /// <summary>
        /// InitializeComponent
        /// </summary>
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        public void InitializeComponent() {
            if (_contentLoaded) {
                return;
            }
            _contentLoaded = true;
            System.Uri resourceLocater = new System.Uri("/CR5000ControlWPF;component/transactionview%20-%20copy.xaml", System.UriKind.Relative);
            System.Windows.Application.LoadComponent(this, resourceLocater);
        }

        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
        void System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target) {
            switch (connectionId)
            {
            case 1:
            this.Unloaded += new System.Windows.RoutedEventHandler(this.Window_Unloaded);
            this.Loaded += new System.Windows.RoutedEventHandler(this.Window_Loaded);
            return;
            case 2:
            this.imgTrINOUT = ((System.Windows.Controls.Image)(target));
            return;
            case 3:
            this.lblPhaseTitle = ((System.Windows.Controls.Label)(target));
            return;
            case 4:
            this.lblPhaseDesc = ((System.Windows.Controls.Label)(target));
            return;
            case 5:
            this.imgTResult = ((System.Windows.Controls.Image)(target));
            return;
            case 6:
            this.grdKeys = ((System.Windows.Controls.Grid)(target));
            return;
            case 7:
            this.btnIn07 = ((System.Windows.Controls.Button)(target));
            this.btnIn07.Click += new System.Windows.RoutedEventHandler(this.btnIn_Click);
            return;
            case 8:
            this.btnIn08 = ((System.Windows.Controls.Button)(target));
            this.btnIn08.Click += new System.Windows.RoutedEventHandler(this.btnIn_Click);
            return;
            case 9:
            this.btnIn09 = ((System.Windows.Controls.Button)(target));
            this.btnIn09.Click += new System.Windows.RoutedEventHandler(this.btnIn_Click);
            return;
            case 10:
            this.btnIn04 = ((System.Windows.Controls.Button)(target));
            this.btnIn04.Click += new System.Windows.RoutedEventHandler(this.btnIn_Click);
            return;
            case 11:
            this.btnIn05 = ((System.Windows.Controls.Button)(target));
            this.btnIn05.Click += new System.Windows.RoutedEventHandler(this.btnIn_Click);
            return;
            case 12:
            this.btnIn06 = ((System.Windows.Controls.Button)(target));
            this.btnIn06.Click += new System.Windows.RoutedEventHandler(this.btnIn_Click);
            return;
            case 13:
            this.btnIn01 = ((System.Windows.Controls.Button)(target));
            this.btnIn01.Click += new System.Windows.RoutedEventHandler(this.btnIn_Click);
            return;
            case 14:
            this.btnIn02 = ((System.Windows.Controls.Button)(target));
            this.btnIn02.Click += new System.Windows.RoutedEventHandler(this.btnIn_Click);
            return;
            case 15:
            this.btnIn03 = ((System.Windows.Controls.Button)(target));
            this.btnIn03.Click += new System.Windows.RoutedEventHandler(this.btnIn_Click);
            return;
            case 16:
            this.btnIn00 = ((System.Windows.Controls.Button)(target));
            this.btnIn00.Click += new System.Windows.RoutedEventHandler(this.btnIn_Click);
            return;
            case 17:
            this.btnIn11 = ((System.Windows.Controls.Button)(target));
            this.btnIn11.Click += new System.Windows.RoutedEventHandler(this.btnIn_Click);
            return;
            case 18:
            this.lblH1Title = ((System.Windows.Controls.Label)(target));
            return;
            case 19:
            this.lblHop1 = ((System.Windows.Controls.Label)(target));
            return;
            case 20:
            this.lblH2Title = ((System.Windows.Controls.Label)(target));
            return;
            case 21:
            this.lblHop2 = ((System.Windows.Controls.Label)(target));
            return;
            case 22:
            this.lblH3Title = ((System.Windows.Controls.Label)(target));
            return;
            case 23:
            this.lblHop3 = ((System.Windows.Controls.Label)(target));
            return;
            case 24:
            this.lblH4Title = ((System.Windows.Controls.Label)(target));
            return;
            case 25:
            this.lblHop4 = ((System.Windows.Controls.Label)(target));
            return;
            case 26:
            this.btnPrimeAlt = ((System.Windows.Controls.Button)(target));
            this.btnPrimeAlt.Click += new System.Windows.RoutedEventHandler(this.btnPrime_Click_1);
            return;
            case 27:
            this.lblM1Title = ((System.Windows.Controls.Label)(target));
            return;
            case 28:
            this.lblMag1 = ((System.Windows.Controls.Label)(target));
            return;
            case 29:
            this.lblM2Title = ((System.Windows.Controls.Label)(target));
            return;
            case 30:
            this.lblMag2 = ((System.Windows.Controls.Label)(target));
            return;
            case 31:
            this.lblM3Title = ((System.Windows.Controls.Label)(target));
            return;
            case 32:
            this.lblMag3 = ((System.Windows.Controls.Label)(target));
            return;
            case 33:
            this.lblM4Title = ((System.Windows.Controls.Label)(target));
            return;
            case 34:
            this.lblMag4 = ((System.Windows.Controls.Label)(target));
            return;
            case 35:
            this.lblM5Title = ((System.Windows.Controls.Label)(target));
            return;
            case 36:
            this.lblMag5 = ((System.Windows.Controls.Label)(target));
            return;
            case 37:
            this.lblM6Title = ((System.Windows.Controls.Label)(target));
            return;
            case 38:
            this.lblMag6 = ((System.Windows.Controls.Label)(target));
            return;
            case 39:
            this.lblCashboxValue = ((System.Windows.Controls.Label)(target));
            return;
            case 40:
            this.lstCashIn = ((System.Windows.Controls.ListBox)(target));
            return;
            case 41:
            this.lstCashOut = ((System.Windows.Controls.ListBox)(target));
            return;
            case 42:
            this.txtCost = ((System.Windows.Controls.TextBox)(target));
            return;
            case 43:
            this.lblPaid = ((System.Windows.Controls.Label)(target));
            return;
            case 44:
            this.ttPaid = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 45:
            this.lblChange = ((System.Windows.Controls.Label)(target));
            return;
            case 46:
            this.ttDispense = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 47:
            this.btnProcess = ((System.Windows.Controls.Button)(target));
            this.btnProcess.Click += new System.Windows.RoutedEventHandler(this.btnProcess_Click);
            return;
            case 48:
            this.btnStartCont = ((System.Windows.Controls.Label)(target));
            return;
            case 49:
            this.btnCancel = ((System.Windows.Controls.Button)(target));
            this.btnCancel.Click += new System.Windows.RoutedEventHandler(this.btnCancel_Click);
            return;
            case 50:
            this.btnBulk = ((System.Windows.Controls.Button)(target));
            this.btnBulk.Click += new System.Windows.RoutedEventHandler(this.btnBulk_Click);
            return;
            case 51:
            this.lblBulkBtn = ((System.Windows.Controls.Label)(target));
            return;
            case 52:
            this.btnPurge = ((System.Windows.Controls.Button)(target));
            this.btnPurge.Click += new System.Windows.RoutedEventHandler(this.btnPurge_Click);
            return;
            case 53:
            this.ttPurgeTitle = ((System.Windows.Controls.Label)(target));
            return;
            case 54:
            this.ttPurgeContent = ((System.Windows.Controls.Label)(target));
            return;
            case 55:
            this.btnPurgeOptions = ((System.Windows.Controls.Button)(target));
            this.btnPurgeOptions.Click += new System.Windows.RoutedEventHandler(this.btnPurgeOptions_Click);
            return;
            case 56:
            ((System.Windows.Controls.Label)(target)).MouseUp += new System.Windows.Input.MouseButtonEventHandler(this.btnPurgeOptionsLabel_Click);
            return;
            case 57:
            this.btnExitAlt = ((System.Windows.Controls.Button)(target));
            this.btnExitAlt.Click += new System.Windows.RoutedEventHandler(this.btnExit_Click);
            return;
            case 58:
            this.grdBlind = ((System.Windows.Controls.Grid)(target));
            return;
            case 59:
            this.cpbThrobber = ((CR5000ControlWPF.UserControls.circularProgressBar)(target));
            return;
            case 60:
            this.brdPurgeOptions = ((System.Windows.Controls.Border)(target));
            return;
            case 61:
            this.chkPurgeCashbox = ((System.Windows.Controls.CheckBox)(target));
            return;
            case 62:
            this.chkPurgeHopper1 = ((System.Windows.Controls.CheckBox)(target));
            return;
            case 63:
            this.chkPurgeHopper2 = ((System.Windows.Controls.CheckBox)(target));
            return;
            case 64:
            this.chkPurgeHopper3 = ((System.Windows.Controls.CheckBox)(target));
            return;
            case 65:
            this.chkPurgeHopper4 = ((System.Windows.Controls.CheckBox)(target));
            return;
            }
            this._contentLoaded = true;
        }
    }
}

#pragma warning restore 1591
