/*
 * Runs a cash transaction window for a coin-handling device reached over an HID connection. The
 * user keys in a whole-number cost. The window then lets coins in and polls the device's money-in
 * total on a 100 ms DispatcherTimer, and pays out any difference as change while polling the
 * money-out total on a 500 ms timer. The single _tmr field holds the running phase: its Tick
 * handler is set in turn to monitorMoneyIn, monitorMoneyOut or monitorPayOutComplete, and Cancel
 * reads _tgt to tell the in phase from the out phase. Magazine, hopper and cashbox labels are
 * re-read after a completed transaction and after priming, bulk filling or purging; those device
 * waits run on a BackgroundWorker while a blind grid covers the window.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace CR5000ControlWPF
{
	/// <summary>
	/// Interaction logic for TransactionView.xaml
	/// </summary>
	public partial class TransactionView : Window
	{
		/// <summary>
		/// Names from requestMasterCoinListID for IDs 1 to 32, stored at index ID-1. The coin-count
		/// lists and the magazine slots index into it. It stays empty when no connection was made.
		/// </summary>
		private List<string> _mcl = new List<string>();
		/// <summary>
		/// Stays null until initComms opens a device; Window_Loaded closes the window when it is
		/// still null.
		/// </summary>
		private ccTalk.clsCCTalk _cct = null;
		/// <summary>
		/// The one polling timer. Some stops set it to null, so callers check for null before
		/// reading IsEnabled.
		/// </summary>
		private System.Windows.Threading.DispatcherTimer _tmr = new System.Windows.Threading.DispatcherTimer();
		/// <summary>
		/// Messages collected by initComms, joined with spaces into the box Window_Loaded shows
		/// when there is no connection.
		/// </summary>
		private List<string> _err = new List<string>();
		/// <summary>
		/// Target cost parsed from txtCost. It is nonzero while money is taken in and zeroed once
		/// the in phase settles, which is how btnCancel_Click picks which phase to stop.
		/// </summary>
		private int _tgt = 0;
		/// <summary>
		/// Change owed, e.g. 250 paid toward 200 gives 50; stopOutTransaction compares the paid-out
		/// total against it.
		/// </summary>
		private int _chg = 0;
		/// <summary>
		/// Worker for the prime, bulk fill and purge waits; a new one is created for each
		/// operation.
		/// </summary>
		private BackgroundWorker _bgw;
		/// <summary>
		/// Set only by mode B after the in phase; while it is set, btnProcess_Click calls
		/// prepareMoneyOutTransaction instead of beginProcess.
		/// </summary>
		private bool OutOnly = false; // for continue, outonly - even if calculate starts, it will OUT only.
		private bool _exitIn = false; //when set and payment is reach, in process will exit correctly. (fast in, slow ref cancel doesnt give correct values)


		public TransactionView()
		{
			InitializeComponent();
			this.KeyDown += onButtonPress;
			// Must run before the master list is read, since reading the list needs _cct; the 32
			// IDs requested start at 1.
			initComms();
			//get masters
			if (_cct != null) for (int a = 0; a < 32; a++) _mcl.Add(_cct.requestMasterCoinListID(a + 1)); //assuming the same masters are in all M32s
			txtCost.Text = string.Empty;
		}

		// Initialise the device = do this on startup, and when the magazine and hopper content is rebuilt.
		private void initComms()
		{
			// Reconnects with the serial number saved in settings. Each failure adds one message
			// to _err and leaves _cct as it was.
			if (Properties.Settings.Default.lastDeviceSerialNumber != string.Empty)
			{
				HID.HIDDeviceInfo di = ccTalk.clsCCTalkSupport.getDeviceBySerialNumber(Properties.Settings.Default.lastDeviceSerialNumber);
				if (di != null)
				{
					HID.HIDDevice hd = new HID.HIDDevice();
					if (hd.Open(di))
					{
						// The old connection is closed only after the new device has opened, so a
						// failed open keeps the old connection in use.
						if (_cct != null) _cct.device.Close(); //release the connection this one replaces
						_cct = new ccTalk.clsCCTalk(hd);
					}
					else _err.Add("Could not open CR5000 connection.");
				}
				else
				{
					_err.Add("Could not connect to CR5000. (Could not find HID)");
				}
			}
			else
			{
				_err.Add("Could not connect to CR5000. (No HID)");
			}
		}

		#region Button in
		private void btnIn_Click(object sender, RoutedEventArgs e)
		{
			brdPurgeOptions.Visibility = Visibility.Hidden; //hide purge options
			bool processButton = true;
			// Digit buttons are ignored while the timer runs, so the cost cannot change during a
			// transaction.
			if (_tmr != null) { if (_tmr.IsEnabled) processButton = false; }
			if (processButton)
			{
				Button btnInput = (Button)sender;
				// The value comes from the two characters after the first five of the button's
				// name, so each button name must carry a two-digit code there, 00 to 12.
				handleButtonPress(Convert.ToInt32(btnInput.Name.Substring(5, 2)));
			}
		}

		/// <summary>
		/// Maps keys onto the same codes as the on-screen buttons: 0 to 9 are digits, 10 the point,
		/// 11 clear, 12 backspace. Return runs btnProcess_Click as if Start were pressed.
		/// </summary>
		private void onButtonPress(object sender, System.Windows.Input.KeyEventArgs e)
		{
			switch (e.Key)
			{
				case System.Windows.Input.Key.Back: //backspace
					handleButtonPress(12);
					break;
				case System.Windows.Input.Key.Delete:
					handleButtonPress(11);
					break;
				case System.Windows.Input.Key.Decimal:
					handleButtonPress(10);
					break;
				case System.Windows.Input.Key.D0:
					handleButtonPress(0);
					break;
				case System.Windows.Input.Key.D1:
					handleButtonPress(1);
					break;
				case System.Windows.Input.Key.D2:
					handleButtonPress(2);
					break;
				case System.Windows.Input.Key.D3:
					handleButtonPress(3);
					break;
				case System.Windows.Input.Key.D4:
					handleButtonPress(4);
					break;
				case System.Windows.Input.Key.D5:
					handleButtonPress(5);
					break;
				case System.Windows.Input.Key.D6:
					handleButtonPress(6);
					break;
				case System.Windows.Input.Key.D7:
					handleButtonPress(7);
					break;
				case System.Windows.Input.Key.D8:
					handleButtonPress(8);
					break;
				case System.Windows.Input.Key.D9:
					handleButtonPress(9);
					break;
				case System.Windows.Input.Key.NumPad0:
					handleButtonPress(0);
					break;
				case System.Windows.Input.Key.NumPad1:
					handleButtonPress(1);
					break;
				case System.Windows.Input.Key.NumPad2:
					handleButtonPress(2);
					break;
				case System.Windows.Input.Key.NumPad3:
					handleButtonPress(3);
					break;
				case System.Windows.Input.Key.NumPad4:
					handleButtonPress(4);
					break;
				case System.Windows.Input.Key.NumPad5:
					handleButtonPress(5);
					break;
				case System.Windows.Input.Key.NumPad6:
					handleButtonPress(6);
					break;
				case System.Windows.Input.Key.NumPad7:
					handleButtonPress(7);
					break;
				case System.Windows.Input.Key.NumPad8:
					handleButtonPress(8);
					break;
				case System.Windows.Input.Key.NumPad9:
					handleButtonPress(9);
					break;
				case System.Windows.Input.Key.Return:
					btnProcess_Click(sender, e);
					break;
			}

			// Only a key whose ToString() text is itself an integer from 0 to 9 reaches
			// handleButtonPress here.
			int i3 = -1; //default error.
			if (int.TryParse(e.Key.ToString(), out i3))
			{
				if ((i3 >= 0) && (i3 <= 9)) handleButtonPress(i3);
			}
		}

		//used by btnIn and keyboard input.
		private void handleButtonPress(int value)
		{
			// Codes below 10 append that digit. Codes other than 10, 11 and 12 fall through the
			// switch and change nothing.
			if (value < 10) txtCost.Text += value.ToString();
			else
			{
				switch (value)
				{
					case 10: //point
						txtCost.Text += ".";
						break;
					case 11: //clear all
						txtCost.Text = string.Empty;;
						break;
					case 12: //backspace
						// Backspace on empty text does nothing.
						if (txtCost.Text.ToString().Length > 0)
							txtCost.Text = txtCost.Text.ToString().Substring(0, txtCost.Text.ToString().Length - 1);
						break;
				}
			}
		}
		#endregion

		#region button process
		// Begin a transaction based on ANY activity detected.
		// can operate out only mode!
		private void btnProcess_Click(object sender, RoutedEventArgs e)
		{
			// Normally starts a new transaction; in mode B after the in phase, OutOnly makes this
			// press pay the change instead.
			if (OutOnly == false) beginProcess(); else prepareMoneyOutTransaction();
		}

		private void beginProcess()
		{
			if (_tmr != null && _tmr.IsEnabled) return; //a transaction is already running
			brdPurgeOptions.Visibility = Visibility.Hidden; //hide purge options

			// TryParse below writes 0 into _tgt on failure, e.g. "2.50" fails, so a cost with a
			// point starts nothing.
			_tgt = 0;
			_chg = 0;
			_exitIn = false;

			//start/stop sets all content of the window to nothing.
			this.lstCashIn.Items.Clear();
			this.lstCashOut.Items.Clear();
			this.lblChange.Content = lblPaid.Content = "0";
			imgTResult.Visibility = Visibility.Hidden;
			if (this.txtCost.Text.ToString().Length > 0) //this has to be > 0
			{
				if (Int32.TryParse(txtCost.Text.ToString(), out _tgt)) //txtCost was updated with button, check it is int
				{
					// Each device call must succeed in turn: poll, clear counters, then
					// modifyInhibitStatus(true). If any one fails, the method stops without a
					// message and no timer starts.
					if (_cct.sendPoll()) //tell the device to go fully operational.
					{
						if (_cct.clearMoneyCounters())
						{
							if (_cct.modifyInhibitStatus(true))
							{
								imgTrIN.Source = new BitmapImage(new Uri("pack://application:,,,/Resources/t32inon.png"));
								imgTrOUT.Source = new BitmapImage(new Uri("pack://application:,,,/Resources/t32outoff.png"));
								// A new timer is created so that only monitorMoneyIn is attached;
								// it ticks every 100 ms.
								_tmr = new System.Windows.Threading.DispatcherTimer();
								_tmr.Tick += new EventHandler(monitorMoneyIn);
								_tmr.Interval = new TimeSpan(0, 0, 0, 0, 100);
								_tmr.Start();
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Runs on the UI thread every 100 ms. It acts only while the register shows money coming
		/// in without a fault; a fault pauses updates but does not end the phase.
		/// </summary>
		private void monitorMoneyIn(object sender, EventArgs e)
		{
			ccTalk.ccTalkActivityRegister activity = _cct.getActivityRegister();
			if (activity.processingMoneyIn && !activity.faultCondition)
			{
				int com_amountIn = _cct.requestMoneyIn();
				lblPaid.Content = com_amountIn;

				// The stop comes one tick after the target is reached. E.g. with a target of 200,
				// a tick that reads 200 sets _exitIn, and the next tick reads the total again and
				// then stops, so late coins are counted.
				if (_exitIn) { _tmr.Stop(); stopInTransaction(false); }
				if (com_amountIn >= _tgt) { _exitIn = true; }
			}
		}

		/// <summary>
		/// Ends the out phase once the device stops paying out with no fault. While it is paying
		/// out, or during a fault, it only shows the running money-out total.
		/// </summary>
		private void monitorMoneyOut(object sender, EventArgs e)
		{
			ccTalk.ccTalkActivityRegister activity = _cct.getActivityRegister();
			if (!activity.processingMoneyOut && !activity.faultCondition)
				stopOutTransaction(false);
			else this.lblChange.Content = _cct.requestMoneyOut();
		}

		/// <summary>
		/// Ends the in phase: stops the timer, calls modifyInhibitStatus(false) and reads the final
		/// money-in total. It then takes one of three paths: completion when not forced and the
		/// target is met, refund of all money taken in when forced, or only resetting the
		/// indicators.
		/// </summary>
		private void stopInTransaction(bool isForced) //cancel was checked
		{
			btnCancel.IsEnabled = false;
			// When called from monitorMoneyIn the timer is already stopped, so it stays non-null
			// here.
			if (_tmr.IsEnabled) { _tmr.Stop(); _tmr = null; }
			_cct.modifyInhibitStatus(false);
			int com_amountIn = _cct.requestMoneyIn();

			if ((isForced == false) && (com_amountIn >= _tgt))  //do payout.
			{
				// E.g. 250 paid toward 200 gives 50 change. _tgt is zeroed so Cancel now treats
				// the transaction as being in the out phase.
				_chg = com_amountIn - _tgt;
				this.lblChange.Content = _chg;
				_tgt = 0;

				ccTalk.ccTalkActivityRegister activity;
				do //wait for the device to finish taking money in
				{
					// Spins on the UI thread until the device reports no money coming in and no
					// internal operation, so the counts read next are final.
					activity = _cct.getActivityRegister();
				} while (activity.processingMoneyIn || activity.internalOperationExecuting);

				// Mode A pays the change at once. Mode B lists the coins taken, relabels Start as
				// "Cont." and sets OutOnly, so the next press pays out.
				if (_chg > 0)
				{
					//a) continues transaction onto payout.
					if (this.radModeA.IsChecked == true) prepareMoneyOutTransaction();
					//b) updates lists here including final value
					else
					{
						updateCashInList();
						btnStartCont.Content = "Cont.";
						OutOnly = true;
					}
				}
				else //no change, transaction complete
				{
					// Exact payment: success is shown and the magazine and hopper labels are
					// re-read.
					this.imgTResult.Source = new BitmapImage(new Uri(@"pack://application:,,,/Resources/transaction48good.png"));
					imgTResult.Visibility = Visibility.Visible;
					imgTrIN.Source = new BitmapImage(new Uri("pack://application:,,,/Resources/t32inoff.png"));
					imgTrOUT.Source = new BitmapImage(new Uri("pack://application:,,,/Resources/t32outoff.png"));
					updateCashInList();
					buildMagazineAndHopperContent();
				}
			}
				//forced cancel: pay back everything that was taken in.
			else if (isForced && (com_amountIn > 0))
			{
				// Refunds everything taken so far, e.g. 120 inserted toward 200 gives change 120.
				_chg = com_amountIn;
				this.lblChange.Content = _chg;
				_tgt = 0;

				ccTalk.ccTalkActivityRegister activity;
				do //wait for the device to finish taking money in
				{
					activity = _cct.getActivityRegister();
				} while (activity.processingMoneyIn || activity.internalOperationExecuting);

				// Counters are cleared before requestPayOut, as in prepareMoneyOutTransaction. If
				// either call fails, no out timer starts.
				if (_cct.clearMoneyCounters())
				{
					if (_cct.requestPayOut(_chg))
					{
						imgTrIN.Source = new BitmapImage(new Uri("pack://application:,,,/Resources/t32inoff.png"));
						imgTrOUT.Source = new BitmapImage(new Uri("pack://application:,,,/Resources/t32outon.png"));
						_tmr = new System.Windows.Threading.DispatcherTimer();
						_tmr.Tick += new EventHandler(monitorMoneyOut);
						_tmr.Interval = new TimeSpan(0, 0, 0, 0, 500);
						_tmr.Start();
					}
				}
			}
			else //exit
			{
				// Reached when forced with nothing taken in, or when not forced and the target was
				// not met.
				imgTrIN.Source = new BitmapImage(new Uri("pack://application:,,,/Resources/t32inoff.png"));
				imgTrOUT.Source = new BitmapImage(new Uri("pack://application:,,,/Resources/t32outoff.png"));
			}
			// Cancel is enabled again on every path.
			btnCancel.IsEnabled = true;
		}
		#endregion
		#region handle payouts. from in transaction called to start the out
		//after the transaction in has been calculated, start the transaction out for change, for option A.
		private void prepareMoneyOutTransaction()
		{
			OutOnly = false; //reset, so the next process starts a normal transaction
			// Needs _chg set by stopInTransaction. With _chg at 0 or a failed call, nothing
			// starts, and OutOnly is already reset.
			if (_cct.clearMoneyCounters())
			{
				if (_chg > 0)
				{
					if (_cct.requestPayOut(_chg))
					{
						ccTalk.ccTalkActivityRegister activity = _cct.getActivityRegister();
						// Waits up to one second for the device to report payout activity, so the
						// first monitorMoneyOut tick does not find an idle device and end at once.
						DateTime safetyTimer = DateTime.Now.AddMilliseconds(1000);
						do
						{
							activity = _cct.getActivityRegister();
						} while (!activity.processingMoneyOut && DateTime.Now < safetyTimer);

						imgTrIN.Source = new BitmapImage(new Uri("pack://application:,,,/Resources/t32inoff.png"));
						imgTrOUT.Source = new BitmapImage(new Uri("pack://application:,,,/Resources/t32outon.png"));
						_tmr = new System.Windows.Threading.DispatcherTimer();
						_tmr.Tick += new EventHandler(monitorMoneyOut);
						_tmr.Interval = new TimeSpan(0, 0, 0, 0, 500);
						_tmr.Start();
					}
				}
			}
		}

		/// <summary>
		/// Called by monitorMoneyOut when payout ends, or by Cancel. It blocks the UI thread until
		/// payout stops, shows the total paid, marks the result, and lists the coins taken in.
		/// </summary>
		private void stopOutTransaction(bool isForced)
		{
			// The timer is stopped but not nulled; it is replaced below only when money was paid.
			if (_tmr.IsEnabled) _tmr.Stop();
			ccTalk.ccTalkActivityRegister activity = _cct.getActivityRegister();

			//wait until the payout process has stopped.
			do
			{
				activity = _cct.getActivityRegister();
			} while (activity.processingMoneyOut);

			//the value is requested twice, the second request is the one used.
			int com_amountOut = _cct.requestMoneyOut();
			com_amountOut = _cct.requestMoneyOut();

			displayMoneyOut(com_amountOut);

			if (isForced)
			{
				imgTResult.Source = new BitmapImage(new Uri(@"pack://application:,,,/Resources/transaction48fail.png"));
				imgTResult.Visibility = Visibility.Visible;
			}
			else
			{
				// Success only when the total paid out equals the change owed, e.g. 50 owed and 50
				// paid; 40 paid shows failure.
				if (com_amountOut == _chg) imgTResult.Source = new BitmapImage(new Uri(@"pack://application:,,,/Resources/transaction48good.png"));
				else imgTResult.Source = new BitmapImage(new Uri(@"pack://application:,,,/Resources/transaction48fail.png"));
				imgTResult.Visibility = Visibility.Visible;
			}
			imgTrIN.Source = new BitmapImage(new Uri("pack://application:,,,/Resources/t32inoff.png"));
			imgTrOUT.Source = new BitmapImage(new Uri("pack://application:,,,/Resources/t32outoff.png"));

			updateCashInList();
			if (com_amountOut > 0) //start monitoring here if a payout is completed
			{
				// monitorPayOutComplete then waits until the device is idle before listing the
				// coins paid out.
				_tmr = new System.Windows.Threading.DispatcherTimer();
				_tmr.Tick += new EventHandler(monitorPayOutComplete);
				_tmr.Interval = new TimeSpan(0, 0, 0, 0, 500);
				_tmr.Start();
			}
			// Restoring "Start" ends mode B's continue state in the button.
			btnStartCont.Content = "Start";
		}

		/// <summary>
		/// Once no money moves and no fault shows, it stops and nulls the timer, lists the coins
		/// paid out and rebuilds the contents. A fault that persists keeps it ticking.
		/// </summary>
		private void monitorPayOutComplete(object sender, EventArgs e)
		{
			ccTalk.ccTalkActivityRegister activity = _cct.getActivityRegister();
			if (!activity.processingMoneyIn && !activity.processingMoneyOut && !activity.faultCondition)
			{
				_tmr.Stop(); _tmr = null;
				updateCashOutList(); //show the coins paid out
				buildMagazineAndHopperContent();
			}
		}

		private void displayMoneyOut(int moneyOut)
		{
			this.lblChange.Content = moneyOut.ToString();
		}
		#endregion

		#region other buttons
		// Cancel the running transaction.
		private void btnCancel_Click(object sender, RoutedEventArgs e)
		{
			brdPurgeOptions.Visibility = Visibility.Hidden; //hide purge options
			// Acts only while a timer is enabled, including the wait run by monitorPayOutComplete.
			if (_tmr != null)
			{
				if (_tmr.IsEnabled)
				{
					if (_tgt > 0) stopInTransaction(true); //tgt set in input process, so currently IN
					else stopOutTransaction(true);
				}
			}
		}

		//Close the window
		private void btnExit_Click(object sender, RoutedEventArgs e)
		{
			brdPurgeOptions.Visibility = Visibility.Hidden; //hide purge options
			this.Close();
		}
		//stop the timer when the window unloads
		private void Window_Unloaded(object sender, RoutedEventArgs e)
		{
			// Stops whichever polling timer is active, so no tick reaches the device after the
			// window unloads.
			if (_tmr != null) 
			{ 
				_tmr.Stop(); 
				_tmr = null; 
			}		
		}
		#endregion

		#region label methods
		private void updateCashInList()
		{
			// The list is cleared even when the poll fails.
			lstCashIn.Items.Clear();
			if (_cct.sendPoll())
			{
				// Index b maps to master ID b+1 through _mcl[b]. Counts print as two digits, e.g.
				// 3 coins of the first ID show as "03 x " plus its name.
				int[] a = _cct.requestCoinsInByType();
				for (int b=0; b < a.Length; b++)
				{
					if (a[b] > 0) 
						lstCashIn.Items.Add(buildListBoxItem(String.Format("{0:D2} x {1}", a[b], _mcl[b]),"listBoxItemGreen"));
				}

			}
		}

		private void updateCashOutList()
		{
			// Unlike updateCashInList, this does not clear the list first; beginProcess clears it
			// when each transaction starts.
			if (_cct.sendPoll())
			{
				int[] a = _cct.requestCoinsOutByType();
				for (int b = 0; b < a.Length; b++)
				{
					if (a[b] > 0) lstCashOut.Items.Add(buildListBoxItem(String.Format("{0:D2} x {1}", a[b], _mcl[b]), "listBoxItemGreen"));
				}
			}
		}

		private ListBoxItem buildListBoxItem(string content, string stylename = "listBoxItemLight")
		{
			ListBoxItem lbi = new ListBoxItem();
			// FindResource throws when the key is not found among the window's resources.
			lbi.Style = this.FindResource(stylename) as Style;
			lbi.Content = content;
			return lbi;
		}

		private string getHopperCoinID(ccTalk.peripheralTypes peripheralType, int hopperID)
		{
			//extended denominator type
			string val = string.Empty;
			// A blank ID becomes "......". Any ID not starting with a dot gets the hopper balance
			// appended as four digits, e.g. a balance of 37 gives " (0037)".
			val = _cct.getPeripheralHopperExtendedCoinID(peripheralType).Trim();
			if (val.Length == 0) val = "......";
			if (val.Substring(0, 1) != ".")
			{
				val += String.Format(" ({0:D4})", _cct.getHopperBalance(hopperID));
			}
			return val;
		}

		private void buildMagazineContent()
		{
			// Sleeps 500 ms on the calling thread, which is the UI thread from every caller shown,
			// before reading the magazine.
			System.Threading.Thread.Sleep(500);
			int[] a = _cct.requestMagazineContents();
			string b = string.Empty;
			// Fills lblMag1 to lblMag6: 0 shows empty, 255 unknown, -1 error, and any other value
			// is a master ID, e.g. 3 shows _mcl[2]. Slots beyond the returned array show empty.
			for (int i = 0; i < 6; i++)
			{
				b = "......";
				if (i < a.Length)
				{
					if (a[i] == 0) b = "......";
					else if (a[i] == 255) b = "[UNKNOWN]";
					else if (a[i] == -1) b = "[ERROR]";
					else b = _mcl[a[i] - 1];
				}
				((Label)this.FindName(String.Format("lblMag{0}", i + 1))).Content = b;
				// Because this is inside the loop, the cashbox value is requested six times per
				// rebuild.
				lblCashboxValue.Content = buildCashboxValue().ToString(); //requests cashbox state
			}
		}

		private int buildCashboxValue()
		{
			// Returns 0 when the poll fails, so a 0 shown may mean either an empty cashbox or no
			// response.
			int val = 0;
			if (_cct.sendPoll())
				val = _cct.getCashboxValue();
			return val;
		}

		private void buildMagazineAndHopperContent()
		{
			initComms(); //reconnect before reading the content

			// After reconnecting, fills the four hopper labels, hides the purge box of any hopper
			// not fitted, then rebuilds the magazine labels.
			if (_cct.sendPoll())
			{
				if (_cct.isPeripheralDeviceFitted(ccTalk.peripheralTypes.HOPPER_1))
					lblHop1.Content = getHopperCoinID(ccTalk.peripheralTypes.HOPPER_1, 1);
				else
				{
					lblHop1.Content = "Not fitted";
					chkPurgeHopper1.Visibility = Visibility.Hidden;
				}

				if (_cct.isPeripheralDeviceFitted(ccTalk.peripheralTypes.HOPPER_2))
					lblHop2.Content = getHopperCoinID(ccTalk.peripheralTypes.HOPPER_2, 2);
				else
				{
					lblHop2.Content = "Not fitted";
					chkPurgeHopper2.Visibility = Visibility.Hidden;
				}

				if (_cct.isPeripheralDeviceFitted(ccTalk.peripheralTypes.HOPPER_3))
					lblHop3.Content = getHopperCoinID(ccTalk.peripheralTypes.HOPPER_3, 3);
				else
				{
					lblHop3.Content = "Not fitted";
					chkPurgeHopper3.Visibility = Visibility.Hidden;
				}

				if (_cct.isPeripheralDeviceFitted(ccTalk.peripheralTypes.HOPPER_4))
					lblHop4.Content = getHopperCoinID(ccTalk.peripheralTypes.HOPPER_4, 4);
				else
				{
					lblHop4.Content = "Not fitted";
					chkPurgeHopper4.Visibility = Visibility.Hidden;
				}

				buildMagazineContent();
			}
		}
		#endregion

		private void Window_Loaded(object sender, RoutedEventArgs e)
		{
			// Closes at once when no connection exists. Otherwise the mode is restored from
			// settings, where any value but "A" selects B, and purge boxes are shown only for
			// fitted modules.
			if (_cct == null) { MessageBox.Show(string.Join(" ", _err), Title); Close(); return; }
			if (Properties.Settings.Default.TransactionMode == "A") radModeA.IsChecked = true; else radModeB.IsChecked = true;

			//show purge hoppers/cashbox buttons if module is plugged in
			if (_cct.isPeripheralDeviceFitted(ccTalk.peripheralTypes.DENOMINATOR_2))
				chkPurgeCashbox.Visibility = Visibility.Visible;
			if (_cct.isPeripheralDeviceFitted(ccTalk.peripheralTypes.HOPPER_1))
				chkPurgeHopper1.Visibility = Visibility.Visible;
			if (_cct.isPeripheralDeviceFitted(ccTalk.peripheralTypes.HOPPER_2))
				chkPurgeHopper2.Visibility = Visibility.Visible;
			if (_cct.isPeripheralDeviceFitted(ccTalk.peripheralTypes.HOPPER_3))
				chkPurgeHopper3.Visibility = Visibility.Visible;
			if (_cct.isPeripheralDeviceFitted(ccTalk.peripheralTypes.HOPPER_4))
				chkPurgeHopper4.Visibility = Visibility.Visible;

			buildMagazineAndHopperContent();
		}

		#region prime magazine
		//prime button.
		private void btnPrime_Click(object sender, RoutedEventArgs e)
		{
			primeMagazine();
		}

		//prime is not required to be notified of a finish, but this gives the loading notification box on screen for xseconds for visuals
		private void primeMagazine()
		{
			if (_cct.sendPoll())
			{
				// The blind covers the window until finishCashbox runs. The wait itself runs on
				// the worker, so the UI thread is not blocked.
				this.grdBlind.Visibility = Visibility.Visible;

				_cct.primeMagazine();

				_bgw = new BackgroundWorker();
				_bgw.DoWork += new DoWorkEventHandler(monitorCashbox);
				_bgw.RunWorkerCompleted += new RunWorkerCompletedEventHandler(finishCashbox);
				_bgw.RunWorkerAsync();
			}
		}

		/// <summary>
		/// Two waits, polling without sleep: up to 1 s for an internal operation to start, then up
		/// to 60 s while it or the cashbox belt runs.
		/// </summary>
		private void monitorCashbox(object sender, DoWorkEventArgs e)
		{
			DateTime safetyTimer = DateTime.Now;
			ccTalk.ccTalkActivityRegister _activity;
			do
			{
				_activity = _cct.getActivityRegister();
			} while (!_activity.internalOperationExecuting && (DateTime.Now - safetyTimer).TotalSeconds < 1.0);

			safetyTimer = DateTime.Now;
			do
			{
				_activity = _cct.getActivityRegister();
			} while ((_activity.internalOperationExecuting || _activity.activeCashboxBeltRunning) && (DateTime.Now - safetyTimer).TotalSeconds < 60.0);
		}

		private void finishCashbox(object sender, RunWorkerCompletedEventArgs e)
		{
			// Runs on the UI thread after the wait; only the magazine labels are rebuilt.
			buildMagazineContent();
			_bgw.Dispose(); _bgw = null;
			this.grdBlind.Visibility = Visibility.Hidden;
		}

		private void addPrimeLog() //loging
		{
			// Builds one CSV row from the six slot labels. The header row is written first when
			// the file does not exist yet.
			StringBuilder a = new StringBuilder();
			a.Append(String.Format("{0},", this.lblMag1.Content.ToString()));
			a.Append(String.Format("{0},", this.lblMag2.Content.ToString()));
			a.Append(String.Format("{0},", this.lblMag3.Content.ToString()));
			a.Append(String.Format("{0},", this.lblMag4.Content.ToString()));
			a.Append(String.Format("{0},", this.lblMag5.Content.ToString()));
			a.Append(String.Format("{0}", this.lblMag6.Content.ToString()));

			//create file, etc
			string ap_CSVFile = @"c:\prime_log.csv";
			if (!(File.Exists(ap_CSVFile)))
			{
				using (StreamWriter sw = File.CreateText(ap_CSVFile))
				{
					sw.WriteLine("Slot1,Slot2,Slot3,Slot4,Slot5,Slot6");
				}
			}
			using (StreamWriter sw = File.AppendText(ap_CSVFile))
			{
				sw.WriteLine(a.ToString());
			}
		}

		private void monitorPurge(object sender, DoWorkEventArgs e)
		{
			// Polls every 500 ms until no belt or internal operation runs, a fault appears, or 120
			// s pass.
			DateTime safetyTimer = DateTime.Now.AddMilliseconds(120000);
			do
			{
				Thread.Sleep(500);
				ccTalk.ccTalkActivityRegister _activity = _cct.getActivityRegister();
				if ((_activity.transferBeltRunning || _activity.internalOperationExecuting) && !_activity.faultCondition && DateTime.Now < safetyTimer)
					continue;
				break;
			} while (true);
		}

		private void finishPurge(object sender, RunWorkerCompletedEventArgs e)
		{
			// Also disposes the worker if one exists, then rebuilds every content label before
			// removing the blind.
			buildMagazineContent();
			if (_bgw != null) { _bgw.Dispose(); _bgw = null; }
			buildMagazineAndHopperContent();
			this.grdBlind.Visibility = Visibility.Hidden;
		}


		//single device monitor and special loadingbox
		private void purgeAll()
		{
			grdBlind.Visibility = Visibility.Visible;
			// Starts the purge chain at 0, the cashbox; purgeContainer then goes through ids 1 to
			// 4, the hoppers.
			purgeContainer(0); //cashbox default
		}
		#endregion

		#region settings buttons
		private void btnPrime_Click_1(object sender, RoutedEventArgs e)
		{
			brdPurgeOptions.Visibility = Visibility.Hidden; //hide purge options
			primeMagazine();
		}

		//bulk fill button.
		private void btnBulk_Click(object sender, RoutedEventArgs e)
		{
			brdPurgeOptions.Visibility = Visibility.Hidden; //hide purge options

			if (_cct.sendPoll())
			{
				// The label text holds the toggle state. "bulk fill on", in any case, enters bulk
				// mode; any other text exits it and then waits for the loader.
				if (lblBulkBtn.Content.ToString().ToLower() == "bulk fill on")
				{
					if (_cct.bulkModeEnter(true)) lblBulkBtn.Content = "Bulk Fill OFF";
				}
				else
				{
					if (_cct.bulkModeExit())
					{
						lblBulkBtn.Content = "Bulk Fill ON";
						grdBlind.Visibility = Visibility.Visible;
						_bgw = new BackgroundWorker();
						_bgw.DoWork += new DoWorkEventHandler(monitorBulkFill);
						_bgw.RunWorkerCompleted += new RunWorkerCompletedEventHandler(finishBulkFill);
						_bgw.RunWorkerAsync();
					}
				}
			}
		}

		private void monitorBulkFill(object sender, DoWorkEventArgs e)
		{
			DateTime safetyTimer = DateTime.Now;
			bool hasStarted = false; //the loader usually starts about 5 seconds after bulk mode ends, then runs up to 2.5 mins
			do
			{
				ccTalk.ccTalkActivityRegister _activity = _cct.getActivityRegister();
				if (_activity.internalOperationExecuting) hasStarted = true;
				// Keeps polling while an operation runs, up to 150 s from the start, or up to 15 s
				// while none has been seen yet. E.g. no activity at all ends after 15 s; an
				// operation first seen at 5 s keeps the loop going until it stops or 150 s pass.
				if (_activity.internalOperationExecuting ? (DateTime.Now - safetyTimer).TotalSeconds < 150.0 : !hasStarted && (DateTime.Now - safetyTimer).TotalSeconds < 15.0)
					continue;
				break;
			} while (true);
		}

		private void finishBulkFill(object sender, RunWorkerCompletedEventArgs e)
		{
			buildMagazineAndHopperContent();
			_bgw.Dispose(); _bgw = null;
			grdBlind.Visibility = Visibility.Hidden;
		}

		private void btnPurge_Click(object sender, RoutedEventArgs e)
		{
			brdPurgeOptions.Visibility = Visibility.Hidden; //hide purge options
			purgeAll();
		}
		#endregion

		private void radMode_Checked(object sender, RoutedEventArgs e)
		{
			// Saved at once, so the chosen mode is also restored the next time the window loads.
			if (radModeA.IsChecked == true) Properties.Settings.Default.TransactionMode = "A"; else Properties.Settings.Default.TransactionMode = "B";
			Properties.Settings.Default.Save();
		}

		#region purge
		/// <summary>
		/// Visits containers in order: 0 is the cashbox, 1 to 4 the hoppers. An unchecked one is
		/// skipped by recursing with the next id. A checked one is purged, and a worker carries the
		/// next id to finishPurgeContainer. E.g. with only hopper 2 checked: 0 and 1 are skipped, 2
		/// is purged with argument 3, then 3 and 4 are skipped and the blind hides at 5.
		/// </summary>
		private void purgeContainer(int id)
		{
			bool activated = false;
			if (id == 0)
			{
				if ((bool)chkPurgeCashbox.IsChecked)
				{
					_cct.purgeCashbox();
					activated = true;
				}
			}
			else if (id > 0 && id < 5)
			{
				if ((bool)((CheckBox)this.FindName(String.Format("chkPurgeHopper{0}", id))).IsChecked)
				{
					_cct.purgeHopper(id);
					activated = true;
				}
			}
			// Incremented before the worker starts, so the worker carries the next id to visit.
			id++;

			if (activated)
			{
				_bgw = new BackgroundWorker();
				_bgw.DoWork += new DoWorkEventHandler(monitorPurgeContainer);
				_bgw.RunWorkerCompleted += new RunWorkerCompletedEventHandler(finishPurgeContainer);
				_bgw.RunWorkerAsync(id);
			}
			else if (id < 5) purgeContainer(id);
			else grdBlind.Visibility = Visibility.Hidden;
		}

		private void monitorPurgeContainer(object sender, DoWorkEventArgs e)
		{
			// Hands its argument back as the result so the completion handler knows where to
			// resume. The wait itself matches monitorPurge.
			e.Result = (int)e.Argument;
			DateTime safetyTimer = DateTime.Now.AddMilliseconds(120000);
			do
			{
				Thread.Sleep(500);
				ccTalk.ccTalkActivityRegister _activity = _cct.getActivityRegister();
				if ((_activity.transferBeltRunning || _activity.internalOperationExecuting) && !_activity.faultCondition && DateTime.Now < safetyTimer)
					continue;
				break;
			} while (true);
		}

		private void finishPurgeContainer(object sender, RunWorkerCompletedEventArgs e)
		{
			// The worker is disposed before purgeContainer replaces it. Only when the last purge
			// was hopper 4 does the result reach 5 and the labels get rebuilt here.
			int nextContainer = (int)e.Result;

			if (nextContainer < 5)
			{
				if (_bgw != null) { _bgw.Dispose(); _bgw = null; }
				purgeContainer(nextContainer);
			}
			else
			{
				buildMagazineContent();
				buildMagazineAndHopperContent();
				grdBlind.Visibility = Visibility.Hidden;
			}
		}
		#endregion

		#region purge options menu
		private void btnPurgeOptionsLabel_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
		{
			handlePurgeOptionToggle();
		}

		private void btnPurgeOptions_Click(object sender, RoutedEventArgs e)
		{
			handlePurgeOptionToggle();
		}

		//purge options label / button
		private void handlePurgeOptionToggle()
		{
			// Shared by the label and button handlers; each call flips the options panel between
			// shown and hidden.
			if (brdPurgeOptions.IsVisible) brdPurgeOptions.Visibility = Visibility.Hidden;
			else brdPurgeOptions.Visibility = Visibility.Visible;
		}
		#endregion
	}
}
