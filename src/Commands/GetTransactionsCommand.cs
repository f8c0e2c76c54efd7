/*
 * Reads transactions from the symbol store's server file and writes one object per add transaction
 * to the pipeline. BeginProcessing builds a TransactionFileParser over the server file.
 * ProcessRecord then either parses every line (-All) or lets a pre-parse callback pick only the
 * lines whose first ten characters match a requested id. Each parsed entry goes through
 * CreateTransaction, which fills an AddTransaction; with -IncludeDetails it also reads that
 * transaction's file list through ReadTransactionFiles. ProcessRecord is overridden without
 * calling the base version, so the base's per-id ProcessTransaction loop and its progress updates
 * do not run here.
 */
using System;
using System.Collections.Generic;
using System.Management.Automation;
using Management=System.Management;

namespace PSSymbolStore.Commands
{
    [Cmdlet(VerbsCommon.Get, "Transaction", SupportsShouldProcess = false, DefaultParameterSetName="IndividualTransactions")]
    public class GetTransactionsCommand : TransactionCommandBase
    {
        /// <summary>
        /// Created once per invocation in BeginProcessing and reused by every ProcessRecord call.
        /// </summary>
        private TransactionFileParser _parser = null;

        /// <summary>
        /// Belongs only to the AllTransactions set, so it cannot be combined with TransactionId,
        /// which is mandatory in the default IndividualTransactions set.
        /// </summary>
        [Parameter(Mandatory = false,
                ParameterSetName = "AllTransactions",
                ValueFromPipeline = false,
                ValueFromPipelineByPropertyName = false,
                ValueFromRemainingArguments = false,
                HelpMessage = "Retrieve all transactions")]
        public SwitchParameter All { get; set; }

        [Parameter(Mandatory = false,
                HelpMessage = "Include more details that make up each transaction, such as the list of files making up the transaction")]
        public SwitchParameter IncludeDetails { get; set; }

        protected override bool CreateSymbolStore
        {
            get
            {
                return false;
            }
        }

        protected override void BeginProcessing()
        {
            base.BeginProcessing();

            // Runs after the base call because it reads SymbolStoreObject.ServerFile. Passing true
            // makes the parser fall back to Unicode for a server file longer than three bytes with
            // no BOM, and to UTF-8 for a shorter one.
            this._parser = new TransactionFileParser(SymbolStoreObject.ServerFile, true);
        }

        protected override void ProcessRecord()
        {
            // Stays null when neither -All nor any id was given, and then nothing is written.
            List<TransactionFileEntry> entries = null;
            if (this.All)
            {
                entries = this._parser.Parse();
            }
            else if (this.TransactionId != null
                && this.TransactionId.Length > 0)
            {
                // create a sorted list for a faster check to see if we should return the transaction
                List<string> sortedTranList = new List<string>(this.TransactionId);
                sortedTranList.Sort();

                // The callback sees each raw line before it is split; only lines it marks with
                // ShouldParse become entries.
                entries = this._parser.Parse(delegate(PreParseEventArgs e)
                {
                    e.ShouldParse = false;
                    e.Cancel = false;
                    // A line under ten characters cannot hold an id, so it is passed over with
                    // ShouldParse still false.
                    if (String.IsNullOrEmpty(e.Line)
                        || e.Line.Length < 10)
                    {
                        return;
                    }

                    // parse out the transaction id
                    string tranId = e.Line.Substring(0, 10);
                    // The match is exact and case-sensitive, so an id must be given exactly as the
                    // first ten characters of its line. An id asked for twice stays in the list
                    // after its first match, so reading then goes on to the end of the file.
                    if (sortedTranList.Contains(tranId))
                    {
                        e.ShouldParse = true;

                        // remove the id from the list to save overhead
                        sortedTranList.Remove(tranId);

                        // cancel reading when we don't have any Ids remaining to parse
                        if (sortedTranList.Count == 0)
                        {
                            e.Cancel = true;
                        }
                    }
                    return;
                });
            }

            if (entries != null)
            {
                foreach (TransactionFileEntry entry in entries)
                {
                    // CreateTransaction returns null for entries it does not turn into objects,
                    // and those are skipped.
                    Transaction transaction = this.CreateTransaction(entry);
                    if (transaction != null)
                    {
                        this.WriteObject(transaction);
                    }
                }
            }
        }

        /// <summary>
        /// Turns one parsed server-file entry into a Transaction object. Only an entry whose type
        /// is "add" (any case) yields a result. A "del" entry returns null without a message, and
        /// any other type writes a non-terminating InvalidData error and returns null.
        /// </summary>
        private Transaction CreateTransaction(TransactionFileEntry entry)
        {
            Transaction retVal = null;

            if (entry == null)
            {
                return null;
            }

            if (String.Equals(entry.TransactionType, "add", StringComparison.InvariantCultureIgnoreCase) == true)
            {
                // create a new AddTransaction and configure it
                AddTransaction tran = new AddTransaction(entry.TransactionId, TransactionType.Add);

                // parse the date/time value
                DateTime transactionDateTime;
                // Date and time are separate columns, so they are joined with a space and parsed
                // in one pass against MM/dd/yyyy HH:mm:ss with the invariant culture. A value that
                // does not fit that format falls back to DateTime.MinValue after a debug message.
                string tempDateTime = String.Format("{0} {1}", entry.TransactionDate, entry.TransactionTime);
                if (DateTime.TryParseExact(tempDateTime, 
                                                "MM/dd/yyyy HH:mm:ss", 
                                                System.Globalization.CultureInfo.InvariantCulture,
                                                System.Globalization.DateTimeStyles.None,
                                                out transactionDateTime))
                {
                    tran.TransactionDateTime = transactionDateTime;
                }
                else
                {
                    this.WriteDebug("Unable to parse date time from file: " + tempDateTime);
                    tran.TransactionDateTime = DateTime.MinValue;
                }

                // FileOrPointer is null when the line has fewer than nine fields. In that case, or
                // for any text other than file or ptr, neither branch matches and the property
                // keeps its default.
                if (String.Equals(entry.FileOrPointer, "file", StringComparison.InvariantCultureIgnoreCase) == true)
                {
                    tran.FileOrPointer = TransactionUploadType.File;
                }
                else if (String.Equals(entry.FileOrPointer, "ptr", StringComparison.InvariantCultureIgnoreCase) == true)
                {
                    tran.FileOrPointer = TransactionUploadType.Pointer;
                }

                tran.Product = entry.Product;
                tran.Version = entry.Version;
                tran.Comment = entry.Comment;

                // A transaction counts as locked only while its lock file exists; that is the same
                // file Lock-Transaction creates and Unlock-Transaction deletes.
                tran.Locked = System.IO.File.Exists(SymbolStoreObject.GetTransactionLockedFile(entry.TransactionId));

                // File lists are read only on request, because each one means opening a separate
                // transaction file.
                if (this.IncludeDetails)
                {
                    tran.Files = this.ReadTransactionFiles(entry.TransactionId);
                }

                retVal = tran;
            }
            else if (String.Equals(entry.TransactionType, "del", StringComparison.InvariantCultureIgnoreCase) == true)
            {
            }
            else
            {
                this.WriteError(new ErrorRecord(
                    new SymbolStoreException("Unable to create transaction for transaction id: " + entry.TransactionId),
                    "Unable to create transaction for transaction id: " + entry.TransactionId,
                    ErrorCategory.InvalidData,
                    entry));
            }

            return retVal;
        }

        /// <summary>
        /// Reads the files of a transaction from its transaction file, store directory first and
        /// original path second.
        /// </summary>
        private List<TransactionFile> ReadTransactionFiles(string transactionId)
        {
            List<TransactionFile> files = new List<TransactionFile>();
            string transactionFile = SymbolStoreObject.GetTransactionFile(transactionId);

            // A missing transaction file gives an empty list rather than an error.
            if (System.IO.File.Exists(transactionFile))
            {
                foreach (string line in System.IO.File.ReadAllLines(transactionFile))
                {
                    List<string> fields = Helpers.ParseCSVLine(line);
                    // Only two-field lines are kept; anything else, including a blank line, is
                    // skipped.
                    if (fields.Count == 2)
                    {
                        // ParseCSVLine strips quotes from every field but the last, so this Trim
                        // is what removes them from the original path.
                        files.Add(new TransactionFile()
                        {
                            SymbolStoreLocation = fields[0].Trim(new char[] { '"' }),
                            OriginalLocation = fields[1].Trim(new char[] { '"' })
                        });
                    }
                }
            }

            return files;
        }
    }
}
