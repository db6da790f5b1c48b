/*
 * Base class for every peripheral section. It decodes the first 64 bytes into firmware and
 * bootloader revisions, product and variant names, serial number, base year, two packed dates,
 * checksum, board versions, temperature and firmware update count. Subclasses reuse its protected
 * helpers to read their own fields from offset 64 onward.
 */
using System;
using System.Text;

namespace SDD {
    public class SDDPeripheralHeader {
        private string _fwr = string.Empty;
        private string _blr = string.Empty;
        private string _pro = string.Empty;
        private string _var = string.Empty;
        private int _sn;
        private int _bye;
        private DateTime _mdat;
        private DateTime _ldat;
        private int _fchk;
        private int _pcb;
        private int _bom;
        private int _fuc;
        private int _tmp;

        /// <summary>
        /// This stores the revision value passed by the constructor. Subclasses pass 0, except
        /// SDDDoor, which passes 2.
        /// </summary>
        protected int _fsi;

        /// <summary>
        /// This holds one NUL character. Used with Trim, it strips zero padding from fixed-width
        /// ASCII text.
        /// </summary>
        protected char[] _igL = new char[1];

        public string revisionFirmware { get { return _fwr; } }
        public string revisionBootloader { get { return _blr; } }
        public string product { get { return _pro; } }
        public string buildVariant { get { return _var; } }
        public int serialNumber { get { return _sn; } }
        public int baseYear { get { return _bye; } }
        public DateTime dateManufacturing { get { return _mdat; } }
        public DateTime dateLastModified { get { return _ldat; } }
        public int firmwareChecksum { get { return _fchk; } }
        public int versionPCB { get { return _pcb; } }
        public int versionBOM { get { return _bom; } }
        public int updateCountFirmware { get { return _fuc; } }
        public int temperature { get { return _tmp; } }

        public SDDPeripheralHeader(int sddFileRevision) {
            _fsi = sddFileRevision;
        }

        public SDDPeripheralHeader(byte[] data, int sddFileRevision) {
            _fsi = sddFileRevision;

            // With 63 bytes or fewer, every header field keeps its default: empty strings, zeros
            // and DateTime.MinValue.
            if (data.Length > 63) {
                decodePeripheralHeader(data);
            }
        }

        private void decodePeripheralHeader(byte[] data) {
            _fwr = Encoding.ASCII.GetString(extractByteArray(data, 0, 12)).Trim(_igL);
            _blr = Encoding.ASCII.GetString(extractByteArray(data, 12, 12)).Trim(_igL);
            _pro = Encoding.ASCII.GetString(extractByteArray(data, 24, 8)).Trim(_igL);
            _var = Encoding.ASCII.GetString(extractByteArray(data, 32, 8)).Trim(_igL);
            _sn = extractByteInt(data, 40, 4);

            // Bytes 44–47 hold the base year as ASCII digits, so "2016" gives 2016. Text that does
            // not parse falls back to 2014.
            if (!Int32.TryParse(Encoding.ASCII.GetString(extractByteArray(data, 44, 4)).Trim(_igL), out _bye)) {
                _bye = 2014;
            }
            
            // A pair of zero bytes marks the date as unset and leaves the default DateTime. That
            // default also results when convertCCTalkDate rejects the bits.
            if (data[48] > 0 || data[49] > 0) {
                _mdat = convertCCTalkDate(data[48], data[49], _bye);
            }

            if (data[50] > 0 || data[51] > 0) {
                _ldat = convertCCTalkDate(data[50], data[51], _bye);
            }

            _fchk = extractByteInt(data, 52, 4);
            _pcb = data[56];
            _bom = data[57];
            // Temperature is read from bytes 58–59 and the firmware update count from 60–63, which
            // completes the 64-byte header.
            _tmp = extractByteInt(data, 58, 2);
            _fuc = extractByteInt(data, 60, 4);
        }

        protected byte[] extractByteArray(byte[] array, int start, int length) {
            byte[] b = new byte[length];

            Array.Copy(array, start, b, 0, length);

            return b;
        }

        protected int extractByteInt(byte[] array, int start, int length) {
            int i = 0;

            for (int k = start; k < (start + length); k++) {
                // Little-endian: each byte is shifted left by 8 bits per position. For example,
                // {0x10, 0x27} gives 0x2710 = 10000. A four-byte value whose top bit is set comes
                // out negative.
                i = i | (array[k] << (8 * (k - start)));
            }

            return i;
        }

        protected DateTime convertCCTalkDate(byte lsb, byte msb, int baseYear) {
            // Bits 0–4 of lsb give the day, and lsb bits 5–7 plus msb bit 0 give the month. msb
            // bits 1–5 add 0–31 years to the base. For example, lsb 0x4F and msb 0x04 give day 15,
            // month 2 and base year + 2.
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

            year = year + ((msb & 62) / 2);

            // A month of 0 or 13–15, or a day past the end of the month such as day 31 of month 4,
            // returns the default DateTime rather than throwing.
            if (month < 1 || month > 12 || day < 1 || day > DateTime.DaysInMonth(year, month)) {
                return new DateTime();
            }

            return new DateTime(year, month, day);
        }
    }
}
