/*
 * Checks that importing the built module exports exactly four cmdlets, compared by name.
 */
using System.Linq;
using Xunit;

namespace PSSymbolStore.Tests
{
    public class ModuleTests
    {
        [Fact]
        public void ImportExportsTheFourCmdlets()
        {
            using (ModuleSession session = new ModuleSession())
            {
                // Sort-Object makes the comparison independent of the order in which Get-Command
                // returns the cmdlets.
                Assert.Equal(new string[] { "Get-Transaction", "Lock-Transaction", "Remove-Transaction", "Unlock-Transaction" },
                    session.Run("Get-Command -Module PSSymbolStore -CommandType Cmdlet | Sort-Object Name | ForEach-Object Name").Select(o => o.ToString()));
            }
        }
    }
}
