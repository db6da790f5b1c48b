using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Collections.Generic;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.ComponentModel;
using ccTalk;
using System.Timers;
using System.Text;
using System.IO;

namespace CR5000ControlWPF
{
    /// <summary>
    /// Interaction logic for CR5000Demo.xaml
    /// </summary>
    public partial class CR5000Demo : Window
    {
        /// <summary>
        /// One timer serves whichever phase is running: money in, money out, or waiting for the
        /// payout to finish. While it exists and is enabled, a transaction is in progress, and the
        /// keypad buttons and a second Start are ignored.
        /// </summary>
        private DispatcherTimer _tmr = new DispatcherTimer();
        /// <summary>
        /// Stays null when initComms cannot open the device. Window_Loaded then shows the gathered
        /// errors and closes the window.
        /// </summary>
        private clsCCTalk _cct = null;
        /// <summary>
        /// Messages build up across every initComms call and are joined with spaces for display.
        /// </summary>
        private List<string> _err = new List<string>();
        /// <summary>
        /// The target is in major units as typed, such as 1.50, while device counts are in
        /// hundredths, so comparisons multiply it by 100. While it is above zero, Cancel treats the
        /// running timer as the money-in phase.
        /// </summary>
        private decimal _tgt = 0;
        /// <summary>
        /// Change due in hundredths. For example, a target of 1.50 and 200 paid in gives 50.
        /// </summary>
        private int _chg = 0;
        /// <summary>
        /// Names for coin types 1 to 32, where index = coin type - 1. Per-type counts and magazine
        /// slot values both index into it that way.
        /// </summary>
        private List<string> _mcl = new List<string>();
        /// <summary>
        /// Set in mode B after money in when change is due. The next Start/Return then pays the
        /// change instead of starting a new transaction.
        /// </summary>
        private bool OutOnly = false;
        /// <summary>
        /// Set on the tick where the target is first reached. The stop happens on the following
        /// tick.
        /// </summary>
        private bool _exitIn = false;
        /// <summary>
        /// Only one background job (prime, bulk fill or purge) is tracked at a time. The busy
        /// overlay keeps the operator from starting another.
        /// </summary>
        private BackgroundWorker _bgw;

        // ############################################################################
        // *** BOOTING ROUTINES
        // ############################################################################
        public CR5000Demo()
        {
            InitializeComponent();
            this.KeyDown += onButtonPress;
            initComms();
            
            // Coin type IDs are 1-based, so entry ii holds type ii + 1.
            if (_cct != null)
                for (int ii = 0; ii < 32; ii++)
                    _mcl.Add(_cct.requestMasterCoinListID(ii + 1));

            // Typed digits are appended to this label, so it must start empty.
            lblCost.Content = string.Empty;
        }
        
        // ############################################################################
        // *** ONLINE INITIALIZATION ROUTINES
        // ############################################################################
        ///<Summary>This method will attempt to connect to a CR5000 through the HID
        ///layer using the Serial Number stored in the Application Settings.
        ///If it fails, it will add an error message to the list</Summary> 
        private void initComms()
        {
            // Pick up the serial number stored in the Settings
            if (Properties.Settings.Default.lastDeviceSerialNumber != string.Empty)
            {
                // Attempt to create a new ccTalk comms channel to the serial number...
                HID.HIDDeviceInfo info = ccTalk.clsCCTalkSupport.getDeviceBySerialNumber(Properties.Settings.Default.lastDeviceSerialNumber);

                // If we have found at least one device, then try to get access to the HID comms
                if (info != null)
                {
                    HID.HIDDevice newDevice = new HID.HIDDevice();
                    // The old connection is closed only once the new device has opened. A failed
                    // reconnect leaves the current one in use.
                    if (newDevice.Open(info))
                    {
                        // Release the connection this one replaces
                        if (_cct != null) _cct.device.Close();
                        _cct = new ccTalk.clsCCTalk(newDevice);
                    }
                    else _err.Add("Could not open CR5000 connection.");
                }
                else
                {
                    // Failed to find a HID
                    _err.Add("Could not connect to CR5000. (Could not find HID)");
                }
            }
            else
            {
                // Failed to find the serial number
                _err.Add("Could not connect to CR5000. (No HID)");
            }
        }

        ///<Summary>Handle the press of one of the GUI input buttons on the enqueued pay screen by calling
        ///handleButtonPress() to process the button press</Summary> 
        private void btnIn_Click(object sender, RoutedEventArgs e)
        {
            brdPurgeOptions.Visibility = Visibility.Hidden;
            bool isIdle = true;
            // Keypad buttons are ignored while a transaction timer runs.
            if (_tmr != null) if (_tmr.IsEnabled) isIdle = false;

            if (isIdle)
            {
                Button inBtn = (Button)sender;
                // Characters 5 and 6 of the button name carry its code, such as "07" for 7 or "10"
                // for the decimal point. Every keypad button name must follow that layout or
                // Convert throws.
                handleButtonPress(Convert.ToInt32(inBtn.Name.Substring(5, 2)));
            }
        }

        /// <summary>
        /// Keys map to the same codes as the keypad buttons: 0 to 9 are digits, 10 is the point, 11
        /// clears and 12 deletes the last character. Return acts as the Start button.
        /// </summary>
        private void onButtonPress(object sender, System.Windows.Input.KeyEventArgs e)
        {
            switch (e.Key)
            {
                case Key.Back: 
                    handleButtonPress(12);
                    break;
                case Key.Delete:
                    handleButtonPress(11);
                    break;
                case Key.Decimal:
                    handleButtonPress(10);
                    break;
                case Key.D0:
                    handleButtonPress(0);
                    break;
                case Key.D1:
                    handleButtonPress(1);
                    break;
                case Key.D2:
                    handleButtonPress(2);
                    break;
                case Key.D3:
                    handleButtonPress(3);
                    break;
                case Key.D4:
                    handleButtonPress(4);
                    break;
                case Key.D5:
                    handleButtonPress(5);
                    break;
                case Key.D6:
                    handleButtonPress(6);
                    break;
                case Key.D7:
                    handleButtonPress(7);
                    break;
                case Key.D8:
                    handleButtonPress(8);
                    break;
                case Key.D9:
                    handleButtonPress(9);
                    break;
                case Key.NumPad0:
                    handleButtonPress(0);
                    break;
                case Key.NumPad1:
                    handleButtonPress(1);
                    break;
                case Key.NumPad2:
                    handleButtonPress(2);
                    break;
                case Key.NumPad3:
                    handleButtonPress(3);
                    break;
                case Key.NumPad4:
                    handleButtonPress(4);
                    break;
                case Key.NumPad5:
                    handleButtonPress(5);
                    break;
                case Key.NumPad6:
                    handleButtonPress(6);
                    break;
                case Key.NumPad7:
                    handleButtonPress(7);
                    break;
                case Key.NumPad8:
                    handleButtonPress(8);
                    break;
                case Key.NumPad9:
                    handleButtonPress(9);
                    break;
                case Key.Return:
                    btnProcess_Click(sender, e);
                    break;
            }

            int nk = -1;
            if (int.TryParse(e.Key.ToString(), out nk))
            {
                if (nk >= 0 && !(nk > 9))
                    handleButtonPress(nk);
            }
        }

        /// <summary>
        /// Nothing is validated here. beginProcess parses the text, and anything that does not
        /// parse starts no transaction.
        /// </summary>
        private void handleButtonPress(int value)
        {
            if (value < 10)
            {
                lblCost.Content += value.ToString();
            }
            else
            {
                switch (value)
                {
                    case 10:
                        lblCost.Content += ".";
                        break;
                    case 11:
                        lblCost.Content = string.Empty;
                        break;
                    case 12:
                        // Guards Substring against a negative length on an empty label.
                        if (lblCost.Content.ToString().Length > 0)
                            lblCost.Content = lblCost.Content.ToString().Substring(0, lblCost.Content.ToString().Length - 1);
                        break;
                }
            }
        }

        private void btnProcess_Click(object sender, RoutedEventArgs e)
        {
            // In mode B the same button first starts money in, then pays out the change.
            if (!OutOnly)
                beginProcess();
            else
                prepareMoneyOutTransaction();
        }

        private void beginProcess()
        {
            // A transaction is already running
            if (_tmr != null && _tmr.IsEnabled) return;

            // Reset all per-transaction state and displays before checking the typed amount.
            brdPurgeOptions.Visibility = Visibility.Hidden;
            _tgt = 0;
            _chg = 0;

            lblChange.Content = lblPaid.Content = "0.00";
            imgTResult.Visibility = Visibility.Hidden;

            // A flag left over from the previous run would make the first tick stop the new
            // transaction at once.
            if (_exitIn) _exitIn = false;

            lstCashIn.Items.Clear(); lstCashOut.Items.Clear();

            if (lblCost.Content.ToString().Length > 0)
            {
                // A failed parse sets the target to 0 and nothing starts. The label keeps the text
                // that failed.
                if (decimal.TryParse(lblCost.Content.ToString(), out _tgt))
                {
                    // Normalises the display, such as "1.5" to "1.50".
                    lblCost.Content = _tgt.ToString("0.00");
                
                    // Each step must succeed before the next. Counters are zeroed so
                    // requestMoneyIn counts only this transaction, and only then is acceptance
                    // enabled. Any failure silently leaves the screen idle.
                    if (_cct.sendPoll())
                    {
                        if (_cct.clearMoneyCounters())
                        {
                            if (_cct.modifyInhibitStatus(true))
                            {
                                // Change the transaction icon for display
                                imgTrIN.Source = new BitmapImage(new Uri("pack://application:,,,/Resources/t32inon.png"));
                                imgTrOUT.Source = new BitmapImage(new Uri("pack://application:,,,/Resources/t32outoff.png"));

                                // A fresh timer polls money in every 100 ms.
                                _tmr = new DispatcherTimer();
                                _tmr.Tick+=new EventHandler(monitorMoneyIn);
                                _tmr.Interval = new TimeSpan(0, 0, 0, 0, 100);
                                _tmr.Start();
                            }
                        }
                    }
                }
            }
        }
        
        private void monitorMoneyIn(object sender, EventArgs e)
        {
            // The ccTalkActivityRegister class is a custom class that holds helper methods
            // and runs on top of the raw reply message. The class can provide a lot of
            // simplified status messages @see ccTalkActivityRegister.cs
            ccTalkActivityRegister activity = _cct.getActivityRegister();

            // While a fault is reported or nothing is being accepted, the tick does nothing and
            // the timer keeps running.
            if (activity.processingMoneyIn && !activity.faultCondition)
            {
                // The money-in status can be taken at any time during the 
                // money in process. Use this method to get the ongoing total 
                // for client requirements (e.g. display value, visualise coins)
                int moneyIn = _cct.requestMoneyIn();

                // For ease of displaying the immediate balance, we convert the
                // raw values into a decimal and give the display some formatting
                lblPaid.Content = (Convert.ToDecimal(moneyIn) / 100).ToString("0.00");

                // Checked before the flag is set, so the stop comes one tick (100 ms) after the
                // target is met. The paid total is read once more before stopping.
                if (_exitIn)
                {
                    _tmr.Stop();
                    stopInTransaction(false);
                }

                // Compared in hundredths: a target of 1.50 needs moneyIn of 150 or more.
                if (moneyIn >= _tgt * 100)
                    _exitIn = true;
            }
        }

        private void monitorMoneyOut(object sender, EventArgs e)
        {
            ccTalkActivityRegister activity = _cct.getActivityRegister();

            // Only keep running while we are processing a money out event, else the
            // transaction has probably been stopped
            if (!activity.processingMoneyOut && !activity.faultCondition)
                stopOutTransaction(false);
            else
                lblChange.Content = (Convert.ToDecimal(_cct.requestMoneyOut()) / 100).ToString("0.00");
        }

        private void stopInTransaction(bool isForced)
        {
            // Re-enabled at the end of this method on every path.
            btnCancel.IsEnabled = false;   // Ensure the GUI can't ask to cancel while we decide where to go next...

            // We want to stop the money in clock
            if (_tmr.IsEnabled)
            {
                _tmr.Stop();
                // Cleared so btnIn_Click and beginProcess see the screen as idle.
                _tmr = null;
            }

            // We want to close the NV and disable all coin acceptors
            _cct.modifyInhibitStatus(false);

            // If the user hasn't asked to forcibly cancel the transaction...
            int moneyIn = _cct.requestMoneyIn();
 
            // Example: target 1.50 and 200 in gives change of 50, shown as 0.50.
            if (!isForced && moneyIn >= _tgt * 100)
            {
                // Calculate the change and output to GUI
                _chg = moneyIn - (int)(_tgt * 100);
                lblChange.Content = (Convert.ToDecimal(_chg) / 100).ToString("0.00");
                // With the target at zero, a Cancel during the payout goes to stopOutTransaction.
                _tgt = 0;

                // Wait for the activity register to cease entering money...
                ccTalkActivityRegister activity;
                // Spins on the UI thread with no time limit until the acceptor reports it has
                // finished taking money.
                do
                {
                    activity = _cct.getActivityRegister();
                } while (activity.processingMoneyIn || activity.internalOperationExecuting);

                // Now spit out the change, if theres any due
                if (_chg > 0)
                {
                    // Do we want to download the money before we start to return the change?
                    if (radModeA.IsChecked == true)
                        prepareMoneyOutTransaction();
                    else
                    {
                        // List only the money that needs to go. We skip the 'running' tally
                        // which will mirror what is shown on the exit transaction tally in
                        // transaction mode A
                        updateCashInList();
                       
                        // Prepare the start button for its second role
                        btnStartCont.Content = "Cont.";
                        // The next Start/Return goes to prepareMoneyOutTransaction.
                        OutOnly = true;
                    }
                }
                else
                {
                    // No change transaction, therefore got exactly requested amount
                    imgTResult.Source = new BitmapImage(new Uri("pack://application:,,,/Resources/transaction48good.png"));
                    imgTResult.Visibility = Visibility.Visible;

                    // Change the transaction icon for display
                    imgTrIN.Source = new BitmapImage(new Uri("pack://application:,,,/Resources/t32inoff.png"));
                    imgTrOUT.Source = new BitmapImage(new Uri("pack://application:,,,/Resources/t32outoff.png"));

                    // Transaction complete... do final work
                    updateCashInList();
                    buildMagazineAndHopperContent();
                }
            }
            else if (isForced && moneyIn > 0)
            {
                // Transaction was forcibly stopped, but we have some coins in the bucket,
                // so have to refund them before we can do any other work
                _chg = moneyIn;
                // On a forced stop, everything paid in is refunded as change.
                lblChange.Content = (Convert.ToDecimal(_chg) / 100).ToString("0.00");
                _tgt = 0;

                // Wait for the activity register to cease entering money...
                ccTalkActivityRegister activity;
                do
                {
                    activity = _cct.getActivityRegister();
                } while (activity.processingMoneyIn || activity.internalOperationExecuting);

                // Counters are zeroed so the money-out count covers only this refund.
                if (_cct.clearMoneyCounters())
                {
                    if (_cct.requestPayOut(_chg))
                    {
                        // Change the transaction icon for display
                        imgTrIN.Source = new BitmapImage(new Uri("pack://application:,,,/Resources/t32inoff.png"));
                        imgTrOUT.Source = new BitmapImage(new Uri("pack://application:,,,/Resources/t32outon.png"));

                        _tmr = new DispatcherTimer();
                        _tmr.Tick += new EventHandler(monitorMoneyOut);
                        // Payout progress is polled every 500 ms.
                        _tmr.Interval = new TimeSpan(0, 0, 0, 0, 500);
                        _tmr.Start();
                    }
                }
            }
            else
            {
                // Change the transaction icon for display
                imgTrIN.Source = new BitmapImage(new Uri("pack://application:,,,/Resources/t32inoff.png"));
                // Reached when a forced stop has nothing to refund, or when a normal stop is short
                // of the target. Only the icons are reset.
                imgTrOUT.Source = new BitmapImage(new Uri("pack://application:,,,/Resources/t32outoff.png"));
            }

            btnCancel.IsEnabled = true;
        }
        
        private void prepareMoneyOutTransaction()
        {
            // Cleared first, so the next Start begins a new transaction whatever happens below.
            OutOnly = false;

            if (_cct.clearMoneyCounters())
            {
                if (_chg > 0)
                {
                    if (_cct.requestPayOut(_chg))
                    {
                        // To prevent the 'completion timer' from thinking the transaction
                        // is already over, we need to ensure the VMC end activity register
                        // has the updated value
                        ccTalkActivityRegister activity = _cct.getActivityRegister();
                        // Waits at most 1 s for the device to report the payout. After that the
                        // timer starts regardless.
                        DateTime waitTil = DateTime.Now.AddMilliseconds(1000);

                        do
                        {
                            activity = _cct.getActivityRegister();
                        } while (!activity.processingMoneyOut && DateTime.Now < waitTil);

                        // Change the transaction icon for display
                        imgTrIN.Source = new BitmapImage(new Uri("pack://application:,,,/Resources/t32inoff.png"));
                        imgTrOUT.Source = new BitmapImage(new Uri("pack://application:,,,/Resources/t32outon.png"));

                        _tmr = new DispatcherTimer();
                        _tmr.Tick += new EventHandler(monitorMoneyOut);
                        _tmr.Interval = new TimeSpan(0, 0, 0, 0, 500);
                        _tmr.Start();
                    }
                }
            }
        }

        private void stopOutTransaction(bool isForced)
        {
            // Reached from the money-out tick or from Cancel. Either way the timer must stop
            // before the blocking wait below.
            if (_tmr.IsEnabled) _tmr.Stop();

            ccTalkActivityRegister activity = _cct.getActivityRegister();

            // Wait for the activity register to change...
            do
            {
                // Blocks the UI thread with no time limit until the device stops paying out.
                activity = _cct.getActivityRegister();
            } while (activity.processingMoneyOut);

            int moneyOut = 0;

            // Some coins may have been missed in our calculation, so get the bucket
            // value one more time and display the total...
            moneyOut = _cct.requestMoneyOut();
            moneyOut = _cct.requestMoneyOut();
            displayMoneyOut(moneyOut);

            if (isForced)
            {
                imgTResult.Source = new BitmapImage(new Uri("pack://application:,,,/Resources/transaction48fail.png"));
                imgTResult.Visibility = Visibility.Visible;
            }
            else
            {
                // Success means exactly the change due, in hundredths. Paying out more or less is
                // shown as a failure.
                if (moneyOut == _chg)
                    imgTResult.Source = new BitmapImage(new Uri("pack://application:,,,/Resources/transaction48good.png"));
                else
                    imgTResult.Source = new BitmapImage(new Uri("pack://application:,,,/Resources/transaction48fail.png"));

                imgTResult.Visibility = Visibility.Visible;
            }

            // Change the transaction icon for display
            imgTrIN.Source = new BitmapImage(new Uri("pack://application:,,,/Resources/t32inoff.png"));
            imgTrOUT.Source = new BitmapImage(new Uri("pack://application:,,,/Resources/t32outoff.png"));

            updateCashInList();

            // The count can still be one coin behind. This timer refreshes the cash-out list and
            // hopper levels once the device is idle.
            if (moneyOut > 0)
            {
                // Once the last coin has returned, the transaction is over. The bucket may be out by
                // one coin, so we put this in as insurance
                _tmr = new DispatcherTimer();
                _tmr.Tick += new EventHandler(monitorPayOutComplete);
                _tmr.Interval = new TimeSpan(0, 0, 0, 0, 500);
                _tmr.Start();
            }

            // Restores the label that mode B changed to "Cont.".
            btnStartCont.Content = "Start";
        }

        private void monitorPayOutComplete(object sender, EventArgs e)
        {
            ccTalkActivityRegister activity = _cct.getActivityRegister();

            // Wait until we've finished moving money and update the last coins that have been given
            // out. When we are idle, we can stop the timer, as the transaction is now over
            if (!activity.processingMoneyIn && !activity.processingMoneyOut && !activity.faultCondition)
            {
                // Runs only once no money is moving and no fault is reported. A fault keeps it
                // polling.
                _tmr.Stop();
                _tmr = null;

                updateCashOutList();
                buildMagazineAndHopperContent();
            }
        }
        
        private void displayMoneyOut(int moneyOut)
        {
            // Hundredths to display units: 150 shows as "1.50".
            lblChange.Content = ((decimal)moneyOut / 100).ToString("0.00");
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            brdPurgeOptions.Visibility = Visibility.Hidden;
            if (_tmr != null)
            {
                // If the transaction is running
                if (_tmr.IsEnabled)
                {
                    // The target is above zero only during money in, because stopInTransaction
                    // zeroes it before any payout.
                    if (_tgt > 0)
                        stopInTransaction(true);
                    else
                        stopOutTransaction(true);
                }
            }
        }

        private void btnExit_Click(object sender, RoutedEventArgs e)
        {
            brdPurgeOptions.Visibility = Visibility.Hidden;
            Close();
        }

        private void Window_Unloaded(object sender, RoutedEventArgs e)
        {
            if (_tmr != null)
            {
                // Stops further ticks from reaching the device after the window has gone.
                _tmr.Stop();
                _tmr = null;
            }
        }

        private void updateCashInList()
        {
            lstCashIn.Items.Clear();

            if (_cct.sendPoll())
            {
                // How many coins at each of the 32 types IN BUCKET?
                int[] coinsByType = _cct.requestCoinsInByType();

                // Add all non-zero coins to the cash in list...
                for (int ii = 0; ii < coinsByType.Length; ii++)
                {
                    if (coinsByType[ii] > 0)
                        lstCashIn.Items.Add(buildListBoxItem(string.Format("{0:D2} x {1}", coinsByType[ii], _mcl[ii]), "listBoxItemGreen"));
                }
            }
        }

        private void updateCashOutList()
        {
            if (_cct.sendPoll())
            {
                // How many coins at each of the 32 types have been dispensed TO USER?
                int[] coinsByType = _cct.requestCoinsOutByType();

                // Add all non-zero coins to the cash out list...
                for (int ii = 0; ii < coinsByType.Length; ii++)
                {
                    if (coinsByType[ii] > 0)
                        lstCashOut.Items.Add(buildListBoxItem(string.Format("{0:D2} x {1}", coinsByType[ii], _mcl[ii]), "listBoxItemGreen"));
                }
            }
        }

        private ListBoxItem buildListBoxItem(string content, string stylename = "listBoxItemLight")
        {
            ListBoxItem item = new System.Windows.Controls.ListBoxItem();
            
            // FindResource throws if no style with this key exists.
            item.Style = this.FindResource(stylename) as Style;
            item.Content = content;

            return item;
        }

        // ############################################################################
        // *** MONEY LIFT COINS AND HOPPER BALANCES
        // ############################################################################
        private string getHopperCoinID(peripheralTypes peripheralType, int hopperID)
        {
            string coinValue = string.Empty;
            
            // Get the coin ID at the hopper...
            coinValue = _cct.getPeripheralHopperExtendedCoinID(peripheralType).Trim();
            // "......" marks an empty slot throughout the display. The leading-dot test below
            // relies on it.
            if (coinValue.Length == 0) coinValue = "......";

            // Build on the value with the hopper coin level, so we can see how low
            if (coinValue.Substring(0, 1) != ".")
            {
                // Get the coin balance at the hopper...
                coinValue += string.Format(" ({0:D4})", _cct.getHopperBalance(hopperID));
            }

            return coinValue;
        }

        private void buildMagazineContent()
        {
            // Worst case
            System.Threading.Thread.Sleep(500);

            // Get the money lift tubes contents as a list of integers
            int[] mlContents = _cct.requestMagazineContents();

            // Hold the coin ID temporarily....
            string coinValue = string.Empty;

            // Always fills six labels. Slots beyond the returned array show as blank.
            for (int ii = 0; ii < 6; ii++)
            {
                // We have the entire demo set up to handle BLANK slots, whether they are physically blank, or
                // are we have a hopper attached in its position.
                coinValue = "......";

                // If there is something there...
                if (ii < mlContents.Length)
                {
                    // 0 is an empty slot, 255 unknown and -1 an error. Any other value is a
                    // 1-based coin type.
                    if (mlContents[ii] == 0)
                        coinValue = "......";
                    else if (mlContents[ii] == 255)
                        coinValue = "[UNKNOWN]";
                    else if (mlContents[ii] == -1)
                        coinValue = "[ERROR]";
                    else
                        coinValue = _mcl[mlContents[ii] - 1];
                }

                // Scrape the display
                ((Label)FindName(string.Format("lblMag{0}", ii + 1))).Content = coinValue;
                lblCashboxValue.Content = buildCashboxValue().ToString();
            }
        }

        private int buildCashboxValue()
        {
            int cashboxValue = 0;

            // A failed poll shows 0, which looks the same as an empty cashbox.
            if (_cct.sendPoll())
                cashboxValue = _cct.getCashboxValue();

            return cashboxValue;
        }

        private void buildMagazineAndHopperContent()
        {
            // We have to get reinit the connection so that we can access any new PTS data
            initComms();

            // initComms runs here again. If it fails, the existing connection is kept and another
            // message is added to the error list.
            if (_cct.sendPoll())
            {
                // Hoppers found missing have their purge option hidden. Only Window_Loaded makes
                // these options visible.
                if (_cct.isPeripheralDeviceFitted(peripheralTypes.HOPPER_1))
                    lblHop1.Content = getHopperCoinID(peripheralTypes.HOPPER_1, 1);
                else
                {
                    lblHop1.Content = "Not fitted";
                    chkPurgeHopper1.Visibility = Visibility.Hidden;
                }

                if (_cct.isPeripheralDeviceFitted(peripheralTypes.HOPPER_2))
                    lblHop2.Content = getHopperCoinID(peripheralTypes.HOPPER_2, 2);
                else
                {
                    lblHop2.Content = "Not fitted";
                    chkPurgeHopper2.Visibility = Visibility.Hidden;
                }

                if (_cct.isPeripheralDeviceFitted(peripheralTypes.HOPPER_3))
                    lblHop3.Content = getHopperCoinID(peripheralTypes.HOPPER_3, 3);
                else
                {
                    lblHop3.Content = "Not fitted";
                    chkPurgeHopper3.Visibility = Visibility.Hidden;
                }

                if (_cct.isPeripheralDeviceFitted(peripheralTypes.HOPPER_4))
                    lblHop4.Content = getHopperCoinID(peripheralTypes.HOPPER_4, 4);
                else
                {
                    lblHop4.Content = "Not fitted";
                    chkPurgeHopper4.Visibility = Visibility.Hidden;
                }

                // Build whats in the belt
                buildMagazineContent();
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // initComms failed in the constructor, so the window cannot work. It shows why and
            // closes.
            if (_cct == null)
            {
                MessageBox.Show(string.Join(" ", _err), Title);
                Close();
                return;
            }

            // Any stored value other than "A" selects mode B.
            if (Properties.Settings.Default.TransactionMode == "A")
                radModeA.IsChecked = true;
            else
                radModeB.IsChecked = true;

            // The cashbox purge option is offered only when DENOMINATOR_2 is fitted.
            if (_cct.isPeripheralDeviceFitted(peripheralTypes.DENOMINATOR_2))
                chkPurgeCashbox.Visibility = Visibility.Visible;

            if (_cct.isPeripheralDeviceFitted(peripheralTypes.HOPPER_1))
                chkPurgeHopper1.Visibility = Visibility.Visible;

            if (_cct.isPeripheralDeviceFitted(peripheralTypes.HOPPER_2))
                chkPurgeHopper2.Visibility = Visibility.Visible;

            if (_cct.isPeripheralDeviceFitted(peripheralTypes.HOPPER_3))
                chkPurgeHopper3.Visibility = Visibility.Visible;

            if (_cct.isPeripheralDeviceFitted(peripheralTypes.HOPPER_4))
                chkPurgeHopper4.Visibility = Visibility.Visible;

            buildMagazineAndHopperContent();
        }
        
        private void btnPrime_Click(object sender, RoutedEventArgs e)
        {
            primeMagazine();
        }

        private void primeMagazine()
        {
            if (_cct.sendPoll())
            {
                // Show everything is 'busy' so that the operator doesn't hit anything!
                grdBlind.Visibility = Visibility.Visible;

                // Next obey the command
                _cct.primeMagazine();

                // Monitoring runs off the UI thread. finishCashbox runs on the UI thread once it
                // ends and removes the busy overlay.
                _bgw = new BackgroundWorker();
                _bgw.DoWork += new DoWorkEventHandler(monitorCashbox);
                _bgw.RunWorkerCompleted += new RunWorkerCompletedEventHandler(finishCashbox);
                _bgw.RunWorkerAsync();
            } 
        }

        private void monitorCashbox(object sender, DoWorkEventArgs e)
        {
            // From experience - about 1 second before we see any sign of activity
            // after it has been set to run
            DateTime timeToStop = DateTime.Now;
            ccTalkActivityRegister activity;

            do
            {
                activity = _cct.getActivityRegister();

                // We can't stop for about 1 second, so have to spin briskly through these valid options
            } while (!activity.internalOperationExecuting && (DateTime.Now - timeToStop).TotalSeconds < 1);

            // We can now wait for the real finish, while ignoring the fact that the activity
            // register comes back as still being busy
            timeToStop = DateTime.Now;
            do
            {
                activity = _cct.getActivityRegister();
            } while ((activity.internalOperationExecuting || activity.activeCashboxBeltRunning) && (DateTime.Now - timeToStop).TotalSeconds < 60);
        }

        private void finishCashbox(object sender, RunWorkerCompletedEventArgs e)
        {
            buildMagazineContent();

            // Cleared so later code can tell no worker is active.
            _bgw.Dispose();
            _bgw = null;

            grdBlind.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Appends one CSV row holding the six slot labels in order. The header line is written
        /// only when the file is first created.
        /// </summary>
        private void addPrimeLog()
        {
            StringBuilder content = new StringBuilder();
            content.Append(string.Format("{0},", lblMag1.Content.ToString()));
            content.Append(string.Format("{0},", lblMag2.Content.ToString()));
            content.Append(string.Format("{0},", lblMag3.Content.ToString()));
            content.Append(string.Format("{0},", lblMag4.Content.ToString()));
            content.Append(string.Format("{0},", lblMag5.Content.ToString()));
            content.Append(lblMag6.Content.ToString());

            string fpath = @"c:\prime_log.csv";

            // Create header
            if (!File.Exists(fpath))
            {
                using (StreamWriter sw = File.CreateText(fpath))
                {
                    sw.WriteLine("Slot1,Slot2,Slot3,Slot4,Slot5,Slot6");
                }
            }

            using (StreamWriter sw = File.AppendText(fpath))
            {
                sw.WriteLine(content.ToString());
            }
        }
        
        /// <summary>
        /// Polls every 500 ms for at most 120 s, and stops early on a fault or once the belt and
        /// internal operation are idle.
        /// </summary>
        private void monitorPurge(object sender, DoWorkEventArgs e)
        {
            // Purge can take a while, so have to wait until it is over...
            DateTime runToTime = DateTime.Now.AddMilliseconds(120000);
            ccTalkActivityRegister register;

            do
            {
                // Ease up on the commands...
                System.Threading.Thread.Sleep(500);
                
                register = _cct.getActivityRegister();

            } while ((register.transferBeltRunning || register.internalOperationExecuting) && !register.faultCondition && DateTime.Now < runToTime);
        }

        private void finishPurge(object sender, RunWorkerCompletedEventArgs e)
        {
            buildMagazineContent();

            if (_bgw != null)
            {
                _bgw.Dispose();
                _bgw = null;
            }

            buildMagazineAndHopperContent();
            grdBlind.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Show the busy screen and start purging the selected containers
        /// </summary>
        private void purgeAll()
        {
            grdBlind.Visibility = Visibility.Visible;
            // Containers are purged one at a time, starting with the cashbox (0) and then hoppers
            // 1 to 4.
            purgeContainer(0);
        }

        private void btnPrime_Click_1(object sender, RoutedEventArgs e)
        {
            brdPurgeOptions.Visibility = Visibility.Hidden;
            primeMagazine();
        }

        private void btnBulk_Click(object sender, RoutedEventArgs e)
        {
            brdPurgeOptions.Visibility = Visibility.Hidden;
            if (_cct.sendPoll())
            {
                // For the demo software, we take into account the content of the lable to decide what to do...
                if (lblBulkBtn.Content.ToString().ToLower() == "bulk fill on")
                {
                    // Go into bulk mode so we look to take cash in, allow 5 minutes for the put in mode. All attached NVs should be set
                    // to MANUAL so that we don't have coins falling where they shouldn't be!
                    if (_cct.bulkModeEnter(true)) lblBulkBtn.Content = "Bulk Fill OFF";
                }
                else
                {
                    // The window visiblity control will be passed to the bulk mode monitoring method
                    if (_cct.bulkModeExit())
                    {
                        // The busy overlay stays up until finishBulkFill once the worker has
                        // ended.
                        lblBulkBtn.Content = "Bulk Fill ON";

                        // Show the busy screen
                        grdBlind.Visibility = Visibility.Visible;

                        _bgw = new BackgroundWorker();
                        _bgw.DoWork += new DoWorkEventHandler(monitorBulkFill);
                        _bgw.RunWorkerCompleted += new RunWorkerCompletedEventHandler(finishBulkFill);
                        _bgw.RunWorkerAsync();
                    }
                }
            }
        }

        /// <summary>
        /// Waits up to 15 s for the operation to start. Once it has started, the wait continues
        /// while it runs, up to 150 s measured from the call.
        /// </summary>
        private void monitorBulkFill(object sender, DoWorkEventArgs e)
        {
            DateTime timeToStop = DateTime.Now;
            bool isBusy = false;
            bool hasStarted = false;

            // Bulk fill empty can take upto 2.5mins, so have to wait until its finished...
            do
            {
                ccTalkActivityRegister register = _cct.getActivityRegister();

                // Once started, the loop stops at the first poll that reports the operation is no
                // longer executing.
                if (register.internalOperationExecuting)
                {
                    hasStarted = true;
                    isBusy = ((DateTime.Now - timeToStop).TotalSeconds < 150);
                }
                else
                    isBusy = !hasStarted && ((DateTime.Now - timeToStop).TotalSeconds < 15);

                // Monitor the activity register for signs of life. Usually takes about 5 seconds
                // for the loader to start when bulk mode falls over
            } while (isBusy);
        }

        private void finishBulkFill(object sender, RunWorkerCompletedEventArgs e)
        {
            // Kick off a check of the contents
            buildMagazineAndHopperContent();

            _bgw.Dispose();
            _bgw = null;

            // Offer the user control again
            grdBlind.Visibility = Visibility.Hidden;

            // We do not monitor the magazine for the bulk fill process (due to
            // slots being left blank in many cases when they are HOPPERS).
        }

        private void btnPurge_Click(object sender, RoutedEventArgs e)
        {
            brdPurgeOptions.Visibility = Visibility.Hidden;
            purgeAll();
        }

        /// <summary>
        /// The mode is saved each time it changes and read again in Window_Loaded.
        /// </summary>
        private void radMode_Checked(object sender, RoutedEventArgs e)
        {
            if (radModeA.IsChecked == true)
                Properties.Settings.Default.TransactionMode = "A";
            else
                Properties.Settings.Default.TransactionMode = "B";

            Properties.Settings.Default.Save();
        }

        /// <summary>
        /// Id 0 is the cashbox and 1 to 4 are hoppers. Unchecked containers are skipped by
        /// recursing, and ids of 5 or more end the sequence.
        /// </summary>
        private void purgeContainer(int id)
        {
            bool invokeWorker = false;

            // Handle Cashbox (special case)
            if (id == 0)
            {
                // Start the purge 
                if (chkPurgeCashbox.IsChecked.Value)
                {
                    _cct.purgeCashbox();
                    invokeWorker = true;
                }
            }
            else if (id > 0 && id < 5)
            {
                // The checkbox is looked up by name, so hopper checkboxes must be named
                // chkPurgeHopper1 to chkPurgeHopper4.
                if (((CheckBox)FindName(string.Format("chkPurgeHopper{0}", id))).IsChecked.Value)
                {
                     _cct.purgeHopper(id);
                     invokeWorker = true;
                }
            }

            // Get ready for next container
            id++;

            // Only invoke the worker if we have actually triggered a purge
            if (invokeWorker)
            {
                _bgw = new BackgroundWorker();

                _bgw.DoWork += new DoWorkEventHandler(monitorPurgeContainer);
                _bgw.RunWorkerCompleted += new RunWorkerCompletedEventHandler(finishPurgeContainer);
                // The next id goes to the worker and comes back in e.Result, so
                // finishPurgeContainer knows where to continue.
                _bgw.RunWorkerAsync(id);
            }
            else
            {
                // No work was done, so lets move on...
                if (id < 5)
                    purgeContainer(id);
                else
                    // .. we've reached the end official of the layout
                    grdBlind.Visibility = Visibility.Hidden;
            }
        }

        private void monitorPurgeContainer(object sender, DoWorkEventArgs e)
        {
            // We have to return an Int32 as an int cast to an object
            e.Result = (int)e.Argument;

            // Allow upto 2 mins for a purge operation on each denom slot
            DateTime runToTime = DateTime.Now.AddMilliseconds(120000);
            ccTalkActivityRegister register;
            
            do
            {
                // Give the cashbox CPU peace.. we spam it too hard causing responses to collide
                // with the poll command
                System.Threading.Thread.Sleep(500);
                // Checks again every 500 ms for at most 120 s, and stops early on a fault.
                register = _cct.getActivityRegister();

                // We are in the correct mode and no faults exist and the run for is not
                // timed out...
            } while ((register.transferBeltRunning || register.internalOperationExecuting) && !register.faultCondition && DateTime.Now < runToTime);
        }

        private void finishPurgeContainer(object sender, RunWorkerCompletedEventArgs e)
        {
            // This is already the next id to process, not the one just purged.
            int returnVal = (int)e.Result;

            // Keep going if we've got more containers to process...
            if (returnVal < 5)
            {
                if (_bgw != null)
                {
                    _bgw.Dispose();
                    _bgw = null;
                }

                // Runs on the UI thread, so the next worker is started from there.
                purgeContainer(returnVal);
            }
            else
            {
                // We are finished.. rebuild the lists so the user sees a fresh 
                // display
                buildMagazineContent();
                // buildMagazineAndHopperContent also reconnects and redraws the magazine, so the
                // magazine is read twice here.
                buildMagazineAndHopperContent();
                grdBlind.Visibility = Visibility.Hidden;
            }
        }

        private void btnPurgeOptionsLabel_Click(object sender, MouseButtonEventArgs e)
        {
            handlePurgeOptionToggle();
        }

        private void btnPurgeOptions_Click(object sender, RoutedEventArgs e)
        {
            handlePurgeOptionToggle();
        }

        private void handlePurgeOptionToggle()
        {
            if (brdPurgeOptions.IsVisible)
                brdPurgeOptions.Visibility = Visibility.Hidden;
            else
                brdPurgeOptions.Visibility = Visibility.Visible;
        }
    }
}
