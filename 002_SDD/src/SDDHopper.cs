/*
 * Decodes one hopper section. After the shared 64-byte peripheral header, it reads an eight-byte
 * NUL-trimmed coin ID, a two-byte capacity, and four-byte little-endian counts of balance,
 * dispenses, processor run time and motor run time.
 */
using System;
using System.Text;

namespace SDD {
    public class SDDHopper : SDDPeripheralHeader {
        private string _cid = string.Empty;
        private int _ccap;
        private int _cbal;
        private int _cdis;
        private int _lopot;
        private int _lomot;

        public string coinID { get { return _cid; } }
        public int coinCapacity { get { return _ccap; } }
        public int coinBalance { get { return _cbal; } }
        public int coinDispenses { get { return _cdis; } }
        public int lifetimeOperatingSecondsProcessor { get { return _lopot; } }
        public int lifetimeOperatingSecondsMotor { get { return _lomot; } }

        public SDDHopper(byte[] data) : base(data, 0) {
            // 98 bytes or more is required, matching the slice SDDDecode passes. The fields read
            // end at offset 89, and shorter input leaves coinID empty and every counter zero.
            if (data.Length > 97) {
                decoder(data);
            }
        }

        private void decoder(byte[] data) {
            int index = 64;
            _cid = Encoding.ASCII.GetString(extractByteArray(data, index, 8)).Trim(_igL);
            index += 8;
            _ccap = extractByteInt(data, index, 2);
            index += 2;
            _cbal = extractByteInt(data, index, 4);
            index += 4;
            _cdis = extractByteInt(data, index, 4);
            index += 4;
            _lopot = extractByteInt(data, index, 4);
            index += 4;
            _lomot = extractByteInt(data, index, 4);
            index += 4;
        }
    }
}
