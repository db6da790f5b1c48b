/*
 * Handles an unhandled dispatcher exception by showing its details in a message box, then ending
 * the process.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;


namespace CR5000ControlWPF
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        private void App_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            // A missing inner exception leaves that line blank, because the null-conditional
            // yields null, which renders as empty text.
            MessageBox.Show($"An unhandled exception has occurred. Shutting down the application\n\n{e.Exception.Message}\n\n{e.Exception.InnerException?.ToString()}\n{e.Exception.StackTrace}");
            
            e.Handled = true;
            // Exits with code 0 even after the failure.
            Environment.Exit(0);
        }
    }
}
