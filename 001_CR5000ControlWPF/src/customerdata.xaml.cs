using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Windows;

namespace CR5000ControlWPF
{
    /// <summary>
    /// Interaction logic for CustomerData.xaml
    /// </summary>
    public partial class CustomerData : Window
    {
        private BackgroundWorker _bgw;
        private ccTalk.clsCCTalk _cct = null;
        private List<string> _err = new List<string>();

        public CustomerData(string ProductName)
        {
            InitializeComponent();

            // The blind covers the fields until the read completes. It stays up if the device is
            // not found or does not answer the poll.
            grdBlind.Visibility = Visibility.Visible;

            if (Properties.Settings.Default.lastDeviceSerialNumber != string.Empty)
            {
                HID.HIDDeviceInfo hdi = ccTalk.clsCCTalkSupport.getDeviceBySerialNumber(Properties.Settings.Default.lastDeviceSerialNumber);

                if (hdi != null)
                {
                    HID.HIDDevice h = new HID.HIDDevice();
                    // If Open fails, _cct stays null, and every later device call is skipped.
                    if (h.Open(hdi) == true)
                        _cct = new ccTalk.clsCCTalk(h);
                }
                else
                {
                    _err.Add(string.Format("Could not connect to {0}. (Could not find HID)", ProductName));
                }
            }
            else
            {
                _err.Add(string.Format("Could not connect to {0}. (No HID)", ProductName));
            }
        }

        #region Event Handling

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // refreshData only runs when the device answers a poll.
            if (_cct != null)
            {
                if (_cct.sendPoll() == true)
                    refreshData();
            }
        }

        #region Refresh Label Data
        /// <summary>
        /// Refresh the file data for the CR5000
        /// </summary>
        private void refreshData()
        {
            //clear contents
            grdBlind.Visibility = Visibility.Visible;

            //fire a background event to read the customer data from the CR5000
            _bgw = new BackgroundWorker();
            // DoWork runs on a worker thread, and RunWorkerCompleted comes back on the UI thread,
            // so only the completed handler touches the text boxes.
            _bgw.DoWork += new DoWorkEventHandler(readCustomerData_DoWork);
            _bgw.RunWorkerCompleted += new RunWorkerCompletedEventHandler(readCustomerData_Complete);
            _bgw.RunWorkerAsync();
        }

        private void readCustomerData_DoWork(object sender, DoWorkEventArgs e)
        {
            List<string> cid = new List<string>();
            if (_cct != null)
                cid = getCustomerDataFromSDD();
            e.Result = cid;
        }

        private void readCustomerData_Complete(object sender, RunWorkerCompletedEventArgs e)
        {
            // e.Result throws when DoWork raised an exception, so Error is checked before Result
            // is read.
            List<string> cid = e.Error == null ? (List<string>)e.Result : new List<string>();
            if (cid.Count == 0)
            {
                // Nothing was read: keep the device's data from being overwritten with blanks
                btnUpdate.IsEnabled = false;
                MessageBox.Show(e.Error != null ? e.Error.Message : "Could not read the customer data.", Title);
            }
            // Indexes follow the order getCustomerDataFromSDD adds the fields, and
            // setHostIDStrings takes the same order. Reordering one side mismatches the fields.
            if (cid.Count > 0) txtRet.Text = cid[0];
            if (cid.Count > 1) txtCName.Text = cid[1];
            if (cid.Count > 2) txtCSN.Text = cid[2];
            if (cid.Count > 3) txtMSN.Text = cid[3];
            if (cid.Count > 4) txtMac.Text = cid[4];
            if (cid.Count > 5) txtOS.Text = cid[5];
            if (cid.Count > 6) txtApp.Text = cid[6];
            if (cid.Count > 7) txtSOS.Text = cid[7];
            if (cid.Count > 8) txtSNum.Text = cid[8];
            if (cid.Count > 9) txtLNum.Text = cid[9];
            if (cid.Count > 10) txtLCode.Text = cid[10];
            if (cid.Count > 11) txtCCode.Text = cid[11];
            grdBlind.Visibility = Visibility.Hidden;
        }

        #endregion

        #region Get Customer Data from SDD
        /// <summary>
        /// gets the customer data from the crxxxx and returns a list of the values or zero length if
        /// the file cannot be extracted or the file cannot be saved
        /// </summary>
        private List<string> getCustomerDataFromSDD()
        {
            // An empty list means the SDD file could not be read or saved.
            List<string> ret = new List<string>();

            string directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Properties.Resources.folderConfig);
            // The buffer file lies inside directory, which saveSDD creates if it is missing.
            string f = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Path.Combine(Properties.Resources.folderConfig, Properties.Resources.fileNameSDDBuffer));

            if (saveSDD(f, directory) == true)
            {
                SDD.SDDDecode b = new SDD.SDDDecode(f);
                ret.Add(b.customerData.retailer);
                ret.Add(b.customerData.computerName);
                ret.Add(b.customerData.serialNumberChassis);
                ret.Add(b.customerData.serialNumberMotherboard);
                ret.Add(b.customerData.addressMAC);
                ret.Add(b.customerData.operatingSystem);
                ret.Add(b.customerData.versionApplication);
                ret.Add(b.customerData.versionSOSoftware);
                ret.Add(b.customerData.numberStore.ToString());
                ret.Add(b.customerData.numberLane.ToString());
                ret.Add(b.customerData.codeLanguage);
                ret.Add(b.customerData.codeCurrency);
                b = null;
            }

            return ret;
        }

        /// <summary>
        /// Reads the sdd file off the stream and saves it to the specified location as filename
        /// </summary>
        /// <param name="filename">complete file name and path</param>
        /// <param name="directory">containing directory</param>
        /// <returns></returns>
        private bool saveSDD(string filename, string directory)
        {
            //make the container exists
            if (Directory.Exists(directory) == false)
                Directory.CreateDirectory(directory);

            //remove old buffer file
            if (File.Exists(filename))
                File.Delete(filename);

            //read the sdd file from the device as an array of bytes
            byte[] sdd = _cct.readSDDFile();

            //store the array as file
            try
            {
                // A zero-length read writes nothing, and write errors are swallowed. Either way
                // the old buffer was already deleted, so the method returns false instead of
                // decoding stale data.
                if (sdd.Length > 0)
                    File.WriteAllBytes(filename, sdd);
            }
            catch { }
            sdd = null;

            //return file creation result
            return File.Exists(filename);
        }

        #endregion

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void btnUpdate_Click(object sender, RoutedEventArgs e)
        {
            if (_cct != null)
            {
                // Values go to the device only after a successful poll.
                if (_cct.sendPoll() == true)
                    _cct.setHostIDStrings(txtRet.Text, txtCName.Text, txtCSN.Text, txtMSN.Text, txtMac.Text, txtOS.Text, txtApp.Text, txtSOS.Text, txtSNum.Text, txtLNum.Text, txtLCode.Text, txtCCode.Text);
            }
        }

        #endregion
    }
}
