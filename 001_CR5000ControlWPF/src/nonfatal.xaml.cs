/*
 * Displays a list of non-fatal fault messages, one text block per string in the order given, and
 * closes on the exit button.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace CR5000ControlWPF
{
    /// <summary>
    /// Interaction logic for nonfatal.xaml
    /// </summary>
    public partial class nonfatal : Window
    {
        public nonfatal(List<string> faultlist)
        {
            this.InitializeComponent();
            // Clears any children defined in the markup so only the supplied faults are shown; an
            // empty list leaves the panel empty.
            spNFF.Children.Clear();
            foreach (string s in faultlist)
            {
                spNFF.Children.Add(createTextBlock(s, Application.Current.Resources["textBlockLight"] as Style));
            }
        }

        private Label createLabel(string content, Style style)
        {
            Label lbl = new Label();
            lbl.Content = content;
            lbl.Style = style;
            return lbl;
        }

        private TextBlock createTextBlock(string text, Style style)
        {
            TextBlock tb = new TextBlock();
            // A 10-unit bottom margin spaces consecutive messages.
            tb.Margin = new Thickness(0.0,0.0,0.0,10.0);
            tb.Text = text;
            tb.Style = style;
            return tb;
        }

        private void btnExit_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
