namespace ccTalk
{
    /// <summary>
    /// The level sensor of a hopper or of the active cashbox (manifest information type 6):
    /// each flag is set when the coins reach that sensor.
    /// </summary>
    public class ccTalkLevelSensor
    {
        private bool _low = false;
        private bool _mid = false;
        private bool _high = false;

        public bool low { get { return _low; } set { _low = value; } }
        public bool mid { get { return _mid; } set { _mid = value; } }
        public bool high { get { return _high; } set { _high = value; } }

        /// <summary>
        /// All flags start false, which reads "Empty" and, for a hopper, yellow.
        /// </summary>
        public ccTalkLevelSensor() { }

        /// <summary>
        /// Gets the App resource key of the indicator style: yellow when the active cashbox is full
        /// or the hopper is low, else green
        /// </summary>
        /// <param name="isActiveCashbox">True for the active cashbox, false for a hopper</param>
        public string getIndicatorStyle(bool isActiveCashbox)
        {
            // The cashbox warns only on high; a hopper warns below mid, so low alone or empty is
            // yellow.
            bool warning = isActiveCashbox ? _high : !_mid && !_high;
            return warning ? "boxedRadioLightYellow" : "boxedRadioLightGreen";
        }

        /// <summary>
        /// Gets a description of the fill level
        /// </summary>
        /// <param name="isActiveCashbox">True for the active cashbox, false for a hopper</param>
        public string getFillDescription(bool isActiveCashbox)
        {
            // The highest set flag wins, so high without low still reads as High or Full.
            if (_high)
                return isActiveCashbox ? "Full" : "High";
            if (_mid)
                return "Mid";
            if (_low)
                return "Low";
            return "Empty";
        }
    }
}
