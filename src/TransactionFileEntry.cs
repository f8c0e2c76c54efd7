/*
 * Holds the raw text columns of one server-file line as TransactionFileParser.CreateEntry fills
 * them, using the static column indices below.
 */
using System;
using System.Text;

namespace PSSymbolStore
{
    public class TransactionFileEntry
    {
        public string TransactionId { get; set; }
        public string TransactionType { get; set; }
        public string TransactionDate { get; set; }
        public string TransactionTime { get; set; }
        public string Product { get; set; }
        public string Version { get; set; }
        public string Comment { get; set; }

        // ENCODING_BYTECOUNT
        public string Encoding { get; set; }

        // FILE_OR_POINTER
        public string FileOrPointer { get; set; }

        // these fields are to be used when the index is found for each entry

        static public int TRAN_ID = 0;
        /// <summary>
        /// Columns 0 to 6 must all exist for an entry to be built. Encoding and FileOrPointer are
        /// set only when the line reaches index 7 or 8, and stay null otherwise.
        /// </summary>
        static public int TRAN_TYPE = 1;
        static public int TRAN_DATE = 2;
        static public int TRAN_TIME = 3;
        static public int PRODUCT = 4;
        static public int VERSION = 5;
        static public int COMMENT = 6;
        static public int ENCODING_BYTECOUNT = 7;
        static public int FILE_OR_POINTER = 8;
    }
}
