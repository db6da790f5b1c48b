using System.Linq;

namespace ccTalk
{
    /// <summary>
    /// The opto states of the recycler: three bytes from header 236, or the one byte of the
    /// fast poll (100/158) that holds the sorter exits and the transfer track optos.
    /// </summary>
    public class ccTalkOptoStates
    {
        /// <summary>
        /// Display names in flag order: name i describes bit i of the opto word, so this list and
        /// the getters below must stay aligned. Only 21 of the 24 flags have a name, so the top
        /// three bits never appear in the summary.
        /// </summary>
        private static readonly string[] _names = {
            "Sorter exit hopper 1", "Sorter exit hopper 2", "Sorter exit hopper 3", "Sorter exit hopper 4",
            "Hopper exit 1", "Hopper exit 2", "Hopper exit 3", "Hopper exit 4",
            "Transfer track to exit cup", "Transfer track to active cashbox", "Transfer track flag opto",
            "Active cashbox to transfer chamber", "Active cashbox track flag opto", "Sort module fitted opto",
            "Transfer chamber full", "Validator acceptor path opto", "Validator acceptor reject path opto",
            "Debris flap closed opto", "Validator diameter opto 1", "Validator diameter opto 2", "Validator diameter opto 3" };
        /// <summary>
        /// Flag index for each bit of the fast poll byte: fast bits 0-3 are sorter exits 1-4, fast
        /// bit 4 is flag 8 and fast bit 5 is flag 9. Fast bits 6 and 7 are ignored.
        /// </summary>
        private static readonly int[] _fast = { 0, 1, 2, 3, 8, 9 };
        /// <summary>
        /// Always 24 entries, so optos that a constructor does not set read as false.
        /// </summary>
        private bool[] _flg = new bool[24];

        public ccTalkOptoStates() { }

        public ccTalkOptoStates(byte states1, byte states2, byte states3)
        {
            // states1 is the low byte and states3 the high byte. For bytes 0x01, 0x00, 0x80, flags
            // 0 and 23 are set.
            for (int bit = 0; bit < 24; bit++)
                _flg[bit] = (((states3 << 16) | (states2 << 8) | states1) & (1 << bit)) != 0;
        }

        /// <summary>
        /// Only the six flags listed in _fast are written, so a false reading for any other opto
        /// does not mean it is clear.
        /// </summary>
        public ccTalkOptoStates(byte fastStates)
        {
            for (int bit = 0; bit < _fast.Length; bit++)
                _flg[_fast[bit]] = (fastStates & (1 << bit)) != 0;
        }

        public bool sorterExitHopper1 { get { return _flg[0]; } }
        public bool sorterExitHopper2 { get { return _flg[1]; } }
        public bool sorterExitHopper3 { get { return _flg[2]; } }
        public bool sorterExitHopper4 { get { return _flg[3]; } }
        public bool hopperExit1 { get { return _flg[4]; } }
        public bool hopperExit2 { get { return _flg[5]; } }
        public bool hopperExit3 { get { return _flg[6]; } }
        public bool hopperExit4 { get { return _flg[7]; } }
        public bool transferTrackToExitCup { get { return _flg[8]; } }
        public bool transferTrackToActiveCashbox { get { return _flg[9]; } }
        public bool transferTrackFlagOpto { get { return _flg[10]; } }
        public bool activeCashboxToTransferChamber { get { return _flg[11]; } }
        public bool activeCashboxTrackFlagOpto { get { return _flg[12]; } }
        public bool sortModuleFittedOpto { get { return _flg[13]; } }
        public bool transferChamberFull { get { return _flg[14]; } }
        public bool validatorAcceptorPathOpto { get { return _flg[15]; } }
        public bool validatorAcceptorRejectPathOpto { get { return _flg[16]; } }
        public bool debrisFlapClosedOpto { get { return _flg[17]; } }
        public bool validatorDiameterOpto1 { get { return _flg[18]; } }
        public bool validatorDiameterOpto2 { get { return _flg[19]; } }
        public bool validatorDiameterOpto3 { get { return _flg[20]; } }

        /// <summary>
        /// Gets the optos that are set, as one line
        /// </summary>
        public string currentStatusSummary
        {
            // The Where index pairs each name with the same index in _flg. When no named opto is
            // set, the result is "Opto states: none".
            get { return "Opto states: " + string.Join(", ", _names.Where((n, i) => _flg[i]).DefaultIfEmpty("none")); }
        }
    }
}
