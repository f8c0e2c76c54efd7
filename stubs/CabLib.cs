// Stand-in for CabLib.Compress, which no registry serves. It holds only the members that
// FileCopier calls and hands the work to Debian's gcab, which writes a real MSZIP cabinet.
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;

namespace CabLib
{
    public class Compress
    {
        /// <summary>
        /// gcab cannot encrypt, so only an empty key is taken.
        /// </summary>
        public void SetEncryptionKey(string key)
        {
            if (String.IsNullOrEmpty(key) == false)
            {
                throw new NotSupportedException("Encrypted cabinets are not supported");
            }
        }

        /// <summary>
        /// Writes one cabinet holding every file of the list; each entry is a string array of the
        /// source path and the name that the file is stored under. gcab never splits a cabinet, so
        /// the split size is not used.
        /// </summary>
        public void CompressFileList(ArrayList fileList, string cabFile, int splitSize)
        {
            // gcab stores each file under the path that it is given, so the files are laid out
            // under their stored names in a folder of their own
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);

            try
            {
                ProcessStartInfo startInfo = new ProcessStartInfo("gcab");
                startInfo.WorkingDirectory = folder;
                startInfo.RedirectStandardError = true;
                startInfo.ArgumentList.Add("--create");
                startInfo.ArgumentList.Add("--zip");
                startInfo.ArgumentList.Add(Path.GetFullPath(cabFile));

                foreach (string[] entry in fileList)
                {
                    File.Copy(entry[0], Path.Combine(folder, entry[1]));
                    startInfo.ArgumentList.Add(entry[1]);
                }

                using (Process gcab = Process.Start(startInfo))
                {
                    string errors = gcab.StandardError.ReadToEnd();
                    gcab.WaitForExit();

                    if (gcab.ExitCode != 0)
                    {
                        throw new IOException("gcab could not write " + cabFile + ": " + errors);
                    }
                }
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }
    }
}
