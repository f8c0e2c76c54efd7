/*
 * Holds one line of a store directory's refs file. It is built from the fields ParseCSVLine
 * returns and turned back into line form by ToString. Remove-Transaction builds one per remaining
 * line to learn whether file, compressed-file or pointer references survive, and to restore a
 * pointer file from the last one.
 */
using System;
using System.Collections.Generic;

namespace PSSymbolStore
{
    internal class RefsFileEntry
    {
        public RefsFileEntry()
        {
        }

        public RefsFileEntry(List<string> fields)
        {
            if (fields == null)
            {
                throw new ArgumentNullException("fields");
            }

            // A missing column reads as an empty string, so a short line still builds an entry.
            this.TransactionId = this.GetField(fields, RefsFileEntry.TRANSACTION_ID_FIELD);

            // Anything but "ptr", including an empty column, counts as a file upload.
            if (string.Equals(this.GetField(fields, RefsFileEntry.FILE_OR_POINTER_FIELD), "ptr", StringComparison.InvariantCultureIgnoreCase))
            {
                this.TransactionUploadType = TransactionUploadType.Pointer;
            }
            else
            {
                this.TransactionUploadType = TransactionUploadType.File;
            }

            this.FilePath = this.GetField(fields, RefsFileEntry.FILE_PATH_FIELD);

            // The symbol type keeps its default when the column is none of bin, pri or pub.
            if (string.Equals(this.GetField(fields, RefsFileEntry.SYMBOL_TYPE_FIELD), "bin", StringComparison.InvariantCultureIgnoreCase))
            {
                this.SymbolType = SymbolType.Binary;
            }
            else if (string.Equals(this.GetField(fields, RefsFileEntry.SYMBOL_TYPE_FIELD), "pri", StringComparison.InvariantCultureIgnoreCase))
            {
                this.SymbolType = SymbolType.PrivateSymbols;
            }
            else if (string.Equals(this.GetField(fields, RefsFileEntry.SYMBOL_TYPE_FIELD), "pub", StringComparison.InvariantCultureIgnoreCase))
            {
                this.SymbolType = SymbolType.PublicSymbols;
            }

            // Only Y, in any case, means compressed.
            this.IsCompressed = string.Equals(this.GetField(fields, RefsFileEntry.IS_COMPRESSED_FIELD), "Y", StringComparison.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// Column positions in a refs line; index 4 is not read.
        /// </summary>
        internal static int TRANSACTION_ID_FIELD = 0;
        internal static int FILE_OR_POINTER_FIELD = 1;
        internal static int FILE_PATH_FIELD = 2;
        internal static int SYMBOL_TYPE_FIELD = 3;
        internal static int IS_COMPRESSED_FIELD = 5;

        public string TransactionId { get; set; }
        public TransactionUploadType TransactionUploadType { get; set; }
        public string FilePath { get; set; }
        public bool IsCompressed { get; set; }
        public SymbolType SymbolType { get; set; }

        private string GetField(List<string> fields, int index)
        {
            if (fields.Count > index)
            {
                return fields[index];
            }

            return String.Empty;
        }

        public override string ToString()
        {
            string uploadType = String.Empty;
            switch (this.TransactionUploadType)
            {
                case TransactionUploadType.File:
                    uploadType = "file";
                    break;
                case TransactionUploadType.Pointer:
                    uploadType = "ptr";
                    break;
            }

            string symbolType = String.Empty;
            switch (this.SymbolType)
            {
                case SymbolType.Binary:
                    symbolType = "bin";
                    break;
                case SymbolType.PrivateSymbols:
                    symbolType = "pri";
                    break;
                case SymbolType.PublicSymbols:
                    symbolType = "pub";
                    break;
            }

            // Quotes the path and emits empty columns at 4, 6 and 7. For example id 0000000005
            // with an uncompressed pointer to a.pdb holding public symbols gives
            // 0000000005,ptr,"a.pdb",pub,,N,, which ParseCSVLine reads back as seven fields with N
            // at index 5. An upload or symbol type outside the switches is written as an empty
            // column.
            return String.Format("{0},{1},\"{2}\",{3},,{4},,",
                this.TransactionId,
                uploadType,
                this.FilePath,
                symbolType,
                (this.IsCompressed ? "Y" : "N"));
        }
    }




}
