/*
 * Runs a soak test on a CR5000: it reprograms the device over and over from two coin-spec folders
 * and checks that each setup reads back correctly. The constructor opens a ccTalk connection over
 * HID and restores the saved folders and hopper choices. Picking a folder scans its *.bin file
 * names for coin IDs, and those IDs fill the four hopper combo boxes for that configuration. Start
 * turns both folders and their hopper selections into CoinSpecLoopData and hands them to a
 * BackgroundWorker. The worker runs 1000 iterations, each programming, resetting and verifying
 * configuration 1 and then configuration 2, while progress events update pass/fail counters and
 * details go to a text log. The `_cct` connection is shared by UI-thread handlers and the worker
 * thread.
 */
namespace CR5000ControlWPF
{
    using System;
    using System.Collections.Generic;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.ComponentModel;
    using System.IO;

    using System.Threading;
    using System.Speech;
    using System.Speech.Synthesis;

    using System.Text.RegularExpressions;

    using Microsoft.Win32;

    using HID;
    using logger;

    using ccTalk;

    using validatorWPF.Support;
    using testSupport;

    /// <summary>
    /// Interaction logic for coinspecrepeat.xaml
    /// </summary>
    public partial class CoinSpecRepeat : System.Windows.Window
    {

        #region "Window events"

        /// <summary>
        /// Device connection used by every device call. It stays null when initComms fails, and
        /// each successful initComms call replaces it.
        /// </summary>
        clsCCTalk _cct = null;
        /// <summary>
        /// Error messages from the connection attempt made in the constructor.
        /// </summary>
        List<string> _err = new List<string>();
        /// <summary>
        /// Worker for the test loop. It is non-null while a run is in progress, which is what stops
        /// btnStart_Click from starting a second run, and scriptLoopCompleted sets it back to null.
        /// </summary>
        private BackgroundWorker _bgw = null;


        /// <summary>
        /// Constructor
        /// </summary>
        public CoinSpecRepeat()
        {
            this.InitializeComponent();

            // The saved folder paths and hopper selections are restored only when the connection
            // opened. Otherwise the Start and Stop buttons are disabled.
            _err = initComms();
            if (_err.Count > 0)
            {
                foreach (string e in _err)
                    lblStatus.Content += e + " ";

                btnStart.IsEnabled = btnStop.IsEnabled = false;
            }


            if (_err.Count > 0)
            {
                foreach (string e in _err) lblStatus.Content += e + " ";
            }
            else
            {
                lblStatus.Content = "";
                // The folder has to be scanned first, because the hopper combo boxes only contain
                // the coin IDs it produced, and setComboBoxDefault can only select an item that
                // already exists.
                if (Properties.Settings.Default.lastCur1Path.Length> 0) buildConfigorator(1, Properties.Settings.Default.lastCur1Path);
                if (Properties.Settings.Default.lastC1H1.Length > 0) setComboBoxDefault(cmbC1H1, Properties.Settings.Default.lastC1H1);
                if (Properties.Settings.Default.lastC1H2.Length > 0) setComboBoxDefault(cmbC1H2, Properties.Settings.Default.lastC1H2);
                if (Properties.Settings.Default.lastC1H3.Length > 0) setComboBoxDefault(cmbC1H3, Properties.Settings.Default.lastC1H3);
                if (Properties.Settings.Default.lastC1H4.Length > 0) setComboBoxDefault(cmbC1H4, Properties.Settings.Default.lastC1H4);

                if (Properties.Settings.Default.lastCur2Path.Length> 0) buildConfigorator(2, Properties.Settings.Default.lastCur2Path);
                if (Properties.Settings.Default.lastC2H1.Length > 0) setComboBoxDefault(cmbC2H1, Properties.Settings.Default.lastC2H1);
                if (Properties.Settings.Default.lastC2H2.Length > 0) setComboBoxDefault(cmbC2H2, Properties.Settings.Default.lastC2H2);
                if (Properties.Settings.Default.lastC2H3.Length > 0) setComboBoxDefault(cmbC2H3, Properties.Settings.Default.lastC2H3);
                if (Properties.Settings.Default.lastC2H4.Length > 0) setComboBoxDefault(cmbC2H4, Properties.Settings.Default.lastC2H4);


            }
        }

        /// <summary>
        /// Selects the item whose text equals `selected`. If nothing matches, the current selection
        /// is left unchanged. If several items match, the last one ends up selected.
        /// </summary>
        private void setComboBoxDefault(ComboBox cmb, string selected)
        {
            foreach (string s in cmb.Items)
            {
                if (s.ToString() == selected) cmb.SelectedItem = s;
            }
        }

        #endregion

        #region "Diagnostic Functions"


        /// <summary>
        /// Opens the comms channel to the CR5000
        /// </summary>
        /// <returns>A list of error messages that need to be addressed by the user; empty when the connection was opened.</returns>
        private List<string> initComms()
        {
            List<string> err = new List<string>();
            // The serial number comes from the saved settings, so the window only connects to the
            // device last chosen elsewhere in the program. An empty setting gives the "No HID"
            // error.
            if (Properties.Settings.Default.lastDeviceSerialNumber != string.Empty)
            {
                /* find the HID */
                HIDDeviceInfo hid = clsCCTalkSupport.getDeviceBySerialNumber(Properties.Settings.Default.lastDeviceSerialNumber);
                if (hid != null)
                {
                    /* open the HID ready for comms */
                    HIDDevice mDevice = new HIDDevice();
                    // `_cct` is replaced only when the open succeeds. A failure leaves the
                    // previous connection object in place and returns the error in the list.
                    if (mDevice.Open(hid))
                        _cct = new clsCCTalk(mDevice);
                    else
                        err.Add("Could not open CR5000 connection.");
                }
                else
                {
                    err.Add("Could not connect to CR5000. (Could not find HID)");
                }

            }
            else
            {
                err.Add("Could not connect to CR5000. (No HID)");
            }
            return err;
        }

        /// <summary>
        /// Builds the hopper choices for configuration 1 or 2. A file counts only when its name is
        /// exactly 12 characters: two letters, three digits, a letter, then '-', with the ".bin"
        /// extension taking the last four characters. For example, "AB100C-1.bin" gives "AB100*".
        /// Files whose number is 000 are skipped here, because buildTestConfig treats them as the
        /// macro file.
        /// </summary>
        private void buildConfigorator(int configID, string folderpath)
        {
            List<string> coinIDs = new List<string>();
            List<string> coinIDsUnique = new List<string>();
            if (folderpath.Length > 0)
            {
                // The text box is found by name, so configID must be 1 or 2 to match txtCur1 or
                // txtCur2.
                TextBox txt = (TextBox)this.FindName($"txtCur{configID}");
                txt.Text = folderpath;
                foreach (string fp in System.IO.Directory.GetFiles(folderpath, "*.bin"))
                {
                    FileInfo f = new FileInfo(fp);
                    string s = f.Name;
                    if (s.Length == 12)
                    {
                        if (Regex.IsMatch(s.Substring(0, 2), @"^[a-zA-Z]+$") && Regex.IsMatch(s.Substring(5, 1), @"^[a-zA-Z]+$") && s.Substring(6, 1) == "-")
                        {
                            if (Regex.IsMatch(s.Substring(2, 3), @"^[0-9]+$"))
                            {
                                // The three digits were already checked to be numeric, so
                                // Convert.ToInt32 cannot fail here. A value such as "007" parses
                                // to 7.
                                if (Convert.ToInt32(s.Substring(2, 3)) > 0)
                                    coinIDs.Add($"{s.Substring(0, 5).ToUpper()}*");
                            }
                        }
                    }
                }
                // Several spec files can share the same first five characters (for example
                // "AB100C-1.bin" and "AB100D-1.bin"), so the "AB100*" entries are de-duplicated
                // before the combo boxes are filled.
                if (coinIDs.Count > 0)
                {
                    foreach (string s in coinIDs)
                    {
                        if (!isListed(s, coinIDsUnique)) coinIDsUnique.Add(s);
                    }
                }
                if (coinIDsUnique.Count > 0)
                {
                    // The comparison is negated, so the IDs are sorted in descending
                    // ordinal-culture order, for example "AB200*" before "AB100*".
                    coinIDsUnique.Sort(delegate (string a, string b)
                    {
                        return -1 * a.CompareTo(b);
                    });
                    populateComboBox(configID, 1, coinIDsUnique);
                    populateComboBox(configID, 2, coinIDsUnique);
                    populateComboBox(configID, 3, coinIDsUnique);
                    populateComboBox(configID, 4, coinIDsUnique);

                }
            }
        }

        /// <summary>
        /// Linear equality search, used to keep coinIDsUnique free of duplicates.
        /// </summary>
        private bool isListed(string newString, List<string> list)
        {
            bool retVal = false;
            foreach (string s in list)
            {
                if (s == newString)
                {
                    retVal = true;
                    break;
                }
            }

            return retVal;
        }

        /// <summary>
        /// Replaces all items in combo box cmbC{configID}H{hopperID}, putting two placeholder
        /// entries ahead of the coin IDs. If no element has that name, nothing happens.
        /// </summary>
        private void populateComboBox(int configID, int hopperID, List<string> coinIDs)
        {
            ComboBox cmb = (ComboBox)this.FindName($"cmbC{configID}H{hopperID}");
            if (cmb != null)
            {
                cmb.Items.Clear();
                cmb.Items.Add("[select]");
                cmb.Items.Add("......");
                foreach (string id in coinIDs)
                    cmb.Items.Add(id);
            }
        }

        #endregion

        #region "Main event handlers"

        /// <summary>
        /// Shows the Windows Forms folder browser, starting from the last path or the user's
        /// Personal folder. It writes the choice into `txt` and returns it. If the dialog is
        /// cancelled, it returns an empty string and leaves `txt` unchanged.
        /// </summary>
        private string selectFolderDialog(TextBox txt, string lastPath)
        {
            string sPath = string.Empty;
            using (var fbd = new System.Windows.Forms.FolderBrowserDialog())
            {
                if (lastPath.Length == 0)
                    fbd.SelectedPath = System.Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                else
                    fbd.SelectedPath = lastPath;

                System.Windows.Forms.DialogResult result = fbd.ShowDialog();

                if (result == System.Windows.Forms.DialogResult.OK)
                {
                    sPath = fbd.SelectedPath;
                    txt.Text = sPath;
                }
            }
            return sPath;

        }


        /// <summary>
        /// Any configID other than 2 uses configuration 1's text box and setting.
        /// </summary>
        private void folderSelectEventHandler(int configID)
        {
            TextBox tb = txtCur1;
            string lastPath = Properties.Settings.Default.lastCur1Path;
            if (configID == 2)
            {
                tb = txtCur2;
                lastPath = Properties.Settings.Default.lastCur2Path;
            }

            string path = selectFolderDialog(tb, lastPath);
            if (path.Length > 0)
            {
                if (configID == 1)
                    Properties.Settings.Default.lastCur1Path = path;
                else
                    Properties.Settings.Default.lastCur2Path = path;
            }
            // Settings are saved even when the dialog was cancelled. In that case `path` is empty,
            // so buildConfigorator does nothing and the existing combo box contents stay.
            Properties.Settings.Default.Save();
            buildConfigorator(configID, path);
            // Moves keyboard focus to the Start button once the folder has been handled.
            btnStart.Focus();
        }

        private void btnCur1_Click(object sender, RoutedEventArgs e)
        {
            folderSelectEventHandler(1);
        }

        private void btnCur2_Click(object sender, RoutedEventArgs e)
        {
            folderSelectEventHandler(2);
        }

        /// <summary>
        /// Both clicking and focusing a folder text box open the folder dialog, just as the Browse
        /// buttons do.
        /// </summary>
        private void txtCur1_MouseDown(object sender, MouseButtonEventArgs e)
        {
            folderSelectEventHandler(1);
        }

        private void txtCur1_GotFocus(object sender, RoutedEventArgs e)
        {
            folderSelectEventHandler(1);
        }

        private void txtCur2_GotFocus(object sender, RoutedEventArgs e)
        {
            folderSelectEventHandler(2);
        }

        private void txtCur2_MouseDown(object sender, MouseButtonEventArgs e)
        {
            folderSelectEventHandler(2);
        }


        #endregion

        #region "Coin configuration functions."

        /// <summary>
        /// Wipes every coin-spec channel on the device before the new set is programmed.
        /// </summary>
        private bool deleteExistingCoinSpecs()
        {
            return _cct.deleteCoinSpecAllChannels();
        }

        /// <summary>
        /// Programs one spec file into a channel. Only channels 1 to 16 are accepted, and the file
        /// must be an existing .bin file; otherwise it returns false without contacting the device.
        /// </summary>
        private bool updateCoinSpec(int index, string filepath)
        {
            bool retVal = false;

            if (checkFileExists(filepath))
            {
                if (index > 0 && index < 17)
                    retVal = _cct.programCoinSpec(filepath, index, false);
            }

            return retVal;
        }

        /// <summary>
        /// True only for a non-empty path with a .bin extension (checked case-insensitively by
        /// upper-casing) that exists on disk.
        /// </summary>
        private bool checkFileExists(string filepath)
        {
            bool retVal = false;
            if (filepath.Length > 0)
            {
                if (Path.GetExtension(filepath).ToUpper() == ".BIN")
                {
                    if (File.Exists(filepath))
                        retVal = true;
                }
            }
            return retVal;
        }

        /// <summary>
        /// Programs the macro file through the same programCoinSpec call with index 16. An empty
        /// macro path, which happens when the folder had no "000" file, returns false.
        /// </summary>
        private bool updateCoinMacro(string filepath)
        {
            bool retVal = false;

            if (checkFileExists(filepath))
                retVal = _cct.programCoinSpec(filepath, 16, false);

            return retVal;
        }

        /// <summary>
        /// Reads the coin ID held in a given channel (1 to 16) of one peripheral address.
        /// runTestScript checks the coin acceptor and both denominators this way.
        /// </summary>
        private string readCoinSpecIDFromPeripheral(int index, peripheralAddress peripheral)
        {
            return _cct.getCoinID(index, peripheral);
        }

        private bool updateHopperCoinID(string coinID, peripheralTypes peripheral)
        {
            return _cct.setHopperCoinID(peripheral, coinID);
        }

        private string readHopperCoinID(peripheralTypes peripheral)
        {
            return _cct.getPeripheralHopperExtendedCoinID(peripheral);
        }
        #endregion


        /// <summary>
        /// Resets the device and blocks the calling worker thread until it has settled. The steps
        /// are: a fixed 10 s wait, up to 10 s for initialising to start, up to 60 s for it to end,
        /// up to 20 s for post-init activity to stop, then a fixed 8 s. Problems are only written
        /// to the log. The return value reflects just the reset command.
        /// </summary>
        private bool resetCR5000()
        {
            bool retVal = _cct.resetDevice();
            // If the reset command fails, the connection is reopened once and the reset sent
            // again. Errors from that initComms call are not checked.
            if (!retVal)
            {
                initComms();
                retVal = _cct.resetDevice();
            }

            Thread.Sleep(10000);

            DateTime timeOut = DateTime.Now.AddSeconds(10);
            ccTalkActivityRegister ar;

            // Polls once a second until the device reports initialising or a fault, or until 10 s
            // have passed.
            do
            {
                Thread.Sleep(1000);
                ar = _cct.getActivityRegister();
            } while (!ar.recyclerInitialising && !ar.faultCondition && DateTime.Now < timeOut);
            if (ar.faultCondition)
                appendToLog($"Error detected while waiting to init after reset. {readFaultStatus().translateFaultCode(Properties.Resources.xyzFaultCodes)}");

            timeOut = DateTime.Now.AddSeconds(60);
            do
            {
                Thread.Sleep(1000);
                ar = _cct.getActivityRegister();
            } while (ar.recyclerInitialising && !ar.faultCondition && DateTime.Now < timeOut);
            if (ar.recyclerInitialising)
                appendToLog("Failed to finish initialising CR5000 within time limit");
            if (ar.faultCondition)
                appendToLog($"Error detected while waiting for init to end after reset. {readFaultStatus().translateFaultCode(Properties.Resources.xyzFaultCodes)}");

            timeOut = DateTime.Now.AddSeconds(20);
            do
            {
                Thread.Sleep(1000);
                ar = _cct.getActivityRegister();
            } while (!ar.faultCondition && ar.internalOperationExecuting && ar.activeCashboxBeltRunning && ar.transferBeltRunning && DateTime.Now < timeOut) ;
            if (ar.faultCondition)
                appendToLog($"Error detected while waiting for post-init to end after reset. {readFaultStatus().translateFaultCode(Properties.Resources.xyzFaultCodes)}");
            else if (ar.internalOperationExecuting)
                appendToLog("Internal operation still executing after post-init time out.");
            else if (ar.activeCashboxBeltRunning)
                appendToLog("Active cashbox belt still running after post-init time out.");
            else if (ar.transferBeltRunning)
                appendToLog("Transfer chamber belt still running after post-init time out.");
            Thread.Sleep(8000);
            return retVal;
        }

        /// <summary>
        /// Reads the current x/y/z retail fault code. All three being zero counts as no fault in
        /// runTestScript.
        /// </summary>
        private ccTalkRetailFaultCode readFaultStatus()
        {
            return _cct.requestRetailFaultCode();
        }


        /// <summary>
        /// Runs when the loop finishes, is cancelled or throws. Only an exception changes the
        /// status text. Clearing `_bgw` lets Start launch a new run.
        /// </summary>
        private void scriptLoopCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Error != null)
                lblStatus.Content = $"Test stopped: {e.Error.Message}";
            _bgw = null;
        }

        /// <summary>
        /// Raised on the UI thread by BackgroundWorker, so the labels can be updated here. The
        /// counters are five-digit, zero-padded text: "00041" becomes "00042".
        /// </summary>
        private void displayLoopResult(object sender, ProgressChangedEventArgs e)
        {
            bool pass = (bool)e.UserState;
            if (pass)
                lblPass.Content = string.Format("{0:D5}", Convert.ToInt32(lblPass.Content)+1);
            else
                lblFail.Content = string.Format("{0:D5}", Convert.ToInt32(lblFail.Content) + 1);

            // ProgressPercentage carries the zero-based iteration index, so after the first
            // iteration the label reads "Test 0 of 1000 completed."
            lblStatus.Content = $"Test {e.ProgressPercentage} of 1000 completed.";
        }

        /// <summary>
        /// Runs on the worker thread and needs exactly two configurations; any other count ends
        /// immediately without running. Cancellation is checked only between iterations, so Stop
        /// takes effect after the current pair of tests.
        /// </summary>
        private void runScriptLoop(object sender, DoWorkEventArgs e)
        {
            bool testResult = false;
            BackgroundWorker worker = (BackgroundWorker)sender;
            List<CoinSpecLoopData> coinspecs = (List<CoinSpecLoopData>)e.Argument;
            if (coinspecs.Count == 2)
            {
                for (int i = 0; i < 1000; i++)
                {
                    if (worker.CancellationPending)
                    {
                        e.Cancel = true;
                        break;
                    }
                    // Configuration 2 is tested only when configuration 1 passed. One pass or fail
                    // is reported per iteration for the pair together.
                    testResult = runTestScript(coinspecs[0], i); 
                    if (testResult)
                    {
                        testResult = runTestScript(coinspecs[1], i);
                    }
                    worker.ReportProgress(i, testResult);
                }
            }
        }

        /// <summary>
        /// Runs one full cycle for a configuration. First it deletes all specs, programs channels,
        /// programs the macro and assigns hoppers, with each stage skipped once an earlier one has
        /// failed. Then it resets and reconnects. Finally it reads back the channels, the hoppers
        /// and the fault code, and returns true only if every step matched.
        /// </summary>
        private bool runTestScript(CoinSpecLoopData config, int testIndex)
        {
            bool retVal = true;

            // PadRight(2) guarantees at least two characters, so Substring cannot throw when
            // coinIDs[0] is empty; that case logs two spaces.
            appendToLog($"{Environment.NewLine}Test {testIndex} : Start programming with {config.coinIDs[0].PadRight(2).Substring(0, 2)}");

            /* Delete all coinspecs */
            if (!deleteExistingCoinSpecs())
            {
                retVal = false;
                appendToLog("Failed to delete existing specs.");
            }

            /* Program files individually */
            if (retVal)
            {
                // Channel j+1 gets the j-th file in the descending sort from buildTestConfig.
                // Empty entries are skipped. The logged channel number is the zero-based j.
                for (int j = 0; j < 16; j++)
                {
                    if (config.filepaths[j].Length > 0)
                    {
                        if (!updateCoinSpec(j + 1, config.filepaths[j]))
                        {
                            retVal = false;
                            appendToLog($"Failed to program {config.coinIDs[j]} to channel {j}");
                        }
                    }
                }
            }

            /* Program macro file */
            if (retVal)
            {
                if (!updateCoinMacro(config.coinMacroPath))
                {
                    retVal = false;
                    appendToLog($"Failed to update coin macro file {Path.GetFileName(config.coinMacroPath)}.");
                }
            }

            /* Set hoppers and check result */
            if (retVal)
            {
                // An empty hopper entry means nothing was selected, and that hopper is left
                // unchanged. Any other selected text, including the placeholders, is sent as the
                // coin ID.
                if (config.hoppers[0].Length > 0)
                {
                    if (!updateHopperCoinID(config.hoppers[0], peripheralTypes.HOPPER_1))
                    {
                        retVal = false;
                        appendToLog("Failed to update hopper 1 assignment.");
                    }
                }
            }

            if (retVal)
            {
                if (config.hoppers[1].Length > 0)
                {
                    if (!updateHopperCoinID(config.hoppers[1], peripheralTypes.HOPPER_2))
                    {
                        retVal = false;
                        appendToLog("Failed to update hopper 2 assignment.");
                    }
                }
            }

            if (retVal)
            {
                if (config.hoppers[2].Length > 0)
                {
                    if (!updateHopperCoinID(config.hoppers[2], peripheralTypes.HOPPER_3))
                    {
                        retVal = false;
                        appendToLog("Failed to update hopper 3 assignment.");
                    }
                }
            }

            if (retVal)
            {
                if (config.hoppers[3].Length > 0)
                {
                    if (!updateHopperCoinID(config.hoppers[3], peripheralTypes.HOPPER_4))
                    {
                        retVal = false;
                        appendToLog("Failed to update hopper 4 assignment.");
                    }
                }
            }


            /* Reset device and reconnect. */
            resetCR5000();
            initComms();

            if (retVal)
            {
                string s = string.Empty;
                for (int i = 0; i < 16; i++)
                {
                    // Each programmed channel must read back the same six-character ID from all
                    // three peripheral addresses. Channels with an empty coin ID are not checked.
                    if (retVal && config.coinIDs[i].Length > 0)
                    {
                        s = readCoinSpecIDFromPeripheral(i + 1, peripheralAddress.COIN_ACCEPTOR).Trim();
                        if (s != config.coinIDs[i])
                        {
                            retVal = false;
                            appendToLog($"Error reading coin ID in acceptor channel {i}. Should be {config.coinIDs[i]} but is {s}.");
                        }
                        s = readCoinSpecIDFromPeripheral(i + 1, peripheralAddress.DENOMINATOR_1).Trim();
                        if (s != config.coinIDs[i])
                        {
                            retVal = false;
                            appendToLog($"Error reading coin ID in transfer chamber channel {i}. Should be {config.coinIDs[i]} but is {s}.");
                        }
                        s = readCoinSpecIDFromPeripheral(i + 1, peripheralAddress.DENOMINATOR_2).Trim();
                        if (s != config.coinIDs[i])
                        {
                            retVal = false;
                            appendToLog($"Error reading coin ID in active cashbox channel {i}. Should be {config.coinIDs[i]} but is {s}.");
                        }
                    }
                }
            }

            /* Hopper checks. */
            if (retVal)
            {
                // Each trimmed hopper readback must equal the combo box text exactly, such as
                // "AB100*". This also applies to hoppers left empty during programming.
                string s = string.Empty;
                s = readHopperCoinID(peripheralTypes.HOPPER_1).Trim();
                if (s != config.hoppers[0])
                {
                    retVal = false;
                    appendToLog($"Error reading coin ID assigned to hopper 1. Should be {config.hoppers[0]} but is {s}.");
                }

                s = readHopperCoinID(peripheralTypes.HOPPER_2).Trim();
                if (s != config.hoppers[1])
                {
                    retVal = false;
                    appendToLog($"Error reading coin ID assigned to hopper 2. Should be {config.hoppers[1]} but is {s}.");
                }

                s = readHopperCoinID(peripheralTypes.HOPPER_3).Trim();
                if (s != config.hoppers[2])
                {
                    retVal = false;
                    appendToLog($"Error reading coin ID assigned to hopper 3. Should be {config.hoppers[2]} but is {s}.");
                }

                s = readHopperCoinID(peripheralTypes.HOPPER_4).Trim();
                if (s != config.hoppers[3])
                {
                    retVal = false;
                    appendToLog($"Error reading coin ID assigned to hopper 4. Should be {config.hoppers[3]} but is {s}.");
                }
            }

            /* Check for fault. */
            if (retVal)
            {
                ccTalkRetailFaultCode fc = readFaultStatus();
                // Any non-zero component fails the test. The codes are logged in three-digit form
                // either way: x=1, y=0, z=5 logs "001 000 005" followed by the translated text.
                if (fc.xValue + fc.yValue + fc.zValue != 0)
                    retVal = false;

                appendToLog($"{fc.xValue:D3} {fc.yValue:D3} {fc.zValue:D3} {fc.translateFaultCode(Properties.Resources.xyzFaultCodes)}");
            }

            appendToLog($"Test {testIndex} : Completed programming with {config.coinIDs[0].PadRight(2).Substring(0, 2)}{Environment.NewLine}");
            return retVal;
        }



        /// <summary>
        /// Reads both configurations and the combo box selections on the UI thread before the
        /// worker starts, because the worker thread cannot touch the controls. The selections are
        /// saved so the constructor can restore them next time.
        /// </summary>
        private void assignTestToBGW(string folderpath1, string folderpath2)
        {
            List<CoinSpecLoopData> coinspecs = new List<CoinSpecLoopData>();
            coinspecs.Add(buildTestConfig(1, folderpath1));
            coinspecs.Add(buildTestConfig(2, folderpath2));

            /* save last config */
            Properties.Settings.Default.lastC1H1 = Convert.ToString(cmbC1H1.SelectedItem);
            Properties.Settings.Default.lastC1H2 = Convert.ToString(cmbC1H2.SelectedItem);
            Properties.Settings.Default.lastC1H3 = Convert.ToString(cmbC1H3.SelectedItem);
            Properties.Settings.Default.lastC1H4 = Convert.ToString(cmbC1H4.SelectedItem);
            Properties.Settings.Default.lastC2H1 = Convert.ToString(cmbC2H1.SelectedItem);
            Properties.Settings.Default.lastC2H2 = Convert.ToString(cmbC2H2.SelectedItem);
            Properties.Settings.Default.lastC2H3 = Convert.ToString(cmbC2H3.SelectedItem);
            Properties.Settings.Default.lastC2H4 = Convert.ToString(cmbC2H4.SelectedItem);
            Properties.Settings.Default.Save();


            _bgw = new BackgroundWorker();
            _bgw.WorkerSupportsCancellation = true;
            _bgw.WorkerReportsProgress = true;
            _bgw.DoWork += new DoWorkEventHandler(runScriptLoop);
            _bgw.ProgressChanged += new ProgressChangedEventHandler(displayLoopResult);
            _bgw.RunWorkerCompleted += new RunWorkerCompletedEventHandler(scriptLoopCompleted);
            lblStatus.Content = "Running first test";
            _bgw.RunWorkerAsync(coinspecs);
        }

        /// <summary>
        /// Collects the spec files in the folder using the same 12-character name rule as
        /// buildConfigorator. Numbers above 000 become channel files, sorted in descending path
        /// order. A file numbered 000 becomes the macro path, and if several exist the last one
        /// listed wins. The four hopper selections come from cmbC{configID}H1–H4, and
        /// Convert.ToString turns a null selection into an empty string.
        /// </summary>
        private CoinSpecLoopData buildTestConfig(int configID, string folderpath)
        {
            List<string> filepaths=new List<string>();
            string macropath=string.Empty;
            if (folderpath.Length > 0)
            {
                FileInfo fi;
                string s = string.Empty;
                foreach (string fp in System.IO.Directory.GetFiles(folderpath, "*.bin"))
                {
                    fi = new FileInfo(fp);
                    s = fi.Name;
                    if (s.Length == 12)
                    {
                        if (Regex.IsMatch(s.Substring(0, 2), @"^[a-zA-Z]+$") && Regex.IsMatch(s.Substring(5, 1), @"^[a-zA-Z]+$") && s.Substring(6, 1) == "-")
                        {
                            if (Regex.IsMatch(s.Substring(2, 3), @"^[0-9]+$"))
                            {
                                if (Convert.ToInt32(s.Substring(2, 3)) > 0)
                                    filepaths.Add(fp);
                                else
                                    macropath = fp;
                            }
                        }
                    }
                }
                filepaths.Sort(delegate (string a, string b)
                {
                    return -1 * a.CompareTo(b);
                });
            }

            List<string> hoppers = new List<string>();
            hoppers.Add(Convert.ToString(((ComboBox)this.FindName($"cmbC{configID}H1")).SelectedItem));
            hoppers.Add(Convert.ToString(((ComboBox)this.FindName($"cmbC{configID}H2")).SelectedItem));
            hoppers.Add(Convert.ToString(((ComboBox)this.FindName($"cmbC{configID}H3")).SelectedItem));
            hoppers.Add(Convert.ToString(((ComboBox)this.FindName($"cmbC{configID}H4")).SelectedItem));

            return new CoinSpecLoopData(filepaths, macropath, hoppers);
        }

        private void btnExit_Click(object sender, RoutedEventArgs e)
        {
            // Sets false as the result seen by whoever opened this window as a dialog.
            DialogResult = false;
            this.Close();
        }

        private void btnStart_Click(object sender, RoutedEventArgs e)
        {
            if(_bgw == null)
            {
                lblFail.Content = lblPass.Content = "00000";
                assignTestToBGW(txtCur1.Text, txtCur2.Text);
            }
        }

        private void btnStop_Click(object sender, RoutedEventArgs e)
        {
            // The worker is released by scriptLoopCompleted once its running test has finished
            if (_bgw != null)
                _bgw.CancelAsync();
        }

        /// <summary>
        /// Called from the worker thread as well as the UI thread; it only does file I/O. The log
        /// is currencySoakLog.txt in the user's Personal folder. A new file starts with a timestamp
        /// line, and every entry is prefixed with a dd-MMM-yyyy HH:mm:ss timestamp.
        /// </summary>
        private void appendToLog(string text)
        {
            string path = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            path = System.IO.Path.Combine(path, "currencySoakLog.txt");
            if (!System.IO.File.Exists(path))
            {
                using (StreamWriter sw = File.CreateText(path))
                {
                    sw.WriteLine(DateTime.Now.ToString(@"dd-MMM-yyyy HH:mm:ss"));
                    sw.Close();
                }
            }

            using (StreamWriter sw = File.AppendText(path))
            {
                sw.WriteLine($"{DateTime.Now.ToString(@"dd-MMM-yyyy HH:mm:ss")} {text}");
                sw.Close();
            }
        }


    }

    /// <summary>
    /// Holds one configuration for the test loop: up to 16 channel spec files with their coin IDs,
    /// the macro file path and four hopper coin IDs.
    /// </summary>
    public class CoinSpecLoopData
    {
        private string _mcr = string.Empty;
        /// <summary>
        /// _fps and _cids run in parallel: index i describes channel i+1. The parameterless
        /// constructor leaves their entries null, while the list constructor fills every entry with
        /// a string.
        /// </summary>
        private string[] _fps = new string[16];
        private string[] _cids = new string[16];
        private string[] _hprs = new string[4];

        public CoinSpecLoopData() { }

        public CoinSpecLoopData(List<string> filepaths, string coinMacroPath, List<string> hoppers)
        {
            // Files after the sixteenth are ignored. Missing channels get empty strings, which
            // runTestScript treats as channels to skip.
            for (int i = 0; i< 16; i++)
            {
                if (filepaths.Count > i)
                {
                    _fps[i] = filepaths[i];
                    _cids[i] = this.getCoinIDFromFilePath(filepaths[i]);
                }
                else
                    _fps[i] = _cids[i] = string.Empty;
            }
            for (int i = 0; i < 4; i++)
            {
                if (hoppers.Count > i)
                    _hprs[i] = hoppers[i];
                else
                    _hprs[i] = string.Empty;
            }
            _mcr = coinMacroPath;
        }

        /// <summary>
        /// Returns the first six characters upper-cased, for example "AB100C" from "ab100c-1.bin".
        /// Any name that breaks the 12-character pattern, or has number 000, returns an empty
        /// string.
        /// </summary>
        private string getCoinIDFromFilePath(string fp)
        {
            string retVal = string.Empty;
            FileInfo fi = new FileInfo(fp);
            string s = fi.Name;
            if (s.Length == 12)
            {
                if (Regex.IsMatch(s.Substring(0, 2), @"^[a-zA-Z]+$") && Regex.IsMatch(s.Substring(5, 1), @"^[a-zA-Z]+$") && s.Substring(6, 1) == "-")
                {
                    if (Regex.IsMatch(s.Substring(2, 3), @"^[0-9]+$"))
                    {
                        if (Convert.ToInt32(s.Substring(2, 3)) > 0)
                            retVal = s.Substring(0, 6).ToUpper();
                    }
                }
            }

            return retVal;
        }

        public string coinMacroPath { get { return _mcr; } }
        /// <summary>
        /// The properties return the internal arrays themselves, so a caller changing an element
        /// changes this instance.
        /// </summary>
        public string[] filepaths { get { return _fps;  } }
        public string[] coinIDs { get { return _cids; } }
        public string[] hoppers { get { return _hprs; } }


    }

}
