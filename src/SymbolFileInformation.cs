/*
 * Carries what GetSymbolFileInformation reads from a symbol file: its upper-case identifier,
 * whether it holds only public symbols, and whether it is a .pdb.
 */
using System;

namespace PSSymbolStore
{
    public class SymbolFileInformation
    {
        public string UniqueIdentifier { get; set; }
        public bool Public { get; set; }
        public bool IsPdb { get; set; }

        public override string ToString()
        {
            return String.Format("UniqueIdentifier: {0}; Public: {1}; IsPdb: {2}", this.UniqueIdentifier, this.Public, this.IsPdb);
        }
    }
}
