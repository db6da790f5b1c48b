/*
 * Dialog that imports CR5000 currency ZIP archives, shows the stored currency issues, and programs
 * a chosen one into the device over ccTalk. An import copies the archive into a per-user folder,
 * extracts it flat into a country/issue subfolder, and loads that folder's index.txt into 16 coin
 * channel combos, up to four hopper combos and the macro and issue boxes. Programming reads those
 * controls, validates them on the UI thread, then hands a CurrencyProgramArguments to a
 * BackgroundWorker. The worker clears the old specs, programs channels, hoppers and the master
 * list, resets the device and waits for it to come back. Every step works through the shared _cct
 * connection, which the reset path replaces with a new one.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using ccTalk;

namespace CR5000ControlWPF
{
    /// <summary>
    /// Interaction logic for CurrencyChange.xaml
    /// </summary>
    public partial class CurrencyChange : Window
    {
        /// <summary>
        /// Milliseconds the worker keeps polling the activity register for the recycler to finish
        /// initialising after the post-program reconnect (60000 ms, so 60 seconds).
        /// </summary>
        private const int __REINITIALISE_LIMIT = 60000;

        /// <summary>
        /// Created afresh for each programming run; the worker method uses it to report progress
        /// text.
        /// </summary>
        private BackgroundWorker _bgw = null;

        /// <summary>
        /// Stays null when initComms cannot open the device. The worker swaps in a new instance
        /// after the reset reconnects, and finishProgramCurrency then reads the fault code through
        /// it.
        /// </summary>
        private clsCCTalk _cct = null;
        /// <summary>
        /// Connection errors gathered by initComms; any entry disables programming.
        /// </summary>
        List<string> _err = new List<string>();

        /// <summary>
        /// Change currency dialog
        /// </summary>
        public CurrencyChange()
        {
            // initComms runs before the import list is built, so _cct is already set or null when
            // a later inflateCurrency decides which hopper panels to show.
            InitializeComponent();
            initComms();
            displayExistingImports();
        }

        /// <summary>
        /// Opens the device whose serial number was saved in settings. Each failure adds one
        /// message, and the status line joins them with a leading space each.
        /// </summary>
        private void initComms()
        {
            if (Properties.Settings.Default.lastDeviceSerialNumber != string.Empty)
            {
                HID.HIDDeviceInfo lastDevice = clsCCTalkSupport.getDeviceBySerialNumber(Properties.Settings.Default.lastDeviceSerialNumber);

                if (lastDevice != null)
                {
                    HID.HIDDevice _dev = new HID.HIDDevice();
                    if (_dev.Open(lastDevice))
                        _cct = new clsCCTalk(_dev);
                    else
                        _err.Add("Could not open CR5000 connection.");
                }
                else
                    _err.Add("Could not connect to CR5000. (Could not find HID)");
            }
            else
                _err.Add("Could not connect to CR5000. (No HID)");

            if (_err.Count > 0)
            {
                lblStatus.Text = string.Empty;
                foreach (string s in _err)
                    lblStatus.Text += string.Format(" {0}", s);
                // With no connection the Program button stays disabled, so the worker never runs
                // against a null _cct from here.
                btnProgram.IsEnabled = false;
            }
            else
                lblStatus.Text = "Ready";
        }

        private void btnExit_Click(object sender, RoutedEventArgs e)
        {
            // False tells the caller of ShowDialog that nothing was confirmed.
            DialogResult = false;
            Close();
        }

        private void btnImport_Click(object sender, RoutedEventArgs e)
        {
            // doImport returns an empty string on cancel or failure, and inflateCurrency ignores
            // anything that is not five characters long.
            inflateCurrency(doImport());
        }

        /// <summary>
        /// Rebuilds cmbExist from the folders under ApplicationData\folderConfig\folderTempZIP,
        /// where each currency code folder holds one folder per issue. An issue folder "3" under
        /// "GB" is listed as "GB issue 03". Issue folder names must parse as integers for
        /// Convert.ToInt32.
        /// </summary>
        private void displayExistingImports()
        {
            cmbExist.Items.Clear();
            // Placeholder at index 0. cmbExist_SelectionChanged skips any entry that starts with
            // "[".
            cmbExist.Items.Add("[select]");

            // The folder chain is created here if missing, so the GetDirectories call below has a
            // folder to read on first run.
            string _curFLD = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Properties.Resources.folderConfig);
            if (!Directory.Exists(_curFLD))
                Directory.CreateDirectory(_curFLD);
            _curFLD = Path.Combine(_curFLD, Properties.Resources.folderTempZIP);

            if (!Directory.Exists(_curFLD))
                Directory.CreateDirectory(_curFLD);

            foreach (string _curPath in Directory.GetDirectories(_curFLD))
            {
                // _curPath is already a full path, so Path.Combine returns it unchanged and the
                // loop lists that code's issue folders.
                foreach (string _cd in Directory.GetDirectories(Path.Combine(_curFLD, _curPath)))
                {
                    cmbExist.Items.Add(string.Format("{0} issue {1:D2}",
                        Path.GetFileNameWithoutExtension(_curPath),
                        Convert.ToInt32(Path.GetFileNameWithoutExtension(_cd))));
                }
            }
        }

        /// <summary>
        /// Takes a relative path of the form "GB\03" (two-letter code, separator, two-digit issue).
        /// Any other length is ignored without a status message.
        /// </summary>
        private void inflateCurrency(string currencyCode)
        {
            if (currencyCode.Length == 5)
            {
                string _curFLD = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Properties.Resources.folderConfig);
                if (!Directory.Exists(_curFLD))
                    Directory.CreateDirectory(_curFLD);
                _curFLD = Path.Combine(_curFLD, Properties.Resources.folderTempZIP);

                if (!Directory.Exists(_curFLD))
                    Directory.CreateDirectory(_curFLD);
                _curFLD = Path.Combine(_curFLD, currencyCode);
                if (Directory.Exists(_curFLD))
                {
                    CurrencyIndexFile currentIndex =
                         new CurrencyIndexFile(Path.Combine(_curFLD, "index.txt"));

                    // The controls change only when the index lists at least one coin ID and one
                    // hopper entry and names a macro. Otherwise the previous values stay on
                    // screen.
                    if ((currentIndex.coinIDs.Count > 0) && (currentIndex.hoppers.Count > 0) && (currentIndex.coinMacro.Length >0))
                    {
                        // Fills channels cmbCh01 to cmbCh16 with "[empty]" plus every coin ID and
                        // preselects the i-th coin. Channels past the end of the list default to
                        // "[empty]".
                        for (int i = 1; i < 17; i++)
                            buildCombo((ComboBox)FindName(string.Format("cmbCh{0:D2}", i)), currentIndex.coinIDs, i, true);

                        for (int i = 1; i < 5; i++)
                        {
                            // Hopper panel i is shown only when there are at least i coin IDs, a
                            // connection exists, and the device reports that hopper as fitted.
                            // Hidden panels are skipped by validateProgramCurrency.
                            if (i > currentIndex.coinIDs.Count || _cct == null ||
                                !_cct.isPeripheralDeviceFitted(getHopperFromIndex(i)))
                                ((StackPanel)FindName(string.Format("spHpr{0:D2}", i))).Visibility = Visibility.Collapsed;
                            else
                            {
                                ((StackPanel)FindName(string.Format("spHpr{0:D2}", i))).Visibility = Visibility.Visible;
                                // Hopper combos have no "[empty]" entry, so hopper i preselects
                                // the i-th hopper item.
                                buildCombo((ComboBox)FindName(string.Format("cmbHpr{0:D2}", i)), currentIndex.hoppers, i, false);
                            }
                        }


                        txtMacro.Text = currentIndex.coinMacro;
                        // Shown as two digits. doProgramCurrency parses it back into the issue
                        // number that locates the spec folder.
                        txtIssue.Text = currentIndex.issueNumber.ToString("D2");
                    }
                }
                else
                    lblStatus.Text = "Failed to find selected currency files.";
            }
        }

        /// <summary>
        /// Maps 1 to 4 onto HOPPER_1 to HOPPER_4. Any other index falls back to
        /// peripheralTypes.All.
        /// </summary>
        private peripheralTypes getHopperFromIndex(int index)
        {
            peripheralTypes _ret = peripheralTypes.All;
            switch (index)
            {
                case 1:
                    _ret = peripheralTypes.HOPPER_1;
                    break;
                case 2:
                    _ret = peripheralTypes.HOPPER_2;
                    break;
                case 3:
                    _ret = peripheralTypes.HOPPER_3;
                    break;
                case 4:
                    _ret = peripheralTypes.HOPPER_4;
                    break;
            }

            return _ret;
        }

        /// <summary>
        /// Repopulates a combo and chooses its selection from a 1-based pointer. Example with three
        /// items: pointer 2 and showEmpty selects index 2, which is the second item because
        /// "[empty]" sits at 0. Pointer 5 is past the list, so index 0 is selected, which is
        /// "[empty]" or, without it, the first item.
        /// </summary>
        private void buildCombo(ComboBox combo, List<string> listItems, int pointer, bool showEmpty)
        {
            combo.Items.Clear();

            if (showEmpty)
                combo.Items.Add("[empty]");

            foreach (string _i in listItems)
                combo.Items.Add(_i);

            if (pointer <= listItems.Count)
            {
                if (showEmpty)
                    combo.SelectedIndex = pointer;
                else
                    combo.SelectedIndex = (pointer -1);
            }
            else
                combo.SelectedIndex = 0;
        }

        /// <summary>
        /// Lets the user pick an archive, extracts it, and returns "code\issue" such as "GB\03". It
        /// returns an empty string on cancel, on a rejected name, or when no country code could be
        /// found.
        /// </summary>
        private string doImport()
        {
            string _ret = string.Empty;
            int _curIssue = 0;
            // The dialog opens in the folder of the last imported archive, which is saved again
            // below on success.
            string _filename = selectFileDialog(Properties.Settings.Default.lastCurrencyZIP);
            if (_filename.Length > 0)
            {
                FileInfo _currentFilename = new FileInfo(_filename);

                if (validFileName(_currentFilename.Name))
                {
                    // Names follow the layout checked by validFileName. In "CR5000_GB_ISS_03.zip",
                    // characters 14 and 15 are "03", so the issue is 3.
                    _curIssue = Convert.ToInt32(_currentFilename.Name.Substring(14, 2)); ;
                    Properties.Settings.Default.lastCurrencyZIP = Path.GetDirectoryName(_filename);
                    Properties.Settings.Default.Save();

                    string _curFLD = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Properties.Resources.folderConfig);
                    if (!Directory.Exists(_curFLD))
                        Directory.CreateDirectory(_curFLD);
                    _curFLD = Path.Combine(_curFLD, Properties.Resources.folderTempZIP); ;

                    if (!Directory.Exists(_curFLD))
                        Directory.CreateDirectory(_curFLD);

                    string _destination = Path.Combine(_curFLD, new FileInfo(_filename).Name);
                    // The archive is also kept in the temp ZIP folder, overwriting any earlier
                    // copy with the same name.
                    File.Copy(_filename, _destination, true);

                    string _countryCode = string.Empty;
                    Ionic.Zip.ZipFile zip1 = Ionic.Zip.ZipFile.Read(_filename);

                    // The country code is the first two characters, uppercased, of the first .bin
                    // entry's file name other than index.txt. An entry "specs/gb10a.bin" gives
                    // "GB". With no such entry the code stays empty and the import is reported as
                    // invalid.
                    foreach (Ionic.Zip.ZipEntry entry in zip1)
                    {
                        if ((entry.FileName.ToUpper() != "INDEX.TXT") &&
                            (entry.FileName.Substring(entry.FileName.Length - 4, 4).ToUpper() == ".BIN")) 
                        {
                            _countryCode = Path.GetFileName(entry.FileName).Substring(0, 2).ToUpper();
                            break;
                        }
                    }

                    // The code comes from inside the archive, so the target folder is checked to
                    // resolve under the temp ZIP folder. A code of ".." would point outside it and
                    // is cleared, which leads to the error message.
                    if (_countryCode.Length > 0 &&
                        !isInsideFolder(_curFLD, Path.Combine(_curFLD, Path.Combine(_countryCode, _curIssue.ToString("D2")))))
                        _countryCode = string.Empty;

                    if (_countryCode.Length > 0)
                    {
                        string _extractTo = Path.Combine(_curFLD, Path.Combine(_countryCode, _curIssue.ToString("D2")));

                        if (!Directory.Exists(_extractTo))
                            Directory.CreateDirectory(_extractTo);
                        else
                        {
                            // An issue folder being re-imported is emptied first, so files dropped
                            // from the new archive do not linger. Subfolders are not touched.
                            foreach(FileInfo _f in new DirectoryInfo(_extractTo).GetFiles())
                                _f.Delete();
                        }

                        zip1.ToList().ForEach(delegate(Ionic.Zip.ZipEntry entry)
                        {
                            // Stripping directory parts from each entry name extracts every file
                            // flat into the issue folder, where the programming step looks for
                            // "<coinID>.bin" and the macro file.
                            entry.FileName = Path.GetFileName(entry.FileName);
                            entry.Extract(_extractTo);
                        });

                        // Changing the selection may raise cmbExist_SelectionChanged, which loads
                        // the same folder through inflateCurrency.
                        addToDropDownAndSelect(_countryCode, _curIssue);
                        _ret = Path.Combine(_countryCode, _curIssue.ToString("D2"));
                    }
                    else
                        lblStatus.Text = "Error reading currency. Is this a valid currency archive?";
                }
            }

            return _ret;
        }

        /// <summary>
        /// Normalises both paths and compares case-insensitively, with a separator appended to the
        /// base. This way a sibling such as "TempZIP2" does not count as inside "TempZIP".
        /// </summary>
        private static bool isInsideFolder(string baseFolder, string path)
        {
            string _base = Path.GetFullPath(baseFolder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return Path.GetFullPath(path).StartsWith(_base, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Accepts names of at least 15 characters that start with "CR5000_", end with ".ZIP", and
        /// have "_ISS_" at positions 9 to 13, all case-insensitive. Positions 7 and 8 (the code in
        /// the example above) are not checked.
        /// </summary>
        private bool validFileName(string filename)
        {
            bool _ret = false;

            if (filename.Length >= 15)
            {
                if (filename.Substring(0, 7).ToUpper() == "CR5000_" && filename.Substring(filename.Length - 4, 4).ToUpper() == ".ZIP")
                {
                    if (filename.Substring(9, 5).ToUpper() == "_ISS_")
                        _ret = true;
                }
            }

            return _ret;
        }

        private string selectFileDialog(string defaultLocation)
        {
            string _path = string.Empty;
            using (System.Windows.Forms.OpenFileDialog dlg = new System.Windows.Forms.OpenFileDialog())
            {
                // An empty saved location falls back to the user's Personal (Documents) folder.
                if (defaultLocation.Length == 0)
                    dlg.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                else
                    dlg.InitialDirectory = defaultLocation;

                dlg.Filter = "CR5000 currency files (*.zip)|*.zip";
                if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                    _path = dlg.FileName;
            }

            return _path;
        }

        /// <summary>
        /// Compares the "&lt;code&gt; issue &lt;nn&gt;" text case-insensitively with each existing
        /// entry. A match is selected, otherwise the text is appended and selected. If several
        /// entries matched, the last one would end up selected.
        /// </summary>
        private void addToDropDownAndSelect(string currency, int issue)
        {
            bool hasValue = false;
            string _curVal = string.Format("{0} issue {1:D2}", currency, issue);

            for (int i = 0; i < cmbExist.Items.Count; i++)
            {
                if (cmbExist.Items[i].ToString().ToLower() == _curVal.ToLower())
                {
                    cmbExist.SelectedIndex = i;
                    hasValue = true;
                }
            }

            if (!hasValue)
            {
                cmbExist.Items.Add(_curVal);
                cmbExist.SelectedItem = _curVal;
            }
        }

        private void btnProgram_Click(object sender, RoutedEventArgs e)
        {
            doProgramCurrency();
        }

        /// <summary>
        /// Runs on the UI thread. It reads all controls into plain lists first, because the worker
        /// must not touch WPF controls.
        /// </summary>
        private void doProgramCurrency()
        {
            List<string> _io = new List<string>();
            List<string> _ih = new List<string>();

            ComboBox _curCombo = null;

            for (int i = 1; i < 17; i++)
            {

                _curCombo = ((ComboBox)FindName(string.Format("cmbCh{0:D2}", i)));
                if (_curCombo != null)
                {
                    // A null selection and "[empty]" both become an empty string, which the worker
                    // treats as a channel to leave unprogrammed. Each list keeps one slot per
                    // control, so indexes line up with channel and hopper numbers.
                    if (_curCombo.SelectedValue == null)
                        _io.Add(string.Empty);
                    else if (_curCombo.SelectedValue.ToString().ToUpper() == "[EMPTY]")
                        _io.Add(string.Empty);
                    else
                        _io.Add(_curCombo.SelectedValue.ToString());
                }
            }

            for (int i = 1; i < 5; i++)
            {
                // Hidden hopper panels are read as well, and their values are passed to the
                // worker. The worker skips any hopper the device does not report as fitted.
                _curCombo = ((ComboBox)FindName(string.Format("cmbHpr{0:D2}", i)));

                if (_curCombo.SelectedValue == null)
                    _ih.Add(string.Empty);
                else if (_curCombo.SelectedValue.ToString().ToUpper() == "[EMPTY]")
                    _ih.Add(string.Empty);
                else
                    _ih.Add(_curCombo.SelectedValue.ToString());
            }

            if (validateProgramCurrency())
            {
                // grdBlind covers the window while the worker runs, and finishProgramCurrency
                // collapses it again.
                grdBlind.Visibility = Visibility.Visible;
                
                _bgw = new BackgroundWorker();
                _bgw.DoWork += new DoWorkEventHandler(doProgramCurrency);
                _bgw.RunWorkerCompleted += new RunWorkerCompletedEventHandler(finishProgramCurrency);

                // Report progress to 'UserState'
                _bgw.WorkerReportsProgress = true;
                _bgw.ProgressChanged += new ProgressChangedEventHandler(progressReportCurrency);

                // The currency code is the first two characters of the cmbExist entry, such as
                // "GB" from "GB issue 03". The issue number comes from txtIssue, not from the list
                // entry.
                _bgw.RunWorkerAsync(new CurrencyProgramArguments(_io, _ih, txtMacro.Text, cmbExist.SelectedItem.ToString().Substring(0, 2),
                    Convert.ToInt32(txtIssue.Text)));
            }
        }

        /// <summary>
        /// BackgroundWorker raises ProgressChanged on the thread that started it, so lblStatus can
        /// be set here.
        /// </summary>
        private void progressReportCurrency(object sender, ProgressChangedEventArgs e)
        {
            lblStatus.Text = e.UserState.ToString();
        }

        private void finishProgramCurrency(object sender, RunWorkerCompletedEventArgs e)
        {
            // An empty result means every worker step succeeded. The device fault code is then
            // read through _cct, which may be the connection the worker reopened after the reset.
            string _err = (string)e.Result;

            if (_err.Length == 0)
            {
                _err = readRetailFaultCode();
                // A fault translation of "ok" in any case is replaced with the success message.
                // Any other translation is shown as is.
                if (_err.ToLower() == "ok")
                    _err = "Programming and hopper assignment completed. No errors reported";
            }
            else
                _err += string.Format(" - {0}", readRetailFaultCode());
                
            lblStatus.Text = _err;
            grdBlind.Visibility = Visibility.Collapsed;
        }

        private string readRetailFaultCode()
        {
            ccTalkRetailFaultCode _rfc = _cct.requestRetailFaultCode();

            // Turns the device's retail fault code into text using the xyzFaultCodes resource.
            return _rfc.translateFaultCode(Properties.Resources.xyzFaultCodes);
        }

        /// <summary>
        /// Worker thread. The steps run in a fixed order: delete all coin specs, clear fitted
        /// hoppers, program channels, assign hoppers, program the master list, then reset and wait.
        /// Once _error is set, the later steps are skipped, and the final text becomes e.Result.
        /// </summary>
        private void doProgramCurrency(object sender, DoWorkEventArgs e)
        {
            CurrencyProgramArguments _arg = (CurrencyProgramArguments)e.Argument;

            string _error = string.Empty;
            if (_cct.deleteCoinSpecAllChannels())
            {
                _bgw.ReportProgress(0, "Coins Specs deleted from Coin Acceptor, Transfer Chamber and Active Cashbox");
                // Each fitted hopper is set to the coin ID "......" before any new assignment. A
                // failure does not stop the other hoppers, and the last failing hopper's message
                // is the one kept.
                if (_cct.isPeripheralDeviceFitted(peripheralTypes.HOPPER_1))
                {
                    if (!_cct.setHopperCoinID(peripheralTypes.HOPPER_1, "......"))
                        _error = "Failed to delete hopper 1 assignment";
                }

                if (_cct.isPeripheralDeviceFitted(peripheralTypes.HOPPER_2))
                {
                    if (!_cct.setHopperCoinID(peripheralTypes.HOPPER_2, "......"))
                        _error = "Failed to delete hopper 2 assignment";
                }

                if (_cct.isPeripheralDeviceFitted(peripheralTypes.HOPPER_3))
                {
                    if (!_cct.setHopperCoinID(peripheralTypes.HOPPER_3, "......"))
                        _error = "Failed to delete hopper 3 assignment";
                }

                if (_cct.isPeripheralDeviceFitted(peripheralTypes.HOPPER_4))
                {
                    if (!_cct.setHopperCoinID(peripheralTypes.HOPPER_4, "......"))
                        _error = "Failed to delete hopper 4 assignment";
                }

                if (_error.Length == 0)
                {
                    _bgw.ReportProgress(0, "Hopper assignments removed");

                    if (_arg.coinIDs.Count > 0)
                    {

                        string _curFLD = Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Properties.Resources.folderConfig), Properties.Resources.folderTempZIP);
                        _curFLD = Path.Combine(_curFLD, _arg.currencyCode);
                        _curFLD = Path.Combine(_curFLD, _arg.issueNumber.ToString("D2"));

                        // Walks all 16 channel slots. Empty slots, and slots whose "<coinID>.bin"
                        // file is missing from the issue folder, are skipped without an error.
                        // Channel numbers are 1-based (i + 1).
                        for (int i = 0; i < 16; i++)
                        {
                            if (_arg.coinIDs[i] != string.Empty)
                            {
                                if (File.Exists(Path.Combine(_curFLD, string.Format("{0}.bin", _arg.coinIDs[i]))) &&
                                    _error.Length == 0)
                                {
                                    _bgw.ReportProgress(0, string.Format("Programming channel {0} with {1}", i + 1, _arg.coinIDs[i]));
                                    ccTalk.coinProgrammingResponse _pr =
                                        _cct.programCoinSpecNew(Path.Combine(_curFLD, string.Format("{0}.bin", _arg.coinIDs[i])), (i + 1), false);

                                    // A non-OK response is turned into text by clsLookUpTable, and
                                    // the remaining channels are skipped through the _error check
                                    // above.
                                    if (_pr != coinProgrammingResponse.OK)
                                        _error = string.Format("Failed to program {0} to channel {1} due to {2}", _arg.coinIDs[i],
                                            i + 1, clsLookUpTable.programmingErrorCode((int)_pr));
                                }
                            }
                        }

                        // Hoppers are assigned only after every channel is programmed. Each
                        // assignment also needs a non-empty selection and a fitted hopper.
                        if (_error.Length == 0 && _arg.hoppers[0] != string.Empty && _cct.isPeripheralDeviceFitted(peripheralTypes.HOPPER_1))
                        {
                            _bgw.ReportProgress(0, string.Format("Assigning {0} to Hopper 1", _arg.hoppers[0]));
                            if (!_cct.setHopperCoinID(peripheralTypes.HOPPER_1, _arg.hoppers[0]))
                                _error = string.Format("Failed to set hopper 1 coin assignment to {0}", _arg.hoppers[0]);
                        }

                        if (_error.Length == 0 && _arg.hoppers[1] != string.Empty && _cct.isPeripheralDeviceFitted(peripheralTypes.HOPPER_2))
                        {
                            _bgw.ReportProgress(0, string.Format("Assigning {0} to Hopper 2", _arg.hoppers[1]));
                            if (!_cct.setHopperCoinID(peripheralTypes.HOPPER_2, _arg.hoppers[1]))
                                _error = string.Format("Failed to set hopper 2 coin assignment to {0}", _arg.hoppers[1]);
                        }

                        if (_error.Length == 0 && _arg.hoppers[2] != string.Empty && _cct.isPeripheralDeviceFitted(peripheralTypes.HOPPER_3))
                        {
                            _bgw.ReportProgress(0, string.Format("Assigning {0} to Hopper 3", _arg.hoppers[2]));
                            if (!_cct.setHopperCoinID(peripheralTypes.HOPPER_3, _arg.hoppers[2]))
                                _error = string.Format("Failed to set hopper 3 coin assignment to {0}", _arg.hoppers[2]);
                        }

                        if (_error.Length == 0 && _arg.hoppers[3] != string.Empty && _cct.isPeripheralDeviceFitted(peripheralTypes.HOPPER_4))
                        {
                            _bgw.ReportProgress(0, string.Format("Assigning {0} to Hopper 4", _arg.hoppers[3]));
                            if (!_cct.setHopperCoinID(peripheralTypes.HOPPER_4, _arg.hoppers[3]))
                                _error = string.Format("Failed to set hopper 4 coin assignment to {0}", _arg.hoppers[3]);
                        }

                        if (_error.Length == 0)
                        {
                            _bgw.ReportProgress(0, "Programming master coin list");

                            // The master coin list is sent as "<macro>.bin" from the same folder,
                            // using channel number 1.
                            ccTalk.coinProgrammingResponse _pr =
                                        _cct.programCoinSpecNew(Path.Combine(_curFLD, string.Format("{0}.bin", _arg.macro)), 1, false);

                            if (_pr != coinProgrammingResponse.OK)
                                _error = string.Format("Failed to program master coin list using {0} due to {1}", _arg.macro, clsLookUpTable.programmingErrorCode((int)_pr));
                        }

                        if (_error.Length == 0)
                        {
                            _bgw.ReportProgress(0, "Resetting CR5000 ...");
                            
                            // After the reset the device is expected to drop off USB. The loop
                            // polls for its serial number for up to 2 seconds and stops as soon as
                            // it disappears.
                            _cct.resetDevice();
                            bool _inited = false;
                            System.DateTime dtTimeout = System.DateTime.Now.AddMilliseconds(2000);

                            do
                            {
                                _inited = checkDevicePresent();
                            }
                            while (_inited && (System.DateTime.Now < dtTimeout));

                            // If the device is still present after 2 seconds, the outer else
                            // reports "failed to disconnect".
                            if (!_inited)
                            {
                                _bgw.ReportProgress(0, "CR5000 disconnected. Waiting for reconnect.");
                                System.DateTime dtTimeout2 = System.DateTime.Now.AddMilliseconds(15000);

                                // Tries once a second, for up to 15 seconds, to find and open the
                                // device again. Each success replaces _cct with a new connection.
                                do
                                {
                                    System.Threading.Thread.Sleep(1000);
                                    _inited = initDeviceResetAlternative();
                                }
                                while (!_inited && (System.DateTime.Now < dtTimeout2));

                                if (_inited)
                                {
                                    _bgw.ReportProgress(0, "CR5000 reconnected. Waiting for initialise to complete.");

                                    ccTalkActivityRegister _requiredTest = null;

                                    System.DateTime dtTimeout3 = System.DateTime.Now.AddMilliseconds(__REINITIALISE_LIMIT);

                                    // Polls the activity register once a second while the recycler
                                    // reports that it is initialising, for at most
                                    // __REINITIALISE_LIMIT. Only faultCondition from the last
                                    // reading decides the outcome, so a timeout without a fault is
                                    // not reported.
                                    do
                                    {
                                        System.Threading.Thread.Sleep(1000);
                                        _requiredTest = _cct.getActivityRegister();
                                        _inited = _requiredTest.recyclerInitialising;
                                    }
                                    while (_inited && (System.DateTime.Now < dtTimeout3));

                                    if (_requiredTest.faultCondition)
                                        _error = "Error detected during post program reset (failed to initialise)";
                                }
                                else
                                    _error = "Error detected during post program reset (failed to reconnect)";
                            }
                            else
                                _error = "Error detected during post program reset (failed to disconnect)";
                        }
                    }
                    else
                        _error = "Failed to find new coin specs to program";
                }
            }
            else
                _error = "Failed to delete existing specs.";

            e.Result = _error;
        }

        /// <summary>
        /// Reports whether a device with the saved serial number is currently enumerated, without
        /// opening it.
        /// </summary>
        private bool checkDevicePresent()
        {
            bool _ret = false;
            if (Properties.Settings.Default.lastDeviceSerialNumber != string.Empty)
            {
                HID.HIDDeviceInfo lastDevice = clsCCTalkSupport.getDeviceBySerialNumber(Properties.Settings.Default.lastDeviceSerialNumber);

                if (lastDevice != null)
                    _ret = true;
            }

            return _ret;
        }

        /// <summary>
        /// Same lookup as checkDevicePresent, but it also opens the device and replaces _cct. It
        /// returns true only if Open succeeds.
        /// </summary>
        private bool initDeviceResetAlternative()
        {
            bool _ret = false;
            if (Properties.Settings.Default.lastDeviceSerialNumber != string.Empty)
            {
                HID.HIDDeviceInfo lastDevice = clsCCTalkSupport.getDeviceBySerialNumber(Properties.Settings.Default.lastDeviceSerialNumber);

                if (lastDevice != null)
                {
                    HID.HIDDevice _dev = new HID.HIDDevice();
                    if (_dev.Open(lastDevice))
                    {
                        _cct = new clsCCTalk(_dev);
                        _ret = true;
                    }
                }
            }

            return _ret;
        }

        /// <summary>
        /// Builds one status message from every problem found and returns true only when there are
        /// none. Only a channel with nothing selected counts as unassigned, because "[empty]" is a
        /// selection.
        /// </summary>
        private bool validateProgramCurrency()
        {
            string _err = string.Empty;
            List<string> _usedList = new List<string>();
            int _occurs = 0;

            for (int i = 1; i < 17; i++)
            {
                if (Convert.ToString(((ComboBox)FindName(string.Format("cmbCh{0:D2}", i))).SelectedItem).Length == 0)
                    _err += string.Format("You have not assigned a value for coin {0:D2}. ", i);
            }

            for (int i = 1; i < 5; i++)
            {
                // Only visible hopper panels are checked. Each value is added to _usedList and
                // compared with all earlier ones. If hoppers 1 and 3 both hold the same coin,
                // _occurs reaches 2 at hopper 3 and the duplicate is reported there.
                if (((StackPanel)FindName(string.Format("spHpr{0:D2}", i))).Visibility == Visibility.Visible)
                {
                    _occurs = 0;
                    ComboBox _curHopper = (ComboBox)FindName(string.Format("cmbHpr{0:D2}", i));
                    _usedList.Add(Convert.ToString(_curHopper.SelectedItem).Trim());

                    if (_usedList[_usedList.Count -1].Length == 0)
                        _err += string.Format("You have not assigned a value for hopper {0:D2}. ", i);
                    else
                    {
                        for (int h = 0; h < _usedList.Count; h++)
                        {
                            if (_usedList[h] == _usedList[_usedList.Count - 1])
                                _occurs++;
                        }

                        if (_occurs > 1)
                            _err += string.Format("{0} has been assigned to more than one hopper. ", _usedList[_usedList.Count - 1]);
                    }
                }
            }
            
            if (txtMacro.Text.Length == 0)
                _err += "You have not selected a master coin list macro. ";

            if (_err.Length > 0)
                lblStatus.Text = _err;

            return _err.Length == 0;
        }

        /// <summary>
        /// Entries look like "GB issue 03". The first two and last two characters rebuild "GB\03"
        /// for inflateCurrency, and the "[select]" placeholder is skipped by its leading "[".
        /// </summary>
        private void cmbExist_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (cmbExist.SelectedValue.ToString().Substring(0, 1) != "[")
                inflateCurrency(string.Format("{0}\\{1}", cmbExist.SelectedValue.ToString().Substring(0, 2),
                     cmbExist.SelectedValue.ToString().Substring(cmbExist.SelectedValue.ToString().Length - 2, 2)));
        }
    }
}
