/*
 * Checks that Lock-Transaction and Unlock-Transaction create and remove a single marker file in
 * 000Admin, that -WhatIf leaves the folder as it is, and that a path without 000Admin stops the
 * cmdlet with the base class's error.
 */
using System.IO;
using Xunit;

namespace PSSymbolStore.Tests
{
    public class LockTransactionTests
    {
        [Fact]
        public void LockAndUnlockCreateAndRemoveTheMarker()
        {
            using (ModuleSession session = new ModuleSession())
            {
                session.Run("Lock-Transaction $store 0000000001 -WhatIf");
                Assert.Empty(Directory.GetFiles(Path.Combine(session.Store, "000Admin")));

                // a relative store path is resolved against the session's location
                session.Run("Set-Location $store; Lock-Transaction . 0000000001");
                Assert.Empty(session.Errors);
                // Exactly one file is expected, the marker, because the session's store starts
                // with an empty admin folder.
                string marker = Assert.Single(Directory.GetFiles(Path.Combine(session.Store, "000Admin")));

                session.Run("Unlock-Transaction $store 0000000001 -WhatIf");
                Assert.True(File.Exists(marker));

                session.Run("Unlock-Transaction $store 0000000001");
                Assert.Empty(session.Errors);
                Assert.False(File.Exists(marker));
            }
        }

        [Fact]
        public void PathThatIsNotAStoreIsAnError()
        {
            using (ModuleSession session = new ModuleSession())
            {
                session.Run("Lock-Transaction (Join-Path $store 'missing') 0000000001");
                // The store is opened without being created, so the missing folder gives
                // SymbolStoreNotFound, qualified with the cmdlet's type name.
                Assert.Equal("SymbolStoreNotFound,PSSymbolStore.Commands.LockTransactionCommand", Assert.Single(session.Errors).FullyQualifiedErrorId);
            }
        }
    }
}
