/*
 * Finds USB HID devices through SetupAPI and exchanges ccTalk frames with one of them through
 * Win32 file handles and the device's fixed-size reports. HIDBrowseDevices lists the HID
 * interfaces that are present and reads each one's IDs and strings into HIDDeviceInfo records;
 * Browse keeps only one fixed vendor and product ID pair. HIDDevice.Open takes such a record and
 * has to reach HidP_GetCaps before reads or writes do anything, because the report lengths it
 * stores size every transfer. WriteCCTalk splits a request into output reports, and ReadCCTalk
 * then gathers input reports until a reply is whole. It passes the reply to a decoder chosen by
 * reply type, which fills the shared clsCCTalkResponse exposed as ccTalkResponse.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.ComponentModel;
using System.Collections.Generic;
using Microsoft.Win32.SafeHandles;
using System.Threading;

using System.Xml.Serialization;
using System.IO;

using ccTalk;

namespace HID
{
        /// <summary>
        /// Holds three handles on one device path, plus its capabilities. The response object is
        /// reused across calls and is passed to reset at the start of each ReadCCTalk, so every
        /// decoder writes into the same instance.
        /// </summary>
        public class HIDDevice : IDisposable
        {
            /// <summary>
            /// Log file that writeToLog appends to, in the current user's Personal (Documents)
            /// folder.
            /// </summary>
            private string logFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "CR5000CM.log");
            /// <summary>
            /// Opened with no read or write access; Open uses it only to query attributes and
            /// preparsed data.
            /// </summary>
            private SafeFileHandle _sfh;
            /// <summary>
            /// Write handle without the overlapped flag, because Write passes no OVERLAPPED
            /// structure to WriteFile.
            /// </summary>
            private SafeFileHandle _whdl;
            /// <summary>
            /// Read handle opened for overlapped I/O, so that ReadInterruptTransfer can wait on an
            /// event with a timeout instead of blocking forever. WriteCCTalk also flushes its queue
            /// before each request.
            /// </summary>
            private SafeFileHandle _rhdl;
            /// <summary>
            /// Preparsed data filled by HidD_GetPreparsedData; HidP_GetCaps needs it to produce
            /// _hcap.
            /// </summary>
            private IntPtr _ppdh;
            /// <summary>
            /// Report sizes used by every transfer. They stay zero unless Open reaches
            /// HidP_GetCaps, and in that case Read returns false and WriteCCTalk sends nothing.
            /// </summary>
            private Libraries.HidPCapabilities _hcap;
            private Libraries.HiddAttributtes _hatt;
            private ccTalk.clsCCTalkResponse _resp = new ccTalk.clsCCTalkResponse();

            /// <summary>
            /// Milliseconds that ReadInterruptTransfer waits for one input report before it cancels
            /// the read.
            /// </summary>
            private const int __DEFAULT_TIMEOUT = 1000;
            /// <summary>
            /// Written into byte 0 of every output report that WriteCCTalk builds.
            /// </summary>
            private const byte __DEFAULT_REPORTID = 0x00;
            /// <summary>
            /// Milliseconds ReadCCTalk sleeps after a read that produced no report.
            /// </summary>
            private const int __READ_DELAY_LOOP = 10;
            /// <summary>
            /// Base reply window in milliseconds; ReadCCTalk adds the caller's additionalTimeout to
            /// it.
            /// </summary>
            private const int __RX_TIMEOUT = 500;

            /// <summary>
            /// Base year that handleDate adds to the 5-bit year offset. It is -1 until a caller
            /// sets ccTalkBaseYear, so until then dates decode relative to -1.
            /// </summary>
            private int _cby = -1;
            /// <summary>
            /// Serial number copied from the HIDDeviceInfo passed to Open.
            /// </summary>
            private string _hsn = string.Empty;

            public ccTalk.clsCCTalkResponse ccTalkResponse { get { return _resp; } }
            public int ccTalkBaseYear { set { _cby = value; } get { return _cby; } }
            public string serialNumberHID { get { return _hsn; } }
            /// <summary>
            /// Opens the device in stages, and each stage runs only if the previous one worked:
            /// query handle, attributes, preparsed data, then the write and read handles,
            /// capabilities and a queue flush. It returns true only when the final flush succeeds.
            /// A false result can therefore still leave handles and capabilities set.
            /// </summary>
            public bool Open(HIDDeviceInfo deviceInfo)
            {
                bool value = false;
                _hsn = deviceInfo.SerialNumber;
                // Win32 values: share mode 3 lets other readers and writers keep the device open,
                // and creation disposition 3 opens an existing device only.
                _sfh = Libraries.CreateFile(deviceInfo.Path, 0, 3, IntPtr.Zero, 3, 0, IntPtr.Zero);
                if (!_sfh.IsInvalid)
                {
                    // HidD_GetAttributes expects Size to hold the structure size before the call.
                    _hatt.Size = Marshal.SizeOf(typeof(Libraries.HiddAttributtes));
                    if (Libraries.HidD_GetAttributes(_sfh, ref _hatt))
                    {
                        if (Libraries.HidD_GetPreparsedData(_sfh, ref _ppdh))
                        {
                            _whdl = Libraries.CreateFile(deviceInfo.Path, Libraries.GenericWrite, 3, IntPtr.Zero, 3, 0, IntPtr.Zero);
                            // Only this handle has the overlapped flag, matching the OVERLAPPED
                            // structure that ReadInterruptTransfer passes to ReadFile.
                            _rhdl = Libraries.CreateFile(deviceInfo.Path, Libraries.GenericRead, 3, IntPtr.Zero, 3, Libraries.FileFlagOverlapped, IntPtr.Zero);
                            if (!_whdl.IsInvalid && !_rhdl.IsInvalid)
                            {
                                Libraries.HidP_GetCaps(_ppdh, ref _hcap);
                                // Drops input reports already queued by the driver, so the first
                                // read after Open sees fresh data.
                                value = Libraries.HidD_FlushQueue(_rhdl);
                            }
                        }
                    }
                }
                return value;
            }
            /// <summary>
            /// Only closes the handles; Dispose does the same through releaseResources.
            /// </summary>
            public void Close()
            {
                releaseResources();
            }
            /// <summary>
            /// Reads one whole input report of InputReportByteLength bytes, including byte 0, which
            /// ReadCCTalk treats as the report ID. On success the caller's array is replaced by a
            /// new copy. On failure it is left as it was, which may be null.
            /// </summary>
            public bool Read(ref byte[] buffer)
            {
                bool result = false;

                if (_hcap.InputReportByteLength > 0)
                {
                    byte[] _buf = new byte[_hcap.InputReportByteLength];

                    if (!_rhdl.IsInvalid)
                    {
                        if (ReadInterruptTransfer(_buf))
                        {
                            buffer = new byte[_buf.Length];
                            for (int x = 0; x < _buf.Length; x++)
                                buffer[x] = _buf[x];
                            result = true;
                        }
                    }
                }

                return result;
            }
            /// <summary>
            /// Runs one overlapped ReadFile on _rhdl and waits up to timeout milliseconds for it to
            /// finish. On success it copies the bytes read into buffer. Every exception is
            /// swallowed and counts as failure. Unmanaged memory and the event are released in all
            /// cases.
            /// </summary>
            private bool ReadInterruptTransfer(byte[] buffer, int timeout = __DEFAULT_TIMEOUT)
            {
                bool result = false;
                IntPtr _const_buffer = IntPtr.Zero, _eventObject = IntPtr.Zero, lpOverlapped = IntPtr.Zero;
                NativeOverlapped _overlappedHID = new NativeOverlapped();
                int _bytesRead = 0;

                try
                {
                    // The read goes into unmanaged memory because an overlapped read can complete
                    // after ReadFile returns, and the garbage collector could move a managed array
                    // by then.
                    _const_buffer = Marshal.AllocHGlobal(buffer.Length);
                    PrepareHIDForOverlappedTransfer(ref _overlappedHID, ref _eventObject);
                    // The OVERLAPPED structure goes into unmanaged memory for the same reason,
                    // because the driver updates it until the read ends.
                    lpOverlapped = Marshal.AllocHGlobal(Marshal.SizeOf(_overlappedHID));
                    Marshal.StructureToPtr(_overlappedHID, lpOverlapped, false);

                    try
                    {
                        // True means a report was already queued and the read finished at once,
                        // with _bytesRead set. False normally means the read is pending on the
                        // event.
                        if (Libraries.ReadFile(_rhdl, _const_buffer, buffer.Length, out _bytesRead, lpOverlapped))
                        {
                            result = true;
                        }
                        else
                        {
                            switch (Libraries.WaitForSingleObject(_eventObject, timeout))
                            {
                                case Libraries.OBJECT_0:
                                    // The event is signalled, so the read is done; this fetches
                                    // its byte count without waiting.
                                    Libraries.GetOverlappedResult(_rhdl, lpOverlapped, out _bytesRead, false);
                                    result = true;
                                    break;
                                case Libraries.WAIT_TIMEOUT:
                                    // No report arrived in time. The read is cancelled and then
                                    // waited on, so that the driver no longer touches the memory
                                    // the finally block frees.
                                    Libraries.CancelIo(_rhdl);
                                    // Wait for the cancelled read to end before its buffers are freed
                                    Libraries.GetOverlappedResult(_rhdl, lpOverlapped, out _bytesRead, true);
                                    result = false;
                                    break;
                                default:
                                    // WAIT_FAILED or any other wait result is handled like a
                                    // timeout.
                                    Libraries.CancelIo(_rhdl);
                                    Libraries.GetOverlappedResult(_rhdl, lpOverlapped, out _bytesRead, true);
                                    result = false;
                                    break;
                            }
                        }
                    }
                    catch { }
                    // Copies only the bytes the read returned; the rest of buffer keeps its zeros.
                    if (result)
                        Marshal.Copy(_const_buffer, buffer, 0, _bytesRead);
                }
                catch { }
                finally
                {
                    // The frees sit in finally, so they also run when an exception was swallowed
                    // above.
                    if (lpOverlapped != IntPtr.Zero)
                        Marshal.FreeHGlobal(lpOverlapped);
                    if (_const_buffer != IntPtr.Zero)
                        Marshal.FreeHGlobal(_const_buffer);
                    if (_eventObject != IntPtr.Zero)
                        Libraries.CloseHandle(_eventObject);
                }
                return result;
            }
            /// <summary>
            /// Fills overlappedHID with a fresh event for one read. ReadInterruptTransfer closes
            /// that event after the read.
            /// </summary>
            private bool PrepareHIDForOverlappedTransfer(ref NativeOverlapped overlappedHID, ref IntPtr eventObject)
            {
                bool result = false;
                try
                {
                    // Auto-reset and initially unsignalled, so the event becomes signalled only
                    // when this read completes.
                    eventObject = Libraries.CreateEvent(IntPtr.Zero, false, false, string.Empty);

                    // Set the members of the overlapped structure.
                    overlappedHID.OffsetLow = 0;
                    overlappedHID.OffsetHigh = 0;
                    // ReadFile signals this event when the overlapped read completes; the zero
                    // offsets have no effect on a device read.
                    overlappedHID.EventHandle = eventObject;
                }
                catch { result = false; }
                return result;
            }
            /// <summary>
            /// Sends one report synchronously on the write handle. WriteCCTalk supplies exactly one
            /// output report with the report ID first. An exception returns false instead of
            /// propagating.
            /// </summary>
            public bool Write(byte[] data)
            {

                int _bytesWritten = 0;
                bool result = false;

                try
                {
                    result = Libraries.WriteFile(_whdl, data, data.Length, ref _bytesWritten, IntPtr.Zero);
                    
                }
                catch (Exception)
                {
                }
                return result;
            }
            public void Dispose()
            {
                releaseResources();
            }
            /// <summary>
            /// Used by both Close and Dispose. The null-conditional calls skip handles that Open
            /// never created, and it can run more than once.
            /// </summary>
            private void releaseResources()
            {
                _sfh?.Close();
                _whdl?.Close();
                _rhdl?.Close();
            }
            /// <summary>
            /// Appends one line to logFile: a timestamp, the stub text, then each byte as two hex
            /// digits in brackets. The file is created first if it does not exist.
            /// </summary>
            private void writeToLog(string stub, byte[] tx)
            {
                if (!File.Exists(logFile))
                    File.Create(logFile).Dispose();

                string sTx = DateTime.Now.ToString("dd-MMM-yyyy hh:mm:ss:nnn") + " " + stub;
                foreach (byte b in tx)
                    sTx += string.Format("[{0:X2}] ", b);

                using (var stream = new FileStream(logFile, FileMode.Append, FileAccess.Write))
                {
                    using (StreamWriter sw = new StreamWriter(stream))
                    {
                        sw.WriteLine(sTx);
                    }
                }
            }
            /// <summary>
            /// Splits tx into output reports. Each report carries report ID 0 in byte 0 and up to
            /// OutputReportByteLength minus 1 payload bytes. The result is the outcome of the last
            /// WriteFile only.
            /// </summary>
            public bool WriteCCTalk(byte[] tx, int offset = 0, int remainingPackets = 0, bool program_mode = false, bool program_controller_mode = false)
            {

                bool result = false;
                // Clears pending input reports so that the next ReadCCTalk does not take an old
                // report for the reply to this request.
                Libraries.HidD_FlushQueue(_rhdl);

                if (_hcap.OutputReportByteLength > 0)
                {
                    byte[] _buf = new byte[_hcap.OutputReportByteLength];
                    bool complete = false;
                    int lastPacketItr = 0;
                    // remainingPackets is used as a byte count; when it is zero, tx.Length is used
                    // instead.
                    int remainingBytes = remainingPackets;

                  

                    if (remainingPackets == 0)
                        remainingBytes = tx.Length;

                    do
                    {
                        // The rest fits in one report, so this is the last one. Unused tail bytes
                        // stay zero. Example: with 65-byte reports and 100 bytes in tx, the first
                        // pass sends bytes 0 to 63. This pass then sends bytes 64 to 99 in slots 1
                        // to 36.
                        if (remainingBytes <= (_hcap.OutputReportByteLength - 1))
                        {
                            _buf = new byte[_hcap.OutputReportByteLength];
                            _buf[0] = __DEFAULT_REPORTID;
                            for (int y = 0; y < (tx.Length - lastPacketItr); y++)
                                _buf[y + 1] = tx[y + lastPacketItr];

                            result = Write(_buf);
                            complete = true;
                        }
                        else
                        {
                            _buf = new byte[_hcap.OutputReportByteLength];
                            _buf[0] = __DEFAULT_REPORTID;
                            // A full report: 64 payload bytes when OutputReportByteLength is 65.
                            for (int y = 0; y < (_hcap.OutputReportByteLength - 1); y++)
                                _buf[y + 1] = tx[y + lastPacketItr];
                            lastPacketItr += (_hcap.OutputReportByteLength - 1);
                            remainingBytes -= (_hcap.OutputReportByteLength - 1);
                            result = Write(_buf);
                        }
                    } while (!complete);
                    
                }
                return result;
            }
            /// <summary>
            /// Waits for one ccTalk reply, assembles it from one or more input reports, and decodes
            /// it into _resp by replyType. It returns true once a reply has been decoded. It
            /// returns false if no report arrived before the deadline.
            /// </summary>
            public bool ReadCCTalk(ccTalk.ccTalkReplyType replyType, int additionalTimeout = 0)
            {
                bool value = false;
                _resp.reset(replyType);

                int checkSum = 0;
                byte[] rx = null;
                int lastPacketItr = 0;
                int remainingBytes = 0;
                bool complete = false;
                bool dataRead = false;
                // The window is 500 ms plus additionalTimeout. For example, 2000 extra gives 2.5
                // s.
                DateTime dtTimeout = DateTime.Now.AddMilliseconds(__RX_TIMEOUT + additionalTimeout);

                do
                {
                    // Each Read can itself block up to __DEFAULT_TIMEOUT. The deadline is checked
                    // only between reads, so the loop can end later than dtTimeout.
                    if (Read(ref rx))
                    {
                        if (!dataRead)
                        {
                            // Byte 2 of the first report is the reply's data-byte count. Bytes 0
                            // to 4 form the header that the decoders index around: byte 4 is the
                            // status they accept as zero, and data starts at byte 5.
                            checkSum = rx[2];

                            // Data, five header bytes and one more byte all fit in one report.
                            // Example: a 65-byte report takes up to 59 data bytes. The decoder
                            // then receives the whole report, padding included.
                            if (checkSum <= (_hcap.InputReportByteLength - 1 - 5))
                            {
                                handleCCTalkResponse(replyType, rx);
                                value = true;
                                complete = true;
                            }
                            else
                            {

                                byte[] tmp = rx;
                                // The assembled reply holds the five header bytes plus the data
                                // bytes. Example: a count of 100 gives 105 bytes.
                                rx = new byte[checkSum + 5];

                                int x = 0;
                                int y = 0;
                                int packetCount = 0;

                                do
                                {
                                    if (x > 0)
                                    {
                                        // Later reports are read without checking the result, and
                                        // their report ID byte is removed before copying.
                                        Read(ref tmp);
                                        byte[] t = new byte[tmp.Length - 1];
                                        for (int a = 1; a < tmp.Length; a++)
                                            t[a - 1] = tmp[a];

                                        // Each earlier continuation report lost one ID byte, so
                                        // the write position is the raw offset x minus
                                        // packetCount. Example with 65-byte reports: the second
                                        // report lands at 65 and the third at 129.
                                        y = x - packetCount;

                                        for (int b = 0; b < t.Length; b++)
                                        {
                                            // Bytes past the reply length are padding in the last
                                            // report and are dropped.
                                            if ((b + y) < rx.Length)
                                                rx[b + y] = t[b];
                                        }

                                        packetCount++;
                                    }
                                    else
                                    {
                                        // The first report is copied whole, including its leading
                                        // byte, up to the reply length.
                                        for (int a = x; (a < _hcap.InputReportByteLength + x) && a < checkSum + 5; a++)
                                            rx[a] = tmp[a - x];
                                    }
                                    x += _hcap.InputReportByteLength ; 
                                } while ((x - packetCount) < checkSum + 5);
                                handleCCTalkResponse(replyType, rx);
                                complete = true;
                                value = true;
                            }
                            dataRead = true;
                        }
                        else
                        {
                            if (remainingBytes <= (_hcap.InputReportByteLength - 1))
                            {
                                value = true;
                                complete = true;
                            }
                            else
                            {
                                lastPacketItr += (_hcap.InputReportByteLength - 1);
                                remainingBytes -= (_hcap.InputReportByteLength - 1);
                            }
                        }
                    }
                    else
                    {
                        // No report this time; sleeps briefly before trying again until the
                        // deadline.
                        Thread.Sleep(__READ_DELAY_LOOP);
                    }
                } while (!complete && DateTime.Now < dtTimeout) ;

                return value;
            }

            /// <summary>
            /// Chooses the decoder that matches type. Reply types without a case here get no
            /// decoding. Every reply, decoded or not, is also stored as rawData.
            /// </summary>
            private void handleCCTalkResponse(ccTalkReplyType type, byte[] data)
            {
                switch (type)
                {
                    case ccTalkReplyType.ACK:
                        handleAck(data);
                        break;
                    case ccTalkReplyType.text:
                        handleText(data);
                        break;
                    case ccTalkReplyType.decimal_cummulative:
                        handleDecimalCumulative(data);
                        break;
                    case ccTalkReplyType.date:
                        handleDate(data);
                        break;
                    case ccTalkReplyType.decimalValue:
                        handleDecimal(data);
                        break;
                    case ccTalkReplyType.comms_rev:
                        handleCommsRev(data);
                        break;
                    case ccTalkReplyType.decimal_cummulative_separators:
                        handleDecimalCumulativeSeparators(data);
                        break;
                    case ccTalkReplyType.hopper_balance:
                        handleHopperBalance(data);
                        break;
                    case ccTalkReplyType.level_sensor:
                        handleLevelSensor(data);
                        break;
                    case ccTalkReplyType.activity_register:
                        handleActivityRegister(data);
                        break;
                    case ccTalkReplyType.verify_money_out:
                        handleVerifyMoneyOut(data);
                        break;
                    case ccTalkReplyType.retail_fault_code:
                        handleRetailFaultCode(data);
                        break;
                    case ccTalkReplyType.master_coin_count:
                        handleMasterCoinCount(data);
                        break;
                    case ccTalkReplyType.input_lines:
                        handleInputStates(data);
                        break;
                    case ccTalkReplyType.opto_states:
                        handleOptoStates(data);
                        break;
                    case ccTalkReplyType.opto_states_fast:
                        handleOptoStatesFast(data);
                        break;
                    case ccTalkReplyType.sdd_block:
                        handleSDDBlock(data);
                        break;
                    case ccTalkReplyType.non_fatal_fault_codes:
                        handleNFF(data);
                        break;
                    case ccTalkReplyType.coin_program_end:
                        handleCoinProgramEnd(data);
                        break;
                }
                _resp.rawData = data;
                return;
            }
            /// <summary>
            /// Status byte 0 means acknowledged; any other value is recorded as an error with its
            /// number.
            /// </summary>
            private void handleAck(byte[] data)
            {
                if (data[4] == 0)
                {
                    _resp.ack = true;
                }
                else
                {
                    _resp.ack = false;
                    _resp.errorMessage.Add(string.Format("Error {0} reported", data[4]));
                }
            }
            /// <summary>
            /// Replies of four bytes or fewer leave _resp untouched. Otherwise byte 4 is stored as
            /// a coinProgrammingResponse value, and any nonzero code is translated through
            /// clsLookUpTable.programmingErrorCode for the error text.
            /// </summary>
            private void handleCoinProgramEnd(byte[] data)
            {
                if (data.Length > 4)
                {
                    _resp.coinProgramEnd = (coinProgrammingResponse)data[4];
                    if (data[4] == 0)
                        _resp.ack = true;
                    else
                    {
                        _resp.ack = false;
                        _resp.errorMessage.Add(string.Format("Failed to program due to {0}", ccTalk.clsLookUpTable.programmingErrorCode(data[4])));
                    }
                }

            }
            private void handleRetailFaultCode(byte[] data)
            {
                // On success the decoder gets the whole array with a start offset of 5.
                if (data[4] == 0)
                    _resp.retailFaultCode = new ccTalkRetailFaultCode(data, 5);
                else
                    _resp.errorMessage.Add(string.Format("Error {0} reported", data[4]));
            }
            private void handleNFF(byte[] data)
            {
                // Needs more than 20 bytes, and copies exactly the 15 bytes at indices 5 to 19. A
                // short reply with status 0 is still reported through the error text, which then
                // shows 0.
                if (data[4] == 0 && data.Length > 20)
                {
                    byte[] t = new byte[15];
                    for (int i = 5; i < 20; i++)
                        t[i - 5] = data[i];
                    _resp.nonFatalFaultCodes = new ccTalk.ccTalkNonFatalFaultCodes(t);
                }
                else
                    _resp.errorMessage.Add(string.Format("Error {0} reported or not enough data", data[4]));
            }

            /// <summary>
            /// Bits 0, 1 and 2 of byte 5 set low, high and mid. Bits that are clear leave their
            /// flag unchanged. A nonzero status adds no error message.
            /// </summary>
            private void handleLevelSensor(byte[] data)
            {
                if (data[4] == 0)
                {
                    if ((data[5] & 0x01) == 0x01)
                        _resp.level_sensor.low = true;
                    if ((data[5] & 0x02) == 0x02)
                        _resp.level_sensor.high = true;
                    if ((data[5] & 0x04) == 0x04)
                        _resp.level_sensor.mid = true;
                }
            }
            private void handleActivityRegister(byte[] data)
            {
                if (data[4] == 0)
                    _resp.activityRegister = new ccTalk.ccTalkActivityRegister(data[5], data[6]);
                else
                    _resp.errorMessage.Add(string.Format("Error {0} reported", data[4]));
            }
            private void handleInputStates(byte[] data)
            {
                if (data[4] == 0)
                    _resp.inputStates = new ccTalk.ccTalkInputStates(data[5]);
                else
                    _resp.errorMessage.Add(string.Format("Error {0} reported", data[4]));
            }
            private void handleOptoStates(byte[] data)
            {
                if (data[4] == 0)
                    _resp.optoStates = new ccTalk.ccTalkOptoStates(data[5], data[6], data[7]);
                else
                    _resp.errorMessage.Add(string.Format("Error {0} reported", data[4]));
            }
            private void handleOptoStatesFast(byte[] data)
            {
                if (data[4] == 0)
                    _resp.optoStates = new ccTalk.ccTalkOptoStates(data[5]);
                else
                    _resp.errorMessage.Add(string.Format("Error {0} reported", data[4]));
            }
            private void handleText(byte[] data)
            {
                if (data[4] == 0)
                {
                    // Appends byte-count characters starting at byte 5 to _resp.text. Each byte
                    // becomes the char with the same code, and zero bytes become spaces.
                    for (int i = 5; i < 5 + data[2]; i++)
                    {
                        if (data[i] != 0)
                            _resp.text = _resp.text + ((char)(data[i])).ToString();
                        else
                            _resp.text = _resp.text + " ";
                    }
                }
                else
                {
                    _resp.errorMessage.Add(string.Format("Error {0} reported", data[4]));
                }
                return;
            }
            private void handleVerifyMoneyOut(byte[] data)
            {
                if (data[4] == 0)
                {
                    // The decoder gets the whole reply, header included.
                    _resp.verifyMoneyOut = new ccTalk.ccTalkVerifyMoneyOut(data);
                }
                else
                {
                    _resp.errorMessage.Add(string.Format("Error {0} reported", data[4]));
                }
            }
            private void handleDecimalCumulative(byte[] data)
            {
                if (data[4] == 0)
                {
                    // Adds the data bytes as a little-endian number, byte i weighted by 256 to the
                    // power i minus 5. Example: data 0x10, 0x27 gives 16 plus 39 times 256, which
                    // is 10000.
                    for (int i = 5; i < 5 + data[2]; i++)
                    {
                        if (i == 5)
                            _resp.decimalCumulative += data[i];
                        else
                            _resp.decimalCumulative += (int)(Math.Pow(256, i - 5) * data[i]);
                    }
                }
                else
                {
                    _resp.errorMessage.Add(string.Format("Error {0} reported", data[4]));
                }
                return;
            }
            private void handleDecimalCumulativeSeparators(byte[] data)
            {
                if (data[4] == 0)
                {
                    // Same little-endian sum as handleDecimalCumulative.
                    for (int i = 5; i < 5 + data[2]; i++)
                    {
                        if (i == 5)
                            _resp.decimalCumulative += data[i];
                        else
                            _resp.decimalCumulative += (int)(Math.Pow(256, i - 5) * data[i]);
                    }
                }
                else
                {
                    _resp.errorMessage.Add(string.Format("Error {0} reported", data[4]));
                }
                return;
            }
            private void handleHopperBalance(byte[] data)
            {
                if (data[4] == 0)
                {
                    // Bytes 5 to 10 are appended to _resp.text as six characters.
                    for (int i = 5; i < 11; i++)
                        _resp.text = _resp.text + ((char)(data[i])).ToString();

                    // Bytes 11 and 12 form a little-endian 16-bit value, which replaces
                    // decimalCumulative. Example: 0xE8, 0x03 gives 1000.
                    _resp.decimalCumulative = data[11] + (data[12] * 256); ;
                }
                else
                {
                    _resp.errorMessage.Add(string.Format("Error {0} reported", data[4]));
                }
                return;
            }
            private void handleDecimal(byte[] data)
            {
                if (data[4] == 0)
                {
                    // Each data byte becomes three zero-padded digits followed by a space.
                    // Example: 1, 2, 10 gives "001 002 010 ".
                    for (int i = 5; i < 5 + data[2]; i++)
                        _resp.text = _resp.text + data[i].ToString("D3") + " ";
                    // Removes the last character of the text, which is the trailing space after
                    // the final byte.
                    if (_resp.text.Length > 0)
                        _resp.text = _resp.text.Substring(0, _resp.text.Length - 1);
                }
                else
                {
                    _resp.errorMessage.Add(string.Format("Error {0} reported", data[4]));
                }
                return;
            }
            /// <summary>
            /// Unpacks a date packed into bit fields: day in bits 0 to 4, month in bits 5 to 8, and
            /// year offset from _cby in bits 9 to 13.
            /// </summary>
            private void handleDate(byte[] data)
            {
                if (data[4] == 0)
                {
                    int cumulative = 0;
                    if (data[4] == 0)
                    {
                        for (int i = 5; i < 5 + data[2]; i++)
                        {
                            if (i == 5)
                                cumulative += data[i];
                            else
                                cumulative += (i - 5) * 256 * data[i];
                        }
                    }

                    int day = 0;
                    int month = 0;
                    int year = 0;


                    day = (cumulative & 0x001F);
                    month = (cumulative & 0x01E0)/32;
                    // Example with _cby 2000 and data bytes 0xCF, 0x06: 1743 gives day 15, month
                    // 1743 & 0x1E0 / 32, which is 6, and year 2000 plus 3. The result is 15 June
                    // 2003.
                    year = _cby + (int)((cumulative & 0x3E00)/512);


                    try
                    {
                        // A zero day or month leaves _resp.date unchanged.
                        if(day > 0 && month > 0)
                            _resp.date = new DateTime(year, month, day);
                    }
                    catch
                    {
                        // Fields that do not form a valid date, such as day 31 in month 2 or a
                        // month above 12, fall back to 1 January 1970.
                        _resp.date = new DateTime(1970, 01, 01);
                    }

                    
                }
                else
                {
                    _resp.errorMessage.Add(string.Format("Error {0} reported", data[4]));
                }
                return;
            }
            private void handleCommsRev(byte[] data)
            {
                if (data[4] == 0)
                {
                    // All three bytes zero counts as no revision. Otherwise bytes 6 and 7 form the
                    // version and byte 5 the release. Example: 1, 4, 2 gives "4.2 (release 01)".
                    if ((data[5] + data[6] + data[7]) > 0)
                    {
                        _resp.text = string.Format("{0}.{1} (release {2:D2})", data[6], data[7], data[5]);
                    }
                    else
                    {
                        _resp.errorMessage.Add("Unable to determine Comms Revision");
                    }
                }
                else
                {
                    _resp.errorMessage.Add(string.Format("Error {0} reported", data[4]));
                }
                return;
            }
            private void handleMasterCoinCount(byte[] data)
            {
                if (data[4] == 0)
                {
                    for (int i = 0; i < 32; i++)
                    {
                        // Up to 32 counts, each a little-endian pair starting at byte 5. A count
                        // is skipped when its high byte would lie past the end of data.
                        if (((i * 2) + 6) < data.Length)
                            _resp.masterCoinCoint[i] = data[(i * 2) + 5] + data[(i * 2) + 6] * 256;
                    }
                }
                else
                {
                    _resp.errorMessage.Add(string.Format("Error {0} reported", data[4]));
                }
                return;
            }

            private void handleSDDBlock(byte[] data)
            {
                if (data[4] == 0)
                {
                    // Copies everything after the five header bytes. In a reply assembled from
                    // several reports that is exactly the data. In a single-report reply the
                    // report's trailing bytes are included too.
                    _resp.sddData = new byte[data.Length - 5];
                    for (int i = 0; i < (data.Length - 5); i++)
                        _resp.sddData[i] = data[i + 5];
                }
                else
                {
                    _resp.errorMessage.Add(string.Format("Error {0} reported", data[4]));
                }

                return;
            }
        }

        /// <summary>
        /// Static helpers that enumerate HID interfaces through SetupAPI and read each device's
        /// identity through a short-lived handle.
        /// </summary>
        public class HIDBrowseDevices
        {
            /// <summary>
            /// Lists present HID interfaces whose vendor and product IDs equal one fixed pair. Each
            /// matching device is described by path, IDs and product, serial and manufacturer
            /// strings. Devices that cannot be opened are skipped. getDevicePath or a failed
            /// destroy of the device list throws Win32Exception.
            /// </summary>
            public static List<HIDDeviceInfo> Browse()
            {
                List<HIDDeviceInfo> deviceList = new List<HIDDeviceInfo>();
                Guid gHid;
                Libraries.HidD_GetHidGuid(out gHid);
                // The HID interface-class GUID with the present and device-interface flags limits
                // the list to HID interfaces that are attached now.
                IntPtr ptrInfo = Libraries.SetupDiGetClassDevs(
                                    ref gHid, null, IntPtr.Zero,
                                    Libraries.DigcfPresent | Libraries.DigcfDeviceinterface);
                Libraries.DeviceInterfaceData oInterface = new Libraries.DeviceInterfaceData();
                // SetupDiEnumDeviceInterfaces expects Size to hold the structure size.
                oInterface.Size = Marshal.SizeOf(oInterface);
                uint memberIndex = 0;
                
                // The loop ends when the index runs past the last interface and enumeration
                // returns false.
                while (Libraries.SetupDiEnumDeviceInterfaces(ptrInfo, 0, ref gHid, memberIndex, ref oInterface))
                {
                    short VID, PID;
                    string devPath = getDevicePath(ptrInfo, ref oInterface);
                    SafeFileHandle deviceHandle = Libraries.CreateFile(devPath,
                                    Libraries.GenericRead | Libraries.GenericWrite,
                                    3, IntPtr.Zero, 3, Libraries.FileFlagOverlapped, IntPtr.Zero);
                    // Devices another process holds exclusively, or that refuse read and write
                    // access, give an invalid handle and are skipped.
                    if (!deviceHandle.IsInvalid)
                    {
                        GetVidPid(deviceHandle, out VID, out PID);
                        if (VID == 0x106F && PID == 0x000C)
                            {
                        HIDDeviceInfo deviceDesription = new HIDDeviceInfo(
                                                devPath, VID, PID,
                                                getProduct(deviceHandle), getSerial(deviceHandle),
                                                getManufacturer(deviceHandle));

                        deviceList.Add(deviceDesription);
                        }

                        // The handle is needed only for the queries above; Open later makes its
                        // own handles from devPath.
                        deviceHandle.Close();
                    }
                ++memberIndex;
                }

                // Releases the list that SetupDiGetClassDevs created; failure throws
                // Win32Exception with the last Win32 error.
                if (!Libraries.SetupDiDestroyDeviceInfoList(ptrInfo))
                {
                    throw (new Win32Exception());
                }

                return (deviceList);
            }
            /// <summary>
            /// Same enumeration as Browse, but every HID interface that can be opened is listed,
            /// whatever its IDs.
            /// </summary>
            public static List<HIDDeviceInfo> BrowseAll()
            {
                List<HIDDeviceInfo> deviceList = new List<HIDDeviceInfo>();
                Guid gHid;
                Libraries.HidD_GetHidGuid(out gHid);
                IntPtr ptrInfo = Libraries.SetupDiGetClassDevs(
                                    ref gHid, null, IntPtr.Zero,
                                    Libraries.DigcfPresent | Libraries.DigcfDeviceinterface);
                Libraries.DeviceInterfaceData oInterface = new Libraries.DeviceInterfaceData();
                oInterface.Size = Marshal.SizeOf(oInterface);
                uint memberIndex = 0;

                while (Libraries.SetupDiEnumDeviceInterfaces(ptrInfo, 0, ref gHid, memberIndex, ref oInterface))
                {
                    short VID, PID;
                    string devPath = getDevicePath(ptrInfo, ref oInterface);
                    SafeFileHandle deviceHandle = Libraries.CreateFile(devPath,
                                    Libraries.GenericRead | Libraries.GenericWrite,
                                    3, IntPtr.Zero, 3, Libraries.FileFlagOverlapped, IntPtr.Zero);
                    if (!deviceHandle.IsInvalid)
                    {
                        GetVidPid(deviceHandle, out VID, out PID);
                        HIDDeviceInfo deviceDesription = new HIDDeviceInfo(
                                                devPath, VID, PID,
                                                getProduct(deviceHandle), getSerial(deviceHandle),
                                                getManufacturer(deviceHandle));

                        deviceList.Add(deviceDesription);


                        deviceHandle.Close();
                    }
                    ++memberIndex;
                }

                if (!Libraries.SetupDiDestroyDeviceInfoList(ptrInfo))
                {
                    throw (new Win32Exception());
                }

                return (deviceList);
            }

            // Returns a handle to the device if successful.
            static SafeFileHandle deviceOpen(string path)
            {
                return (Libraries.CreateFile(path,
                                Libraries.GenericRead | Libraries.GenericWrite,
                                3, IntPtr.Zero, 3, Libraries.FileFlagOverlapped, IntPtr.Zero));
            }

            // Closes the handle to the device.
            static void deviceClose(IntPtr handle)
            {
                // Throws Win32Exception with the last Win32 error when CloseHandle fails.
                if (!Libraries.CloseHandle(handle))
                {
                    throw (new Win32Exception());
                }
            }

            // Returns the device path.
            static string getDevicePath(IntPtr ptrInfo, ref Libraries.DeviceInterfaceData devInterface)
            {
                // Get path.
                Libraries.DeviceInterfaceDetailData detail = new Libraries.DeviceInterfaceDetailData();
                // The marshalled struct size serves as the buffer size, which also bounds the path
                // length that can be returned.
                uint bufferSize = (uint)Marshal.SizeOf(detail);
                // cbSize must describe only the fixed header of SP_DEVICE_INTERFACE_DETAIL_DATA: 8
                // in a 64-bit process and 5 in a 32-bit one. Any other value makes SetupAPI reject
                // the call.
                detail.Size = IntPtr.Size == 8 ? 8 : 5;

                bool success = Libraries.SetupDiGetDeviceInterfaceDetail(
                    ptrInfo, ref devInterface, ref detail, bufferSize, ref bufferSize, IntPtr.Zero);

                if (!success)
                {
                    throw (new Win32Exception());
                }

                // Return path.
                return (detail.DevicePath);
            }
            static string getSerial(SafeFileHandle ptrHdl)
            {
                // Capacity 256 is passed as the buffer size. If the call fails, an empty string is
                // returned instead of an exception.
                StringBuilder sSerial = new StringBuilder(256);
                string Sserial = string.Empty;

                if (Libraries.HidD_GetSerialNumberString(ptrHdl, sSerial, sSerial.Capacity))
                    Sserial = sSerial.ToString();

                return (Sserial);
            }
            static string getProduct(SafeFileHandle ptrHdl)
            {
                StringBuilder sProduct = new StringBuilder(256);
                string Sproduct = string.Empty;

                if (Libraries.HidD_GetProductString(ptrHdl, sProduct, sProduct.Capacity))
                    Sproduct = sProduct.ToString();

                return (Sproduct);
            }
            static string getManufacturer(SafeFileHandle ptrHdl)
            {
                StringBuilder sManufacturer = new StringBuilder(256);
                string sManuf = string.Empty;

                if (Libraries.HidD_GetManufacturerString(ptrHdl, sManufacturer, sManufacturer.Capacity))
                    sManuf = sManufacturer.ToString();

                return (sManuf);
            }
            /// <summary>
            /// Reads the IDs from HidD_GetAttributes and sets both to zero on any failure, so such
            /// a device never matches Browse's filter. The cast to short turns IDs of 0x8000 and
            /// above into negative values.
            /// </summary>
            static void GetVidPid(SafeFileHandle ptrHdl, out short VID, out short PID)
            {
                try
                {
                    Libraries.HiddAttributtes HidAttrs = new Libraries.HiddAttributtes();
                    HidAttrs.Size = Marshal.SizeOf(HidAttrs);

                    if (!Libraries.HidD_GetAttributes(ptrHdl, ref HidAttrs))
                        throw (new Win32Exception());

                    VID = (short)HidAttrs.VendorID;
                    PID = (short)HidAttrs.ProductID;
                }
                catch
                {
                    VID = 0;
                    PID = 0;
                }
                return;
            }
        }
}
