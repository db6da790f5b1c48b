/*
 * Checks an SDD dump given as a byte array or a file path and splits it into fixed-size sections,
 * each passed to its own decoder class. decodeFile checks the total length and the three-byte
 * signature, then takes byte 3 as the file structure revision. decodeArray then advances a running
 * index through customer data, controller, coin acceptor, two denominators, four hoppers and, for
 * revisions above 1, a door section. A failed check leaves every section null and stores one
 * message in errorMessage. confirmedSDD becomes true as soon as the signature matches.
 */
using System;
using System.IO;
using System.Text;

namespace SDD {
    public class SDDDecode {
        /// <summary>
        /// _fsi is the revision taken from byte 3. It stays 0 when the length or signature check
        /// fails.
        /// </summary>
        private bool _sdd = false;
        private int _fsi = 0;

        private SDDCustomerData _cus;
        private SDDController _ctr;
        private SDDCoinAcceptor _acc;
        private SDDTransferTrackDenominator _dnmTT;
        private SDDActiveCashboxDenominator _dnmAC;
        private SDDHopper _hop1;
        private SDDHopper _hop2;
        private SDDHopper _hop3;
        private SDDHopper _hop4;
        private SDDDoor _dor;

        // ========= PROPERTIES ========= // 
        public bool confirmedSDD { get { return _sdd; } }
        /// <summary>
        /// Empty after a successful decode. Each failing check writes a single message and stops
        /// further decoding.
        /// </summary>
        public string errorMessage { get { return _err; } }
        public int fileStructureIssue { get { return _fsi; } }
        public SDDCustomerData customerData { get { return _cus; } }
        public SDDController controllerData { get { return _ctr; } }
        public SDDCoinAcceptor coinAcceptorData { get { return _acc; } }
        public SDDTransferTrackDenominator transferTrackDenominator { get { return _dnmTT; } }
        public SDDActiveCashboxDenominator activeCashboxDenominator { get { return _dnmAC; } }
        public SDDHopper hopper1 { get { return _hop1; } }
        public SDDHopper hopper2 { get { return _hop2; } }
        public SDDHopper hopper3 { get { return _hop3; } }
        public SDDHopper hopper4 { get { return _hop4; } }
        public SDDDoor doorController { get { return _dor; } }

        // ========= CONSTRUCTORS ========= //
        string _err = string.Empty;

        /// <summary>
        /// Leaves every section null, confirmedSDD false and errorMessage empty.
        /// </summary>
        public SDDDecode() {
        }

        public SDDDecode(byte[] sddByteArray) {
            // Takes byte array as input
            if (sddByteArray.Length == 3456 || sddByteArray.Length == 4752) {
                decodeFile(sddByteArray);
            } else {
                // Only 3456 or 4752 bytes are accepted. Any other size records its length here and
                // decodes nothing.
                _err = string.Format("SDD data is incorrect length ({0} bytes). Should be 3456 or 4752 bytes.", sddByteArray.Length);
            }
        }

        public SDDDecode(string sddFileName) {
            // Takes filename of SDD file as input
            if (File.Exists(sddFileName)) {
                // A missing file only sets the message below. Exceptions thrown while reading an
                // existing file propagate to the caller.
                decodeFile(File.ReadAllBytes(sddFileName));
            } else {
                _err = "SDD file could not be found.";
            }
        }

        private void decodeFile(byte[] sddArray) {
            // first verify the byte array length
            if (sddArray.Length == 3456 || sddArray.Length == 4752) {
                // The signature is upper-cased before comparing, so "sdd" or "Sdd" in the first
                // three bytes also matches.
                if (System.Text.Encoding.ASCII.GetString(extractByteArray(sddArray, 0, 3)).ToUpper() == "SDD") {
                    _sdd = true;

                    // A byte's decimal string always parses, so _fsi becomes the raw value of byte
                    // 3. For example, 0x02 gives 2, which selects the 2734-byte controller block
                    // and the door section.
                    if (Int32.TryParse(sddArray[3].ToString(), out _fsi)) {
                        decodeArray(sddArray, _fsi);
                    } else {
                        _err = "Unable to determine SDD file format version.";
                    }
                } else {
                    _err = "Data is not a recognised in SDD file format.";
                }
            } else {
                _err = string.Format("SDD data is incorrect length ({0} bytes). Should be 3456 or 4752 bytes.", sddArray.Length);
            }
        }

        private void decodeArray(byte[] array, int fileRev) {
            int index = 0;
            int length = 0;

            // Customer Data (224 bytes)
            _cus = new SDDCustomerData(extractByteArray(array, 4, 224));

            // Controller
            index = 228;
            // Sections follow each other with no gaps. The coin acceptor therefore starts at 228 +
            // 2734 = 2962 for revisions above 1, and at 228 + 1654 = 1882 otherwise.
            if (_fsi > 1) {
                length = 2734; // file v2
            } else {
                length = 1654; // file v1
            }
            _ctr = new SDDController(extractByteArray(array, index, length), fileRev);

            // Coin Acceptor
            index += length;
            length = 378;
            _acc = new SDDCoinAcceptor(extractByteArray(array, index, length));

            // Transfer Track Denominator
            index += length;
            length = 362;
            _dnmTT = new SDDTransferTrackDenominator(extractByteArray(array, index, length));

            // Active Cashbox Denominator
            index += length;
            length = 438;
            _dnmAC = new SDDActiveCashboxDenominator(extractByteArray(array, index, length));

            // Hoppers
            index += length;
            // Four 98-byte hoppers follow the 438-byte cashbox section. With the shorter
            // controller block they end at offset 3452, inside a 3456-byte array.
            length = 98;
            _hop1 = new SDDHopper(extractByteArray(array, index, length));
            index += length;
            _hop2 = new SDDHopper(extractByteArray(array, index, length));
            index += length;
            _hop3 = new SDDHopper(extractByteArray(array, index, length));
            index += length;
            _hop4 = new SDDHopper(extractByteArray(array, index, length));

            if (_fsi > 1) {
                // Door Controller
                index += length;
                // The 216-byte door section ends at offset 4748, inside 4752 bytes. For revision 1
                // or lower, _dor stays null.
                length = 216;
                _dor = new SDDDoor(extractByteArray(array, index, length));
            }
        }
        
        // ========= COMMON METHODS ========= //
        private byte[] extractByteArray(byte[] array, int start, int length) {
            // Array.Copy throws when start plus length passes the end of the array. A revision
            // above 1 therefore needs an array of at least 4748 bytes.
            byte[] b = new byte[length];

            Array.Copy(array, start, b, 0, length);

            return b;
        }
        
        private int extractByteInt(byte[] array, int start, int length) {
            int i = 0;

            for (int k = start; k < (start + length); k++) {
                i = i + (int)((Math.Pow(256, k - start)) * array[k]);
            }

            return i;
        }

        private DateTime convertCCTalkDate(byte lsb, byte msb, int baseYear) {
            int day = lsb & 31;
            int month = 0;

            if ((lsb & 32) == 32) {
                month = month + 1;
            }

            if ((lsb & 64) == 64) {
                month = month + 2;
            }

            if ((lsb & 128) == 128) {
                month = month + 4;
            }

            if ((msb & 1) == 1) {
                month = month + 8;
            }

            int year = baseYear; 

            if (year == 0) {
                year = 2014;
            } 

            year = year + (msb & 62);

            return new DateTime(year, month, day);
        }
    }
}
