/*
 * Runs a repeated cashbox-to-magazine coin mix test on a device opened over HID and driven through
 * a clsCCTalk connection, and writes one CSV row per cycle. On load it opens the device whose
 * serial number is saved in settings, reads 32 master coin descriptions and shows the six magazine
 * slots. Start parses the cycle limit and calls startRecycling, which checks or restores comms and
 * then runs recycle_DoWork on a BackgroundWorker to dump coins from the cashbox and bulk-transfer
 * them back. That worker's completion starts a prime, and the prime monitor's completion logs the
 * cycle and calls startRecycling again until _ctr reaches _lmt. The single _bgw field holds
 * whichever worker is current, so workers run one at a time and killBGW cancels the current one.
 * The device waits block with Thread.Sleep, either on a worker thread or, in checkCommsThenStart,
 * on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.ComponentModel;
using System.IO;
using System.Threading;
using ccTalk;
namespace CR5000ControlWPF
{
	public partial class CashboxMixTest
	{
		/// <summary>
		/// Pairs a coin description with a value parsed from that description. The default
		/// constructor leaves an empty description and a value of 0.
		/// </summary>
		private class MasterCoinListClass
		{
			public string description
			{
				get { return _desc; }
				set { _desc = value; }
			}

			public int coinValue
			{
				get { return _cval; }
				set { _cval = value; }
			}

			private string _desc = string.Empty;
			private int _cval = 0;

			public MasterCoinListClass() {}

			public MasterCoinListClass(string description)
			{
				_desc = description;
				_cval = getValueFromDescription();
			}

			/// <summary>
			/// An empty description or one starting with "." gives 0. Otherwise the three
			/// characters from index 2 are parsed, so a description whose third to fifth characters
			/// are "050" gives 50. int.Parse throws if those characters are not a number, and
			/// Substring throws if the description has fewer than five characters.
			/// </summary>
			private int getValueFromDescription()
			{
				int retVal = 0;
				if(_desc.Length > 0)
				{
					if (_desc.Substring(0, 1) != ".")
						retVal = int.Parse(_desc.Substring(2, 3));
				}
				return retVal;
			}

		}

		/// <summary>
		/// Position n-1 holds master coin list ID n, and buildMagazineContent relies on that order
		/// to turn slot codes into descriptions. The list stays empty until buildMasterCoinList
		/// runs.
		/// </summary>
		private List<MasterCoinListClass> _mcl = new List<MasterCoinListClass>();

		/// <summary>
		/// Carries one cycle's input and results from startRecycling through recycle_DoWork and
		/// monitorPrime into finishPrime's CSV row. errorCode stays 0 unless a cashbox step fails
		/// (404) or a bulk step fails (405).
		/// </summary>
		private class PrimeTestInfo
		{
			public int numberOfCoins
			{
				get { return _noc; }
				set { _noc = value; }
			}

			public List<MasterCoinListClass> masterCoinList
			{
				get { return _mcl; }
				set { _mcl = value; }
			}

			public List<int> dumpedCoinQty
			{
				get { return _dout; }
				set { _dout = value; }
			}

			public int totalDumpedValue
			{
				get { return calcTotalDumpedValue(); }
			}

			public int startingCashboxValue
			{
				get { return _bval; }
				set { _bval = value; }
			}

			public int endingCashboxValue
			{
				get { return _aval; }
				set { _aval = value; }
			}

			public int errorCode
			{
				get { return _err; }
				set { _err = value; }
			}

			private int _noc = 0;
			/// <summary>
			/// The two-argument constructor stores a reference to the list it is given. If
			/// buildMasterCoinList later replaces the form's _mcl, an existing instance keeps the
			/// old list.
			/// </summary>
			private List<MasterCoinListClass> _mcl = new List<MasterCoinListClass>();
			private List<int> _dout = new List<int>();
			private int _bval = 0;
			private int _aval = 0;
			private int _err = 0;

			public PrimeTestInfo() { }

			public PrimeTestInfo(int numberOfCoins, List<MasterCoinListClass> masterCoinList)
			{
				_noc = numberOfCoins;
				_mcl = masterCoinList;
			}

			/// <summary>
			/// Sums quantity times coin value over the first 16 positions present in both lists.
			/// For example, quantities 3, 0, 2 with values 100, 50, 20 give 300 + 0 + 40 = 340.
			/// Positions beyond the end of either list add nothing.
			/// </summary>
			private int calcTotalDumpedValue()
			{
				int retVal = 0;
				for (int i = 0; i < 16; i++)
				{
					if (_dout.Count > i && _mcl.Count > i)
						retVal += (_dout[i] * _mcl[i].coinValue);
				}
				return retVal;
			}
		}

		public CashboxMixTest()
		{
			this.InitializeComponent();
			}

		/// <summary>
		/// Stays null until a device opens. btnStart_Click and btnBulk_Click check for null, but
		/// the other methods assume the connection is set.
		/// </summary>
		private clsCCTalk _cct = null;
		private BackgroundWorker _bgw;
		/// <summary>
		/// _bpts and _prts mark the start of the recycle and prime phases, and _bpt and _prt hold
		/// the durations written to the log.
		/// </summary>
		private DateTime _bpts;
		private DateTime _prts;
		private TimeSpan _bpt;
		private TimeSpan _prt;
		/// <summary>
		/// CSV path chosen by buildNewPrimeFilePath each time Start is pressed.
		/// </summary>
		private string _plfn = string.Empty;
		/// <summary>
		/// _ctr counts cycles started in this run. _lmt defaults to 9999, is shown in txtCycles on
		/// load, and is replaced by the parsed cycle count at Start.
		/// </summary>
		private int _ctr = 0;
		private int _lmt = 9999;		

		/// <summary>
		/// The master list and the slots are read only if the device opens and answers a poll.
		/// Otherwise _mcl stays empty and startRecycling builds it on its first successful poll.
		/// </summary>
		private void Window_Loaded(object sender, RoutedEventArgs e)
		{
			if(initDevice())
			{
				if(_cct.sendPoll())
				{
					buildMasterCoinList();
					buildMagazineContent();
				}
			}
			txtCycles.Text = _lmt.ToString();
		}

		/// <summary>
		/// Opens the device whose serial number is saved in settings, replaces _cct and updates the
		/// connection icon. Returns false when no serial number is saved, no device matches or the
		/// open fails.
		/// </summary>
		private bool initDevice()
		{
			bool retVal = false;
			if(Properties.Settings.Default.lastDeviceSerialNumber != string.Empty)
			{
				HID.HIDDeviceInfo dev = clsCCTalkSupport.getDeviceBySerialNumber(Properties.Settings.Default.lastDeviceSerialNumber);
				if(dev != null)
				{
					HID.HIDDevice hidd = new HID.HIDDevice();
					if(hidd.Open(dev))
					{
						_cct = new clsCCTalk(hidd);
						setConnectedImage(true);
						retVal = true;
					}
				}
				else
					setConnectedImage(false);
			}
			else
				setConnectedImage(false);
			return retVal;
		}

		/// <summary>
		/// Same steps as initDevice. checkCommsThenStart calls it repeatedly while trying to
		/// reconnect.
		/// </summary>
		private bool initComms()
		{
			bool retVal = false;
			if(Properties.Settings.Default.lastDeviceSerialNumber != string.Empty)
			{
				HID.HIDDeviceInfo dev = clsCCTalkSupport.getDeviceBySerialNumber(Properties.Settings.Default.lastDeviceSerialNumber);
				if(dev != null)
				{
					HID.HIDDevice hidd = new HID.HIDDevice();
					if(hidd.Open(dev))
					{
						_cct = new clsCCTalk(hidd);
						setConnectedImage(true);
						retVal = true;
					}
				}
				else
					setConnectedImage(false);
			}
			else
				setConnectedImage(false);
			return retVal;
		}

		private void setConnectedImage(bool connected)
		{
			if (connected)
			{
				imgConnection.Source = new BitmapImage(new Uri(@"/CR5000ControlWPF;component/resources/device64good.png", UriKind.Relative));
				imgConnection.ToolTip = "Connected";
			}
			else
			{
				imgConnection.Source = new BitmapImage(new Uri(@"/CR5000ControlWPF;component/resources/device64fail.png", UriKind.Relative));
				imgConnection.ToolTip = "Not connected";
			}
		}

		/// <summary>
		/// Runs after bulk mode is exited by the button. Waits up to about 1 s for an internal
		/// operation to begin and, only if one does, up to 60 s for it to end.
		/// </summary>
		private void monitorBulkFill(object sender, DoWorkEventArgs e)
		{
			if (waitForInternalOpStart())
				waitForInternalOpStop(60);

			if (_bgw.CancellationPending)
				e.Cancel = true;
		}

		private void finishBulkFill(object sender, RunWorkerCompletedEventArgs e)
		{
			buildMagazineContent();
			_bgw.Dispose();
			_bgw = null;
		}

		/// <summary>
		/// Slot codes map as follows: 0 shows "......", 255 shows "[UNKNOWN]", -1 shows "[ERROR]",
		/// and any other code n shows _mcl[n-1].description, so code 3 shows master coin ID 3.
		/// Slots beyond the returned array show "......". The six labels are looked up by name,
		/// lblSlot01 to lblSlot06.
		/// </summary>
		private void buildMagazineContent()
		{
			int[] content = _cct.requestMagazineContents();
			string coin = string.Empty;

			//Slot descriptions

			for (int i = 0; i < 6; i++)
			{
				coin = "......";
				if (i < content.Length)
				{
					if (content[i] == 0)
						coin = "......";
					else if (content[i] == 255)
						coin = "[UNKNOWN]";
					else if (content[i] == -1)
						coin = "[ERROR]";
					else
						coin = _mcl[content[i] - 1].description;
				}
				(this.FindName(string.Format("lblSlot0{0}", (i + 1))) as Label).Content = coin;
			}
		}

		/// <summary>
		/// Requests IDs 1 to 32 in order, so list index i holds ID i+1.
		/// </summary>
		private void buildMasterCoinList()
		{
			_mcl = new List<MasterCoinListClass>();
			for (int i = 0; i < 32; i++)
				_mcl.Add(new MasterCoinListClass(_cct.requestMasterCoinListID(i + 1)));
		}

		/// <summary>
		/// After a 1 s pause it polls. If the poll fails, it retries initComms once per second for
		/// up to 240 attempts (about 4 minutes) and logs the outcome when logging is on. Once a
		/// poll answers again, it brings the device to rest: it exits bulk mode if the transfer
		/// belt runs, dumps with a count of 0 if status bit 1024 is set, and waits up to 10 s for
		/// that bit to clear. It returns false when no poll answers, which ends the run because no
		/// worker is started.
		/// </summary>
		private bool checkCommsThenStart()
		{
			Thread.Sleep(1000);
			bool chk;
			bool retVal = false;
			if (!_cct.sendPoll())
			{
				setConnectedImage(false);
				if (radLogOn.IsChecked.Value)
					addEventLog(_plfn, "USB Disconnected, attempting to connect", 0);
				if (!initComms())
				{
					int ctr = 0;
					do
					{
						Thread.Sleep(1000);
						ctr++;
						chk = !initComms() && ctr < 240;
					} while (chk);
					if (ctr == 240)
					{
						if (radLogOn.IsChecked.Value)
							addEventLog(_plfn, "Failed to connect USB", -1);
					}
					else
					{
						if (radLogOn.IsChecked.Value)
							addEventLog(_plfn, string.Format("Reconnected after {0} seconds (1 attempt per second)", ctr), 0);
					}
				}
				else
				{
					if (radLogOn.IsChecked.Value)
						addEventLog(_plfn, "Reconnected at initial attempt", 0);
				}

				//11a If we did reconnect, proceed as normally		
					//Check activity register, if transfer belt is running then exit
					//Query cashbox sensor status, if active then dump
					//Wait for cashbox belt to stop
				if (_cct.sendPoll())
				{
					// Only on the reconnect path: the activity register and cashbox status are
					// checked here before the next cycle starts.
					ccTalkActivityRegister reg = _cct.getActivityRegister();
					if(reg.transferBeltRunning)
						_cct.bulkModeExit();
					if ((_cct.cashboxGetStatus() & 1024) == 1024)
						_cct.cashboxDumpCoins(0);
					waitForCashboxBeltStopUseStatus(10);
					retVal = true;
				}
			}
			else
			{
				//12 If comms doesn't fail, start recycling as normal
				retVal = true;
			}
			return retVal;
		}
		
		/// <summary>
		/// Each check that fails leaves the run stopped, because only finishPrime calls this method
		/// again. _ctr is counted before the coin count is validated.
		/// </summary>
		private void startRecycling()
		{
			//1 Re-setup comms if necessary
			if(checkCommsThenStart())
			{
				_ctr++;
				int numberOfCoins;

				//2 attempt to parse textbox for coin qty
				if (int.TryParse(txtRecycle.Text, out numberOfCoins))
				{
					//3 textbox contains valid value so move on
					if(numberOfCoins < 256)
					{
						//4 Send poll to check comms
						if (_cct.sendPoll())
						{
							setConnectedImage(true);
							//4a the master coin list is missing if the first poll failed
							if (_mcl.Count == 0)
								buildMasterCoinList();
							// Continues only when the fault, cashbox belt, transfer belt and
							// internal operation flags are all clear. Otherwise it returns without
							// a status message and the run stops.
							ccTalkActivityRegister reg = _cct.getActivityRegister();
							//5 Check for machine error
							//6 Check for idle status only, we don't care about magazine/dirtytray here because we prime.
							if (!reg.faultCondition && !reg.activeCashboxBeltRunning && !reg.transferBeltRunning && !reg.internalOperationExecuting)
							{
								//7 Ensure cashbox isn't empty (could be but extremely unlikely)
								if (_cct.getCashboxValue() > 0)
								{
									//8 Prepare background worker to handle cashbox + bulk
									_bgw = new BackgroundWorker();
									_bgw.WorkerReportsProgress = true;
									_bgw.WorkerSupportsCancellation = true;
									_bgw.DoWork += new DoWorkEventHandler(recycle_DoWork);
									_bgw.ProgressChanged += new ProgressChangedEventHandler(recycle_ProgressChanged);
									_bgw.RunWorkerCompleted += new RunWorkerCompletedEventHandler(recycle_RunWorkerCompleted);
									//8a start timer for bgw
									_bpts = DateTime.Now;
									//9 call background worker
									PrimeTestInfo pti = new PrimeTestInfo(numberOfCoins, _mcl);
									// The same PrimeTestInfo comes back as e.Result in
									// recycle_RunWorkerCompleted.
									_bgw.RunWorkerAsync(pti);
								}
								else
								{
									lblStatus.Content = "Error: Cashbox is empty";
								}
							}
						}
						else
							setConnectedImage(false);
					}
					else
						lblStatus.Content = "Error: too many coins";// issue error
				}
				else
					lblStatus.Content = "Error: #coins is not a number";// issue error
			}
		}

		//13 When background worker completes trigger prime (log cycle details in prime)
		private void recycle_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
		{
			// A cancelled worker, stopped by the Stop or Exit button, skips the prime, so the
			// cycle chain ends here.
			if (e.Cancelled)
				return;
			//13a: get end timer, then issue magazine prime
			PrimeTestInfo pti = (PrimeTestInfo)e.Result;
			// Measured from just before the worker starts to its completion, so it covers the
			// dump, the bulk transfer and the wait for the transfer belt to stop.
			_bpt = DateTime.Now - _bpts;
			primeMagazineAutoOnly(pti);
		}

		private void recycle_ProgressChanged(object sender, ProgressChangedEventArgs e)
		{
			string strVal = (string)e.UserState;
			lblStatus.Content = strVal;
		}

		/// <summary>
		/// Runs on the worker thread. Errors are reported through ReportProgress to lblStatus and
		/// recorded in errorCode, but the dumped quantities are still read and the cycle still goes
		/// on to the prime.
		/// </summary>
		private void recycle_DoWork(object sender, DoWorkEventArgs e)
		{
			//10 get cashbox value
			PrimeTestInfo pti = (PrimeTestInfo)e.Argument;
			// Read before the dump, so it is the baseline the bulk transfer must return to.
			pti.startingCashboxValue = _cct.getCashboxValue();

			//10a issue dump command to cashbox which will recycle coins
			_cct.cashboxDumpCoins((byte)pti.numberOfCoins);

			//10b wait for cashbox to start, error if it doesn't start within 3 seconds, failure counter
			if(waitForCashboxBeltStartUseStatus())
			{
				//10c wait for cashbox to stop, timeout start 60 seconds increment by 1 per 2 qty coins
				if (!waitForCashboxBeltStopUseStatus(60 + (pti.numberOfCoins / 2)))
				{
					//CASHBOX TIMEOUT
					_bgw.ReportProgress(404, "Error: Cashbox did not stop");
					// The stop timeout is 60 + numberOfCoins/2 seconds with integer division, so
					// 101 coins give 110 s. A timeout records 404, and the bulk transfer below is
					// then skipped.
					pti.errorCode = 404;
				}
			}
			else
			{
				//CASHBOX FAILED TO START
				_bgw.ReportProgress(404, "Error: Cashbox did not start");
				pti.errorCode = 404;
			}

			//10d get qty of coin sent from cashbox
			pti.dumpedCoinQty = _cct.cashboxQueryDumpedCoins();

			//11 dump all coins into bulk
			if (pti.errorCode == 0)
			{
				//11a enter bulk enabled, exit state
				_cct.bulkModeEnter(true);

				//11b wait for transfer to start, error if it doesn't start within 1 seconds, failure counter
				if (waitForTransferBeltStart())
				{
					//11c wait until cashbox value reaches starting value plus dumped value or 15 seconds elapsed
					DateTime ts = DateTime.Now.AddMilliseconds(15000);//we have to account for cashout and belt being at different speeds
					// Polls every 200 ms until the cashbox value reaches its start value plus the
					// dumped value, or until 15 s pass. For example, a start of 5000 and a dump
					// worth 340 wait for 5340. endingCashboxValue keeps the last reading even on
					// timeout.
					do {
						Thread.Sleep(200);
						pti.endingCashboxValue = _cct.getCashboxValue();
					} while (pti.endingCashboxValue < pti.startingCashboxValue + pti.totalDumpedValue && DateTime.Now < ts);

					//11d exit bulk enabled
					if (_cct.bulkModeExit())
					{
						//11e wait for transfer to stop, timeout start 60 seconds increment by 1 per 3 qty coins, failure counter
						waitForTransferBeltStop(60 + (pti.numberOfCoins / 3));
					}
					else
					{
						//11e2 if we failed to exit bulk enabled, exit state error

						_bgw.ReportProgress(405, "Error: could not stop bulk fill");
						// Bulk exit failed, so the transfer-stop wait is not done.
						pti.errorCode = 405;
					}
				}
				else
				{
					//11f2 if the transfer belt failed to start within 1 second, issue error

					_bgw.ReportProgress(405, "Error: Bulk fill did not start");
					// The transfer belt was not seen running within 1 s, or a fault was seen while
					// waiting.
					pti.errorCode = 405;
				}
			}

			// Cancellation is checked only here, after all device steps have finished.
			if (_bgw.CancellationPending)
				e.Cancel = true;
			e.Result = pti;
		}

		/// <summary>
		/// Only requests cancellation. The worker stops at its next CancellationPending check, and
		/// its completion handler then returns early.
		/// </summary>
		private void killBGW()
		{
			if(_bgw != null)
			{
				if (_bgw.IsBusy)
					_bgw.CancelAsync();
			}
		}

		/// <summary>
		/// Reads lines from the device until a "." or blank line, timestamps each one, and appends
		/// them to a log in the Personal folder. The file is created with a title line first if it
		/// is missing, and a failed append is ignored.
		/// </summary>
		private void logDiagnosticOutput()
		{
			StringBuilder sb = new System.Text.StringBuilder();

			string diag = string.Empty;
			if(_cct.sendPoll())
			{
				do
				{
					diag = _cct.requestDiagnosticOutput();
					if (diag.Trim() != "." && diag.Trim() != "")
						sb.AppendLine(string.Format("{0} {1}", DateTime.Now.ToString("yyyyMMdd HH:mm:ss:fff"), diag));
				}
				while (diag.Trim() != "." && diag.Trim() != "");
			}
			//append to txt file
			string filename = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "MixTextDisgnostics.log");
			if (!File.Exists(filename))
			{
				using (StreamWriter sw = File.CreateText(filename))
				{
					sw.WriteLine("Diagnostic Data From CR5000CM Cashbox Mix Test.");
				}
			}

			try
			{
				using (StreamWriter sw = File.AppendText(filename))
				{
					sw.WriteLine(sb.ToString());
				}
			}
			catch
			{
				//can't do much if the file is open
			}
		}

		/// <summary>
		/// Polls every 200 ms for about 1 s and always polls at least once. A fault seen on any
		/// poll makes the result false, even if the belt then runs.
		/// </summary>
		private bool waitForCashboxBeltStart()
		{
			bool retVal = true;
			DateTime ts = DateTime.Now.AddSeconds(1);
			//9c wait for cashbox to start, error if it doesn't start within 1 seconds, failure counter
			ccTalkActivityRegister reg = null;
			do
			{
				Thread.Sleep(200);
				reg = _cct.getActivityRegister();
				if (reg.faultCondition)
					retVal = false;
			}
			while (!reg.activeCashboxBeltRunning && DateTime.Now < ts);
			if (!reg.activeCashboxBeltRunning)
				retVal = false;

			return retVal;
		}

		/// <summary>
		/// Waits up to 3 s for bit 1024 of the cashbox status to become set, and returns whether it
		/// was set on the last reading.
		/// </summary>
		private bool waitForCashboxBeltStartUseStatus()
		{
			DateTime ts = DateTime.Now.AddSeconds(3);
			//9c wait for cashbox to start, error if it doesn't start within 3 seconds
			int reg = 0;
			do
			{
				Thread.Sleep(200);
				reg = _cct.cashboxGetStatus();
			}
			while (((reg & 1024) != 1024) && DateTime.Now < ts);
			return ((reg & 1024) == 1024);
		}

		/// <summary>
		/// Waits until bit 1024 clears or the timeout passes, and returns true only if the last
		/// reading had it clear.
		/// </summary>
		private bool waitForCashboxBeltStopUseStatus(int timeout)
		{
			DateTime ts = DateTime.Now.AddSeconds(timeout);
			//10c wait for cashbox to stop within the given timeout
			int reg = 0;
			do
			{
				Thread.Sleep(200);
				reg = _cct.cashboxGetStatus();
			}
			while (((reg & 1024) == 1024) && DateTime.Now < ts);
			return !((reg & 1024) == 1024);
		}

		/// <summary>
		/// Uses the activity register instead of the status word. A fault seen on any poll makes
		/// the result false.
		/// </summary>
		private bool waitForCashboxBeltStop(int timeout)
		{
			bool retVal = true;
			DateTime ts = DateTime.Now.AddSeconds(timeout);
			//10c wait for cashbox to stop within the given timeout
			ccTalkActivityRegister reg = null;
			do
			{
				Thread.Sleep(200);
				reg = _cct.getActivityRegister();
				if (reg.faultCondition)
					retVal = false;
			}
			while (reg.activeCashboxBeltRunning && DateTime.Now < ts);
			if (reg.activeCashboxBeltRunning)
				retVal = false;

			return retVal;
		}

		/// <summary>
		/// Runs on the UI thread from the recycle worker's completion. It disposes that worker and
		/// reuses _bgw for monitorPrime. If the poll fails, the prime is skipped and startRecycling
		/// goes straight into its reconnect handling.
		/// </summary>
		private void primeMagazineAutoOnly(PrimeTestInfo pti)
		{
			//issue prime magazine
			if (_cct.sendPoll())
			{
				_prts = DateTime.Now;
				_cct.primeMagazine();

				if (_bgw != null)
				{
					_bgw.Dispose();
					_bgw = null;
				}
				_bgw = new BackgroundWorker();
				_bgw.WorkerReportsProgress = true;
				_bgw.WorkerSupportsCancellation = true;
				_bgw.DoWork += new DoWorkEventHandler(monitorPrime);
				_bgw.RunWorkerCompleted += new RunWorkerCompletedEventHandler(finishPrime);
				_bgw.RunWorkerAsync(pti);
			}
			else
				startRecycling();
		}

		/// <summary>
		/// No argument is passed, so e.Result is null, and completion only refreshes the slots.
		/// </summary>
		private void primeMagazineManual()
		{
			_prts = DateTime.Now;
			_cct.primeMagazine();
			_bgw = new BackgroundWorker();
			_bgw.WorkerSupportsCancellation = true;
			_bgw.DoWork += new DoWorkEventHandler(monitorPrime);
			_bgw.RunWorkerCompleted += new RunWorkerCompletedEventHandler(finishPrimeManual);
			_bgw.RunWorkerAsync();
		}

		/// <summary>
		/// Phase one waits up to 1 s for an internal operation to begin. Phase two waits up to 60 s
		/// while an internal operation or the cashbox belt is running. The argument is passed
		/// through unchanged as the result.
		/// </summary>
		private void monitorPrime(object sender, DoWorkEventArgs e)
		{
			if (_cct.sendPoll())
			{
				DateTime ts = DateTime.Now;
				ccTalkActivityRegister reg;
				do
				{
					Thread.Sleep(200);
					reg = _cct.getActivityRegister();
				}
				while (!reg.internalOperationExecuting && (DateTime.Now - ts).TotalSeconds < 1);

				ts = DateTime.Now;
				do
				{
					Thread.Sleep(200);
					reg = _cct.getActivityRegister();
				}
				while ((reg.internalOperationExecuting || reg.activeCashboxBeltRunning) && (DateTime.Now - ts).TotalSeconds < 60);
				
			}
			if (_bgw.CancellationPending)
				e.Cancel = true;
			e.Result = e.Argument;
		}

		/// <summary>
		/// Records the prime time, shows the count, logs the row when logging is on, and starts the
		/// next cycle while _ctr is below _lmt.
		/// </summary>
		private void finishPrime(object sender, RunWorkerCompletedEventArgs e)
		{
			if (e.Cancelled)
				return;
			PrimeTestInfo pti = (PrimeTestInfo)e.Result;
			buildMagazineContent();
			if(_bgw != null)
			{
				_bgw.Dispose();
				_bgw = null;
			}
			_prt = DateTime.Now - _prts;

			//14 update display with _counter
			lblCycles.Content = string.Format("{0} completed", _ctr);

			//18 write cycle details here if applicable
			//file created at brute test start
			bool chk = false;
			if (radLogOn.IsChecked.Value)
				chk = addEventLog(_plfn, pti);

			if (_ctr < _lmt)
			{
				// A failed log write is shown, but the run still continues.
				if (!chk && radLogOn.IsChecked.Value)
					lblStatus.Content = "ERROR: Log file in use by another application";
			}
			else
			{
				// The run is finished, so the log options can be changed again.
				radLogOn.IsEnabled = radLogOff.IsEnabled = radAppendYes.IsEnabled = radAppendNo.IsEnabled = true;
			}
			if (_ctr < _lmt)
				startRecycling();
		}

		private void finishPrimeManual(object sender, RunWorkerCompletedEventArgs e)
		{
			buildMagazineContent();
			_bgw.Dispose();
			_bgw = null;
		}

		/// <summary>
		/// Waits about 1 s for the transfer belt to run. A fault seen on any poll makes the result
		/// false.
		/// </summary>
		private bool waitForTransferBeltStart()
		{
			bool retVal = true;
			DateTime ts = DateTime.Now.AddSeconds(1);
			ccTalkActivityRegister reg = null;
			do
			{
				Thread.Sleep(200);
				reg = _cct.getActivityRegister();
				if (reg.faultCondition)
					retVal = false;
			}
			while (!reg.transferBeltRunning && DateTime.Now < ts);
			if (!reg.transferBeltRunning)
				retVal = false;

			return retVal;
		}

		/// <summary>
		/// Returns false if the belt still runs at the timeout or a fault was seen on any poll.
		/// </summary>
		private bool waitForTransferBeltStop(int timeout)
		{
			bool retVal = true;
			DateTime ts = DateTime.Now.AddSeconds(timeout);
			ccTalkActivityRegister reg = null;
			do
			{
				Thread.Sleep(200);
				reg = _cct.getActivityRegister();
				if (reg.faultCondition)
					retVal = false;
			}
			while (reg.transferBeltRunning && DateTime.Now < ts);
			if (reg.transferBeltRunning)
				retVal = false;

			return retVal;
		}

		/// <summary>
		/// Waits about 1 s for an internal operation to begin. A fault seen on any poll makes the
		/// result false.
		/// </summary>
		private bool waitForInternalOpStart()
		{
			bool retVal = true;
			DateTime ts = DateTime.Now.AddSeconds(1);
			ccTalkActivityRegister reg = null;
			do
			{
				Thread.Sleep(200);
				reg = _cct.getActivityRegister();
				if (reg.faultCondition)
					retVal = false;
			}
			while (!reg.internalOperationExecuting && DateTime.Now < ts);
			if (!reg.internalOperationExecuting)
				retVal = false;

			return retVal;
		}

		/// <summary>
		/// Returns false if the operation still runs at the timeout or a fault was seen on any
		/// poll.
		/// </summary>
		private bool waitForInternalOpStop(int timeout)
		{
			bool retVal = true;
			DateTime ts = DateTime.Now.AddSeconds(timeout);
			ccTalkActivityRegister reg = null;
			do
			{
				Thread.Sleep(200);
				reg = _cct.getActivityRegister();
				if (reg.faultCondition)
					retVal = false;
			}
			while (reg.internalOperationExecuting && DateTime.Now < ts);
			if (reg.internalOperationExecuting)
				retVal = false;

			return retVal;
		}

		#region UI events

		/// <summary>
		/// The button label decides the action. "Bulk Fill ON" enters bulk mode. Otherwise bulk
		/// mode is exited and a worker waits for the internal operation to finish before refreshing
		/// the slots.
		/// </summary>
		private void btnBulk_Click(object sender, RoutedEventArgs e)
		{
			if (_cct != null && _cct.sendPoll())
			{
				if (lblBulkBtn.Content.ToString().ToLower() == "bulk fill on")
				{
					buildMasterCoinList();
					if (_cct.bulkModeEnter(true))
						lblBulkBtn.Content = "Bulk Fill OFF";
				}	
				else
				{
					if (_cct.bulkModeExit())
					{
						lblBulkBtn.Content = "Bulk Fill ON";
						_bgw = new BackgroundWorker();
						_bgw.DoWork += new DoWorkEventHandler(monitorBulkFill);
						_bgw.WorkerSupportsCancellation = true;
						_bgw.RunWorkerCompleted += new RunWorkerCompletedEventHandler(finishBulkFill);
						_bgw.RunWorkerAsync();
					}
				}
			}
		}

		/// <summary>
		/// Close runs right after the cancel request, without waiting for the worker to stop.
		/// </summary>
		private void btnExit_Click(object sender, RoutedEventArgs e)
		{
			killBGW();
			Close();
		}

		//5 Start button
		private void btnStart_Click(object sender, RoutedEventArgs e)
		{
			// Resets the counter and picks a new log path before the cycle limit is parsed, and
			// locks the log options for the whole run.
			if (_cct != null)
			{
				lblStatus.Content = string.Empty;
				_ctr = 0;
				_plfn = buildNewPrimeFilePath();
				radLogOn.IsEnabled = radLogOff.IsEnabled = radAppendYes.IsEnabled = radAppendNo.IsEnabled = false;
				// When parsing fails, TryParse sets _lmt to 0.
				if (int.TryParse(txtCycles.Text, out _lmt))
					startRecycling();
				else
				{
					radLogOn.IsEnabled = radLogOff.IsEnabled = radAppendYes.IsEnabled = radAppendNo.IsEnabled = true;
					lblStatus.Content = "Error: #cycles is not a number";
				}
			}
			else
				lblStatus.Content = "CR5000 not connected";
		}

		//19 Stop button
		private void btnStop_Click(object sender, RoutedEventArgs e)
		{
			// The current device step still finishes, and the completion handler then sees
			// Cancelled and starts nothing more.
			killBGW();
		}

		/// <summary>
		/// Row columns are: index, timestamp, cycle ms (0 when start plus end cashbox value is 0),
		/// prime ms, the coin-count text, start and end values, a blank, six slot labels, two
		/// blanks, quantities for valued coins among the first 16, and the total dumped value.
		/// Returns false if the append fails.
		/// </summary>
		private bool addEventLog(string filepath, PrimeTestInfo pti)
		{
			//18 log cycle details here if applicable
			bool retVal = false;
			StringBuilder sb = new StringBuilder();
			
			sb.Append(string.Format("{0},{1},{2},{3},{4},{5},{6},", _ctr, DateTime.Now.ToString("yyyyMMdd HHmmss"), 
				((pti.startingCashboxValue + pti.endingCashboxValue) == 0 ? 0 : _bpt.TotalMilliseconds),
				_prt.TotalMilliseconds, txtRecycle.Text, pti.startingCashboxValue, pti.endingCashboxValue));

			sb.Append(string.Format(",{0},{1},{2},{3},{4},{5},,",
				lblSlot01.Content.ToString(),
				lblSlot02.Content.ToString(),
				lblSlot03.Content.ToString(),
				lblSlot04.Content.ToString(),
				lblSlot05.Content.ToString(),
				lblSlot06.Content.ToString()));

			//only return coins that have a value
			for (int i = 0; i < 16; i++)
			{
				if(pti.dumpedCoinQty.Count > i && pti.masterCoinList.Count > i)
				{
					// Only positions with a non-zero coin value get a quantity column.
					if (pti.masterCoinList[i].coinValue > 0)
						sb.Append(string.Format(",{0}", pti.dumpedCoinQty[i]));
				}
			}
			sb.Append(string.Format(",{0}", pti.totalDumpedValue));

			string filename = filepath;

			//10 check if file exists, if not create and title columns
			if (!File.Exists(filename))
			{
				using (StreamWriter sw = File.CreateText(filename))
				{
					try
					{
						// Group titles written above the column header row.
						sw.WriteLine(",,,,,Cashbox Value,,,Magazine Content,,,,,,,,Dumped Coins");

						//create title row
						StringBuilder csvHeader = new StringBuilder();
						csvHeader.Append("Index,Timestamp,Cycle Time,Prime Time,Recycled Coins,Start,End,,Slot1,Slot2,Slot3,Slot4,Slot5,Slot6,,,");

						//only output master coin list entries that have a description
						for (int i = 0; i < 16; i++)
						{
							if (pti.masterCoinList.Count > i)
							{
								// Columns are added for the first 16 descriptions that do not
								// start with ".".
								if (pti.masterCoinList[i].description.Substring(0, 1) != ".")
									csvHeader.Append(string.Format("{0},", pti.masterCoinList[i].description));
							}
						}

						csvHeader.Append("Total Dumped Value");
						csvHeader.Append(",Comms Status, Comms Error Desc");

						sw.WriteLine(csvHeader.ToString());
					}
					catch
					{}
				}
			}
			
			//13 nice and simple add line to file.
			try
			{
				// AppendText creates the file if it is missing. Any exception, such as the file
				// being locked, makes the method return false.
				using (StreamWriter sw = File.AppendText(filename))
				{
					sw.WriteLine(sb.ToString());
				}
				retVal = true;
			}
			catch
			{
				retVal = false;
			}
			return retVal;
		}

		/// <summary>
		/// Writes a comms event row with the timestamp in the second column, followed by blank
		/// fields and then the status and message. The callers pass status 0 for connection events
		/// and -1 for a failed reconnect.
		/// </summary>
		private bool addEventLog(string filename, string content, int commsStatus)
		{
			bool retVal = false;
			try
			{
				using (StreamWriter sw = File.AppendText(filename))
				{
					sw.WriteLine(string.Format(",{2},,,,,,,,,,,,,,,,,,,,,,,,{0},{1}", commsStatus, content, DateTime.Now.ToString("yyyyMMdd HHmmss")));
					}
				retVal = true;
			}
			catch
			{
				retVal = false;
			}
			return retVal;
		}

		private void btnLog_Click(object sender, RoutedEventArgs e)
		{
			openDirectoryDialog();
		}
		#endregion

		/// <summary>
		/// The chosen folder is stored in Properties.Settings.Default.lastPrimeLogFolder and used
		/// by buildNewPrimeFilePath. The Personal folder is the fallback when none is saved.
		/// </summary>
		private void openDirectoryDialog()
		{
			using (System.Windows.Forms.FolderBrowserDialog fbd = new System.Windows.Forms.FolderBrowserDialog())
			{
				//instruct the directory dialog to open to our path
				if(Properties.Settings.Default.lastPrimeLogFolder.Length == 0)
					fbd.SelectedPath = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
				else
					fbd.SelectedPath = Properties.Settings.Default.lastPrimeLogFolder;
				if (fbd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
				{
					//remember the selected folder
					Properties.Settings.Default.lastPrimeLogFolder = fbd.SelectedPath;
				}
			}
		}

		/// <summary>
		/// With append on, it reuses the last file Directory.GetFiles lists for primelog*.csv, or
		/// primelog000.csv if there is none. GetFiles returns full paths, which Path.Combine keeps
		/// as they are. With append off, it names a new file by the count of existing files, so 3
		/// existing files give primelog003.csv.
		/// </summary>
		private string buildNewPrimeFilePath()
		{
			//appendtolast
			string chk = string.Empty;

			if(Properties.Settings.Default.lastPrimeLogFolder.Length == 0)
				chk = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
			else
				chk = Properties.Settings.Default.lastPrimeLogFolder;

			if (radAppendYes.IsChecked.Value)
			{
				if (Directory.GetFiles(chk, "primelog*.csv").Length != 0)
					chk = Path.Combine(chk, Directory.GetFiles(chk, "primelog*.csv")[Directory.GetFiles(chk, "primelog*.csv").Length - 1]);
				else
					chk = Path.Combine(chk, "primelog000.csv");
			}
			else
				chk = Path.Combine(chk, string.Format("primelog{0:D3}.csv", Directory.GetFiles(chk, "primelog*.csv").Length));
			return chk;
		}
	}
}
