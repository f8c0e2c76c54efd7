/*
 * Tells whether an entry stored the file itself ("file") or only a pointer to it ("ptr").
 */
using System.Management.Automation;
using System.IO;

namespace PSSymbolStore
{
    public enum TransactionUploadType
    {
        File,
        Pointer
    }
}
