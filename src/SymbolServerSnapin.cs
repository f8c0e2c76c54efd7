/*
 * Describes the snap-in to Windows PowerShell so the cmdlets in this assembly can be registered.
 * RunInstaller(true) lets the installer tool find the class. The two resource properties use the
 * "base name,resource id" form from which PowerShell reads localized text.
 */
using System.Management.Automation;
using System.ComponentModel;

namespace PSSymbolStore
{
    [RunInstaller(true)] 
    public class SymbolServerSnapIn :  PSSnapIn 
    {
        public override string Name
        {
            get
            {
                return "PSSymbolStore";
            }
        }

        public override string Vendor
        {
            get
            {
                return "Example Author";
            }
        }

        public override string VendorResource
        {
            get
            {
                return "PSSymbolStore,";
            }
        }

        public override string Description
        {
            get
            {
                return "Registers the Cmdlets and Providers in this assembly";
            }
        }

        public override string DescriptionResource
        {
            get
            {
                return "PSSymbolStore,Registers the Cmdlets and Providers in this assembly";
            }
        }
    }
}
