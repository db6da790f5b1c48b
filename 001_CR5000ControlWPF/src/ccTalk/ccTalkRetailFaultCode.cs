using System.Xml;

namespace ccTalk
{
    /// <summary>
    /// A retail fault code of the recycler: the x, y and z bytes of a fault reply.
    /// </summary>
    public class ccTalkRetailFaultCode
    {
        /// <summary>
        /// All three at zero means no fault, and the default constructor keeps that state.
        /// </summary>
        private int _x = 0;
        private int _y = 0;
        private int _z = 0;

        public int xValue { get { return _x; } }
        public int yValue { get { return _y; } }
        public int zValue { get { return _z; } }

        public ccTalkRetailFaultCode() { }

        /// <summary>
        /// Reads the x, y and z codes from a reply
        /// </summary>
        /// <param name="reply">The reply bytes</param>
        /// <param name="offset">Index of the x code</param>
        public ccTalkRetailFaultCode(byte[] reply, int offset)
        {
            _x = reply[offset];
            _y = reply[offset + 1];
            _z = reply[offset + 2];
        }

        /// <summary>
        /// Translates the fault code with the fault code XML (X elements holding Y elements holding Z elements)
        /// </summary>
        /// <param name="xyzXml">The fault code XML</param>
        /// <returns>"OK" when there is no fault, else the descriptions as "x >> y >> z"</returns>
        public string translateFaultCode(string xyzXml)
        {
            // Each code is one byte (0-255), so the sum is zero only when all three are zero.
            if (_x + _y + _z == 0)
                return "OK";

            string strMsg = string.Empty;
            XmlDocument xml = new XmlDocument();
            // The XML is parsed again on every call, and malformed input throws XmlException.
            xml.LoadXml(xyzXml);
            XmlElement x = findCode(xml.DocumentElement, _x);
            // The walk stops at the first level with no match, so the result can be empty when x
            // is unknown, or end in " >> " when y or z is unknown.
            if (x != null)
            {
                strMsg = x.GetAttribute("desc") + " >> ";
                XmlElement y = findCode(x, _y);
                if (y != null)
                {
                    strMsg = strMsg + y.GetAttribute("desc") + " >> ";
                    XmlElement z = findCode(y, _z);
                    if (z != null)
                        strMsg = strMsg + z.GetAttribute("desc");
                }
            }
            return strMsg;
        }

        /// <summary>
        /// Finds the child element whose value attribute is the code
        /// </summary>
        private static XmlElement findCode(XmlElement parent, int code)
        {
            int value;
            foreach (XmlNode node in parent.ChildNodes)
            {
                XmlElement element = node as XmlElement;
                if (element != null && int.TryParse(element.GetAttribute("value"), out value) && value == code)
                    return element;
            }
            return null;
        }
    }
}
