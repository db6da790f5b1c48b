/*
 * Decodes a coin acceptor section. After the shared 64-byte peripheral header, it reads a coinspec
 * update count, a one-byte database version, sixteen eight-byte NUL-trimmed coin IDs and sixteen
 * two-byte issue numbers. It then reads sixteen accepted and sixteen rejected counts, and five
 * four-byte lifetime totals for the processor, singulator, debris flap and accept/reject
 * operations.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace SDD {
    public class SDDCoinAcceptor : SDDPeripheralHeader {
        private int _cuc;
        private int _dbv;
        private List<string> _cids = new List<string>();
        private List<int> _ciss = new List<int>();
        private List<int> _cacc = new List<int>();
        private List<int> _crej = new List<int>();
        private int _lopot;
        private int _losmot;
        private int _lodmot;
        private int _lodf;
        private int _losar;

        public int updateCountCoinspec { get { return _cuc; } }
        public int versionDatabase { get { return _dbv; } }
        public List<string> coinIDs { get { return _cids; } }
        public List<int> coinIssues { get { return _ciss; } }
        public List<int> coinsAccepted { get { return _cacc; } }
        public List<int> coinsRejected { get { return _crej; } }
        public int lifetimeOperatingSecondsProcessor { get { return _lopot; } }
        public int lifetimeOperatingSecondsSingulator { get { return _losmot; } }
        public int lifetimeOperatingSecondsDebrisFlap { get { return _lodmot; } }
        public int lifetimeOperationsDebrisFlap { get { return _lodf; } }
        public int lifetimeOperationsAcceptReject { get { return _losar; } }

        /// <summary>
        /// Decodes unconditionally, so input must hold the 378 bytes SDDDecode supplies. The last
        /// total ends at offset 377, and shorter input throws from Array.Copy or the array indexer.
        /// </summary>
        public SDDCoinAcceptor(byte[] data) : base(data, 0) {
            decoder(data);
        }

        private void decoder(byte[] data) {
            int index = 64;
            _cuc = extractByteInt(data, index, 4);
            index += 4;
            _dbv = extractByteInt(data, index, 1);
            // One version byte is read and the next is skipped, so the coin IDs start at offset 70
            // and the issue numbers at 198.
            index += 2;
            for (int k = 0; k < 16; k++) {
                _cids.Add(Encoding.ASCII.GetString(extractByteArray(data, index, 8)).Trim(_igL));
                index += 8;
            }
            for (int k = 0; k < 16; k++) {
                _ciss.Add(extractByteInt(data, index, 2));
                index += 2;
            }
            // Accepted counts fill offsets 230–293 and rejected counts 294–357. The five four-byte
            // totals then run from 358 to 377.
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
            _losmot = extractByteInt(data, index, 4);
            index += 4;
            _lodmot = extractByteInt(data, index, 4);
            index += 4;
            _lodf = extractByteInt(data, index, 4);
            index += 4;
            _losar = extractByteInt(data, index, 4);
            index += 4;
        }
    }
}
