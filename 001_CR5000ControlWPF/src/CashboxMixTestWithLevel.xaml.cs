/*
 * Runs a repeated recycle-and-prime test on a device reached through ccTalk over a HID connection,
 * shows each result on the window and appends one CSV row per cycle to a log file. Start calls
 * startRecycling, which checks the link and the device's activity register; a chain of
 * BackgroundWorker steps then dispenses randomly chosen magazine slots, runs a bulk transfer,
 * reads the cashbox level sensors, optionally reads the motor temperature and primes the magazine.
 * Each completion handler runs on the UI thread and starts the next step, and all steps keep their
 * worker in the one _bgw field. finishPrime logs the cycle and starts the next one until _ctr
 * reaches _lmt, or resets the device when all six slots show empty and resumes after it
 * reinitialises. Stop, Exit and a run of high low-level sensor readings request cancellation
 * through killBGW.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Media;
using System.Collections.Generic;
using System.IO;
using System.Windows.Threading;
using System.Text;

namespace CR5000ControlWPF
{
    /// <summary>
    /// Interaction logic for CashboxMixTestWithLevel.xaml
    /// </summary>
    public partial class CashboxMixTestWithLevel : Window
    {
        /// <summary>
        /// One entry of the device's master coin list: the description text the device returns and
        /// a whole-number value parsed out of it.
        /// </summary>
        private class MasterCoinListClass
        {
            public string description
            {
                get { return _desc; }
                set { _desc = value; }
            }

            public int coinValue
            {
                get { return _cval; }
                set { _cval = value; }
            }

            private string _desc = string.Empty;
            private int _cval = 0;

            public MasterCoinListClass()
            {

            }
            /// <summary>
            /// The value is parsed once here, so setting description later through the property
            /// does not update coinValue.
            /// </summary>
            public MasterCoinListClass(string description)
            {
                _desc = description;
                _cval = getValueFromDescription();
            }

            /// <summary>
            /// Returns 0 for an empty description or one whose first character is '.'. Otherwise it
            /// parses the three characters starting at index 2, so "AB005X" gives 5. A description
            /// shorter than five characters or with non-digits in that range makes int.Parse or
            /// Substring throw.
            /// </summary>
            private int getValueFromDescription()
            {
                int rv = 0;
                if (_desc.Length > 0)
                {
                    if (_desc.Substring(0, 1) != ".")
                        rv = int.Parse(_desc.Substring(2, 3));
                }

                return rv;
            }
        }

        /// <summary>
        /// Carries one cycle's data from startRecycling through the recycle, motor-temperature and
        /// prime workers to addEventLog; each step fills in its own fields and hands the same
        /// object on as the worker argument or result.
        /// </summary>
        private class PrimeTestInfo
        {
            public int MotorTemp
            {
                get { return mtmp; }
                set { mtmp = value; }
            }
            public int LevelSensorLow
            {
                get { return _lsl; }
                set { _lsl = value; }
            }
            public int LevelSensorMid
            {
                get { return _lsm; }
                set { _lsm = value; }
            }
            public int LevelSensorHigh
            {
                get { return _lsh; }
                set { _lsh = value; }
            }

            public int numberOfCoins
            {
                get { return _noc; }
                set { _noc = value; }
            }

            public List<MasterCoinListClass> masterCoinList
            {
                get { return _mcl; }
                set { _mcl = value; }
            }

            public List<int> dumpedCoinQty
            {
                get { return _dout; }
                set { _dout = value; }
            }

            public int totalDumpedValue
            {
                get { return tdv; }
                set { tdv = value; }
            }
            public int startingCashboxValue
            {
                get { return _bval; }
                set { _bval = value; }
            }
            public int endingCashboxValue
            {
                get { return _aval; }
                set { _aval = value; }
            }
            public int errorCode
            {
                get { return _err; }
                set { _err = value; }
            }
            /// <summary>
            /// Six entries, one per magazine slot: the coin ID to dispense from that slot, or 0 to
            /// leave it, as produced by select_Randoms_From_Magazine.
            /// </summary>
            public int[] magazineOut
            {
                get { return _mout; }
                set { _mout = value; }
            }
            /// <summary>
            /// Slot contents read from the device before dispensing; startRecycling replaces this
            /// six-entry default with the device's own array.
            /// </summary>
            public int[] magazineContent
            {
                get { return _mcnt; }
                set { _mcnt = value; }
            }
            private int mtmp = 0;
            private int _lsl = 0;
            private int _lsm = 0;
            private int _lsh = 0;
            private int _noc = 0;
            private List<MasterCoinListClass> _mcl = new List<MasterCoinListClass>();
            private List<int> _dout = new List<int>();
            private int tdv = 0;
            private int _bval = 0;
            private int _aval = 0;
            private int _err = 0;
            private int[] _mout = new int[6];
            private int[] _mcnt = new int[6];

            public PrimeTestInfo()
            {
            }

            /// <summary>
            /// The list is stored by reference, so it is the window's _mcl itself and not a copy.
            /// </summary>
            public PrimeTestInfo(int numberOfCoins, List<MasterCoinListClass> masterCoinList)
            {
                _noc = numberOfCoins;
                _mcl = masterCoinList;
            }
            /// <summary>
            /// Sums count times coin value over the first 16 indices where both dumpedCoinQty and
            /// the master list have an entry; for example counts {2,1} with values {10,20} give 40.
            /// </summary>
            private int calcTotalDumpedValue()
            {
                int rv = 0;
                for (int i = 0; i < 16; i++)
                {
                    if (_dout.Count > i && _mcl.Count > i)
                        rv += (_dout[i] * _mcl[i].coinValue);
                }
                return rv;
            }

        }

        /// <summary>
        /// ccTalk link to the device; null until initDevice or initComms opens it, and replaced
        /// with a new object on every successful reopen.
        /// </summary>
        private ccTalk.clsCCTalk _cct = null;
        /// <summary>
        /// The one worker slot shared by every background step of the cycle, the bulk fill and the
        /// reset sequence; each starter assigns a new worker here.
        /// </summary>
        private BackgroundWorker _bgw;
        /// <summary>
        /// Start time of the recycle step, set in startRecycling and turned into the cycle duration
        /// _bpt when the recycle worker completes.
        /// </summary>
        private DateTime _bpts;
        /// <summary>
        /// Start time of the prime step; finishPrime turns it into _prt.
        /// </summary>
        private DateTime _prts;
        private TimeSpan _bpt;
        private TimeSpan _prt;
        /// <summary>
        /// Master coin list indexed by coin ID minus one, as the device reports IDs 1 to 32.
        /// </summary>
        private List<MasterCoinListClass> _mcl = new List<MasterCoinListClass>();

        /// <summary>
        /// Path of the CSV log chosen for the current run by buildNewPrimeFilePath.
        /// </summary>
        private string _plfn = string.Empty;
        /// <summary>
        /// Cycles started in the current run; reset to 0 by Start and compared with _lmt in
        /// finishPrime.
        /// </summary>
        private int _ctr = 0;
        /// <summary>
        /// Number of cycles to run, read from txtCycles when Start is pressed.
        /// </summary>
        private int _lmt = 9999;
        /// <summary>
        /// Count of consecutive cycles whose low level sensor read above its threshold; when it
        /// passes 4 the test stops.
        /// </summary>
        private int _lot = 0;

        /// <summary>
        /// Milliseconds to wait for the device to leave its initialising state after a reset.
        /// </summary>
        private int __REINITIALISE_LIMIT = 60000;

        private System.Random rnd = new System.Random();

        public CashboxMixTestWithLevel()
        {
            InitializeComponent();
        }
        /// <summary>
        /// The master coin list and slot labels are filled only if the device opens and answers a
        /// poll; otherwise they stay empty until startRecycling or the bulk button builds the list.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            if (initDevice())
            {
                if (_cct.sendPoll())
                {
                    buildMasterCoinList();
                    buildMagazineContent();
                }
            }

            txtCycles.Text = _lmt.ToString();
        }
        /// <summary>
        /// Looks up the HID device by the serial number saved in settings, opens it and wraps it in
        /// a new ccTalk link. If the device is found but fails to open, the image is left as it was
        /// and false is returned.
        /// </summary>
        private bool initDevice()
        {
            bool rv = false;
            if (CR5000ControlWPF.Properties.Settings.Default.lastDeviceSerialNumber != string.Empty)
            {
                HID.HIDDeviceInfo hiddi = ccTalk.clsCCTalkSupport.getDeviceBySerialNumber(CR5000ControlWPF.Properties.Settings.Default.lastDeviceSerialNumber);
                if (hiddi != null)
                {
                    HID.HIDDevice hid = new HID.HIDDevice();
                    if (hid.Open(hiddi))
                    {
                        _cct = new ccTalk.clsCCTalk(hid);
                        setConnectedImage(true);
                        rv = true;
                    }
                }
                else
                    setConnectedImage(false);
            }
            else
                setConnectedImage(false);

            return rv;
        }
        /// <summary>
        /// Does the same lookup and open as initDevice; checkCommsThenStart calls it repeatedly
        /// while trying to reconnect.
        /// </summary>
        private bool initComms()
        {
            bool rv = false;
            if (CR5000ControlWPF.Properties.Settings.Default.lastDeviceSerialNumber != string.Empty)
            {
                HID.HIDDeviceInfo hiddi = ccTalk.clsCCTalkSupport.getDeviceBySerialNumber(CR5000ControlWPF.Properties.Settings.Default.lastDeviceSerialNumber);
                if (hiddi != null)
                {
                    HID.HIDDevice hid = new HID.HIDDevice();
                    if (hid.Open(hiddi))
                    {
                        _cct = new ccTalk.clsCCTalk(hid);
                        setConnectedImage(true);
                        rv = true;
                    }
                }
                else
                    setConnectedImage(false);
            }
            else
                setConnectedImage(false);

            return rv;
        }
        /// <summary>
        /// Loads the status icon from the application's embedded resources by pack URI.
        /// </summary>
        private void setConnectedImage(bool connected)
        {
            if (connected)
            {
                imgConnection.Source = new BitmapImage(new Uri(@"/CR5000ControlWPF;component/resources/device64good.png", UriKind.Relative));
                imgConnection.ToolTip = "Connected";
            }
            else
            {
                imgConnection.Source = new BitmapImage(new Uri(@"/CR5000ControlWPF;component/resources/device64fail.png", UriKind.Relative));
                imgConnection.ToolTip = "Not connected";
            }
        }

        /// <summary>
        /// Runs on a worker thread after bulk mode is exited: waits up to about one second for an
        /// internal operation to start and, only if it did, up to 60 seconds for it to finish.
        /// </summary>
        private void monitorBulkFill(object sender, DoWorkEventArgs e)
        {
            if (waitForInternalOpStart())
                waitForInternalOpStop(60);

            if (_bgw.CancellationPending)
                e.Cancel = true;
        }
        /// <summary>
        /// Refreshes the slot labels once the device has finished the bulk fill; any exception,
        /// including from a null _cct, is swallowed.
        /// </summary>
        private void finishBulkFill(object sender, RunWorkerCompletedEventArgs e)
        {
            try
            {
                buildMagazineContent();

                _bgw.Dispose();
                _bgw = null;
            }
            catch { }
        }

        /// <summary>
        /// Writes one label per slot from the device's magazine codes, so lblSlot01 to lblSlot06
        /// must exist in the XAML. finishPrime later reads these labels back and treats any text
        /// starting with '.' as an empty slot.
        /// </summary>
        private void buildMagazineContent()
        {
            int[] ac = _cct.requestMagazineContents();
            string s = string.Empty;
            for (int i = 0; i < 6; i++)
            {
                s = "......";
                if (i < ac.Length)
                {
                    // 0 means an empty slot, 255 and -1 are shown as markers, and any other code
                    // is a coin ID looked up at index ID minus one; for example a code of 3 shows
                    // _mcl[2].description. A slot the device array does not cover is shown as
                    // empty.
                    if (ac[i] == 0)
                        s = "......";
                    else if (ac[i] == 255)
                        s = "[UNKNOWN]";
                    else if (ac[i] == -1)
                        s = "[ERROR]";
                    else
                        s = _mcl[ac[i] - 1].description;
                }
                ((Label)this.FindName(string.Format("lblSlot0{0}", i + 1))).Content = s;
            }
        }
        /// <summary>
        /// Requests coin IDs 1 to 32 in order, so list index i holds coin ID i + 1, which
        /// buildMagazineContent and addEventLog rely on.
        /// </summary>
        private void buildMasterCoinList()
        {
            _mcl = new List<MasterCoinListClass>();
            for (int i = 0; i < 32; i++)
                _mcl.Add(new MasterCoinListClass(_cct.requestMasterCoinListID(i + 1)));
        }

        /// <summary>
        /// Returns true when the device answers a poll, either at once or after reconnecting. This
        /// sleeps on the calling thread, which is the UI thread when reached from a completion
        /// handler, and a reconnect can block it for up to about four minutes.
        /// </summary>
        private bool checkCommsThenStart()
        {
            System.Threading.Thread.Sleep(1000);
            bool rv = false;
            if (!_cct.sendPoll())
            {
                setConnectedImage(false);
                if (radLogOn.IsChecked.Value)
                    addEventLog(_plfn, "USB Disconnected, attempting to connect", 0);//disconnected from USB
                if (!initComms())
                {
                    int a = 0;
                    // Retries once a second; a reaches 240 only when all attempts fail, and
                    // otherwise holds the number of seconds taken.
                    do
                    {
                        System.Threading.Thread.Sleep(1000);
                        a++;
                    } while (!initComms() && a < 240);
                    if (a == 240)
                    {
                        if (radLogOn.IsChecked.Value)
                            addEventLog(_plfn, "Failed to connect USB", -1);//failed to connect USB
                    }
                    else
                    {
                        if (radLogOn.IsChecked.Value)
                            addEventLog(_plfn, string.Format("Reconnected after {0} seconds (1 attempt per second)", a), 0);//connected
                    }
                }
                else
                {
                    if (radLogOn.IsChecked.Value)
                        addEventLog(_plfn, "Reconnected at initial attempt", 0);//connected at first attempt
                }
                // After a reconnect the device may be left mid-operation, so a running transfer
                // belt is stopped by leaving bulk mode and, when status bit 0x400 is set, coins
                // are dumped and the method waits up to 10 seconds for that bit to clear.
                if (_cct.sendPoll())
                {
                    ccTalk.ccTalkActivityRegister cta = _cct.getActivityRegister();
                    if (cta.transferBeltRunning)
                        _cct.bulkModeExit();

                    if ((_cct.cashboxGetStatus() & 0x400) == 0x400)
                        _cct.cashboxDumpCoins(0);
                    waitForCashboxBeltStopUseStatus(10);
                    rv = true;
                }
            }
            else
                rv = true;

            return rv;
        }

        /// <summary>
        /// Starts one cycle: checks the link, validates the coin count in txtRecycle, requires an
        /// idle device with coins in the cashbox, then hands a new PrimeTestInfo to the recycle
        /// worker. When a check fails, a message is shown where the code sets one and no further
        /// step is started, so the run stops there.
        /// </summary>
        private void startRecycling()
        {
            if (checkCommsThenStart())
            {
                lblStatus.Content = "";

                // The cycle is counted before any of the checks below, so a cycle that is refused
                // still advances _ctr.
                _ctr++;
                int valueToDispense = 0;
                if (int.TryParse(txtRecycle.Text, out valueToDispense))
                {
                    // Only the upper bound is checked; a value of 6 or more keeps every non-empty
                    // slot in select_Randoms_From_Magazine.
                    if (valueToDispense < 256)
                    {
                        if (_cct.sendPoll())
                        {
                            setConnectedImage(true);
                            // The master coin list is missing if the first poll failed
                            if (_mcl.Count == 0)
                                buildMasterCoinList();
                            // The cycle only starts when no fault is flagged and neither belt nor
                            // an internal operation is running; otherwise nothing further happens
                            // and no message is set.
                            ccTalk.ccTalkActivityRegister cta = _cct.getActivityRegister();
                            if (!cta.faultCondition && !cta.activeCashboxBeltRunning && !cta.transferBeltRunning && !cta.internalOperationExecuting)
                            {
                                if (_cct.getCashboxValue() > 0)
                                {
                                    _bgw = new BackgroundWorker();
                                    _bgw.WorkerReportsProgress = true;
                                    _bgw.WorkerSupportsCancellation = true;
                                    _bgw.DoWork += new DoWorkEventHandler(recycle_DoWork);
                                    _bgw.ProgressChanged += new ProgressChangedEventHandler(recycle_ProgressChanged);
                                    _bgw.RunWorkerCompleted += new RunWorkerCompletedEventHandler(recycle_RunWorkerCompleted);
                                    _bpts = DateTime.Now;
                                    // Both the slot contents and the selection are read on the UI
                                    // thread before the worker starts, so recycle_DoWork dispenses
                                    // exactly the slots shown by the tick images later.
                                    PrimeTestInfo pti = new PrimeTestInfo(valueToDispense, _mcl);
                                    pti.magazineContent = _cct.requestMagazineContents();
                                    pti.magazineOut = select_Randoms_From_Magazine(pti.magazineContent, valueToDispense);
                                    _bgw.RunWorkerAsync(pti);
                                }
                                else
                                    lblStatus.Content = "Error: Cashbox is empty";
                            }
                        }
                        else
                            setConnectedImage(false);
                    }
                    else
                        lblStatus.Content = "Error: too many coins";
                }
                else
                    lblStatus.Content = "Error: #coins is not a number";
            }
        }
        /// <summary>
        /// Runs on the UI thread after recycling: shows which slots were dispensed and the three
        /// level-sensor readings, then moves on to the motor-temperature read or straight to
        /// priming. Any exception in the handler is swallowed, which ends the cycle chain without a
        /// message.
        /// </summary>
        private void recycle_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            try
            {
                PrimeTestInfo pti = (PrimeTestInfo)e.Result;
                _bpt = DateTime.Now - _bpts;

                Image img = null;
                // Images imgTick1 to imgTick6 must exist in the XAML; a slot is ticked when its
                // magazineOut entry is above 0.
                for (int i = 0; i < 6; i++)
                {
                    img = (Image)this.FindName(string.Format("imgTick{0}", i + 1));
                    if (pti.magazineOut[i] > 0)
                        img.Visibility = Visibility.Visible;
                    else
                        img.Visibility = Visibility.Hidden;
                }

                ccTalk.ccTalkLevelSensor sp = _cct.getPeripheralLevelSensor(ccTalk.peripheralTypes.DENOMINATOR_2);
                // Only the low sensor updates the consecutive-high count _lot; the mid and high
                // readings only change label colour.
                displayLevelSensor(lblLSLow, pti.LevelSensorLow, 1300, true);
                displayLevelSensor(lblLSMid, pti.LevelSensorMid, 1300);
                displayLevelSensor(lblLSHi, pti.LevelSensorHigh, 1900);

                // A possible bridge stops the test as Stop does
                if (!e.Cancelled && _lot <= 4)
                {
                    // displayLevelSensor above may have pushed _lot past 4, in which case this
                    // branch is skipped and the worker is released instead of starting the next
                    // step.
                    if (chkMotorTemp.IsChecked == true)
                        initMotorTemp(pti);
                    else
                    {
                        lblMTemp.Content = "00000";
                        primeMagazineAutoOnly(pti);
                    }
                }
                else
                {
                    _bgw.Dispose();
                    _bgw = null;
                }
            }
            catch { }
        }
        /// <summary>
        /// Shows the reading as four digits, so 857 becomes "0857", green when above the threshold
        /// and red otherwise. For the low sensor, each reading above the threshold adds one to _lot
        /// and any other reading resets it; readings of 1400, 1500, 1350, 1600 and 1700 against
        /// 1300 bring _lot to 5 and stop the test.
        /// </summary>
        private void displayLevelSensor(Label label, int value, int threshold, bool lowLevel = false)
        {

            label.Content = value.ToString("D4");
            if (value > threshold)
                label.Foreground = Brushes.LimeGreen;
            else
                label.Foreground = Brushes.Red;

            if (lowLevel)
            {
                if (value > threshold)
                    _lot++;
                else
                    _lot = 0;

                if (_lot > 4)
                {
                    killBGW();
                    lblStatus.Content = "POSSIBLE BRIDGE DETECTED!";
                }
            }
        }
        /// <summary>
        /// Copies the first six slot codes, so the magazine array must have at least six entries,
        /// and clears 6 - numberOfCoins non-empty slots at random. For six full slots and
        /// numberOfCoins 2, four passes each clear one slot, normally leaving two.
        /// </summary>
        private int[] select_Randoms_From_Magazine(int[] magazine, int numberOfCoins)
        {
            int[] nm = new int[6];
            for (int a = 0; a < 6; a++) nm[a] = magazine[a];

            bool added = false;
            int nr = 0;
            int ctr = 0;

            // Each pass makes at most 10 random picks, so a pass that keeps hitting cleared slots
            // gives up and leaves more slots selected than numberOfCoins. Codes such as 255 or -1
            // count as non-empty and can stay selected.
            for (int i = 0; i < (6 - numberOfCoins); i++)
            {
                added = false;
                ctr = 0;
                do
                {
                    nr = rnd.Next(0, 6);
                    if (nm[nr] != 0)
                    {
                        nm[nr] = 0;
                        added = true;
                    }
                    ctr++;
                } while (!added && ctr < 10);
            }

            return nm;
        }
        /// <summary>
        /// Shows the worker's progress text in the status label; no shown DoWork handler reports
        /// progress.
        /// </summary>
        private void recycle_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            string s = (string)e.UserState;
            lblStatus.Content = s;
        }
        /// <summary>
        /// Runs on a worker thread and performs the device side of one cycle: dispense the selected
        /// slots, wait for the cashbox belt, run bulk mode briefly to transfer coins, then read the
        /// level sensors. The fixed sleeps and waits set the cycle's pacing, and the results of the
        /// wait helpers are not checked.
        /// </summary>
        private void recycle_DoWork(object sender, DoWorkEventArgs e)
        {
            PrimeTestInfo pti = (PrimeTestInfo)e.Argument;
            pti.startingCashboxValue = _cct.getCashboxValue();
            _cct.dispenseFromMagazine(pti.magazineOut);
            // The belt wait grows with the coin count using integer division, so 5 coins give 30 +
            // 2 = 32 seconds.
            waitForCashboxBeltStop(30 + (pti.numberOfCoins / 2));
            pti.endingCashboxValue = _cct.getCashboxValue();

            // The transfer belt gets up to one second to start and then about five seconds of
            // running before bulk mode is left.
            _cct.bulkModeEnter(true);
            System.Threading.Thread.Sleep(500);

            waitForTransferBeltStart();
            System.Threading.Thread.Sleep(5000);

            _cct.bulkModeExit();
            System.Threading.Thread.Sleep(500);

            waitForTransferBeltStop(3);

            // Each sensor is read as a 32-bit integer in the machine's byte order at offsets 9, 21
            // and 33, so the reply must be at least 37 bytes long.
            byte[] data = _cct.cashboxReadInputs();
            pti.LevelSensorLow = BitConverter.ToInt32(data, 9);
            pti.LevelSensorMid = BitConverter.ToInt32(data, 21);
            pti.LevelSensorHigh = BitConverter.ToInt32(data, 33);

            // Cancellation is only checked here at the end, so Stop lets the whole device sequence
            // finish before the chain stops.
            if (_bgw.CancellationPending)
                e.Cancel = true;
            e.Result = pti;
        }

        /// <summary>
        /// Requests cancellation of the current worker, which only takes effect when that worker's
        /// DoWork reaches its CancellationPending check, and stops and drops any pending reset
        /// timer.
        /// </summary>
        private void killBGW()
        {
            if (_bgw != null)
            {
                if (_bgw.IsBusy)
                {
                    _bgw.CancelAsync();
                }
            }
            if (_tmr != null)
            {
                if (_tmr.IsEnabled) _tmr.Stop();
                _tmr = null;
            }
        }
        /// <summary>
        /// Drains the device's diagnostic messages until one comes back as "." or blank, timestamps
        /// each to the millisecond, and appends them to a log in the user's documents folder,
        /// creating it with a heading line first. The file is written even when the poll fails, in
        /// which case only an empty line is added.
        /// </summary>
        private void logDiagnosticOutput()
        {
            StringBuilder sb = new StringBuilder();
            string s = string.Empty;
            if (_cct.sendPoll())
            {
                do
                {
                    s = _cct.requestDiagnosticOutput();
                    if (s.Trim() != "." && s.Trim() != "")
                        sb.AppendLine(string.Format("{0} {1}", DateTime.Now.ToString("yyyyMMdd HH:mm:ss:fff"), s));

                } while (s.Trim() != "." && s.Trim() != "");
            }

            string filepath = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal), "MixTextDisgnostics.log");
            if (!File.Exists(filepath))
            {
                using (StreamWriter sw = File.CreateText(filepath))
                {
                    sw.WriteLine("Diagnostic Data From CR5000CM Cashbox Mix Test.");
                }//end using
            }

            try
            {
                using (StreamWriter sw = File.AppendText(filepath))
                {
                    sw.WriteLine(sb.ToString());
                }//end using
            }
            catch { }

        }

        /// <summary>
        /// Polls every 200 ms for up to about one second until the cashbox belt runs. Any fault
        /// seen during polling makes the result false even if the belt then starts; the loop always
        /// polls at least once.
        /// </summary>
        private bool waitForCashboxBeltStart()
        {
            bool rv = true;
            DateTime timeout = DateTime.Now.AddSeconds(1);
            ccTalk.ccTalkActivityRegister cta = null;
            do
            {
                System.Threading.Thread.Sleep(200);
                cta = _cct.getActivityRegister();
                if (cta.faultCondition)
                    rv = false;

            } while (!cta.activeCashboxBeltRunning && DateTime.Now < timeout);


            if (!cta.activeCashboxBeltRunning)
                rv = false;

            return rv;
        }
        /// <summary>
        /// Same wait as waitForCashboxBeltStart but judged by status bit 0x400 over up to three
        /// seconds; true only if the last status read has the bit set.
        /// </summary>
        private bool waitForCashboxBeltStartUseStatus()
        {
            DateTime timeout = DateTime.Now.AddSeconds(3);
            int sta = 0;
            do
            {
                System.Threading.Thread.Sleep(200);
                sta = _cct.cashboxGetStatus();

            } while ((0x400 & sta) != 0x400 && DateTime.Now < timeout);


            return (0x400 & sta) == 0x400;
        }
        /// <summary>
        /// Polls the status every 200 ms until bit 0x400 clears or the timeout in seconds passes;
        /// true only if the last read has the bit clear.
        /// </summary>
        private bool waitForCashboxBeltStopUseStatus(int timeout)
        {
            DateTime _timeout = DateTime.Now.AddSeconds(timeout);
            int sta = 0;
            do
            {
                System.Threading.Thread.Sleep(200);
                sta = _cct.cashboxGetStatus();

            } while ((0x400 & sta) == 0x400 && DateTime.Now < _timeout);


            return !((0x400 & sta) == 0x400);
        }
        /// <summary>
        /// Waits up to timeout seconds for the cashbox belt to stop, polling every 200 ms; false if
        /// it is still running at the end or a fault was seen at any poll.
        /// </summary>
        private bool waitForCashboxBeltStop(int timeout)
        {
            bool rv = true;
            DateTime _timeout = DateTime.Now.AddSeconds(timeout);
            ccTalk.ccTalkActivityRegister cta = null;
            do
            {
                System.Threading.Thread.Sleep(200);
                cta = _cct.getActivityRegister();
                if (cta.faultCondition)
                    rv = false;

            } while (cta.activeCashboxBeltRunning && DateTime.Now < _timeout);


            if (cta.activeCashboxBeltRunning)
                rv = false;

            return rv;
        }

        /// <summary>
        /// Starts the prime step of an automatic cycle and its monitoring worker, passing the
        /// cycle's PrimeTestInfo on to finishPrime. If the device does not answer a poll, the cycle
        /// is not logged and startRecycling is called to reconnect and count a new cycle.
        /// </summary>
        private void primeMagazineAutoOnly(PrimeTestInfo pti)
        {
            //send prime command                  
            if (_cct.sendPoll())
            {
                _prts = DateTime.Now;
                _cct.primeMagazine();

                // This runs inside the previous worker's completion handler, so that worker is
                // released here before the field is reused.
                if (_bgw != null)
                {
                    _bgw.Dispose();
                    _bgw = null;
                }

                _bgw = new BackgroundWorker();
                _bgw.WorkerReportsProgress = true;
                _bgw.WorkerSupportsCancellation = true;
                _bgw.DoWork += new DoWorkEventHandler(monitorPrime);
                _bgw.RunWorkerCompleted += new RunWorkerCompletedEventHandler(finishPrime);
                _bgw.RunWorkerAsync(pti);

            }
            else
                startRecycling();
        }
        /// <summary>
        /// Primes once without a cycle: no argument is passed, so monitorPrime returns a null
        /// result and finishPrimeManual only refreshes the slot labels.
        /// </summary>
        private void primeMagazineManual()
        {
            _prts = DateTime.Now;
            _cct.primeMagazine();

            _bgw = new BackgroundWorker();
            _bgw.WorkerSupportsCancellation = true;
            _bgw.DoWork += new DoWorkEventHandler(monitorPrime);
            _bgw.RunWorkerCompleted += new RunWorkerCompletedEventHandler(finishPrimeManual);
            _bgw.RunWorkerAsync();
        }

        /// <summary>
        /// Waits on a worker thread for the device to finish priming: up to about one second for
        /// the internal operation to appear, then up to 60 seconds while it or the cashbox belt is
        /// running. Without a poll reply both waits are skipped.
        /// </summary>
        private void monitorPrime(object sender, DoWorkEventArgs e)
        {
            if (_cct.sendPoll())
            {
                // This holds the start time, not a deadline; elapsed seconds are compared against
                // it.
                DateTime timeout = DateTime.Now;
                ccTalk.ccTalkActivityRegister cta = null;
                do
                {
                    System.Threading.Thread.Sleep(200);
                    cta = _cct.getActivityRegister();

                } while (!cta.internalOperationExecuting && ((DateTime.Now - timeout).TotalSeconds < 1));

                timeout = DateTime.Now;
                do
                {
                    System.Threading.Thread.Sleep(200);
                    cta = _cct.getActivityRegister();

                } while ((cta.internalOperationExecuting || cta.activeCashboxBeltRunning) && ((DateTime.Now - timeout).TotalSeconds < 60));
            }

            if (_bgw.CancellationPending)
                e.Cancel = true;

            // Passes the caller's argument through so finishPrime receives the same PrimeTestInfo.
            e.Result = e.Argument;
        }
        /// <summary>
        /// Runs on the UI thread after priming: refreshes the slot labels, records the prime time,
        /// logs the cycle and decides whether to stop, reset the device or start the next cycle.
        /// Any exception is swallowed, which ends the chain.
        /// </summary>
        private void finishPrime(object sender, RunWorkerCompletedEventArgs e)
        {
            try
            {
                PrimeTestInfo pti = (PrimeTestInfo)e.Result;

                // The labels must be refreshed before both the log row, which copies their text,
                // and the empty-slot count below, which reads them.
                buildMagazineContent();

                if (_bgw != null)
                {
                    _bgw.Dispose();
                    _bgw = null;
                }

                _prt = DateTime.Now - _prts;

                lblCycles.Content = string.Format("{0} completed", _ctr);

                bool rv = false;
                if (radLogOn.IsChecked.Value)
                    rv = addEventLog(_plfn, pti);

                // Reaching the limit re-enables the logging options and starts nothing further,
                // which ends the run.
                if (_ctr >= _lmt)
                {
                    radLogOn.IsEnabled = radLogOff.IsEnabled = radAppendYes.IsEnabled = radAppendNo.IsEnabled = true;
                }
                else if (!rv && radLogOn.IsChecked.Value)
                {
                    lblStatus.Content = "ERROR: Log file in use by another application";
                }

                if (_ctr < _lmt)
                {

                    // A slot counts as empty when its label starts with '.', which covers the
                    // "......" marker and any coin description starting with '.'; when all six are
                    // empty the device is reset instead of recycling.
                    int _emptycount = 0;
                    for (int a = 0; a < 6; a++)
                    {
                        if (((Label)this.FindName(string.Format("lblSlot0{0}", a + 1))).Content.ToString().Substring(0, 1) == ".")
                            _emptycount++;
                    }
                    if (_emptycount == 6)
                        performReset();
                    else
                    {
                        if (!e.Cancelled)
                            startRecycling();
                        else
                        {
                            _bgw.Dispose();
                            _bgw = null;
                        }
                    }
                }
            }
            catch { }
        }
        /// <summary>
        /// Refreshes the slot labels after a manual prime and releases the worker.
        /// </summary>
        private void finishPrimeManual(object sender, RunWorkerCompletedEventArgs e)
        {
            try
            {
                buildMagazineContent();
                _bgw.Dispose();
                _bgw = null;
            }
            catch { }
        }

        /// <summary>
        /// Waits up to about one second for the transfer belt to start, polling every 200 ms; a
        /// fault seen at any poll makes the result false.
        /// </summary>
        private bool waitForTransferBeltStart()
        {
            bool rv = true;
            DateTime timeout = DateTime.Now.AddSeconds(1);
            ccTalk.ccTalkActivityRegister cta = null;
            do
            {
                System.Threading.Thread.Sleep(200);
                cta = _cct.getActivityRegister();
                if (cta.faultCondition)
                    rv = false;

            } while (!cta.transferBeltRunning && DateTime.Now < timeout);


            if (!cta.transferBeltRunning)
                rv = false;

            return rv;
        }
        /// <summary>
        /// Waits up to timeout seconds for the transfer belt to stop; false if it still runs at the
        /// end or a fault was seen.
        /// </summary>
        private bool waitForTransferBeltStop(int timeout)
        {
            bool rv = true;
            DateTime _timeout = DateTime.Now.AddSeconds(timeout);
            ccTalk.ccTalkActivityRegister cta = null;
            do
            {
                System.Threading.Thread.Sleep(200);
                cta = _cct.getActivityRegister();
                if (cta.faultCondition)
                    rv = false;

            } while (cta.transferBeltRunning && DateTime.Now < _timeout);


            if (cta.transferBeltRunning)
                rv = false;

            return rv;
        }
        /// <summary>
        /// Waits up to about one second for the device to report an internal operation; false if
        /// none started or a fault was seen.
        /// </summary>
        private bool waitForInternalOpStart()
        {
            bool rv = true;
            DateTime timeout = DateTime.Now.AddSeconds(1);
            ccTalk.ccTalkActivityRegister cta = null;
            do
            {
                System.Threading.Thread.Sleep(200);
                cta = _cct.getActivityRegister();
                if (cta.faultCondition)
                    rv = false;

            } while (!cta.internalOperationExecuting && DateTime.Now < timeout);


            if (!cta.internalOperationExecuting)
                rv = false;

            return rv;
        }
        /// <summary>
        /// Waits up to timeout seconds for the internal operation to end; false if it is still
        /// running or a fault was seen.
        /// </summary>
        private bool waitForInternalOpStop(int timeout)
        {
            bool rv = true;
            DateTime _timeout = DateTime.Now.AddSeconds(timeout);
            ccTalk.ccTalkActivityRegister cta = null;
            do
            {
                System.Threading.Thread.Sleep(200);
                cta = _cct.getActivityRegister();
                if (cta.faultCondition)
                    rv = false;

            } while (cta.internalOperationExecuting && DateTime.Now < _timeout);


            if (cta.internalOperationExecuting)
                rv = false;

            return rv;
        }

        /// <summary>
        /// Toggles bulk mode, using the button label as the current state: "Bulk Fill ON" means
        /// bulk mode is off and will be entered. Leaving bulk mode starts a worker that waits for
        /// the device's follow-up operation and then refreshes the slot labels.
        /// </summary>
        private void btnBulk_Click(object sender, RoutedEventArgs e)
        {
            if (_cct != null && _cct.sendPoll())
            {
                if (lblBulkBtn.Content.ToString().ToLower() == "bulk fill on")
                {
                    buildMasterCoinList();
                    if (_cct.bulkModeEnter(true))
                        lblBulkBtn.Content = "Bulk Fill OFF";
                }
                else
                {
                    if (_cct.bulkModeExit())
                    {
                        lblBulkBtn.Content = "Bulk Fill ON";
                        _bgw = new BackgroundWorker();
                        _bgw.DoWork += new DoWorkEventHandler(monitorBulkFill);
                        _bgw.WorkerSupportsCancellation = true;
                        _bgw.RunWorkerCompleted += new RunWorkerCompletedEventHandler(finishBulkFill);
                        _bgw.RunWorkerAsync();
                    }
                }
            }
        }
        /// <summary>
        /// Cancellation is only requested; a worker already running continues on its thread while
        /// the window closes.
        /// </summary>
        private void btnExit_Click(object sender, RoutedEventArgs e)
        {
            killBGW();
            Close();
        }
        /// <summary>
        /// Starts a run: resets the cycle counter, picks the log file and locks the logging options
        /// until the run reaches its limit. If txtCycles is not a number, TryParse leaves _lmt at
        /// 0.
        /// </summary>
        private void btnStart_Click(object sender, RoutedEventArgs e)
        {
            if (_cct != null)
            {
                lblStatus.Content = string.Empty;

                //start
                _ctr = 0;
                _plfn = buildNewPrimeFilePath();
                radLogOn.IsEnabled = radLogOff.IsEnabled = radAppendYes.IsEnabled = radAppendNo.IsEnabled = false;
                if (int.TryParse(txtCycles.Text, out _lmt))
                    startRecycling();
                else
                {
                    radLogOn.IsEnabled = radLogOff.IsEnabled = radAppendYes.IsEnabled = radAppendNo.IsEnabled = true;
                    lblStatus.Content = "Error: #cycles is not a number";
                }
            }
            else
                lblStatus.Content = "CR5000 not connected";
        }
        /// <summary>
        /// Stops the run by requesting cancellation; the chain ends when the current worker's
        /// completion handler sees it. The logging options stay disabled.
        /// </summary>
        private void btnStop_Click(object sender, RoutedEventArgs e)
        {
            killBGW();
        }
        /// <summary>
        /// Appends one CSV row for the cycle and returns whether the append succeeded, which
        /// finishPrime reports as the file being in use when false. A new file first gets two
        /// header rows.
        /// </summary>
        private bool addEventLog(string filepath, PrimeTestInfo pti)
        {
            bool rv = false;
            StringBuilder sb = new StringBuilder();
            // Cycle time is written as 0 when the starting and ending cashbox values are both
            // zero, or otherwise sum to zero.
            sb.Append(string.Format("{0},{1},{2},{3},{4},{5},{6},",
                _ctr,
                DateTime.Now.ToString("yyyyMMdd HHmmss"),
                (pti.endingCashboxValue + pti.startingCashboxValue) == 0 ? 0 : _bpt.TotalMilliseconds,
                _prt.TotalMilliseconds,
                txtRecycle.Text,
                pti.startingCashboxValue,
                pti.endingCashboxValue));

            // These are the slot labels as refreshed after priming, not the contents before
            // dispensing.
            sb.Append(string.Format(",{0},{1},{2},{3},{4},{5},,",
                lblSlot01.Content.ToString(), lblSlot02.Content.ToString(),
                lblSlot03.Content.ToString(), lblSlot04.Content.ToString(),
                lblSlot05.Content.ToString(), lblSlot06.Content.ToString()));

            pti.totalDumpedValue = 0;
            for (int _i = 0; _i < 6; _i++)
            {
                // A slot's dumped coin is logged only when the slot was selected unchanged, so its
                // content equals its magazineOut entry, and its coin ID lies between 1 and the
                // list length. For example, content 3 with out 3 logs _mcl[2], and content 5 with
                // out 0 leaves the column blank.
                if (pti.magazineContent[_i] == pti.magazineOut[_i] && pti.magazineContent[_i] > 0 && pti.magazineContent[_i] <= pti.masterCoinList.Count)
                {
                    sb.Append(string.Format("{0},", pti.masterCoinList[pti.magazineOut[_i] - 1].description));
                    pti.totalDumpedValue += pti.masterCoinList[pti.magazineOut[_i] - 1].coinValue;
                }
                else
                    sb.Append(",");
            }

            sb.Append(string.Format(",{0},{1},{2},,", pti.totalDumpedValue, pti.startingCashboxValue, pti.endingCashboxValue));
            sb.Append(string.Format("{0},{1},{2},,{3},", pti.LevelSensorLow, pti.LevelSensorMid, pti.LevelSensorHigh, pti.MotorTemp));
            // Non-fatal fault codes are appended last, one column each, so rows vary in length.
            sb.Append(buildNonFatalErrors());
            string filename = filepath;
            // The creation happens outside the append's try block, so an exception while creating
            // the file passes to the caller.
            if (!File.Exists(filename))
            {
                using (StreamWriter sw = File.CreateText(filename))
                {
                    try
                    {
                        sw.WriteLine(",,,,,Cashbox Value,,,Magazine Content,,,,,,,Dumped Coins,,,,,,,,,Cashbox Value,,,Cashbox Level Sensor");
                        StringBuilder sb_cl = new StringBuilder();
                        sb_cl.Append("Index,Timestamp,Cycle Time,Prime Time,Recycled Coins,Start,End,,Slot1,Slot2,Slot3,Slot4,Slot5,Slot6,,Dumped Coins,,,,,,,Dump Value,,Before Dump,After Dump,,Low,Medium,High,,Cashbox Motor Temp,,Non Fatal Errors");
                        sw.WriteLine(sb_cl.ToString());
                    }
                    catch { }
                }//end using
            }

            try
            {
                using (StreamWriter sw = File.AppendText(filename))
                {
                    sw.WriteLine(sb.ToString());
                }//end using
                rv = true;
            }
            catch
            {
                rv = false;
            }

            return rv;
        }


        /// <summary>
        /// Builds one comma-led column per non-fatal fault whose three values do not sum to zero,
        /// each padded to three digits: values 1, 2 and 0 give ",001-002-000". The y and z lists
        /// must be at least as long as the x list.
        /// </summary>
        private string buildNonFatalErrors()
        {
            string s = string.Empty;
            ccTalk.ccTalkNonFatalFaultCodes nff = _cct.requestNonFaultCodes();
            for (int i = 0; i < nff.xValues.Count; i++)
            {
                if ((nff.xValues[i] + nff.yValues[i] + nff.zValues[i]) > 0)
                    s = string.Format("{0},{1:D3}-{2:D3}-{3:D3}", s, nff.xValues[i], nff.yValues[i], nff.zValues[i]);
            }
            return s;
        }

        /// <summary>
        /// Writes a connection-event row into the same CSV, with the timestamp in the second column
        /// and the status code and message in far columns. commsStatus is 0 for a connection and -1
        /// for a failed reconnect; the file is created if missing, without headers.
        /// </summary>
        private bool addEventLog(string filename, string content, int commsStatus)
        {
            bool rv = false;
            try
            {
                using (StreamWriter sw = File.AppendText(filename))
                {
                    sw.WriteLine(string.Format(",{2},,,,,,,,,,,,,,,,,,,,,,,,{0},{1}", commsStatus, content, DateTime.Now.ToString("yyyyMMdd HHmmss")));
                }

                rv = true;
            }
            catch
            {
                rv = false;
            }
            return rv;
        }

        ///
        ///  File Location Code
        ///  
        private void btnLog_Click(object sender, RoutedEventArgs e)
        {
            openDirectoryDialog();
        }
        /// <summary>
        /// Change the directory for log files
        /// </summary>
        private void openDirectoryDialog()
        {
            // Starts the folder browser at the saved log folder, or the user's documents folder
            // when none is saved, and stores a confirmed choice in the settings object.
            using (System.Windows.Forms.FolderBrowserDialog fbd = new System.Windows.Forms.FolderBrowserDialog())
            {
                if (CR5000ControlWPF.Properties.Settings.Default.lastPrimeLogFolder.Length == 0)
                    fbd.SelectedPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);
                else
                    fbd.SelectedPath = CR5000ControlWPF.Properties.Settings.Default.lastPrimeLogFolder;
                System.Windows.Forms.DialogResult dr = fbd.ShowDialog();
                if (dr == System.Windows.Forms.DialogResult.OK)
                    CR5000ControlWPF.Properties.Settings.Default.lastPrimeLogFolder = fbd.SelectedPath;
            }
        }
        /// <summary>
        /// Chooses the CSV path for a new run in the saved log folder. With append on, it reuses
        /// the last primelog file that Directory.GetFiles lists, or primelog000.csv when there is
        /// none. With append off, it numbers a new file by the count of existing ones, so three
        /// existing files give primelog003.csv.
        /// </summary>
        private string buildNewPrimeFilePath()
        {
            string rv = string.Empty;
            if (CR5000ControlWPF.Properties.Settings.Default.lastPrimeLogFolder.Length == 0)
                rv = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);
            else
                rv = CR5000ControlWPF.Properties.Settings.Default.lastPrimeLogFolder;

            if (radAppendYes.IsChecked.Value)
            {
                // GetFiles returns full paths here, and Path.Combine with a rooted second path
                // returns that path unchanged.
                if (Directory.GetFiles(rv, "primelog*.csv").Length != 0)
                    rv = Path.Combine(rv, Directory.GetFiles(rv, "primelog*.csv")[Directory.GetFiles(rv, "primelog*.csv").Length - 1]);
                else
                    rv = Path.Combine(rv, "primelog000.csv");
            }
            else
                rv = Path.Combine(rv, string.Format("primelog{0:D3}.csv", Directory.GetFiles(rv, "primelog*.csv").Length));

            return rv;
        }

        /// <summary>
        /// Reset delay timer; killBGW stops and clears it so a pending reset does not continue.
        /// </summary>
        DispatcherTimer _tmr;
        /// <summary>
        /// Asks the device to reset and, if accepted, waits seven seconds on the UI thread's
        /// dispatcher before reopening it. If the reset is refused, nothing further happens and the
        /// status text stays as set here.
        /// </summary>
        private void performReset()
        {
            lblStatus.Content = "Resetting CR5000. Please wait ...";
            if (_cct.resetDevice())
            {
                _tmr = new DispatcherTimer();
                _tmr.Tick += new EventHandler(resetDelayResponse);
                _tmr.Interval = new TimeSpan(0, 0, 7);
                _tmr.Start();
            }
        }
        /// <summary>
        /// Reopens the device, since the reset drops the connection, then starts a worker that
        /// watches for initialisation to begin. The result of initDevice is not checked.
        /// </summary>
        private void resetDelayResponse(object sender, EventArgs e)
        {
            _tmr.Stop();
            _tmr = null;
            
            //try to open the device again
            initDevice();
            //start a background work to monitor start of cr5000 initialisation
            _bgw = new BackgroundWorker();
            _bgw.DoWork += new DoWorkEventHandler(waitForResetStartDoWork);
            _bgw.WorkerSupportsCancellation = true;
            _bgw.RunWorkerCompleted += new RunWorkerCompletedEventHandler(waitforResetStartComplete);
            _bgw.RunWorkerAsync();
        }

        /// <summary>
        /// Polls every 200 ms for up to five seconds until the device reports initialising or a
        /// fault, and returns the last activity register.
        /// </summary>
        private void waitForResetStartDoWork(object sender, DoWorkEventArgs e)
        {
            DateTime t = DateTime.Now.AddMilliseconds(5000);
            ccTalk.ccTalkActivityRegister rv;
            do
            {
                System.Threading.Thread.Sleep(200);
                rv = _cct.getActivityRegister();

            } while (!rv.recyclerInitialising && !rv.faultCondition && DateTime.Now < t);

            if (_bgw.CancellationPending)
                e.Cancel = true;

            e.Result = rv;
        }

        /// <summary>
        /// Starts the second wait only when initialisation began without a fault; otherwise it
        /// shows why and the run stops here.
        /// </summary>
        private void waitforResetStartComplete(object sender, RunWorkerCompletedEventArgs e)
        {
            try
            {
                ccTalk.ccTalkActivityRegister rv;
                rv = (ccTalk.ccTalkActivityRegister)e.Result;
                if (!e.Cancelled)
                {
                    if (!rv.faultCondition && rv.recyclerInitialising)
                    {
                        lblStatus.Content = "Initialising CR5000. Please wait ...";
                        _bgw = new BackgroundWorker();
                        _bgw.WorkerSupportsCancellation = true;
                        _bgw.DoWork += new DoWorkEventHandler(waitForResetEndDoWork);
                        _bgw.RunWorkerCompleted += new RunWorkerCompletedEventHandler(waitforResetEndComplete);
                        _bgw.RunWorkerAsync();
                    }
                    else
                        if (rv.faultCondition)
                            lblStatus.Content = "Error: Fault detected while waiting for intialisation to start";
                        else
                            if (!rv.recyclerInitialising)
                                lblStatus.Content = "Error: Initialisation did not start as expected";
                }
                else
                {
                    _bgw.Dispose();
                    _bgw = null;
                }
            }
            catch { }
        }

        /// <summary>
        /// Polls every 200 ms while the device is initialising without a fault, for at most
        /// __REINITIALISE_LIMIT milliseconds.
        /// </summary>
        private void waitForResetEndDoWork(object sender, DoWorkEventArgs e)
        {
            DateTime t = DateTime.Now.AddMilliseconds(__REINITIALISE_LIMIT);
            ccTalk.ccTalkActivityRegister rv;
            do
            {
                System.Threading.Thread.Sleep(200);
                rv = _cct.getActivityRegister();

            } while (rv.recyclerInitialising && !rv.faultCondition && DateTime.Now < t);

            if (_bgw.CancellationPending)
                e.Cancel = true;

            e.Result = rv;
        }

        /// <summary>
        /// Shows how initialisation ended, refreshes the slot labels and, unless cancelled, starts
        /// the next cycle whatever the outcome, leaving startRecycling's own checks to decide
        /// whether it proceeds.
        /// </summary>
        private void waitforResetEndComplete(object sender, RunWorkerCompletedEventArgs e)
        {
            try
            {
                ccTalk.ccTalkActivityRegister rv = (ccTalk.ccTalkActivityRegister)e.Result;
                if (!rv.faultCondition && !rv.recyclerInitialising)
                {
                    lblStatus.Content = "Fininshed initialising.";
                    //initialisation complete
                }
                else
                    if (rv.faultCondition)
                        lblStatus.Content = "Error: Fault detected while intialising";
                    else
                        if (rv.recyclerInitialising)
                            lblStatus.Content = "Error: Initialisation did not complete as expected";
                buildMagazineContent();
                if (!e.Cancelled)
                    startRecycling();
                else
                {
                    _bgw.Dispose();
                    _bgw = null;
                }
            }
            catch { }
        }

        /// <summary>
        /// Starts the motor-temperature worker with the cycle's PrimeTestInfo; its completion
        /// handler continues to the prime step.
        /// </summary>
        private void initMotorTemp(PrimeTestInfo res)
        {
            _bgw = new BackgroundWorker();
            _bgw.DoWork += new DoWorkEventHandler(motorTempDoWork);
            _bgw.RunWorkerCompleted += new RunWorkerCompletedEventHandler(motorTempComplete);
            _bgw.WorkerSupportsCancellation = true;
            _bgw.RunWorkerAsync(res);
        }

        /// <summary>
        /// Shows the temperature as five digits, so 42 becomes "00042", then primes unless the run
        /// was cancelled.
        /// </summary>
        private void motorTempComplete(object sender, RunWorkerCompletedEventArgs e)
        {
            try
            {
                PrimeTestInfo mt = (PrimeTestInfo)e.Result;
                lblMTemp.Content = mt.MotorTemp.ToString("D5");
                if (!e.Cancelled)
                    primeMagazineAutoOnly(mt);
                else
                {
                    _bgw.Dispose();
                    _bgw = null;
                }
            }
            catch { }
        }

        /// <summary>
        /// Waits up to 15 seconds, polling every 250 ms, for both belts to stop before reading the
        /// motor temperature. A reply of six bytes or more is read as a 16-bit integer at offset 3;
        /// a shorter reply leaves MotorTemp at 0.
        /// </summary>
        private void motorTempDoWork(object sender, DoWorkEventArgs e)
        {
            PrimeTestInfo pti = (PrimeTestInfo)e.Argument;
            ccTalk.ccTalkActivityRegister cta = null;
            DateTime timeout = DateTime.Now.AddMilliseconds(15000);
            do
            {
                System.Threading.Thread.Sleep(250);
                cta = _cct.getActivityRegister();
            }
            while ((cta.activeCashboxBeltRunning || cta.transferBeltRunning) && DateTime.Now < timeout);

            byte[] data = _cct.cashboxReadMotorTemp();
            if (data.Length > 5)
            {
                pti.MotorTemp = BitConverter.ToInt16(data, 3);
            }

            if (_bgw.CancellationPending)
                e.Cancel = true;

            e.Result = pti;
        }

    }
}
