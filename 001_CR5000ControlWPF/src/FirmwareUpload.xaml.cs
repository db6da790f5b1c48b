/*
 * Loads a .bin file into a peripheral of a ccTalk device reached over HID, from a WPF dialog. The
 * file can be firmware for one peripheral or for every fitted hopper or denominator, a coin spec
 * for one acceptor channel, or a coin macro. The constructor reopens the device whose serial
 * number is stored in the application settings, wraps it in clsCCTalk and subscribes to its
 * progress event, then sets the title, instructions and file filter for the chosen file type.
 * Clicking Program validates the path and starts a BackgroundWorker whose DoWork handler checks
 * the file and the device and then calls clsCCTalk; progress events become percentages on the bar.
 * The completion handler reports the outcome, sets DialogResult and, in apply-all mode, starts the
 * next peripheral in _pLst. The fields _pty, _lpc, _lpf, _err and _bgw carry one job from the
 * click, through the worker, to its completion handler.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Windows;
using ccTalk;
using HID;
using System.Windows.Forms;
using Application = System.Windows.Application;
namespace CR5000ControlWPF
{
    /// <summary>
    /// Interaction logic for FirmwareUpload.xaml
    /// </summary>
    public partial class FirmwareUpload
    {
        /// <summary>
        /// Peripheral currently targeted. It starts as the constructor argument and, in apply-all
        /// mode, is stepped through the entries of _pLst.
        /// </summary>
        private peripheralTypes _pty = peripheralTypes.All;
        /// <summary>
        /// Fitted peripherals of the same family as the target, in the order they are programmed in
        /// apply-all mode. It stays empty for single-instance types and when there is no
        /// connection.
        /// </summary>
        private List<peripheralTypes> _pLst = new List<peripheralTypes>();
        /// <summary>
        /// Worker for the job in progress; each prepare method replaces it. The progress handler
        /// only reports while it is non-null.
        /// </summary>
        private BackgroundWorker _bgw;
        /// <summary>
        /// True only while an apply-all run is going. btnProgram_Click clears it at the start and
        /// sets it on the apply-all branch.
        /// </summary>
        private bool _lpf = false;
        /// <summary>
        /// Reset delay handed to programDeviceFirmware, and only when the target is the controller;
        /// every other peripheral gets 0.
        /// </summary>
        private const int __RESET_DELAY = 6000;
        /// <summary>
        /// Index into _pLst of the peripheral being programmed during an apply-all run.
        /// </summary>
        private int _lpc = 0;
        private firmwareFileType _fty = firmwareFileType.NONE;
        /// <summary>
        /// Coin spec channel. Uploads only go ahead for values 1 to 16.
        /// </summary>
        private int _chn = 0;
        /// <summary>
        /// OpenFileDialog filter in "description|pattern" form. The constructor overwrites it for
        /// each file type, so this default only remains when fileType and peripheralType match none
        /// of the cases.
        /// </summary>
        private string _flt = "CR5000/CR6000 files (*.bin)|*.bin";
        private string _productName = "CRX000";



        /// <summary>
        /// Stays null when the device cannot be found or opened. In that case the constructor
        /// disables Program and browsing, so the worker methods are never reached.
        /// </summary>
        private clsCCTalk _cct = null;
        /// <summary>
        /// Messages collected during setup or validation. They are appended to lblError, each
        /// followed by a space.
        /// </summary>
        private List<string> _err = new List<string>();


        //Constructor
        public FirmwareUpload(peripheralTypes peripheralType, firmwareFileType fileType, string ProductName, int channel = 0)
        {
            //initialise
            InitializeComponent();

            // _productName must be set before AssignProductStyle, which switches on it.
            // InitializeComponent must also have run first, because the styles go onto named
            // controls.
            _productName = ProductName;
            AssignProductStyle();

            //save info
            _pty = peripheralType;
            // _pty is saved before the file-type switch because
            // buildPeripheralsToProgramCollection reads it to choose the family.
            _fty = fileType;
            _chn = channel;

            String sPeripheral = "unknown";
            String sPronoun = "unknown";
            String sObject = "unknown";

            
            //Determine last opened device
            if (Properties.Settings.Default.lastDeviceSerialNumber != string.Empty)
            {
                //Instantiate device with drivers
                HIDDeviceInfo di = ccTalk.clsCCTalkSupport.getDeviceBySerialNumber(Properties.Settings.Default.lastDeviceSerialNumber);
                // A null result means no HID device with the saved serial number is present.
                if (di != null)
                {
                    HIDDevice Dev = new HID.HIDDevice();

                    // If Open fails, _cct stays null and only an error message is recorded.
                    if (Dev.Open(di))
                    {

                        // The progress subscription follows straight after, so every upload
                        // through _cct drives the progress bar.
                        _cct = new clsCCTalk(Dev);

                        //Add our event handler
                        _cct.ProgramProgressEvent += new clsCCTalk.ProgramProgressHandler(_cct_ProgramProgressEvent);
                    }
                    else
                    {
                        // This is one of the three possible connection errors; any one of them
                        // disables the form controls at the end of the constructor.
                        _err.Add("Could not open " + _productName + " connection.");
                    }
                
                }
                else
                {
                    _err.Add("Could not connect to " + _productName + ". (Could not find HID)");
                }
            }
            else
            {
                // Reached when no serial number has been saved in the settings.
                _err.Add("Could not connect to " + _productName + ". (No HID)");                    
            }


            //Determine file type to set up form accordingly
            if (fileType == firmwareFileType.FIRMWARE)
            {
                sObject = "firmware";
                // A peripheral type not listed here leaves the description strings as "unknown"
                // and _flt at its default.
                switch (peripheralType)
                {
                    case peripheralTypes.COIN_ACCEPTOR:
                        _flt = _productName + " Coin Acceptor files (xcv*.bin)|xcv*.bin";
                        sPeripheral = ("Coin Acceptor");
                        sPronoun = ("the acceptor");
                        // The apply-all option is hidden for peripherals that have a single
                        // instance.
                        radApplyAll.Visibility = txtApplyAll.Visibility = Visibility.Hidden;
                        break;
                    case peripheralTypes.CONTROLLER:
                        _flt = _productName + " Controller files (xcc*.bin)|xcc*.bin";
                        sPeripheral = ("Controller");
                        sPronoun = ("the controller");
                        radApplyAll.Visibility = txtApplyAll.Visibility = Visibility.Hidden;
                        break;
                    case peripheralTypes.DENOMINATOR_1:
                        _flt = _productName + " Denominator files (xcd*.bin)|xcd*.bin";
                        sPeripheral = ("Denominator (1)");
                        sPronoun = ("the denominator");
                        // Denominators and hoppers can have several fitted units, so the apply-all
                        // option is shown and the list of fitted units is built. With no
                        // connection the list stays empty, and Program then falls back to
                        // single-unit programming.
                        radApplyAll.Visibility = txtApplyAll.Visibility = Visibility.Visible;
                        //build collection of peripherals we can apply this to
                        buildPeripheralsToProgramCollection();
                        break;
                    case peripheralTypes.DENOMINATOR_2:
                        _flt = _productName + " Denominator files (xcd*.bin)|xcd*.bin";
                        sPeripheral = ("Denominator (2)");
                        sPronoun = ("the denominator");
                        radApplyAll.Visibility = txtApplyAll.Visibility = Visibility.Visible;
                        //build collection of peripherals we can apply this to
                        buildPeripheralsToProgramCollection();
                        break;
                    case peripheralTypes.DOOR:
                        _flt = _productName + " Door Controller files (xcl*.bin)|xcl*.bin";
                        sPeripheral = ("Door Controller");
                        sPronoun = ("the controller");
                        radApplyAll.Visibility = txtApplyAll.Visibility = Visibility.Hidden;
                        break;
                    case peripheralTypes.HOPPER_1:
                        _flt = _productName + " Hopper files (xch*.bin)|xch*.bin";
                        sPeripheral = ("Hopper (1)");
                        sPronoun = ("the hopper");
                        radApplyAll.Visibility = txtApplyAll.Visibility = Visibility.Visible;
                        //build collection of peripherals we can apply this to
                        buildPeripheralsToProgramCollection();
                        break;
                    case peripheralTypes.HOPPER_2:
                        _flt = _productName + " Hopper files (xch*.bin)|xch*.bin";
                        sPeripheral = ("Hopper (2)");
                        sPronoun = ("the hopper");
                        radApplyAll.Visibility = txtApplyAll.Visibility = Visibility.Visible;
                        //build collection of peripherals we can apply this to
                        buildPeripheralsToProgramCollection();
                        break;
                    case peripheralTypes.HOPPER_3:
                        _flt = _productName + " Hopper files (xch*.bin)|xch*.bin";
                        sPeripheral = ("Hopper (3)");
                        sPronoun = ("the hopper");
                        radApplyAll.Visibility = txtApplyAll.Visibility = Visibility.Visible;
                        //build collection of peripherals we can apply this to
                        buildPeripheralsToProgramCollection();
                        break;
                    case peripheralTypes.HOPPER_4:
                        _flt = _productName + " Hopper files (xch*.bin)|xch*.bin";
                        sPeripheral = ("Hopper (4)");
                        sPronoun = ("the hopper");
                        radApplyAll.Visibility = txtApplyAll.Visibility = Visibility.Visible;
                        //build collection of peripherals we can apply this to
                        buildPeripheralsToProgramCollection();
                        break;
                }
                // For example, HOPPER_2 gives the title "Program Hopper (2) Firmware".
                lblTitle.Content = "Program " + sPeripheral + " Firmware";
            }
            else if (fileType == firmwareFileType.COINSPEC)
            {
                radApplyAll.Visibility = txtApplyAll.Visibility = Visibility.Hidden;
                // The channel is inserted as given. Its 1 to 16 range is only checked when Program
                // is clicked.
                sPeripheral = "Coin Acceptor Channel " + channel;
                sPronoun = ("the acceptor");
                sObject = "coin spec";
                _flt = _productName + " Coin Spec files (*.bin)|*.bin";
                lblTitle.Content = "Program Channel " + channel + " Coin Spec";
            }
            else if (fileType == firmwareFileType.COINMACRO)
            {
                radApplyAll.Visibility = txtApplyAll.Visibility = Visibility.Hidden;
                // A macro applies to the whole device, so both the peripheral name and the pronoun
                // become the product name.
                sPeripheral = sPronoun = _productName;
                sObject = "macro";
                _flt = _productName + " Coin Macro files (*.bin)|*.bin";
                lblTitle.Content = "Program Coin Macro";
            }
                        
            // For HOPPER_2 firmware this reads "Select the firmware file you want to program into
            // the Hopper (2). … Program to program the hopper."
            tbInstruct.Text = "Select the " + sObject + " file you want to program into the " + sPeripheral + ". Click ... to browse to the " + sObject + " file, Close to exit and Program to program " + sPronoun + ".";
            lblError.Content = string.Empty;

            //show any errors
            if (_err.Count > 0)
            {
                foreach (string err in _err)
                {
                    lblError.Content += err + " ";
                }
                // Any connection error leaves Close as the only working control, because nothing
                // can be programmed without _cct.
                this.btnProgram.IsEnabled = false;
                this.btnBrowse.IsEnabled = false;
                this.txtBrowse.IsEnabled = false;
            }
        }





        private void _cct_ProgramProgressEvent(object sender, ccTalk.ProgramProgressEventArgs e)
        {
            // Converts the library's current and total counts into a percentage. For example, 50
            // of 200 gives (100 / 200) × 50 = 25. The worker check drops events that arrive while
            // no job has been started.
            if(_bgw != null) _bgw.ReportProgress(Convert.ToInt32((100f / e.totalProgress) * e.currentProgress));
        }




        //cancel program mode
        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult to false tells the caller that nothing was programmed.
            DialogResult = false;
            Close();
        }
        /// <summary>
        /// Shows a WinForms open dialog filtered by _flt. On OK it writes the chosen path into the
        /// textbox and returns it; on cancel it returns an empty string and leaves the textbox
        /// unchanged.
        /// </summary>
        private string selectFileDialog(System.Windows.Controls.TextBox textbox, string defaultLocation)
        {
            string D = string.Empty;
            //create OpenFileDialog
            using (OpenFileDialog openFileDlg = new System.Windows.Forms.OpenFileDialog())
            {
                // An empty stored location falls back to the user's Personal (Documents) folder.
                if (defaultLocation.Length == 0)
                {
                    //specify default loaction as MyDocuments
                    openFileDlg.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                }
                else
                {
                    openFileDlg.InitialDirectory = defaultLocation;
                }
                openFileDlg.Filter = _flt;               
                System.Windows.Forms.DialogResult result = openFileDlg.ShowDialog();
                if (result == System.Windows.Forms.DialogResult.OK)
                {
                    textbox.Text = openFileDlg.FileName;
                    D = openFileDlg.FileName;
                }
            }

            return D;
        }
        /// <summary>
        /// Opens the file dialog starting in the last folder used, then moves focus to the Program
        /// button.
        /// </summary>
        private void fileSelectEventHandler()
        {
            //select file to program
            string saveLast = selectFileDialog(this.txtBrowse, Properties.Settings.Default.lastBrowsePath);

            // Only the directory of the chosen file is remembered, and only when a file was
            // actually chosen.
            if (saveLast.Length > 0) Properties.Settings.Default.lastBrowsePath = System.IO.Path.GetDirectoryName(saveLast);

            // The settings are saved even when the dialog was cancelled.
            Properties.Settings.Default.Save();

            // User has entered response
            this.btnProgram.Focus();
        }

        //open file dialog
        private void btnBrowse_Click(object sender, RoutedEventArgs e)
        {
            fileSelectEventHandler();
        }
        private void txtBrowse_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            fileSelectEventHandler();
        }
        private void txtBrowse_GotFocus(object sender, RoutedEventArgs e)
        {
            // The browse button, a mouse click and keyboard focus on the path box all open the
            // same dialog, so the path is normally picked rather than typed.
            fileSelectEventHandler();
        }





        /// <summary>
        /// Validates the chosen path and starts the upload that matches the file type, or the first
        /// step of an apply-all run. Any problem found before a worker starts is shown in lblError.
        /// </summary>
        private void btnProgram_Click(object sender, RoutedEventArgs e)
        {
            _lpf = false;
            // Clears any result left from an earlier attempt in this dialog.
            DialogResult = null;
            lblError.Content = string.Empty;
            // A fresh list keeps messages from an earlier click from being shown again.
            _err = new List<string>();

            if (this.txtBrowse.Text.Length > 0)
            {
                // checkFileExists also requires a .bin extension, so an existing file of another
                // type is reported as not found.
                if (checkFileExists(this.txtBrowse.Text))
                {
                    // IsChecked is a nullable bool, so the test treats both null and false as
                    // unchecked. Apply-all also needs at least one fitted unit in _pLst.
                    if (_pLst.Count == 0 || radApplyAll.IsChecked != true)
                    {
                        //standard program
                        if(_fty == firmwareFileType.FIRMWARE) prepareFirmwareUpload();
                        else if(_fty == firmwareFileType.COINSPEC)
                        {
                            // Accepts channels 1 to 16. For example, 0 (nothing given) or 17 is
                            // refused with a message and no worker is started.
                            if (_chn > 0 && _chn < 17)
                                prepareCoinSpecUpload();
                            else
                                _err.Add("Channel not specified or invalid.");
                        }
                        else if (_fty == firmwareFileType.COINMACRO)
                            prepareCoinMacroUpload();
                    }
                    else
                    {
                        //program all firmware
                        _pty = _pLst[0];
                        // Apply-all always uploads firmware, starting with the first fitted unit.
                        // ProgramFirmwareCompleted advances to the following units.
                        _lpf = true;
                        prepareFirmwareUpload();
                    }
                }
                else
                {
                    _err.Add("That file cannot be found.");
                }
            }
            else
            {
                _err.Add("You must select a file.");
            }

            //show error messages
            if (_err.Count > 0)
            {
                // Messages are appended after the cleared label, separated by spaces.
                foreach (string err in _err)
                {
                    lblError.Content += err + " ";
                }
            }
        }
        /// <summary>
        /// Starts a firmware upload for _pty on a new BackgroundWorker. The handlers are attached
        /// and progress reporting is enabled before RunWorkerAsync, because ReportProgress throws
        /// when WorkerReportsProgress is false.
        /// </summary>
        private void prepareFirmwareUpload()
        {
            //display progress bar
            pbProgram.Value = 0;
            pbProgram.Visibility = Visibility.Visible;
            // ProgramFirmwareCompleted appends "COMPLETED" to this text on success.
            lblError.Content = "Programming " + getPeripheralDescription(_pty) + " ...";

            //run in background
            _bgw = new BackgroundWorker();
            _bgw.DoWork += new DoWorkEventHandler(programFirmwareBGW);
            _bgw.RunWorkerCompleted += new RunWorkerCompletedEventHandler(ProgramFirmwareCompleted);
            _bgw.ProgressChanged += new ProgressChangedEventHandler(ProgramFirmwareChanged);
            _bgw.WorkerReportsProgress = true;

            // The path is read from the textbox here, on the UI thread, so the worker never
            // touches controls to get it.
            _bgw.RunWorkerAsync(
                new ProgramArguments(this.txtBrowse.Text, _pty)
                );
        }
        /// <summary>
        /// Starts a coin macro upload. It shares the firmware completion handler, which treats any
        /// result other than a true bool as a failure.
        /// </summary>
        private void prepareCoinMacroUpload()
        {
            //display progress bar
            pbProgram.Value = 0;
            pbProgram.Visibility = Visibility.Visible;
            lblError.Content = "Loading coin macro ...";

            //run in background
            _bgw = new BackgroundWorker();
            _bgw.DoWork += new DoWorkEventHandler(programCoinMacroBGW);
            _bgw.RunWorkerCompleted += new RunWorkerCompletedEventHandler(ProgramFirmwareCompleted);
            _bgw.ProgressChanged += new ProgressChangedEventHandler(ProgramFirmwareChanged);
            _bgw.WorkerReportsProgress = true;

            // Channel 1 is passed as the argument; programCoinMacroBGW also uses 1 when it calls
            // programCoinSpec.
            _bgw.RunWorkerAsync(new ProgramArguments(this.txtBrowse.Text, 1));
        }
        /// <summary>
        /// Starts a coin spec upload for _chn. Its completion handler reads the result as a
        /// coinProgrammingResponse rather than a bool.
        /// </summary>
        private void prepareCoinSpecUpload()
        {
            //display progress bar
            pbProgram.Value = 0;
            pbProgram.Visibility = Visibility.Visible;
            // D2 pads the channel to two digits, so channel 5 shows as "05".
            lblError.Content = "Loading coin spec to channel " + _chn.ToString("D2") + " ...";

            //run in background
            _bgw = new BackgroundWorker();
            _bgw.DoWork += new DoWorkEventHandler(programCoinSpecBGW);
            _bgw.RunWorkerCompleted += new RunWorkerCompletedEventHandler(ProgramCoinSpecCompleted);
            _bgw.ProgressChanged += new ProgressChangedEventHandler(ProgramFirmwareChanged);
            _bgw.WorkerReportsProgress = true;

            _bgw.RunWorkerAsync(new ProgramArguments(this.txtBrowse.Text, _chn));
        }
        /// <summary>
        /// BackgroundWorker raises ProgressChanged on the thread that started it, so the progress
        /// bar can be set directly here.
        /// </summary>
        void ProgramFirmwareChanged(object sender, ProgressChangedEventArgs e)
        {
            //Update progress bar
            pbProgram.Value = e.ProgressPercentage;
        }
        
        /// <summary>
        /// Returns the display name used in messages. All, and any type not listed, give an empty
        /// string.
        /// </summary>
        private string getPeripheralDescription(peripheralTypes peripheralType)
        {
            String s = string.Empty;

            switch (peripheralType)
            {
                case peripheralTypes.COIN_ACCEPTOR: s = "Coin Acceptor"; break;
                case peripheralTypes.CONTROLLER: s = "Controller"; break;
                case peripheralTypes.DENOMINATOR_1: s = "Denominator (1)"; break;
                case peripheralTypes.DENOMINATOR_2: s = "Denominator (2)"; break;
                case peripheralTypes.DOOR: s = "Door Controller"; break;
                case peripheralTypes.HOPPER_1: s = "Hopper (1)"; break;
                case peripheralTypes.HOPPER_2: s = "Hopper (2)"; break;
                case peripheralTypes.HOPPER_3: s = "Hopper (3)"; break;
                case peripheralTypes.HOPPER_4: s = "Hopper (4)"; break;
            }

            return s;
        }

        /// <summary>
        /// True only for a non-empty path with a .bin extension in any letter case that exists on
        /// disk. For example, "spec.Bin" passes and "spec.hex" fails.
        /// </summary>
        private bool checkFileExists(string filepath)
        {
            bool b = false;

            if (filepath.Length > 0)
            {
                if (Path.GetExtension(filepath).ToUpper() == ".BIN")
                {
                    if (File.Exists(filepath)) b = true;
                }
            }

            return b;
        }

        /// <summary>
        /// Finds the revision text inside a file by comparing the 12 bytes at each offset in a
        /// against a mask, where '?' accepts any byte and every other character must match exactly.
        /// The first offset that matches wins. If neither matches, the file name without extension
        /// is used. The result is upper-cased.
        /// </summary>
        private string getFirmwareRevisionFromFile(string filepath)
        {
            string s = string.Empty;

            // The offsets are tried in this order.
            int[] a = { 0x30, 0x40 };

            byte[] b = File.ReadAllBytes(filepath);

            bool m = false;
            string sArtifact = string.Empty;

            for (int x = 0; x < a.Length; x++)
            {
                m = true;
                sArtifact = string.Empty;
                //check across marker
                for (int y = 0; y < "???-S?-??-??".Length; y++)
                {
                    // If a window would run past the end of the file, that offset fails instead of
                    // reading out of range.
                    if (a[x] + y < b.Length)
                    {
                        //build artifact as it appears in the file
                        sArtifact += Convert.ToChar(b[a[x] + y]);

                        // Only the fixed positions of the mask ('-' at 3, 6 and 9 and 'S' at 4)
                        // are compared. Each byte is still copied into sArtifact first.
                        if ("???-S?-??-??".Substring(y, 1) != "?")
                        {
                            if (!("???-S?-??-??".Substring(y, 1).ToCharArray()[0] == Convert.ToChar(b[a[x] + y])))
                            {
                                m = false;
                                break;
                            }
                        }
                    }
                    else
                    {
                        m = false;
                        break;
                    }
                }

                // Stops at the first matching offset so sArtifact keeps that match.
                if (m) break;
            }

            if (m)
            {
                s = sArtifact;
            }
            //else check if we got a filename instead
            if (s.Length == 0) s = Path.GetFileNameWithoutExtension(filepath);

            // Upper-casing lets a file name such as "xch…" match the "XCH" prefix checks in
            // getFirmwarePeripheralType.
            return s.ToUpper();
        }

        /// <summary>
        /// Turns a 12-character revision into a number by joining the two-digit groups at positions
        /// 7 and 10. For example, "XCH-S1-02-15" gives "0215", which is 215. Any other shape gives
        /// 0.
        /// </summary>
        private int getFirmwareRevisionValue(string revisionString)
        {
            int n = 0;

            int f = 0;
            //check send string
            if (revisionString.Length == 12)
            {
                //check received string
                if (revisionString.Substring(0, 2) == "XC" && revisionString.Substring(4, 1) == "S")
                {
                    // If the digits do not parse, TryParse fails and n stays 0.
                    if (int.TryParse(revisionString.Substring(7, 2) + revisionString.Substring(10, 2), out f)) n = f;
                }
            }

            return n;
        }

        /// <summary>
        /// Maps the three-character prefix of a revision to the family it belongs to, returning the
        /// first unit of a family for hoppers and denominators. A string of three or fewer
        /// characters, or an unknown prefix, gives All.
        /// </summary>
        private peripheralTypes getFirmwarePeripheralType(string revisionString)
        {
            peripheralTypes p = peripheralTypes.All;

            if (revisionString.Length > 3)
            {
                switch (revisionString.Substring(0, 3))
                {
                    case "XCC":
                        p = peripheralTypes.CONTROLLER;
                        break;
                    case "XCV":
                        p = peripheralTypes.COIN_ACCEPTOR;
                        break;
                    case "XCH":
                        p = peripheralTypes.HOPPER_1;
                        break;
                    case "XCD":
                        p = peripheralTypes.DENOMINATOR_1;
                        break;
                    case "XCL":
                        p = peripheralTypes.DOOR;
                        break;
                }
            }

            return p;
        }

        /// <summary>
        /// The second argument is the type read from the file. A hopper file (HOPPER_1) accepts any
        /// of the four hoppers, and a denominator file accepts either denominator. Every other type
        /// must match exactly, so an All from an unrecognised file only passes for an All target.
        /// </summary>
        private bool checkValidFirmwarePeripheralType(peripheralTypes peripheralType, peripheralTypes targetPeripheral)
        {
            bool b = false;

            switch (targetPeripheral)
            {
                case peripheralTypes.HOPPER_1:
                    if (peripheralType == peripheralTypes.HOPPER_1 || peripheralType == peripheralTypes.HOPPER_2 ||
                        peripheralType == peripheralTypes.HOPPER_3 || peripheralType == peripheralTypes.HOPPER_4)
                    {
                        b = true;
                    }
                    break;
                case peripheralTypes.DENOMINATOR_1:
                    if (peripheralType == peripheralTypes.DENOMINATOR_1 || peripheralType == peripheralTypes.DENOMINATOR_2)
                    {
                        b = true;
                    }
                    break;
                default:
                    if (targetPeripheral == peripheralType)
                    {
                        b = true;
                    }
                    break;
            }

            return b;
        }

        /// <summary>
        /// Runs the same checks as programFirmwareBGW but uploads synchronously, with no reset
        /// delay, and writes progress text straight to lblError. Failed checks are recorded in
        /// _err.
        /// </summary>
        private void programFirmware(string filepath, peripheralTypes peripheralType)
        {
            if (checkFileExists(filepath))
            {
                string sRevision = getFirmwareRevisionFromFile(filepath);

                if (checkValidFirmwarePeripheralType(peripheralType, getFirmwarePeripheralType(sRevision)))
                {
                    if (_cct.isPeripheralDeviceFitted(peripheralType))
                    {
                        if (_cct.isPeripheralProgrammable(peripheralType))
                        {
                            lblError.Content = "Programming " + getPeripheralDescription(peripheralType) + " ...";

                            //now program the firmware
                            if (_cct.programDeviceFirmware(filepath, peripheralType, 0, true))
                            {
                                lblError.Content += "COMPLETE";
                            }
                            else
                            {
                                lblError.Content += "FAILED";
                            }
                        }
                        else
                        {
                            _err.Add(getPeripheralDescription(peripheralType) + " cannot be programmed.");
                        }
                    }
                    else
                    {
                        _err.Add(getPeripheralDescription(peripheralType) + " is not fitted.");
                    }
                }
                else
                {
                    _err.Add("That file does not contain " + getPeripheralDescription(peripheralType) + " firmware.");
                }
            }
        }

        /// <summary>
        /// DoWork handler for firmware. The checks run in this order: file, then the revision
        /// matches the target, then the peripheral is fitted, then it is programmable. A failed
        /// check adds to _err and leaves the result false.
        /// </summary>
        private void programFirmwareBGW(object sender, DoWorkEventArgs e)
        {
            // Setting false first means every early exit reaches the completion handler as a
            // failure, not as a null.
            e.Result = false;

            ProgramArguments pArgs = (ProgramArguments)e.Argument;

            //check file exists
            if (checkFileExists(pArgs.filepath))
            {
                string sRevision = getFirmwareRevisionFromFile(pArgs.filepath);

                //check valid firmware for this perripheral typ
                if (checkValidFirmwarePeripheralType(pArgs.peripheralType, getFirmwarePeripheralType(sRevision)))
                {
                    if (_cct.isPeripheralDeviceFitted(pArgs.peripheralType))
                    {
                        if (_cct.isPeripheralProgrammable(pArgs.peripheralType))
                        {
                            //include 6s reset delay for controller
                            int ri = 0;
                            // Only the controller gets the reset delay; every other peripheral is
                            // programmed with 0.
                            if (pArgs.peripheralType == peripheralTypes.CONTROLLER) ri = __RESET_DELAY;
                            e.Result = _cct.programDeviceFirmware(pArgs.filepath, pArgs.peripheralType, ri, true);

                        }
                        else
                        {
                            _err.Add(getPeripheralDescription(pArgs.peripheralType) + " cannot be programmed.");
                        }
                    }
                    else
                    {
                        _err.Add(getPeripheralDescription(pArgs.peripheralType) + " is not fitted.");
                    }
                }
                else
                {
                    _err.Add("That file does not contain " + getPeripheralDescription(pArgs.peripheralType) + " firmware.");
                }
            }
        }

        /// <summary>
        /// DoWork handler for coin specs. It re-checks the file and the 1 to 16 channel range and
        /// that the coin acceptor is fitted. A failed check leaves e.Result null, which
        /// ProgramCoinSpecCompleted reports as FAILED.
        /// </summary>
        private void programCoinSpecBGW(object sender, DoWorkEventArgs e)
        {
            ProgramArguments pArgs = (ProgramArguments)e.Argument;

            //check file exists
            if (checkFileExists(pArgs.filepath))
            {
                if (pArgs.channel > 0 && pArgs.channel < 17)
                {
                    //check acceptor is feitted
                    if (_cct.isPeripheralDeviceFitted(peripheralTypes.COIN_ACCEPTOR))
                    {
                        // The return value is read as a coinProgrammingResponse by
                        // ProgramCoinSpecCompleted.
                        e.Result = _cct.programCoinSpecNew(pArgs.filepath, pArgs.channel, true);
                    }
                    else
                    {
                        _err.Add("Coin Acceptor is not fitted.");
                    }
                }
                else
                {
                    _err.Add("Could not determine channel " + pArgs.channel + ".");
                }
            }
        }

        /// <summary>
        /// DoWork handler for coin macros. If the file check fails, the result stays null, which
        /// ProgramFirmwareCompleted treats as a failure.
        /// </summary>
        private void programCoinMacroBGW(object sender, DoWorkEventArgs e)
        {
            ProgramArguments pArgs = (ProgramArguments)e.Argument;

            //check file exists
            if (checkFileExists(pArgs.filepath))
            {
                //hardcode channel to 1 so all channels accept macro
                e.Result = _cct.programCoinSpec(pArgs.filepath, 1, true);
            }
        }
        
        /// <summary>
        /// Runs on the UI thread once a firmware or macro worker ends. Success requires no
        /// exception and a true result. In apply-all mode each success starts the next unit in
        /// _pLst, and only the last one closes out the job.
        /// </summary>
        private void ProgramFirmwareCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Error == null && e.Result != null && (bool)e.Result)
            {
                lblError.Content += "COMPLETED";
                if (_lpf)
                {
                    // This pause runs on the UI thread, so the window does not respond for half a
                    // second between units.
                    System.Threading.Thread.Sleep(500);

                    // For example, with three hoppers in _pLst, successes at index 0 and 1 start
                    // units 1 and 2, and the success at index 2 ends the run. Each step creates a
                    // new worker through prepareFirmwareUpload.
                    if (_lpc < _pLst.Count - 1)
                    {
                        //increment peripheral to program
                        _lpc++;
                        _pty = _pLst[_lpc];
                        prepareFirmwareUpload();
                    }
                    else
                    {
                        // DialogResult true reports success to the caller once the last unit is
                        // done.
                        DialogResult = true;
                        pbProgram.Visibility = Visibility.Hidden;
                        _bgw.Dispose();
                    }
                }
                else
                {
                    DialogResult = true;
                    pbProgram.Visibility = Visibility.Hidden;
                    _bgw.Dispose();
                }

            }
            else
            {
                // Replaces the whole label, so the "Programming …" text disappears. The progress
                // bar is left visible.
                lblError.Content = "FAILED";
                DialogResult = false;
            }
        }

        /// <summary>
        /// Completion handler for coin spec uploads. An exception or a null result, from a failed
        /// check or the worker, counts as failure before the cast.
        /// </summary>
        private void ProgramCoinSpecCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Error != null || e.Result == null)
            {
                lblError.Content = "FAILED";
                DialogResult = false;
                return;
            }

            // This cast relies on programCoinSpecBGW having stored the value returned by
            // programCoinSpecNew.
            coinProgrammingResponse cSpecRet = (coinProgrammingResponse)e.Result;

            if (cSpecRet == coinProgrammingResponse.OK)
            {
                lblError.Content += "COMPLETED";
                if (_lpf)
                {
                    System.Threading.Thread.Sleep(500);

                    if (_lpc < _pLst.Count - 1)
                    {
                        //increment peripheral to program
                        _lpc++;
                        _pty = _pLst[_lpc];
                        prepareFirmwareUpload();
                    }
                    else
                    {
                        DialogResult = true;
                        pbProgram.Visibility = Visibility.Hidden;
                        _bgw.Dispose();
                    }
                }
                else
                {
                    DialogResult = true;
                    pbProgram.Visibility = Visibility.Hidden;
                    _bgw.Dispose();
                }
            }
            else
            {
                // A non-OK response is turned into text by passing its numeric value to
                // clsLookUpTable.programmingErrorCode.
                lblError.Content = "FAILED: " + clsLookUpTable.programmingErrorCode((int)cSpecRet);
                DialogResult = false;
            }
        }



        /// <summary>
        /// Fills _pLst with the fitted units of the target's family, in ascending unit order,
        /// asking the device about each one. It must run after _cct and _pty are set. Types outside
        /// the hopper and denominator families leave the list empty.
        /// </summary>
        private void buildPeripheralsToProgramCollection()
        {
            //initialise
            _pLst = new List<peripheralTypes>();
            //nothing to list without a connection - the constructor shows why
            if (_cct == null) return;

            //test peripheral type to determine which will program
            if (_pty == peripheralTypes.DENOMINATOR_1 || _pty == peripheralTypes.DENOMINATOR_2)
            {
                if (_cct.isPeripheralDeviceFitted(peripheralTypes.DENOMINATOR_1)) _pLst.Add(peripheralTypes.DENOMINATOR_1);
                if (_cct.isPeripheralDeviceFitted(peripheralTypes.DENOMINATOR_2)) _pLst.Add(peripheralTypes.DENOMINATOR_2);
            }
            else if (_pty == peripheralTypes.HOPPER_1 || _pty == peripheralTypes.HOPPER_2 ||
                        _pty == peripheralTypes.HOPPER_3 || _pty == peripheralTypes.HOPPER_4)
            {
                if (_cct.isPeripheralDeviceFitted(peripheralTypes.HOPPER_1)) _pLst.Add(peripheralTypes.HOPPER_1);
                if (_cct.isPeripheralDeviceFitted(peripheralTypes.HOPPER_2)) _pLst.Add(peripheralTypes.HOPPER_2);
                if (_cct.isPeripheralDeviceFitted(peripheralTypes.HOPPER_3)) _pLst.Add(peripheralTypes.HOPPER_3);
                if (_cct.isPeripheralDeviceFitted(peripheralTypes.HOPPER_4)) _pLst.Add(peripheralTypes.HOPPER_4);
            }
        }

        /// <summary>
        /// Styles the error label, the apply-all radio button and the progress bar from application
        /// resources keyed by product. CR6000 gets the yellow set; CR5000 and any other name get
        /// the green set.
        /// </summary>
        private void AssignProductStyle()
        {
            switch (_productName)
            {
                case "CR5000":
                    lblError.Style = (System.Windows.Style)Application.Current.Resources["inputLabelGreen"];
                    radApplyAll.Style = (System.Windows.Style)Application.Current.Resources["boxedRadioLightGreen"];
                    pbProgram.Foreground = (System.Windows.Media.Brush)Application.Current.Resources["CR5000Green"];
                    break;
                case "CR6000":
                    lblError.Style = (System.Windows.Style)Application.Current.Resources["inputLabelYellow"];
                    radApplyAll.Style = (System.Windows.Style)Application.Current.Resources["boxedRadioLightYellow"];
                    pbProgram.Foreground = (System.Windows.Media.Brush)Application.Current.Resources["CR6000Yellow"];
                    break;
                default:
                    lblError.Style = (System.Windows.Style)Application.Current.Resources["inputLabelGreen"];
                    radApplyAll.Style = (System.Windows.Style)Application.Current.Resources["boxedRadioLightGreen"];
                    pbProgram.Foreground = (System.Windows.Media.Brush)Application.Current.Resources["CR5000Green"];
                    break;
            }
        }
    }   
}
