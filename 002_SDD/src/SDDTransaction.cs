/*
 * Pairs one inbound and one outbound SDDSingleTransaction. The pair is taken either from existing
 * objects or by passing times-and-coin-list or values-and-coin-array arguments straight to the
 * SDDSingleTransaction constructors.
 */
using System;
using System.Collections.Generic;

namespace SDD {
    public class SDDTransaction {
        private SDDSingleTransaction _in; //single transfer to active cashbox
        private SDDSingleTransaction _out; //single transfer to return cup

        public SDDSingleTransaction inTransaction { get { return _in; } set { _in = value; } }
        public SDDSingleTransaction outTransaction { get { return _out; } set { _out = value; } }

        /// <summary>
        /// Leaves both sides null until they are assigned through the properties.
        /// </summary>
        public SDDTransaction() {

        }

        public SDDTransaction(SDDSingleTransaction inTransaction, SDDSingleTransaction outTransaction) {
            _in = inTransaction;
            _out = outTransaction;
        }

        /// <summary>
        /// Builds two new SDDSingleTransaction objects. The first three arguments go to the inbound
        /// side and the last three to the outbound side.
        /// </summary>
        public SDDTransaction(DateTime inStart, DateTime inFinish, List<byte> inCoins, DateTime outStart, DateTime outFinish, List<byte> outCoins) {
            _in = new SDDSingleTransaction(inStart, inFinish, inCoins);
            _out = new SDDSingleTransaction(outStart, outFinish, outCoins);
        }

        public SDDTransaction(int inStartValue, int inFinishValue, byte[] inCoins, int outStartValue, int outFinishValue, byte[] outCoins) {
            _in = new SDDSingleTransaction(inStartValue, inFinishValue, inCoins);
            _out = new SDDSingleTransaction(outStartValue, outFinishValue, outCoins);
        }
    }
}
