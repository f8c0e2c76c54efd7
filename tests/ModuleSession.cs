using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Management.Automation;
using System.Management.Automation.Runspaces;

namespace PSSymbolStore.Tests
{
    /// <summary>
    /// A runspace that has imported the built module, and an empty symbol store to run it on.
    /// </summary>
    public sealed class ModuleSession : IDisposable
    {
        private readonly PowerShell _shell;

        public ModuleSession()
        {
            InitialSessionState state = InitialSessionState.CreateDefault2();
            state.ImportPSModule(new string[] { Path.Combine(AppContext.BaseDirectory, "PSSymbolStore.dll") });
            this._shell = PowerShell.Create(state);

            this.Store = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(Path.Combine(this.Store, "000Admin"));
        }

        public string Store { get; private set; }

        public PSDataCollection<ErrorRecord> Errors
        {
            get { return this._shell.Streams.Error; }
        }

        public string Admin(string name)
        {
            return Path.Combine(this.Store, "000Admin", name);
        }

        /// <summary>
        /// Runs the script with $store set to the store's path; errors are kept from the last run only.
        /// </summary>
        public Collection<PSObject> Run(string script)
        {
            this._shell.Commands.Clear();
            this._shell.Streams.ClearStreams();
            this._shell.AddScript("$store = '" + this.Store + "'\n" + script);
            return this._shell.Invoke();
        }

        public void Dispose()
        {
            this._shell.Dispose();
            Directory.Delete(this.Store, true);
        }
    }
}
