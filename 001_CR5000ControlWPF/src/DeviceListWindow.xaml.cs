/*
 * Lists connected HID devices by serial number so the user can pick one, then stores the choice in
 * application settings and closes with a true dialog result. Browsing runs on a BackgroundWorker:
 * the worker builds clsIString pairs of style key and display text away from the UI thread, and
 * the completion handler turns them into styled ListBoxItems while a blind overlay covers the
 * window. A lone real entry is selected automatically. The serial number is later recovered by
 * cutting the displayed text after its ": " prefix, so the display format and selectDevice must
 * stay in step.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace CR5000ControlWPF
{
    /// <summary>
    /// Interaction logic for DeviceListWindow.xaml
    /// </summary>
    public partial class DeviceListWindow : Window
    {
        public DeviceListWindow(string titleAndVersion)
        {
            InitializeComponent();
            this.Title = titleAndVersion;
        }

        /// <summary>
        /// Recreated on each refresh and disposed by the completion handler when the browse
        /// succeeds.
        /// </summary>
        private BackgroundWorker _bgw;

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            listCompatibleDevices();
        }

        /// <summary>
        /// Fills the list on the calling thread from a given device list, using the same "NN:
        /// serial" text as the background path; an empty list yields a single placeholder item.
        /// </summary>
        private void listDevices(List<HID.HIDDeviceInfo> devices)
        {
            lstDevices.Items.Clear();

            ListBoxItem lbi = null;
            if (devices.Count > 0)
            {
                for (int i = 0; i < devices.Count; i++)
                {
                    lbi = new ListBoxItem();
                    lbi.Style = FindResource("listBoxItemGreen") as Style;
                    lbi.Content = string.Format("{0:D2}: {1}", i + 1, devices[i].SerialNumber);
                    lstDevices.Items.Add(lbi);
                }
            }
            else
            {
                lbi = new ListBoxItem();
                lbi.Style = Application.Current.Resources["listBoxItemLight"] as Style;
                lbi.Content = "No connected devices";
                lstDevices.Items.Add(lbi);
            }
        }

        /// <summary>
        /// Runs on the worker thread, so it builds plain data rather than UI elements; the style
        /// key travels in identity and is resolved on the UI thread. Numbering starts at 1, so the
        /// second device reads "02: " followed by its serial.
        /// </summary>
        private void listDevicesDoWork(object sender, DoWorkEventArgs e)
        {
            List<HID.HIDDeviceInfo> l = HID.HIDBrowseDevices.Browse();
            List<clsIString> f = new List<clsIString>();
            if (l.Count > 0)
            {
                for (int i = 0; i < l.Count; i++)
                {
                    f.Add(new clsIString("listBoxItemGreen", string.Format("{0:D2}: {1}", i + 1, l[i].SerialNumber)));
                }
            }
            else
            {
                f.Add(new clsIString("listBoxItemLight", "No connected devices found"));
            }
            e.Result = f;
        }

        private void listDevicesComplete(object sender, RunWorkerCompletedEventArgs e)
        {
            lstDevices.Items.Clear();

            // On a browse error the list is left empty and the worker is not disposed; the overlay
            // is still hidden below.
            if (e.Error == null)
            {
                List<clsIString> f = (List<clsIString>)e.Result;
                for (int i = 0; i < f.Count; i++)
                {
                    ListBoxItem lbi = new ListBoxItem();
                    lbi.Style = FindResource(f[i].identity) as Style;
                    lbi.Content = f[i].description;
                    lstDevices.Items.Add(lbi);
                }
                _bgw.Dispose();

                // A single item is either one device or the placeholder; only a device is
                // selected, which closes the window at once.
                if (f.Count == 1) //only one device and it's connected, select it.
                {
                    if (f[0].description.ToLower() != "no connected devices found")
                        selectDevice((ListBoxItem)lstDevices.Items[0]);
                }
            }
            rctBlind.Visibility = vbBlind.Visibility = System.Windows.Visibility.Hidden;
        }

        private void listCompatibleDevices()
        {
            // The overlay is shown before the worker starts, and listDevicesComplete hides it
            // again.
            rctBlind.Visibility = vbBlind.Visibility = System.Windows.Visibility.Visible;

            _bgw = new BackgroundWorker();
            _bgw.DoWork += new System.ComponentModel.DoWorkEventHandler(listDevicesDoWork);
            _bgw.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(listDevicesComplete);
            _bgw.RunWorkerAsync();
        }

        private void btnRefresh_Click(object sender, RoutedEventArgs e)
        {
            listCompatibleDevices();
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            // Cancelling ends the whole application, not just this window.
            Application.Current.Shutdown();
        }

        private void lstDevices_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ListBox lb = (ListBox)sender;
            if (lb.SelectedItem != null)
            {
                ListBoxItem i = (ListBoxItem)lb.SelectedItem;
                // The placeholder cannot be chosen; clearing the selection raises this event again
                // with no selected item, which the null check ignores.
                if (i.Content.ToString().ToLower() != "no connected devices found")
                {
                    selectDevice(i);
                }
                else
                {
                    lb.SelectedItem = null;
                }
            }
        }

        private void selectDevice(ListBoxItem selectedItem)
        {
            // Takes everything after the first colon and the space that follows it, so "03:
            // ABC123" gives "ABC123".
            string s = selectedItem.Content.ToString().Substring((selectedItem.Content.ToString().IndexOf(":") + 2), (selectedItem.Content.ToString().Length - (selectedItem.Content.ToString().IndexOf(":") + 2)));
            // Saved so that DeleteWindow can later find and reopen the same device by its serial.
            Properties.Settings.Default.lastDeviceSerialNumber = s;
            Properties.Settings.Default.Save();
            this.DialogResult = true;
            this.Close();
        }

        private void hypScript_Click(object sender, RoutedEventArgs e)
        {
            scriptedview sv = new scriptedview("CRX000");
            sv.ShowDialog();
            sv = null;
        }
    }

    /// <summary>
    /// Pairs a resource style key (identity) with the text to display, carrying list entries from
    /// the worker thread to the UI thread.
    /// </summary>
    public class clsIString
    {
        private string _id = string.Empty;
        public string identity
        {
            get
            {
                return _id;
            }
            set
            {
                _id = value;
            }
        }
        private string _de = string.Empty;
        public string description
        {
            get
            {
                return _de;
            }
            set
            {
                _de = value;
            }
        }

        public clsIString() { }

        public clsIString(string identity, string description)
        {
            _id = identity;
            _de = description;
        }
    }
}
