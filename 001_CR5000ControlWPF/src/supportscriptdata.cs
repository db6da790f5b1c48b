/*
 * Plain data holders that scripts fill in: a coin ID with its issue number, titled audit counter
 * blocks made of indexed items, and per-coin transaction quantities. Two enums name an audit block
 * and one of its counters.
 */
using System.Collections.Generic;

namespace CR5000ControlWPF
{
    public class coinSpec
    {
        public string id { get { return _cid; } set { _cid = value; } }
        public int issue { get { return _iss; } set { _iss = value; } }

        private string _cid = string.Empty;
        /// <summary>
        /// -1 is the default when no issue number was given.
        /// </summary>
        private int _iss = -1;

        public coinSpec() { }
        public coinSpec(string id, int issue)
        {
            _cid = id;
            _iss = issue;
        }

    }

    public class auditCounter
    {

        public List<auditCounterItem> items { get { return _itms; } set { _itms = value; } }
        public int index { get { return _aci; } }
        public string title { get { return _ttl; } set { _ttl = value; } }

        /// <summary>
        /// The list constructor and the items setter keep the caller's list reference, so later
        /// changes to that list show through here.
        /// </summary>
        private List<auditCounterItem> _itms = new List<auditCounterItem>();
        private int _aci = 0;
        private string _ttl = string.Empty;

        public auditCounter() { }

        public auditCounter(int index, string title) { _aci = index; _ttl = title; }

        public auditCounter(int index, string title, List<auditCounterItem> items) { _aci = index; _ttl = title; _itms = items; }

        /// <summary>
        /// Linear search that returns the first item with a matching index. With no match it
        /// returns a new item with index 0 and an empty description rather than null.
        /// </summary>
        public auditCounterItem getAuditCounterItem(int counterIndex)
        {
            auditCounterItem item = new auditCounterItem();
            foreach (auditCounterItem aci in _itms)
            {
                if (aci.index == counterIndex)
                {
                    item = aci;
                    break;
                }
            }
            return item;
        }

    }

    public class auditCounterItem
    {
        public int index { get { return _idx; } set { _idx = value; } }
        public string description { get { return _desc; } set { _desc = value; } }

        private int _idx = 0;
        private string _desc = string.Empty;

        public auditCounterItem() { }
        public auditCounterItem(int index, string description) { _idx = index; _desc = description; }
    }

    public class transactionTest
    {

        public string coinID { get { return _cid; } set { _cid = value; } }
        public int coinValue { get { return _cval; } set { _cval = value; } }
        /// <summary>
        /// coinQuantity is the planned number of coins. The accepted and dispensed counts start at
        /// 0 and are filled in separately.
        /// </summary>
        public int coinQuantity { get { return _cqty; } set { _cqty = value; } }
        public int acceptedQuantity { get { return _aqty; } set { _aqty = value; } }
        public int dispensedQuantity { get { return _dqty; } set { _dqty = value; } }


        private string _cid = string.Empty;
        private int _cval = 0;
        private int _cqty = 0;
        private int _aqty = 0;
        private int _dqty = 0;

        public transactionTest() { }
        public transactionTest(string coinID, int coinValue, int coinQuantity) { _cid = coinID; _cval = coinValue; _cqty = coinQuantity; }
    }

    /// <summary>
    /// Audit counter blocks of the recycler (the audit index of getAuditCounter)
    /// </summary>
    public enum auditCode
    {
        cashbox_counts = 4
    }

    /// <summary>
    /// Counters of the cashbox counts audit block
    /// </summary>
    public enum auditCounterCashbox
    {
        unknownCoins = 0
    }
}
