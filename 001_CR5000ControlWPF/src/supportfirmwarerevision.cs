/*
 * Splits a 12-character firmware name such as XCC-S1-03-70 into a device type from its first three
 * letters, a major number from characters 7–8 and a minor number from characters 10–11.
 */
using System;
namespace CR5000ControlWPF
{
    public class firmwareRevisionBreakdown
    {
        public ccTalk.peripheralTypes deviceType { get { return _dev; } }
        public string fileNameWithoutExtension { get { return _fn; } }
        public int major { get { return _maj; } }
        public int minor { get { return _min; } }

        /// <summary>
        /// Zero-pads both numbers to two digits and joins them, so major 3 and minor 70 give 370;
        /// comparing these values orders revisions by major, then minor.
        /// </summary>
        public int comparableValue { get
            {
                return Convert.ToInt32(string.Format("{0:D2}{1:D2}", _maj, _min));
            }
        }

        private ccTalk.peripheralTypes _dev = ccTalk.peripheralTypes.All;
        private string _fn = string.Empty;
        private int _maj=0, _min=0;

        //XCD-S2-01-04
        //XCV-S1-00-82
        //XCC-S1-03-70
        public firmwareRevisionBreakdown(string fileNameWithoutExtension)
        {
            _fn = fileNameWithoutExtension;

            // Any other length leaves the device type as All and both numbers at 0. At length 12,
            // non-digits in either number make Convert.ToInt32 throw a FormatException.
            if (_fn.Length == 12)
            {
                switch(_fn.Substring(0, 3).ToUpper())
                {
                    case "XCC":
                        _dev = ccTalk.peripheralTypes.CONTROLLER;
                        break;
                    case "XCD":
                        _dev = ccTalk.peripheralTypes.DENOMINATOR_1;
                        break;
                    case "XCH":
                        _dev = ccTalk.peripheralTypes.HOPPER_1;
                        break;
                    case "XCL":
                        _dev = ccTalk.peripheralTypes.DOOR;
                        break;
                    case "XCV":
                        _dev = ccTalk.peripheralTypes.COIN_ACCEPTOR;
                        break;
                    case "XXX":
                    default:
                        _dev = ccTalk.peripheralTypes.All;
                        break;
                }
                _maj = Convert.ToInt32(_fn.Substring(7, 2));
                _min = Convert.ToInt32(_fn.Substring(10, 2));
            }
        }
    }
}
