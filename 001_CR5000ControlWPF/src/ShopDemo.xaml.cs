/*
 * Runs a self-service checkout screen. It looks up typed barcodes in a stock list loaded from an
 * XML file, lists the purchases and, on Pay, drives a ccTalk coin recycler to take money in and
 * pay out change. Window_Loaded loads the stock and shows the idle mode, Start switches to
 * shopping, and Enter on a 14-character barcode adds an item. Pay fills the sixteen coin slots and
 * starts the money-in phase. Each money phase polls the device on a new BackgroundWorker held in
 * bgw and reports progress to UI handlers; its completion handler starts the next phase (change
 * pay-out, then a post-transaction check, then the POSTPAY mode), all sharing the device handle
 * cct, the purchase list and labels found by name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Xml;
using System.Windows.Threading;
using System.ComponentModel;
using System.IO;
using ccTalk;
using HID;
using CPIUserSoftwareLicence;
using System.Threading;
using System.Speech.Synthesis;

namespace CR5000ControlWPF
{
    /// <summary>
    /// Interaction logic for ShopDemo.xaml
    /// 
    /// PURPOSE:
    /// This application has been developed as a shop assistant in a self service 
    /// supermarket check-out scenario. It gives the user a prompt to start their 
    /// shopping ready for keying in barcodes, and then will handle subsequent payment 
    /// with the recycler.
    /// 
    /// ASSUMPTIONS:
    /// CR5000 has been configured already as a living/testing environment is unlikely
    /// to strictly conform to the necessary coin range IDs.  It is within this application's
    /// bounds to identify available coins IDs, bill IDs, however it is assumed that the
    /// CR5000 has been tailored to the enviornment ready for this application's use.
    /// </summary>
    public partial class ShopDemo : Window
    {
        //--------------------------------------------------------------------------
        // CONSTANTS.
        private const Int32 __WINDOWWIDTH = 1280, __WINDOWHEIGHT = 800;
        /// <summary>
        /// Symbol put in front of every displayed price; prices are held as whole hundredths and
        /// divided by 100 for display.
        /// </summary>
        private const string __CURRENCYSYMBOL = "$";

        //--------------------------------------------------------------------------
        // HOLDING DATA IN SHOP.
        private class ShoppingItem
        {
            /// <summary>
            /// One stock or purchase entry: Code holds the full barcode text built in InflateStock,
            /// and Price is in hundredths of the currency unit.
            /// </summary>
            private string cde = string.Empty;
            public string Code { get { return cde; } set { cde = value; } }

            private string desc = string.Empty;
            public string Description { get { return desc; } set { desc = value; } }

            private int pri = 0;
            public int Price { get { return pri; } set { pri = value; } }
            /// <summary>
            /// Example: a price of 125 gives 125 / 100.0 = 1.25 and the string $1.25; the 0.00
            /// format always shows two decimals.
            /// </summary>
            public string FormattedPrice { get { return string.Format("{0}{1:0.00}", CR5000ControlWPF.ShopDemo.__CURRENCYSYMBOL, pri / 100.0); } }

            public ShoppingItem() { }
            /// <summary>
            /// Used by GetItemFromStock to copy a stock entry, so items in the purchase list are
            /// separate objects from those in stock.
            /// </summary>
            public ShoppingItem(string Description, string Code, int Price)
            {
                desc = Description;
                cde = Code;
                pri = Price;
            }
        }
        /// <summary>
        /// stock is filled from the XML file by InflateStock; purch holds scanned items in scan
        /// order and is summed whenever the amount due is needed.
        /// </summary>
        private List<ShoppingItem> stock = new List<ShoppingItem>();
        private List<ShoppingItem> purch = new List<ShoppingItem>();

        //--------------------------------------------------------------------------
        // CCTALK COMMUNICATIONS.
        ccTalk.clsCCTalk cct = null;
        /// <summary>
        /// cct stays null when initComms cannot open a device. bgw is replaced by a new worker for
        /// each money phase, and the DoWork handlers call ReportProgress on it.
        /// </summary>
        BackgroundWorker bgw = null;
        /// <summary>
        /// ss stays null if constructing the synthesizer fails in Window_Loaded; Speak swallows the
        /// exception that then follows.
        /// </summary>
        SpeechSynthesizer ss = null;

        /// <summary>
        /// Snapshot passed from worker threads to the progress handlers: the running money total
        /// and per-type coin counts read from the device, plus, for the post-transaction check, the
        /// coin IDs of the visible slots.
        /// </summary>
        private class TransactionPoll
        {
            private List<string> cids = new List<string>();
            public List<string> CoinIDs { get { return cids; } set { cids = value; } }

            private int min = 0;
            public int MoneyTotal { get { return min; } set { min = value; } }

            /// <summary>
            /// Filled from requestCoinsInByType or requestCoinsOutByType; the handlers index it by
            /// coin slot from 0 to 15.
            /// </summary>
            int[] cin;
            public int[] CoinsByType { get { return cin; } set { cin = value; } }

            public int CoinCount { get { return countCoins(); } }
            /// <summary>
            /// Sums the per-type counts; CoinsByType must be assigned first, since the loop reads
            /// its length.
            /// </summary>
            private int countCoins()
            {
                int output = 0;
                for (int j = 0; j < cin.Length; j++) output += cin[j];
                return output;
            }

        }

        /// <summary>
        /// Constructor.
        /// </summary>
        public ShopDemo()
        {
            InitializeComponent();
            // Runs after InitializeComponent so any device link exists before the window loads;
            // cct may still be null afterwards.
            initComms();
        }

        /// <summary>
        /// Loaded handler.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            System.Drawing.Rectangle rctFull;
            bool wcon = false;
            Int32 mw = 0;
            bool hcon = false;
            Int32 mh = 0;

            // Checks every screen: wcon or hcon is set if any screen is wider than 1280 or taller
            // than 800, while mw and mh keep the largest width and height seen.
            foreach (System.Windows.Forms.Screen s in System.Windows.Forms.Screen.AllScreens)
            {
                rctFull = s.Bounds;

                if (rctFull.Width > 1280) wcon = true;
                if (rctFull.Height > 800) hcon = true;

                if (rctFull.Width > mw) mw = rctFull.Width;
                if (rctFull.Height > mh) mh = rctFull.Height;
            }

            // Example: one 1920x1080 screen sets both flags and gives a 1280x800 window; one
            // 1024x1200 screen sets only hcon, giving width 1024 and height 800; a 1024x768 screen
            // sets neither, so the window is maximised.
            if (wcon && hcon)
            {
                this.Width = 1280;
                this.Height = 800;
            }
            else if (wcon && !hcon)
            {
                this.Width = 1280;
                this.Height = mh;
            }
            else if (!wcon && hcon)
            {
                this.Width = mw;
                this.Height = 800;
            }
            else this.WindowState = System.Windows.WindowState.Maximized;


            // Stock must be loaded before any barcode can match; drawing the empty purchase list
            // clears the rows and shows a zero total.
            InflateStock();
            RefreshPurchaseList();
            SetDisplayMode(DisplayModes.IDLE);

            // A failure to create the synthesizer is ignored; ss then stays null and every Speak
            // call does nothing.
            try { ss = new SpeechSynthesizer(); }
            catch { }
            txtBarcode.Focus();
        }

        /// <summary>
        /// Speaks without waiting, at full volume, and only when the saved soundOn setting is true.
        /// speed is passed to Rate, and any exception, a null synthesizer included, is swallowed.
        /// </summary>
        private void Speak(string words, int speed = 0)
        {
            try
            {
                if (CR5000ControlWPF.Properties.Settings.Default.soundOn == true)
                {
                    ss.Volume = 100;
                    ss.Rate = speed;
                    ss.SpeakAsync(words);
                }
            }
            catch { }
        }

        /// <summary>
        /// Screen diplay modes.
        /// </summary>
        private enum DisplayModes : int { IDLE, SHOP, PAYIN, PAYOUT, POSTPAY }
        /// <summary>
        /// Applies the appropriate display mode to the images and lists.
        /// </summary>
        private void SetDisplayMode(DisplayModes NewMode)
        {
            // Each mode hides and shows a fixed set of named elements and speaks a prompt; POSTPAY
            // changes no visibility, so the payment layout already on screen stays.
            switch (NewMode)
            {
                //--------------------------------------------------------------
                case DisplayModes.IDLE:
                    {
                        // IDLE hides the shopping and payment panels and shows the sound icon that
                        // matches the saved setting, so the toggle reflects the stored state.
                        grdPurchase.Visibility = brdList.Visibility = img003.Visibility = img004.Visibility = img005.Visibility = grdPayIn.Visibility = brdPayIn.Visibility = lblPOChangeTTL.Visibility = lblPOChangeVal.Visibility = lblPOPaidTTL.Visibility = lblPOPaidVal.Visibility = System.Windows.Visibility.Hidden;
                        img001.Visibility = stkIdle.Visibility = System.Windows.Visibility.Visible;
                        if (CR5000ControlWPF.Properties.Settings.Default.soundOn == true)
                        {
                            imgSoundOn.Visibility = System.Windows.Visibility.Visible;
                            imgSoundOff.Visibility = System.Windows.Visibility.Hidden;
                        }
                        else
                        {
                            imgSoundOff.Visibility = System.Windows.Visibility.Visible;
                            imgSoundOn.Visibility = System.Windows.Visibility.Hidden;
                        }

                        Speak("Press Start to begin shopping", 0);
                    }
                    break;
                //--------------------------------------------------------------
                case DisplayModes.SHOP:
                    {
                        grdPurchase.Visibility = brdList.Visibility = img003.Visibility = System.Windows.Visibility.Visible; ;
                        imgSoundOn.Visibility = imgSoundOff.Visibility = img001.Visibility = img004.Visibility = img005.Visibility = stkIdle.Visibility = grdPayIn.Visibility = brdPayIn.Visibility = lblPOChangeTTL.Visibility = lblPOChangeVal.Visibility = lblPOPaidTTL.Visibility = lblPOPaidVal.Visibility = System.Windows.Visibility.Hidden;

                        Speak("Please scan your items", 0);
                    }
                    break;
                //--------------------------------------------------------------
                case DisplayModes.PAYIN:
                    {
                        imgSoundOn.Visibility = imgSoundOff.Visibility = grdPurchase.Visibility = brdList.Visibility = img003.Visibility = img001.Visibility = img005.Visibility = stkIdle.Visibility = lblPOChangeTTL.Visibility = lblPOChangeVal.Visibility = lblPOPaidTTL.Visibility = lblPOPaidVal.Visibility = System.Windows.Visibility.Hidden;
                        img004.Visibility = grdPayIn.Visibility = brdPayIn.Visibility = System.Windows.Visibility.Visible;

                        // The active pay-in count column is drawn in AliceBlue and the pay-out
                        // column in DodgerBlue; PAYOUT swaps the two colours.
                        for (int j = 0; j < 16; j++)
                        {
                            GetCountLabel(j, true).Foreground = System.Windows.Media.Brushes.AliceBlue;
                            GetCountLabel(j, false).Foreground = System.Windows.Media.Brushes.DodgerBlue;
                        }
                        lblPIPOInfo.Content = "Insert Coins";
                        lblPICTotalTTL.Content = "Total paid in : ";

                        Speak("Please insert coins", 0);
                    }
                    break;
                //--------------------------------------------------------------
                case DisplayModes.PAYOUT:
                    {
                        imgSoundOn.Visibility = imgSoundOff.Visibility = grdPurchase.Visibility = brdList.Visibility = img003.Visibility = img001.Visibility = img004.Visibility = stkIdle.Visibility = System.Windows.Visibility.Hidden;
                        // PAYOUT keeps the coin grid visible and adds the change-due and paid-out
                        // labels.
                        img005.Visibility = lblPOChangeTTL.Visibility = lblPOChangeVal.Visibility = lblPOPaidTTL.Visibility = lblPOPaidVal.Visibility = grdPayIn.Visibility = brdPayIn.Visibility = System.Windows.Visibility.Visible;

                        for (int j = 0; j < 16; j++)
                        {
                            GetCountLabel(j, true).Foreground = System.Windows.Media.Brushes.DodgerBlue;
                            GetCountLabel(j, false).Foreground = System.Windows.Media.Brushes.AliceBlue;
                        }
                        lblPIPOInfo.Content = "Dispensing Coins";
                        lblPICTotalTTL.Content = "Total paid out : ";

                        Speak("Dispensing change", 0);
                    }
                    break;
                //--------------------------------------------------------------
                case DisplayModes.POSTPAY:
                    {
                        Speak("Please take your change", 0);
                    }
                    break;
            }
        }

        /// <summary>
        /// DO NOT USE - Adds a row to the shopping list.
        /// </summary>
        private void AddGridRow(ShoppingItem item)
        {
            grdList.RowDefinitions.Add(new RowDefinition());
        }
        private Label BuildGridLabel(string content)
        {
            Label output = new Label();
            output.Foreground = Brushes.AliceBlue;
            output.FontSize = 20.0f;
            output.FontFamily = new FontFamily("Verdana");

            return output;
        }


        //--------------------------------------------------------------------------
        // LOAD THE SHOP STOCK FROM AN XML FILE.
        private void InflateStock()
        {
            // Clearing first means a reload replaces the stock list rather than appending to it.
            stock.Clear();

            ShoppingItem item = null;
            //
            XmlDocument xml = new XmlDocument();
            // With no resolver, external references such as DTDs named in the file are not fetched
            // during Load.
            xml.XmlResolver = null;
            xml.Load(GetShopXML());
            // add items from the xml.
            foreach (XmlElement e in xml.DocumentElement)
            {
                item = new ShoppingItem();
                foreach (XmlAttribute a in e.Attributes)
                {
                    switch (a.Name.ToLower())
                    {
                        case "description":
                            item.Description = a.Value.Trim();
                            break;
                        case "price":
                            // Price is read as whole hundredths; a non-numeric value makes
                            // Convert.ToInt32 throw, which stops the load.
                            item.Price = Convert.ToInt32(a.Value.Trim());
                            break;
                        case "code":
                            // Wraps the numeric code into barcode form, and the conversion drops
                            // leading zeros. Only a five-digit number yields the 14 characters the
                            // barcode handlers require: 12345 gives CPI-12345-1234.
                            item.Code = string.Format("CPI-{0}-1234", Convert.ToInt32(a.Value.Trim()));
                            break;
                    }
                }
                stock.Add(item);
            }
        }
        /// <summary>
        /// Returns the path of the stock list in the application data folder.
        /// If the file does not exist at start up, the stock list is written from resource.
        /// </summary>
        private string GetShopXML()
        {
            // Builds the folder path under the user's roaming application data and creates the
            // folder when it is absent.
            string output = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), CR5000ControlWPF.Properties.Resources.folderConfig);
            if (!Directory.Exists(output)) Directory.CreateDirectory(output);

            output = Path.Combine(output, CR5000ControlWPF.Properties.Resources.fileNameShopDempStock);
            // The embedded stock XML is written out only when the file is missing. Later runs read
            // the existing file, so edits to it persist and the resource is not applied again.
            if (!File.Exists(output))
            {
                using (System.IO.FileStream fs = new System.IO.FileStream(output, System.IO.FileMode.Create))
                {
                    XmlDocument doc = new XmlDocument();
                    doc.LoadXml(CR5000ControlWPF.Properties.Resources.ShopDemoStock);
                    doc.Save(fs);
                    fs.Flush();
                    fs.Close();
                }
            }

            return output;
        }


        //--------------------------------------------------------------------------
        // USER INTERFACE HANDLERS.
        private void AddNewPurchase()
        {
            // The typed text is trimmed and upper-cased, so input such as cpi-12345-1234 still
            // matches a stock code.
            ShoppingItem item = GetItemFromStock(txtBarcode.Text.Trim().ToUpper());
            if (item != null)
            {
                purch.Add(item);
                RefreshPurchaseList();
            }

            // After every attempt, matched or not, the text box returns to a left margin of 500
            // and is emptied for the next scan.
            txtBarcode.Margin = new Thickness(500, 0, 10, 0);
            txtBarcode.Text = string.Empty;
        }

        /// <summary>
        /// Clears the eight description and price rows, then fills them newest first: row 0 shows
        /// purch[Count-1], row 1 purch[Count-2], and so on. Items older than the latest eight are
        /// not listed but still count in the total.
        /// </summary>
        private void RefreshPurchaseList()
        {
            int i = 0;
            for (int j = 0; j < 8; j++)
            {
                ListDescLabel(j).Content = string.Empty;
                ListPriceLabel(j).Content = string.Empty;
            }
            //
            i = 0;
            for (int j = 0; j < 8; j++)
            {
                if (purch.Count > j)
                {
                    ListDescLabel(j).Content = purch[purch.Count - (1 + j)].Description;
                    ListPriceLabel(j).Content = purch[purch.Count - (1 + j)].FormattedPrice;
                }
            }
            

            
            // Example: items priced 250 and 199 sum to 449, shown as $4.49.
            foreach (ShoppingItem item in purch) i += item.Price;
            lblPriceTotal.Content = string.Format("{0}{1:0.00}", CR5000ControlWPF.ShopDemo.__CURRENCYSYMBOL, i / 100.0);            
        }

        private Label ListDescLabel(int index)
        {
            // Finds labels named lblDesc000 to lblDesc007 by name; the D3 format pads the index to
            // three digits.
            return (Label)this.FindName(string.Format("lblDesc{0:D3}", index));
        }
        private Label ListPriceLabel(int index)
        {
            return (Label)this.FindName(string.Format("lblPrice{0:D3}", index));
        }


        // BARCODE TEXTBOX.

        private void txtBarcode_KeyDown(object sender, KeyEventArgs e)
        {
            // Only Enter with exactly 14 characters triggers a lookup; other lengths leave the
            // text in place.
            if (e.Key == Key.Return)
            {
                if (txtBarcode.Text.Length == 14) AddNewPurchase();
            }
        }

        /// <summary>
        /// Searches stock in order and returns a fresh copy of the first item whose code matches
        /// exactly, or null when the length is not 14 or no code matches.
        /// </summary>
        private ShoppingItem GetItemFromStock(string barcode)
        {
            ShoppingItem output = null;
            //
            if (barcode.Length == 14)
            {
                foreach (ShoppingItem item in stock)
                {
                    if (item.Code == barcode)
                    {
                        output = new ShoppingItem(item.Description, item.Code, item.Price);
                        break;
                    }
                }
            }

            return output;
        }

        /// <summary>
        /// Gaining focus empties the box, so partial input is discarded whenever focus returns.
        /// </summary>
        private void txtBarcode_GotFocus(object sender, RoutedEventArgs e)
        {
            txtBarcode.Text = string.Empty;
        }



        //--------------------------------------------------------------------------
        // USER INTERFACE HANDLERS.

        // START.
        private void btnStart_Click(object sender, RoutedEventArgs e)
        {
            // Focus is set after the mode change so that scanned or typed codes go straight into
            // the barcode box.
            SetDisplayMode(DisplayModes.SHOP);
            txtBarcode.Focus();
        }


        // KEYCODE ACTIVATES KEYBOARD.
        private void btnKeyCode_Click(object sender, RoutedEventArgs e)
        {
            // A left margin of 0 moves the barcode box to its keyboard-entry position;
            // AddNewPurchase sets it back to 500.
            txtBarcode.Margin = new Thickness(0, 0, 10, 0);
            txtBarcode.Text = string.Empty;
            txtBarcode.Focus();
        }


        //--------------------------------------------------------------------------
        // PURCHASE LIST.

        private void Logo_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // A new empty list replaces the basket before the screen returns to idle.
            purch = new List<ShoppingItem>();
            RefreshPurchaseList();
            SetDisplayMode(DisplayModes.IDLE);
        }

        //--------------------------------------------------------------------------
        // CCTALK COMMUNICATIONS.

        private void initComms()
        {
            // Connects only when a serial number was saved. If no device with that serial is found
            // or Open fails, cct stays null and Pay shows the could-not-connect message.
            if (CR5000ControlWPF.Properties.Settings.Default.lastDeviceSerialNumber != string.Empty)
            {
                HIDDeviceInfo deviceInfo = ccTalk.clsCCTalkSupport.getDeviceBySerialNumber(CR5000ControlWPF.Properties.Settings.Default.lastDeviceSerialNumber);
                if (deviceInfo != null)
                {
                    HIDDevice hdev = new HIDDevice();
                    if (hdev.Open(deviceInfo)) cct = new ccTalk.clsCCTalk(hdev);
                }
            }
        }

        /// <summary>
        /// Called from btnPay_Click after cct is checked. For device slots 1 to 16, the master coin
        /// list ID, with dots removed and trimmed, sets up each slot: a non-empty ID is shown and
        /// both counts reset to 0, while an empty ID hides all three labels.
        /// </summary>
        private void PopulateCoinLabels()
        {
            string coinID = string.Empty;

            for (int i = 0; i < 16; i++)
            {
                coinID = cct.getCoinIDComplex(i + 1).Replace(".", "").Trim();
                coinID = cct.requestMasterCoinListID(i + 1).Replace(".", "").Trim();

                if (coinID.Length > 0)
                {
                    // The colon becomes part of the label content, so the IDs PostTransaction
                    // reads back from these labels include it.
                    SetCoinOrCountLabel(GetCoinLabel(i, true), string.Format("{0}:", coinID), System.Windows.Visibility.Visible);
                    SetCoinOrCountLabel(GetCountLabel(i, true), "0", System.Windows.Visibility.Visible);
                    SetCoinOrCountLabel(GetCountLabel(i, false), "0", System.Windows.Visibility.Visible);
                }
                else
                {
                    SetCoinOrCountLabel(GetCoinLabel(i, true), string.Empty, System.Windows.Visibility.Hidden);
                    SetCoinOrCountLabel(GetCountLabel(i, true), string.Empty, System.Windows.Visibility.Hidden);
                    SetCoinOrCountLabel(GetCountLabel(i, false), string.Empty, System.Windows.Visibility.Hidden);
                }
            }
        }

        private void SetCoinOrCountLabel(Label label, string text, System.Windows.Visibility visible)
        {
            label.Content = text;
            label.Visibility = visible;
        }

        private Label GetCoinLabel(int index, bool isPayIn)
        {
            // Label names follow the lblPIV000 and lblPOV000 pattern here and lblPIC000 and
            // lblPOC000 in GetCountLabel, indexed from 0 to 15.
            return (Label)this.FindName(string.Format("lbl{0}V{1:D3}", isPayIn ? "PI" : "PO", index));
        }
        private Label GetCountLabel(int index, bool isPayIn)
        {
            return (Label)this.FindName(string.Format("lbl{0}C{1:D3}", isPayIn ? "PI" : "PO", index));
        }

        /// <summary>
        /// Sums the basket again and, only when something is due, shows the amount and starts a
        /// worker whose argument is that amount.
        /// </summary>
        private void MoneyInTransaction()
        {
            Int32 fundsDue = 0;
            foreach (ShoppingItem item in purch) fundsDue += item.Price;

            if (fundsDue > 0)
            {
                // Shown as the raw number of hundredths: 449 rather than $4.49.
                lblPIValue.Content = fundsDue.ToString();

                bgw = new BackgroundWorker();
                bgw.DoWork += MoneyInDoWork;
                bgw.RunWorkerCompleted += MoneyInComplete;
                bgw.ProgressChanged += MoneyInProgress;
                bgw.WorkerReportsProgress = true;

                // The counters are cleared before the worker starts, so the totals it polls count
                // only this transaction; MoneyInDoWork later sends modifyInhibitStatus(false) once
                // the target is met.
                cct.clearMoneyCounters();
                cct.modifyInhibitStatus(true);
                bgw.RunWorkerAsync(fundsDue);
            }
        }
        private void MoneyOutTransaction(Int32 value)
        {
            // Switches to the pay-out layout, clears the counters and requests the change amount
            // before the worker starts, so MoneyOutDoWork can wait for the device to begin
            // dispensing.
            SetDisplayMode(DisplayModes.PAYOUT);
            lblPOChangeVal.Content = value.ToString();

            bgw = new BackgroundWorker();
            bgw.DoWork += MoneyOutDoWork;
            bgw.RunWorkerCompleted += MoneyOutComplete;
            bgw.ProgressChanged += MoneyOutProgress;
            bgw.WorkerReportsProgress = true;

            cct.clearMoneyCounters();
            cct.requestPayOut(value);
            bgw.RunWorkerAsync(value);
        }
        private void PostTransaction()
        {
            bgw = new BackgroundWorker();
            bgw.DoWork += PostTransactionDoWork;
            bgw.RunWorkerCompleted += PostTransactionComplete;
            bgw.ProgressChanged += PostTransactionProgress;
            bgw.WorkerReportsProgress = true;

            // Collects the coin IDs of the visible pay-in slots in slot order. Hidden slots are
            // skipped, so the list holds fewer than 16 entries when slots are empty.
            TransactionPoll tp = new TransactionPoll();
            for (int i = 0; i < 16; i++)
            {
                if (GetCoinLabel(i, true).IsVisible) tp.CoinIDs.Add(GetCoinLabel(i, true).Content.ToString());
            }

            bgw.RunWorkerAsync(tp);
        }

        private void MoneyInProgress(object sender, ProgressChangedEventArgs e)
        {
            // Runs on the UI thread for each ReportProgress call from MoneyInDoWork.
            TransactionPoll tp = (TransactionPoll)e.UserState;

            // Speaks only when the new total is positive and differs from the one displayed, so
            // each change in money in gives one cue rather than one per poll.
            if (lblPIPaid.Content.ToString() != tp.MoneyTotal.ToString() && tp.MoneyTotal > 0) Speak("numb");
            lblPICTotal.Content = lblPIPaid.Content = tp.MoneyTotal.ToString();
            for (int j = 0; j < 16; j++)
            {
                if (GetCoinLabel(j, true).Visibility == System.Windows.Visibility.Visible) GetCountLabel(j, true).Content = tp.CoinsByType[j].ToString();
            }
        }
        private void MoneyOutProgress(object sender, ProgressChangedEventArgs e)
        {
            TransactionPoll tp = (TransactionPoll)e.UserState;

            // Updates the shared total label and the pay-out count column, using the pay-in coin
            // labels to decide which slots are in use.
            lblPICTotal.Content = lblPOPaidVal.Content = tp.MoneyTotal.ToString();
            for (int j = 0; j < 16; j++)
            {
                if (GetCoinLabel(j, true).Visibility == System.Windows.Visibility.Visible) GetCountLabel(j, false).Content = tp.CoinsByType[j].ToString();
            }
        }

        private void PostTransactionProgress(object sender, ProgressChangedEventArgs e)
        {
            TransactionPoll tp = (TransactionPoll)e.UserState;

            for (int j = 0; j < 16; j++)
            {
                if (GetCoinLabel(j, true).Visibility == System.Windows.Visibility.Visible) GetCountLabel(j, false).Content = tp.CoinsByType[j].ToString();
            }
        }

        private void MoneyInComplete(object sender, RunWorkerCompletedEventArgs e)
        {
            // The result is the target returned by MoneyInDoWork; the final totals are read from
            // the device again after the worker ends.
            int target = (int)e.Result;

            int funds = cct.requestMoneyIn();
            lblPICTotal.Content = lblPIPaid.Content = funds.ToString();
            int[] fundCounts = cct.requestCoinsInByType();

            for (int j = 0; j < 16; j++) GetCountLabel(j, true).Content = fundCounts[j].ToString();

            // Example: 500 paid against 449 leaves 51, which goes to MoneyOutTransaction, while
            // exactly 449 skips change and goes to PostTransaction. If less than the target was
            // taken in, neither branch runs and the pay-in screen stays.
            if (funds - target > 0)
            {
                // Blocks the UI thread for half a second before the change request.
                Thread.Sleep(500);
                MoneyOutTransaction(funds - target);
            }
            else if (funds == target) PostTransaction();
        }
        private void MoneyOutComplete(object sender, RunWorkerCompletedEventArgs e)
        {
            // Waits half a second on the UI thread before reading the final pay-out figures.
            Thread.Sleep(500);

            int target = (int)e.Result;

            // The verify call comes before the money-out total and per-type reads.
            ccTalkVerifyMoneyOut vts = cct.verifyMoneyOut();
            int funds = cct.requestMoneyOut();
            lblPOPaidVal.Content = funds;
            int[] fundCounts = cct.requestCoinsOutByType();

            for (int j = 0; j < 16; j++) GetCountLabel(j, false).Content = fundCounts[j].ToString();

            // Pay-out is always followed by the post-transaction check.
            PostTransaction();
        }
        private void PostTransactionComplete(object sender, RunWorkerCompletedEventArgs e)
        {
            // Sets the final message; POSTPAY then only speaks the take-change prompt and leaves
            // the payment layout showing.
            lblPIPOInfo.Content = "Transaction complete";

            SetDisplayMode(DisplayModes.POSTPAY);
        }

        private void MoneyInDoWork(object sender, DoWorkEventArgs e)
        {
            // Runs on the worker thread in three polling phases and returns the target as its
            // result.
            int targetFunds = (int)e.Argument;
            bool cont = false;
            TransactionPoll tp = new TransactionPoll();

            // ............................................
            // MONEY IN TRANSACTION.
            //

            // waiting for money in registration..........
            ccTalkActivityRegister car = null;
            // Phase one: reads the activity register every 100 ms until it reports money in being
            // processed or a fault.
            do
            {
                Thread.Sleep(100);
                car = cct.getActivityRegister();
            } while (!(car.processingMoneyIn || car.faultCondition));

            // process money in until expected dropped or stopped externally......
            do
            {
                // Phase two: reports the total and per-type counts each pass, with the same
                // TransactionPoll object every time. It stops when the total reaches the target,
                // the device stops processing money in, or a fault appears.
                tp.MoneyTotal = cct.requestMoneyIn();
                tp.CoinsByType = cct.requestCoinsInByType();
                bgw.ReportProgress(0, tp);

                // Example: with target 449 and readings 200 then 500, the second pass sets cont
                // and the loop exits without sleeping or rereading the register.
                if (tp.MoneyTotal >= targetFunds) cont = true;
                else
                {
                    Thread.Sleep(200);
                    car = cct.getActivityRegister();
                }
            } while (car.processingMoneyIn && !car.faultCondition && !cont);

            // target met.

            // we could speed this up by confident inhibit unchange, but safer is this way.
            cct.modifyInhibitStatus(false);

            // wait for monitoring activity register to return false.....
            do
            {
                // Phase three: after the inhibit change, polls every 100 ms until money-in
                // processing stops or a fault appears, so late coins are counted before
                // MoneyInComplete reads the totals.
                Thread.Sleep(100);
                car = cct.getActivityRegister();
            } while (car.processingMoneyIn && !car.faultCondition);

            // Returns the target, not the amount taken in; MoneyInComplete compares it with a
            // fresh reading.
            e.Result = targetFunds;
        }

        private void MoneyOutDoWork(object sender, DoWorkEventArgs e)
        {
            int targetFunds = (int)e.Argument;
            bool cont = false;
            TransactionPoll tp = new TransactionPoll();

            // ............................................
            // MONEY OUT TRANSACTION.
            //

            // waiting for money out registration..........
            ccTalkActivityRegister car = null;
            // Waits, polling every 100 ms, for the register to show money out in progress or a
            // fault.
            do
            {
                Thread.Sleep(100);
                car = cct.getActivityRegister();
            } while (!(car.processingMoneyOut || car.faultCondition));

            // process money out until expected dispensed or stopped externally......
            do
            {
                tp.MoneyTotal = cct.requestMoneyOut();
                tp.CoinsByType = cct.requestCoinsOutByType();
                bgw.ReportProgress(0, tp);

                // Finishes once the paid-out total reaches the change due and at least one coin
                // has been counted out; with change 51, a reading of 50 keeps polling. Otherwise
                // the loop ends when dispensing stops or a fault appears.
                if (tp.MoneyTotal >= targetFunds && tp.CoinCount > 0) cont = true;
                else
                {
                    Thread.Sleep(200);
                    car = cct.getActivityRegister();
                }
            } while (car.processingMoneyOut && !car.faultCondition && !cont);

            // Returns the change amount it was given, for MoneyOutComplete.
            e.Result = targetFunds;
        }        

        private void PostTransactionDoWork(object sender, DoWorkEventArgs e)
        {
            // Polls for up to 10 seconds, taking about 200 ms per pass, until the value computed
            // from the per-type counts equals the money-out total reported by the device.
            TransactionPoll tp = (TransactionPoll)e.Argument;
            DateTime end = DateTime.Now.AddSeconds(10.0f);
            Boolean sum = false;
            int j = 0;
            Int32 pollTime = 100;

            do
            {
                j = 0;

                tp.MoneyTotal = cct.requestMoneyOut();
                System.Threading.Thread.Sleep(pollTime);
                tp.CoinsByType = cct.requestCoinsOutByType();
                System.Threading.Thread.Sleep(pollTime);

                for (int n = 0; n < 16; n++)
                {
                    if (tp.CoinIDs.Count > n)
                    {
                        // Pairs the n-th collected coin ID with the n-th per-type count, valued by
                        // GetValueFromCoinID, so an ID that yields 0 adds nothing. Example: counts
                        // 2 and 1 with values 20 and 10 give 50.
                        j += (tp.CoinsByType[n] * GetValueFromCoinID(tp.CoinIDs[n]));
                    }
                }
                bgw.ReportProgress(0, tp);
                // A match ends the loop; otherwise it repeats until the deadline, and no result is
                // set either way.
                if (j == tp.MoneyTotal) sum = true;
            } while (!sum && DateTime.Now < end);
        }

        /// <summary>
        /// Commences pay in transaction.
        /// </summary>
        private void btnPay_Click(object sender, RoutedEventArgs e)
        {
            // Does nothing for an empty basket and shows a message when items are due but no
            // device is open. Otherwise it switches to pay-in, sets up the coin slots, then starts
            // money in; the slot setup must come first, since the progress handlers read the
            // visibility it sets.
            int fundsDue = 0;
            foreach (ShoppingItem item in purch) fundsDue += item.Price;

            if (fundsDue > 0 && cct == null)
                MessageBox.Show("Could not connect to CR5000.", Title);
            else if (fundsDue > 0)
            {
                SetDisplayMode(DisplayModes.PAYIN);
                PopulateCoinLabels();
                MoneyInTransaction();
            }
        }

        /// <summary>
        /// Reads a value from a 7-character ID, as stored in the coin labels with their trailing
        /// colon, by parsing the characters at positions 2 to 4: XX050A: gives 50. Other lengths or
        /// non-numeric characters give 0.
        /// </summary>
        private int GetValueFromCoinID(string coinID)
        {
            int output = 0;
            if (coinID.Length == 7)
            {
                try
                {
                    output = Convert.ToInt32(coinID.Substring(2, 3));
                }
                catch { output = 0; }
            }
            return output;
        }


        //--------------------------------------------------------------------------
        // EXIT.

        private void Window_Unloaded(object sender, RoutedEventArgs e)
        {
            // Releases the synthesizer if it was created.
            if (ss != null) ss.Dispose();
        }

        private void imgSoundOn_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // Turns sound off, swaps the icons and saves the setting so it lasts across runs;
            // imgSoundOff_MouseUp does the reverse.
            imgSoundOn.Visibility = System.Windows.Visibility.Hidden;
            imgSoundOff.Visibility = System.Windows.Visibility.Visible;
            CR5000ControlWPF.Properties.Settings.Default.soundOn = false;
            CR5000ControlWPF.Properties.Settings.Default.Save();
        }

        private void imgSoundOff_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // Turns sound back on and saves the setting, so Speak resumes and the idle screen
            // shows this icon next time.
            imgSoundOff.Visibility = System.Windows.Visibility.Hidden;
            imgSoundOn.Visibility = System.Windows.Visibility.Visible;
            CR5000ControlWPF.Properties.Settings.Default.soundOn = true;
            CR5000ControlWPF.Properties.Settings.Default.Save();

        }
    }
}
