using System.Linq;

namespace ccTalk
{
    /// <summary>
    /// The activity register of the recycler (header 123): two bytes of status flags.
    /// </summary>
    public class ccTalkActivityRegister
    {
        /// <summary>
        /// Each name sits at its bit index; currentStatusSummary pairs them with _flg by position,
        /// so the order must not change.
        /// </summary>
        private static readonly string[] _names = {
            "Recycler initialising", "Hopper configuration changed", "Internal operation executing", "Fault condition",
            "Processing money in", "Processing money out", "Validator singulating coins", "Transfer belt running",
            "Active cashbox belt running", "Non-fatal fault condition", "Accountancy ready", "Reserved 3",
            "Reserved 4", "Reserved 5", "Reserved 6", "Reserved 7" };
        private bool[] _flg = new bool[16];

        /// <summary>
        /// All flags stay false, so the summary reads "none".
        /// </summary>
        public ccTalkActivityRegister() { }

        /// <summary>
        /// Decodes the register, bit 0 of the first byte being the first flag
        /// </summary>
        public ccTalkActivityRegister(byte register1, byte register2)
        {
            // register2 is the high byte, e.g. 0x08 and 0x01 set faultCondition (bit 3) and
            // activeCashboxBeltRunning (bit 8).
            for (int bit = 0; bit < 16; bit++)
                _flg[bit] = (((register2 << 8) | register1) & (1 << bit)) != 0;
        }

        public bool recyclerInitialising { get { return _flg[0]; } }
        public bool hopperConfigurationChanged { get { return _flg[1]; } }
        public bool internalOperationExecuting { get { return _flg[2]; } }
        public bool faultCondition { get { return _flg[3]; } }
        public bool processingMoneyIn { get { return _flg[4]; } }
        public bool processingMoneyOut { get { return _flg[5]; } }
        public bool validatorSingulatingCoins { get { return _flg[6]; } }
        public bool transferBeltRunning { get { return _flg[7]; } }
        public bool activeCashboxBeltRunning { get { return _flg[8]; } }
        public bool nonFatalFaultCondition { get { return _flg[9]; } }
        public bool accountancyReady { get { return _flg[10]; } }
        public bool reserved6 { get { return _flg[14]; } }

        /// <summary>
        /// Gets the flags that are set, as one line
        /// </summary>
        public string currentStatusSummary
        {
            // DefaultIfEmpty puts in "none" when no flag is set.
            get { return "Activity register: " + string.Join(", ", _names.Where((n, i) => _flg[i]).DefaultIfEmpty("none")); }
        }
    }
}
