using System;
using System.Collections.Generic;
using System.Text;

namespace SDD {
    /// <summary>
    /// Decodes the controller block. Each per-coin list holds 16 entries for file revision 1 and 32
    /// for revision 2 or later, which shifts every later offset.
    /// </summary>
    public class SDDController : SDDPeripheralHeader {
        private int _cuc;
        private int _mec;
        private int _chv;
        private DateTime _rtc;
        private DateTime _fud;
        private List<string> _cid = new List<string>();
        private List<int> _cacc = new List<int>();
        private List<int> _crej = new List<int>();
        private int _cukn;
        private List<int> _cbal = new List<int>();
        private List<int> _cdis = new List<int>();
        private SDDTransaction[] _trans = new SDDTransaction[20];
        private int _slm;
        private int _ccca;
        private int _macic;
        private int _bcc;
        private int _hto;
        private int _csm;
        private int _ncd1;
        private int _ncd2;
        private int _ncd3;
        private int _dfto;
        private int _lrmt;
        private int _lrmi;
        private string _lrmc = string.Empty;
        private int _lrmd;
        private string _gci = string.Empty;
        private int _lfc;
        private SDDFaultCode[] _flts = new SDDFaultCode[20];
        private TimeSpan _lopot = new TimeSpan(0, 0, 0);
        private TimeSpan _lotmot = new TimeSpan(0, 0, 0);
        private int _loece;
        private int _losh1;
        private int _losh2;
        private int _losh3;
        private int _losh4;
        private int _loace;

        public int updateCountCoinspec { get { return _cuc; } }
        public int executionCountMacro { get { return _mec; } }
        public int versionChassis { get { return _chv; } }
        public DateTime realTimeClock { get { return _rtc; } }
        public DateTime dateFirstUse { get { return _fud; } }
        public List<string> coinIDs { get { return _cid; } }
        public List<int> coinsAccepted { get { return _cacc; } }
        public List<int> coinsRejected { get { return _crej; } }
        public int coinsUnknownRejected { get { return _cukn; } }
        public List<int> coinsBalance { get { return _cbal; } }
        public List<int> coinsDispensed { get { return _cdis; } }
        public SDDTransaction[] transactions { get { return _trans; } }
        public int sleepMode { get { return _slm; } }
        public int currentChangeCalculationAlgorithm { get { return _ccca; } }
        public int maximumAllowedCoinsInChange { get { return _macic; } }
        public int blockedCoinCount { get { return _bcc; } }
        public int huntingTimeOut { get { return _hto; } }
        public int coinSubsitutionMode { get { return _csm; } }
        public int noCoinDispenseType1 { get { return _ncd1; } }
        public int noCoinDispenseType2 { get { return _ncd2; } }
        public int noCoinDispenseType3 { get { return _ncd3; } }
        public int debrisFlapTimeout { get { return _dfto; } }
        public int lastRunMacroType { get { return _lrmt; } }
        public int lastRunMacroIssue { get { return _lrmi; } }
        public string lastRunMacroCurrency { get { return _lrmc; } }
        public int lastRunMacroDate { get { return _lrmd; } }
        public string globalCoinspecIssue { get { return _gci; } }
        public int fatalErrorCount { get { return _lfc; } }
        public SDDFaultCode[] faultCodes { get { return _flts; } }
        public TimeSpan lifetimeOperatingSecondsProcessor { get { return _lopot; } }
        public TimeSpan lifetimeOperatingSecondsTransferMotor { get { return _lotmot; } }
        public int lifetimeOperationsExitCupEntry { get { return _loece; } }
        public int lifetimeOperationsSorterH1 { get { return _losh1; } }
        public int lifetimeOperationsSorterH2 { get { return _losh2; } }
        public int lifetimeOperationsSorterH3 { get { return _losh3; } }
        public int lifetimeOperationsSorterH4 { get { return _losh4; } }
        public int lifetimeOperationsActiveCashboxEntry { get { return _loace; } }

        /// <summary>
        /// The base constructor runs first and sets _fsi, which decoder reads to choose the coin
        /// count.
        /// </summary>
        public SDDController(byte[] data, int sddfileRevision) : base(data, sddfileRevision) {
            decoder(data);
        }

        private void decoder(byte[] data) {
            int index = 64;

            // Device specific
            _cuc = extractByteInt(data, index, 4);
            index += 4;
            _mec = extractByteInt(data, index, 4);
            index += 4;
            _chv = extractByteInt(data, index, 2);
            index += 2;
            // Seconds from the Unix epoch, giving a DateTime of Unspecified kind. A value with the
            // top bit set comes out negative and lands before 1970.
            _rtc = new DateTime(1970, 1, 1, 0, 0, 0).AddSeconds(extractByteInt(data, index, 4));
            index += 4;
            _fud = new DateTime(1970, 1, 1, 0, 0, 0).AddSeconds(extractByteInt(data, index, 4));
            index += 4;

            // This count sets both the list lengths and the size of each transaction's coin array.
            int coins = 16;
            if (_fsi > 1) {
                coins = 32;
            }
            for (int k = 0; k < coins; k++) {
                _cid.Add(Encoding.ASCII.GetString(extractByteArray(data, index, 8)).Trim(_igL));
                index += 8;
            }

            for (int k = 0; k < coins; k++) {
                _cacc.Add(extractByteInt(data, index, 4));
                index += 4;
            }

            for (int k = 0; k < coins; k++) {
                _crej.Add(extractByteInt(data, index, 4));
                index += 4;
            }

            _cukn = extractByteInt(data, index, 4);
            index += 4;

            for (int k = 0; k < coins; k++) {
                _cbal.Add(extractByteInt(data, index, 4));
                index += 4;
            }

            for (int k = 0; k < coins; k++) {
                _cdis.Add(extractByteInt(data, index, 4));
                index += 4;
            }

            int inValue = 0;
            int outValue = 0;
            SDDSingleTransaction sstIn;
            SDDSingleTransaction sstOut;

            // Twenty records, each holding an in and an out transfer. A transfer is two 4-byte
            // values plus one byte per coin, so a record is 48 bytes for 16 coins and 80 for 32.
            for (int k = 0; k < 20; k++) {
                inValue = extractByteInt(data, index, 4);
                index += 4;

                outValue = extractByteInt(data, index, 4);
                index += 4;

                sstIn = new SDDSingleTransaction(inValue, outValue, extractByteArray(data, index, coins));
                index += coins;

                inValue = extractByteInt(data, index, 4);
                index += 4;

                outValue = extractByteInt(data, index, 4);
                index += 4;

                sstOut = new SDDSingleTransaction(inValue, outValue, extractByteArray(data, index, coins));
                index += coins;

                _trans[k] = new SDDTransaction(sstIn, sstOut);
            }

            // common
            index += 3;
            // The three bytes before the sleep mode byte are not read.
            _slm = extractByteInt(data, index, 1);
            index += 1;
            _ccca = extractByteInt(data, index, 1);
            index += 1;
            _macic = extractByteInt(data, index, 1);
            index += 1;
            _bcc = extractByteInt(data, index, 1);
            index += 1;
            _hto = extractByteInt(data, index, 1);
            index += 1;
            _csm = extractByteInt(data, index, 1);
            index += 1;
            _ncd1 = extractByteInt(data, index, 1);
            index += 1;
            _ncd2 = extractByteInt(data, index, 1);
            index += 1;
            _ncd3 = extractByteInt(data, index, 1);
            index += 1;
            _dfto = extractByteInt(data, index, 2);
            index += 2;
            _lrmt = extractByteInt(data, index, 4);
            index += 4;
            _lrmi = extractByteInt(data, index, 4);
            index += 4;
            // Currency is 4 ASCII bytes with NUL padding trimmed.
            _lrmc = Encoding.ASCII.GetString(extractByteArray(data, index, 4)).Trim(_igL);
            index += 4;

            // Only revision-2 layouts carry these two fields. In revision 1 they stay at 0 and an
            // empty string.
            if (coins == 32) {
                // file version 2
                _lrmd = extractByteInt(data, index, 2);
                index += 2;
                // Unlike the other strings, this one is not trimmed, so padding bytes remain in
                // the value.
                _gci = Encoding.ASCII.GetString(extractByteArray(data, index, 8));
                index += 8;
            }

            _lfc = extractByteInt(data, index, 4);
            index += 4;

            // Twenty fault records of 8 bytes each, 160 bytes in all.
            for (int k = 0; k < 20; k++) {
                _flts[k] = new SDDFaultCode(extractByteArray(data, index, 8));
                index += 8;
            }

            _lopot = new TimeSpan(0, 0, extractByteInt(data, index, 4));
            index += 4;
            _lotmot = new TimeSpan(0, 0, extractByteInt(data, index, 4));
            index += 4;
            _loece = extractByteInt(data, index, 4);
            index += 4;
            // The stored order is H1, H2, active cashbox entry, H3, H4, which differs from the
            // property order.
            _losh1 = extractByteInt(data, index, 4);
            index += 4;
            _losh2 = extractByteInt(data, index, 4);
            index += 4;
            _loace = extractByteInt(data, index, 4);
            index += 4;
            _losh3 = extractByteInt(data, index, 4);
            index += 4;
            // The final offset is 1652 of 1654 bytes in revision 1 and 2686 of 2734 in revision 2.
            // The remaining bytes are not read.
            _losh4 = extractByteInt(data, index, 4);
            index += 4;
        }
    }
}
