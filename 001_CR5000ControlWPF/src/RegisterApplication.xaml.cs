/*
 * Shows a licence dialog whose message is chosen from the LicenceStatus passed in, followed by
 * fixed instructions for requesting a new licence by email, and whose exit button ends the whole
 * process when the licence is unusable.
 */
using System.Windows;
using System.Windows.Controls;
using CPIUserSoftwareLicence;

namespace CR5000ControlWPF
{	
	/// <summary>
	/// Interaction logic for RegisterApplication.xaml
	/// </summary>
	public partial class RegisterApplication : Window
	{
        private LicenceStatus _ls;
        private int _dte = 0;

        public RegisterApplication(LicenceStatus status, int dueToExpire = 0)
		{
			this.InitializeComponent();
			_ls = status;
            _dte = dueToExpire;
			switch(_ls)
			{
			case LicenceStatus.licenceInvalidRequestAlteredCPUBIOS:
				txtReason.Text = "Your licence information is corrupted. This could be due to a hardware change on your PC.\n";
				break;
			case LicenceStatus.licenceInvalidRequestAlteredDriveInformation:
				txtReason.Text = "Your licence information is corrupted. This could be due to a configuration change on your PC.\n";
				break;
			case LicenceStatus.licenceInvalidRequestCorrupt:
				txtReason.Text = "Your licence information is corrupted. This could be due to a hardware change on your PC.\n";
				break;
			case LicenceStatus.licenceInvalidTimeExpired:
				txtReason.Text = "Your licence has expired.\n";
				break;
			case LicenceStatus.licenceNotFound:
				txtReason.Text = "You must obtain a licence from Brightmoor Systems to continue using this software.\n";
				break;
            case LicenceStatus.licenceToExpire:
                // dueToExpire is only used in this message; for example 5 gives "due to expire in
                // the next 5 day(s)".
                txtReason.Text = string.Format("Your licence is due to expire in the next {0} day(s).\n", dueToExpire);
                break;
            case LicenceStatus.licenceValid:
				// Close is called from inside the constructor, and the instruction lines below are
				// still appended afterwards.
				Close();
				break;
			}
			txtReason.Text += "To request a new licence please click the Request Licence (EMail) button to generate an email.\n";
			txtReason.Text += "Please include your name and your company name in the email.";
		}

		private void btnExit_Click(object sender, RoutedEventArgs e)
		{
			// Only an invalid, expired or missing licence terminates the application with exit
			// code 0; for a valid or soon-to-expire status this handler takes no action.
			if((_ls != LicenceStatus.licenceValid) && (_ls != LicenceStatus.licenceToExpire))
				System.Environment.Exit(0);
		}
	}
}
