// Stand-in for the CR5000 coin recycler itself, behind stubs/Libraries.cs: a plain device model
// with no physics and one timing, a reset's: after it ACKs a reset it is off the USB for a second,
// then back with recyclerInitialising set in its activity register until 12 s after the reset,
// late enough for the windows that wait 7 to 10 s before they look for it. It takes the ccTalk
// packets that the program writes in 65-byte HID reports, refuses a bad checksum with a NAK
// (header 5), and answers each header that clsCCTalk and FactoryMode send from its own state,
// which the program's writes change.
// Coin specs: the first six bytes of a spec image are its coin ID, the seventh its issue.
// Firmware: a revision text "XCx-Sn-nn-nn" (or "-Bn-" for a bootloader) in the image becomes
// the peripheral's revision when the upload ends.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace HID
{
    public class CR5000Device
    {
        public const short REPORT_LENGTH = 65;
        public const byte NAK = 5;

        /// <summary>
        /// The devices on the USB; one CR5000 unless a test changes it
        /// </summary>
        public static List<CR5000Device> attached = new List<CR5000Device> { new CR5000Device("CR5000-000001") };

        /// <summary>
        /// One peripheral of the recycler, keyed by its peripheralTypes value
        /// </summary>
        public class Peripheral
        {
            public bool fitted = true;
            public string firmware, bootloader, productCode, buildCode = "BC01";
            public int serialNumber;
            public byte levelSensor = 0x03;
            public string hopperCoinID = "";
            public int hopperBalance, hopperCapacity = 1000;
            public byte[] memory = new byte[0];
        }

        #region state
        public string serialNumberHID, productHID = "CR5000", manufacturerHID = "Crane Payment Innovations";
        public string devicePath { get { return @"\\?\hid#vid_106f&pid_000c#" + serialNumberHID; } }
        public string manufacturer = "CPI", category = "Payout", productCode = "CR5000", buildCode = "STD";
        public string baseYear = "2000";
        public int serialNumber = 123456;
        public ushort creationDate = (ushort)((20 << 9) | (3 << 5) | 15), modifiedDate = (ushort)((24 << 9) | (6 << 5) | 1);
        public Dictionary<int, Peripheral> peripherals = new Dictionary<int, Peripheral>();
        public string[] coinIDs = new string[16];
        public int[] coinIssues = new int[16];
        public int cashboxValue, moneyIn, moneyOut;
        public int[] coinsIn = new int[32], coinsOut = new int[32];
        public byte activityRegister1 = 0x00, activityRegister2 = 0x04, inputStates, fastOptoStates;
        public byte[] optoStates = new byte[3], retailFaultCode = new byte[3], dispenseFaultCode = new byte[3];
        public byte[] nonFatalFaultCodes = new byte[15], magazine = new byte[6];
        public uint realTimeClock = 1700000000;
        public byte[] sdd;
        public int resets;
        public byte[] lastFirmwareImage;
        #endregion

        private List<byte> _rx = new List<byte>();
        private Queue<byte[]> _tx = new Queue<byte[]>();
        private List<byte> _upload;
        private int _uploadTarget;
        private bool _factoryMode;
        private Peripheral _memoryPeripheral;
        private DateTime _resetAt = DateTime.MinValue;

        /// <summary>
        /// Off the USB for a second after a reset
        /// </summary>
        public bool present { get { return DateTime.Now >= _resetAt.AddSeconds(1); } }

        private bool initialising { get { return DateTime.Now < _resetAt.AddSeconds(12); } }

        public CR5000Device(string serialNumberHID)
        {
            this.serialNumberHID = serialNumberHID;
            string[] names = { "", "CONTROLLER", "VALIDATOR", "HOPPER", "HOPPER", "HOPPER", "HOPPER", "DNM-TT", "DNM-AC", "DOOR" };
            string[] prefixes = { "", "XCC", "XCV", "XCH", "XCH", "XCH", "XCH", "XCD", "XCD", "XCL" };
            for (int type = 1; type <= 9; type++)
            {
                Peripheral p = new Peripheral();
                p.firmware = prefixes[type] + "-S1-01-0" + type;
                p.bootloader = prefixes[type] + "-B1-00-05";
                p.productCode = names[type];
                p.serialNumber = 70000 + type;
                p.memory = Enumerable.Range(0, 600).Select(i => (byte)(i + type)).ToArray();
                peripherals[type] = p;
            }
            peripherals[1].firmware = "XCC-S1-00-84";
            string[] hopperCoins = { "GB100A", "GB050A", "GB020A", "GB010A" };
            for (int hopper = 0; hopper < 4; hopper++)
            {
                peripherals[3 + hopper].hopperCoinID = hopperCoins[hopper];
                peripherals[3 + hopper].hopperBalance = 100 + hopper;
            }
            string[] coins = { "GB200A", "GB100A", "GB050A", "GB020A", "GB010A", "GB005A", "GB002A", "GB001A" };
            for (int channel = 0; channel < 16; channel++)
            {
                coinIDs[channel] = channel < coins.Length ? coins[channel] : "......";
                coinIssues[channel] = channel < coins.Length ? 1 : 0;
            }
            sdd = new byte[216 * 22];
            Encoding.ASCII.GetBytes("SDD").CopyTo(sdd, 0);
            sdd[3] = 2;
        }

        #region reports
        /// <summary>
        /// Takes one output report (report id + 64 bytes); a whole packet is answered at once
        /// </summary>
        public void writeReport(byte[] report)
        {
            lock (this)
            {
                for (int i = 1; i < report.Length; i++)
                    _rx.Add(report[i]);
                if (_rx.Count >= 2 && _rx.Count >= _rx[1] + 5)
                {
                    byte[] packet = _rx.Take(_rx[1] + 5).ToArray();
                    _rx.Clear();
                    if (packet.Sum(b => (int)b) % 256 != 0)
                        reply(packet, NAK, new byte[0]);
                    else
                        answer(packet);
                }
            }
        }

        /// <summary>
        /// Gives the next input report of a reply, or null when there is none
        /// </summary>
        public byte[] readReport()
        {
            lock (this)
                return _tx.Count > 0 ? _tx.Dequeue() : null;
        }

        public void flush()
        {
            lock (this)
                _tx.Clear();
        }

        private void reply(byte[] request, byte header, byte[] data)
        {
            List<byte> packet = new List<byte> { request[2], (byte)data.Length, request[0], header };
            packet.AddRange(data);
            packet.Add((byte)((256 - packet.Sum(b => (int)b) % 256) % 256));
            for (int i = 0; i < packet.Count; i += REPORT_LENGTH - 1)
            {
                byte[] report = new byte[REPORT_LENGTH];
                for (int j = 0; j < REPORT_LENGTH - 1 && i + j < packet.Count; j++)
                    report[j + 1] = packet[i + j];
                _tx.Enqueue(report);
            }
        }

        private void ack(byte[] request, params byte[] data) { reply(request, 0, data); }
        private void text(byte[] request, string value) { reply(request, 0, Encoding.ASCII.GetBytes(value)); }
        private void number(byte[] request, long value, int length) { reply(request, 0, BitConverter.GetBytes(value).Take(length).ToArray()); }
        #endregion

        #region headers
        private void answer(byte[] p)
        {
            int dest = p[0];
            byte[] d = p.Skip(4).Take(p[1]).ToArray();
            if (dest != 55 && dest != 2 && dest != 11 && dest != 12 && (dest < 3 || dest > 6))
                return;
            switch (p[3])
            {
                case 254: case 231: case 146: case 68: case 240: case 85: case 121: case 87: case 1:
                    if (p[3] == 1)
                    {
                        resets++;
                        _resetAt = DateTime.Now;
                    }
                    ack(p);
                    break;
                case 244: text(p, productCode); break;
                case 246: text(p, manufacturer); break;
                case 245: text(p, category); break;
                case 192: text(p, buildCode); break;
                case 242: number(p, serialNumber, 3); break;
                case 241: text(p, peripherals[1].firmware); break;
                case 76: text(p, peripherals[1].bootloader); break;
                case 4: ack(p, 1, 4, 7); break;
                case 170: text(p, baseYear); break;
                case 196: number(p, creationDate, 2); break;
                case 195: number(p, modifiedDate, 2); break;
                case 184: text(p, d[0] >= 1 && d[0] <= 16 ? coinIDs[d[0] - 1] : "......"); break;
                case 96: coinSpec(p, d); break;
                case 84: manifest(p, d[0], d[1]); break;
                case 115: number(p, realTimeClock, 4); break;
                case 116: realTimeClock = BitConverter.ToUInt32(d, 0); ack(p); break;
                case 119: hopperBalance(p, d[0]); break;
                case 120:
                    if (d.Length != 3 || d[0] < 1 || d[0] > 4) { reply(p, NAK, new byte[0]); break; }
                    peripherals[d[0] + 2].hopperBalance = BitConverter.ToUInt16(d, 1);
                    ack(p);
                    break;
                case 117: number(p, cashboxValue, 4); break;
                case 118: cashboxValue = BitConverter.ToInt32(d, 0); ack(p); break;
                case 77: peripherals[d[0]].hopperCoinID = Encoding.ASCII.GetString(d, 2, 8).Trim(); ack(p); break;
                case 141: ack(p, 1); break;
                case 139: _upload = new List<byte>(); _uploadTarget = d[0]; ack(p); break;
                case 140:
                    if (_upload == null) { reply(p, NAK, new byte[0]); break; }
                    _upload.AddRange(d.Skip(2));
                    ack(p);
                    break;
                case 138: endFirmware(p); break;
                case 126: moneyIn = 0; moneyOut = 0; ack(p); break;
                case 123: ack(p, (byte)(activityRegister1 | (initialising ? 0x01 : 0x00)), activityRegister2); break;
                case 128: number(p, moneyIn, 4); break;
                case 127: number(p, moneyOut, 4); break;
                case 124: number(p, moneyOut, 4); break;
                case 82: reply(p, 0, counts(coinsIn)); break;
                case 125: moneyOut += BitConverter.ToInt32(d, 0); ack(p); break;
                case 237: ack(p, inputStates); break;
                case 236: ack(p, optoStates); break;
                case 100: custom(p, d); break;
                case 59: ack(p, new byte[d[0] == 88 ? 32 : d[0] == 96 ? 4 : d[0] == 0x52 ? 3 : 0]); break;
                case 166: ack(p, new byte[9]); break;
                case 86: number(p, coinsIn[d[1] % 32], 4); break;
                case 88: text(p, peripherals[1].firmware); break;
                case 56:
                    creationDate = BitConverter.ToUInt16(d, 2);
                    serialNumber = (int)BitConverter.ToUInt32(d, 4);
                    ack(p);
                    break;
                case 164: factoryMode(p, d); break;
                default: reply(p, NAK, new byte[0]); break;
            }
        }

        private void manifest(byte[] p, int type, int information)
        {
            Peripheral x;
            if (!peripherals.TryGetValue(type, out x) || (!x.fitted && information != 0))
            {
                reply(p, NAK, new byte[0]);
                return;
            }
            switch (information)
            {
                case 0: ack(p, (byte)(x.fitted ? 1 : 0)); break;
                case 1: text(p, x.firmware); break;
                case 4: text(p, x.productCode); break;
                case 5: number(p, x.serialNumber, 3); break;
                case 6: ack(p, x.levelSensor); break;
                case 7: text(p, x.hopperCoinID); break;
                case 8: number(p, x.hopperCapacity, 2); break;
                case 9: text(p, x.bootloader); break;
                case 12: text(p, x.buildCode); break;
                default: ack(p, 0); break;
            }
        }

        private void hopperBalance(byte[] p, int hopper)
        {
            if (hopper < 1 || hopper > 4)
            {
                reply(p, NAK, new byte[0]);
                return;
            }
            Peripheral x = peripherals[hopper + 2];
            byte[] data = new byte[8];
            Encoding.ASCII.GetBytes(x.hopperCoinID.PadRight(6).Substring(0, 6)).CopyTo(data, 0);
            BitConverter.GetBytes((ushort)x.hopperBalance).CopyTo(data, 6);
            ack(p, data);
        }

        private void coinSpec(byte[] p, byte[] d)
        {
            switch (d[0])
            {
                case 0xf3: text(p, d[1] >= 1 && d[1] <= 16 ? coinIssues[d[1] - 1].ToString() : "0"); break;
                case 0xff: _upload = new List<byte>(); ack(p); break;
                case 0xfe:
                    if (_upload == null) { reply(p, NAK, new byte[0]); break; }
                    _upload.AddRange(d.Skip(1));
                    ack(p);
                    break;
                case 0xfd:
                    if (d.Length < 2 || _upload == null)
                    {
                        _upload = null;
                        ack(p);
                        break;
                    }
                    if (d[1] < 1 || d[1] > 16 || _upload.Count < 7)
                    {
                        _upload = null;
                        reply(p, (byte)(d[1] < 1 || d[1] > 16 ? 100 : 239), new byte[0]);
                        break;
                    }
                    coinIDs[d[1] - 1] = Encoding.ASCII.GetString(_upload.Take(6).ToArray());
                    coinIssues[d[1] - 1] = _upload[6];
                    _upload = null;
                    ack(p);
                    break;
                case 0xf9:
                    if (d[1] >= 1 && d[1] <= 16)
                    {
                        coinIDs[d[1] - 1] = "......";
                        coinIssues[d[1] - 1] = 0;
                    }
                    ack(p);
                    break;
                case 0xf5:
                    for (int i = 0; i < 16; i++)
                    {
                        coinIDs[i] = "......";
                        coinIssues[i] = 0;
                    }
                    ack(p);
                    break;
                default: reply(p, NAK, new byte[0]); break;
            }
        }

        private void endFirmware(byte[] p)
        {
            if (_upload == null)
            {
                reply(p, NAK, new byte[0]);
                return;
            }
            lastFirmwareImage = _upload.ToArray();
            Match revision = Regex.Match(Encoding.ASCII.GetString(lastFirmwareImage), @"XC[A-Z]-([SB])\d-\d\d-\d\d");
            if (revision.Success && peripherals.ContainsKey(_uploadTarget))
            {
                if (revision.Groups[1].Value == "S")
                    peripherals[_uploadTarget].firmware = revision.Value;
                else
                    peripherals[_uploadTarget].bootloader = revision.Value;
            }
            _upload = null;
            ack(p);
        }

        private void custom(byte[] p, byte[] d)
        {
            switch (d[0])
            {
                case 200: ack(p, retailFaultCode); break;
                case 156: ack(p, dispenseFaultCode); break;
                case 157: ack(p, nonFatalFaultCodes); break;
                case 193: reply(p, 0, counts(coinsOut)); break;
                case 199: text(p, d[1] >= 1 && d[1] <= 16 ? coinIDs[d[1] - 1] : "......"); break;
                case 186: ack(p, magazine); break;
                case 158: ack(p, fastOptoStates); break;
                case 198:
                    if (d[1] >= sdd.Length / 216) { reply(p, NAK, new byte[0]); break; }
                    ack(p, sdd.Skip(d[1] * 216).Take(216).ToArray());
                    break;
                case 179:
                    Array.Copy(d, 1, sdd, 4, 224);
                    ack(p);
                    break;
                case 0xa3: text(p, "PN-" + d[1].ToString("D3")); break;
                case 0xb1: ack(p, new byte[16]); break;
                case 161: case 166: case 168: case 184: case 170: case 169: case 189: ack(p); break;
                default: reply(p, NAK, new byte[0]); break;
            }
        }

        private byte[] counts(int[] values)
        {
            return values.SelectMany(v => BitConverter.GetBytes((ushort)v)).ToArray();
        }

        #endregion

        #region factory mode
        /// <summary>
        /// Header 164: enter (255) and leave (0) factory mode; memory transfer (249) of a peripheral
        /// answers its memory length and read flash (247) its 48-byte blocks, empty past the end
        /// </summary>
        private void factoryMode(byte[] p, byte[] d)
        {
            switch (d[0])
            {
                case 255: _factoryMode = true; ack(p); break;
                case 0: _factoryMode = false; ack(p); break;
                case 249:
                    if (!_factoryMode || d.Length < 2 || !peripherals.ContainsKey(d[1]) || !peripherals[d[1]].fitted) { reply(p, NAK, new byte[0]); break; }
                    _memoryPeripheral = peripherals[d[1]];
                    number(p, _memoryPeripheral.memory.Length, 4);
                    break;
                case 247:
                    if (!_factoryMode || _memoryPeripheral == null) { reply(p, NAK, new byte[0]); break; }
                    ack(p, _memoryPeripheral.memory.Skip(BitConverter.ToUInt16(d, 1) * 48).Take(48).ToArray());
                    break;
                default: reply(p, NAK, new byte[0]); break;
            }
        }
        #endregion
    }
}
