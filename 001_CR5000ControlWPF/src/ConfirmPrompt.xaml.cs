using System.Windows;

namespace CR5000ControlWPF
{
    /// <summary>
    /// Asks the user to confirm a change: ShowDialog() is true for yes
    /// </summary>
    public partial class ConfirmPrompt : Window
    {
        public ConfirmPrompt(string title, string message, string caption)
        {
            InitializeComponent();
            this.Title = title;
            tbMessage.Text = message;
            lblCaption.Content = caption;
        }

        private void btnYes_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult closes the window; closing it any other way makes ShowDialog()
            // return false.
            this.DialogResult = true;
        }
    }
}
