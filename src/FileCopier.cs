/*
 * Copies a symbol file into the store, either as it is or compressed with CabLib under an
 * underscore name. Both ways validate their arguments and leave an existing destination alone,
 * reporting that as success. Both go through ShouldProcess only when a cmdlet is given, and a null
 * cmdlet also silences the debug messages. The compressed way first writes the archive in the temp
 * directory and then moves it into place.
 */
using System;
using System.Management.Automation;
using System.IO;
using CabLib;
using System.Collections;

namespace PSSymbolStore
{
    public static class FileCopier
    {
        /// <summary>
        /// Chooses the copy method by the compress flag. Both methods return false only when
        /// ShouldProcess declines.
        /// </summary>
        public static bool Copy(Cmdlet cmdlet, string source, string destination, bool compress)
        {
            if (!compress)
            {
                return Copy(cmdlet, source, destination);
            }
            else
            {
                return CopyCompressed(cmdlet, source, destination);
            }
        }
        /// <summary>
        /// Throws for an empty path or a missing source. A destination that already exists is not
        /// overwritten and still returns true, so the return value alone does not tell a skipped
        /// copy from a done one.
        /// </summary>
        public static bool Copy(Cmdlet cmdlet, string source, string destination)
        {
            if (string.IsNullOrEmpty(source))
                throw new ArgumentException("source");
            if (string.IsNullOrEmpty(destination))
                throw new ArgumentException("destination");

            // make sure source exists
            if (!File.Exists(source))
                throw new FileNotFoundException("The source file was not found", source);

            // check if destination filename exists
            if (!File.Exists(destination))
            {
                if (cmdlet == null || cmdlet.ShouldProcess(destination, "Copy " + source + " to"))
                {
                    // copy the file
                    if (cmdlet != null)
                    {
                        cmdlet.WriteDebug("Copying " + source + " to " + destination);
                    }

                    File.Copy(source, destination);
                    return true;
                }
                else
                {
                    return false;
                }
            }
            else
            {
                if (cmdlet != null)
                {
                    cmdlet.WriteDebug("A file exists at \"" + destination + "\", symbol file not copied");
                }
                return true;
            }
        }

        /// <summary>
        /// Follows the same rules as Copy, applied to the compressed name of the destination.
        /// </summary>
        public static bool CopyCompressed(Cmdlet cmdlet, string source, string destination)
        {
            if (string.IsNullOrEmpty(source))
                throw new ArgumentException("source");
            if (string.IsNullOrEmpty(destination))
                throw new ArgumentException("destination");

            // make sure source exists
            if (!File.Exists(source))
                throw new FileNotFoundException("The source file was not found", source);

            // check of the destination ends with underscore (compressed extension)
            // if not, get the path to a compressed file
            if (!destination.EndsWith("_", StringComparison.InvariantCultureIgnoreCase))
            {
                // get the path to a compressed file
                string compressedPath = Helpers.GetCompressedFilePath(destination);

                if (cmdlet != null)
                {
                    cmdlet.WriteDebug("Compressing the file and changing destination from " + destination + " to " + compressedPath);
                }

                // For example foo.pdb becomes foo.pd_. A destination that already ends in an
                // underscore is used as given, and the existence check below applies to the final
                // name.
                destination = compressedPath;
            }

            // check if destination filename exists
            if (!File.Exists(destination))
            {
                if (cmdlet == null || cmdlet.ShouldProcess(destination, "Copy " + source + " to"))
                {
                    // write out the file to the temp directory
                    string compressedFile = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

                    if (cmdlet != null)
                    {
                        cmdlet.WriteDebug("Compressing " + source + " to " + compressedFile);
                    }

                    // The archive is written under a random temp name and moved only after
                    // compression has finished, so a failure during compression leaves the
                    // destination untouched.
                    try
                    {
                        // compress the file
                        CabLib.Compress cabFile = new Compress();
                        cabFile.SetEncryptionKey("");
                        ArrayList fileList = new ArrayList();
                        fileList.Add(new string[] { source, Path.GetFileName(source) });
                        cabFile.CompressFileList(fileList, compressedFile, Int32.MaxValue);
                        if (cmdlet != null)
                        {
                            cmdlet.WriteDebug("Successfully compressed " + source);
                        }

                        // copy the compressed file to it's destination
                        if (cmdlet != null)
                        {
                            cmdlet.WriteDebug("Moving " + compressedFile + " to " + destination);
                        }
                        File.Move(compressedFile, destination);
                        return true;
                    }
                    finally
                    {
                        // nothing is left here once the move is done; after a failure the temporary file goes
                        File.Delete(compressedFile);
                    }
                }
                // Reached only when ShouldProcess declines.
                return false;
            }
            else
            {
                if (cmdlet != null)
                {
                    cmdlet.WriteDebug("A file exists at \"" + destination + "\", symbol file not copied");
                }
                return true;
            }
        }
    }
}
