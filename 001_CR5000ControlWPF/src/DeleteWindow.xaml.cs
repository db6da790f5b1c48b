/*
 * Confirms and performs the deletion of one coin spec channel on the device whose serial number
 * was last saved in settings. The constructor looks that device up, opens an HID connection and
 * wraps it in a clsCCTalk. Each failed step adds a message to _err, and any message is shown in
 * lblError and disables the delete button. The connection is closed when the window closes, and
 * the delete handler sends the request for the stored channel and reports the outcome in the same
 * label.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace CR5000ControlWPF
{
    /// <summary>
    /// Interaction logic for DeleteWindow.xaml
    /// </summary>
    public partial class DeleteWindow : Window
    {
        private int _chn = 0;
        private ccTalk.clsCCTalk _cct = null;
        /// <summary>
        /// Collects connection failure messages during construction; a single entry is enough to
        /// disable deletion.
        /// </summary>
        private List<string> _err = new List<string>();
        private string _productName = string.Empty;

        public DeleteWindow(int channel, string ProductName)
        {
            InitializeComponent();

            _productName = ProductName;
            _chn = channel;

            // An empty saved serial means no device has been chosen yet, so no lookup is
            // attempted.
            if (Properties.Settings.Default.lastDeviceSerialNumber != string.Empty)
            {
                HID.HIDDeviceInfo d = ccTalk.clsCCTalkSupport.getDeviceBySerialNumber(Properties.Settings.Default.lastDeviceSerialNumber);
                if (d != null)
                {
                    HID.HIDDevice h = new HID.HIDDevice();
                    if (h.Open(d))
                        _cct = new ccTalk.clsCCTalk(h);
                    else
                        _err.Add(string.Format("Could not open {0} connection.", _productName));
                }
                else
                {
                    _err.Add(string.Format("Could not connect to {0}. (Could not find HID)", _productName));
                }
            }
            else
            {
                _err.Add(string.Format("Could not connect to {0}. (No HID)", _productName));
            }

            // D2 pads the channel to two digits, so channel 3 shows as 03.
            lblConfirm.Content = string.Format("Are you sure you want to delete the coin spec in channel {0:D2}?", _chn);
            // The device is closed only if the connection was created; _cct stays null whenever an
            // earlier step failed.
            Closed += delegate { if (_cct != null) _cct.device.Close(); };

            // Every path that leaves _cct null also adds an error, so disabling the button here
            // keeps btnDelete_Click from reaching a null _cct.
            if (_err.Count > 0)
            {
                foreach (string s in _err)
                {
                    lblError.Content += s + " ";
                }
                btnDelete.IsEnabled = false;
            }
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void btnDelete_Click(object sender, RoutedEventArgs e)
        {
            // Only channels 1 to 16 are sent to the device; 0, negatives and 17 or more are
            // reported as not recognised.
            if (_chn > 0 && _chn < 17)
            {
                // Each result overwrites the label, replacing any earlier message.
                if (_cct.deleteCoinSpec(_chn))
                    lblError.Content = string.Format("Channel {0} removed.", _chn);
                else
                    lblError.Content = string.Format("Failed to remove channel. {0}", _chn);
            }
            else
            {
                lblError.Content = string.Format("Channel {0} not recognised.", _chn);
            }
        }
    }
}
