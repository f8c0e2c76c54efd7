using System.Management.Automation;

namespace PSSymbolStore.Commands
{
    /// <summary>
    /// Base for cmdlets that work on a symbol store; the store is opened, or created when
    /// CreateSymbolStore says so, before any record is processed.
    /// </summary>
    public abstract class SymbolStoreCommandBase : PSCmdlet
    {
        [Parameter(Position = 0,
            Mandatory = true,
            HelpMessage = "The path to the symbol store")]
        public string SymbolStore { get; set; }

        protected abstract bool CreateSymbolStore { get; }

        protected PSSymbolStore.SymbolStore SymbolStoreObject { get; private set; }

        protected override void BeginProcessing()
        {
            string location = this.GetUnresolvedProviderPathFromPSPath(this.SymbolStore);

            try
            {
                this.SymbolStoreObject = new PSSymbolStore.SymbolStore(location, this.CreateSymbolStore);
            }
            catch (SymbolStoreException ex)
            {
                this.ThrowTerminatingError(new ErrorRecord(ex, "SymbolStoreNotFound", ErrorCategory.ObjectNotFound, location));
            }

            base.BeginProcessing();
        }
    }
}
