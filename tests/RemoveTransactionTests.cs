/*
 * Builds a small store whose transactions share stored files in different ways. It then checks
 * that Remove-Transaction deletes only what no remaining transaction references, rewrites refs.ptr
 * and file.ptr, renames the transaction files, and logs each deletion under a new id. It also
 * checks that locked, unknown or -WhatIf removals change nothing.
 */
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace PSSymbolStore.Tests
{
    public class RemoveTransactionTests
    {
        /// <summary>
        /// Transactions 1 to 3 share a.pdb/AAA1 as a plain file, a compressed file and a pointer;
        /// 4 has b.pdb/BBB1 to itself and shares c.pdb/CCC1 with the pointer of 5, which is locked.
        /// </summary>
        private static void WriteStore(ModuleSession session)
        {
            StringBuilder server = new StringBuilder();
            for (int id = 1; id <= 5; id++)
            {
                // The fixed prefix gives ten-digit ids only for single-digit values, which is all
                // this loop uses.
                server.AppendFormat("000000000{0},add,02/04/2010,10:35:08,\"Prod\",\"1.0\",\"c{0}\",,file\r\n", id);
            }
            File.WriteAllText(session.Admin("server.txt"), server.ToString(), new UTF8Encoding(true));
            // The last id is 5, so the two deletions below are logged as 6 and 7.
            File.WriteAllText(session.Admin("lastid.txt"), "0000000005");
            // An empty marker named after transaction 5 with .locked appended, as
            // GetTransactionLockedFile forms it.
            File.WriteAllText(session.Admin("0000000005.locked"), "");
            foreach (string id in new string[] { "1", "2", "3" })
            {
                File.WriteAllText(session.Admin("000000000" + id), "\"a.pdb/AAA1\",\"/build/a.pdb\"\r\n");
            }
            File.WriteAllText(session.Admin("0000000004"), "\"b.pdb/BBB1\",\"/build/b.pdb\"\r\n\"c.pdb/CCC1\",\"/build/c.pdb\"\r\n");
            File.WriteAllText(session.Admin("0000000005"), "\"c.pdb/CCC1\",\"/build/c.pdb\"\r\n");

            WriteFiles(session.Store, "a.pdb/AAA1", "a.pdb", "a.pd_", "file.ptr");
            // Each refs.ptr line holds the transaction id, file or ptr, the quoted original path
            // and the symbol type, among other fields.
            File.WriteAllText(Path.Combine(session.Store, "a.pdb/AAA1/refs.ptr"), "0000000001,file,\"/build/a.pdb\",pri,,N,,\r\n"
                + "0000000002,file,\"/build/a.pdb\",pri,,Y,,\r\n0000000003,ptr,\"/share/a.pdb\",pri,,N,,\r\n");
            WriteFiles(session.Store, "b.pdb/BBB1", "b.pdb");
            File.WriteAllText(Path.Combine(session.Store, "b.pdb/BBB1/refs.ptr"), "0000000004,file,\"/build/b.pdb\",pri,,N,,\r\n");
            WriteFiles(session.Store, "c.pdb/CCC1", "c.pdb");
            File.WriteAllText(Path.Combine(session.Store, "c.pdb/CCC1/refs.ptr"), "0000000004,file,\"/build/c.pdb\",pri,,N,,\r\n"
                + "0000000005,ptr,\"/share/c.pdb\",pri,,N,,\r\n");
        }

        private static void WriteFiles(string store, string directory, params string[] names)
        {
            Directory.CreateDirectory(Path.Combine(store, directory));
            foreach (string name in names)
            {
                // Each file's content is its own name, so StoreFiles can tell changed files apart.
                File.WriteAllText(Path.Combine(store, directory, name), name);
            }
        }

        private static string[] StoreFiles(ModuleSession session)
        {
            // A sorted snapshot of every file under the store, 000Admin included, recorded as
            // relative path and content.
            return Directory.GetFiles(session.Store, "*", SearchOption.AllDirectories)
                .Select(path => Path.GetRelativePath(session.Store, path) + "=" + File.ReadAllText(path)).OrderBy(line => line).ToArray();
        }

        [Fact]
        public void RemovesTransactionsAndWhatNoOtherTransactionReferences()
        {
            using (ModuleSession session = new ModuleSession())
            {
                WriteStore(session);

                session.Run("Remove-Transaction $store 0000000001 0000000004");
                Assert.Empty(session.Errors);
                string a = Path.Combine(session.Store, "a.pdb/AAA1");
                // a.pdb goes with transaction 1, while a.pd_ and file.ptr stay because
                // transactions 2 and 3 still reference the directory.
                Assert.Equal(new string[] { "a.pd_", "file.ptr", "refs.ptr" }, Directory.GetFiles(a).Select(Path.GetFileName).OrderBy(name => name));
                // Only the line of transaction 1 is removed; the other lines keep their order and
                // text.
                Assert.Equal(new string[] { "0000000002,file,\"/build/a.pdb\",pri,,Y,,", "0000000003,ptr,\"/share/a.pdb\",pri,,N,," }, File.ReadAllLines(Path.Combine(a, "refs.ptr")));
                // b.pdb/BBB1 was referenced by transaction 4 alone, so its whole directory is
                // removed.
                Assert.False(Directory.Exists(Path.Combine(session.Store, "b.pdb/BBB1")));
                // the last line left is a pointer, so its path is written back to file.ptr
                Assert.Equal(new string[] { "file.ptr", "refs.ptr" }, Directory.GetFiles(Path.Combine(session.Store, "c.pdb/CCC1")).Select(Path.GetFileName).OrderBy(name => name));
                Assert.Equal("/share/c.pdb", File.ReadAllText(Path.Combine(session.Store, "c.pdb/CCC1/file.ptr")));

                Assert.True(File.Exists(session.Admin("0000000001.deleted")) && File.Exists(session.Admin("0000000004.deleted")));
                Assert.False(File.Exists(session.Admin("0000000001")) || File.Exists(session.Admin("0000000004")));
                // The new ids are 5 plus one and then 6 plus one, padded to ten digits.
                Assert.Equal("0000000006,del,0000000001\n0000000007,del,0000000004", File.ReadAllText(session.Admin("history.txt")));
                Assert.Equal("0000000007", File.ReadAllText(session.Admin("lastid.txt")));
                // The removed transactions are no longer listed.
                Assert.Equal(new string[] { "0000000002", "0000000003", "0000000005" }, session.Run("Get-Transaction $store -All | ForEach-Object TransactionId").Select(o => o.ToString()));

                // with no pointer line left, file.ptr goes; with no line left, the directory goes
                session.Run("Remove-Transaction $store 0000000003");
                Assert.Equal(new string[] { "a.pd_", "refs.ptr" }, Directory.GetFiles(a).Select(Path.GetFileName).OrderBy(name => name));
                session.Run("Remove-Transaction $store 0000000002");
                Assert.False(Directory.Exists(a));
                Assert.Empty(session.Errors);
            }
        }

        [Fact]
        public void LockedUnknownAndWhatIfChangeNothing()
        {
            using (ModuleSession session = new ModuleSession())
            {
                WriteStore(session);
                string[] before = StoreFiles(session);

                // Transaction 5 has a .locked marker, so its removal is refused with an error.
                session.Run("Remove-Transaction $store 0000000005");
                Assert.Equal("Transaction 0000000005 is locked, unable to delete", Assert.Single(session.Errors).Exception.Message);
                session.Run("Remove-Transaction $store 0000000009");
                Assert.Equal("Transaction 0000000009 not found", Assert.Single(session.Errors).Exception.Message);
                session.Run("Remove-Transaction $store 0000000001 -WhatIf");
                Assert.Empty(session.Errors);

                // The snapshot includes 000Admin, so none of the three runs wrote history, lastid
                // or .deleted files.
                Assert.Equal(before, StoreFiles(session));
            }
        }
    }
}
