/*
 * Holds text and icon data for a status message. Two constructors encode typed messages into
 * messageText as a prefix followed by the enum's integer value.
 */
using System;
namespace CR5000ControlWPF
{
    public class statusMessage
    {

        public string messageText
        {
            get { return _mes; }
            set { _mes = value; }
        }

        public string iconURI
        {
            get { return _uri; }
            set { _uri = value; }
        }

        public bool displayIcon
        {
            get { return _dis; }
            set { _dis = value; }
        }

        public string iconToolTip
        {
            get { return _itt; }
            set { _itt = value; }
        }

        public interactiveMessageType interactiveMassageType
        {
            get { return imt; }
            set { imt = value; }
        }


        private string _mes = string.Empty;
        private string _uri = string.Empty;
        private bool _dis = false;
        private string _itt = string.Empty;
        private interactiveMessageType imt = interactiveMessageType.NONE;


        public statusMessage()
        {}

        public statusMessage(string messageText, string iconURI, string iconToolTip, bool displayIcon )
        {
            _mes = messageText;
            _uri = iconURI;
            _dis = displayIcon;
            _itt = iconToolTip;
        }

        public statusMessage(transactionMessageType type, int targetValue=0, int currentValue=0)
        {
            // Builds "TX:" plus the type's number, then the target and current values each
            // zero-padded to five digits. Type 2 with target 150 and current 20 gives
            // TX:20015000020, and values above 99999 take more digits.
            _mes = string.Format("TX:{0}{1:D5}{2:D5}", Convert.ToInt32(type), targetValue, currentValue);
        }

        /// <summary>
        /// Only this constructor sets interactiveMassageType; the others leave it as NONE.
        /// </summary>
        public statusMessage(interactiveMessageType type, string message, bool appendPrefix = true, string prefix = "IX:")
        {
            imt = type;
            // With appendPrefix false the text starts directly with the type number, which is how
            // callers that skip the prefix get a bare code.
            _mes = string.Format("{2}{0}{1}", Convert.ToInt32(type), message,(appendPrefix ? prefix:""));
        }

    }

}
