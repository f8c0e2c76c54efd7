/*
 * Marks each given transaction as locked by creating an empty lock file for it, through the per-id
 * ProcessTransaction hook of TransactionCommandBase. An id that already has a lock file is left as
 * it is without asking ShouldProcess. A locked transaction is then refused by Remove-Transaction.
 */
using System;
using System.IO;
using System.Management.Automation;

namespace PSSymbolStore.Commands
{
    [Cmdlet(VerbsCommon.Lock, "Transaction", SupportsShouldProcess = true)]
    public class LockTransactionCommand : TransactionCommandBase
    {
        protected override bool CreateSymbolStore
        {
            get
            {
                return false;
            }
        }

        protected override void ProcessTransaction(string transactionId)
        {
            string lockFile = SymbolStoreObject.GetTransactionLockedFile(transactionId);

            if (File.Exists(lockFile) == false
                && this.ShouldProcess(transactionId, "Lock Transaction"))
            {
                File.WriteAllText(lockFile, String.Empty);
            }

            base.ProcessTransaction(transactionId);
        }    
    }
}
