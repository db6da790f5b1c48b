using System.Linq;

namespace ccTalk
{
    /// <summary>
    /// The input lines of the recycler (header 237): one byte of switch and sensor states.
    /// </summary>
    public class ccTalkInputStates
    {
        /// <summary>
        /// Each name sits at its bit index and is matched to _flg by position, so the order must
        /// not change.
        /// </summary>
        private static readonly string[] _names = {
            "Hopper retainer bar", "Hopper chute cover", "Exit cup sensor", "Wake up sensor",
            "Door controller PCB detect", "Transfer track motor error", "Door switch detect", "Door open switch" };
        private bool[] _flg = new bool[8];

        public ccTalkInputStates() { }

        public ccTalkInputStates(byte inputs)
        {
            // Bit 0 is the first input, e.g. 0x84 sets exitCupSensor and doorOpenSwitch.
            for (int bit = 0; bit < 8; bit++)
                _flg[bit] = (inputs & (1 << bit)) != 0;
        }

        public bool hopperRetainerBar { get { return _flg[0]; } }
        public bool hopperChuteCover { get { return _flg[1]; } }
        public bool exitCupSensor { get { return _flg[2]; } }
        public bool wakeUpSensor { get { return _flg[3]; } }
        public bool doorControllerPCBDetect { get { return _flg[4]; } }
        public bool transferTrackMotorError { get { return _flg[5]; } }
        public bool doorSwitchDetect { get { return _flg[6]; } }
        public bool doorOpenSwitch { get { return _flg[7]; } }

        /// <summary>
        /// Gets the inputs that are set, as one line
        /// </summary>
        public string currentStatusSummary
        {
            // Reads "Input states: none" when no bit is set.
            get { return "Input states: " + string.Join(", ", _names.Where((n, i) => _flg[i]).DefaultIfEmpty("none")); }
        }
    }
}
