/*
 * Models the transactions of a symbol store's history: a type-tagged base that renders its history
 * line, an add transaction carrying product, version, comment, lock state and an optional file
 * list, and a delete transaction naming the transaction it removes.
 */
using System;
using System.Collections.Generic;

namespace PSSymbolStore
{
    public enum TransactionType
    {
        Add,
        Delete
    }

    public abstract class Transaction
    {
        protected Transaction(string transactionId, TransactionType transactionType)
        {
            this.TransactionId = transactionId;
            this.TransactionType = transactionType;
        }

        /// <summary>
        /// Unlike TransactionType, this has a public setter; DeleteTransaction passes null here, so
        /// the id has to be set before ToServerString gives a usable line.
        /// </summary>
        public string TransactionId { get; set; }

        public TransactionType TransactionType { get; private set; }

        /// <summary>
        /// The line that the history file keeps for the transaction.
        /// </summary>
        public virtual string ToServerString()
        {
            // Any type other than Add is written as "del", so an id of 0000000006 gives
            // "0000000006,del".
            return String.Format("{0},{1}", this.TransactionId, (this.TransactionType == TransactionType.Add ? "add" : "del"));
        }
    }

    public class AddTransaction : Transaction
    {
        /// <summary>
        /// The type comes from the caller and is not fixed to Add.
        /// </summary>
        public AddTransaction(string transactionId, TransactionType transactionType)
            : base(transactionId, transactionType)
        {
        }

        public DateTime TransactionDateTime { get; set; }

        public TransactionUploadType FileOrPointer { get; set; }

        public string Product { get; set; }

        public string Version { get; set; }

        public string Comment { get; set; }

        public bool Locked { get; set; }

        /// <summary>
        /// The files of the transaction, read only when details are asked for.
        /// </summary>
        public List<TransactionFile> Files { get; set; }
    }

    public class DeleteTransaction : Transaction
    {
        public DeleteTransaction()
            : base(null, TransactionType.Delete)
        {
        }

        public string DeletedTransactionId { get; set; }

        public override string ToServerString()
        {
            // Appends the removed id to the base line, e.g. "0000000006,del,0000000001".
            return String.Format("{0},{1}", base.ToServerString(), this.DeletedTransactionId);
        }
    }
}
