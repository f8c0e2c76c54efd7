/*
 * Declares the dbghelp.dll entry points and the module-information struct used to read a symbol
 * file's ids. The expected call order is SymInitialize on a process handle, then SymLoadModule64
 * to load the file at a base address, SymGetModuleInfo64 on that base, and finally
 * SymUnloadModule64 and SymCleanup.
 */
using System;
using System.Runtime.InteropServices;

namespace PSSymbolStore
{
    /// <summary>
    /// The functions of dbghelp.dll that read the ids of symbol files.
    /// </summary>
    internal static class DbgHelp
    {
        /// <summary>
        /// Sequential layout with ANSI strings makes each ByValTStr field an inline char buffer of
        /// SizeConst bytes, so the native offsets follow field order.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public struct IMAGEHLP_MODULE64
        {
            /// <summary>
            /// Must hold the marshaled size of the struct before SymGetModuleInfo64 is called.
            /// </summary>
            public uint SizeOfStruct;
            public ulong BaseOfImage;
            public uint ImageSize;
            public uint TimeDateStamp;
            public uint CheckSum;
            public uint NumSyms;
            // SYM_TYPE
            public uint SymType;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string ModuleName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string ImageName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string LoadedImageName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string LoadedPdbName;
            public uint CVSig;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 780)]
            public string CVData;
            public uint PdbSig;
            public Guid PdbSig70;
            public uint PdbAge;
            /// <summary>
            /// A C# bool marshals by default as a four-byte Win32 BOOL, which matches these native
            /// fields.
            /// </summary>
            public bool PdbUnmatched;
            public bool DbgUnmatched;
            public bool LineNumbers;
            public bool GlobalSymbols;
            public bool TypeInfo;
            public bool SourceIndexed;
            public bool Publics;
            public uint MachineType;
            public uint Reserved;
        }

        [DllImport("dbghelp.dll", SetLastError = true, CharSet = CharSet.Ansi)]
        public static extern bool SymInitialize(IntPtr hProcess, string UserSearchPath, bool fInvadeProcess);

        /// <summary>
        /// Returns the base address the module was loaded at, or 0 on failure; because SetLastError
        /// is set, the cause can be read from Marshal.GetLastWin32Error.
        /// </summary>
        [DllImport("dbghelp.dll", SetLastError = true, CharSet = CharSet.Ansi)]
        public static extern ulong SymLoadModule64(IntPtr hProcess, IntPtr hFile, string ImageName, string ModuleName, ulong BaseOfDll, uint SizeOfDll);

        /// <summary>
        /// The struct is passed by ref so native code fills its fields in place; qwAddr is the base
        /// returned by SymLoadModule64.
        /// </summary>
        [DllImport("dbghelp.dll", SetLastError = true)]
        public static extern bool SymGetModuleInfo64(IntPtr hProcess, ulong qwAddr, ref IMAGEHLP_MODULE64 ModuleInfo);

        [DllImport("dbghelp.dll", SetLastError = true)]
        public static extern bool SymUnloadModule64(IntPtr hProcess, ulong BaseOfDll);

        [DllImport("dbghelp.dll", SetLastError = true)]
        public static extern bool SymCleanup(IntPtr hProcess);
    }
}
