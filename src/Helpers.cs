/*
 * Gathers shared helpers for the symbol store. They read a symbol file's identifier through
 * DbgHelp, name compressed copies, and split the comma-separated lines of server, refs and
 * transaction files. They also append text to a file without running two lines together.
 * GetSymbolFileInformation opens and closes a full DbgHelp session on each call, so no module
 * stays loaded between calls.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.IO;
using System.Text;
using System.Collections.Generic;

namespace PSSymbolStore
{
    public static class Helpers
    {
        internal static List<string> AllowedExtensions = new List<string>(new string[] { ".dbg", ".exe", ".pdb" });
        /// <summary>
        /// The current process handle serves as the DbgHelp session handle for SymInitialize, every
        /// symbol call and SymCleanup.
        /// </summary>
        private static IntPtr pHandle = Process.GetCurrentProcess().Handle;
        private static char Delimiter = ',';
        /// <summary>
        /// UTF-8 without a BOM that throws on invalid bytes; it is the default encoding for
        /// AppendLinesToFile.
        /// </summary>
        private static UTF8Encoding _utf8Encoding = new UTF8Encoding(false, true);

        static Helpers()
        {
            Helpers.AllowedExtensions.Sort(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns null for an empty name or a missing file, and throws if any DbgHelp step fails.
        /// Once SymInitialize has succeeded, SymCleanup runs in every case.
        /// </summary>
        public static SymbolFileInformation GetSymbolFileInformation(string filename)
        {
            if (string.IsNullOrEmpty(filename) || !File.Exists(filename))
                return null;

            SymbolFileInformation result = null;

            bool isPdb = String.Compare(Path.GetExtension(filename), ".pdb", true) == 0;
            // A .pdb (any case) is loaded at a fixed nonzero base with its file length as size;
            // other files pass zero for both. A file longer than UInt32.MaxValue bytes makes
            // Convert.ToUInt32 throw OverflowException.
            UInt64 baseAddress = isPdb ? 0x10000000UL : 0UL;
            UInt32 dllSize = 0;

            if (isPdb)
                dllSize = Convert.ToUInt32(new System.IO.FileInfo(filename).Length);

            bool symInitializeSuccessful = DbgHelp.SymInitialize(pHandle, string.Empty, false);
            
            if (symInitializeSuccessful == false)
                throw new Exception("Error initializing DbgHelp");

            try
            {
                UInt64 moduleBase = DbgHelp.SymLoadModule64(pHandle, IntPtr.Zero, filename, null, baseAddress, dllSize);
                
                if (moduleBase == 0)
                    throw new Exception("Error loading symbol module");

                DbgHelp.IMAGEHLP_MODULE64 module = new DbgHelp.IMAGEHLP_MODULE64();
                // SizeOfStruct has to be set before SymGetModuleInfo64 fills the structure.
                module.SizeOfStruct = (uint)Marshal.SizeOf(typeof(DbgHelp.IMAGEHLP_MODULE64));
                
                bool symGetModuleInfoSuccessful = DbgHelp.SymGetModuleInfo64(pHandle, moduleBase, ref module);
                
                if (symGetModuleInfoSuccessful == false)
                    throw new Exception("Error getting module info");

                // Public is true only when the module has neither line numbers nor type
                // information. The identifier is upper-cased, so hex letters always come out in
                // capitals.
                result = new SymbolFileInformation() { 
                    UniqueIdentifier = GetIdentifierFromModule(module, isPdb).ToUpper(), 
                    IsPdb = isPdb, 
                    Public = !module.LineNumbers && !module.TypeInfo 
                }; 

                // If unloading fails, the exception is thrown after the result was built, so the
                // caller gets nothing back.
                bool symUnloadModuleSuccessful = DbgHelp.SymUnloadModule64(pHandle, moduleBase);
                
                if (symUnloadModuleSuccessful == false)
                    throw new Exception("Error unloading module");
            }
            finally
            {
                DbgHelp.SymCleanup(pHandle);
            }

            return result;
        }

        /// <summary>
        /// For a .pdb the identifier is the signature GUID as 32 hex digits without hyphens,
        /// followed by the age in hex, so age 10 adds A. For other images it is the time stamp and
        /// the image size in hex run together: 0x4A1B2C3D and 0x5000 give 4A1B2C3D5000.
        /// </summary>
        private static string GetIdentifierFromModule(DbgHelp.IMAGEHLP_MODULE64 module, bool isPdb)
        {
            if (isPdb)
                return String.Format("{0}{1:X}", module.PdbSig70.ToString("N"), module.PdbAge);
            else
                return String.Format("{0:X}{1:X}", module.TimeDateStamp, module.ImageSize);
        }

        /// <summary>
        /// Compressed files get the underscore as the last character in the extension, foo.pd_, foo.ex_
        /// </summary>
        public static string GetCompressedFilePath(string path)
        {
            // Only the last character changes, so foo.pdb gives foo.pd_ and a.b gives a._. A path
            // with no extension, or a null or empty one, comes back unchanged.
            string retVal = path;
            if (String.IsNullOrEmpty(path) == false
                && Path.HasExtension(path) == true)
            {
                retVal = path.Substring(0, path.Length - 1) + "_";
            }

            return retVal;
        }

        /// <summary>
        /// Parses a symbol server CSV line
        /// </summary>
        public static List<string> ParseCSVLine(string line)
        {
            // Splits on commas outside quotes. For example a,"b,c",d yields a, b,c and d, and a,,b
            // yields an empty middle field. A trailing comma adds no empty field, and an empty or
            // null line yields an empty list.
            List<string> fields = new List<string>();
            if (String.IsNullOrEmpty(line) == false)
            {
                int lastDelim = -1;
                bool insideString = false;
                for (int idx = 0; idx < line.Length; idx++)
                {
                    if (line[idx] == Helpers.Delimiter
                        && !insideString)
                    {
                        // Fields ended by a comma lose their surrounding quotes here.
                        fields.Add(line.Substring(lastDelim + 1, idx - (lastDelim + 1)).Trim(new char[] { '"' }));
                        lastDelim = idx;
                    }
                    else if (line[idx] == '"')
                    {
                        // Inside a quoted field, a quote closes it only at the end of the line or
                        // just before a comma, so a quote anywhere else stays part of the field.
                        if (insideString == false
                            || ((idx + 1) == line.Length)
                            || line[idx + 1] == Delimiter)
                        {
                            // if we're inside a string and we get to the close quote
                            // turn insideString off
                            insideString = !insideString;
                        }
                    }
                }

                // save the rest of the line that didn't have a delimiter
                if (lastDelim + 1 < line.Length)
                {
                    // The last field is added without trimming quotes, which is why callers trim
                    // it themselves.
                    fields.Add(line.Substring(lastDelim + 1, line.Length - (lastDelim + 1)));
                }
            }

            return fields;
        }

        public static void AppendLinesToFile(string path, string contents)
        {
            AppendLinesToFile(path, contents, _utf8Encoding);
        }
        /// <summary>
        /// Appends lines to a file, will add the start line
        /// </summary>
        public static void AppendLinesToFile(string path, string contents, Encoding encoding)
        {
            // Looks at the last two bytes: when the file does not end in CR LF, a newline is
            // written before the contents. A missing or empty file gets no leading newline, and
            // the contents are written as given, with nothing added after them.
            bool addStartingLine = false;

            if (File.Exists(path) == true)
            {
                using (FileStream fStream = new FileStream(path, FileMode.Open, FileAccess.Read))
                {
                    if (fStream.Length > 0)
                    {
                        byte[] bytes = new byte[2];
                        
                        // seek to the location of the first EOL
                        fStream.Seek(fStream.Length - 2, SeekOrigin.Begin);
                        if (fStream.Read(bytes, 0, 2) == 2)
                        {
                            // if the file ends with an EOL, don't add another
                            addStartingLine = !(bytes[0] == 13 && bytes[1] == 10);
                        }
                    }
                }
            }

            // add the new transaction
            using (StreamWriter fwriter = new StreamWriter(path, true, encoding))
            {
                // add the starting EOL, if necessary
                if (addStartingLine == true)
                {
                    fwriter.Write(Environment.NewLine);
                }

                fwriter.Write(contents);
            }
        }
    }
}
