/*
 * Checks that FileCopier.Copy writes a file unchanged, and, when its last argument is true, writes
 * it as a cabinet whose extension ends in an underscore and whose content expands back to the
 * original.
 */
using System.Diagnostics;
using System.IO;
using Xunit;

namespace PSSymbolStore.Tests
{
    public class FileCopierTests
    {
        [Fact]
        public void CopiesPlainAndAsCabinet()
        {
            using (ModuleSession session = new ModuleSession())
            {
                string source = Path.Combine(session.Store, "a.pdb");
                File.WriteAllText(source, "symbols of a");
                Directory.CreateDirectory(Path.Combine(session.Store, "plain"));
                Directory.CreateDirectory(Path.Combine(session.Store, "cab"));

                session.Run("[PSSymbolStore.FileCopier]::Copy($null, \"$store/a.pdb\", \"$store/plain/a.pdb\", $false)\n"
                    + "[PSSymbolStore.FileCopier]::Copy($null, \"$store/a.pdb\", \"$store/cab/a.pdb\", $true)");
                Assert.Empty(session.Errors);
                Assert.Equal("symbols of a", File.ReadAllText(Path.Combine(session.Store, "plain", "a.pdb")));
                // Only a.pd_ is left in the folder: the compressed copy replaces the extension's
                // last character, and no a.pdb is written beside it.
                Assert.Equal(new string[] { Path.Combine(session.Store, "cab", "a.pd_") }, Directory.GetFiles(Path.Combine(session.Store, "cab")));

                ProcessStartInfo expand = new ProcessStartInfo("cabextract", "-p a.pd_");
                expand.WorkingDirectory = Path.Combine(session.Store, "cab");
                expand.RedirectStandardOutput = true;
                using (Process cabextract = Process.Start(expand))
                {
                    // cabextract -p writes the extracted content to standard output, which is read
                    // to the end before WaitForExit so a full pipe cannot block the process.
                    Assert.Equal("symbols of a", cabextract.StandardOutput.ReadToEnd());
                    cabextract.WaitForExit();
                }
            }
        }
    }
}
