using System.Collections.Generic;

namespace ccTalk
{
    /// <summary>
    /// The non-fatal fault buffer of the recycler (100/157): five x, y, z fault codes.
    /// </summary>
    public class ccTalkNonFatalFaultCodes
    {
        private List<int> _xv = new List<int>();
        private List<int> _yv = new List<int>();
        private List<int> _zv = new List<int>();

        public List<int> xValues { get { return _xv; } }
        public List<int> yValues { get { return _yv; } }
        public List<int> zValues { get { return _zv; } }

        public ccTalkNonFatalFaultCodes() { }

        /// <param name="codes">15 bytes: five x, y, z triples</param>
        public ccTalkNonFatalFaultCodes(byte[] codes)
        {
            // Bytes after the last full triple are dropped, e.g. 16 bytes give five codes.
            for (int i = 0; i + 2 < codes.Length; i += 3)
            {
                _xv.Add(codes[i]);
                _yv.Add(codes[i + 1]);
                _zv.Add(codes[i + 2]);
            }
        }

        /// <summary>
        /// Translates each fault code with the fault code XML
        /// </summary>
        /// <param name="xyzXml">The fault code XML</param>
        /// <returns>One line a fault code, ending in "OK" when there is no fault</returns>
        public string[] translateFaultCodes(string xyzXml)
        {
            // One line per code; the array is empty when no triple was decoded.
            string[] lines = new string[_xv.Count];
            for (int i = 0; i < _xv.Count; i++)
            {
                ccTalkRetailFaultCode code = new ccTalkRetailFaultCode(new byte[] { (byte)_xv[i], (byte)_yv[i], (byte)_zv[i] }, 0);
                // Each part is padded to three digits, e.g. 7, 12, 0 becomes "007-012-000".
                lines[i] = string.Format("{0:D3}-{1:D3}-{2:D3} {3}", _xv[i], _yv[i], _zv[i], code.translateFaultCode(xyzXml));
            }
            return lines;
        }
    }
}
