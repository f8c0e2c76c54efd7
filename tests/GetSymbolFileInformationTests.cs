/*
 * Checks Helpers.GetSymbolFileInformation against ids computed independently with
 * System.Reflection.Metadata: an image's id, a PDB's GUID-and-age id, whether a PDB counts as
 * public, and the error for a file that is not a PDB.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection.PortableExecutable;
using Xunit;

namespace PSSymbolStore.Tests
{
    public class GetSymbolFileInformationTests
    {
        private static string Data(string name)
        {
            return Path.Combine(AppContext.BaseDirectory, "data", name);
        }

        /// <summary>
        /// Single fails the test unless the call writes exactly one object.
        /// </summary>
        private static string Describe(ModuleSession session, string path)
        {
            return session.Run("[PSSymbolStore.Helpers]::GetSymbolFileInformation('" + path + "').ToString()").Single().ToString();
        }

        [Fact]
        public void ReadsTheIdsOfAnImageAndItsPdb()
        {
            string imageId;
            string pdbId;
            byte[] guid;
            using (PEReader reader = new PEReader(File.OpenRead(Data("hello.exe"))))
            {
                // The image id is TimeDateStamp followed by SizeOfImage in unpadded hex; for
                // example, 0x1A2B and 0x3000 give "1A2B3000".
                imageId = String.Format("{0:X}{1:X}", reader.PEHeaders.CoffHeader.TimeDateStamp, reader.PEHeaders.PEHeader.SizeOfImage);
                CodeViewDebugDirectoryData codeView = reader.ReadCodeViewDebugDirectoryData(reader.ReadDebugDirectory().Single(entry => entry.Type == DebugDirectoryEntryType.CodeView));
                // The PDB id is the 32 upper-case hex digits of the GUID followed by the age in
                // unpadded hex.
                pdbId = codeView.Guid.ToString("N").ToUpperInvariant() + codeView.Age.ToString("X");
                guid = codeView.Guid.ToByteArray();
            }

            using (ModuleSession session = new ModuleSession())
            {
                Assert.Equal("UniqueIdentifier: " + imageId + "; Public: True; IsPdb: False", Describe(session, Data("hello.exe")));
                Assert.Equal("UniqueIdentifier: " + pdbId + "; Public: False; IsPdb: True", Describe(session, Data("hello.pdb")));

                // the age, which the PDB info stream holds just before the GUID, is written in hex
                byte[] pdb = File.ReadAllBytes(Data("hello.pdb"));
                int guidAt = pdb.AsSpan().IndexOf(guid);
                // Writes 26 as four bytes over the age on a little-endian host; 26 is 0x1A, so the
                // expected id is the unchanged GUID followed by "1A".
                BitConverter.TryWriteBytes(pdb.AsSpan(guidAt - 4), 26);
                string rebuilt = Path.Combine(session.Store, "rebuilt.pdb");
                File.WriteAllBytes(rebuilt, pdb);
                Assert.Equal("UniqueIdentifier: " + pdbId.Substring(0, 32) + "1A; Public: False; IsPdb: True", Describe(session, rebuilt));
            }
        }

        [Fact]
        public void PdbWithoutTypesOrLinesIsPublicAndOtherFilesAreErrors()
        {
            using (ModuleSession session = new ModuleSession())
            {
                // The test expects this PDB, which has no type or line information, to be reported
                // as public.
                Assert.EndsWith("; Public: True; IsPdb: True", Describe(session, Data("public.pdb")));

                string text = Path.Combine(session.Store, "text.pdb");
                File.WriteAllText(text, "not a program database, but long enough to be read as one if nothing checked it");
                session.Run("[PSSymbolStore.Helpers]::GetSymbolFileInformation('" + text + "')");
                // PowerShell wraps an exception thrown from a .NET method call, so the message
                // checked is the inner exception's.
                Assert.Equal("Error loading symbol module", Assert.Single(session.Errors).Exception.InnerException.Message);
            }
        }
    }
}
