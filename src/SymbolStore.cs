using System;
using System.IO;

namespace PSSymbolStore
{
    /// <summary>
    /// A symbol store on disk: the stored files under their ids, and the administration folder
    /// that logs each transaction.
    /// </summary>
    public class SymbolStore
    {
        public const string REFS_PTR = "refs.ptr";
        public const string FILE_PTR = "file.ptr";
        private const string ADMIN_DIRECTORY = "000Admin";

        /// <summary>
        /// Opens the store at the location; a location without an administration folder is created
        /// as a store when create is set, and is an error otherwise.
        /// </summary>
        public SymbolStore(string location, bool create)
        {
            this.Location = location;

            if (Directory.Exists(this.AdminDirectory) == false)
            {
                if (create == false)
                {
                    throw new SymbolStoreException(location + " is not a symbol store");
                }

                Directory.CreateDirectory(this.AdminDirectory);
            }
        }

        public string Location { get; private set; }

        private string AdminDirectory
        {
            get { return Path.Combine(this.Location, SymbolStore.ADMIN_DIRECTORY); }
        }

        public string ServerFile
        {
            get { return Path.Combine(this.AdminDirectory, "server.txt"); }
        }

        private string HistoryFile
        {
            get { return Path.Combine(this.AdminDirectory, "history.txt"); }
        }

        private string LastIdFile
        {
            get { return Path.Combine(this.AdminDirectory, "lastid.txt"); }
        }

        public string GetTransactionFile(string transactionId)
        {
            return Path.Combine(this.AdminDirectory, transactionId);
        }

        public string GetTransactionLockedFile(string transactionId)
        {
            return this.GetTransactionFile(transactionId) + ".locked";
        }

        public string GetNextTransactionId()
        {
            long lastId = 0;
            if (File.Exists(this.LastIdFile))
            {
                lastId = Int64.Parse(File.ReadAllText(this.LastIdFile).Trim());
            }

            return (lastId + 1).ToString("D10");
        }

        /// <summary>
        /// Logs the transaction in the history file and records its id as the last one used.
        /// </summary>
        public bool CommitTransaction(Transaction transaction)
        {
            Helpers.AppendLinesToFile(this.HistoryFile, transaction.ToServerString());
            File.WriteAllText(this.LastIdFile, transaction.TransactionId);
            return true;
        }
    }
}
