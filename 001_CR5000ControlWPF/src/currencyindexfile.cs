using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace CR5000ControlWPF
{
    /// <summary>
    /// Defines the contents of the Currency Index File
    /// Lines outside a section that are 12 characters long hold a coin ID in characters 5 to 12,
    /// or the coin macro when the line starts with "MA:"
    /// Lines in the [hoppers] section hold the hopper values
    /// The [issue] section holds the issue number
    /// </summary>
    public class CurrencyIndexFile
    {
        public List<string> coinIDs { get { return _coins; } }
        public List<string> hoppers { get { return _hoprs; } }
        public string coinMacro { get { return _macro; } }
        public int issueNumber { get { return _iss; } }
        
        private List<string> _coins = new List<string>();
        private List<string> _hoprs = new List<string>();
        private string _macro = string.Empty;
        private int _iss = 0;

        /// <summary>
        /// Initializes a new instance of the CurrencyIndexFile
        /// </summary>
        /// <param name="indexFilePath"></param>
        public CurrencyIndexFile(string indexFilePath)
        {
            inflateIndexFile(indexFilePath);
        }

        #region Helper Methods
        /// <summary>
        /// Reads and stores values from the Index File
        /// </summary>
        /// <param name="indexFilePath">Value file path as defined in constructor</param>
        private void inflateIndexFile(string indexFilePath)
        {
            string rln = string.Empty;
            bool isHopper = false;
            bool isIssue = false;

            // FileShare.ReadWrite lets the file be read even while another process has it open for
            // writing.
            using (FileStream fs = new FileStream(indexFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                using (StreamReader r = new StreamReader(fs))
                {
                    while ((rln = r.ReadLine()) != null)
                    {
                        //clean up
                        rln = rln.Trim();

                        //check for a section header
                        if (rln.Length > 0)
                        {
                            // A trimmed line that starts with "[" and ends with "]" is a section
                            // header and never becomes a value itself.
                            if ((rln.Substring(0, 1) == "[") && (rln.Substring(rln.Length - 1, 1) == "]"))
                            {
                                // a section header ends the section before it
                                isHopper = isIssue = false;
                                // Headers longer than 8 characters, such as "[hoppers]" (9), can
                                // only match hoppers; shorter ones such as "[issue]" (7) are only
                                // compared with issue.
                                if (rln.Length > 8)
                                    isHopper = (rln.Substring(1, 7).ToLower() == "hoppers");
                                else
                                    isIssue = (rln.Substring(1, 5).ToLower() == "issue");

                                continue;
                            }

                            //read values dependant on section
                            if (!isHopper && !isIssue)
                            {
                                // Outside a section only 12-character lines count. Characters 0 to
                                // 3 are a prefix and 4 to 11 the value, so "MA:xABCD1234" sets the
                                // macro to "ABCD1234".
                                if (rln.Length == 12)
                                {
                                    if (rln.Substring(0, 3).ToUpper() == "MA:")
                                        _macro = rln.Substring(4, 8);
                                    else
                                        _coins.Add(rln.Substring(4, 8));
                                }
                            }
                            else
                            {
                                // Hopper lines are stored whole, in any format.
                                if (!isIssue)
                                    _hoprs.Add(rln);
                                else
                                {
                                    // The last non-empty line of the issue section wins; a
                                    // non-numeric line makes Convert.ToInt32 throw and aborts the
                                    // load.
                                    if (rln.Trim().Length > 0)
                                        _iss = Convert.ToInt32(rln.Trim());
                                }
                            }
                        }
                    }
                }
            }

            // Coin IDs end in descending string order and hoppers in ascending order, not in file
            // order.
            if (_coins.Count > 0)
                _coins = _coins.OrderByDescending(i => i).ToList();

            if (_hoprs.Count > 0)
                _hoprs = _hoprs.OrderBy(i => i).ToList();
        }
        #endregion
    }
}
