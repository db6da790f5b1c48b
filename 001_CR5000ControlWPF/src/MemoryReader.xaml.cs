/*
 * Detects which ccTalk peripherals are fitted on the device whose HID serial number is saved in
 * settings, then reads the memory of the chosen ones into a timestamped export subfolder. Each
 * memory goes to a .mem file with a text header, and the controller's SDD data can also be saved
 * as SDD.bin. Detection runs one BackgroundWorker again and again: each completion shows or hides
 * one peripheral's row and starts the worker with the next type. Collection chains a second worker
 * the same way, writing files on the UI thread after each step, while FactoryMode progress events
 * are relayed through ReportProgress to the matching bar. Window_Loaded must connect through
 * initDevice before either chain runs, because both read cct; folderpath, foldersub and
 * sddRequested are set before collection starts and are read by its handlers.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Media;
using ccTalk;
using System.ComponentModel;
using System.Windows.Controls;
using Ionic.Zip;

namespace CR5000ControlWPF
{
    public partial class MemoryReader : Window
    {
        /// <summary>
        /// Set only by initDevice once a device opens; null means not connected, which
        /// Window_Loaded and Button_Click check before using it.
        /// </summary>
        private clsCCTalk cct = null;
        /// <summary>
        /// Created anew in collectResults for each collection run from cct.device; its progress
        /// event is relayed through bgwCollect.
        /// </summary>
        private FactoryMode fm = null;
        /// <summary>
        /// Detection worker, restarted from its own completed handler for each peripheral type;
        /// this works because a BackgroundWorker is no longer busy when it raises
        /// RunWorkerCompleted.
        /// </summary>
        private BackgroundWorker bgw = null;
        /// <summary>
        /// Collection worker, restarted from collectResults_RunWorkerCompleted once per peripheral
        /// type in the same way as bgw.
        /// </summary>
        private BackgroundWorker bgwCollect = null;
        /// <summary>
        /// Root export folder, taken from settings or the Personal folder at load and replaced when
        /// the user picks a new folder.
        /// </summary>
        private string folderpath = string.Empty;
        /// <summary>
        /// Subfolder name for the current run, computed once in collectResults so every file of one
        /// run shares the same timestamped folder.
        /// </summary>
        private string foldersub = string.Empty;
        /// <summary>
        /// Used in status messages, the window title, the subfolder name and to pick the product
        /// colour style.
        /// </summary>
        private string _productName = string.Empty;
        /// <summary>
        /// Snapshot of chkSDD taken on the UI thread in collectResults, so the worker thread reads
        /// this field instead of the checkbox.
        /// </summary>
        private bool sddRequested = false;


        /// <summary>
        /// Constructor 
        /// </summary>
        public MemoryReader(string ProductName)
        {
            InitializeComponent();
            _productName = ProductName;
        }

        /// <summary>
        /// Initialise the ccTalk device
        /// </summary>
        /// <returns></returns>
        private bool initDevice(bool displayResult = true)
        {
            // Returns true only when the saved serial number resolves to a HID device that opens;
            // in every other case cct keeps its previous value.
            bool result = false;
            // An empty saved serial number skips the device lookup and reports that no HID device
            // was identified.
            if (Properties.Settings.Default.lastDeviceSerialNumber != string.Empty)
            {
                HID.HIDDeviceInfo deviceInfo = clsCCTalkSupport.getDeviceBySerialNumber(Properties.Settings.Default.lastDeviceSerialNumber);
                if (deviceInfo != null)
                {
                    HID.HIDDevice device = new HID.HIDDevice();
                    if (device.Open(deviceInfo))
                    {
                        // All later reads, detection queries and the FactoryMode in collectResults
                        // go through this instance and its device.
                        this.cct = new clsCCTalk(device);
                        if (displayResult) createStatusEntry(String.Format("{0} Connected", _productName), scriptTaskResult.pass, true);

                        result = true;
                    }
                }
                else
                {
                    if (displayResult) createStatusEntry(String.Format("Could not connect to {0}", _productName), scriptTaskResult.fail, true);
                }
            }
            else
            {
                if (displayResult) createStatusEntry(String.Format("Could not connect to {0} (No HID device identified for connection)", _productName), scriptTaskResult.fail, true);
            }
            return result;
        }

        /// <summary>
        /// Runs when the window loads: styles the window, sets progress bar ranges, resolves the
        /// export folder, connects, and starts detection only when the connection succeeds.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            AssignProductStyle();

            // barAll is advanced by one in collectResults_RunWorkerCompleted for each finished
            // peripheral step.
            barAll.Maximum = 7;
            // These bars are on a 0 to 100 scale, matching the percentages computed in
            // Fm_ProgramProgressEvent and the value 100 set when a step completes.
            barCbx.Maximum = barVal.Maximum = barTcr.Maximum = barCbx.Maximum = barHp1.Maximum = barHp2.Maximum = barHp3.Maximum = barHp4.Maximum = 100;
            // barSDD is driven by progress reports tagged peripheralTypes.All in
            // collectResults_ProgressChanged.
            barSDD.Maximum = 22;
            
            folderpath = Properties.Settings.Default.lastMemoryExtractLocation;
            // With no saved location the export root falls back to the user's Personal (Documents)
            // folder.
            if (folderpath.Length == 0) folderpath = Environment.GetFolderPath(Environment.SpecialFolder.Personal);

            this.initDevice(true);
            // Detection calls cct on the worker thread, so it is started only after initDevice has
            // set cct.
            if (this.cct != null)
            {
                setConnectedImage(true);
                this.initDisplay();
            }
            else
            {
                setConnectedImage(false);
            }
        }

        /// <summary>
        /// Create a new status entry. There are three types of status entry, fail, pass, information. Each one show display a thumbnail image in addition to the text message.
        /// </summary>
        /// <param name="message">The message to display</param>
        /// <param name="result">The result, either fail, pass or informative</param>
        /// <param name="showIcon">Show the icon in the status bar</param>
        private void createStatusEntry(string message, scriptTaskResult result, bool showIcon = true)
        {
            // With showIcon false the previous icon stays, and only the text is replaced.
            if (showIcon)
            {
                switch (result)
                {
                    case scriptTaskResult.fail: imgStatus.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("/CR5000ControlWPF;component/resources/transaction48fail.png", UriKind.Relative)); break;
                    case scriptTaskResult.pass: imgStatus.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("/CR5000ControlWPF;component/resources/transaction48good.png", UriKind.Relative)); break;
                    default: imgStatus.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("/CR5000ControlWPF;component/resources/info.png", UriKind.Relative)); break;
                }
            }
            // Replaces any existing status text, unlike the list overload, which appends.
            txtStatus.Text = message;
        }

        /// <summary>
        /// Create a new status entry. There are three types of status entry, fail, pass, information. Each one show display a thumbnail image in addition to the text message.
        /// </summary>
        /// <param name="message">The message to display</param>
        /// <param name="result">The result, either fail, pass or informative</param>
        /// <param name="showIcon">Show the icon in the status bar</param>
        private void createStatusEntry(System.Collections.Generic.List<string> message, scriptTaskResult result, bool showIcon = true)
        {
            if (showIcon)
            {
                switch (result)
                {
                    case scriptTaskResult.fail: imgStatus.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("/CR5000ControlWPF;component/resources/transaction48fail.png", UriKind.Relative)); break;
                    case scriptTaskResult.pass: imgStatus.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("/CR5000ControlWPF;component/resources/transaction48good.png", UriKind.Relative)); break;
                    default: imgStatus.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("/CR5000ControlWPF;component/resources/info.png", UriKind.Relative)); break;
                }
            }
            // Each entry is appended with a trailing newline to whatever text is already shown, so
            // earlier messages are kept.
            foreach (string entry in message) txtStatus.Text += String.Format("{0}{1}", entry, Environment.NewLine);
        }

        /// <summary>
        /// Set whether the device is connected or not. Displays a thumbnail image for the connected status
        /// </summary>
        /// <param name="connected">Whether or not the device is connected</param>
        private void setConnectedImage(bool connected)
        {
            // The icon and tooltip give the only connection indicator in this window.
            if (connected)
            {
                imgConnection.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("/CR5000ControlWPF;component/resources/device64good.png", UriKind.Relative));
                imgConnection.ToolTip = "Connected";
            }
            else
            {
                imgConnection.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("/CR5000ControlWPF;component/resources/device64fail.png", UriKind.Relative));
                imgConnection.ToolTip = "Not connected";
            }
        }


        /// <summary>
        /// Initialise the machine display
        /// </summary>
        private void initDisplay()
        {
            // Clears the status and hides every peripheral row, including SDD, so that only rows
            // reported as fitted by the detection chain reappear.
            imgStatus.Source = null;
            txtStatus.Text = "";
            displayPeripheral(false, this.lblCnt, this.barCnt, this.pnlCnt);
            displayPeripheral(false, this.lblVal, this.barVal, this.pnlVal);
            displayPeripheral(false, this.lblTcr, this.barTcr, this.pnlTcr);
            displayPeripheral(false, this.lblCbx, this.barCbx, this.pnlCbx);
            displayPeripheral(false, this.lblHp1, this.barHp1, this.pnlHp1);
            displayPeripheral(false, this.lblHp2, this.barHp2, this.pnlHp2);
            displayPeripheral(false, this.lblHp3, this.barHp3, this.pnlHp3);
            displayPeripheral(false, this.lblHp4, this.barHp4, this.pnlHp4);
            displayPeripheral(false, this.lblSDD, this.barSDD, this.pnlSDD);

            // A fresh worker is created each time, so its handlers are attached exactly once to
            // this instance.
            bgw = new BackgroundWorker();
            bgw.WorkerReportsProgress = false;
            bgw.WorkerSupportsCancellation = false;
            bgw.DoWork += new DoWorkEventHandler(initDisplay_doWork);
            bgw.RunWorkerCompleted += new RunWorkerCompletedEventHandler(initDisplay_complete);
            // Detection starts at CONTROLLER; initDisplay_complete restarts the worker with each
            // following type.
            bgw.RunWorkerAsync(peripheralTypes.CONTROLLER);
        }

        /// <summary>
        /// Display the peripheral when ready
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void initDisplay_complete(object sender, RunWorkerCompletedEventArgs e)
        {
            // Result is the MemoryReaderPeripheral built in initDisplay_doWork for the type that
            // was just queried.
            MemoryReaderPeripheral mp = (MemoryReaderPeripheral)e.Result;
            // All acts as a stop marker: only HOPPER_4 and unlisted types leave it unchanged,
            // which ends the chain.
            peripheralTypes nextPeriperalType = peripheralTypes.All;
            switch (mp.PeripheralType)
            {
                case peripheralTypes.CONTROLLER:
                    displayPeripheral(mp.IsFitted, this.lblCnt, this.barCnt, this.pnlCnt);
                    // The SDD row follows the controller's fitted state, because SDD data is read
                    // during the controller step.
                    displayPeripheral(mp.IsFitted, this.lblSDD, this.barSDD, this.pnlSDD);
                    nextPeriperalType = peripheralTypes.COIN_ACCEPTOR;
                    break;
                case peripheralTypes.COIN_ACCEPTOR:
                    displayPeripheral(mp.IsFitted, this.lblVal, this.barVal, this.pnlVal);
                    nextPeriperalType = peripheralTypes.DENOMINATOR_1;
                    break;
                case peripheralTypes.DENOMINATOR_1:
                    displayPeripheral(mp.IsFitted, this.lblTcr, this.barTcr, this.pnlTcr);
                    nextPeriperalType = peripheralTypes.DENOMINATOR_2;
                    break;
                case peripheralTypes.DENOMINATOR_2:
                    displayPeripheral(mp.IsFitted, this.lblCbx, this.barCbx, this.pnlCbx);
                    nextPeriperalType = peripheralTypes.HOPPER_1;
                    break;
                case peripheralTypes.HOPPER_1:
                    displayPeripheral(mp.IsFitted, this.lblHp1, this.barHp1, this.pnlHp1);
                    nextPeriperalType = peripheralTypes.HOPPER_2;
                    break;
                case peripheralTypes.HOPPER_2:
                    displayPeripheral(mp.IsFitted, this.lblHp2, this.barHp2, this.pnlHp2);
                    nextPeriperalType = peripheralTypes.HOPPER_3;
                    break;
                case peripheralTypes.HOPPER_3:
                    displayPeripheral(mp.IsFitted, this.lblHp3, this.barHp3, this.pnlHp3);
                    nextPeriperalType = peripheralTypes.HOPPER_4;
                    break;
                case peripheralTypes.HOPPER_4:
                    displayPeripheral(mp.IsFitted, this.lblHp4, this.barHp4, this.pnlHp4);
                    break;
                default:
                    break;
            }

            // The chain order is CONTROLLER, COIN_ACCEPTOR, DENOMINATOR_1, DENOMINATOR_2, then
            // HOPPER_1 to HOPPER_4, one device query per step.
            if (nextPeriperalType != peripheralTypes.All)
            {
                bgw.RunWorkerAsync(nextPeriperalType);
            }
            else
            {
                // Once detection ends, the folder label shows the saved location, or the Personal
                // folder when none is saved.
                if (Properties.Settings.Default.lastMemoryExtractLocation.Length == 0)
                    lblDFolder.Content = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                else
                    lblDFolder.Content = Properties.Settings.Default.lastMemoryExtractLocation;
            }
        }

        /// <summary>
        /// Background task to interogate the underlying ccTalk hardware and work out what is fitted ready for reading for memory
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void initDisplay_doWork(object sender, DoWorkEventArgs e)
        {
            // Runs on the worker thread and touches only cct; the false marks the entry as not
            // requested, since detection reads no memory.
            peripheralTypes pType = (peripheralTypes)e.Argument;
            e.Result = new MemoryReaderPeripheral(pType, false, this.cct.isPeripheralDeviceFitted(pType));
        }

        /// <summary>
        /// Display the peripheral when ready
        /// </summary>
        /// <param name="fitted">Peripheral is fitted</param>
        /// <param name="lbl">The label to display the text</param>
        /// <param name="pbar">The progress bar to show</param>
        /// <param name="stk">The stack panel that contains the label, progress bar and checkbox for the peripheral</param>
        private void displayPeripheral(bool fitted, Label lbl, ProgressBar pbar, System.Windows.Controls.StackPanel stk)
        {
            // Hidden rather than Collapsed, so rows of absent peripherals keep their space and the
            // layout does not shift.
            lbl.Visibility = pbar.Visibility = stk.Visibility = (fitted ? Visibility.Visible : Visibility.Hidden);
        }

        /// <summary>
        /// Select the folder to export the memory to
        /// </summary>
        private void selectExportFolder()
        {
            // Cancelling the folder dialog closes the whole Memory Reader window, not just the
            // dialog.
            bool closeScript = false;

            string path = selectFolderDialog(Properties.Settings.Default.lastMemoryExtractLocation);
            if (path.Length > 0)
            {
                // The choice is persisted, so the next session and the folder label at load start
                // from it.
                Properties.Settings.Default.lastMemoryExtractLocation = path;
                Properties.Settings.Default.Save();
                folderpath = path;
            }
            else { closeScript = true; }

            if (closeScript) this.Close();
        }

        /// <summary>
        /// Present a form dialog to allow the user to select the export folder
        /// </summary>
        /// <returns>String path to the folder</returns>
        private string selectFolderDialog(string defaultLocation)
        {
            // An empty result means the dialog was cancelled; selectExportFolder treats it that
            // way.
            string result = string.Empty;
            // A WinForms FolderBrowserDialog is used from WPF and disposed by the using block
            // after it closes.
            using (System.Windows.Forms.FolderBrowserDialog ofd = new System.Windows.Forms.FolderBrowserDialog())
            {
                // The dialog opens at the given location, or at the Personal folder when none is
                // given.
                if (defaultLocation.Length == 0) ofd.SelectedPath = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                else ofd.SelectedPath = defaultLocation;

                if (ofd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    result = ofd.SelectedPath;
                }
            }
            return result;
        }

        /// <summary>
        /// Build the subfolder based on the machine configuration and date of extract
        /// </summary>
        /// <returns></returns>
        private string buildSubFolder()
        {
            // The result follows the pattern "yyyyMMdd HHmmss Memory Pack Chassis <serial>
            // <product>", or "Controller <serial>" in place of the chassis part.
            string serial = string.Empty;

            // When DENOMINATOR_1 is fitted its serial, labelled Chassis, names the folder;
            // otherwise the controller's own serial is used.
            if (cct.isPeripheralDeviceFitted(peripheralTypes.DENOMINATOR_1)) serial = "Chassis " + cct.getPeripheralSerialNumber(peripheralTypes.DENOMINATOR_1).ToString();
            else serial = "Controller " + cct.getSerialNumber().ToString();

            return string.Format("{0} Memory Pack {1} {2}", DateTime.Now.ToString("yyyyMMdd HHmmss"), serial, _productName);
        }

        /// <summary>
        /// Collect the results 
        /// </summary>
        private void collectResults()
        {
            clearResults();
            // The blind grid covers the window during collection and is hidden again on error or
            // after the HOPPER_4 step.
            this.grdBlind.Visibility = Visibility.Visible;

            barAll.Value = barCnt.Value = barVal.Value = barTcr.Value = barCbx.Value = barHp1.Value = barHp2.Value = barHp3.Value = barHp4.Value = 0;
            // Computed once here, so the timestamp stays fixed for the whole run even though steps
            // finish at different times.
            this.foldersub = buildSubFolder();
            // Read now on the UI thread because collectResults_DoWork cannot touch the checkbox.
            this.sddRequested = chkSDD.IsChecked.Value;
            this.bgwCollect = new BackgroundWorker();
            this.bgwCollect.WorkerReportsProgress = true;
            this.bgwCollect.WorkerSupportsCancellation = false;

            // Progress events from this FactoryMode feed Fm_ProgramProgressEvent while its reads
            // run in collectResults_DoWork.
            this.fm = new FactoryMode(cct.device);
            this.fm.ProgramProgressEvent += Fm_ProgramProgressEvent;

            this.bgwCollect.DoWork += new DoWorkEventHandler(collectResults_DoWork);
            this.bgwCollect.RunWorkerCompleted += new RunWorkerCompletedEventHandler(collectResults_RunWorkerCompleted);
            this.bgwCollect.ProgressChanged += new ProgressChangedEventHandler(collectResults_ProgressChanged);
            // Collection starts at CONTROLLER; each step carries the checkbox state as Requested
            // and a fresh fitted query.
            this.bgwCollect.RunWorkerAsync(new MemoryReaderPeripheral(peripheralTypes.CONTROLLER, chkCnt.IsChecked.Value, cct.isPeripheralDeviceFitted(peripheralTypes.CONTROLLER)));
        }

        /// <summary>
        /// Handler to deal with progress event
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Fm_ProgramProgressEvent(object sender, ProgramProgressEventArgs e)
        {
            // ReportProgress passes the value to collectResults_ProgressChanged on the UI thread;
            // for example totalProgress 200 and currentProgress 50 give 100 / 200 * 50 = 25. A
            // zero totalProgress gives an infinite or NaN value, which Convert.ToInt32 rejects
            // with an OverflowException.
            if (this.bgwCollect != null) this.bgwCollect.ReportProgress(Convert.ToInt32(100.0F / e.totalProgress * e.currentProgress), e.peripheralType);
        }

        void collectResults_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // UserState carries the peripheral type passed to ReportProgress and picks which bar
            // receives the percentage.
            peripheralTypes pType = (peripheralTypes)e.UserState;
            switch (pType)
            {
                case peripheralTypes.CONTROLLER: barCnt.Value = e.ProgressPercentage; break;
                case peripheralTypes.COIN_ACCEPTOR: barVal.Value = e.ProgressPercentage; break;
                case peripheralTypes.DENOMINATOR_1: barTcr.Value = e.ProgressPercentage; break;
                case peripheralTypes.DENOMINATOR_2: barCbx.Value = e.ProgressPercentage; break;
                case peripheralTypes.HOPPER_1: barHp1.Value = e.ProgressPercentage; break;
                case peripheralTypes.HOPPER_2: barHp2.Value = e.ProgressPercentage; break;
                case peripheralTypes.HOPPER_3: barHp3.Value = e.ProgressPercentage; break;
                case peripheralTypes.HOPPER_4: barHp4.Value = e.ProgressPercentage; break;
                // A report tagged All drives the SDD bar, since All stands for no single
                // peripheral.
                case peripheralTypes.All: barSDD.Value = e.ProgressPercentage; break;
                default: break;
            }
        }

        /// <summary>
        /// Completed the collection of data
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void collectResults_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // An exception from collectResults_DoWork ends the chain here: the overlay is removed,
            // the message shown, and later peripherals are not read.
            if (e.Error != null)
            {
                this.grdBlind.Visibility = Visibility.Hidden;
                DisplayCompletedMessage(e.Error.Message, false);
                return;
            }

            if (!Directory.Exists(this.folderpath)) { Directory.CreateDirectory(this.folderpath); }
            // All files of this run go into the per-run subfolder under the export root.
            string exportFolder = Path.Combine(folderpath, foldersub);

            MemoryReaderPeripheral mp = (MemoryReaderPeripheral)e.Result;
            // A file is written only when this step actually read memory; skipped steps still
            // advance the chain below.
            if (mp.IsFitted && mp.Memory != null)
            {
                // The subfolder is created lazily, so it may not exist at all if no peripheral
                // produced data.
                if (!Directory.Exists(exportFolder)) { Directory.CreateDirectory(exportFolder); }

                /* Write the Memory */
                using (FileStream fs = new FileStream(Path.Combine(exportFolder, String.Format("{0}{1}", peripheralTypeDescription(mp.PeripheralType), ".mem")), System.IO.FileMode.CreateNew))
                {
                    // BinaryWriter.Write(string) writes the header as a length-prefixed UTF-8
                    // string, so readers of the .mem file must read that prefix before the memory
                    // bytes that follow.
                    using (BinaryWriter bw = new BinaryWriter(fs))
                    {
                        // Build the file header and prepend it to the data
                        bw.Write(buildFileHeader(mp.PeripheralType));
                        bw.Write(mp.Memory);
                    }
                    fs.Close();
                }
            }

            /* Write the SDD if on the controller */
            if (mp.PeripheralType == peripheralTypes.CONTROLLER && mp.SDD != null)
            {
                // SDD.bin is written whenever the controller step returned SDD data, regardless of
                // whether controller memory was requested.
                if (!Directory.Exists(exportFolder)) { Directory.CreateDirectory(exportFolder); }
                using (FileStream fs = new FileStream(Path.Combine(exportFolder, "SDD.bin"), System.IO.FileMode.CreateNew))
                {
                    using (BinaryWriter bw = new BinaryWriter(fs))
                    {
                        bw.Write(mp.SDD);
                    }
                    fs.Close();
                }
            }

            // One increment per finished peripheral step, whether or not anything was read.
            barAll.Value++;
            // Each case marks its row complete only when it was requested, then queues the next
            // type with its checkbox and fitted state read now on the UI thread.
            switch (mp.PeripheralType)
            {
                case peripheralTypes.CONTROLLER:
                    // The check uses only Requested, not IsFitted.
                    if (mp.Requested)
                    {
                        barCnt.Value = 100;
                        imgCnt.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("/CR5000ControlWPF;component/resources/transaction48good.png", UriKind.Relative));
                    }
                    // Next step: the coin acceptor.
                    bgwCollect.RunWorkerAsync(new MemoryReaderPeripheral(peripheralTypes.COIN_ACCEPTOR, chkVal.IsChecked.Value, cct.isPeripheralDeviceFitted(peripheralTypes.COIN_ACCEPTOR)));
                    break;
                case peripheralTypes.COIN_ACCEPTOR:
                    if (mp.Requested)
                    {
                        barVal.Value = 100;
                        imgVal.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("/CR5000ControlWPF;component/resources/transaction48good.png", UriKind.Relative));
                    }
                    bgwCollect.RunWorkerAsync(new MemoryReaderPeripheral(peripheralTypes.DENOMINATOR_1, chkTcr.IsChecked.Value, cct.isPeripheralDeviceFitted(peripheralTypes.DENOMINATOR_1)));
                    break;
                case peripheralTypes.DENOMINATOR_1:
                    if (mp.Requested)
                    {
                        barTcr.Value = 100;
                        imgTcr.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("/CR5000ControlWPF;component/resources/transaction48good.png", UriKind.Relative));
                    }
                    bgwCollect.RunWorkerAsync(new MemoryReaderPeripheral(peripheralTypes.DENOMINATOR_2, chkCbx.IsChecked.Value, cct.isPeripheralDeviceFitted(peripheralTypes.DENOMINATOR_2)));
                    break;
                case peripheralTypes.DENOMINATOR_2:
                    if (mp.Requested)
                    {
                        barCbx.Value = 100;
                        imgCbx.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("/CR5000ControlWPF;component/resources/transaction48good.png", UriKind.Relative));
                    }
                    bgwCollect.RunWorkerAsync(new MemoryReaderPeripheral(peripheralTypes.HOPPER_1, chkHp1.IsChecked.Value, cct.isPeripheralDeviceFitted(peripheralTypes.HOPPER_1)));
                    break;
                case peripheralTypes.HOPPER_1:
                    if (mp.Requested)
                    {
                        barHp1.Value = 100;
                        imgHp1.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("/CR5000ControlWPF;component/resources/transaction48good.png", UriKind.Relative));
                    }
                    bgwCollect.RunWorkerAsync(new MemoryReaderPeripheral(peripheralTypes.HOPPER_2, chkHp2.IsChecked.Value, cct.isPeripheralDeviceFitted(peripheralTypes.HOPPER_2)));
                    break;
                case peripheralTypes.HOPPER_2:
                    if (mp.Requested)
                    {
                        barHp2.Value = 100;
                        imgHp2.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("/CR5000ControlWPF;component/resources/transaction48good.png", UriKind.Relative));
                    }
                    bgwCollect.RunWorkerAsync(new MemoryReaderPeripheral(peripheralTypes.HOPPER_3, chkHp3.IsChecked.Value, cct.isPeripheralDeviceFitted(peripheralTypes.HOPPER_3)));
                    break;
                case peripheralTypes.HOPPER_3:
                    if (mp.Requested)
                    {
                        barHp3.Value = 100;
                        imgHp3.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("/CR5000ControlWPF;component/resources/transaction48good.png", UriKind.Relative));
                    }
                    bgwCollect.RunWorkerAsync(new MemoryReaderPeripheral(peripheralTypes.HOPPER_4, chkHp4.IsChecked.Value, cct.isPeripheralDeviceFitted(peripheralTypes.HOPPER_4)));
                    break;
                // HOPPER_4 is the last step; it queues nothing and reports the export folder.
                case peripheralTypes.HOPPER_4:
                    if (mp.Requested)
                    {
                        barHp4.Value = 100;
                        imgHp4.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("/CR5000ControlWPF;component/resources/transaction48good.png", UriKind.Relative));
                    }
                    this.grdBlind.Visibility = Visibility.Hidden;
                    DisplayCompletedMessage(exportFolder, true);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// The folderpath parameter hides the field; on failure it carries the error message
        /// instead of a path.
        /// </summary>
        private void DisplayCompletedMessage(string folderpath, bool isOK)
        {
            if (isOK) txtStatus.Text = string.Format("Export complete. Files have been exported to {0}", folderpath);
            else      txtStatus.Text = string.Format("Export failed to complete. {0}", folderpath);
            // The icon name is built from "good" or "fail", matching the transaction48good and
            // transaction48fail resources used elsewhere.
            imgStatus.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(String.Format("/CR5000ControlWPF;component/resources/transaction48{0}.png", isOK ? "good" : "fail"), UriKind.Relative));
        }

        /// <summary>
        /// Collect the results from the machine, either a memory page, whole memory or nothing for unselected chips
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e">The Object Argument contains the peripheral to read</param>
        private void collectResults_DoWork(object sender, DoWorkEventArgs e)
        {
            // Runs on the worker thread and uses only the argument, fm and sddRequested, never UI
            // controls.
            MemoryReaderPeripheral mr = (MemoryReaderPeripheral)e.Argument;
            // Memory is read only for peripherals that are both fitted and requested; others pass
            // through unchanged.
            if (mr.IsFitted & mr.Requested)
            {
                // The entry is rebuilt with the memory read by FactoryMode, keeping its type and
                // flags.
                mr = new MemoryReaderPeripheral(mr.PeripheralType, fm.ReadMemory(true, mr.PeripheralType), mr.Requested, mr.IsFitted);
            }
            // The SDD read depends only on sddRequested, not on whether controller memory was
            // requested.
            if (mr.PeripheralType == peripheralTypes.CONTROLLER && this.sddRequested) mr.SDD = this.fm.ReadSDD(true);

            e.Result = mr;
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // Does nothing when no device is connected, so fm and the chain are never started
            // without cct.
            if (this.cct != null) collectResults();
        }

        /// <summary>
        /// Initiate the selection of the export folder location
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnDFolder_Click(object sender, RoutedEventArgs e)
        {
            // Cancelling the dialog closes this window, as selectExportFolder does.
            this.selectExportFolder();
        }

        private string peripheralTypeDescription(peripheralTypes peripheralType) {
            // These names become the .mem file names and the header Type line; All and unlisted
            // types give "Unknown".
            string desc = "Unknown";

            switch (peripheralType) {
                case peripheralTypes.All: desc = "Unknown"; break;
                case peripheralTypes.CONTROLLER: desc = "Controller"; break;
                case peripheralTypes.COIN_ACCEPTOR: desc = "Coin Acceptor"; break;
                // The DENOMINATOR types use display names that differ from their enum names.
                case peripheralTypes.DENOMINATOR_1: desc = "Transfer Chamber"; break;
                case peripheralTypes.DENOMINATOR_2: desc = "Active Cashbox"; break;
                case peripheralTypes.HOPPER_1: desc = "Hopper 1"; break;
                case peripheralTypes.HOPPER_2: desc = "Hopper 2"; break;
                case peripheralTypes.HOPPER_3: desc = "Hopper 3"; break;
                case peripheralTypes.HOPPER_4: desc = "Hopper 4"; break;
            }
            return desc;
        }

        /// <summary>
        /// Build the file header information for the extracted file based on all the particulars of the peripheralType
        /// </summary>
        /// <param name="peripheralType"></param>
        /// <returns></returns>
        private string buildFileHeader(peripheralTypes peripheralType)
        {
            // Each following line queries the device through cct at write time, on the UI thread,
            // for the peripheral being saved.
            string header = string.Format("Incoming Service Report {0}", DateTime.Now.ToString("dd-MMM-yyyy HH:mm"));
            header = string.Format("{0}{1}Type: {2}{1}", header, Environment.NewLine, peripheralTypeDescription(peripheralType));
            header = string.Format("{0}Serial Number: {1}{2}", header, this.cct.getPeripheralSerialNumber(peripheralType), Environment.NewLine);
            header = string.Format("{0}Firmware: {1}{2}", header, this.cct.getPeripheralFirmware(peripheralType), Environment.NewLine);
            header = string.Format("{0}Bootloader: {1}{2}", header, this.cct.getPeripheralBootloader(peripheralType), Environment.NewLine);
            header = string.Format("{0}Build Code: {1}{2}", header, this.cct.getPeripheralBuildCode(peripheralType), Environment.NewLine);
            header = string.Format("{0}Product: {1}{2}", header, this.cct.getPeripheralProductCode(peripheralType), Environment.NewLine);
            // Coin ID and capacity lines are added only for the four hopper types.
            if (peripheralType == peripheralTypes.HOPPER_1 | peripheralType == peripheralTypes.HOPPER_2 | peripheralType == peripheralTypes.HOPPER_3 | peripheralType == peripheralTypes.HOPPER_4)
            {
                header = string.Format("{0}Hopper Coin ID: {1}{2}", header, this.cct.getPeripheralHopperExtendedCoinID(peripheralType), Environment.NewLine);
                header = string.Format("{0}Hopper Capacity: {1}{2}", header, this.cct.getPeripheralHopperCapacity(peripheralType), Environment.NewLine);
            }
            // A blank line and a marker line end the header; the memory bytes follow directly in
            // the file.
            header = string.Format("{0}{1}{1}Memmory Dump{1}", header, Environment.NewLine);
            return header;
        }

        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            // Hides the overlay and closes the window.
            this.grdBlind.Visibility = Visibility.Hidden;
            this.Close();
        }

        private void chkAll_Click(object sender, RoutedEventArgs e)
        {
            // Copies the master checkbox to each row's checkbox.
            bool bChecked = chkAll.IsChecked.Value;

            // Only visible checkboxes change, so those on hidden rows keep their state, and chkSDD
            // is not touched.
            if (chkCnt.IsVisible) chkCnt.IsChecked = bChecked;
            if (chkVal.IsVisible) chkVal.IsChecked = bChecked;
            if (chkTcr.IsVisible) chkTcr.IsChecked = bChecked;
            if (chkCbx.IsVisible) chkCbx.IsChecked = bChecked;
            if (chkHp1.IsVisible) chkHp1.IsChecked = bChecked;
            if (chkHp2.IsVisible) chkHp2.IsChecked = bChecked;
            if (chkHp3.IsVisible) chkHp3.IsChecked = bChecked;
            if (chkHp4.IsVisible) chkHp4.IsChecked = bChecked;
        }

        private void clearResults()
        {
            // Clears every result icon and the status text before a new run.
            imgStatus.Source = imgAll.Source = imgCnt.Source = imgVal.Source = imgCbx.Source = imgTcr.Source = imgHp1.Source = imgHp2.Source = imgHp3.Source = imgHp4.Source = null;
            txtStatus.Text = "";
        }


        /// <summary>
        /// Determine what style to apply depending on the product value
        /// 
        /// Any unknown product will be Green
        /// </summary>
        /// <param name="styleBase"></param>
        /// <returns></returns>
        private string getProductSpecificStyle(string styleBase)
        {
            // For example styleBase "inputLabel" gives "inputLabelYellow" for CR6000 and
            // "inputLabelGreen" for CR5000 or any other name.
            string colour = "Green";
            switch (this._productName)
            {
                case "CR6000": { colour = "Yellow"; break; }
                case "CR5000": { colour = "Green"; break; }
                default: { break; }
            }

            return String.Format("{0}{1}", styleBase, colour);
        }

        /// <summary>
        /// Determine what colour brush to apply depending on the product value
        /// 
        /// Any unknown product will be Green
        /// </summary>
        /// <returns></returns>
        private string getProductSpecificColorBrush()
        {
            // Returns a resource key: "CR6000Yellow" for CR6000, otherwise "CR5000Green".
            string colour = "CR5000Green";
            switch (this._productName)
            {
                case "CR6000": { colour = "CR6000Yellow"; break; }
                case "CR5000": { colour = "CR5000Green"; break; }
                default: { break; }
            }

            return colour;
        }

        private void AssignProductStyle()
        {
            // The title and heading both carry the product name passed to the constructor.
            Title = string.Format("{0} Memory Reader", this._productName);

            lblTitle.Content = String.Format("{0} Memory Reader", this._productName);

            // Styles and brushes are looked up by key in the application-level resource
            // dictionary.
            lblDFolder.Style = lblAll.Style = lblCnt.Style = lblSDD.Style = lblVal.Style = lblTcr.Style = lblCbx.Style = lblHp1.Style = lblHp2.Style = lblHp3.Style = lblHp4.Style = (Style)Application.Current.Resources[getProductSpecificStyle("inputLabel")];
                                    
            barAll.Foreground = barCnt.Foreground = barSDD.Foreground = barVal.Foreground = barTcr.Foreground = barCbx.Foreground = barHp1.Foreground = barHp2.Foreground = barHp3.Foreground = barHp4.Foreground = (Brush)Application.Current.Resources[getProductSpecificColorBrush()];            
        }
    }
}
