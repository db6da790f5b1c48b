/*
 * Holds twelve text fields describing the retailer, machine, software, store, lane, language and
 * currency. The fields are decoded from a 224-byte customer block by the byte-array constructor,
 * or filled through the property setters after the parameterless constructor. Each field is
 * fixed-width ASCII, so any byte above 127 decodes as '?'.
 */
using System;
using System.Text;

namespace SDD {
    public class SDDCustomerData {
        private string _reta = string.Empty;
        private string _comp = string.Empty;
        private string _chas = string.Empty;
        private string _mobo = string.Empty;
        private string _maca = string.Empty;
        private string _osys = string.Empty;
        private string _aver = string.Empty;
        private string _sver = string.Empty;
        private string _snum = string.Empty;
        private string _lnum = string.Empty;
        private string _lcod = string.Empty;
        private string _ccod = string.Empty;

        /// <summary>
        /// This holds a single NUL character. Each Trim therefore strips NUL padding from both ends
        /// of a field, while NULs between other characters stay in the string.
        /// </summary>
        char[] _igL = new char[1];

        public string retailer { get { return _reta; } set { _reta = value; } }
        public string computerName { get { return _comp; } set { _comp = value; } }
        public string serialNumberChassis { get { return _chas; } set { _chas = value; } }
        public string serialNumberMotherboard { get { return _mobo; } set { _mobo = value; } }
        public string addressMAC { get { return _maca; } set { _maca = value; } }
        public string operatingSystem { get { return _osys; } set { _osys = value; } }
        public string versionApplication { get { return _aver; } set { _aver = value; } }
        public string versionSOSoftware { get { return _sver; } set { _sver = value; } }
        public string numberStore { get { return _snum; } set { _snum = value; } }
        public string numberLane { get { return _lnum; } set { _lnum = value; } }
        public string codeLanguage { get { return _lcod; } set { _lcod = value; } }
        public string codeCurrency { get { return _ccod; } set { _ccod = value; } }

        public SDDCustomerData() {

        }

        public SDDCustomerData(byte[] data) {
            // 224 bytes is exactly the span the decoder reads. Shorter input leaves every field as
            // the empty string rather than throwing.
            if (data.Length > 223) {
                decodeCustomerData(data);
            }
        }

        private void decodeCustomerData(byte[] data) {
            // The first eight fields are 24 bytes each, filling offsets 0–191. For example, the
            // MAC address field is bytes 96–119.
            _reta = Encoding.ASCII.GetString(extractByteArray(data, 0, 24)).Trim(_igL);
            _comp = Encoding.ASCII.GetString(extractByteArray(data, 24, 24)).Trim(_igL);
            _chas = Encoding.ASCII.GetString(extractByteArray(data, 48, 24)).Trim(_igL);
            _mobo = Encoding.ASCII.GetString(extractByteArray(data, 72, 24)).Trim(_igL);
            _maca = Encoding.ASCII.GetString(extractByteArray(data, 96, 24)).Trim(_igL);
            _osys = Encoding.ASCII.GetString(extractByteArray(data, 120, 24)).Trim(_igL);
            _aver = Encoding.ASCII.GetString(extractByteArray(data, 144, 24)).Trim(_igL);
            _sver = Encoding.ASCII.GetString(extractByteArray(data, 168, 24)).Trim(_igL);
            // The last four fields are 8 bytes each, filling offsets 192–223. For example, the
            // lane number is bytes 200–207.
            _snum = Encoding.ASCII.GetString(extractByteArray(data, 192, 8)).Trim(_igL);
            _lnum = Encoding.ASCII.GetString(extractByteArray(data, 200, 8)).Trim(_igL);
            _lcod = Encoding.ASCII.GetString(extractByteArray(data, 208, 8)).Trim(_igL);
            _ccod = Encoding.ASCII.GetString(extractByteArray(data, 216, 8)).Trim(_igL);
        }

        private byte[] extractByteArray(byte[] array, int start, int length) {
            byte[] b = new byte[length];

            // Copies element by element. A range running past the end of the array throws
            // IndexOutOfRangeException.
            for (int k = start; k < (start + length); k++) {
                b[k - start] = array[k];
            }

            return b;
        }
    }
}
