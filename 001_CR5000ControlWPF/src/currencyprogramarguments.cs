using System.Collections.Generic;

namespace CR5000ControlWPF
{
    /// <summary>
    /// Defines the currency program options
    /// </summary>
    public class CurrencyProgramArguments
    {
        /// <summary>
        /// Returns the stored list itself, so callers can change its entries even without a setter.
        /// </summary>
        public List<string> coinIDs { get { return _cids; } }
        public List<string> hoppers { get { return _hprs; } }
        public string macro { get { return _macro; } }
        public string currencyCode { get { return _cur; } }
        public int issueNumber { get { return _isn; } }

        private List<string> _cids = new List<string>();
        private List<string> _hprs = new List<string>();
        private string _macro = string.Empty;
        private string _cur = string.Empty;
        private int _isn = 0;

        /// <summary>
        /// Initializes a new instance of the CurrencyProgramArguments class
        /// </summary>
        /// <param name="coinIDs">List of coin IDs</param>
        /// <param name="hoppers">List of hopper values</param>
        /// <param name="macro">Coin macro</param>
        /// <param name="currencyCode">Currency code</param>
        /// <param name="issueNumber">Issue number</param>
        public CurrencyProgramArguments(List<string> coinIDs, List<string> hoppers, string macro, string currencyCode, int issueNumber)
        {
            // The lists are stored as given, not copied, so later changes made by the caller show
            // through coinIDs and hoppers, and a null argument stays null.
            _cids = coinIDs;
            _hprs = hoppers;
            _macro = macro;
            _cur = currencyCode;
            _isn = issueNumber;
        }
    }
}
