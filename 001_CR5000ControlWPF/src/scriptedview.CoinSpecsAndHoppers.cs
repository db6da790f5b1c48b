/*
 * Brings the coin specs, hoppers, cashbox, clock and sorter of a ccTalk device in line with what a
 * scripted test expects, and reports every step through reportDirectProgress. Coin spec work
 * compares the IDs and issue numbers read from the device's 16 positions with .bin files in a
 * folder and with the _scl list. Positions that do not match are deleted and reprogrammed, and the
 * device is reset afterwards. The hopper and cashbox setters purge before they write a zero value.
 * The fit checks prompt the operator and poll device sensors every 200 ms until there are three
 * matching reads, a deadline passes or _bgw is cancelled.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Speech.Synthesis;
using System.Windows;
using Ionic.Zip;
using ccTalk;

namespace CR5000ControlWPF
{
	public partial class scriptedview : Window
	{
		/// <summary>
		/// Compares each of the 16 device positions with the spec list from buildLatestCoinSpecs
		/// and reprograms those whose issue differs. A position matches a spec when its upper-cased
		/// coin ID equals the first six characters of the spec id, which is the upper-cased file
		/// name. Positions with no matching spec are left alone. A single reset follows the loop,
		/// and only if at least one position was reprogrammed, so several changes cost one reset.
		/// </summary>
		private void checkCoinSpecIssues(List<coinSpec> coins, string specFolder)
		{
			bool needsReset = false;
			string coinId = string.Empty;
			int latestBulkDespatch = 0;

			for (int i = 0; i < 16; i++)
			{
				coinId = _cct.getCoinIDComplex(i + 1);
				foreach (coinSpec cs in coins)
				{
					// The break below means only the first spec with a matching six-character
					// prefix is ever used for a position.
					if (coinId.ToUpper() == cs.id.Substring(0, 6))
					{
						// The issue read from the device is compared as an integer with the issue
						// parsed from the file, which is -1 or 0 when the file issue could not be
						// read.
						latestBulkDespatch = _cct.getCombinedCoinIssue(i + 1);
						if (latestBulkDespatch != cs.issue)
						{
							// Reported as not_applicable rather than fail because the position is
							// reprogrammed straight after; the result of updateCoinSpec is not
							// checked here.
							reportDirectProgress(createBGWTaskEntry(string.Format("{0} at incorrect issue ({1} but should be {2})", coinId, latestBulkDespatch, cs.issue), scriptTaskResult.not_applicable, true));
							updateCoinSpec(i + 1, cs.id, specFolder);
							needsReset = true;
						}
						else
						{
							reportDirectProgress(createBGWTaskEntry(string.Format("{0} at latest issue ({1})", coinId, latestBulkDespatch), scriptTaskResult.pass, true));
						}
						break;
					}
				}
			}

			if (needsReset)
			{
				performResetIgnoreResult();
			}
		}

		/// <summary>
		/// Builds one coinSpec per .bin file in folder, keyed by the upper-cased file name and
		/// carrying the issue read from bytes 46 to 50 of that file. When the folder is missing or
		/// holds no .bin files, a failure is reported and an empty list is returned, so callers
		/// then find no spec for any position.
		/// </summary>
		private List<coinSpec> buildLatestCoinSpecs(string folder)
		{
			List<coinSpec> results = new List<coinSpec>();
			if (Directory.Exists(folder))
			{
				if (Directory.GetFiles(folder, "*.bin").Length > 0)
				{
					foreach (string s in Directory.GetFiles(folder, "*.bin"))
					{
						// s is the full path here, not the file name, so this length test applies
						// to the whole path.
						if (s.Length > 11)
						{
							// Files whose name contains "000" anywhere are skipped and are never
							// offered to any position.
							if (Path.GetFileName(s).IndexOf("000") < 0)
							{
								results.Add(new coinSpec(Path.GetFileName(s).ToUpper(), getIssueFromFile(s)));
							}
						}
					}
				}
				else
				{
					reportDirectProgress(createBGWTaskEntry("Unable to check coin specs, coin spec file source folder exists but does not contain binary files", scriptTaskResult.fail, true));
				}
			}
			else
			{
				reportDirectProgress(createBGWTaskEntry("Unable to check coin specs, coin spec file source folder does not exist", scriptTaskResult.fail, true));
			}
			return results;
		}

		/// <summary>
		/// Returns true only if every _scl entry equals the first six characters of some found spec
		/// id. Each missing entry is reported on its own, so all gaps show up in one pass instead
		/// of stopping at the first. An empty _scl gives true.
		/// </summary>
		private bool confirmAllRequiredSpecsFound(List<coinSpec> foundSpecs)
		{
			bool retVal = true;
			for (int j = 0; j < _scl.Length; j++)
			{
				bool thisspecfound = false;
				foreach (coinSpec k in foundSpecs)
				{
					if (k.id.Substring(0, 6) == _scl[j])
					{
						thisspecfound = true;
						break;
					}
				}
				if (!thisspecfound)
				{
					retVal = false;
					reportDirectProgress(createBGWTaskEntry(string.Format("Could not find required coin spec {0}", _scl[j]), scriptTaskResult.fail, true));
				}
			}
			return retVal;
		}

		/// <summary>
		/// Makes the device positions match _scl: entry i must sit at position i + 1, and positions
		/// after the last entry must be empty. Wrong positions are reprogrammed from coins and
		/// surplus positions are deleted. If anything was reprogrammed, the device is reset and the
		/// retail macro is programmed from _rmFileName in _csSourceFolder. Returns true when an
		/// update was needed, whether or not the programming succeeded.
		/// </summary>
		private bool checkCoinSpecsPresent(List<coinSpec> coins, string specFolder)
		{
			reportDirectProgress(createBGWTaskEntry("Begin checking coin specs", scriptTaskResult.not_applicable, true));

			bool needsUpdate = false;
			// One flag per device position, of which only the first _scl.Length are ever set; an
			// _scl with more than 16 entries would index past this array.
			bool[] updateCoin = new bool[16];
			for (int l = 0; l < 16; l++)
			{
				updateCoin[l] = false;
			}
			string retVal = string.Empty;
			for (int i = 0; i < _scl.Length; i++)
			{
				retVal = _cct.getCoinIDComplex(i + 1).ToUpper();
				// The comparison is exact against the upper-cased ID, so _scl entries match only
				// if they are stored in upper case.
				if (retVal != _scl[i])
				{
					updateCoin[i] = true;
					needsUpdate = true;
				}
			}

			string complexResponse = string.Empty;
			// Positions from _scl.Length + 1 to 16 are cleared when their ID does not start with a
			// dot. This happens even when needsUpdate is false, and in that case no reset follows.
			for (int i = _scl.Length; i < 16; i++)
			{
				complexResponse = _cct.getCoinIDComplex(i + 1);
				if (complexResponse.Substring(0, 1) != ".")
				{
					reportDirectProgress(createBGWTaskEntry(string.Format("Deleting coin spec in position {0}", i + 1), scriptTaskResult.not_applicable, true));
					deleteCoinSpec(i + 1);					
				}
			}

			if (needsUpdate)
			{
				reportDirectProgress(createBGWTaskEntry("1 or more Coin Spec(s) will be installed", scriptTaskResult.not_applicable, true));
				for (int i = 0; i < _scl.Length; i++)
				{
					if (updateCoin[i])
					{
						foreach (coinSpec cs in coins)
						{
							if (cs.id.Substring(0, 6) == _scl[i])
							{
								// A failed programming attempt is repeated once and the second
								// result is not checked. An _scl entry with no matching file in
								// coins is passed over without a report.
								if (!updateCoinSpec(i + 1, cs.id, specFolder))
								{
									updateCoinSpec(i + 1, cs.id, specFolder);
								}
								break;
							}
						}
					}
				}
				// The reset comes only after all positions are programmed, and the retail macro is
				// written after that reset.
				performResetIgnoreResult();
				updateRetailMacro(_rmFileName, _csSourceFolder);
			}
			else
			{
				reportDirectProgress(createBGWTaskEntry("All required Coin Specs are installed", scriptTaskResult.pass, true));
			}

			return needsUpdate;
		}

		/// <summary>
		/// Peripheral variant: reads positions 1 to _scl.Length at address addr with getCoinID and
		/// reprograms any that differ from _scl, giving "missing" as the reason. Returns false if
		/// any position was wrong, even when the reprogramming then succeeded.
		/// </summary>
		private bool checkAllSpecsPresent(ccTalk.peripheralAddress addr, List<coinSpec> coins, bool updateIfMissing, string specFolder)
		{
			reportDirectProgress(createBGWTaskEntry(string.Format("Began checking {0} coin specs", getPeripheralDescription(addr)), scriptTaskResult.not_applicable, true));

			bool retVal = true;
			string complexResponse = string.Empty;
			bool found;
			for (int i = 0; i < _scl.Length; i++)
			{	
				complexResponse = _cct.getCoinID((i + 1), addr).ToUpper();
				found = (complexResponse == _scl[i]);

				if (!found)
				{
					retVal = false;
					foreach (coinSpec cs in coins)
					{
						if (cs.id.Substring(0, 6) == _scl[i])
						{
							updateCoinSpec(addr, i + 1, cs.id, specFolder, "missing");
							break;
						}
					}
				}
			}

			reportDirectProgress(createBGWTaskEntry(string.Format("Finished checking {0} coin specs", getPeripheralDescription(addr)), scriptTaskResult.not_applicable, true));

			return retVal;
		}

	    /// <summary>
	    /// Deletes and then reprograms one position of the main device from specFolder and
	    /// coinSpecFileName. Returns false if the delete (after its own retry) or the programming
	    /// fails. The 500 ms pause comes before every delete, so each call takes at least half a
	    /// second.
	    /// </summary>
	    private bool updateCoinSpec(int position, string coinSpecFileName, string specFolder)
		{
			bool retVal = true;
			System.Threading.Thread.Sleep(500);
			if (deleteCoinSpec(position))
			{
				// Programming starts only once the old spec has been deleted; the false argument
				// is passed unchanged to the ccTalk library.
				ccTalk.coinProgrammingResponse cpr = _cct.programCoinSpecNew(Path.Combine(specFolder, coinSpecFileName), position, false);
				if (cpr == ccTalk.coinProgrammingResponse.OK)
				{
					// The report names only the first six characters of the file name, the part
					// used as the coin ID when matching.
					reportDirectProgress(createBGWTaskEntry(string.Format("Programmed coin spec {0}", coinSpecFileName.Substring(0, 6)), scriptTaskResult.pass, true));
				}
				else
				{
					retVal = false;
					// The numeric programming response is turned into readable text by the library
					// lookup table.
					reportDirectProgress(createBGWTaskEntry(string.Format("Failed to program coin spec {0} due to {1}", coinSpecFileName.Substring(0, 6), ccTalk.clsLookUpTable.programmingErrorCode((int)cpr)), scriptTaskResult.fail, true));
				}
			}
			else
			{
				retVal = false;
			}
			return retVal;
		}

		/// <summary>
		/// Runs the same delete-then-program sequence on a peripheral through a new clsCCTalk built
		/// on the shared device with the peripheral's address. Unlike the main-device overload
		/// there is no pause, no delete retry and no return value. Outcomes appear only as progress
		/// entries, which include the reasonForUpdate text.
		/// </summary>
		private void updateCoinSpec(ccTalk.peripheralAddress addr, int position, string coinSpecFileName, string specFolder, string reasonForUpdate)
		{
			ccTalk.clsCCTalk peripheral = new ccTalk.clsCCTalk(_cct.device, (int)addr);
			if (peripheral.deleteCoinSpec(position))
			{
				ccTalk.coinProgrammingResponse cpr = peripheral.programCoinSpecNew(Path.Combine(specFolder, coinSpecFileName), position, false);
				if (cpr == ccTalk.coinProgrammingResponse.OK)
				{
					reportDirectProgress(createBGWTaskEntry(string.Format("Programmed coin spec {0} into {1} as it was {2}", coinSpecFileName.Substring(0, 6), getPeripheralDescription(addr), reasonForUpdate), scriptTaskResult.pass, true));
				}
				else
				{
					reportDirectProgress(createBGWTaskEntry(string.Format("Failed to program coin spec {0} into {1} as it was {2} due to {3}", coinSpecFileName.Substring(0, 6), getPeripheralDescription(addr), reasonForUpdate, ccTalk.clsLookUpTable.programmingErrorCode((int)cpr)), scriptTaskResult.fail, true));
				}
			}
			else
			{
				reportDirectProgress(createBGWTaskEntry(string.Format("Could not delete existing spec in {0} position {1}", getPeripheralDescription(addr), position), scriptTaskResult.fail, true));
			}
		}

		/// <summary>
		/// Programs the given file into position 1 with programCoinSpec, the boolean-returning
		/// call. Success or failure is reported but not returned.
		/// </summary>
		private void updateRetailMacro(string fileName, string specFolder)
		{
		    if (_cct.programCoinSpec(Path.Combine(specFolder, fileName), 1, false))
		    {
		        reportDirectProgress(createBGWTaskEntry("Programmed retail macro as changes to specs have been made", scriptTaskResult.pass, true));
		    }
		    else
		    {
		        reportDirectProgress(createBGWTaskEntry("Failed to program retail macro", scriptTaskResult.fail, true));
		    }
		}

		/// <summary>
		/// Clears positions after the last _scl entry on the peripheral at addr wherever the ID is
		/// not six dots. Returns true if at least one delete succeeded, so false means either
		/// nothing needed deleting or every delete failed. Each delete builds its own clsCCTalk on
		/// the shared device.
		/// </summary>
		private bool deleteAllUnusedSpecs(ccTalk.peripheralAddress addr)
		{
			reportDirectProgress(createBGWTaskEntry(string.Format("Began removing unused {0} coin specs", getPeripheralDescription(addr)), scriptTaskResult.not_applicable, true));

			bool retVal = false;
			for (int i = _scl.Length; i < 16; i++)
			{
				if (_cct.getCoinID(i + 1, addr) != "......")
				{
					if (new ccTalk.clsCCTalk(_cct.device, (int)addr).deleteCoinSpec(i + 1))
					{
						retVal = true;
					}
				}
			}

			reportDirectProgress(createBGWTaskEntry(string.Format("Finished removing unused {0} coin specs", getPeripheralDescription(addr)), scriptTaskResult.not_applicable, true));

			return retVal;
		}

		/// <summary>
		/// Deletes the spec at a one-based position on the main device and recovers once from a
		/// failure. After 500 ms the connection is reinitialised by initCCTalk, and a poll must be
		/// acknowledged before the single retry. If the poll fails, no retry is made and false is
		/// returned.
		/// </summary>
		private bool deleteCoinSpec(int CoinID)
		{
			bool retVal = false;
			if (_cct.deleteCoinSpec(CoinID))
			{
				retVal = true;
			}
			else
			{
				reportDirectProgress(createBGWTaskEntry(string.Format("Could not delete existing spec in position {0} at first attempt. Try again.", CoinID), scriptTaskResult.not_applicable, true));
				System.Threading.Thread.Sleep(500);
				initCCTalk();
				if (_cct.sendPoll())
				{
					reportDirectProgress(createBGWTaskEntry("ACK received from Poll, comms good", scriptTaskResult.pass, true));
					if (_cct.deleteCoinSpec(CoinID))
					{
						retVal = true;
					}
					else
					{
						reportDirectProgress(createBGWTaskEntry(string.Format("Could not delete existing spec in position {0}", CoinID), scriptTaskResult.fail, true));
					}
				}
				else
				{
					reportDirectProgress(createBGWTaskEntry("NACK received from Poll, comms failed", scriptTaskResult.fail, true));
				}
			}
			return retVal;
		}

		/// <summary>
		/// Reads the issue number stored as five ASCII characters at byte offsets 46 to 50 of a
		/// spec file; for example, bytes spelling "00012" give 12. Files of 50 bytes or fewer
		/// return -1. Five characters that do not parse give 0, because int.TryParse sets its out
		/// value to 0 on failure.
		/// </summary>
		private int getIssueFromFile(string filepath)
		{
			int retVal = -1;
			string issue = string.Empty;
			byte[] coinspec;
			coinspec = File.ReadAllBytes(filepath);
			// A length over 50 guarantees that index 50 exists, so the loop always yields exactly
			// five characters and the length check below passes.
			if (coinspec.Length > 50)
			{
				for (int i = 46; i < 51; i++)
				{
					issue = issue + (char)coinspec[i];
				}
			}
			if (issue.Length == 5)
			{
				int.TryParse(issue, out retVal);
			}
			return retVal;
		}

		/// <summary>
		/// Hopper numbers go through getPeripheralFromHopperID, so any number outside 1 to 4 reads
		/// hopper 1. The ID is returned as the library gives it and is shown only when
		/// displayResult is true.
		/// </summary>
		private string readHopperCoinID(int hopperID, bool displayResult = true)
		{
			string retVal = _cct.getPeripheralHopperExtendedCoinID(this.getPeripheralFromHopperID(hopperID));
			if (displayResult)
			{
				reportDirectProgress(createBGWTaskEntry(string.Format("Hopper {0} Coin ID: {1}", hopperID, retVal), scriptTaskResult.not_applicable, true));
			}
			return retVal;
		}

		private bool setHopperCoinID(int hopperID, string coinID, bool displayResult = true)
		{
			bool retVal = _cct.setHopperCoinID(this.getPeripheralFromHopperID(hopperID), coinID);
			if (displayResult)
			{
				if (retVal)
				{
					reportDirectProgress(createBGWTaskEntry(string.Format("Hopper {0} coin ID set to {1}", hopperID, coinID), scriptTaskResult.pass, true));
				}
				else
				{
					reportDirectProgress(createBGWTaskEntry(string.Format("Failed to set hopper {0} coin ID to {1}", hopperID, coinID), scriptTaskResult.fail, true));
				}
			}
			return retVal;
		}

		/// <summary>
		/// Unlike the coin ID calls, this one passes the hopper number to the library directly,
		/// without mapping it to a peripheral type.
		/// </summary>
		private int readHopperBalance(int hopperID, bool displayResult = true)
		{
			int retVal = _cct.getHopperBalance(hopperID);
			if (displayResult)
			{
				reportDirectProgress(createBGWTaskEntry(string.Format("Hopper {0} Balance: {1}", hopperID, retVal), scriptTaskResult.not_applicable, true));
			}
			return retVal;
		}

		/// <summary>
		/// Writes a hopper's balance. A zero target with a current balance above zero first purges
		/// the hopper, then waits for the transfer chamber to start and to stop within
		/// __PURGE_CASHBOX_TIMEOUT. If the purge cannot start or does not finish, nothing is
		/// written and false is returned. For example, setting 0 on a hopper reading 12 purges
		/// first, while setting 5 writes 5 at once.
		/// </summary>
		private bool setHopperBalance(int hopperID, int balance, bool displayResult = true)
		{
			bool retVal = false;
			bool hopperReady = true;
			if (balance == 0) 
			{
				// send purge, wait till complete
				int currentBalance = _cct.getHopperBalance(hopperID);
				if (currentBalance > 0)
				{
					// The message shows the current balance that was found, not the target.
					reportDirectProgress(createBGWTaskEntry(string.Format("Hopper {0} balance set to {1}. Purging as precaution.", hopperID, currentBalance), scriptTaskResult.not_applicable, true));
					if (_cct.purgeHopper(hopperID))
					{
						if (hopperReady)
						{
							hopperReady = waitForTransferChamberToStart();
						}
						if (hopperReady)
						{
							// The hopper purge uses the same timeout as the cashbox purge.
							hopperReady = waitForTransferChamberToStop(__PURGE_CASHBOX_TIMEOUT);
							if (!hopperReady)
							{
								reportDirectProgress(createBGWTaskEntry(string.Format("Hopper {0} failed to purge.", hopperID), scriptTaskResult.fail, true));
							}
						}
					}
					else
					{
						reportDirectProgress(createBGWTaskEntry(string.Format("Hopper {0} failed to begin purge.", hopperID), scriptTaskResult.fail, true));
						hopperReady = false;
					}
				}
			}
			if (hopperReady)
			{
				retVal = _cct.setHopperBalance(hopperID, balance);
				if (displayResult)
				{
					if (retVal)
					{
						reportDirectProgress(createBGWTaskEntry(string.Format("Hopper {0} balance set to {1}", hopperID, balance), scriptTaskResult.pass, true));
					}
					else
					{
						reportDirectProgress(createBGWTaskEntry(string.Format("Failed to set hopper {0} balance to {1}", hopperID, balance), scriptTaskResult.fail, true));
					}
				}
			}
			return retVal;
		}

		/// <summary>
		/// Maps hopper numbers 1 to 4 to their peripheral types. Every other number, including 0
		/// and negatives, falls back to HOPPER_1, so the initial All value is never returned.
		/// </summary>
		private ccTalk.peripheralTypes getPeripheralFromHopperID(int hopperID)
		{
			ccTalk.peripheralTypes retVal = ccTalk.peripheralTypes.All;
			switch (hopperID)
			{
				case 1:
					retVal = ccTalk.peripheralTypes.HOPPER_1;
					break;
				case 2:
					retVal = ccTalk.peripheralTypes.HOPPER_2;
					break;
				case 3:
					retVal = ccTalk.peripheralTypes.HOPPER_3;
					break;
				case 4:
					retVal = ccTalk.peripheralTypes.HOPPER_4;
					break;
				default:
					retVal = ccTalk.peripheralTypes.HOPPER_1;
					break;
			}
			return retVal;
		}

		private int readCashboxValue(bool displayResult = true)
		{
			int retVal = _cct.getCashboxValue();
			if (displayResult)
			{
				reportDirectProgress(createBGWTaskEntry(string.Format("Cashbox total value: {0}", retVal), scriptTaskResult.not_applicable, true));
			}
			return retVal;
		}

		/// <summary>
		/// Cashbox counterpart of setHopperBalance. A zero target with a positive current value
		/// purges the cashbox and waits for the transfer chamber to start and stop before writing.
		/// A failed or unfinished purge leaves the value unwritten and returns false.
		/// </summary>
		private bool setCashboxValue(int value, bool displayResult = true)
		{
			bool retVal = false;
			bool cashboxReady = true;
			if (value == 0) 
			{
				int currentCashboxValue = _cct.getCashboxValue();
				if (currentCashboxValue > 0)
				{
					reportDirectProgress(createBGWTaskEntry(string.Format("Cashbox value set to {0}. Purging as precaution.", currentCashboxValue), scriptTaskResult.not_applicable, true));
					if (_cct.purgeCashbox())
					{
						if (cashboxReady)
						{
							cashboxReady = waitForTransferChamberToStart();
						}
						if (cashboxReady)
						{
							cashboxReady = waitForTransferChamberToStop(__PURGE_CASHBOX_TIMEOUT);
							if (!cashboxReady)
							{
								reportDirectProgress(createBGWTaskEntry("Cashbox failed to purge.", scriptTaskResult.fail, true));
							}
						}
					}
					else
					{
						reportDirectProgress(createBGWTaskEntry("Cashbox failed to begin purge.", scriptTaskResult.fail, true));
						cashboxReady = false;
					}
				}
			}
			if (cashboxReady)
			{
				retVal = _cct.setCashboxValue(value);
				if (displayResult)
				{
					if (retVal)
					{
						reportDirectProgress(createBGWTaskEntry(string.Format("Cashbox value set to {0}", value), scriptTaskResult.pass, true));
					}
					else
					{
						reportDirectProgress(createBGWTaskEntry(string.Format("Failed to set cashbox value to {0}", value), scriptTaskResult.fail, true));
					}
				}
			}
			return retVal;
		}

		/// <summary>
		/// Shows the clock as day, abbreviated month and year with 24-hour time, only when
		/// displayResult is true.
		/// </summary>
		private DateTime readRealTimeClock(bool displayResult = true)
		{
			DateTime retVal = _cct.getRealTimeClock();
			if (displayResult)
			{
				reportDirectProgress(createBGWTaskEntry(string.Format("RTC: {0}", retVal.ToString("dd-MMM-yyyy HH:mm:ss")), scriptTaskResult.not_applicable, true));
			}
			return retVal;
		}

		/// <summary>
		/// Reads the clock as raw seconds counted from 1970-01-01 and converts them to a date. A
		/// value of zero or below counts as a failed read. The HID devices seen by the host are
		/// then logged if _logResults is set, the device is reinitialised with initDevice(false),
		/// and the clock is read once more. After the retry only exactly zero is reported as a
		/// failure, and the converted date is returned either way, so zero yields 1970-01-01.
		/// </summary>
		private DateTime readRealTimeClockModified()
		{
			int seconds = _cct.getRealTimeClockRaw();
			// The DateTime has unspecified kind, so no time zone conversion is applied to the
			// device value.
			DateTime retVal = new DateTime(1970, 1, 1, 0, 0, 0).AddSeconds(seconds);
			if (seconds > 0)
			{
				reportDirectProgress(createBGWTaskEntry(string.Format("RTC: {0}", retVal.ToString("dd-MMM-yyyy HH:mm:ss")), scriptTaskResult.not_applicable, true));
			}
			else
			{
				reportDirectProgress(createBGWTaskEntry("Failed to read RTC", scriptTaskResult.fail, true));
				if (_logResults)
				{
					string logComment = "Device Comms Failure Suspected\n\n";
					// Manufacturer, product, serial number, PID, VID and path are recorded for
					// each device, so the log shows what was connected when the read failed.
					HID.HIDDeviceInfo[] hdi = HID.HIDBrowseDevices.BrowseAll().ToArray();
					foreach (HID.HIDDeviceInfo h in hdi)
					{
						logComment += string.Format("HID Device Report\nManufacturer: {0}\nProduct: {1}\nSerial Number: {2}\nPID: {3:X4} VID: {4:X4}\nPath: {5}\n\n", h.Manufacturer, h.Product, h.SerialNumber, h.PID, h.VID, h.Path);
					}
					addResultToLogFile(logComment);
				}
				initDevice(false);
				seconds = _cct.getRealTimeClockRaw();
				retVal = new DateTime(1970, 1, 1, 0, 0, 0).AddSeconds(seconds);
				if (seconds == 0)
				{
					reportDirectProgress(createBGWTaskEntry("Failed to read RTC after retry", scriptTaskResult.fail, true));
				}
			}
			return retVal;
		}

		/// <summary>
		/// Asks the operator to confirm the hopper count, then blocks, checking every 200 ms, until
		/// other code clears _wdog or LimitInSeconds pass. The result depends only on whether _wdog
		/// was cleared; the hoppers themselves are not read here.
		/// </summary>
		private void performHopperFitCheck(int NumberOfHoppers, int LimitInSeconds)
		{
			if (NumberOfHoppers == 1)
				reportDirectProgress(new statusMessage(interactiveMessageType.SHOWWITHBUTTON, "Ensure 1 Hopper is fitted to the system", true, "IX:"));
			else
				reportDirectProgress(new statusMessage(interactiveMessageType.SHOWWITHBUTTON, String.Format("Ensure {0} Hoppers are fitted to the system", NumberOfHoppers), true, "IX:"));

			// Setting _wdog first is what makes the loop wait; if it were still false, the loop
			// would end after one 200 ms sleep.
			_wdog = true;
			DateTime finishTime = DateTime.Now.AddSeconds(LimitInSeconds);
			do
			{
				System.Threading.Thread.Sleep(200);
			} while (_wdog && DateTime.Now < finishTime);
			reportDirectProgress(new statusMessage(interactiveMessageType.HIDE, "", true, "IX:"));

			if (!_wdog)
				reportDirectProgress(createBGWTaskEntry("User has confirmed the number of hoppers are correct", scriptTaskResult.pass, true));
			else
				reportDirectProgress(createBGWTaskEntry("User could not confirm the number of hoppers within 2 minutes", scriptTaskResult.fail, true));
		}

		/// <summary>
		/// Counts how many of hoppers 1 to 4 report as fitted and passes only on an exact match
		/// with NumberOfHoppers, so more hoppers than expected also fails.
		/// </summary>
		private void performHopperFitCheckAuto(int NumberOfHoppers)
		{
			int hoppersFitted = 0;
			if (_cct.isPeripheralDeviceFitted(ccTalk.peripheralTypes.HOPPER_1))
				hoppersFitted++;
			if (_cct.isPeripheralDeviceFitted(ccTalk.peripheralTypes.HOPPER_2))
				hoppersFitted++;
			if (_cct.isPeripheralDeviceFitted(ccTalk.peripheralTypes.HOPPER_3))
				hoppersFitted++;
			if (_cct.isPeripheralDeviceFitted(ccTalk.peripheralTypes.HOPPER_4))
				hoppersFitted++;
			if (NumberOfHoppers == hoppersFitted)
				reportDirectProgress(createBGWTaskEntry(String.Format("Correct number of hoppers fitted ({0})", NumberOfHoppers), scriptTaskResult.pass, true));
			else
				reportDirectProgress(createBGWTaskEntry(String.Format("{0} should be fitted, but only {1} are fitted", NumberOfHoppers, hoppersFitted), scriptTaskResult.fail, true));
		}

		/// <summary>
		/// Tests the sorter-module sensor. The operator removes the module, then the code waits
		/// until checkDevicePresent turns false (reported as the reset button press), up to 5 s for
		/// the device to answer again, for its reset to finish, and for the module to read as
		/// fitted within 30 s. LimitInSeconds above zero gives countdown prompts and deadlines;
		/// zero waits until the condition is met or _bgw is cancelled. taskResult is the inverse of
		/// the wait result, so false means the step succeeded.
		/// </summary>
		private void performSorterSeatCheck(int LimitInSeconds)
		{
			bool taskResult = false;

			reportDirectProgress(createBGWTaskEntry("Performing sorter module fitment check...", scriptTaskResult.not_applicable, true));
			if (LimitInSeconds > 0)
				reportDirectProgress(new statusMessage(interactiveMessageType.SHOWWITHOUTBUTTON, "Release Sorter Module000", true, "IX:"));
			else
				reportDirectProgress(new statusMessage(interactiveMessageType.SHOWWITHBUTTON, "Release Sorter Module", true, "IX:"));
			taskResult = !waitForSorterSeat(false, LimitInSeconds, (LimitInSeconds > 0), "Release Sorter Module");
			reportDirectProgress(new statusMessage(interactiveMessageType.HIDE, "", true, "IX:"));

			if (!taskResult)
			{
				// pass should be returned as fail because the sorter was removed so it is established the opto is present and the sorter is active
				bool tmpPass = false;
				if (LimitInSeconds > 0)
				{
					DateTime finishTime = DateTime.Now.AddSeconds(LimitInSeconds);
					do
					{
						// Remaining time is truncated to whole seconds and padded to three digits,
						// so 27.8 seconds shows as 027.
						reportDirectProgress(new statusMessage(interactiveMessageType.SHOWWITHOUTBUTTON, String.Format("Lock Sorter Module and press Reset Button{0:D3}", (int)(finishTime - DateTime.Now).TotalSeconds), true, "IX:"));
						System.Threading.Thread.Sleep(200);
						// The loop runs while the device still answers and ends when
						// checkDevicePresent returns false, on cancellation or at the deadline.
						tmpPass = checkDevicePresent(true);
					} while (tmpPass && !_bgw.CancellationPending && DateTime.Now < finishTime);
				}
				else
				{
					reportDirectProgress(new statusMessage(interactiveMessageType.SHOWWITHBUTTON, "Lock Sorter Module and press Reset Button", true, "IX:"));
					do
					{
						System.Threading.Thread.Sleep(200);
						tmpPass = checkDevicePresent(true);
					} while (tmpPass && !_bgw.CancellationPending);
				}
				// If the device still answered when the loop ended, through timeout or
				// cancellation, nothing more is reported and the method returns.
				if (!tmpPass)
				{
					reportDirectProgress(createBGWTaskEntry("Reset button has been pressed", scriptTaskResult.not_applicable, true));

					reportDirectProgress(new statusMessage(interactiveMessageType.SHOWWITHOUTBUTTON, "Waiting for Reset and Initialise000", true, "IX:"));
					// A fixed 5 second window for the device to answer again, whatever
					// LimitInSeconds is.
					DateTime finishTime = DateTime.Now.AddSeconds(5);
					do
					{
						System.Threading.Thread.Sleep(200);
						tmpPass = checkDevicePresent(true);
					} while (!tmpPass && !_bgw.CancellationPending && DateTime.Now < finishTime);

					if (tmpPass)
					{
						reportDirectProgress(createBGWTaskEntry("Waiting for reset to complete", scriptTaskResult.not_applicable, true));
						waitForResetIgnoreResult();

						// This wait has a fixed 30 second limit and no countdown prompt.
						taskResult = !waitForSorterSeat(true, 30, false);
						if (!taskResult)
						{
							reportDirectProgress(createBGWTaskEntry("Sorter has been refitted", scriptTaskResult.pass, true));
						}
						else
						{
							reportDirectProgress(createBGWTaskEntry("Sorter could not be detected", scriptTaskResult.fail, true));
						}
						reportDirectProgress(new statusMessage(interactiveMessageType.HIDE, "", true, "IX:"));
					}
				}
			}
		}

		/// <summary>
		/// Polls the sorter-module opto every 200 ms until it has matched isFitted three times, the
		/// deadline passes or _bgw is cancelled; a LimitInSeconds of zero or below removes the
		/// deadline. The matching reads need not be consecutive. The verdict comes from the last
		/// read alone, so a timeout after two matches still passes if the final read matched.
		/// Returns true on a pass.
		/// </summary>
		private bool waitForSorterSeat(bool isFitted, int LimitInSeconds, bool isActiveTimer, string message = "")
		{
			bool retVal = true;
			int readsGood = 0;
			ccTalkOptoStates readResult = null;
			if (LimitInSeconds > 0)
			{
				DateTime finishTime = DateTime.Now.AddSeconds(LimitInSeconds);
				do
				{
					if (isActiveTimer)
						reportDirectProgress(new statusMessage(interactiveMessageType.SHOWWITHOUTBUTTON, String.Format("{0}{1:D3}", message, (int)(finishTime - DateTime.Now).TotalSeconds), true, "IX:"));
					System.Threading.Thread.Sleep(200);
					readResult = _cct.requestOptoStates();
					// readResult is always set before the check below, because the do loop runs at
					// least once.
					if (readResult.sortModuleFittedOpto == isFitted)
						readsGood++;
				} while (readsGood < 3 && !_bgw.CancellationPending && DateTime.Now < finishTime);
                if (readResult.sortModuleFittedOpto == isFitted)
                    reportDirectProgress(createBGWTaskEntry((isFitted? "Sorter Module fitting detected" : "Sorter Module removal detected"), scriptTaskResult.pass, true));
                else
                {
                    reportDirectProgress(createBGWTaskEntry((isFitted ? "Failed to detect sorter module fitting" : "Failed to detect sorter module removal"), scriptTaskResult.fail, true));
                    retVal = false;
                }
			}
			else
			{
				do
				{
					System.Threading.Thread.Sleep(200);
					readResult = _cct.requestOptoStates();
					if (readResult.sortModuleFittedOpto == isFitted)
						readsGood++;
				} while (readsGood < 3 && !_bgw.CancellationPending);
                if (readResult.sortModuleFittedOpto == isFitted)
                    reportDirectProgress(createBGWTaskEntry((isFitted ? "Sorter Module fitting detected" : "Sorter Module removal detected"), scriptTaskResult.pass, true));
                else
                {
                    reportDirectProgress(createBGWTaskEntry((isFitted ? "Failed to detect sorter module fitting" : "Failed to detect sorter module removal"), scriptTaskResult.fail, true));
                    retVal = false;
                }
			}
			return retVal;
		}

		/// <summary>
		/// Asks the operator to lift the hopper bar and then close it, waiting each time through
		/// waitForHopperBar, and then waits for the device reset with waitForResetIgnoreResult. The
		/// close step and the reset wait run only if the lift was detected. The close result is
		/// reported by waitForHopperBar but not acted on here.
		/// </summary>
		private void performHopperBarCheck(int LimitInSeconds)
		{
			bool taskResult = false;

			reportDirectProgress(createBGWTaskEntry("Performing hopper bar check...", scriptTaskResult.not_applicable, true));
			if (LimitInSeconds > 0)
				reportDirectProgress(new statusMessage(interactiveMessageType.SHOWWITHOUTBUTTON, "Lift Hopper Bar000", true, "IX:"));
			else
				reportDirectProgress(new statusMessage(interactiveMessageType.SHOWWITHBUTTON, "Lift Hopper Bar", true, "IX:"));
			taskResult = !waitForHopperBar(true, LimitInSeconds, (LimitInSeconds > 0), "Lift Hopper Bar");
			reportDirectProgress(new statusMessage(interactiveMessageType.HIDE, "", true, "IX:"));

			if (!taskResult)
			{
				if (LimitInSeconds > 0)
					reportDirectProgress(new statusMessage(interactiveMessageType.SHOWWITHOUTBUTTON, String.Format("Close Hopper Bar{0:D3}", LimitInSeconds), true, "IX:"));
				else
					reportDirectProgress(new statusMessage(interactiveMessageType.SHOWWITHBUTTON, "Close Hopper Bar", true, "IX:"));
				taskResult = !waitForHopperBar(false, LimitInSeconds, (LimitInSeconds > 0), "Close Hopper Bar");

				reportDirectProgress(new statusMessage(interactiveMessageType.SHOWWITHOUTBUTTON, "Waiting for Reset and Initialise000", true, "IX:"));
				waitForResetIgnoreResult();
				reportDirectProgress(new statusMessage(interactiveMessageType.HIDE, "", true, "IX:"));
			}
		}

		/// <summary>
		/// Applies the waitForSorterSeat polling rule to the hopperRetainerBar input: three
		/// matching reads at 200 ms intervals, an optional deadline, cancellation, and a verdict
		/// from the last read. Here the timed and untimed branches share one verdict check.
		/// </summary>
		private bool waitForHopperBar(bool isOpen, int LimitInSeconds, bool isActiveTimer, string message = "")
		{
			bool retVal = true;
			int readsGood = 0;
			ccTalkInputStates readResult = null;
			if (LimitInSeconds > 0)
			{
				DateTime finishTime = DateTime.Now.AddSeconds(LimitInSeconds);
				do
				{
					if (isActiveTimer)
						reportDirectProgress(new statusMessage(interactiveMessageType.SHOWWITHOUTBUTTON, String.Format("{0}{1:D3}", message, (int)(finishTime - DateTime.Now).TotalSeconds), true, "IX:"));
					System.Threading.Thread.Sleep(200);
					readResult = _cct.requestInputStates();
					if (readResult.hopperRetainerBar == isOpen)
						readsGood++;
				} while (readsGood < 3 && !_bgw.CancellationPending && DateTime.Now < finishTime);
			}
			else
			{
				do
				{
					System.Threading.Thread.Sleep(200);
					readResult = _cct.requestInputStates();
					if (readResult.hopperRetainerBar == isOpen)
						readsGood++;
				} while (readsGood < 3 && !_bgw.CancellationPending);
			}
            if (readResult.hopperRetainerBar == isOpen)
                reportDirectProgress(createBGWTaskEntry((isOpen ? "User hopper bar open detected" : "User hopper bar close detected"), scriptTaskResult.pass, true));
            else 
            {
                reportDirectProgress(createBGWTaskEntry((isOpen ? "Failed to detect user hopper bar open" : "Failed to detect user hopper bar close"), scriptTaskResult.fail, true));
                retVal = false;
            }
			return retVal;
		}

		/// <summary>
		/// Runs the same lift-then-close sequence as performHopperBarCheck for the hopper chute
		/// cover. After the close it starts a reset itself with performResetIgnoreResult rather
		/// than waiting for one.
		/// </summary>
		private void performHopperChuteCoverCheck(int LimitInSeconds)
		{
			bool result = false;

			reportDirectProgress(createBGWTaskEntry("Performing hopper chute cover check...", scriptTaskResult.not_applicable, true));
			if (LimitInSeconds > 0)
				reportDirectProgress(new statusMessage(interactiveMessageType.SHOWWITHOUTBUTTON, "Lift Hopper Chute Cover000", true, "IX:"));
			else
				reportDirectProgress(new statusMessage(interactiveMessageType.SHOWWITHBUTTON, "Lift Hopper Chute Cover", true, "IX:"));
			result = !waitForHopperChuteCover(true, LimitInSeconds, (LimitInSeconds > 0), "Lift Hopper Chute Cover");
			reportDirectProgress(new statusMessage(interactiveMessageType.HIDE, "", true, "IX:"));

			if (!result)
			{
				if (LimitInSeconds > 0)
					reportDirectProgress(new statusMessage(interactiveMessageType.SHOWWITHOUTBUTTON, "Close Hopper Chute Cover000", true, "IX:"));
				else
					reportDirectProgress(new statusMessage(interactiveMessageType.SHOWWITHBUTTON, "Close Hopper Chute Cover", true, "IX:"));
				result = !waitForHopperChuteCover(false, LimitInSeconds, (LimitInSeconds > 0), "Close Hopper Chute Cover");
				reportDirectProgress(new statusMessage(interactiveMessageType.SHOWWITHOUTBUTTON, "Waiting for Reset and Initialise000", true, "IX:"));
				performResetIgnoreResult();
				reportDirectProgress(new statusMessage(interactiveMessageType.HIDE, "", true, "IX:"));
			}
		}

		/// <summary>
		/// Polls the hopperChuteCover input with the same three-match, last-read rule as
		/// waitForHopperBar.
		/// </summary>
		private bool waitForHopperChuteCover(bool isOpen, int LimitInSeconds, bool isActiveTimer, string message = "")
		{
			bool retVal = true;
			int readsGood = 0;
			ccTalkInputStates readResult = null;
			if (LimitInSeconds > 0)
			{
				DateTime finishTime = DateTime.Now.AddSeconds(LimitInSeconds);
				do
				{
					if (isActiveTimer)
						reportDirectProgress(new statusMessage(interactiveMessageType.SHOWWITHOUTBUTTON, String.Format("{0}{1:D3}", message, (int)(finishTime - DateTime.Now).TotalSeconds), true, "IX:"));
					System.Threading.Thread.Sleep(200);
					readResult = _cct.requestInputStates();
					if (readResult.hopperChuteCover == isOpen)
						readsGood++;
				} while (readsGood < 3 && !_bgw.CancellationPending && DateTime.Now < finishTime);
			}
			else
			{
				do
				{
					System.Threading.Thread.Sleep(200);
					readResult = _cct.requestInputStates();
					if (readResult.hopperChuteCover == isOpen)
						readsGood++;
				} while (readsGood < 3 && !_bgw.CancellationPending);
			}
            if (readResult.hopperChuteCover == isOpen)
                reportDirectProgress(createBGWTaskEntry((isOpen ? "User hopper cover chute open detected" : "User hopper cover chute close detected"), scriptTaskResult.pass, true));
            else
            {
                reportDirectProgress(createBGWTaskEntry((isOpen ? "Failed to detect user hopper cover chute open" : "Failed to detect user hopper cover chute close"), scriptTaskResult.fail, true));
                retVal = false;
            }
			return retVal;
		}

		/// <summary>
		/// Runs a coin insertion test. It sets the device clock, sums the expected total from _ttt,
		/// clears the money counter and calls modifyInhibitStatus with true. It then waits for
		/// processing to start and for the money, calls modifyInhibitStatus with false, waits for
		/// processing to end and checks the coins against coinList. Each step runs only if all
		/// earlier ones succeeded. The cashbox unknown-coin count is compared before and after
		/// regardless, and any increase fails the test.
		/// </summary>
		private bool testMoneyIn(string[] coinList)
		{
			bool retVal = true;

			int tmpValue;
			int txValue = 0;
			// Seconds since 1970-01-01 in UTC, truncated to an unsigned whole number.
			_cct.setRealTimeClock((uint)DateTime.UtcNow.Subtract(new DateTime(1970, 1, 1, 0, 0, 0)).TotalSeconds);
			reportDirectProgress(createBGWTaskEntry("Real Time Clock has been set", scriptTaskResult.not_applicable, true));
			// Read before anything else, so coins already in the cashbox do not count against this
			// test.
			int initialUnknownCoins = ReadUnknownCashboxCoins();

			foreach (transactionTest tt in _ttt)
			{
				// The expected total is value times quantity per entry; for example, entries of
				// 100 × 3 and 50 × 2 give 400.
				tmpValue = tt.coinValue * tt.coinQuantity;
				txValue += tmpValue;
			}

			retVal = clearMoneyCounter(true);
			if (retVal)
			{
				if (!modifyInhibitStatus(true, true))
				{
					// On this failure path the transaction display is updated with the expected
					// total and then shown.
					reportDirectProgress(new statusMessage(transactionMessageType.UPDATE, txValue, 0));
					reportDirectProgress(new statusMessage(transactionMessageType.SHOW, 0, 0));
					retVal = false;
				}
			}
			if (retVal)
			{
				retVal = waitForInProcessToStart(txValue);
			}
			if (retVal)
			{
				retVal = waitForMoneyIn(txValue, _ttt.Count);
			}
			if (retVal)
			{
				if (!modifyInhibitStatus(false, true))
				{
					retVal = false;
				}
			}
			if (retVal)
			{
				retVal = waitForInProcessToComplete();
			}
			if (retVal)
			{
				retVal = verifyCorrectCoinsInserted(txValue, coinList);
			}
			// Checked even when an earlier step failed. Only the message wording changes between
			// one new unknown coin and several.
			int finalUnknownCoins = ReadUnknownCashboxCoins();
			if (finalUnknownCoins > initialUnknownCoins)
			{
				retVal = false;
				if (finalUnknownCoins - initialUnknownCoins == 1)
					reportDirectProgress(createBGWTaskEntry(String.Format("{0} new unknown coin in cashbox. Transfer Chamber denominator problem.", finalUnknownCoins - initialUnknownCoins), scriptTaskResult.fail, true));
				else
					reportDirectProgress(createBGWTaskEntry(String.Format("{0} new unknown coins in cashbox. Transfer Chamber denominator problem.", finalUnknownCoins - initialUnknownCoins), scriptTaskResult.fail, true));
			}

			return retVal;
		}
	}
}
