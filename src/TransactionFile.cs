/*
 * Describes one file of a transaction: its directory in the store and the path it came from.
 * ToServerString writes both quoted, in the two-field form that ReadTransactionFiles reads back.
 */
using System;
using System.Management.Automation;

namespace PSSymbolStore
{
    public class TransactionFile
    {
        public string SymbolStoreLocation { get; set; }

        public string OriginalLocation { get; set; }

        public string ToServerString()
        {
            return String.Format("\"{0}\",\"{1}\"", SymbolStoreLocation, OriginalLocation);
        }

        public override string ToString()
        {
            return this.OriginalLocation;
        }
    }
}
