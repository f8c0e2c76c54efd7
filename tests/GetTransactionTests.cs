/*
 * Checks how Get-Transaction reads a store's server.txt: selection by -All, by id, by array and by
 * pipeline; the details read from a transaction's own file; the encodings it accepts; and its
 * handling of short or unknown lines.
 */
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace PSSymbolStore.Tests
{
    public class GetTransactionTests
    {
        /// <summary>
        /// Add lines hold id, type, date, time, quoted product, version and comment, an empty
        /// field, and file or ptr; a del line holds its own id and the id it deletes.
        /// </summary>
        private const string Lines = "0000000001,add,02/04/2010,10:35:08,\"Prod\",\"1.0\",\"first\",,file\r\n"
            + "0000000002,add,03/05/2011,11:00:00,\"Prod\",\"2.0\",\"second\",,ptr\r\n"
            + "0000000003,del,0000000001\r\n";

        /// <summary>
        /// Renders each transaction on one line so all its properties are compared at once.
        /// </summary>
        private const string Describe = " | ForEach-Object { '{0} {1:yyyy-MM-dd HH:mm:ss} {2} {3} {4} {5} {6}' -f $_.TransactionId, $_.TransactionDateTime, $_.FileOrPointer, $_.Product, $_.Version, $_.Comment, $_.Locked }";

        [Fact]
        public void ListsAllOrTheGivenIdsWithTheirDetails()
        {
            using (ModuleSession session = new ModuleSession())
            {
                File.WriteAllText(session.Admin("server.txt"), Lines, new UTF8Encoding(true));
                // reading asks for no write access
                File.SetAttributes(session.Admin("server.txt"), FileAttributes.ReadOnly);
                // Each line of a transaction file pairs a path within the store with the file's
                // original location.
                File.WriteAllText(session.Admin("0000000002"), "\"b.pdb/DEF1\",\"/build/b.pdb\"\r\n\"c.pdb/ABC1\",\"/build/c.pdb\"\r\n");
                session.Run("Lock-Transaction $store 0000000001");

                // The date 02/04/2010 is read month first as February 4, file and ptr map to File
                // and Pointer, only the locked transaction reports True, and the del line adds no
                // entry of its own.
                Assert.Equal(new string[] { "0000000001 2010-02-04 10:35:08 File Prod 1.0 first True", "0000000002 2011-03-05 11:00:00 Pointer Prod 2.0 second False" },
                    session.Run("Get-Transaction $store -All" + Describe).Select(o => o.ToString()));
                Assert.Equal(new string[] { "0000000002" }, session.Run("Get-Transaction $store 0000000002 | ForEach-Object TransactionId").Select(o => o.ToString()));
                Assert.Equal(new string[] { "0000000001", "0000000002" },
                    session.Run("Get-Transaction $store -TransactionId '0000000001','0000000002' | ForEach-Object TransactionId").Select(o => o.ToString()));
                Assert.Equal(new string[] { "0000000001" }, session.Run("'0000000001' | Get-Transaction $store | ForEach-Object TransactionId").Select(o => o.ToString()));

                Assert.Equal(new string[] { "b.pdb/DEF1 /build/b.pdb", "c.pdb/ABC1 /build/c.pdb" },
                    session.Run("(Get-Transaction $store 0000000002 -IncludeDetails).Files | ForEach-Object { $_.SymbolStoreLocation + ' ' + $_.OriginalLocation }").Select(o => o.ToString()));
                // Without -IncludeDetails, the Files list is not read and stays null.
                Assert.Equal("True", session.Run("$null -eq (Get-Transaction $store 0000000002).Files").Single().ToString());
                Assert.Empty(session.Errors);
            }
        }

        [Theory]
        [InlineData("utf-8", true)]
        [InlineData("utf-16", true)]
        [InlineData("utf-16BE", true)]
        [InlineData("utf-16", false)]
        public void ReadsTheEncodingOfTheBomAndUtf16WithoutOne(string encodingName, bool bom)
        {
            using (ModuleSession session = new ModuleSession())
            {
                // "utf-16" names little-endian UTF-16, so in the case without a BOM the file
                // starts directly with the text.
                Encoding encoding = Encoding.GetEncoding(encodingName);
                byte[] text = encoding.GetBytes(Lines);
                File.WriteAllBytes(session.Admin("server.txt"), bom ? encoding.GetPreamble().Concat(text).ToArray() : text);

                Assert.Equal(new string[] { "0000000001", "0000000002" }, session.Run("Get-Transaction $store -All | ForEach-Object TransactionId").Select(o => o.ToString()));
            }
        }

        [Fact]
        public void PassesOverShortLinesAndReportsUnknownTypes()
        {
            using (ModuleSession session = new ModuleSession())
            {
                File.WriteAllText(session.Admin("server.txt"), "0000000001,add,02/04/2010,10:35:08,\"Prod\",\"1.0\"\r\n"
                    + "0000000002,add\r\n"
                    + "short\r\n"
                    + "0000000003,upd,02/04/2010,10:35:08,\"Prod\",\"1.0\",\"third\"\r\n"
                    + "0000000004,add,02/04/2010,10:35:08,\"Prod\",\"1.0\",\"fourth\"\r\n", new UTF8Encoding(true));

                // The two-field, six-field and one-field "short" lines are passed over without
                // error, while the seven-field line is kept.
                Assert.Equal(new string[] { "0000000004" }, session.Run("Get-Transaction $store -All | ForEach-Object TransactionId").Select(o => o.ToString()));
                // The unknown type upd is the only line reported, and it is reported as a
                // non-terminating error.
                Assert.Equal("Unable to create transaction for transaction id: 0000000003", Assert.Single(session.Errors).Exception.Message);
                // A line that was passed over cannot be found by id either, and asking for it
                // writes no error.
                Assert.Empty(session.Run("Get-Transaction $store 0000000001"));
                Assert.Empty(session.Errors);
            }
        }
    }
}
