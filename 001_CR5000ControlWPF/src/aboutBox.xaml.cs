/*
 * Shows an about window whose version label is built from the running assembly's version number,
 * and closes it when the close button is clicked.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Reflection;

namespace CR5000ControlWPF
{
    /// <summary>
    /// Interaction logic for aboutBox.xaml
    /// </summary>
    public partial class aboutBox : Window
    {
        public aboutBox()
        {
            // This must run first so that lblVersion exists before its content is set.
            InitializeComponent();
            lblVersion.Content = getVersion();
        }

        private string getVersion()
        {
            string myversion = "V";
            myversion += string.Format("{0}.", Assembly.GetExecutingAssembly().GetName().Version.Major);
            myversion += string.Format("{0}.", Assembly.GetExecutingAssembly().GetName().Version.Minor);
            myversion += string.Format("{0}.", Assembly.GetExecutingAssembly().GetName().Version.Build);
            myversion += string.Format("{0:D3}", Assembly.GetExecutingAssembly().GetName().Version.Revision);
            return myversion;
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
