using System.Windows.Controls;
using System.Windows.Media;

namespace CR5000ControlWPF.UserControls
{
    /// <summary>
    /// A round LED, lit or dark
    /// </summary>
    public partial class ucLEDRound : UserControl
    {
        /// <summary>
        /// Reads false until LEDOn is first set, whatever fill the XAML gives elpLED.
        /// </summary>
        private bool _on = false;

        public ucLEDRound()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Gets / sets whether the LED is lit
        /// </summary>
        public bool LEDOn
        {
            get { return _on; }
            set
            {
                _on = value;
                // Every set repaints the fill, even when the value is unchanged.
                elpLED.Fill = value ? Brushes.LimeGreen : Brushes.DarkGray;
            }
        }
    }
}
