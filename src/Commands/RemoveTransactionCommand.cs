/*
 * Deletes transactions from the symbol store one id at a time, through the ProcessTransaction
 * hook. DeleteTransaction first refuses locked or missing transactions, then asks ShouldProcess
 * and commits a new delete transaction. Only if that commit succeeds does it walk the transaction
 * file line by line, rename the file to .deleted and drop the id's line from the server file.
 * ProcessTransactionLine handles one stored file: it rewrites that store directory's refs file
 * without the id's lines. It then deletes the plain file, the compressed file, the pointer file or
 * the whole directory, according to what the remaining references still need.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Management.Automation;
using System.Text;

namespace PSSymbolStore.Commands
{
    [Cmdlet(VerbsCommon.Remove,"Transaction",SupportsShouldProcess=true)]
    public class RemoveTransactionCommand : TransactionCommandBase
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
            this.DeleteTransaction(transactionId);
            base.ProcessTransaction(transactionId);
        }

        private void DeleteTransaction(string id)
        {
            // check for a locked file
            string lockFile = SymbolStoreObject.GetTransactionLockedFile(id);
            // A locked transaction is refused before anything else. This error and the not-found
            // one below are non-terminating, so the remaining ids in the same call are still
            // processed.
            if (File.Exists(lockFile))
            {
                this.WriteError(new ErrorRecord(new SymbolStoreException("Transaction " + id + " is locked, unable to delete"),
                    "Unable to delete transaction id " + id,
                    ErrorCategory.InvalidOperation,
                    id));
                return;
            }

            // check for the file
            string transactionFile = SymbolStoreObject.GetTransactionFile(id);
            if (File.Exists(transactionFile) == false)
            {
                this.WriteError(new ErrorRecord(new SymbolStoreException("Transaction " + id + " not found"),
                    "Transaction " + id + " not found",
                    ErrorCategory.InvalidData,
                    id));
                return;
            }

            // ShouldProcess is asked only after both checks pass, so -WhatIf reports only
            // deletions that could go ahead.
            if (this.ShouldProcess(id, "Remove Transaction") == false)
            {
                return;
            }

            // add the delete transaction for the file
            DeleteTransaction delTrans = new DeleteTransaction();
            // The delete transaction gets its own new id and names the removed one. It is
            // committed before any store file is touched, so if CommitTransaction returns false
            // nothing on disk changes.
            delTrans.TransactionId = SymbolStoreObject.GetNextTransactionId();
            delTrans.DeletedTransactionId = id;
            bool added = SymbolStoreObject.CommitTransaction(delTrans);

            if (added == true)
            {
                // Each line names one store directory and the path the file was added from, and
                // each line is handled on its own.
                using (StreamReader txReader = File.OpenText(transactionFile))
                {
                    string line = txReader.ReadLine();

                    while (line != null)
                    {
                        this.ProcessTransactionLine(id, line);
                        line = txReader.ReadLine();
                    }
                }

                // move the transaction file out of the way
                File.Move(transactionFile, String.Format("{0}.deleted", transactionFile));

                // remove the transaction from the server file
                this.RemoveTransactionFromServerFile(id);

                this.WriteVerbose("Transaction " + id + " deleted");
            }
        }

        /// <summary>
        /// Removes the files of a single transaction line from the symbol store,
        /// keeping whatever is still referenced by other transactions.
        /// </summary>
        private void ProcessTransactionLine(string transactionId, string line)
        {
            if (String.IsNullOrEmpty(line))
            {
                return;
            }

            // Lines that do not split into exactly two fields are ignored. Only the file name of
            // the original path is used, because the stored copy is looked for under that name
            // inside the store directory.
            List<string> fields = Helpers.ParseCSVLine(line);
            if (fields != null
                && fields.Count == 2)
            {
                string storeDirectory = fields[0].Trim(new char[] { '"' });
                string originalPath = fields[1].Trim(new char[] { '"' });
                string fileName = Path.GetFileName(originalPath);

                if (String.IsNullOrEmpty(storeDirectory) == false)
                {
                    bool moreUncompressedFileRefs;
                    bool moreCompressedFileRefs;
                    bool morePointerRefs;
                    RefsFileEntry lastEntry;

                    // Each line of the refs file is one reference to this directory.
                    // RemoveTransactionFromRefsFile drops this transaction's lines and reports
                    // which kinds of reference remain.
                    string refsFile = Path.Combine(SymbolStoreObject.Location, Path.Combine(storeDirectory, PSSymbolStore.SymbolStore.REFS_PTR));
                    string[] remainingLines = this.RemoveTransactionFromRefsFile(transactionId,
                        refsFile,
                        out moreUncompressedFileRefs,
                        out moreCompressedFileRefs,
                        out morePointerRefs,
                        out lastEntry);

                    // A refs file that did not exist also yields an empty array, so it too leads
                    // to the recursive delete of the directory.
                    if (remainingLines == null
                        || remainingLines.Length == 0)
                    {
                        // nothing references the directory anymore, remove it completely
                        Directory.Delete(Path.Combine(SymbolStoreObject.Location, storeDirectory), true);
                        return;
                    }

                    // The refs file is rewritten only when lines remain, since otherwise the
                    // directory is already gone.
                    File.WriteAllLines(refsFile, remainingLines);

                    string storedFile = Path.Combine(Path.Combine(SymbolStoreObject.Location, storeDirectory), fileName);
                    // Each kind of copy is judged on its own. For example, if the only remaining
                    // line is a compressed file reference, the uncompressed foo.pdb is deleted
                    // while foo.pd_ is kept.
                    if (moreUncompressedFileRefs == false
                        && File.Exists(storedFile))
                    {
                        File.Delete(storedFile);
                    }

                    if (moreCompressedFileRefs == false)
                    {
                        // GetCompressedFilePath swaps the last character of the name for an
                        // underscore, so foo.pdb is looked for as foo.pd_.
                        string compressedFile = Helpers.GetCompressedFilePath(storedFile);
                        if (File.Exists(compressedFile))
                        {
                            File.Delete(compressedFile);
                        }
                    }

                    string pointerFile = Path.Combine(Path.Combine(SymbolStoreObject.Location, storeDirectory), PSSymbolStore.SymbolStore.FILE_PTR);
                    bool pointerFileExists = File.Exists(pointerFile);
                    // With no pointer references left, an existing pointer file is deleted and the
                    // method ends. When there was no pointer file, control falls through to the
                    // restore step, which then finds no pointer entry to use.
                    if (morePointerRefs == false)
                    {
                        if (pointerFileExists)
                        {
                            File.Delete(pointerFile);
                            return;
                        }
                    }

                    // restore the pointer file from the last remaining pointer reference
                    if (lastEntry != null
                        && lastEntry.TransactionUploadType == TransactionUploadType.Pointer
                        && pointerFileExists == false)
                    {
                        // Only the last remaining refs line is consulted. The pointer file is
                        // recreated from its path, with quotes trimmed, only when that line is a
                        // pointer reference and no pointer file is present.
                        string pointerPath = lastEntry.FilePath.Trim(new char[] { '"' });
                        if (String.IsNullOrEmpty(pointerPath) == false)
                        {
                            File.WriteAllText(pointerFile, pointerPath);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Removes the transaction from the refs file for the data we're deleting.
        /// Returns the new contents of the file.
        /// Sets values to indicate if, after deleting the transaction from the file,
        /// there are more references to the file being uploaded.
        /// </summary>
        /// <param name="id"></param>
        /// <param name="refFile"></param>
        private string[] RemoveTransactionFromRefsFile(string id,
            string refFile,
            out bool moreUncompressedFileRefs,
            out bool moreCompressedFileRefs,
            out bool morePointerRefs,
            out RefsFileEntry lastEntry)
        {
            // Every output starts empty or false, so a missing refs file returns an empty array
            // with no references reported.
            List<string> newLines = new List<string>();
            moreUncompressedFileRefs = false;
            moreCompressedFileRefs = false;
            morePointerRefs = false;
            lastEntry = null;

            if (File.Exists(refFile))
            {
                using (StreamReader refReader = File.OpenText(refFile))
                {
                    string line = refReader.ReadLine();

                    while (line != null)
                    {
                        // Lines starting with the id, compared without case, belong to the
                        // transaction being deleted and are dropped. Blank lines are dropped too,
                        // so the rewritten file has none.
                        if (string.IsNullOrEmpty(line) == false
                            && line.StartsWith(id, StringComparison.InvariantCultureIgnoreCase) == false)
                        {
                            newLines.Add(line);
                            List<string> fields = Helpers.ParseCSVLine(line);
                            // Replaced on every kept line, so after the loop it holds the last
                            // remaining reference.
                            lastEntry = new RefsFileEntry(fields);

                            // This test only saves work once all three flags are set; lastEntry is
                            // still updated for every kept line. For example, remaining lines of
                            // types file/N and ptr set moreUncompressedFileRefs and
                            // morePointerRefs, and leave moreCompressedFileRefs false.
                            if (moreUncompressedFileRefs == false
                                || morePointerRefs == false
                                || moreCompressedFileRefs == false)
                            {
                                if (lastEntry.TransactionUploadType == TransactionUploadType.File)
                                {
                                    if (lastEntry.IsCompressed)
                                    {
                                        moreCompressedFileRefs = true;
                                    }
                                    else
                                    {
                                        moreUncompressedFileRefs = true;
                                    }
                                }
                                else
                                {
                                    morePointerRefs = true;
                                }
                            }
                        }

                        line = refReader.ReadLine();
                    }
                }
            }

            return newLines.ToArray();
        }

        /// <summary>
        /// Rewrites the server file without the deleted id's line.
        /// </summary>
        private void RemoveTransactionFromServerFile(string id)
        {
            bool transactionFound = false;
            List<string> newLines = new List<string>();
            Encoding encoding;
            using (StreamReader txReader = File.OpenText(SymbolStoreObject.ServerFile))
            {
                string line = txReader.ReadLine();

                while (line != null)
                {
                    // Blank lines are left out of the rewrite, as well as the id's own line.
                    if (String.IsNullOrEmpty(line) == false)
                    {
                        if (line.
                            StartsWith(id, StringComparison.InvariantCultureIgnoreCase) == false)
                        {
                            newLines.Add(line);
                        }
                        else
                        {
                            transactionFound = true;
                        }
                    }
                    line = txReader.ReadLine();
                }

                // the reader has taken the encoding from the BOM, if there is one
                encoding = txReader.CurrentEncoding;
            }

            // The file is rewritten only when the id's line was present. An id missing from the
            // server file leaves the file, its blank lines and its encoding untouched.
            if (transactionFound == true)
            {
                // WriteAllLines ends every line, including the last, with a newline.
                File.WriteAllLines(SymbolStoreObject.ServerFile, newLines.ToArray(), encoding);
            }
        }
    }
}
