using System;
using System.Collections.Generic;
using System.Text;
using System.IO;

namespace PSSymbolStore
{
    /// <summary>
    /// A handler sets ShouldParse and Cancel on every line; a single instance is reused for each
    /// line, so both must be set each time.
    /// </summary>
    public class PreParseEventArgs : EventArgs
    {
        /// <summary>
        /// Gets or sets whether to parse the whole line or not
        /// </summary>
        public bool ShouldParse { get; set; }

        /// <summary>
        /// Gets or sets whether to cancel parsing
        /// </summary>
        public bool Cancel { get; set; }

        /// <summary>
        /// The line to evaluate
        /// </summary>
        public string Line { get; internal set; }
    }

    /// <summary>
    /// Handler for leveraging an event before completely parsing the file
    /// </summary>
    public delegate void PreParse(PreParseEventArgs e);

    public class TransactionFileParser
    {
        private Encoding _encoding = Encoding.UTF8;
        private string _filePath;
        private bool _useDefaultIfNotPresent;

        public TransactionFileParser(string filePath)
            : this(filePath, false)
        {
        }

        public TransactionFileParser(string filePath, bool useDefaultsIfNotPresent)
        {
            this._filePath = filePath;
            this._useDefaultIfNotPresent = useDefaultsIfNotPresent;
        }

        public Encoding CurrentEncoding
        {
            get { return this._encoding; }
        }

        /// <summary>
        /// Parses the file in the constructor for transaction entries
        /// </summary>
        /// <returns>A list of TransactionFileEntry</returns>
        /// <exception cref="ArgumentException">If the file path isn't found</exception>
        public List<TransactionFileEntry> Parse()
        {
            return this.Parse(null);
        }

        /// <summary>
        /// Parses the file in the constructor for transaction entries
        /// </summary>
        /// <returns>A list of TransactionFileEntry</returns>
        /// <exception cref="ArgumentException">If the file path isn't found</exception>
        public List<TransactionFileEntry> Parse(PreParse preParseDelegate)
        {
            // With no handler given, every line is parsed and parsing is never cancelled.
            if (preParseDelegate == null)
            {
                // create the default preParseDelegate
                preParseDelegate = delegate(PreParseEventArgs e)
                {
                    e.ShouldParse = true;
                    e.Cancel = false;
                    return;
                };
            }

            List<TransactionFileEntry> entries = new List<TransactionFileEntry>();

            if (File.Exists(this._filePath) == false)
            {
                throw new ArgumentException("Unable to find file path", this._filePath);
            }

            using (StreamReader sr = this.OpenFileWithAppropriateEncoding(this._filePath))
            {
                PreParseEventArgs evtArgs = new PreParseEventArgs();

                string line = sr.ReadLine();

                while (line != null)
                {
                    evtArgs.Line = line;
                    preParseDelegate(evtArgs);

                    // parse the fields, if directed
                    if (evtArgs.ShouldParse)
                    {
                        // split the line into fields
                        List<string> entryFields = Helpers.ParseCSVLine(line);
                        TransactionFileEntry entry = this.CreateEntry(entryFields);

                        if (entry != null)
                        {
                            entries.Add(entry);
                        }
                    }

                    // Cancel is checked after parsing, so the line that sets Cancel is still
                    // parsed; it is the reading that stops.
                    if (evtArgs.Cancel)
                    {
                        break;
                    }

                    // read the next line
                    line = sr.ReadLine();
                }

            }

            return entries;
        }


        /// <summary>
        /// Opens the given file, using a BOM marker to determine the appropriate Encoding.
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        private StreamReader OpenFileWithAppropriateEncoding(string path)
        {
            if (File.Exists(path) == false)
            {
                throw new ArgumentException("Path not found");
            }

            // look for the BOM, default to Encoding.Unicode if not found
            using (FileStream fStream = new FileStream(path, FileMode.Open, FileAccess.Read))
            {
                // Files of three bytes or fewer skip BOM detection entirely.
                if (fStream.Length > 3)
                {
                    byte[] bytes = new byte[3];
                    fStream.Read(bytes, 0, 3);

                    // do some checks for a BOM at the front of the file
                    if (bytes[0] == 0xef
                        && bytes[1] == 0xbb
                        && bytes[2] == 0xbf)
                    {
                        // CurrentEncoding keeps whatever this method last detected, even after
                        // later calls.
                        this._encoding = new UTF8Encoding(true);
                        
                        // seek to the end of the BOM
                        fStream.Position = 3;
                    }
                    else if (bytes[0] == 0xff
                        && bytes[1] == 0xfe)
                    {
                        this._encoding = Encoding.Unicode;

                        // seek to the end of the BOM
                        fStream.Position = 2;
                    }
                    else if (bytes[0] == 0xfe
                        && bytes[1] == 0xff)
                    {
                        this._encoding = Encoding.BigEndianUnicode;

                        // seek to the end of the BOM
                        fStream.Position = 2;
                    }
                    else
                    {
                        // With no BOM, the encoding becomes UTF-16 only when the flag is set;
                        // otherwise the previous encoding, UTF-8 at first, is kept.
                        if (this._useDefaultIfNotPresent == true)
                        {
                            this._encoding = Encoding.Unicode;
                        }
                    }
                }
                else
                {
                    if (this._useDefaultIfNotPresent == true)
                    {
                        this._encoding = new UTF8Encoding(false);
                    }
                }
            }

            // The reader also detects the BOM itself and may override the chosen encoding; the
            // stream above is used only to sniff bytes.
            return new StreamReader(path, this._encoding, true);
        }

        /// <summary>
        /// Creates a transaction entry from the fields parsed out of a server file.
        /// </summary>
        /// <param name="entryFields"></param>
        /// <returns></returns>
        private TransactionFileEntry CreateEntry(List<string> entryFields)
        {
            // Needs the comment column at index 6, so a line of fewer than seven fields is
            // passed over.
            if (entryFields == null
                || entryFields.Count <= TransactionFileEntry.COMMENT)
            {
                return null;
            }

            TransactionFileEntry entry = new TransactionFileEntry();
            entry.TransactionId = entryFields[TransactionFileEntry.TRAN_ID];

            entry.TransactionType = entryFields[TransactionFileEntry.TRAN_TYPE];

            entry.TransactionDate = entryFields[TransactionFileEntry.TRAN_DATE];
            entry.TransactionTime = entryFields[TransactionFileEntry.TRAN_TIME];

            entry.Product = entryFields[TransactionFileEntry.PRODUCT];
            entry.Version = entryFields[TransactionFileEntry.VERSION];
            entry.Comment = entryFields[TransactionFileEntry.COMMENT];

            if (entryFields.Count > TransactionFileEntry.ENCODING_BYTECOUNT)
            {
                entry.Encoding = entryFields[TransactionFileEntry.ENCODING_BYTECOUNT];
            }
            if (entryFields.Count > TransactionFileEntry.FILE_OR_POINTER)
            {
                entry.FileOrPointer = entryFields[TransactionFileEntry.FILE_OR_POINTER];
            }

            return entry;
        }

    }
}
