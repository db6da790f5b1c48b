/*
 * Runs an XML test script against the machine and shows its progress. processScript walks the
 * script recursively on a background worker and dispatches on each element name to read or set
 * device data. Configuration such as hopper coin IDs, coin specs, the transaction test and log
 * paths is kept in shared window fields, and batches of status messages go back through
 * _bgw.ReportProgress. The handle*WindowMessage methods decode strings prefixed "OX:", "IX:" or
 * "TX:" into overlay visibility and text changes. checkOverallResult tallies failed entries in
 * lstMessage into a PASS or FAIL result, and because it and the handlers touch WPF controls they
 * must run on the UI thread. Configuration elements must come before the commands that read them,
 * for example HOPPERS before SETHOPPERCOINIDS and LOGGING before DOWNLOADSDD.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Threading;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Shapes;

namespace CR5000ControlWPF
{
    /// <summary>
    /// Interaction logic for scriptedview.xaml
    /// </summary>
    public partial class scriptedview : Window
    {
        /*Methods*/
        #region "Wait functions"
        private void handleInteractOKWindowMessage(string message)
        {
            // Messages are expected as "OX:", one mode digit, then the text. A string shorter than
            // three characters makes Substring throw, and any other prefix is ignored.
            if (message.Substring(0, 3) == "OX:")
            {
            	// The fourth character picks the mode: 0 hides the prompt and the blind, 1 shows
            	// the text with no OK button, and 2 shows it with the button. A non-digit throws
            	// FormatException, and digits above 2 match no case and change nothing.
            	switch(Convert.ToInt32(message.Substring(3,1)))
                {
                    case 0:
            		    // The chained assignment gives the prompt canvas and the grdBlind overlay
            		    // the same value in one statement.
            		    cvsInteractOK.Visibility = grdBlind.Visibility = Visibility.Hidden;
            		    break;
                    case 1:
            		    cvsInteractOK.Visibility = grdBlind.Visibility = Visibility.Visible;
            		    btnInteractOK.Visibility = Visibility.Hidden;
            		    // Everything after the mode digit is the prompt text, so "OX:1Please wait"
            		    // shows "Please wait" with the button hidden.
            		    txtInteractOK.Text = message.Substring(4, message.Length - 4);
            		    break;
                    case 2:
            		    cvsInteractOK.Visibility = grdBlind.Visibility = Visibility.Visible;
            		    btnInteractOK.Visibility = Visibility.Visible;
            		    txtInteractOK.Text = message.Substring(4, message.Length - 4);
            		    break;
                }
            }
        }

        /// <summary>
        /// Decodes "IX:" messages for the interactive canvas. Unlike the OK prompt, this canvas can
        /// carry a three-digit time field and a cancel button.
        /// </summary>
        private void handleInteractWindowMessage(string message)
        {
            if (message.Substring(0, 3) == "IX:")
            {
            	// Mode 0 hides the canvas and blind, mode 1 shows text with a time field and no
            	// cancel button, and mode 2 shows text with the cancel button and no timer.
            	switch (Convert.ToInt32(message.Substring(3, 1)))
                {
                	case 0:
            		    cvsInteract.Visibility = grdBlind.Visibility = Visibility.Hidden;
            		    break;
                    case 1:
                        cvsInteract.Visibility = grdBlind.Visibility = Visibility.Visible;
                        btnInteractCancel.Visibility = Visibility.Hidden;
                        txtInteractTime.Visibility = Visibility.Visible;
                        // In mode 1 the last three characters are the time field, so the text runs
                        // from index 4 up to Length - 3. For example, "IX:1Hello015" has length
                        // 12, which gives Substring(4, 5) = "Hello" and a time field of "015".
                        txtInteract.Text = message.Substring(4, message.Length - 7);
                        // A time of "000" blanks the label. Any other value is shown as a number,
                        // so "015" appears as 15, and a non-numeric field throws.
                        if (message.Substring(message.Length - 3, 3) == "000")
                            txtInteractTime.Content = "";
                        else
                            txtInteractTime.Content = Convert.ToInt32(message.Substring(message.Length - 3, 3));
            		    break;
                    case 2:
                        cvsInteract.Visibility = grdBlind.Visibility = Visibility.Visible;
                        btnInteractCancel.Visibility = Visibility.Visible;
                        txtInteractTime.Visibility = Visibility.Hidden;
            		    // Mode 2 has no time field, so the whole remainder after the digit is
            		    // text.
            		    txtInteract.Text = message.Substring(4, message.Length - 4);
            		    break;
                }

                // This exact message, compared case-insensitively, stops btnCancel from taking
                // clicks while the device must stay powered.
                if (message.ToUpper() == "IX:1DO NOT TURN OFF000")
                    btnCancel.IsHitTestVisible = false;

                // A bare four-character message such as "IX:0" carries no text and makes btnCancel
                // clickable again. The lock set above therefore lasts until such a message
                // arrives.
                if (message.Length == 4)
                    btnCancel.IsHitTestVisible = true;

            }
        }

        /// <summary>
        /// Handles "TX:" messages for the transaction canvas. The coin list built from _ttt is
        /// refreshed on every such message, whatever the mode.
        /// </summary>
        private void handleTransactionWindowMessage(string message)
        {
            if (message.Substring(0, 3) == "TX:")
            {
                // Each coin with a positive quantity adds "qty x coinID, ". For coins A (qty 2), B
                // (qty 0) and C (qty 1), tmp becomes "2 x A, 1 x C, ".
                string tmp = string.Empty;
                foreach (transactionTest t in _ttt)
                {
                    if (t.coinQuantity > 0)
                        tmp += string.Format("{0} x {1}, ", t.coinQuantity, t.coinID);
                }
                // The trailing ", " is cut only when something was added, so an empty list gives
                // an empty text instead of a negative-length Substring.
                txtCoinsToInsert.Text = tmp.Length > 0 ? tmp.Substring(0, tmp.Length - 2) : tmp;

            	// Mode 0 hides the transaction canvas and blind, mode 1 shows them, and mode 2
            	// only updates the two value labels without changing visibility.
            	switch (Convert.ToInt32(message.Substring(3, 1)))
                {
                	case 0:                		
            		    grdBlind.Visibility = cvsTransact.Visibility = Visibility.Hidden;
            		    break;
                    case 1:                		
            		    grdBlind.Visibility = cvsTransact.Visibility = Visibility.Visible;
            		    break;
                    case 2:
                        // Mode 2 reads two fixed five-character fields: the target at indexes 4 to
                        // 8 and the value at 9 to 13. The message therefore needs at least 14
                        // characters, and "TX:20010000050" shows "00100" and "00050".
                        lblTransTGT.Content = message.Substring(4, 5);
                        lblTransVal.Content = message.Substring(9, 5);
                        break;
                }
            }
        }
        #endregion

        #region "Script"
        /// <summary>
        /// Runs on the background worker. Container elements call processScript on themselves, so
        /// the script is walked depth-first in document order. Cancellation is checked on entry,
        /// before each child element and before each loop pass, so a cancel stops new steps but
        /// lets the current device call finish.
        /// </summary>
        private void processScript(XmlElement parentElement)
        {
            if (!(_bgw.CancellationPending))
            {
                // iCount and iComplete are scratch counters shared by the cases, and each case
                // that uses them resets them first.
                int iCount = 0;     //List Count
                int iComplete = 0;  //Tasks Completed
                List<statusMessage> taskList = new List<statusMessage>();

                /*For each node at the level, do something depending on the element name...*/
                foreach (XmlElement x in parentElement.SelectNodes("*"))
                {                    
                    /*Only continue if a cancellation hasn't been requested...*/
                    if (!(_bgw.CancellationPending))
                    {
                        // A fresh list for every element means each element's messages are
                        // reported as one batch after the switch. Cases that call
                        // reportDirectProgress send their messages at once instead and leave this
                        // list empty, so nothing more is reported for them.
                        taskList = new List<statusMessage>();
                        /*Process element depending on it's name...*/
                        switch (x.Name.ToUpper())
                        {
                            // The children run before updateConfigSummary because the summary
                            // reads _scl and _shl, which the COINSPECS and HOPPERS children fill.
                            // Without those children, the summary has nothing to read.
                            case "SETTINGS":
                                /*Build logfiles header*/
                                performBuildLogHeader(false);
                                processScript(x);
                                /*Add entry to list of tasks*/
                                updateConfigSummary();
                                break;
                            case "LOOP":
                                /*Process element a certain number of times*/
                                if (x.Attributes.Count > 0)
                                {
                                    // Count is matched case-insensitively. With Count="3" the
                                    // children run three times, and each pass first reports
                                    // "Iteration n of 3" directly. A cancel mid-loop skips the
                                    // remaining passes, although the for loop still counts through
                                    // them.
                                    int reps = Convert.ToInt32(getXMLAttribute(x.Attributes, "Count"));
                                    for (int i = 0; i < reps; i++)
                                    {
                                        /*Only action this if bgw hasn't recieved a cancellation pending message*/
                                        if (!_bgw.CancellationPending)
                                        {
                                            reportDirectProgress(createBGWTaskEntry(string.Format("Iteration {0} of {1}", (i + 1), reps), scriptTaskResult.not_applicable, true));
                                            processScript(x);
                                        }
                                    }
                                }
                                break;
                            case "HOPPERS":
                                /*Routine which declares  the hopper details loaded so that they can be used (for checking against coins inserted, etc)*/
                                if (!(_bgw.CancellationPending))
                                { 
                                    // The hopper children are first passed through processScript
                                    // as commands, then read again below as data.
                                    processScript(x); 
                                    /*Check hopper qty and count match up, otherwise let user know*/
                                    iCount = x.ChildNodes.Count;
                                    iComplete = 0;
                                    _shl = new string[iCount];
                                    foreach (XmlElement e in x.ChildNodes)
                                    {
                                        // Index is 1-based, so Index="2" stores its CoinID in
                                        // _shl[1]. The array is sized by the child count, so an
                                        // Index outside 1..count throws IndexOutOfRangeException,
                                        // and a repeated Index overwrites one slot and leaves
                                        // another null.
                                        _shl[Convert.ToInt32(getXMLAttribute(e.Attributes, "Index")) - 1] = getXMLAttribute(e.Attributes, "CoinID");
                                        iComplete++;
                                    }
                                    if (iComplete == iCount)
                                        taskList.Add(createBGWTaskEntry(String.Format("Hopper details extracted from script ({0} hoppers)", iCount), scriptTaskResult.not_applicable, true));
                                    else
                                        taskList.Add(createBGWTaskEntry(String.Format("Error extracting hopper details ({0} expected, {1} found)", iCount, iComplete), scriptTaskResult.fail, true));
                                }
                                break;
                            case "LOGGING":
                                // LOGGING sets paths only when it has more than two attributes
                                // (Folder, Filename, isOn). Otherwise the earlier values of
                                // _logFP, _sddFP, _sumFP and _logResults stay as they were.
                                if (x.Attributes.Count > 2)
                                {
                                    // The folder is created if missing, so later writes to the
                                    // log, summary and SDD paths have a parent directory.
                                    string foldername = getXMLAttribute(x.Attributes, "Folder");
                                    /*If folder doesn't exist then create it....*/
                                    if (!(Directory.Exists(foldername)))
                                        Directory.CreateDirectory(foldername);                                    
                                    /*Build file path for full log*/
                                    _logFP = System.IO.Path.Combine(getXMLAttribute(x.Attributes, "Folder"), string.Format("{0}_{1}.log", DateTime.Now.ToString("yyyyMMdd"), getXMLAttribute(x.Attributes, "Filename")));
                                    // The full log is named yyyyMMdd_<Filename>.log in Folder, so
                                    // a new file starts each day. SDD downloads go to an "SDD
                                    // Files" subfolder, which readSDDFile creates when needed.
                                    _sddFP = System.IO.Path.Combine(getXMLAttribute(x.Attributes, "Folder"), "SDD Files");
                                    // The summary file is also dated per day but ignores the
                                    // Filename attribute, so every script logging to one folder
                                    // shares it.
                                    _sumFP = System.IO.Path.Combine(getXMLAttribute(x.Attributes, "Folder"), string.Format("{0}_Summary.log", DateTime.Now.ToString("yyyyMMdd")));
                                    // isOn must parse as a boolean ("true" or "false", in any
                                    // case) or Convert.ToBoolean throws. The result gates the
                                    // summary log writes in checkOverallResult.
                                    _logResults = Convert.ToBoolean(getXMLAttribute(x.Attributes, "isOn"));
                                }
                                break;
                            case "FWSOURCEFOLDER":
                                // The inner text is stored as given. Nothing here checks that the
                                // folder exists.
                                _fwSourceFolder = x.InnerText;
                                taskList.Add(createBGWTaskEntry("Firmware source folder identified", scriptTaskResult.not_applicable, true));
                                break;
                            case "FWEXACTFOLDER":
                                _fwxSourceFolder = x.InnerText;
                                taskList.Add(createBGWTaskEntry("Firmware source folder identified for specific firmware match", scriptTaskResult.not_applicable, true));
                                break;
                            case "CSSOURCEFOLDER":
                                _csSourceFolder = x.InnerText;
                                taskList.Add(createBGWTaskEntry("Coin Spec source folder identified", scriptTaskResult.not_applicable, true));
                                break;
                            case "TRANSACTIONTEST":
                                // TimeOut goes into ttto and defaults to 0 when the element has no
                                // attributes. Each child becomes a transactionTest from its inner
                                // text and its Value and Qty attributes.
                                if (x.Attributes.Count > 0)
                                    ttto = Convert.ToInt32(getXMLAttribute(x.Attributes, "TimeOut"));
                                else
                                    ttto = 0;
                                // _ttt is replaced rather than appended to, so a later
                                // TRANSACTIONTEST element discards the earlier list. This list
                                // feeds the coin summary in handleTransactionWindowMessage.
                                _ttt = new List<transactionTest>();
                                iCount = x.ChildNodes.Count;
                                iComplete = 0;
                                foreach (XmlElement e in x.ChildNodes)
                                {
                                    _ttt.Add(new transactionTest(e.InnerText, Convert.ToInt32(getXMLAttribute(e.Attributes, "Value")), Convert.ToInt32(getXMLAttribute(e.Attributes, "Qty"))));
                                    iComplete++;
                                }
                                if (iComplete == iCount)
                                    taskList.Add(createBGWTaskEntry(String.Format("Transaction test extracted from script ({0} coins)", iCount), scriptTaskResult.not_applicable, true));
                                else
                                    taskList.Add(createBGWTaskEntry(String.Format("Error extracting transaction test details ({0} expected, {1} found)", iCount, iComplete), scriptTaskResult.fail, true));
                                break;
                            case "COINSPECS":
                                /*Check coin spec qty and count match up, otherwise let user know*/
                                iCount = x.ChildNodes.Count;
                                iComplete = 0;
                                _scl = new string[iCount];
                                if (x.ChildNodes.Count == iCount)
                                {
                                    foreach (XmlElement e in x.ChildNodes)
                                    {
                                        // Position is 1-based like the hopper Index, so
                                        // Position="1" fills _scl[0]. Specs are uppercased here
                                        // before updateConfigSummary compares their first five
                                        // characters with the hopper coin IDs.
                                        _scl[Convert.ToInt32(getXMLAttribute(e.Attributes, "Position")) - 1] = e.InnerText.ToUpper();
                                        iComplete++;
                                    }
                                }
                                else
                                    taskList.Add(createBGWTaskEntry(String.Format("Configuration coin spec qty is {0} but {1} specs are listed. Please correct this error in the test script.", iCount, x.ChildNodes.Count), scriptTaskResult.fail, true));

                                if (iComplete == iCount)
                                    taskList.Add(createBGWTaskEntry(String.Format("Coin spec details extracted from script ({0} positions)", iCount), scriptTaskResult.not_applicable, true));
                                else
                                    taskList.Add(createBGWTaskEntry(String.Format("Error extracting coin spec details ({0} expected, {1} found)", iCount, iComplete), scriptTaskResult.fail, true));
                                break;
                            case "RETAILMACRO":
                                // Only the file name is kept; it is not opened or checked here.
                                _rmFileName = x.InnerText;
                                taskList.Add(createBGWTaskEntry("Retail Macro file name identified.", scriptTaskResult.not_applicable, true));
                                break;
                            case "INFO":
                                // INFO copies its text into the progress list as a not_applicable
                                // entry, which lets a script label its own sections.
                                taskList.Add(createBGWTaskEntry(x.InnerText, scriptTaskResult.not_applicable, true));
                                break;
                            case "SENDPOLL":
                                taskList.Add(sendPoll());
                                break;
                            case "SENDPOLLRECOVER":
                                // Polls once, and on failure tries initDeviceResetAlternative. The
                                // step passes if either succeeds, so one dropped poll can be
                                // recovered from instead of failing the run.
                                if (_cct.sendPoll())
                                    taskList.Add(createBGWTaskEntry("Poll response: ACK (recoverable poll)", scriptTaskResult.pass, true));
                                else
                                {
                                    if (initDeviceResetAlternative())
                                        taskList.Add(createBGWTaskEntry("Poll responded with ACK after attached device reset.", scriptTaskResult.pass, true));
                                    else
                                        taskList.Add(createBGWTaskEntry(string.Format("Could not establish connection to {0} after failing to poll.", _productName), scriptTaskResult.fail, true));
                                }
                                break;
                            case "DOWNLOADSDD":
                                // Downloading depends on _sddFP, which LOGGING sets. When it is
                                // empty, the element is skipped without any message.
                                if (_sddFP.Length > 0)
                                {
                                    if (_cct.sendPoll())
                                        taskList.Add(readSDDFile());
                                    else
                                    {
                                        // When the first poll fails, no download is attempted even
                                        // if the reset brings the device back, so that branch is
                                        // still recorded as a fail.
                                        if (initDeviceResetAlternative())
                                            taskList.Add(createBGWTaskEntry("Poll responded with ACK after attached device reset (Download SDD).", scriptTaskResult.fail, true));
                                        else
                                            taskList.Add(createBGWTaskEntry(string.Format("Could not establish connection to {0} after failing to download SDD.", _productName), scriptTaskResult.fail, true));
                                    }
                                }
                                break;
                            /*Commands relevant to connecting to a device*/
                            case "READSERIALNUMBER":
                                // Device is the numeric ID also used by getPeripheralDescription
                                // (1 to 9). The read helpers cast it straight to
                                // ccTalk.peripheralTypes. Without an attribute the element is
                                // skipped silently.
                                if (x.Attributes.Count > 0)
                                    taskList.Add(readSerialNumber(Convert.ToInt32(getXMLAttribute(x.Attributes, "Device"))));
                                break;
                            case "READPRODUCTID":
                                if (x.Attributes.Count > 0)
                                    taskList.Add(readProductID(Convert.ToInt32(getXMLAttribute(x.Attributes, "Device"))));
                                break;
                            case "READFIRMWAREREVISION":
                                if (x.Attributes.Count > 0)
                                    taskList.Add(readFirmwareRevision(Convert.ToInt32(getXMLAttribute(x.Attributes, "Device"))));
                                break;
                            case "READBUILDCODE":
                                if (x.Attributes.Count > 0)
                                    taskList.Add(readBuildCode(Convert.ToInt32(getXMLAttribute(x.Attributes, "Device"))));
                                break;
                            case "UPGRADEFIRMWARE":
                                if (x.Attributes.Count > 0)
                                    doFirmwareUpradeIfRequired(System.Convert.ToInt32(getXMLAttribute(x.Attributes, "Device")));
                                break;
                            case "EXACTFIRMWARE":
                                // Needs both Device and FORCEUPDATE, and FORCEUPDATE must parse as
                                // a boolean.
                                if (x.Attributes.Count > 1)
                                    doExactFirmwareUpgrade(System.Convert.ToInt32(getXMLAttribute(x.Attributes, "Device")), System.Convert.ToBoolean(getXMLAttribute(x.Attributes, "FORCEUPDATE")));
                                break;
                            case "CONFIRMPERIPHERALFITTED":
                                if (x.Attributes.Count > 0)
                                {
                                    // Children run only when the device is fitted, which makes
                                    // this element a conditional block. The result line is sent at
                                    // once with reportDirectProgress, so it appears before
                                    // anything the children report.
                                    int type = Convert.ToInt32(getXMLAttribute(x.Attributes, "Device"));
                                    if (checkPeripheralFitted(type))
                                    {
                                        reportDirectProgress(createBGWTaskEntry(string.Format("{0} is fitted", getPeripheralDescription(type)), scriptTaskResult.pass, true));
                                        if (!(_bgw.CancellationPending))
                                            processScript(x);
                                    }
                                    else
                                        reportDirectProgress(createBGWTaskEntry(string.Format("{0} is not fitted", getPeripheralDescription(type)), scriptTaskResult.fail, true));
                                }
                                break;
                            case "CHECKCONDITION":
                                // Blocks this worker thread until the operator has acknowledged
                                // three prompts in turn.
                                checkCondition();
                                break;
                            case "READPERIPHERALFITTED":
                                if (x.Attributes.Count > 0)
                                {
                                    int type = Convert.ToInt32(getXMLAttribute(x.Attributes, "Device"));
                                    // Unlike CONFIRMPERIPHERALFITTED, this only records fitted or
                                    // not fitted as not_applicable and never runs children.
                                    if (checkPeripheralFitted(Convert.ToInt32(getXMLAttribute(x.Attributes, "Device"))))
                                        taskList.Add(createBGWTaskEntry(String.Format("{0} is fitted", getPeripheralDescription(type)), scriptTaskResult.not_applicable, true));
                                    else
                                        taskList.Add(createBGWTaskEntry(String.Format("{0} is not fitted", getPeripheralDescription(type)), scriptTaskResult.not_applicable, true));
                                }
                                break;
                            case "READCOINID":
                                // Needs both Device and Index; with fewer than two attributes
                                // nothing is read.
                                if (x.Attributes.Count > 1)
                                    taskList.Add(readCoinIDStatusMessage(Convert.ToInt32(getXMLAttribute(x.Attributes, "Device")), Convert.ToInt32(getXMLAttribute(x.Attributes, "Index"))));
                                break;
                            case "READCOINISSUE":
                                if (x.Attributes.Count > 1)
                                    taskList.Add(readCoinIssueStatusMessage(Convert.ToInt32(getXMLAttribute(x.Attributes, "Device")), Convert.ToInt32(getXMLAttribute(x.Attributes, "Index"))));
                                break;
                            case "UPGRADECOINSPECS":
                                doCoinSpecUpgradeIfRequired();
                                break;
                            case "UPGRADECOINISSUES":
                                doCoinIssueUpgradeIfRequired();
                                break;
                            case "RESET":
                                performReset();
                                break;
                            case "BLINDRESET":
                                performResetIgnoreResult();
                                break;
                            case "REAFATALFAULTCODE":
                                readRetailFaultCode();
                                break;
                            case "READFATALNONFATALFAULTCODES":
                                readFatalNonFatalFaultCodes();
                                break;
                            case "READRTC":
                                readRealTimeClock(true);
                                break;
                            case "READRTCMOD":
                                readRealTimeClockModified();
                                break;
                            case "READHOPPERCOINID":
                                if (x.Attributes.Count > 0)
                                    readHopperCoinID(Convert.ToInt32(getXMLAttribute(x.Attributes, "Hopper")), true);
                                break;
                            case "READHOPPERBALANCE":
                                if (x.Attributes.Count > 0)
                                    readHopperBalance(Convert.ToInt32(getXMLAttribute(x.Attributes, "Hopper")), true);
                                break;
                            case "SETHOPPERCOINIDS":
                                // Writes each hopper's coin ID from _shl, numbering hoppers from
                                // 1. HOPPERS must therefore have run first so that _shl holds the
                                // IDs.
                                for (int i = 0; i < _shl.Length; i++)
                                {
                                    setHopperCoinID(i + 1, _shl[i], true);
                                }
                                break;
                            case "READCASHBOXVALUE":
                                readCashboxValue(true);
                                break;
                            case "SETCASHBOXVALUE":
                                if (x.Attributes.Count > 0)
                                    setCashboxValue(Convert.ToInt32(getXMLAttribute(x.Attributes, "Value")), true);
                                break;
                            case "SETHOPPERBALANCE":
                                if (x.Attributes.Count > 1)
                                    setHopperBalance(Convert.ToInt32(getXMLAttribute(x.Attributes, "Hopper")), Convert.ToInt32(getXMLAttribute(x.Attributes, "Value")), true); 
                                break;
                            case "RUNTRANSACTIONTEST":                               
                                // The coin list is read from the device once and used for both
                                // halves. Money out runs only if money in returned true.
                                String[] cl = buildCoinIDList();
                                if (testMoneyIn(cl))
                                {
                                    testMoneyOut(cl);
                                }
                                break;
                            case "RUNTRANSACTIONTESTIN":
                                testMoneyIn(buildCoinIDList());
                                break;
                            case "RUNTRANSACTIONTESTOUT":
                                testMoneyOut(buildCoinIDList());
                                break;
                            case "CLEARAUDITCOUNTER":
                                if (x.Attributes.Count > 1)
                                    clearAuditCounter(System.Convert.ToInt32(getXMLAttribute(x.Attributes, "AUDITINDEX")), System.Convert.ToInt32(getXMLAttribute(x.Attributes, "COUNTERINDEX")));
                                break;
                            case "READAUDITCOUNTER":
                                if (x.Attributes.Count > 1)
                                    readAuditCounter(System.Convert.ToInt32(getXMLAttribute(x.Attributes, "AUDITINDEX")), System.Convert.ToInt32(getXMLAttribute(x.Attributes, "COUNTERINDEX")), true);
                                break;
                            case "PAUSE":
                                // LENGTH is in milliseconds, and the worker sleeps for the whole
                                // time, so a cancel is not seen until the sleep ends.
                                if (x.Attributes.Count > 0)
                                    System.Threading.Thread.Sleep(System.Convert.ToInt32(getXMLAttribute(x.Attributes, "LENGTH")));
                                break;
                            case "READACTIVITYREGISTER":
                                taskList.Add(displayActivityRegister());
                                break;
                            case "READINPUTLINES":
                                taskList.Add(displayInputLines());
                                break;
                            case "READOPTOSTATES":
                                taskList.Add(displayOptoStates());
                                break;
                            case "HOPPERBARCHECK":
                                // LIMIT is converted to an integer and handed to the check
                                // routine.
                                performHopperBarCheck(System.Convert.ToInt32(getXMLAttribute(x.Attributes, "LIMIT")));
                                break;
                            case "HOPPERSHUTECOVERCHECK":
                                performHopperChuteCoverCheck(System.Convert.ToInt32(getXMLAttribute(x.Attributes, "LIMIT")));
                                break;
                            case "SORTERSEATCHECK":
                                performSorterSeatCheck(System.Convert.ToInt32(getXMLAttribute(x.Attributes, "LIMIT")));
                                break;
                            case "HOPPERNUMBERCHECK":
                                // QTY is the expected hopper count passed to
                                // performHopperFitCheckAuto.
                                performHopperFitCheckAuto(Convert.ToInt32(getXMLAttribute(x.Attributes, "QTY")));
                                break;
                            case "ADDLOGHEADER":
                                performBuildLogHeader(true);
                                break;
                            case "COMPATIBILITYCHECK":
                                systemCompatibilityCheck();
                                break;
                        }

                        /*If this XmlElement is a task (checked pressence in above switch block) then process recent list of events*/
                        if (taskList.Count > 0)
                            _bgw.ReportProgress((0), taskList);
                    }
                }
            }
        }

        /// <summary>
        /// Create a summary of the configuration about to be used and report it back to the parent thread.
        /// </summary>
        private void updateConfigSummary()
        {
            // Builds one line listing every coin spec and tags each with the first hopper whose
            // coin ID shares its first five characters. For example, with _scl {"ABCDE1","FGHIJ1"}
            // and _shl {"XYZAB2","ABCDE2"}, the result is "ABCDE1 (Hopper 2), FGHIJ1".
            string tmp = string.Empty;
            
            int n = 0;
            foreach (string s in _scl)
            {
                // n is reset per spec, so 0 means no hopper matched this spec.
                n = 0;
                /*Identify hopper '.....' etc*/
                for (int h = 0; h < _shl.Length; h++)
                {
                    // Both strings need at least five characters or Substring throws. The break
                    // keeps the lowest matching hopper number.
                    if (s.Substring(0, 5) == _shl[h].Substring(0, 5))
                    {
                        n = h + 1;
                        break;
                    }
                }
                if (n > 0)
                    tmp += String.Format("{0} (Hopper {1}), ", s, n);
                else
                    tmp += String.Format("{0}, ", s);
            }

            // With no specs, tmp stays empty and nothing is reported. Otherwise the final ", " is
            // cut.
            if (tmp.Length > 1)
            {
                tmp = tmp.Substring(0, tmp.Length - 2);
                List<statusMessage> taskList = new List<statusMessage>();
                // The summary goes out as a SUMMARY-type message tagged "IX:" through the same
                // ReportProgress channel as the task results.
                taskList.Add(new statusMessage(interactiveMessageType.SUMMARY, tmp, false, "IX:"));
                _bgw.ReportProgress((0), taskList);
            }
        }

        /// <summary>
        /// Code to indicate that all conditions are correct for Self Config to be performed
        /// </summary>
        private void checkCondition()
        {
            // isOK is cleared before each prompt, so an earlier acknowledgement cannot satisfy the
            // next one. Each wait polls the flag every 200 ms.
            isOK = false;
            reportDirectProgress(new statusMessage(interactiveMessageType.SHOWWITHBUTTON, "Ensure Validator & Hoppers are fitted.", true, "OX:"));
            while (!(isOK))
            {
                System.Threading.Thread.Sleep(200);
            }

            isOK = false;
            reportDirectProgress(new statusMessage(interactiveMessageType.SHOWWITHBUTTON, "Ensure Hopper Bar & Cashbox Chute are closed.", true, "OX:"));

            while (!(isOK))
            {
                System.Threading.Thread.Sleep(200);
            }

            isOK = false;
            reportDirectProgress(new statusMessage(interactiveMessageType.SHOWWITHBUTTON, "Ensure Sorter is fitted & locked.", true, "OX:"));

            while (!(isOK))
            {
                System.Threading.Thread.Sleep(200);
            }

            isOK = false;
            // After the last prompt, the flag is cleared again and a HIDE message closes the
            // prompt.
            reportDirectProgress(new statusMessage(interactiveMessageType.HIDE, "", true, "OX:"));
        }

        /// <summary>
        /// Used by the UI to check result of HLP. 
        /// </summary>
        /// <param name="finalCheck"></param>
        private void checkOverallResult(bool finalCheck)
        {            
            // Reads the result icons of lstMessage. Each item is expected to hold a StackPanel
            // whose first child is an Image and whose optional second child is a Label carrying
            // the message text.
            StackPanel sp = null;
            Image img = null;
            Label supl = null;
            List<string> msgList = new List<string>();
            int failCount = 0;

            grdBlind.Visibility = Visibility.Hidden;            
            if (lstMessage.Items.Count > 0)
            {
                foreach (ListBoxItem lbi in lstMessage.Items)
                {
                    sp = null;
                    img = null;
                    // An item of any other shape throws on a cast and is skipped by the empty
                    // catch, so only entries with that layout are counted.
                    try
                    {
                        sp = (StackPanel)(lbi.Content);
                        if (sp.Children.Count > 0)
                            img = (Image)(sp.Children[0]);

                        if (sp.Children.Count > 1)
                            supl = (Label)(sp.Children[1]);
                        else
                            supl = null;

                        if (img != null)
                        {
                            // An entry counts as failed when its image tooltip reads "failed" in
                            // any case, and its label text is kept for the summary log.
                            if (img.ToolTip.ToString().ToLower() == "failed")
                            {
                                failCount++;
                                if (supl != null)
                                    msgList.Add(supl.Content.ToString());
                            }
                        }
                    }
                    catch { }
                }
            }

            // The serial number shown on the result panel comes from snForTest.
            lblChNum.Content = snForTest;

            // Any failure shows FAIL whatever finalCheck is, while PASS is shown only on the final
            // check. A non-final check with no failures leaves the result labels unchanged but
            // still shows cvsResult below.
            if (failCount > 0)
            {
                lblResult.Content = "FAIL!";
                // The summary log is written only when the LOGGING element set isOn to true.
                if (_logResults)
                    addToSummaryLog(false, msgList);
                imgResultPass.Visibility = Visibility.Hidden;
                imgResultFail.Visibility = Visibility.Visible;
            }
            else if (finalCheck)
            {
                lblResult.Content = "PASS!";
                if (_logResults)
                    addToSummaryLog(true, msgList);
                imgResultPass.Visibility = Visibility.Visible;
                imgResultFail.Visibility = Visibility.Hidden;
            }

            cvsTransact.Visibility = Visibility.Hidden;
            cvsResult.Visibility = Visibility.Visible;
            // Scrolls to the last message so the end of the run is visible.
            if (lstMessage.Items.Count > 2)
                lstMessage.ScrollIntoView(lstMessage.Items[lstMessage.Items.Count - 1]);
        }
        #endregion

        #region "Helpers - additional functions to determine info on status"
        /// <summary>
        /// Retrieve attribute value from an XmlAttributeCollection object.
        /// </summary>
        /// <param name="attrs"></param>
        /// <param name="attributeName"></param>
        /// <returns></returns>
        private string getXMLAttribute(XmlAttributeCollection attrs, string attributeName)
        {
            // Returns "" when the attribute is missing. Names compare case-insensitively, so
            // "count" matches Count, and if several names differ only by case the last one wins.
            string s = string.Empty;

            foreach (XmlAttribute xa in attrs)
            {
                if (xa.Name.ToUpper() == attributeName.ToUpper())
                    s = xa.Value;
            }

            return s;
        }

        /// <summary>
        /// Retrieve a string which indicated what kind of peripheral (device type) a given device address represents.
        /// </summary>
        /// <param name="deviceID"></param>
        /// <returns></returns>
        private string getPeripheralDescription(int deviceID)
        {
            // IDs 1 to 9 name the controller, validator, four hoppers, transfer chamber, cashbox
            // and door controller. Any other number gives "Unrecognised Device".
            string s = "Unrecognised Device";
            switch (deviceID)
            {
                case 1:
                    s = string.Format("{0} controller", _productName);
                    break;
                case 2:
                    s = "Validator";
                    break;
                case 3:
                    s = "Hopper 1";
                    break;
                case 4:
                    s = "Hopper 2";
                    break;
                case 5:
                    s = "Hopper 3";
                    break;
                case 6:
                    s = "Hopper 4";
                    break;
                case 7:
                    s = "Transfer Chamber";
                    break;
                case 8:
                    s = "Cashbox";
                    break;
                case 9:
                    s = "Door Controller";
                    break;
                default:
                    break;
            }
            return s;
        }

        /// <summary>
        /// Retrieve a string which indicated what kind of peripheral (device type) a given device address represents.
        /// </summary>
        /// <param name="deviceID"></param>
        /// <returns></returns>
        private string getPeripheralDescription(ccTalk.peripheralAddress deviceID)
        {
            // Same mapping keyed by ccTalk address. Here the controller is named by _productName
            // alone, without the word "controller".
            string s = "Unrecognised Device";
            switch (deviceID)
            {
                case ccTalk.peripheralAddress.CONTROLLER:
                    s = _productName;
                    break;
                case ccTalk.peripheralAddress.COIN_ACCEPTOR:
                    s = "Validator";
                    break;
                case ccTalk.peripheralAddress.HOPPER_1:
                    s = "Hopper 1";
                    break;
                case ccTalk.peripheralAddress.HOPPER_2:
                    s = "Hopper 2";
                    break;
                case ccTalk.peripheralAddress.HOPPER_3:
                    s = "Hopper 3";
                    break;
                case ccTalk.peripheralAddress.HOPPER_4:
                    s = "Hopper 4";
                    break;
                case ccTalk.peripheralAddress.DENOMINATOR_1:
                    s = "Transfer Chamber";
                    break;
                case ccTalk.peripheralAddress.DENOMINATOR_2:
                    s = "Cashbox";
                    break;
                case ccTalk.peripheralAddress.DOOR_CONTROLLER:
                    s = "Door Controller";
                    break;
                default:
                    break;
            }
            return s;
        }

        /// <summary>
        /// Retrieve cctalk peripheral address from the device ID.
        /// </summary>
        /// <param name="deviceID"></param>
        /// <returns></returns>
        private ccTalk.peripheralAddress getPeripheralTypeAddress(int deviceID)
        {
            // Uses the same 1-to-9 numbering as getPeripheralDescription(int), and unmatched IDs
            // return NONE.
            ccTalk.peripheralAddress pa = ccTalk.peripheralAddress.NONE;
            switch (deviceID)
            {
                case 2:
                    pa = ccTalk.peripheralAddress.COIN_ACCEPTOR;
                    break;
                case 1:
                    pa = ccTalk.peripheralAddress.CONTROLLER;
                    break;
                case 7:
                    pa = ccTalk.peripheralAddress.DENOMINATOR_1;
                    break;
                case 8:
                    pa = ccTalk.peripheralAddress.DENOMINATOR_2;
                    break;
                case 9:
                    pa = ccTalk.peripheralAddress.DOOR_CONTROLLER;
                    break;
                case 3:
                    pa = ccTalk.peripheralAddress.HOPPER_1;
                    break;
                case 4:
                    pa = ccTalk.peripheralAddress.HOPPER_2;
                    break;
                case 5:
                    pa = ccTalk.peripheralAddress.HOPPER_3;
                    break;
                case 6:
                    pa = ccTalk.peripheralAddress.HOPPER_4;
                    break;
            }
            return pa;
        }

        /// <summary>
        /// helper - Read coins configuration of the coin acceptor
        /// </summary>
        /// <returns></returns>
        private string[] buildCoinIDList()
        {
            // Queries coin positions 1 to 16 and stores each at index position - 1. An empty reply
            // or one starting with "." becomes an empty string, and other IDs are uppercased.
            string[] s = new string[16];
            string t = string.Empty;
            for (int i = 0; i < 16; i++)
            {
                t = _cct.requestMasterCoinListID((i + 1));
                if (t.Length > 0)
                {
                    if (t.Substring(0, 1) != ".")
                        s[i] = t.ToUpper();
                    else
                        s[i] = string.Empty;
                }
                else
                    s[i] = string.Empty;
            }
            return s;
        }

        #endregion
        
        #region "Utility Functions"
        /// <summary>
        /// read serial number of a given hardware item within the CR5000.
        /// </summary>
        /// <param name="deviceID"></param>
        /// <returns></returns>
        private statusMessage readSerialNumber(int deviceID)
        {
            statusMessage sm = new statusMessage();
            // The int ID is cast directly to ccTalk.peripheralTypes, so the script numbering
            // follows that enum's values. A serial of zero or less counts as a failure.
            int sn = _cct.getPeripheralSerialNumber((ccTalk.peripheralTypes)deviceID);

            if(sn > 0)
                sm = createBGWTaskEntry(String.Format("{0} Serial Number: {1}", getPeripheralDescription(deviceID), sn), scriptTaskResult.pass, true);
            else
                sm = createBGWTaskEntry(string.Format("{0} Serial Number could not be determined", getPeripheralDescription(deviceID)), scriptTaskResult.fail, true);

            return sm;
        }

        /// <summary>
        /// Read the SDD data and write it to a file in the SDD folder.
        /// </summary>
        /// <returns></returns>
        private statusMessage readSDDFile()
        {
            statusMessage result = new statusMessage();
            // Without an SDD path from LOGGING, the device is not queried and the result is
            // not_applicable rather than fail.
            if (_sddFP.Length > 0)
            {
                if (!(Directory.Exists(_sddFP)))
                    Directory.CreateDirectory(_sddFP);
                // The file name is SDD_<yyyyMMddHHmmss>_ followed by the controller and both
                // denominator serial numbers, each padded to seven digits, so serial 1234 becomes
                // 0001234. This costs three serial-number reads before the data itself is read.
                string filePath = System.IO.Path.Combine(_sddFP, string.Format("SDD_{0}_{1:D7}_{2:D7}_{3:D7}.bin", DateTime.Now.ToString("yyyyMMddHHmmss"), _cct.getPeripheralSerialNumber(ccTalk.peripheralTypes.CONTROLLER), _cct.getPeripheralSerialNumber(ccTalk.peripheralTypes.DENOMINATOR_1), _cct.getPeripheralSerialNumber(ccTalk.peripheralTypes.DENOMINATOR_2)));

                byte[] dl = _cct.readSDDFile();
                // An empty byte array is treated as a failed read, and nothing is written.
                if (dl.Length > 0)
                {
                    // Any existing file of the same name is deleted first. The write is then
                    // confirmed by checking that the file exists, and any exception becomes a fail
                    // message carrying its text.
                    if (File.Exists(filePath))
                        File.Delete(filePath);
                    try
                    {
                        File.WriteAllBytes(filePath, dl);

                        if (File.Exists(filePath))
                            result = createBGWTaskEntry(string.Format("SDD file created ({0})", filePath), scriptTaskResult.pass, true);
                        else
                            result = createBGWTaskEntry(string.Format("Unexpected error detected while writing SDD file to disk ({0})", filePath), scriptTaskResult.fail, true);
                    }
                    catch (Exception ex)
                    {
                        result = createBGWTaskEntry(string.Format("Failed to write SDD file ({0}) [{1}]", filePath, ex.Message), scriptTaskResult.fail, true);
                    }
                }
                else
                    result = createBGWTaskEntry(string.Format("Failed to read SDD data from {0}", _productName), scriptTaskResult.fail, true);
            }
            else
                result = createBGWTaskEntry("Did not attempt to download SDD file. Logging doesn't appear to be enabled.", scriptTaskResult.not_applicable, true);

            return result;
        }

        /// <summary>
        /// read serial number of a given hardware item within the CR5000 - unformatted
        /// </summary>
        /// <param name="deviceID"></param>
        /// <returns></returns>
        private int readSerialNumberInt(int deviceID)
        {
            // Returns the raw serial number with no pass or fail judgement, using the same enum
            // cast as readSerialNumber.
            return _cct.getPeripheralSerialNumber((ccTalk.peripheralTypes)deviceID);
        }

        /// <summary>
        /// read product id of a given hardware item within the CR5000.
        /// </summary>
        /// <param name="deviceID"></param>
        /// <returns></returns>
        private statusMessage readProductID(int deviceID)
        {
            statusMessage sm = new statusMessage();
            string sn = _cct.getPeripheralProductCode((ccTalk.peripheralTypes)deviceID);

            // An empty product code string counts as failure.
            if (sn.Length > 0)
                sm = createBGWTaskEntry(String.Format("{0} Product ID: {1}", getPeripheralDescription(deviceID), sn), scriptTaskResult.pass, true);
            else
                sm = createBGWTaskEntry(string.Format("{0} product ID could not be determined", getPeripheralDescription(deviceID)), scriptTaskResult.fail, true);

            return sm;
        }

        /// <summary>
        /// read product firmware revision of a given hardware item within the CR5000.
        /// </summary>
        /// <param name="deviceID"></param>
        /// <returns></returns>
        private statusMessage readFirmwareRevision(int deviceID)
        {
            statusMessage sm = new statusMessage();
            string sn = _cct.getPeripheralFirmware((ccTalk.peripheralTypes)deviceID);

            // An empty firmware string counts as failure, as with the product ID.
            if (sn.Length > 0)
                sm = createBGWTaskEntry(String.Format("{0} Firmware Revision: {1}", getPeripheralDescription(deviceID), sn), scriptTaskResult.pass, true);
            else
                sm = createBGWTaskEntry(string.Format("{0} Firmware Revision could not be determined", getPeripheralDescription(deviceID)), scriptTaskResult.fail, true);

            return sm;
        }
        #endregion
    }
}
