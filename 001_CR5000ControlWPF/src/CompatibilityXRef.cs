/*
 * Holds one compatibility cross-reference row that ties a ccTalk ID to a validator disk and to the
 * tracks A, B and C it can run on. A row can be built from its five values or parsed from a
 * comma-separated line. TrackSummary turns the three track flags into readable text.
 */
using System;
using System.Windows;
using ccTalk;

namespace CR5000ControlWPF
{
    public class CompatibilityXRef
    {
        private string cid=string.Empty;
        /// <summary>
        /// Stays "X", and cid stays empty, when the parsed entry has fewer than five fields.
        /// </summary>
        private string val="X";
        private bool trkA=false;
        private bool trkB=false;
        private bool trkC=false;

        public CompatibilityXRef()
        {
        }

        public CompatibilityXRef(string ccTalkID, string ValidatorDisk, bool TrackA, bool TrackB, bool TrackC)
        {
            cid = ccTalkID;
            val = ValidatorDisk;
            trkA = TrackA;
            trkB = TrackB;
            trkC = TrackC;
        }

        /// <summary>
        /// Expects at least five comma-separated fields in the order ID, disk, A, B, C, and ignores
        /// any extra fields. Values are trimmed and upper-cased, so a track is on only for "Y" or
        /// "y". Example: " ab12 , d3, y, n, Y" gives ID "AB12", disk "D3", and tracks A and C on.
        /// </summary>
        public CompatibilityXRef(string Entry)
        {
            string[] a = Entry.Split(',');
            if (a.Length > 4)
            {
                cid = a[0].Trim().ToUpper();
                val = a[1].Trim().ToUpper();
                if (a[2].Trim().ToUpper()=="Y") { trkA = true; }
                if (a[3].Trim().ToUpper()=="Y") { trkB = true; }
                if (a[4].Trim().ToUpper()=="Y") { trkC = true; }
            }
        }

        public string CCTalkID
        {
            get { return cid; }
            set { cid = value; }
        }

        public string ValidatorDisk
        {
            get { return val; }
            set { val = value; }
        }

        public bool TrackA
        {
            get { return trkA; }
            set { trkA = value; }
        }

        public bool TrackB
        {
            get { return trkB; }
            set { trkB = value; }
        }

        public bool TrackC
        {
            get { return trkC; }
            set { trkC = value; }
        }

        public string TrackSummary
        {
            get
            {
                return getTrackSummary(); // Return something based on A, B or C
            }
        }

        /// <summary>
        /// Starts from the first enabled track in A, B, C order and joins the later enabled ones
        /// with "or", so A and C on gives "A or C". With no track on, it returns the unsupported
        /// message.
        /// </summary>
        private string getTrackSummary()
        {
            string ts = string.Empty;
            if (trkA)
            {
                if (trkB && trkC) { ts = "A, B or C"; } else if (trkB) { ts = "A or B"; } else if (trkC) { ts = "A or C"; } else { ts = "A"; }
            }
            else if (trkB)
            {
                if (trkB && trkC) { ts = "B or C"; } else { ts = "B"; }
            }
            else if (trkC)
            {
                ts = "C";
            }
            else
            {
                ts = "Unknown - not currently supported";
            }
            return ts;
        }

    }
}
