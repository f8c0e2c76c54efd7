// Stand-in for System.Management.Automation.PSSnapIn, which only Windows PowerShell has:
// PowerShell 7 loads binary modules with Import-Module and has no snap-ins. This plain base
// holds just the members that SymbolServerSnapIn overrides, so that the class compiles and keeps
// its values; nothing registers it.
namespace System.Management.Automation
{
    public abstract class PSSnapIn
    {
        public abstract string Name { get; }

        public abstract string Vendor { get; }

        public virtual string VendorResource
        {
            get { return null; }
        }

        public abstract string Description { get; }

        public virtual string DescriptionResource
        {
            get { return null; }
        }
    }
}
