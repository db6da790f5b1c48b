/*
 * Shows three service reports from a ccTalk device in a window: self-healing problems, items due
 * for cleaning and parts due for replacement. The constructor opens the HID device whose serial
 * number was saved last in settings and keeps a ccTalk wrapper in _cct, or records why it could
 * not. On load, the window either shows those errors and closes, or starts a chain of background
 * workers. Each worker polls the device, requests one report and maps its code bytes to text, and
 * its completion handler fills a list box and starts the next report. A covering grid stays
 * visible until the last list is filled.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using CR5000ControlWPF.Properties;
using ccTalk;
using HID;

namespace CR5000ControlWPF
{
    /// <summary>
    /// Interaction logic for ServiceRecord.xaml
    /// </summary>
    public partial class ServiceRecord : Window
    {
        /// <summary>
        /// Reasons the connection failed; Window_Loaded joins them with spaces and shows them when
        /// _cct is null.
        /// </summary>
        private List<string> _err = new List<string>();
        /// <summary>
        /// Stays null when no device could be opened; each request method checks it and returns an
        /// empty list in that case.
        /// </summary>
        private clsCCTalk _cct = null;
        /// <summary>
        /// Replaced by each begin method; the chain runs one worker at a time, so only the current
        /// one is held.
        /// </summary>
        private BackgroundWorker _bgw = null;
        /// <summary>
        /// Only used inside the error messages.
        /// </summary>
        private string _productName = "CRX000";

        public ServiceRecord(string ProductName)
        {
            InitializeComponent();
            _productName = ProductName;

            // Covers the window while the reports load; displayReplacementPartReport hides it at
            // the end of the chain.
            grdBlind.Visibility = Visibility.Visible;

            // Each of the three failure branches (no saved serial number, no device with that
            // serial number, or a device that would not open) adds one message to _err and leaves
            // _cct null.
            if (Settings.Default.lastDeviceSerialNumber != string.Empty)
            {
                HIDDeviceInfo hd = clsCCTalkSupport.getDeviceBySerialNumber(Settings.Default.lastDeviceSerialNumber);
                if (hd != null)
                {
                    HIDDevice dev = new HIDDevice();
                    if (dev.Open(hd))
                    {
                        _cct = new clsCCTalk(dev);
                    }
                    else
                    {
                        _err.Add(string.Format("Could not open {0} connection.", _productName));
                    }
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
        }

        /// <summary>
        /// First step of the chain, started from Window_Loaded. DoWork runs on a pool thread.
        /// Because RunWorkerAsync is called from the UI thread, RunWorkerCompleted comes back on
        /// that thread, which lets the display handler touch the list box.
        /// </summary>
        private void beginSelfHealingReports()
        {
            _bgw = new BackgroundWorker();
            _bgw.DoWork += requestSelfHealingReport;
            _bgw.RunWorkerCompleted += displaySelfHealingReport;
            _bgw.RunWorkerAsync();
        }

        /// <summary>
        /// Second step, started from displaySelfHealingReport, with the same worker pattern for the
        /// cleaning request.
        /// </summary>
        private void beginCleaningReports()
        {
            _bgw = new System.ComponentModel.BackgroundWorker();
            _bgw.DoWork += requestCleaningReport;
            _bgw.RunWorkerCompleted += displayCleaningReport;
            _bgw.RunWorkerAsync();
        }

        /// <summary>
        /// Last worker in the chain, started from displayCleaningReport.
        /// </summary>
        private void beginReplacementPartReport()
        {
            _bgw = new BackgroundWorker();
            _bgw.DoWork += requestReplacementPartReport;
            _bgw.RunWorkerCompleted += displayReplacementPartReport;
            _bgw.RunWorkerAsync();
        }

        // Request self healing report. We get list of known self healing problems that the unit has noted

        private void requestSelfHealingReport(object sender, DoWorkEventArgs e)
        {
            List<string> lb = new List<string>();
            // A failed poll leaves the list empty, just as a null _cct does, so the window then
            // shows its "none" text for this report.
            if (_cct != null && _cct.sendPoll())
            {
                byte[] heal = _cct.requestServiceReport(serviceReportType.self_healing_status);
                // Reads heal[2] code bytes starting at index 5; for example, heal[2] = 2 reads
                // indexes 5 and 6. Codes not named in the switch are skipped. A reply shorter than
                // heal[2] + 5 bytes throws, and the worker hands that exception to the display
                // handler as e.Error.
                for (int i = 5; i < (heal[2] + 5); i++)
                {
                    switch ((serviceReportSelfHealing)heal[i])
                    {
                        case serviceReportSelfHealing.active_cashbox_empty:
                            lb.Add("Active Cashbox Empty");
                            break;
                        case serviceReportSelfHealing.active_cashbox_jammed_faulty:
                            lb.Add("Active Cashbox Jammed/Faulty");
                            break;
                        case serviceReportSelfHealing.hopper_1_empty:
                            lb.Add("Hopper 1 Empty");
                            break;
                        case serviceReportSelfHealing.hopper_1_jammed_faulty:
                            lb.Add("Hopper 1 Jammed/Faulty");
                            break;
                        case serviceReportSelfHealing.hopper_2_empty:
                            lb.Add("Hopper 2 Empty");
                            break;
                        case serviceReportSelfHealing.hopper_2_jammed_faulty:
                            lb.Add("Hopper 2 Jammed/Faulty");
                            break;
                        case serviceReportSelfHealing.hopper_3_empty:
                            lb.Add("Hopper 3 Empty");
                            break;
                        case serviceReportSelfHealing.hopper_3_jammed_faulty:
                            lb.Add("Hopper 3 Jammed/Faulty");
                            break;
                        case serviceReportSelfHealing.hopper_4_empty:
                            lb.Add("Hopper 4 Empty");
                            break;
                        case serviceReportSelfHealing.hopper_4_jammed_faulty:
                            lb.Add("Hopper 4 Jammed/Faulty");
                            break;
                        default:
                            break;
                    }
                }
            }
            e.Result = lb;
        }

        // Request cleaning report

        private void requestCleaningReport(object sender, DoWorkEventArgs e)
        {
            List<string> lb = new List<string>();
            if (_cct != null && _cct.sendPoll())
            {
                byte[] cleaning = _cct.requestServiceReport(serviceReportType.cleaning_schedule);
                // Same reply layout as the self-healing report: cleaning[2] codes from index 5,
                // with unknown codes skipped.
                for (int i = 5; i < (cleaning[2] + 5); i++)
                {
                    switch ((serviceReportCleaningCodes)cleaning[i])
                    {
                        case serviceReportCleaningCodes.active_cashbox_denominator:
                            lb.Add("Active Cashbox Denominator");
                            break;
                        case serviceReportCleaningCodes.coin_acceptor:
                            lb.Add("Coin Acceptor");
                            break;
                        case serviceReportCleaningCodes.hopper_1:
                            lb.Add("Hopper 1");
                            break;
                        case serviceReportCleaningCodes.hopper_2:
                            lb.Add("Hopper 2");
                            break;
                        case serviceReportCleaningCodes.hopper_3:
                            lb.Add("Hopper 3");
                            break;
                        case serviceReportCleaningCodes.hopper_4:
                            lb.Add("Hopper 4");
                            break;
                        case serviceReportCleaningCodes.sorter:
                            lb.Add("Sorter");
                            break;
                        case serviceReportCleaningCodes.transfer_track_denominator:
                            lb.Add("Transfer Track Denominator");
                            break;
                        default:
                            break;
                    }
                }
            }
            e.Result = lb;
        }

        // Request parts needed for replacement report

        private void requestReplacementPartReport(object sender, DoWorkEventArgs e)
        {
            List<string> lb = new List<string>();
            if (_cct != null && _cct.sendPoll())
            {
                byte[] replacement = _cct.requestServiceReport(serviceReportType.part_replacement_schedule);
                // Same layout again; each hopper motor code is shown as just the hopper name.
                for (int i = 5; i < (replacement[2] + 5); i++)
                {
                    switch ((serviceReportReplacementParts)replacement[i])
                    {
                        case serviceReportReplacementParts.acceptor_debris_flap_motor:
                            lb.Add("Acceptor Debris Flap Motor");
                            break;
                        case serviceReportReplacementParts.acceptor_singulatory_motor:
                            lb.Add("Acceptor Singulator Motor");
                            break;
                        case serviceReportReplacementParts.active_cashbox_motor:
                            lb.Add("Active Cashbox Motor");
                            break;
                        case serviceReportReplacementParts.battery:
                            lb.Add("Battery");
                            break;
                        case serviceReportReplacementParts.hopper_1_motor:
                            lb.Add("Hopper 1");
                            break;
                        case serviceReportReplacementParts.hopper_2_motor:
                            lb.Add("Hopper 2");
                            break;
                        case serviceReportReplacementParts.hopper_3_motor:
                            lb.Add("Hopper 3");
                            break;
                        case serviceReportReplacementParts.hopper_4_motor:
                            lb.Add("Hopper 4");
                            break;
                        case serviceReportReplacementParts.sorter_solenoids:
                            lb.Add("Sorter Solenoid");
                            break;
                        case serviceReportReplacementParts.transfer_track_motor:
                            lb.Add("Transfer Track Motor");
                            break;
                        default:
                            break;
                    }
                }
            }
            e.Result = lb;
        }

        private void displaySelfHealingReport(object sender, RunWorkerCompletedEventArgs e)
        {
            // When the worker threw, its message becomes the only entry, so errors appear inside
            // the list itself rather than in a dialog.
            List<string> lb = e.Error == null ? (List<string>)e.Result : new List<string> { e.Error.Message };

            lstSelfHeal.Items.Clear();
            if (lb.Count == 0)
            {
                lstSelfHeal.Items.Add(buildListBoxItem("No self healing reports found", "listBoxItemLight"));
            }
            else
            {
                foreach (string s in lb)
                {
                    lstSelfHeal.Items.Add(buildListBoxItem(s, "listBoxItemLight"));
                }
            }
            // Starts the next report only after this list is filled, so device requests never
            // overlap.
            beginCleaningReports();
        }

        private void displayCleaningReport(object sender, RunWorkerCompletedEventArgs e)
        {
            List<string> lb = e.Error == null ? (List<string>)e.Result : new List<string> { e.Error.Message };

            lstClean.Items.Clear();
            if (lb.Count == 0)
            {
                lstClean.Items.Add(buildListBoxItem("No items require cleaning", "listBoxItemLight"));
            }
            else
            {
                foreach (string s in lb)
                {
                    lstClean.Items.Add(buildListBoxItem(s, "listBoxItemLight"));
                }
            }
            // Third and last request, started once the cleaning list is filled.
            beginReplacementPartReport();
        }

        private void displayReplacementPartReport(object sender, RunWorkerCompletedEventArgs e)
        {
            List<string> lb = e.Error == null ? (List<string>)e.Result : new List<string> { e.Error.Message };

            lstPartRep.Items.Clear();
            if (lb.Count == 0)
            {
                lstPartRep.Items.Add(buildListBoxItem("No parts require replacement", "listBoxItemLight"));
            }
            else
            {
                foreach (string s in lb)
                {
                    lstPartRep.Items.Add(buildListBoxItem(s, "listBoxItemLight"));
                }
            }
            // Ends the chain: all three lists are filled, so the cover is removed.
            grdBlind.Visibility = Visibility.Hidden;
        }

        private void bntExit_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// FindResource looks up the style through the window's and the application's resources and
        /// throws if the key is not found; each call here passes "listBoxItemLight".
        /// </summary>
        private ListBoxItem buildListBoxItem (string content, string stylename = "listBoxItemLight")
        {
            ListBoxItem li = new ListBoxItem();
            li.Style = FindResource(stylename)as Style;
            li.Content = content;

            return li;
        }

        /// <summary>
        /// The constructor has already tried to connect, so a null _cct here means setup failed.
        /// The collected reasons are shown in one message box, titled with the window title, and
        /// the window closes before any report is requested.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            if (_cct == null)
            {
                MessageBox.Show(string.Join(" ", _err), Title);
                Close();
                return;
            }
            beginSelfHealingReports();
        }
    }
}
