/*
 * Decodes a transfer-track denominator section. After the shared 64-byte peripheral header, it
 * reads a coinspec update count, a one-byte database version, sixteen eight-byte NUL-trimmed coin
 * IDs and sixteen two-byte issue numbers. It then reads sixteen accepted counts, sixteen rejected
 * counts and a processor run time, all little-endian.
 */
using System;
using System.Collections.Generic;

namespace SDD {
    public class SDDTransferTrackDenominator : SDDPeripheralHeader {
        private int _cuc;
        private int _dbv;
        private List<string> _cids = new List<string>();
        private List<int> _ciss = new List<int>();
        private List<int> _cacc = new List<int>();
        private List<int> _crej = new List<int>();
        private int _lopot;

        public int updateCountCoinspec { get { return _cuc; } }
        public int versionDatabase { get { return _dbv; } }
        public List<string> coinIDs { get { return _cids; } }
        public List<int> coinIssues { get { return _ciss; } }
        public List<int> coinsAccepted { get { return _cacc; } }
        public List<int> coinsRejected { get { return _crej; } }
        public int lifetimeOperatingSecondsProcessor { get { return _lopot; } }

        public SDDTransferTrackDenominator(byte[] data) : base(data, 0) {
            // 362 bytes is exactly the span read, ending with the run time at offsets 358–361.
            // Shorter input leaves every list empty and every count zero.
            if (data.Length > 361) {
                decoder(data);
            }
        }

        private void decoder(byte[] data) {
            int index = 64;
            _cuc = extractByteInt(data, index, 4);
            index += 4;
            _dbv = extractByteInt(data, index, 1);
            // One version byte is read and the next is skipped. The IDs therefore fill offsets
            // 70–197, the issue numbers 198–229, accepted counts 230–293 and rejected counts
            // 294–357.
            index += 2;
            for (int k = 0; k < 16; k++) {
                _cids.Add(System.Text.Encoding.ASCII.GetString(extractByteArray(data, index, 8)).Trim(_igL));
                index += 8;
            }
            for (int k = 0; k < 16; k++) {
                _ciss.Add(extractByteInt(data, index, 2));
                index += 2;
            }
            for (int k = 0; k < 16; k++) {
                _cacc.Add(extractByteInt(data, index, 4));
                index += 4;
            }
            for (int k = 0; k < 16; k++) {
                _crej.Add(extractByteInt(data, index, 4));
                index += 4;
            }
            _lopot = extractByteInt(data, index, 4);
            index += 4;
        }
    }
}
