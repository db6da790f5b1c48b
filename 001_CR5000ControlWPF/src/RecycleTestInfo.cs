/*
 * Carries the settings of a recycle test. These are the time limits for dispense, fill, fill stop
 * and reconnect, the iteration and coin/denomination limits, coins per denomination, a diagnostics
 * flag and a list of test coin names. It is a plain data holder with read-write properties. Every
 * field starts at zero, false or an empty list until a constructor or setter fills it.
 */
using System.Windows;
using System.Collections.Generic;

namespace CR5000ControlWPF
{
    class RecycleTestInfo
    {
        private int _cpd = 0;
        private int _tlD = 0;
        private int _tlF = 0;
        private int _tlFS = 0;
        private int _tlR = 0;
        private int _loops = 0;
        private int _coins = 0;
        private bool _diag = false;
        /// <summary>
        /// Starts as a new empty list, so reading testCoins before it is set gives an empty list
        /// rather than null. The second constructor and the setter store the caller's list itself,
        /// not a copy, so later changes to that list show here.
        /// </summary>
        private List<string> _tcoins = new List<string>();
        public RecycleTestInfo()
        {
        }

        /// <summary>
        /// Takes the four time limits, both maximums and the diagnostics flag; the test coin list
        /// stays empty.
        /// </summary>
        public RecycleTestInfo(int timeLimitDispense, int timeLimitFill, int timeLimitFillStop, int timeLimitReconnect, int maxNumIterations, int maxNumCoinsOrDenoms,    bool logDiagnostics)
        {
            _tlD = timeLimitDispense;
            _tlF = timeLimitFill;
            _tlFS = timeLimitFillStop;
            _tlR = timeLimitReconnect;
            _cpd = coinsPerDenomination;
            _loops = maxNumIterations;
            _coins = maxNumCoinsOrDenoms;
            _diag = logDiagnostics;
        }

        /// <summary>
        /// Takes the dispense and fill limits, both maximums, coins per denomination and the test
        /// coin list. Fill stop stays at zero and diagnostics stays false.
        /// </summary>
        public RecycleTestInfo(int timeLimitDispense, int timeLimitFill, int maxNumIterations, int maxNumCoinsOrDenoms, int coinsPerDenomination, List<string> testCoins)
        {
            _tlD = timeLimitDispense;
            _tlF = timeLimitFill;
            _tlR = timeLimitReconnect;
            _cpd = coinsPerDenomination;
            _tcoins = testCoins;
            _loops = maxNumIterations;
            _coins = maxNumCoinsOrDenoms;
        }

        public int coinsPerDenomination
        {
            get { return _cpd; }
            set { _cpd = value; }
        }

        public int timeLimitDispense
        {
            get { return _tlD; }
            set { _tlD = value; }
        }

        public int timeLimitFill
        {
            get { return _tlF; }
            set { _tlF = value; }
        }

        public int timeLimitFillStop
        {
            get { return _tlFS; }
            set { _tlFS = value; }
        }

        public int timeLimitReconnect
        {
            get { return _tlR; }
            set { _tlR = value; }
        }

        public int maxNumIterations
        {
            get { return _loops; }
            set { _loops = value; }
        }

        public int maxNumCoinsOrDenoms
        {
            get { return _coins; }
            set { _coins = value; }
        }

        public bool logDiagnostics
        {
            get { return _diag; }
            set { _diag = value; }
        }

        public List<string> testCoins
        {
            get { return _tcoins; }
            set { _tcoins = value; }
        }
    }
}
