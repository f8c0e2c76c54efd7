/*
 * Removes the lock file of each given transaction through the ProcessTransaction hook, which lets
 * Remove-Transaction delete that transaction again. An id with no lock file is passed over without
 * asking ShouldProcess and without an error.
 */
using System.IO;
using System.Management.Automation;

namespace PSSymbolStore.Commands
{
    [Cmdlet(VerbsCommon.Unlock, "Transaction", SupportsShouldProcess = true)]
    public class UnlockTransactionCommand : TransactionCommandBase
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

            if (File.Exists(lockFile) == true
                && this.ShouldProcess(transactionId, "Unlock Transaction"))
            {
                File.Delete(lockFile);
            }

            base.ProcessTransaction(transactionId);
        }    
    }
}
