using System;
using System.Collections.Generic;
using System.Linq;

namespace SDD
{
    /// <summary>
    /// channels holds one count per coin channel, in channel order; coinSummary reads entry i as
    /// coin i + 1.
    /// </summary>
    public class SDDSingleTransaction
    {
        private DateTime _sta;
        private DateTime _fin;
        private List<byte> _chns = new List<byte>();

        public DateTime start { get { return _sta; } set { _sta = value; } }
        public DateTime finish { get { return _fin; } set { _fin = value; } }
        public List<byte> channels { get { return _chns; } set { _chns = value; } }
        public string coinSummary { get { return buildCoinSummary(); }}

        /// <summary>
        /// Default constructor
        /// </summary>
        public SDDSingleTransaction() { }
        /// <summary>
        ///  Full MCPU message constructor
        /// </summary>
        /// <param name="start">Transaction start time</param>
        /// <param name="finish">Transaction end time</param>
        /// <param name="channels">List of transacted coins</param>
        public SDDSingleTransaction(DateTime start, DateTime finish, List<byte> channels)
        {
            _sta = start;
            _fin = finish;
            // The list is kept by reference, so the caller's later changes to it show in channels
            // and coinSummary.
            _chns = channels;
        }
        /// <summary>
        /// Construct from raw data
        /// </summary>
        /// <param name="startValue">Raw second value since 1/1/1970</param>
        /// <param name="finishValue">Raw second value since 1/1/1970</param>
        /// <param name="coins">Raw coin data from transaction</param>
        public SDDSingleTransaction(int startValue, int finishValue, byte[] coins)
        {
            // Seconds are added to midnight of 1 January 1970 with DateTimeKind Unspecified, so no
            // time-zone shift is applied. For example, 86400 gives one day after that epoch, and a
            // negative value gives a time before it.
            _sta = new DateTime(1970, 1, 1, 0, 0, 0).AddSeconds(startValue);
            _fin = new DateTime(1970, 1, 1, 0, 0, 0).AddSeconds(finishValue);
            
            // Each byte is copied as one channel count; a null coins array throws.
            for (int i = 0; i < coins.Length; i++)
            {
                _chns.Add(coins[i]);
            }
        }

        /// <summary>
        /// Format prettily for logging and display
        /// </summary>
        private string buildCoinSummary()
        {
            // Zero counts are skipped. For example, {0, 3, 0, 1} gives "Coin02 x 3, Coin04 x 1",
            // and an empty list or all zeros gives "None".
            string report = string.Empty;
            for (int i = 0; i < _chns.Count; i++)
            {
                if (_chns[i] > 0)
                {
                    // D2 pads the coin number to two digits, so channel 9 shows as Coin09; numbers
                    // above 99 show three digits.
                    report += string.Format("Coin{0:D2} x {1}, ", i + 1, _chns[i]);
                }
            }
            if (report.Length > 0)
            {
                // This drops the ", " left after the last entry.
                report = report.Substring(0, report.Length - 2);
            }
            else
            {
                report = "None";
            }

            return report;
        }
    }

    /// <summary>
    /// Keep track of sensor errors
    /// </summary>
    public class SDDFaultCode
    {
        private DateTime _tim;
        private int _xCode;
        private int _yCode;
        private int _zCode;

        public DateTime faultTime { get { return _tim; } }
        public int codeX { get { return _xCode; } }
        public int codeY { get { return _yCode; } }
        public int codeZ { get { return _zCode; } }

        /// <summary>
        /// Blank one, useful only for testing
        /// </summary>
        public SDDFaultCode() { }
        /// <summary>
        /// Create from already converted DateTime and ints
        /// </summary>
        /// <param name="codeX">X sensor error number</param>
        /// <param name="codeY">Y sensor error number</param>
        /// <param name="codeZ">Z sensor error number</param>
        /// <param name="faultTime">Converted time in seconds since 1/1/1970</param>
        public SDDFaultCode(int codeX, int codeY, int codeZ, DateTime faultTime)
        {
            _xCode = codeX;
            _yCode = codeY;
            _zCode = codeZ;
            _tim = faultTime;
        }
        /// <summary>
        /// Create from MCPU data segment
        /// </summary>
        /// <param name="data">byte array of fault time and sensor number</param>
        public SDDFaultCode(byte[] data)
        {
            // data needs at least 7 bytes, or indexing throws. Bytes 0 to 3 hold the time with the
            // least significant byte first, and bytes 4 to 6 hold the X, Y and Z codes.
            int timeCode = 0;
            for (int j = 0; j < 4; j++)
            {
                // Each byte is widened to int before the shift. For example, {0x10, 0x0E, 0, 0}
                // gives 3600, one hour after the epoch. A top byte of 0x80 or more makes the count
                // negative, giving a time before 1970.
                timeCode |= data[j] << (8 * j);
            }
            _tim = new DateTime(1970, 1, 1, 0, 0, 0).AddSeconds(timeCode);
            _xCode = data[4];
            _yCode = data[5];
            _zCode = data[6];
        }
    }
}
