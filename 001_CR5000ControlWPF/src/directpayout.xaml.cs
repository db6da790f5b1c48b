/*
 * Runs a direct coin payout from up to four hoppers and six magazines of a cashbox reached over
 * ccTalk on an HID device, and shows what was paid. The constructor opens the connection and loads
 * a 32-entry master coin list, and the Loaded handler builds one row per fitted hopper or stocked
 * magazine. The operator raises the per-row counters, and Dispense then runs a chain of steps:
 * hopper dispense, a background wait, a hopper tally, magazine dispense, another wait, a magazine
 * report, a magazine prime, a final wait and a rebuild. The steps share the connection _cct, the
 * master list _mcl, the magazine coin types in _mzl and the label contents. _bgw is replaced with
 * a new worker at each stage, and grdBlind covers the window while the chain runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;
using System.ComponentModel;

namespace CR5000ControlWPF
{
    /// <summary>
    /// Interaction logic for DirectPayOut.xaml
    /// </summary>
    public partial class DirectPayOut : Window
    {
        // Members . . .

        // ccTalkNet class . . .
        ccTalk.clsCCTalk _cct = null;

        // Backround Worker . . .
        BackgroundWorker _bgw;

        // Error Code List . . .
        List<string> _err = new List<string>();

        // Master Coin List . . .
        List<string> _mcl = new List<string>();

        // Magazine Zero Level List . . .
        int[] _mzl = new int[6];

        // Product Name . . .
        string _productName = "CRX000";

        // Constructor . . .
        public DirectPayOut(string ProductName)
        {
            // The XAML elements must exist before AssignProductStyle, which sets styles on the
            // named labels and throbber ellipses.
            InitializeComponent();

            // The product name must be set before AssignProductStyle, because the style keys,
            // brush key and title all depend on it.
            _productName = ProductName;
            AssignProductStyle();
            // When initComms fails, _cct stays null and the reason goes into _err, so the master
            // list is skipped and Window_Loaded reports the error.
            initComms();
            // Coin IDs 1 to 32 are stored at indexes 0 to 31, so coin type n is at _mcl[n-1]. The
            // magazine lookup and both coin-out tallies rely on this offset.
            if (_cct != null)
                for (int i = 0; i < 32; i++)
                    _mcl.Add(_cct.requestMasterCoinListID(i + 1));
        }
        // Initialise commications . . .
        private void initComms()
        {
            // Check previously used HID . . .
            if (CR5000ControlWPF.Properties.Settings.Default.lastDeviceSerialNumber != string.Empty)
            {
                // Only the device whose serial number was saved in the application settings is
                // tried; no other device is searched for.
                HID.HIDDeviceInfo hIDDeviceInformation = ccTalk.clsCCTalkSupport.getDeviceBySerialNumber(CR5000ControlWPF.Properties.Settings.Default.lastDeviceSerialNumber);
                if (hIDDeviceInformation != null)
                {
                    // Open HID 
                    HID.HIDDevice hIDDevice = new HID.HIDDevice();
                    // If Open fails, the message is recorded and _cct keeps whatever value it had
                    // before.
                    if (hIDDevice.Open(hIDDeviceInformation))
                    {
                        // Release the connection this one replaces . . .
                        if (_cct != null) _cct.device.Close();
                        // Every later cashbox call goes through this wrapper around the opened HID
                        // device.
                        _cct = new ccTalk.clsCCTalk(hIDDevice);
                    }
                    else
                        _err.Add("Could not open CR5000 connection.");
                }
                else
                {
                    // Could not find hid
                    _err.Add("Could not connect to CR5000. (Could not find HID)");
                }
            }
            else
            {
                // No HID ins settings 
                _err.Add("Could not connect to CR5000. (No HID)");
            }
        }

        // Page is loaded  . . .
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // No connection . . .
            if (_cct == null)
            {
                // Shows all messages recorded by initComms, joined with spaces.
                MessageBox.Show(string.Join(" ", _err), Title);
                // Closing and returning here keeps the rest of the handler from using the null
                // connection.
                Close();
                return;
            }

            // Talk to cashbox . . .
            _cct.sendPoll();

            // Build contents . . .
            buildHopperContent();
            // Magazine rows are built from requestMagazineContents, whose values index into the
            // master coin list loaded in the constructor.
            buildMagazineContent();

            // Clear Dispense Register  . . .
            ClearDispense();
        }
        // Get Coin ID for hopper . . returns "......" if no ID . . .
        private string getHopperCoinID(ccTalk.peripheralTypes peripheralType, int hopperID)
        {
            // A hopper with a blank or whitespace-only extended ID gets six dots. Callers test for
            // a leading '.' to mean there is no usable coin.
            string hopperCoinID = string.Empty;

            // Get Currency Extended ID . . .
            hopperCoinID = _cct.getPeripheralHopperExtendedCoinID(peripheralType).Trim();
            if (hopperCoinID.Length == 0) hopperCoinID = "......";
            return hopperCoinID;
        }

        // Display hoppers . . .
        private void buildHopperContent()
        {
            // Rebuild comms . . .
            initComms();

            // Check if we have a cashbox present . . .
            if (_cct.sendPoll())
            {
                // Hopper 1 . . .
                if (_cct.isPeripheralDeviceFitted(ccTalk.peripheralTypes.HOPPER_1))
                {
                    // Sets up the row for a fitted hopper. The balance label is written only when
                    // the coin ID is real; for example, a balance of 37 gives " (0037)". btn_Click
                    // later parses that text back into the hopper's dispense limit.
                    btnH1.Visibility = lblHB1.Visibility = lblHX1.Visibility = lblHC1.Visibility = spHP1.Visibility = Visibility.Visible;
                    lblHC1.Content = getHopperCoinID(ccTalk.peripheralTypes.HOPPER_1, 1);

                    // Display Hopper Balance if coin ID is valid . . .
                    if (lblHC1.Content.ToString().Substring(0, 1) != ".")
                        lblHB1.Content = string.Format(" ({0:D4})", _cct.getHopperBalance(1));

                }
                else
                {
                    // Hidden rows are skipped by prepareHopperOut, which checks the button, and by
                    // CheckHopperForCoinIDMatch, which checks the coin label.
                    btnH1.Visibility = lblHB1.Visibility = lblHX1.Visibility = lblHC1.Visibility = spHP1.Visibility = Visibility.Hidden;
                }

                // Hopper 2 . . .
                if (_cct.isPeripheralDeviceFitted(ccTalk.peripheralTypes.HOPPER_2))
                {
                    // Hopper 2 uses the same row logic as hopper 1, with the controls numbered 2.
                    btnH2.Visibility = lblHB2.Visibility = lblHX2.Visibility = lblHC2.Visibility = spHP2.Visibility = Visibility.Visible;
                    lblHC2.Content = getHopperCoinID(ccTalk.peripheralTypes.HOPPER_2, 2);

                    // Display Hopper Balance if coin ID is valid . . .
                    if (lblHC2.Content.ToString().Substring(0, 1) != ".")
                        lblHB2.Content = string.Format(" ({0:D4})", _cct.getHopperBalance(2));
                }
                else
                {
                    btnH2.Visibility = lblHB2.Visibility = lblHX2.Visibility = lblHC2.Visibility = spHP2.Visibility = Visibility.Hidden;
                }
		
		        // Hopper 3 . . .
                if (_cct.isPeripheralDeviceFitted(ccTalk.peripheralTypes.HOPPER_3))
                {
                    // Hopper 3 uses the same row logic, with the controls numbered 3.
                    btnH3.Visibility = lblHB3.Visibility = lblHX3.Visibility = lblHC3.Visibility = spHP3.Visibility = Visibility.Visible;
                    lblHC3.Content = getHopperCoinID(ccTalk.peripheralTypes.HOPPER_3, 3);

                    // Display Hopper Balance if coin ID is valid . . .
                    if (lblHC3.Content.ToString().Substring(0, 1) != ".")
                        lblHB3.Content = string.Format(" ({0:D4})", _cct.getHopperBalance(3));
                }
                else
                {
                    btnH3.Visibility = lblHB3.Visibility = lblHX3.Visibility = lblHC3.Visibility = spHP3.Visibility = Visibility.Hidden;
                }

		        // Hopper 4 . . .
                if (_cct.isPeripheralDeviceFitted(ccTalk.peripheralTypes.HOPPER_4))
                {
                    // Hopper 4 uses the same row logic, with the controls numbered 4.
                    btnH4.Visibility = lblHB4.Visibility = lblHX4.Visibility = lblHC4.Visibility = spHP4.Visibility = Visibility.Visible;
                    lblHC4.Content = getHopperCoinID(ccTalk.peripheralTypes.HOPPER_4, 4);

                    // Display Hopper Balance if coin ID is valid . . .
                    if (lblHC4.Content.ToString().Substring(0, 1) != ".")
                        lblHB4.Content = string.Format(" ({0:D4})", _cct.getHopperBalance(4));
                }
                else
                {
                    btnH4.Visibility = lblHB4.Visibility = lblHX4.Visibility = lblHC4.Visibility = spHP4.Visibility = Visibility.Hidden;
                }
            }
        }

        // Partial Content Clear . . .
        private void ClearDispense()
        {
            // Resets the requested-count labels of all four hoppers and six magazines. The
            // dispensed-count labels lblHV are left as they are.
            for (int i = 1; i < 5; i++)
                ((Label)this.FindName(string.Format("lblHP{0}", i))).Content = "000";
            for (int i = 1; i < 7; i++)
                ((Label)this.FindName(string.Format("lblMP{0}", i))).Content = "000"; ;
        }
        // Display Magazine Content
        private void buildMagazineContent()
        {
            // Each entry describes one magazine. A value of 0x00, 0xFF or -1 gives a dotted
            // description, so that row is hidden; any other value v is a coin type shown as
            // _mcl[v-1]. If the array has fewer than six entries, the remaining magazines are
            // hidden.
            int[] coinLevel = _cct.requestMagazineContents();
            string magazineCoinDescription = string.Empty;

            for (int i = 0; i < 6; i++)
            {

                // The description starts dotted on every pass, so a magazine with no entry in the
                // array is hidden.
                magazineCoinDescription = "......";
                if (i < coinLevel.Length)
                {
                    if (coinLevel[i] == 0x00)
                        magazineCoinDescription = "......";
                    else if (coinLevel[i] == 0xff)
                        magazineCoinDescription = "......";
                    else if (coinLevel[i] == -1)
                        magazineCoinDescription = "......]";
                    else magazineCoinDescription = _mcl[coinLevel[i] - 1];
                }

                // A leading '.' marks a magazine with no coin. Visible rows store their coin type
                // in _mzl for prepareMagazineOut, and hidden rows store 0 so they can never be
                // requested.
                if (magazineCoinDescription.Substring(0, 1) != ".")
                { // Make Visible
                    ((Button)this.FindName(string.Format("btnM{0}", i + 1))).Visibility = ((Label)this.FindName(string.Format("lblMP{0}", i + 1))).Visibility = ((Label)this.FindName(string.Format("lblMC{0}", i + 1))).Visibility = ((StackPanel)this.FindName(string.Format("spMP{0}", i + 1))).Visibility = Visibility.Visible;
                    ((Label)this.FindName(string.Format("lblMC{0}", i + 1))).Content = magazineCoinDescription;
                    ((Label)this.FindName(string.Format("lblMP{0}", i + 1))).Content = "000";
                    _mzl[i] = coinLevel[i];
                }
                else
                { // Make Hidden
                    ((Button)this.FindName(string.Format("btnM{0}", i + 1))).Visibility = ((Label)this.FindName(string.Format("lblMP{0}", i + 1))).Visibility = ((Label)this.FindName(string.Format("lblMC{0}", i + 1))).Visibility = ((StackPanel)this.FindName(string.Format("spMP{0}", i + 1))).Visibility = Visibility.Hidden;
                    _mzl[i] = 0;
                }
            }
        }

        // Clear Button Pressed . . .
        private void btnClear_Click(object sender, RoutedEventArgs e)
        {
            ClearDispense();
        }

        // Exit Button Pressed . . .
        private void btnExit_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        // Dispense Button Pressed . . .
        private void btnDispense_Click(object sender, RoutedEventArgs e)
        {
            // Starts the whole chain; every later stage is reached through a completion handler.
            prepareHopperOut();
        }
        private void prepareHopperOut()
        {
            // If the money counters cannot be cleared, nothing is sent and the blind stays down.
            if (_cct.clearMoneyCounters())
            {
                // Holds a flat list of hopper-number and count pairs. For example, 5 coins from
                // hopper 1 and 2 from hopper 3 give {1,5,3,2}.
                List<int> hopperNumberAndLevelList = new List<int>();
                // A hopper is included only if its row is visible and its requested count is above
                // zero.
                if (btnH1.Visibility == Visibility.Visible && Convert.ToInt32(lblHP1.Content) > 0)
                {
                    hopperNumberAndLevelList.Add(1);
                    hopperNumberAndLevelList.Add(Convert.ToInt32(lblHP1.Content));
                }
                if (btnH2.Visibility == Visibility.Visible && Convert.ToInt32(lblHP2.Content) > 0)
                {
                    hopperNumberAndLevelList.Add(2);
                    hopperNumberAndLevelList.Add(Convert.ToInt32(lblHP2.Content));
                }
                if (btnH3.Visibility == Visibility.Visible && Convert.ToInt32(lblHP3.Content) > 0)
                {
                    hopperNumberAndLevelList.Add(3);
                    hopperNumberAndLevelList.Add(Convert.ToInt32(lblHP3.Content));
                }
                if (btnH4.Visibility == Visibility.Visible && Convert.ToInt32(lblHP4.Content) > 0)
                {
                    hopperNumberAndLevelList.Add(4);
                    hopperNumberAndLevelList.Add(Convert.ToInt32(lblHP4.Content));
                }

                // Clear dispense ID counters . . .
                for (int i = 0; i < 4; i++)
                {
                    // The counts have already been copied into the list, so both the requested and
                    // the dispensed labels can be zeroed. lblHV then starts at 000 and
                    // HopperCompleted adds to it.
                    Label lblHP = (Label)this.FindName(string.Format("lblHP{0}", i + 1));
                    Label lblHV = (Label)this.FindName(string.Format("lblHV{0}", i + 1));
                    lblHV.Content = lblHP.Content = "000";
                }
                // The blind covers the window until finishCashbox runs, or until a dispense
                // request fails.
                grdBlind.Visibility = Visibility.Visible;
                _bgw = new BackgroundWorker();
                _bgw.DoWork += new DoWorkEventHandler(HopperDoWork);
                _bgw.RunWorkerCompleted += new RunWorkerCompletedEventHandler(HopperCompleted);
                // With no hopper requested, the magazine stage starts at once and the hopper wait
                // is not run.
                if (hopperNumberAndLevelList.Count > 0)
                {
                    // Commence Dispense  . . .
                    if (_cct.dispenseFromHoppers(hopperNumberAndLevelList.ToArray()))
                        _bgw.RunWorkerAsync();
                    else
                        grdBlind.Visibility = Visibility.Hidden;
                }
                else
                    prepareMagazineOut();
            }
        }

        // Hopper Payout Completed . . .
        private void HopperCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Runs on the UI thread once the hopper wait returns, and pauses 250 ms before reading
            // the counters.
            System.Threading.Thread.Sleep(250);

            // Get number dispensed from cashbox . . .
            int[] coinsOutByType = _cct.requestCoinsOutByType();

            // Map amounts dispensed to Hopper ID's
            // Loop trough types
            for (int type = 0; type < coinsOutByType.Length; type++)
            {
                // Only coin types that have an entry in the master list are counted.
                if (coinsOutByType[type] > 0)
                {
                    if (_mcl.Count > type)
                    {
                        // Update Dispensed hopper ID's . . .
                        for (int hopper = 0; hopper < 4; hopper++)
                        {
                            // Every visible hopper whose coin ID matches this type is credited.
                            // For example, 4 coins of a type matching lblHC2 turn lblHV2 from
                            // "000" into "004".
                            if (CheckHopperForCoinIDMatch((Label)this.FindName(string.Format("lblHC{0}",hopper + 1)), _mcl[type]))
                            {
                                Label lblHV = (Label)this.FindName(string.Format("lblHV{0}", hopper + 1));
                                lblHV.Content = string.Format("{0:D3}", Convert.ToInt32(lblHV.Content) + coinsOutByType[type]);
                            }
                        }
                    }
                }
            }
            // The magazine stage always follows, whether or not any coins matched a hopper.
            prepareMagazineOut();
        }

        // Hopper BacgroundWorker . . .
        private void HopperDoWork(object sender, DoWorkEventArgs e)
        {
            // Runs on the worker thread. It reads the activity register every 200 ms while the
            // transfer belt runs and no fault is flagged, for at most 30 s. If the belt is not
            // running at the first read, it returns at once.
            DateTime timeOut = DateTime.Now.AddSeconds(30);
            ccTalk.ccTalkActivityRegister cashboxActivity = _cct.getActivityRegister();
            while ((cashboxActivity.transferBeltRunning) &&
                    !(cashboxActivity.faultCondition) &&
                    DateTime.Now < timeOut)
            {
                System.Threading.Thread.Sleep(200);
                cashboxActivity = _cct.getActivityRegister();
            }
        }

        private void prepareMagazineOut()
        {
            // Each index is one magazine. Its value is the coin type from _mzl when the row is
            // visible and its counter is above zero, otherwise 0. For example, if magazine 2 holds
            // type 7 and shows "001", the array is {0,7,0,0,0,0}.
            int[] magazineNumberAndLevel = new int[6];

            if (btnM1.Visibility == Visibility.Visible && Convert.ToInt32(lblMP1.Content) > 0)
                magazineNumberAndLevel[0] = _mzl[0];
            else
                magazineNumberAndLevel[0] = 0;
            if (btnM2.Visibility == Visibility.Visible && Convert.ToInt32(lblMP2.Content) > 0)
                magazineNumberAndLevel[1] = _mzl[1];
            else
                magazineNumberAndLevel[1] = 0;
            if (btnM3.Visibility == Visibility.Visible && Convert.ToInt32(lblMP3.Content) > 0)
                magazineNumberAndLevel[2] = _mzl[2];
            else
                magazineNumberAndLevel[2] = 0;
            if (btnM4.Visibility == Visibility.Visible && Convert.ToInt32(lblMP4.Content) > 0)
                magazineNumberAndLevel[3] = _mzl[3];
            else
                magazineNumberAndLevel[3] = 0;
            if (btnM5.Visibility == Visibility.Visible && Convert.ToInt32(lblMP5.Content) > 0)
                magazineNumberAndLevel[4] = _mzl[4];
            else
                magazineNumberAndLevel[4] = 0;
            if (btnM6.Visibility == Visibility.Visible && Convert.ToInt32(lblMP6.Content) > 0)
                magazineNumberAndLevel[5] = _mzl[5];
            else
                magazineNumberAndLevel[5] = 0;

            // Commence Dispense  . . .
            _bgw = new BackgroundWorker();
            // The new worker replaces the hopper worker in _bgw.
            _bgw.DoWork += new DoWorkEventHandler(MagazineDoWork);
            _bgw.RunWorkerCompleted += new RunWorkerCompletedEventHandler(MagazineCompleted);

            // The array is sent even when every entry is 0. If the call returns false, the blind
            // is lifted and the chain stops.
            if (_cct.dispenseFromMagazine(magazineNumberAndLevel))
                _bgw.RunWorkerAsync();
            else
                grdBlind.Visibility = Visibility.Hidden;

        }
        // Magazine Payout Completed . . .
        private void MagazineCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Runs on the UI thread. The counters were cleared only at the start of the chain, so
            // the counts read below include the hopper coins as well.
            System.Threading.Thread.Sleep(250);
            string dispenseCounts = string.Empty;

            // Report coins dispensed from the magazines . . .
            if (_cct.sendPoll())
            {
                int[] coinsOutByType = _cct.requestCoinsOutByType();
                // A coin type that matches any visible hopper's coin ID is treated as a hopper
                // coin and left out, so the report lists only the other types.
                bool isHopperCoin = false;
                // Map amounts dispensed to Hopper ID's
                // Loop trough types
                for (int type = 0; type < coinsOutByType.Length; type++)
                {
                    if (coinsOutByType[type] > 0)
                    {
                        if (_mcl.Count > type)
                        {
                            // Identify if coin is from hopper . . .
                            isHopperCoin = false;
                            for (int hopper = 0; hopper < 4; hopper++)
                            {
                                if (CheckHopperForCoinIDMatch(((Label)this.FindName(string.Format("lblHC{0}", hopper + 1))), _mcl[type] ))
                                    isHopperCoin = true;
                            }

                            // Each reported type adds its master-list ID, " x ", a two-digit count
                            // and " ,". A count of 3 gives " x 03 ,".
                            if (!(isHopperCoin))
                                dispenseCounts += string.Format("{0} x {1:D2} ,", _mcl[type], coinsOutByType[type]);
                        }
                    }
                }
                // Trimming the last two characters removes the trailing " ," from the last entry.
                if (dispenseCounts.Length == 0)
                    lblPrevMagPayout.Content = string.Format("Last Magazine Payout: None");
                else
                    lblPrevMagPayout.Content = string.Format("Last Magazine Payout: {0}", dispenseCounts.Substring(0, dispenseCounts.Length - 2));
            }
            System.Threading.Thread.Sleep(10);
            // The prime step runs whether or not the poll above succeeded.
            primeMagazine();
        }

        // Check hopper for coin id match . . .
        private bool CheckHopperForCoinIDMatch(Label hopperCoinIDLabel, string coinID)
        {
            // Compares the first five characters of the label text and of the coin ID, so both
            // must have at least five characters. The dotted placeholder has six.
            bool isHopperCoin = false;

            // Identify if coin is from hopper . . .
            if (hopperCoinIDLabel.Visibility == Visibility.Visible)
            {
                if (hopperCoinIDLabel.Content.ToString().Substring(0, 5) == coinID.Substring(0, 5))
                    isHopperCoin = true;
            }
            return isHopperCoin;
        }

        // Magazine BacgroundWorker . . .
        private void MagazineDoWork(object sender, DoWorkEventArgs e)
        {
            // Uses the same 200 ms polling, belt and fault test and 30 s limit as the hopper wait.
            DateTime timeOut = DateTime.Now.AddSeconds(30);
            ccTalk.ccTalkActivityRegister cashboxActivity = _cct.getActivityRegister();
            while ((cashboxActivity.transferBeltRunning) &&
                    !(cashboxActivity.faultCondition) &&
                    DateTime.Now < timeOut)
            {
                System.Threading.Thread.Sleep(200);
                cashboxActivity = _cct.getActivityRegister();
            }
        }


        // Up/Down Arrow Pressed on dispense controls . . .
        private void btn_Click(object sender, RoutedEventArgs e)
        {
            // Identify hopper/magazine via tagname . . .
            string hopperMagazine = ((Button)sender).Tag.ToString();
            // The button Tag must be two characters: 'H' or 'M' followed by the row number. "H2"
            // picks lblHP2 as the counter and lblHB2 as the limit; any other length is ignored.
            if (hopperMagazine.Length == 2)
            {
                // Identify dispense Label . . .
                string cH1 = hopperMagazine.Substring(0, 1);
                string cH2 = hopperMagazine.Substring(1, 1);
                Label lblDisplay = (Label)this.FindName(string.Format("lbl{0}P{1}", cH1, cH2));
                int iDisplay = Convert.ToInt32(lblDisplay.Content);
                if (cH1 == "H")
                {
                    // Get hopper limit
                    Label lblLimit = (Label)this.FindName(string.Format("lbl{0}B{1}", cH1, cH2));
                    // Turns the balance text back into a number. " (0037)" is trimmed to "(0037)",
                    // and Substring(1, 6-2) gives "0037", which is 37, so a hopper counter never
                    // rises past its balance.
                    int iLimit = Convert.ToInt32(lblLimit.Content.ToString().Trim().Substring(1, lblLimit.Content.ToString().Trim().Length - 2));
                    if (iDisplay + 1 <= iLimit)
                        ++iDisplay;
                }
                else if (cH1 == "M")
                {
                    // A magazine counter can only go from 0 to 1, so the magazine request picks a
                    // magazine rather than a number of coins.
                    if (Convert.ToInt32(lblDisplay.Content) == 0)
                    {
                        iDisplay = Convert.ToInt32(lblDisplay.Content) + 1;
                    }
                }
                // The counter is always written back as three digits, the same form ClearDispense
                // uses.
                lblDisplay.Content = iDisplay.ToString("D3");
            }
        }


        /// <summary>
        /// Called from MagazineCompleted as the last stage that talks to the cashbox.
        /// </summary>
        private void primeMagazine()
        {
            // If the poll fails, no worker starts, so finishCashbox does not run and the rows are
            // not rebuilt.
            if (_cct.sendPoll())
            {
                grdBlind.Visibility = Visibility.Visible;

                // Execute Prime Magazine . . .
                _cct.primeMagazine();


                // Loop while active . . .
                _bgw = new BackgroundWorker();
                _bgw.DoWork += new DoWorkEventHandler(monitorCashbox);
                _bgw.RunWorkerCompleted += new RunWorkerCompletedEventHandler(finishCashbox);
                // monitorCashbox runs on a worker thread, and finishCashbox runs on the UI thread
                // once it returns.
                _bgw.RunWorkerAsync();
            }
        }

        // Dispense counters will not be updated in display till this reports back . . .
        private void monitorCashbox(object sender, DoWorkEventArgs e)
        {
            // The first loop waits up to 1 s for the internal operation to report it has started,
            // so a prime that has not begun yet is not taken as finished. The loops read the
            // register back to back with no pause.
            DateTime timeOut = DateTime.Now;
            ccTalk.ccTalkActivityRegister cashboxActivity;

            do
            {
                cashboxActivity = _cct.getActivityRegister();
            }
            while (!cashboxActivity.internalOperationExecuting && (DateTime.Now - timeOut).TotalSeconds < 1);

            timeOut = DateTime.Now;
            // The second loop waits, up to 60 s, while either the internal operation or the active
            // cashbox belt is still running.
            do
            {
                cashboxActivity = _cct.getActivityRegister();
            }
            while ((cashboxActivity.internalOperationExecuting || cashboxActivity.activeCashboxBeltRunning) &&
                    (DateTime.Now - timeOut).TotalSeconds < 60);
        }

        private void finishCashbox(object sender, RunWorkerCompletedEventArgs e)
        {
            // After a 1 s pause, both sets of rows are rebuilt from fresh cashbox data.
            // buildHopperContent also reopens the connection.
            System.Threading.Thread.Sleep(1000);
            // Visible magazine counters go back to "000", while the hopper dispensed counts in
            // lblHV stay on screen.
            buildMagazineContent();
            buildHopperContent();
            // Clears the worker that ended the chain; the next Dispense creates a new one.
            _bgw.Dispose();
            _bgw = null;
            grdBlind.Visibility = Visibility.Hidden;
        }


        //------------------------------------------------------------------------------------------------
        //------------------------------------------------------------------------------------------------
        // Asigns the products specific colour  . . !
        //------------------------------------------------------------------------------------------------
        // Returns the product-specific style . . .
        private string getProductSpecificStyle(string styleBase)
        {
            // Builds a resource key by adding a colour to the base name. For example, "inputLabel"
            // becomes "inputLabelYellow" for CR6000, and any product not listed gets Green.
            string colour = "Green";
            switch (_productName)
            {
                case "CR5000":
                    colour = "Green";
                    break;

                case "CR6000":
                    colour = "Yellow";
                    break;
            }
            return string.Format("{0}{1}", styleBase, colour);
        }

        private string getProductSpecificColorBrush()
        {
            // Returns a whole brush key. Any product other than CR6000 gets CR5000Green.
            string colour = "CR5000Green";
            switch (_productName)
            {
                case "CR5000":
                    colour = "CR5000Green";
                    break;

                case "CR6000":
                    colour = "CR6000Yellow";
                    break;
            }
            return colour;

        }
        private void AssignProductStyle()
        {
            //------------------------------------------------------------------------------------------------
            // Assign Product Styles
            //------------------------------------------------------------------------------------------------

            // Assign Hopper Styles --------------------------
            Style inputLabel = (Style)Application.Current.Resources[getProductSpecificStyle("inputLabel")];
            // The same product style goes on every hopper coin, requested and dispensed label.
            lblHC1.Style = lblHC2.Style = lblHC3.Style = lblHC4.Style = inputLabel;
            lblHP1.Style = lblHP2.Style = lblHP3.Style = lblHP4.Style = inputLabel;
            lblHV1.Style = lblHV2.Style = lblHV3.Style = lblHV4.Style = inputLabel;

            // Assign Magazine Styles ------------------------
            lblMC1.Style = lblMC2.Style = lblMC3.Style = lblMC4.Style = lblMC5.Style = lblMC6.Style = inputLabel;
            // The magazine coin and counter labels share that style too.
            lblMP1.Style = lblMP2.Style = lblMP3.Style = lblMP4.Style = lblMP5.Style = lblMP6.Style = inputLabel;

            // Assign Throber Colour -------------------------
            Ellipse C0 = this.cpbThrobber.C0;
            // Each of the nine throbber ellipses is read so they can all be given one brush.
            Ellipse C1 = this.cpbThrobber.C1;
            Ellipse C2 = this.cpbThrobber.C2;
            Ellipse C3 = this.cpbThrobber.C3;
            Ellipse C4 = this.cpbThrobber.C4;
            Ellipse C5 = this.cpbThrobber.C5;
            Ellipse C6 = this.cpbThrobber.C6;
            Ellipse C7 = this.cpbThrobber.C7;
            Ellipse C8 = this.cpbThrobber.C8;

            // All nine ellipses are filled with the product brush from the application resources.
            C8.Fill = C7.Fill = C6.Fill = C5.Fill = C4.Fill = C3.Fill = C2.Fill = C1.Fill = C0.Fill = (Brush)Application.Current.Resources[getProductSpecificColorBrush()];
            //------------------------------------------------------------------------------------------------

            this.Title = string.Format("{0} Direct Payout Control", this._productName);

        }
    }
}
