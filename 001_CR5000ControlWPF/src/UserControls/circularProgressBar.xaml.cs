using System.Windows.Controls;

namespace CR5000ControlWPF.UserControls
{
    /// <summary>
    /// A ring of dots (C0..C8) shown while a window waits for the device
    /// </summary>
    public partial class circularProgressBar : UserControl
    {
        public circularProgressBar()
        {
            // The dots come from the XAML; the class adds no code of its own.
            InitializeComponent();
        }
    }
}
