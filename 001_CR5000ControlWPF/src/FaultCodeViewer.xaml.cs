/*
 * Shows a connected device's current fault code and its list of recent faults in a window. The
 * constructor picks product colours and opens the device from the saved serial number, collecting
 * any failure text in _err. On load, a successful poll starts a background worker; otherwise the
 * collected errors are shown. The worker loads the fault-code XML, asks the device for its current
 * code, and saves and decodes the diagnostic data file for recent faults. The completion handler
 * then fills the text box and list on the UI thread. A covering grid stays visible from
 * construction until one of these paths hides it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Xml;
using ccTalk;
using CR5000ControlWPF.Properties;
using SDD;

namespace CR5000ControlWPF
{
    public partial class FaultCodeViewer : Window
    {
        #region "Fields"

        /// <summary>
        /// Holds the fault-code tree that faultCodeDescription searches; it is loaded in the worker
        /// before any lookup.
        /// </summary>
        private XmlDocument _xyzCodes;
        /// <summary>
        /// A new worker is created on each refresh and is not reused.
        /// </summary>
        private BackgroundWorker _bgw;
        /// <summary>
        /// Stays null when no device could be opened, and the later steps check this before using
        /// it.
        /// </summary>
        private clsCCTalk _cct = null;
        /// <summary>
        /// Collects connection failure messages in order; Window_Loaded joins them with spaces into
        /// the status text.
        /// </summary>
        private List<string> _err = new List<string>();
        private string _productName = "CRX000";

        #endregion

        #region "Constructors"

        /// <summary>
        /// Colours are set before any connection attempt, so they apply even when connecting fails.
        /// </summary>
        public FaultCodeViewer(string ProductName)
        {
            InitializeComponent();
            this._productName = ProductName;
            // --> Colours
            this.cpbThrobber.C0.Fill = this.cpbThrobber.C1.Fill = this.cpbThrobber.C2.Fill = this.cpbThrobber.C3.Fill = this.cpbThrobber.C4.Fill = this.cpbThrobber.C5.Fill = this.cpbThrobber.C6.Fill = this.cpbThrobber.C7.Fill = this.cpbThrobber.C8.Fill = (System.Windows.Media.Brush)(System.Windows.Application.Current.Resources[this.getProductSpecificColorBrush()]);
            this.tbRecent.Style = (System.Windows.Style)(System.Windows.Application.Current.Resources[this.getProductSpecificTextBoxStyle()]);
            // <-- Colours
            this.grdBlind.Visibility = System.Windows.Visibility.Visible;
            // --> Connect to the n1xx
            if ((Settings.Default.lastDeviceSerialNumber != string.Empty))
            {
                // An empty saved serial number skips the lookup and records the "No HID" message
                // instead.
                HID.HIDDeviceInfo DI = clsCCTalkSupport.getDeviceBySerialNumber(Settings.Default.lastDeviceSerialNumber);
                if ((DI != null))
                {
                    HID.HIDDevice hDevice = new HID.HIDDevice();
                    if (hDevice.Open(DI)) _cct = new clsCCTalk(hDevice);
                    else this._err.Add(string.Format("Could not open {0} connection.", this._productName));
                }
                else
                {
                    this._err.Add(string.Format("Could not connect to {0}. (Could not find HID)", this._productName));
                }
            }
            else
            {
                this._err.Add(string.Format("Could not connect to {0}. (No HID)", this._productName));
            }
            // <-- Connect to the n1xx
        }

        /// <summary>
        /// Any product name other than the two listed falls back to the green brush, as the default
        /// shows.
        /// </summary>
        private string getProductSpecificColorBrush()
        {
            string returnValue = "CR5000Green";
            switch (this._productName)
            {
                case "CR5000":
                    returnValue = "CR5000Green";
                    break;
                case "CR6000":
                    returnValue = "CR6000Yellow";
                    break;
            }
            return returnValue;
        }

        /// <summary>
        /// Mirrors the brush choice, so unknown products also get the green style.
        /// </summary>
        private string getProductSpecificTextBoxStyle()
        {
            string returnValue = "textBlockGreen";
            switch (this._productName)
            {
                case "CR5000":
                    returnValue = "textBlockGreen";
                    break;
                case "CR6000":
                    returnValue = "textBlockYellow";
                    break;
            }
            return returnValue;
        }

        #endregion

        #region "Event processing"

        /// <summary>
        /// A successful poll returns early and leaves the cover visible, because
        /// displayFaultsComplete hides it once the worker finishes. Every other path shows the
        /// errors and hides the cover here.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            if (this._cct != null)
            {
                if (this._cct.sendPoll())
                {
                    this.refreshFaults();
                    return;
                }
                // Reached only when a handle exists but the poll fails. A null handle already has
                // its message from the constructor.
                this._err.Add(string.Format("{0} did not respond to poll.", this._productName));
            }
            // Not connected: show why and release the window
            this.tbRecent.Text = string.Join(" ", this._err);
            this.grdBlind.Visibility = System.Windows.Visibility.Hidden;
        }

        /// <summary>
        /// The list is cleared before the worker starts, so a second refresh does not append to old
        /// entries.
        /// </summary>
        private void refreshFaults()
        {
            this.lstFaults.Items.Clear();
            this._bgw = new BackgroundWorker();
            this._bgw.DoWork += this.displayFaultsDoWork;
            this._bgw.RunWorkerCompleted += this.displayFaultsComplete;
            this._bgw.RunWorkerAsync();
        }

        /// <summary>
        /// Runs on a worker thread and touches no controls. Both results travel back in e.Result
        /// for the UI-thread completion handler.
        /// </summary>
        private void displayFaultsDoWork(object sender, DoWorkEventArgs e)
        {
            string mostRecent = string.Empty;
            List<SDDFaultCode> lessRecent = new List<SDDFaultCode>();

            if (this._cct != null)
            {
                // Load the fault codes XML
                this._xyzCodes = this.openFaultCodesXML();

                // The device is polled again here, so a device lost after Window_Loaded leaves
                // "OK" as the current code and an empty recent list.
                if (this._cct.sendPoll())
                {
                    // XYZ fault code for flashing LED
                    ccTalkRetailFaultCode xyzCode = this._cct.requestRetailFaultCode();
                    mostRecent = this.faultCodeDescription(xyzCode.xValue, xyzCode.yValue, xyzCode.zValue, true);
                    // Recent (SDD) fault codes
                    lessRecent = this.getRecentFaultsFromSDD();
                }
            }
            // Return values
            e.Result = new DisplayFaultsArgs(mostRecent, lessRecent);
        }

        /// <summary>
        /// An exception thrown in displayFaultsDoWork arrives here as e.Error. Its message replaces
        /// the results, and e.Result is not read.
        /// </summary>
        private void displayFaultsComplete(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Error != null)
            {
                this.tbRecent.Text = e.Error.Message;
                this.grdBlind.Visibility = System.Windows.Visibility.Hidden;
                return;
            }
            DisplayFaultsArgs result = (DisplayFaultsArgs)e.Result;
            this.tbRecent.Text = result.mostRecent;
            // Numbering starts at 1, so createListedFault shows the first entry as "01".
            int idx = 1;
            foreach (SDDFaultCode fc in result.lessRecent)
            {
                this.lstFaults.Items.Add(this.createListedFault(fc, idx));
                idx += 1;
            }
            this.grdBlind.Visibility = System.Windows.Visibility.Hidden;
        }

        /// <summary>
        /// The file path is the application data folder, then the config folder, then the buffer
        /// file name, and directory is that same path without the file name.
        /// </summary>
        private List<SDDFaultCode> getRecentFaultsFromSDD()
        {
            List<SDDFaultCode> faultCodes = new List<SDDFaultCode>();
            string applicationDataDir = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            string directory = Path.Combine(applicationDataDir, Properties.Resources.folderConfig);
            string filename = Path.Combine(applicationDataDir, Path.Combine(Properties.Resources.folderConfig, Properties.Resources.fileNameSDDBuffer));

            // The decoder reads the saved file rather than the raw bytes, so nothing is decoded if
            // saving failed.
            if (this.saveSDD(filename, directory))
            {
                SDDDecode sdd = new SDDDecode(filename);
                foreach (SDDFaultCode fc in sdd.controllerData.faultCodes)
                    faultCodes.Add(fc);
            }
            return faultCodes;
        }

        /// <summary>
        /// Access the N1xx System Diagnostic Data and save to file
        /// </summary>
        private bool saveSDD(string filename, string directory)
        {
            // The old file is deleted first, so the final File.Exists reflects only this read and
            // never a stale file.
            if ((!Directory.Exists(directory))) Directory.CreateDirectory(directory);
            if ((File.Exists(filename))) File.Delete(filename);

            var sdd = this._cct.readSDDFile();
            try
            {
                // An empty read writes nothing, and a failed write is swallowed. Either way the
                // method returns false.
                if ((sdd.Length > 0)) File.WriteAllBytes(filename, sdd);
            }
            catch
            {
            }
            sdd = null;
            return File.Exists(filename);
        }

        /// <summary>
        /// Parses the embedded XML resource on every call, so each refresh gets a fresh document.
        /// </summary>
        private XmlDocument openFaultCodesXML()
        {
            var xyzCodes = new XmlDocument();
            xyzCodes.LoadXml(Properties.Resources.xyzFaultCodes);
            return xyzCodes;
        }

        /// <summary>
        /// Parse the fault code XML data and save it to a file
        /// </summary>
        private void resourceToXML(string filename, string XMLData)
        {
            // Parsing before creating the folder means malformed XML throws before anything is
            // written to disk.
            XmlDocument t = new XmlDocument();
            t.LoadXml(XMLData);

            // Create the filepath and save
            if ((!Directory.Exists(Path.GetDirectoryName(filename)))) Directory.CreateDirectory(Path.GetDirectoryName(filename));
            t.Save(filename);
            t = null;
        }

        /// <summary>
        /// Cycle through the XML fault codes to obtain the right fault description.
        /// If splitLevel is true, line breaks are inserted between the levels. Otherwise a space precedes the code.
        /// </summary>
        private string faultCodeDescription(int xCode, int yCode, int zCode, bool splitLevel = false)
        {
            string TempFaultCode = string.Empty;
            // A total of zero means no fault, so the result is just "OK".
            if ((xCode + yCode + zCode > 0))
            {
                // The tree is searched as three nested levels matched on the "value" attribute. An
                // element whose value is missing or not numeric makes int.Parse throw, and that
                // element is skipped.
                foreach (XmlElement X in this._xyzCodes.DocumentElement.ChildNodes)
                {
                    try
                    {
                        if ((int.Parse(X.GetAttribute("value")) == xCode))
                        {
                            // The x match resets the text and adds its description. The break
                            // after the inner loops stops at the first matching x element.
                            TempFaultCode = string.Format("{0} {1} ", X.GetAttribute("desc"), ">>");
                            foreach (XmlElement Y in X.ChildNodes)
                            {
                                try
                                {
                                    if ((int.Parse(Y.GetAttribute("value")) == yCode))
                                    {
                                        TempFaultCode += string.Format("{0} {1} ", Y.GetAttribute("desc"), ">>");
                                        // With splitLevel, the x and y descriptions share the
                                        // first line and the z description starts a new one.
                                        if (splitLevel == true) TempFaultCode += "\n";

                                        foreach (XmlElement Z in Y.ChildNodes)
                                        {
                                            try
                                            {
                                                if ((int.Parse(Z.GetAttribute("value")) == zCode))
                                                {
                                                    TempFaultCode += Z.GetAttribute("desc");
                                                    break;
                                                }
                                            }
                                            catch
                                            {
                                            }
                                        }
                                        break;
                                    }
                                }
                                catch
                                {
                                }
                            }
                            break;
                        }
                    }
                    catch
                    {
                    }
                }
                // The numeric code is always appended, even when nothing matched. For example,
                // x=1, y=2, z=3 with no x match and splitLevel gives "\n[001>>002>>003]".
                if (splitLevel == true) TempFaultCode += "\n"; else TempFaultCode += " ";
                // D3 pads each level to three digits, so x=4, y=12, z=7 prints as [004>>012>>007].
                TempFaultCode += string.Format("[{0:D3}>>{1:D3}>>{2:D3}]", xCode, yCode, zCode);
            }
            else
                TempFaultCode = "OK";

            return TempFaultCode;
        }

        private TextBlock createTextBlock(string content, Style style)
        {
            TextBlock t = new TextBlock();
            t.Text = content;
            t.Style = style;
            return t;
        }

        private Label createLabel(string content, Style style)
        {
            Label t = new Label();
            t.Content = content;
            t.Style = style;
            return t;
        }

        /// <summary>
        /// Builds one list entry: a horizontal row with the index, date and time labels, and below
        /// it the multi-line description text.
        /// </summary>
        private ListBoxItem createListedFault(SDDFaultCode faultCode, int index)
        {
            ListBoxItem t = new ListBoxItem();
            StackPanel s = new StackPanel();
            StackPanel sF = new StackPanel();
            sF.Orientation = System.Windows.Controls.Orientation.Horizontal;
            // The "as Style" cast yields null if the resource is missing or is not a Style, which
            // leaves the control with no style.
            sF.Children.Add(this.createLabel(string.Format("{0:D2}", index), (Style)(System.Windows.Application.Current.Resources["inputLabelLight"] as Style)));
            sF.Children.Add(this.createLabel(faultCode.faultTime.ToString("dd-MMM-yyyy"), (Style)(System.Windows.Application.Current.Resources["inputLabelGreen"] as Style)));
            sF.Children.Add(this.createLabel(faultCode.faultTime.ToString("HH:mm:ss"), (Style)(System.Windows.Application.Current.Resources["inputLabelGreen"] as Style)));
            s.Children.Add(sF);
            s.Children.Add(this.createTextBlock(this.faultCodeDescription(faultCode.codeX, faultCode.codeY, faultCode.codeZ, true), (Style)(System.Windows.Application.Current.Resources["textBlockLight"] as Style)));
            t.Content = s;
            return t;
        }

        #endregion

        #region "Button processing"
        private void btnExit_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
        #endregion
    }

    /// <summary>
    /// Bundles both worker results into one object, because RunWorkerCompleted passes back a single
    /// e.Result.
    /// </summary>
    public class DisplayFaultsArgs
    {
        public string mostRecent
        {
            get { return this._mr; }
            set { this._mr = value; }
        }
        private string _mr = string.Empty;
        public List<SDDFaultCode> lessRecent
        {
            get { return this._lr; }
            set { this._lr = value; }
        }
        private List<SDDFaultCode> _lr = new List<SDDFaultCode>();
        #region "Constructor
        /// <summary>
        /// The default constructor keeps an empty string and an empty list, so neither property
        /// starts out null.
        /// </summary>
        public DisplayFaultsArgs() { }
        
        /// <summary>
        /// Stores the given list itself rather than a copy.
        /// </summary>
        public DisplayFaultsArgs(string mostRecent, List<SDDFaultCode> lessRecent)
        {
            this._mr = mostRecent;
            this._lr = lessRecent;
        }
        #endregion
    }
}
