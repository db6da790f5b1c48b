/*
 * Runs the recycler's money-out test and its coin-counting checks over the _cct ccTalk link, along
 * with the polling helpers that the test scripts use to wait on device states. testMoneyOut
 * predicts the payout by reading the cashbox magazine and the hopper balances, requests that value
 * and waits for it. It then compares the per-type out counters with the prediction, and purges the
 * cashbox when the predicted value differs from the scripted request. The shared _ttt list holds
 * the scripted transactions, and its entries collect accepted quantities. The wait helpers poll
 * getActivityRegister on a fixed sleep until a flag changes or a deadline passes, blocking the
 * calling thread; most also stop on a fault and report their outcome.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Threading;

using System.Windows.Resources;
using System.Net.Sockets;
using System.IO;
using System.Reflection;
using System.Threading;

using ccTalk;
using SDD_Interfaces;


namespace CR5000ControlWPF
{
    public partial class scriptedview : Window
    {
        /// <summary>
        /// Reads the number of unknown coins held in the cashbox
        /// </summary>
        /// <returns></returns>
        private int ReadUnknownCashboxCoins()
        {
            // The count comes from the cashbox audit block with display turned off, so only the
            // summary line below is reported.
            int count = readAuditCounter((int)auditCode.cashbox_counts, (int)auditCounterCashbox.unknownCoins, false);
            reportDirectProgress(createBGWTaskEntry(String.Format("{0} unknown coins in cashbox", count), scriptTaskResult.not_applicable, true));
            return count;
        }

        /// <summary>
        /// Builds one wildcard entry per distinct five-character coin-ID prefix, in first-seen
        /// order, and skips empty slots. Each entry's ID is the upper-cased prefix plus "*", and
        /// its value comes from the first full ID seen with that prefix. Its expected quantity
        /// starts at zero so verifyCorrectCoinsDispensed can add the counted coins into it.
        /// Example: "AB100A" and "AB100B" collapse into one "AB100*" entry valued 100.
        /// </summary>
        private List<transactionTest> GetAsteriskedCoinList(string[] MintedCoinList)
        {
            bool _found = false;
            List<transactionTest> _astlist = new List<transactionTest>();

            foreach (string _t in MintedCoinList)
            {
                if (_t.Length.Equals(0))
                {
                    continue;
                }

                _found = false;
                foreach (transactionTest _atest in _astlist)
                {
                    if (_t.Substring(0, 5) == _atest.coinID.Substring(0, 5))
                    {
                        _found = true;
                        break;
                    }
                }

                if (!_found)
                {
                    _astlist.Add(new transactionTest(String.Format("{0}*", _t.Substring(0, 5).ToUpper()), convertCoinIDToValue(_t), 0));
                }
            }

            return _astlist;
        }

        /// <summary>
        /// Predicts the payout from the coins in the cashbox magazine and the fitted hoppers, pays
        /// it out, checks it and returns the outcome. Each stage is guarded by dispensingCoins, so
        /// the first failure skips every later stage and the method returns false. coinList
        /// supplies the labels for cashbox counter slots 1 to 16 in the purge report.
        /// </summary>
        private bool testMoneyOut(string[] coinList)
        {
            bool dispensingCoins = true;
            int _trequest = 0;
            int _tresult = 0;

            // Holds slots 1 to 16 of the master coin list, trimmed and upper-cased. Array index s
            // is coin position s+1, which is why magazine entries t are read as MintedCoinList[t -
            // 1].
            string[] MintedCoinList = new string[16];
            for (int s = 0; s < 16; s++)
            {
                MintedCoinList[s] = _cct.requestMasterCoinListID(s + 1).Trim().ToUpper();
            }

            // Wildcard entries start at zero dispensedQuantity; the magazine and hopper reads
            // below add their predicted coin counts to them.
            List<transactionTest> _astlist = GetAsteriskedCoinList(MintedCoinList);


            // _trequest is the value the script asked for, the sum of value times quantity over
            // _ttt. It does not set the payout; it is only compared with the predicted payout
            // later to decide whether a purge runs.
            foreach (transactionTest _t in _ttt)
            {
                _trequest += (_t.coinValue * _t.coinQuantity);
            }

            // The clock is given whole seconds since the Unix epoch in UTC, truncated to uint.
            _cct.setRealTimeClock((uint)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0)).TotalSeconds);
            reportDirectProgress(createBGWTaskEntry("Real Time Clock has been set", scriptTaskResult.not_applicable, true));

            // The magazine is read only when the device reports a non-zero cashbox value. With an
            // empty cashbox, _tresult stays 0 and the hoppers alone make up the payout.
            if (_cct.getCashboxValue() > 0)
            {
                int resetcount = 0;
                // Each pass reads the magazine. A pass that finds no coins primes the magazine,
                // waits for the belt to start and then stop, and tries again. The loop ends once
                // coins are found, a prime step fails, or resetcount reaches 5.
                do
                {
                    _tresult = 0;

                    if (dispensingCoins)
                    {
                        // Each positive entry is a coin position in the master list; zero or
                        // negative entries are empty places and are skipped. Each coin adds its
                        // value and increments dispensedQuantity on its prefix entry, so two
                        // entries of position 3 add twice the value of that coin.
                        foreach (int t in _cct.requestMagazineContents())
                        {
                            if (t <= 0)
                            {
                                continue;
                            }

                            _tresult += convertCoinIDToValue((MintedCoinList[t - 1]));

                            foreach (transactionTest _atest in _astlist)
                            {
                                if (MintedCoinList[t - 1].Substring(0, 5) == _atest.coinID.Substring(0, 5))
                                {
                                    _atest.dispensedQuantity++;
                                    break;
                                }
                            }
                        }
                    }

                    // This branch is only reached while dispensingCoins is still true. A failed
                    // prime sets it false, which also ends the do-while, so a failed prime is not
                    // retried.
                    if (dispensingCoins && _tresult.Equals(0))
                    {
                        resetcount++;
                        reportDirectProgress(createBGWTaskEntry("Cashbox Magazine was empty. Priming cashbox magazine, please wait ...", scriptTaskResult.not_applicable, true));
                        Thread.Sleep(500);
                        // primeMagazine returning false means the prime command did not start.
                        // Both waits below are then skipped, and the messages point at the belt
                        // release.
                        dispensingCoins = _cct.primeMagazine();

                        if (dispensingCoins)
                        {
                            dispensingCoins = waitForCashboxBeltStart();
                        }
                        else
                        {
                            reportDirectProgress(createBGWTaskEntry("Magazine prime did not start. This may be becuase the cashbox belt cannot run.", scriptTaskResult.fail, true));
                            reportDirectProgress(createBGWTaskEntry("Please check manual belt release is locked.", scriptTaskResult.fail, true));
                        }

                        if (dispensingCoins)
                        {
                            dispensingCoins = waitForCashboxBeltStop(__PRIME_CASHBOX_TIMEOUT);
                        }
                        else
                        {
                            reportDirectProgress(createBGWTaskEntry("Failed start cashbox after prime cashbox magazine command", scriptTaskResult.fail, true));
                            reportDirectProgress(createBGWTaskEntry("Please check manual belt release is locked.", scriptTaskResult.fail, true));
                        }

                        if (!dispensingCoins)
                        {
                            reportDirectProgress(createBGWTaskEntry(String.Format("Failed complete priming before timeout ({0} seconds).", __PRIME_CASHBOX_TIMEOUT), scriptTaskResult.fail, true));
                        }
                    }
                } while (_tresult.Equals(0) && dispensingCoins & resetcount < 5);

                // Five primes, each preceded by an empty read, end the test here. The magazine is
                // not read again after the fifth prime.
                if (_tresult.Equals(0) && resetcount.Equals(5))
                {
                    reportDirectProgress(createBGWTaskEntry(String.Format("Too many attempts to pick up coins from magazine ({0})", resetcount), scriptTaskResult.fail, true));
                    dispensingCoins = false;
                }
            }

            if (dispensingCoins)
            {
                // Add the coins held in the hoppers to the payout
                List<string> _mintedcoinmasterlist = getMasterCoinList();
                string hext = string.Empty;
                // Checks hoppers 1 to 4, and only fitted ones count. Each adds coin value times
                // its balance to the predicted payout, and adds its balance to the
                // dispensedQuantity of the entry with the same five-character prefix. Example: a
                // hopper whose coin is valued 50 with a balance of 4 adds 200.
                for (int _hqty = 0, _cvalue = 0, h = 1; h < 5; h++)
                {
                    if (_cct.isPeripheralDeviceFitted(getPeripheralFromHopperID(h)))
                    {
                        hext = _cct.getPeripheralHopperExtendedCoinID(getPeripheralFromHopperID(h));
                        _cvalue = convertCoinIDToValue(hext);
                        _hqty = _cct.getHopperBalance(h);
                        _tresult += (_cvalue * _hqty);

                        foreach (transactionTest _atest in _astlist)
                        {
                            if (_atest.coinID.Substring(0, 5) == hext.Substring(0, 5))
                            {
                                _atest.dispensedQuantity += _hqty;
                                break;
                            }
                        }
                    }
                }
            }

            if (dispensingCoins)
            {
                // Clearing the money counters first lets the out totals read back afterwards be
                // compared with this payout alone.
                dispensingCoins = clearMoneyCounter();

                if (dispensingCoins)
                {
                    // The request is the whole predicted content of the magazine and hoppers, not
                    // the scripted _trequest.
                    if (_cct.requestPayOut(_tresult))
                    {
                        reportDirectProgress(createBGWTaskEntry(String.Format("Requested money out ({0})", _tresult), scriptTaskResult.not_applicable, true));
                    }
                    else
                    {
                        reportDirectProgress(createBGWTaskEntry(String.Format("Failed to request money out ({0})", _tresult), scriptTaskResult.fail, true));
                        dispensingCoins = false;
                    }
                }

                if (dispensingCoins)
                {
                    dispensingCoins = waitForOutProcessToStart();
                }

                if (dispensingCoins)
                {
                    dispensingCoins = waitForMoneyOut();
                }

                // The checks run in order: the out total and per-type counts first, then the
                // dispense fault code. CheckForDispenseFaults returns true on a fault, hence the
                // negation.
                if (dispensingCoins)
                {
                    dispensingCoins = verifyCorrectCoinsDispensed(_tresult, MintedCoinList, _astlist);
                }

                if (dispensingCoins)
                {
                    dispensingCoins = !CheckForDispenseFaults();
                }

                // The purge runs only when the predicted payout differs from the scripted request;
                // when the two match, this block is skipped. Both waits below always run, because
                // &= on bools evaluates its right side even when the left is false.
                if (dispensingCoins && !_tresult.Equals(_trequest))
                {
                    //need to wait, as money out process may still be dispensing
                    dispensingCoins = waitForTransferChamberToStop(__POST_PAYOUT_TIMEOUT);
                    dispensingCoins &= waitForCashboxBeltStop(__PRIME_CASHBOX_TIMEOUT);

                    // Balances are captured before the purge so the report can show how many coins
                    // were removed. Index 0 is reported as unknown coins and indexes 1 to 16 as
                    // coin types.
                    int[] CashBoxBalances = GetCashboxBalances();
                    reportDirectProgress(createBGWTaskEntry("Purging Cashbox", scriptTaskResult.not_applicable, true));
                    // The purge command is sent whatever the waits above returned. When they
                    // failed, the waits after it are skipped and the purge is reported as failed.
                    _cct.purgeCashbox();

                    if (dispensingCoins)
                    {
                        dispensingCoins = waitForCashboxBeltStart();
                    }

                    if (dispensingCoins)
                    {
                        dispensingCoins = waitForTransferChamberToStop(__PURGE_CASHBOX_TIMEOUT);
                    }

                    if (dispensingCoins)
                    {
                        reportDirectProgress(createBGWTaskEntry("Completed purging cashbox", scriptTaskResult.pass, true));
                    }
                    else
                    {
                        reportDirectProgress(createBGWTaskEntry("Failed to purge cashbox", scriptTaskResult.fail, true));
                        dispensingCoins = false;
                    }

                    if (dispensingCoins)
                    {
                        int[] newtarray = GetCashboxBalances();
                        scriptTaskResult tst = scriptTaskResult.not_applicable;
                        // Only slots that held coins before the purge are reported, and a slot
                        // passes when it reads zero afterwards. Example: 7 before and 2 after
                        // reports 5 removed and 2 remaining, as a fail.
                        if (CashBoxBalances[0] > 0)
                        {
                            if (newtarray[0].Equals(0))
                            {
                                tst = scriptTaskResult.pass;
                            }
                            else
                            {
                                tst = scriptTaskResult.fail;
                            }
                            reportDirectProgress(createBGWTaskEntry(String.Format("Purge removed {0} x Unknown Coins from cashbox. {1} remain.", (CashBoxBalances[0] - newtarray[0]), newtarray[0]), tst, true));
                        }

                        for (int s = 1; s < 17; s++)
                        {
                            if (CashBoxBalances[s] > 0)
                            {
                                if (newtarray[s].Equals(0))
                                {
                                    tst = scriptTaskResult.pass;
                                }
                                else
                                {
                                    tst = scriptTaskResult.fail;
                                }
                                // coinList[s - 1] labels counter slot s, so coinList must hold at
                                // least 16 names.
                                reportDirectProgress(createBGWTaskEntry(String.Format("Purge removed {0} x {1} from cashbox. {2} remain.", (CashBoxBalances[s] - newtarray[s]), coinList[s - 1], newtarray[s]), tst, true));
                            }
                        }
                    }
                }

                if (dispensingCoins)
                {
                    // Balances are zeroed only after a successful sequence; any earlier failure
                    // leaves the cashbox and hopper values as they are.
                    dispensingCoins = resetCashboxAndHopperBalances();
                }
            }

            return dispensingCoins;
        }

        /// <summary>
        /// Returns true when the dispense fault code has xValue 1, and in that case translates the
        /// code with the fault-code table from the resources. Any other xValue is reported as no
        /// further faults and returns false.
        /// </summary>
        private bool CheckForDispenseFaults()
        {
            bool faultsdetected = false;

            ccTalkRetailFaultCode dfc = _cct.requestDispenseFaultCode();
            if (dfc.xValue == 1)
            {
                reportDirectProgress(createBGWTaskEntry(String.Format("Coin Dispense Fault: {0}", dfc.translateFaultCode(CR5000ControlWPF.Properties.Resources.xyzFaultCodes)), scriptTaskResult.fail, true));
                faultsdetected = true;
            }
            else
            {
                reportDirectProgress(createBGWTaskEntry(String.Format("No other dispense faults detected by {0}", _productName), scriptTaskResult.not_applicable, true));
            }
            return faultsdetected;
        }

        /// <summary>
        /// Reads counters 0 to 32 of the cashbox audit block into an array of 33, one device call
        /// per counter. testMoneyOut reports index 0 as unknown coins and uses indexes 1 to 16 for
        /// coin types.
        /// </summary>
        private int[] GetCashboxBalances()
        {
            int[] t = new int[33];
            for (int s = 0; s < 33; s++)
            {
                t[s] = _cct.getAuditCounter((int)auditCode.cashbox_counts, s);
            }
            return t;
        }

        /// <summary>
        /// Returns master coin list positions 1 to 32 in order, so list index i holds position i+1.
        /// Each ID is upper-cased and trimmed.
        /// </summary>
        private List<string> getMasterCoinList()
        {
            List<string> _coinlist = new List<string>();
            for (int s = 1; s < 33; s++)
            {
                _coinlist.Add(_cct.requestMasterCoinListID(s).ToUpper().Trim());
            }
            return _coinlist;
        }

        /// <summary>
        /// For every _ttt entry whose five-character prefix matches the hopper's coin ID, adds the
        /// scripted quantity into PredictedCoinsOut. It returns the same array, so the caller's
        /// array is changed in place. The target slot is one past the index of the first
        /// master-list entry equal to the full upper-cased ID, matching the cashbox layout where
        /// slot 0 is not a coin type. Example: an ID at master index 2 adds to slot 3.
        /// </summary>
        private int[] handleHopperQtyToCoinMasterList(int HopperID, int[] PredictedCoinsOut, List<string> MasterCoinList)
        {
            int[] LocalPrediction = PredictedCoinsOut;

            string hext = _cct.getPeripheralHopperExtendedCoinID(getPeripheralFromHopperID(HopperID)).Trim();
            foreach (transactionTest _atest in _ttt)
            {
                if (_atest.coinID.ToUpper().Substring(0, 5) == hext.ToUpper().Substring(0, 5))
                {
                    for (int s = 1; s < MasterCoinList.Count; s++)
                    {
                        if (MasterCoinList[s - 1] == _atest.coinID.ToUpper())
                        {
                            LocalPrediction[s] += _atest.coinQuantity;
                            break;
                        }
                    }
                }
            }
            return LocalPrediction;
        }

        /// <summary>
        /// Zeroes the cashbox value and the balance of each fitted hopper among hoppers 1 to 4,
        /// skipping any already at zero. A failed write makes the result false, but the remaining
        /// hoppers are still processed and every failure is reported.
        /// </summary>
        private bool resetCashboxAndHopperBalances()
        {
            bool success = true;
            if (_cct.getCashboxValue() > 0)
            {
                if (_cct.setCashboxValue(0))
                {
                    reportDirectProgress(createBGWTaskEntry("Cashbox set to zero value", scriptTaskResult.pass, true));
                }
                else
                {
                    success = false;
                    reportDirectProgress(createBGWTaskEntry("Failed to set cashbox to zero value", scriptTaskResult.fail, true));
                }
            }
            else
            {
                reportDirectProgress(createBGWTaskEntry("Cashbox already at zero, does not require modifying", scriptTaskResult.not_applicable, true));
            }

            for (int h = 1; h < 5; h++)
            {
                if (_cct.isPeripheralDeviceFitted(getPeripheralFromHopperID(h)))
                {
                    if (_cct.getHopperBalance(h) > 0)
                    {
                        if (_cct.setHopperBalance(h, 0))
                        {
                            reportDirectProgress(createBGWTaskEntry(String.Format("Hopper {0} balance set to zero", h), scriptTaskResult.pass, true));
                        }
                        else
                        {
                            success = false;
                            reportDirectProgress(createBGWTaskEntry(String.Format("Failed to set hopper {0} balance to zero", h), scriptTaskResult.fail, true));
                        }
                    }
                    else
                    {
                        reportDirectProgress(createBGWTaskEntry(String.Format("Hopper {0} balance already at zero, does not require modifying", h), scriptTaskResult.not_applicable, true));
                    }
                }
            }
            return success;
        }

        /// <summary>
        /// Returns the device result of clearing the money counters, and reports it unless
        /// displayResult is false.
        /// </summary>
        private bool clearMoneyCounter(bool displayResult = true)
        {
            bool success = _cct.clearMoneyCounters();
            if (displayResult)
            {
                if (success)
                {
                    reportDirectProgress(createBGWTaskEntry("Cleared money counters", scriptTaskResult.pass, true));
                }
                else
                {
                    reportDirectProgress(createBGWTaskEntry("Failed to clear money counters", scriptTaskResult.fail, true));
                }
            }
            return success;
        }

        /// <summary>
        /// Enables or disables every coin for validation in one device call, reports the outcome
        /// and returns the device result.
        /// </summary>
        private bool modifyInhibitStatus(bool enableAll, bool displayResult = true)
        {
            bool success = _cct.modifyInhibitStatus(enableAll);

            if (success)
            {
                reportDirectProgress(createBGWTaskEntry(String.Format("All coins {0} for validation", enableAll ? "enabled" : "disabled"), scriptTaskResult.pass, true));
            }
            else
            {
                reportDirectProgress(createBGWTaskEntry(String.Format("Failed to {0} all coins", enableAll ? "enable" : "disable"), scriptTaskResult.fail, true));
            }
            return success;
        }

        /// <summary>
        /// Confirms that the money-in total equals totalCoins and that every scripted _ttt entry
        /// was accepted at least coinQuantity times. Counts from requestCoinsInByType are matched
        /// by position to _clist. IDs ending in "*" match on the first five characters and others
        /// on the full ID, so one counter can feed several entries.
        /// </summary>
        private bool verifyCorrectCoinsInserted(int totalCoins, string[] _clist)
        {
            bool valueisvalid = true;

            int _crequest = _cct.requestMoneyIn();

            if (_crequest == totalCoins)
            {
                int[] _result = _cct.requestCoinsInByType();
                for (int s = 0; s < _result.Length; s++)
                {
                    if (_result[s] > 0)
                    {
                        // acceptedQuantity is added to and never reset here, so counts from
                        // earlier calls on the same _ttt entries carry over.
                        foreach (transactionTest _atest in _ttt)
                        {
                            if (_atest.coinID.Substring(5, 1) == "*")
                            {
                                if (_atest.coinID.Substring(0, 5) == _clist[s].Substring(0, 5))
                                    _atest.acceptedQuantity += _result[s];
                            }
                            else
                            {
                                if (_atest.coinID == _clist[s])
                                    _atest.acceptedQuantity += _result[s];
                            }
                        }
                    }
                }
                foreach (transactionTest _atest in _ttt)
                {
                    // An entry fails only when fewer coins were accepted than required; extra
                    // coins of a type do not fail it. Example: 3 required and 4 accepted passes.
                    if (_atest.coinQuantity > _atest.acceptedQuantity)
                    {
                        valueisvalid = false;
                    }
                }

                if (!valueisvalid)
                    reportDirectProgress(createBGWTaskEntry("One or more required coin was not entered", scriptTaskResult.fail, true));
                else
                    reportDirectProgress(createBGWTaskEntry("All required coins have been inserted", scriptTaskResult.pass, true));
            }

            return valueisvalid;
        }


        /// <summary>
        /// Compares the device's money-out total with totalCoins. It then adds the per-type out
        /// counts into the coinQuantity of the wildcard entries from GetAsteriskedCoinList, and
        /// requires each to equal the dispensedQuantity predicted from the magazine and hoppers.
        /// Position s in coinlist pairs with counter s; empty slots and counters beyond coinlist
        /// are ignored.
        /// </summary>
        private bool verifyCorrectCoinsDispensed(int totalCoins, string[] coinlist, List<transactionTest> AsteriskedCoinList)
        {
            bool valueisvalid = true;

            List<string> _faults = new List<string>();

            int _cretold = _cct.requestMoneyOut();

            // On a total mismatch no per-type check is made, and the requested and reported totals
            // are logged instead.
            if (_cretold == totalCoins)
            {
                int[] _result = _cct.requestCoinsOutByType();
                for (int s = 0; s < _result.Length; s++)
                {
                    if (coinlist.Length > s)
                    {
                        if (coinlist[s].Length != 0)
                        {
                            foreach (transactionTest _atest in AsteriskedCoinList)
                            {
                                // Every counter whose ID shares the prefix adds into the same
                                // entry. For example, counts of 2 for "AB100A" and 3 for "AB100B"
                                // give AB100* a count of 5, which must match a prediction of 5.
                                if (_atest.coinID.Substring(0, 5) == coinlist[s].Substring(0, 5))
                                    _atest.coinQuantity += _result[s];
                            }
                        }
                    }
                }

                foreach (transactionTest _atest in AsteriskedCoinList)
                {
                    if (_atest.coinQuantity != _atest.dispensedQuantity)
                    {
                        _faults.Add(String.Format("Expected to pay out {0} of {1}, actually paid out {2}", _atest.dispensedQuantity, _atest.coinID, _atest.coinQuantity));
                    }
                }

                if (_faults.Count == 0)
                {
                    reportDirectProgress(createBGWTaskEntry("All required coins have been dispensed", scriptTaskResult.pass, true));
                }
                else
                {
                    reportDirectProgress(createBGWTaskEntry("Dispense Error Detected", scriptTaskResult.fail, true));
                    foreach (string _f in _faults)
                        reportDirectProgress(createBGWTaskEntry(_f, scriptTaskResult.fail, true));

                    valueisvalid = false;
                }
            }
            else
            {
                reportDirectProgress(createBGWTaskEntry(String.Format("Requested {0}, only paid out {1}", totalCoins, _cretold), scriptTaskResult.fail, true));
                valueisvalid = false;
            }

            return valueisvalid;
        }

        /// <summary>
        /// Derives a coin value from a six-character coin ID by reading the three value characters
        /// at positions 2 to 4; any other length returns 0. An M or K in those characters acts as a
        /// multiplier letter whose position sets the scale, and M is checked first. The result
        /// stays 0 when a needed part is not numeric.
        /// </summary>
        private int convertCoinIDToValue(string coinID)
        {
            int _cval = 0;
            int _hval = 0;
            int _fval = 0;

            string _t = coinID.Trim().ToUpper();
            if (_t.Length != 6)
            {
                return 0;
            }


            // M examples: "ABM50A" gives 50 × 10000 = 500000, "AB2M5A" gives 2 × 1000000 + 5 ×
            // 100000 = 2500000, and "AB10MA" gives 10 × 1000000 = 10000000.
            if (_t.Substring(2, 3).IndexOf("M") > -1)
            {
                if (_t.Substring(2, 1) == "M")
                {
                    if (Int32.TryParse(_t.Substring(3, 2), out _hval))
                    {
                        _cval = _hval * 10000;
                    }
                }
                else if (_t.Substring(3, 1) == "M")
                {
                    if (Int32.TryParse(_t.Substring(2, 1), out _hval) && Int32.TryParse(_t.Substring(4, 1), out _fval))
                    {
                        _cval = (_hval * 1000000) + (_fval * 100000);
                    }
                }
                else if (_t.Substring(4, 1) == "M")
                {
                    if (Int32.TryParse(_t.Substring(2, 2), out _hval))
                    {
                        _cval = _hval * 1000000;
                    }
                }
            }
            else
            {
                // K examples: "ABK50A" gives 50 × 100 = 5000, "AB2K5A" gives 2000 + 500 = 2500,
                // and "AB10KA" gives 10 × 1000 = 10000.
                if (_t.Substring(2, 3).IndexOf("K") > -1)
                {
                    if (_t.Substring(2, 1) == "K")
                    {
                        if (Int32.TryParse(_t.Substring(3, 2), out _hval))
                        {
                            _cval = _hval * 100;
                        }
                    }
                    else if (_t.Substring(3, 1) == "K")
                    {
                        if (Int32.TryParse(_t.Substring(2, 1), out _hval) && Int32.TryParse(_t.Substring(4, 1), out _fval))
                        {
                            _cval = (_hval * 1000) + (_fval * 100);
                        }
                    }
                    else if (_t.Substring(4, 1) == "K")
                    {
                        if (Int32.TryParse(_t.Substring(2, 2), out _hval))
                        {
                            _cval = _hval * 1000;
                        }
                    }
                }
                else
                {
                    // Without a multiplier letter the three characters are parsed directly, so
                    // "AB025A" gives 25.
                    if (!Int32.TryParse(coinID.Substring(2, 3), out _cval))
                    {
                        return 0;
                    }
                }
            }

            return (_cval);
        }

        /// <summary>
        /// Polls the activity register every 200 ms until the transfer belt reports stopped or
        /// timeout seconds pass, with at least one poll. The result follows the last reading only,
        /// and faults do not end the wait.
        /// </summary>
        private bool waitForTransferChamberToStop(int timeout)
        {
            bool success = true;
            DateTime _timeout = DateTime.Now.AddSeconds(timeout);
            ccTalkActivityRegister _tcar = null;

            do
            {
                Thread.Sleep(200);
                _tcar = _cct.getActivityRegister();
            }
            while (_tcar.transferBeltRunning && DateTime.Now < _timeout);

            if (!_tcar.transferBeltRunning)
            {
                reportDirectProgress(createBGWTaskEntry("Transfer belt stopped", scriptTaskResult.not_applicable, true));
            }
            else
            {
                reportDirectProgress(createBGWTaskEntry("Failed to stop transfer belt", scriptTaskResult.fail, true));
                success = false;
            }

            return success;
        }

        /// <summary>
        /// Uses the same polling as the stop variant, but waits up to 3 seconds for the transfer
        /// belt to start.
        /// </summary>
        private bool waitForTransferChamberToStart()
        {
            bool success = true;
            DateTime _timeout = DateTime.Now.AddSeconds(3);
            ccTalkActivityRegister _tcar = null;

            do
            {
                Thread.Sleep(200);
                _tcar = _cct.getActivityRegister();
            }
            while (!_tcar.transferBeltRunning && DateTime.Now < _timeout);

            if (_tcar.transferBeltRunning)
            {
                reportDirectProgress(createBGWTaskEntry("Transfer belt started", scriptTaskResult.not_applicable, true));
            }
            else
            {
                reportDirectProgress(createBGWTaskEntry("Failed to start transfer belt", scriptTaskResult.fail, true));
                success = false;
            }

            return success;
        }

        /// <summary>
        /// Waits up to 3 seconds for the money-in process to start; a fault also ends the wait and
        /// fails it. On success, the coin display is set to totalCoins with nothing received yet,
        /// and then shown.
        /// </summary>
        private bool waitForInProcessToStart(int totalCoins)
        {
            bool success = true;

            DateTime _timeout = DateTime.Now.AddSeconds(3);
            ccTalkActivityRegister _tcar = null;

            do
            {
                Thread.Sleep(200);
                _tcar = _cct.getActivityRegister();
            }
            while (!_tcar.processingMoneyIn && !_tcar.faultCondition && DateTime.Now < _timeout);

            if (_tcar.processingMoneyIn && !_tcar.faultCondition)
            {
                reportDirectProgress(new statusMessage(transactionMessageType.UPDATE, totalCoins, 0));
                reportDirectProgress(new statusMessage(transactionMessageType.SHOW, 0, 0));
                reportDirectProgress(createBGWTaskEntry("Awaiting coins to be inserted...", scriptTaskResult.not_applicable, true));
            }
            else
            {
                reportDirectProgress(createBGWTaskEntry("Failed to switch to awaiting coins mode", scriptTaskResult.fail, true));
                success = false;
            }

            return success;
        }

        /// <summary>
        /// Waits up to 10 seconds for the money-out process to start. A fault seen on any poll ends
        /// the wait and makes the result false, even if the money-out flag was also set on that
        /// reading.
        /// </summary>
        private bool waitForOutProcessToStart()
        {
            bool success = true;

            DateTime _timeout = DateTime.Now.AddSeconds(10);
            ccTalkActivityRegister _tcar = null;

            do
            {
                Thread.Sleep(200);
                _tcar = _cct.getActivityRegister();
                if (_tcar.faultCondition)
                {
                    success = false;
                }
            }
            while (!_tcar.processingMoneyOut && !_tcar.faultCondition && DateTime.Now < _timeout);

            if (_tcar.processingMoneyOut)
            {
                reportDirectProgress(createBGWTaskEntry("Awaiting coins to be dispensed...", scriptTaskResult.not_applicable, true));
            }
            else
            {
                reportDirectProgress(createBGWTaskEntry("Failed to switch to dispense coins mode", scriptTaskResult.fail, true));
                success = false;
            }

            return success;
        }

        /// <summary>
        /// Logs every 200 ms poll with a timestamp and status summary, and keeps polling until the
        /// money-out flag has been seen on 10 polls, a fault occurs, or 10 seconds pass. The 10
        /// sightings need not be consecutive, so reaching them takes at least about 2 seconds. The
        /// reported outcome depends on the last reading, and a fault on any poll makes the result
        /// false.
        /// </summary>
        private bool waitForOutProcessToStartDebugWP17()
        {
            bool success = true;
            int debounce = 0;

            DateTime _timeout = DateTime.Now.AddSeconds(10);
            ccTalkActivityRegister _tcar = null;

            do
            {
                Thread.Sleep(200);
                _tcar = _cct.getActivityRegister();
                if (_tcar.faultCondition)
                {
                    success = false;
                }

                if (_tcar.processingMoneyOut) debounce++;

                reportDirectProgress(createBGWTaskEntry(String.Format("WP1.7 Waiting For MPO To Start {0} {1}", DateTime.Now.ToString("yyyyMMdd HH:mm:ss:fff"), _tcar.currentStatusSummary), scriptTaskResult.not_applicable, true));
            }
            while ((debounce < 10) && !_tcar.faultCondition && DateTime.Now < _timeout);

            if (_tcar.processingMoneyOut)
            {
                reportDirectProgress(createBGWTaskEntry("Awaiting coins to be dispensed...", scriptTaskResult.not_applicable, true));
            }
            else
            {
                reportDirectProgress(createBGWTaskEntry("Failed to switch to dispense coins mode", scriptTaskResult.fail, true));
                success = false;
            }

            return success;
        }

        /// <summary>
        /// Polls the inserted money total every 200 ms until it reaches totalCoins, a fault occurs,
        /// or the deadline passes, updating the coin display only when the total changes. The
        /// display is hidden afterwards. An exact total passes, while a short or excess total
        /// fails.
        /// </summary>
        private bool waitForMoneyIn(int totalCoins, int qtyCoins)
        {
            bool success = true;

            ccTalkActivityRegister _tcar = null;
            int _creceived = 0;
            int cchanged = 0;

            reportDirectProgress(new statusMessage(transactionMessageType.UPDATE, totalCoins, 0));
            reportDirectProgress(new statusMessage(transactionMessageType.SHOW, 0, 0));

            // The time allowed is 60 seconds plus 10 per coin, so 3 coins give 90 seconds; a
            // positive ttto replaces it.
            int _ttime = 60 + (qtyCoins * 10);
            if (ttto > 0)
                _ttime = ttto;

            DateTime _timeout = DateTime.Now.AddSeconds(_ttime);

            do
            {
                Thread.Sleep(200);
                _creceived = _cct.requestMoneyIn();
                _tcar = _cct.getActivityRegister();

                if (_tcar.faultCondition)
                    success = false;

                if (cchanged != _creceived)
                {
                    reportDirectProgress(new statusMessage(transactionMessageType.UPDATE, totalCoins, _creceived));
                }

                cchanged = _creceived;

            } while (!_tcar.faultCondition && _creceived < totalCoins && DateTime.Now < _timeout);

            reportDirectProgress(new statusMessage(transactionMessageType.HIDE, 0, 0));

            if (!_tcar.faultCondition)
            {
                if (_creceived == totalCoins)
                {
                    reportDirectProgress(createBGWTaskEntry("Total value of coins inserted meets requirement", scriptTaskResult.not_applicable, true));
                }
                else if (_creceived < totalCoins)
                {
                    reportDirectProgress(createBGWTaskEntry("Failed to enter enough coins before the time limit was exceeded", scriptTaskResult.fail, true));
                    success = false;
                }
                else if (_creceived > totalCoins)
                {
                    reportDirectProgress(createBGWTaskEntry("You appear to have entered more coins than required. Please check the requirements for this test.", scriptTaskResult.fail, true));
                    success = false;
                }
            }
            else
            {
                reportDirectProgress(createBGWTaskEntry("Fault detected while accepting coins", scriptTaskResult.fail, true));
                success = false;
            }

            return success;
        }

        /// <summary>
        /// Polls every 500 ms for up to 60 seconds until the money-out process ends or a fault
        /// occurs. A fault seen on any poll makes the result false, even when the completion
        /// message is reported because the process had also stopped.
        /// </summary>
        private bool waitForMoneyOut()
        {
            bool success = true;

            DateTime _timeout = DateTime.Now.AddSeconds(60);
            ccTalkActivityRegister _tcar = null;

            do
            {
                Thread.Sleep(500);
                _tcar = _cct.getActivityRegister();

                if (_tcar.faultCondition)
                {
                    success = false;
                }
            }
            while (_tcar.processingMoneyOut && !_tcar.faultCondition && DateTime.Now < _timeout);

            if (!_tcar.processingMoneyOut)
            {
                reportDirectProgress(createBGWTaskEntry("Completed dispensing coins", scriptTaskResult.not_applicable, true));
            }
            else
            {
                reportDirectProgress(createBGWTaskEntry("Failed to finish dispensing coins", scriptTaskResult.fail, true));
                success = false;
            }

            return success;
        }

        /// <summary>
        /// Logs every 500 ms poll and counts the polls where money out is not running, needing 20
        /// of them within 60 seconds. They need not be consecutive, so this takes at least about 10
        /// seconds. Success is judged by that count, not by the last reading, and a fault on any
        /// poll makes the result false.
        /// </summary>
        private bool waitForMoneyOutDebugWP17()
        {
            bool success = true;
            int debounce = 0;

            DateTime _timeout = DateTime.Now.AddSeconds(60);
            ccTalkActivityRegister _tcar = null;

            do
            {
                Thread.Sleep(500);
                _tcar = _cct.getActivityRegister();

                if (_tcar.faultCondition)
                {
                    success = false;
                }

                if (!_tcar.processingMoneyOut) debounce++;

                reportDirectProgress(createBGWTaskEntry(String.Format("WP1.7 Waiting for MPO To Finish {0} {1}", DateTime.Now.ToString("yyyyMMdd HH:mm:ss:fff"), _tcar.currentStatusSummary), scriptTaskResult.not_applicable, true));
            }
            while ((debounce < 20) && !_tcar.faultCondition && DateTime.Now < _timeout);

            if (debounce >= 20)
            {
                reportDirectProgress(createBGWTaskEntry("Completed dispensing coins", scriptTaskResult.not_applicable, true));
            }
            else
            {
                reportDirectProgress(createBGWTaskEntry("Failed to finish dispensing coins", scriptTaskResult.fail, true));
                success = false;
            }

            return success;
        }

        /// <summary>
        /// Waits up to 200 seconds, polling every 500 ms, for the money-in process to end; faults
        /// do not stop the wait.
        /// </summary>
        private bool waitForInProcessToComplete()
        {
            bool success = true;
            DateTime _timeout = DateTime.Now.AddSeconds(200);
            ccTalkActivityRegister _tcar = null;

            do
            {
                Thread.Sleep(500);
                _tcar = _cct.getActivityRegister();
            }
            while (_tcar.processingMoneyIn && DateTime.Now < _timeout);

            if (!_tcar.processingMoneyIn)
            {
                reportDirectProgress(createBGWTaskEntry("Money in process has been completed", scriptTaskResult.pass, true));
            }
            else
            {
                reportDirectProgress(createBGWTaskEntry("Failed to complete money in process", scriptTaskResult.fail, true));
                success = false;
            }

            return success;
        }

        /// <summary>
        /// Waits up to 3 seconds for the cashbox belt to run. A fault stops the wait and fails it;
        /// otherwise the belt flag on the last reading decides. Nothing is reported here, so
        /// callers report the failures.
        /// </summary>
        private bool waitForCashboxBeltStart()
        {
            bool success = true;

            DateTime _timeout = DateTime.Now.AddSeconds(3);
            ccTalkActivityRegister _tcar = null;

            do
            {
                Thread.Sleep(200);
                _tcar = _cct.getActivityRegister();

                if (_tcar.faultCondition)
                    success = false;

            } while (!_tcar.activeCashboxBeltRunning && DateTime.Now < _timeout && success);

            if (success)
                if (!_tcar.activeCashboxBeltRunning)
                    success = false;

            return success;
        }

        /// <summary>
        /// Works like the start wait, but waits for the belt to stop within timeout seconds.
        /// testMoneyOut calls it with __PRIME_CASHBOX_TIMEOUT after priming and before purging.
        /// </summary>
        private bool waitForCashboxBeltStop(int timeout)
        {
            bool success = true;
            DateTime _timeout = DateTime.Now.AddSeconds(timeout);
            ccTalkActivityRegister _tcar = null;

            do
            {
                Thread.Sleep(200);
                _tcar = _cct.getActivityRegister();

                if (_tcar.faultCondition)
                    success = false;

            } while (_tcar.activeCashboxBeltRunning && DateTime.Now < _timeout && success);

            if (success)
                if (_tcar.activeCashboxBeltRunning)
                    success = false;


            return success;
        }

        /// <summary>
        /// Waits up to 2 seconds for the recycler to report that it is initialising, and ends early
        /// on a fault. The start message is always reported, but the failure message only when
        /// showFeedback is true, so a caller can probe quietly.
        /// </summary>
        private bool waitForInitialisationToStart(bool showFeedback)
        {
            bool success = true;

            DateTime _timeout = DateTime.Now.AddSeconds(2);
            ccTalkActivityRegister _tcar = null;

            do
            {
                Thread.Sleep(200);
                _tcar = _cct.getActivityRegister();
            }
            while (!_tcar.recyclerInitialising && !_tcar.faultCondition && DateTime.Now < _timeout);

            if (_tcar.recyclerInitialising && !_tcar.faultCondition)
            {
                reportDirectProgress(createBGWTaskEntry("Recycler has started initialising", scriptTaskResult.not_applicable, true));
            }
            else
            {
                if (showFeedback)
                    reportDirectProgress(createBGWTaskEntry("Recycler failed to start initialising", scriptTaskResult.fail, true));
                success = false;
            }

            return success;
        }

        /// <summary>
        /// Waits up to __INIT_MAX_SECONDS for the initialising flag to clear, polling every 200 ms;
        /// faults do not end the wait.
        /// </summary>
        private bool waitForInitialisationToComplete()
        {
            bool success = true;
            DateTime _timeout = DateTime.Now.AddSeconds(__INIT_MAX_SECONDS);
            ccTalkActivityRegister _tcar = null;

            do
            {
                Thread.Sleep(200);
                _tcar = _cct.getActivityRegister();
            }
            while (_tcar.recyclerInitialising && DateTime.Now < _timeout);

            if (!_tcar.recyclerInitialising)
            {
                reportDirectProgress(createBGWTaskEntry("Recycler has finished initialising", scriptTaskResult.pass, true));
            }
            else
            {
                reportDirectProgress(createBGWTaskEntry("Recycler failed to finish initialising within the expected time", scriptTaskResult.fail, true));
                success = false;
            }

            return success;
        }

        /// <summary>
        /// Clears one counter and reports its old value, parsing the descriptor file on each call
        /// to name the counter. A failed clear is only reported, because the method returns nothing
        /// to the caller.
        /// </summary>
        private void clearAuditCounter(int auditIndex, int counterIndex)
        {
            List<auditCounter> _alist = getAuditDataDescriptors();
            auditCounter _actr = getAuditCounter(auditIndex, _alist);

            // The value is read before the clear so the message can show what was erased.
            int avalue = _cct.getAuditCounter(auditIndex, counterIndex);
            if (_cct.clearAuditCounter(auditIndex, counterIndex))
            {
                reportDirectProgress(createBGWTaskEntry(String.Format("Cleared audit counter for {0} {1} (was {2})", _actr.title, _actr.getAuditCounterItem(counterIndex).description, avalue), scriptTaskResult.not_applicable, true));
            }
            else
            {
                reportDirectProgress(createBGWTaskEntry(String.Format("Failed to clear audit counter for {0} {1} ({2} {3}). Value is {4}", _actr.title, _actr.getAuditCounterItem(counterIndex).description, auditIndex, counterIndex, avalue), scriptTaskResult.fail, true));
            }
        }
        /// <summary>
        /// Returns the raw counter value from the device. Descriptors are loaded first, so even a
        /// call with showResult false parses the resource file.
        /// </summary>
        private int readAuditCounter(int auditIndex, int counterIndex, bool showResult = true)
        {
            int auditvalue = 0;
            List<auditCounter> _alist = getAuditDataDescriptors();
            auditCounter _actr = getAuditCounter(auditIndex, _alist);
            auditvalue = _cct.getAuditCounter(auditIndex, counterIndex);

            if (showResult)
                reportDirectProgress(createBGWTaskEntry(String.Format("Audit Counter {0} {1} value is currently {2}", _actr.title, _actr.getAuditCounterItem(counterIndex).description, auditvalue), scriptTaskResult.pass, true));


            return auditvalue;
        }

        /// <summary>
        /// Parses the embedded AuditData.fil resource into audit counter groups. Each data line has
        /// five comma-separated fields: audit index, counter from, counter to, group title and
        /// description. Blank lines, lines starting with ";" and lines with any other field count
        /// are skipped. A non-numeric index or range field throws from Convert.ToInt32.
        /// </summary>
        private List<auditCounter> getAuditDataDescriptors()
        {
            List<auditCounter> _acounters = new List<auditCounter>();
            string[] _data = null;

            int cmdindex = -1;
            int icmdindex = 0;
            int counterfrom = 0;
            int counterto = 0;

            using (Stream resourceStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("CR5000ControlWPF.Resources.AuditData.fil"))
            using (StreamReader sr = new StreamReader(resourceStream))
            {
                string readtext = string.Empty;

                // read entire embedded audit data descriptor list
                while ((readtext = sr.ReadLine()) != null)
                {
                    // ignore blank lines
                    if (readtext.Length < 1)
                    {
                        continue;
                    }

                    // allow possibility of comments, designated by semicolon at start of line
                    if (readtext.Substring(0, 1) == ";")
                    {
                        continue;
                    }

                    _data = readtext.Split(',');
                    if (_data.Length != 5)
                    {
                        continue;
                    }

                    icmdindex = Convert.ToInt32(_data[0]);
                    // A new group opens whenever the index differs from the previous data line's
                    // index. Lines of one index must therefore be adjacent, or a second group with
                    // the same index is created. cmdindex starts at -1, so the first data line
                    // opens a group before any item is added.
                    if (icmdindex != cmdindex)
                    {
                        _acounters.Add(new auditCounter(icmdindex, _data[3].Trim()));
                        cmdindex = icmdindex;
                    }

                    //some media descriptors contain a from - to range
                    counterfrom = Convert.ToInt32(_data[1]);
                    counterto = Convert.ToInt32(_data[2]);

                    if (counterto == counterfrom)
                    {
                        _acounters[_acounters.Count - 1].items.Add(new auditCounterItem(counterto, handleDescriptionMarkers(_data[4], counterto, counterto, counterto, icmdindex)));
                    }
                    else if (counterto < counterfrom)
                    {
                        for (int a = counterfrom; a < counterto + 1; a++)
                        {
                            _acounters[_acounters.Count - 1].items.Add(new auditCounterItem(a, handleDescriptionMarkers(_data[4], a, counterfrom, counterto, icmdindex)));
                        }
                    }
                    else
                    {
                        // When to is greater than from, items are added from the highest counter
                        // down, so a range of 1 to 3 gives items 3, 2 and 1. Each description goes
                        // through handleDescriptionMarkers with the counter number and the range.
                        for (int a = counterto; a > counterfrom - 1; a--)
                        {
                            _acounters[_acounters.Count - 1].items.Add(new auditCounterItem(a, handleDescriptionMarkers(_data[4], a, counterfrom, counterto, icmdindex)));
                        }
                    }
                }
            }

            return _acounters;
        }
    }
}
