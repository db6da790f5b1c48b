/*
 * Plain data holders with settable properties, each backed by a field that starts with a non-null
 * default. peripheralValues groups per-peripheral data: a level sensor object, value strings,
 * prepared list entries, a list of coinHeadline records, the peripheral type and a WPF Visibility.
 * coinHeadline holds an index, a coin ID string and an issue number. Neither class validates what
 * it is given, and the setters store the reference passed in, so a list set from outside is shared
 * with the caller.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace CR5000ControlWPF
{
    public class peripheralValues
    {
        /// <summary>
        /// Starts as a fresh sensor object, so level is non-null unless a caller assigns null.
        /// </summary>
        private ccTalk.ccTalkLevelSensor _lev = new ccTalk.ccTalkLevelSensor();
        public ccTalk.ccTalkLevelSensor level
        {
            get
            {
                return _lev;
            }
            set
            {
                _lev = value;
            }
        }

        private List<string> _vals = new List<string>();
        public List<string> values
        {
            get
            {
                return _vals;
            }
            set
            {
                _vals = value;
            }
        }

        /// <summary>
        /// The parameterless constructor leaves the type as All and the visibility as Hidden.
        /// </summary>
        private ccTalk.peripheralTypes _typ = ccTalk.peripheralTypes.All;
        public ccTalk.peripheralTypes type
        {
            get
            {
                return _typ;
            }
            set
            {
                _typ = value;
            }
        }

        private Visibility _vis = System.Windows.Visibility.Hidden;
        public Visibility visibility
        {
            get
            {
                return _vis;
            }
            set
            {
                _vis = value;
            }
        }

        /// <summary>
        /// ListBoxItem objects belong to the thread that created them, so this list should be
        /// filled and read on the UI thread.
        /// </summary>
        private List<ListBoxItem> _sub = new List<ListBoxItem>();
        public List<ListBoxItem> subValues
        {
            get
            {
                return _sub;
            }
            set
            {
                _sub = value;
            }
        }

        private List<coinHeadline> _coi = new List<coinHeadline>();
        public List<coinHeadline> coinHeadlines
        {
            get
            {
                return _coi;
            }
            set
            {
                _coi = value;
            }
        }

        public peripheralValues() { }

        /// <summary>
        /// Sets only type and visibility; level, values, subValues and coinHeadlines keep their
        /// empty defaults.
        /// </summary>
        public peripheralValues(ccTalk.peripheralTypes type, Visibility visibility)
        {
            _typ = type;
            _vis = visibility;
        }
    }

    /// <summary>
    /// Record for one coin entry; all three values are stored exactly as given, with no range or
    /// null checks.
    /// </summary>
    public class coinHeadline
    {
        private int _id = 0;
        public int index
        {
            get
            {
                return _id;
            }
            set
            {
                _id = value;
            }
        }

        private string _cid = string.Empty;
        public string coinID
        {
            get
            {
                return _cid;
            }
            set
            {
                _cid = value;
            }
        }

        private int _iss = 0;
        public int issue
        {
            get
            {
                return _iss;
            }
            set
            {
                _iss = value;
            }
        }

        public coinHeadline() { }

        public coinHeadline(int index, string coinID, int issue)
        {
            _id = index;
            _cid = coinID;
            _iss = issue;
        }
    }
}
