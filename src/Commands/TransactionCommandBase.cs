/*
 * Shared base for the transaction cmdlets. It binds one or more transaction ids, calls the virtual
 * ProcessTransaction once per id in order, and reports progress as it goes. Subclasses override
 * ProcessTransaction and call this empty base version at the end.
 */
using System.Management.Automation;

namespace PSSymbolStore.Commands
{
    public abstract class TransactionCommandBase : SymbolStoreCommandBase
    {
        private ProgressRecord _progressRecord = null;

        /// <summary>
        /// Mandatory only in the IndividualTransactions set; ids are accepted from the pipeline, by
        /// property name or as remaining arguments.
        /// </summary>
        [Parameter(Position = 1,
            Mandatory = true,
            ParameterSetName = "IndividualTransactions",
            ValueFromPipeline = true,
            ValueFromPipelineByPropertyName = true,
            ValueFromRemainingArguments = true,
            HelpMessage = "The transaction id")]
        public string[] TransactionId { get; set; }

        protected virtual string ActivityName
        {
            get { return "Process Transaction"; }
        }

        protected virtual void ProcessTransaction(string transactionId)
        {
        }

        protected override void BeginProcessing()
        {
            this._progressRecord = new ProgressRecord(0, this.ActivityName, "Processing transactions");
            base.BeginProcessing();
        }

        protected override void ProcessRecord()
        {
            if (this.TransactionId != null
                && this.TransactionId.Length > 0)
            {
                int processed = 0;
                int total = TransactionId.Length;
                this._progressRecord.RecordType = ProgressRecordType.Processing;

                foreach (string id in this.TransactionId)
                {
                    this.ProcessTransaction(id);

                    // The percentage is taken before processed is incremented. With four ids the
                    // records report 0, 25, 50 and 75, and EndProcessing then sends 100 marked
                    // Completed.
                    this._progressRecord.PercentComplete = (int)(((double)processed / total) * 100);
                    this.WriteProgress(this._progressRecord);

                    processed++;
                }
            }

            base.ProcessRecord();
        }

        protected override void EndProcessing()
        {
            this._progressRecord.RecordType = ProgressRecordType.Completed;
            this._progressRecord.PercentComplete = 100;
            this.WriteProgress(this._progressRecord);

            base.EndProcessing();
        }
    }
}
