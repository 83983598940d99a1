/*
 * Reads one file, or the top-level files of one folder, fully into memory and returns their bytes
 * keyed by file name. A path with an extension is treated as a single file. Any other path is
 * treated as a directory whose files that have an extension are collected. Directory listing
 * errors are swallowed, so an unreadable or missing folder yields an empty dictionary. Errors
 * opening or reading a listed file propagate.
 */
using System;
using System.Collections.Generic;
using Alachisoft.NCache.Management;
using Alachisoft.NCache.PremiseProvider.ErrorHandling;
using System.IO;
using Alachisoft.NCache.Runtime.Exceptions;
using Alachisoft.NCache.Common;

namespace Alachisoft.NCache.PremiseProvider.Utility
{
    public class FileHandler
    {
        public static Dictionary<string, byte[]> ValidatePathAndGetFilesData(string AssemblyPath)
        {
            byte[] fileData;
            string filename = null;
            Dictionary<string, byte[]> filesData = new Dictionary<string, byte[]>();

            List<FileInfo> fileInfoList = new List<FileInfo>();

            // The choice rests only on the text of the path. A folder named with a dot is treated
            // as a file, and a file without an extension is treated as a folder.
            if (Path.HasExtension(AssemblyPath))
            {
                FileInfo info = new FileInfo(AssemblyPath);
                fileInfoList.Add(info);
            }
            else
            {
                DirectoryInfo directoryInfo = new DirectoryInfo(AssemblyPath);
                // Any exception while listing the folder is ignored, leaving the list empty.
                try
                {
                    // "*" lists only the folder's own files, not subfolders. Files without an
                    // extension are skipped.
                    foreach (FileInfo fileInfo in directoryInfo.GetFiles("*"))
                    {
                        if (Path.HasExtension(fileInfo.FullName))
                        {
                            fileInfoList.Add(fileInfo);
                        }
                    }
                }
                catch (Exception)
                {
                }
            }

            foreach (FileInfo fileInfo in fileInfoList)
            {
                filename = Path.GetFileName(fileInfo.FullName);
                // The whole file is read into an array sized to the stream length.
                FileStream FS = new FileStream(fileInfo.FullName, FileMode.Open, FileAccess.Read);
                fileData = new byte[FS.Length];
                FS.Read(fileData, 0, fileData.Length);
                FS.Flush();
                FS.Close();

                // Keys are bare file names. `Add` throws on a repeated name, which cannot occur
                // within one folder's listing or a single file.
                filesData.Add(filename, fileData);
            }

            return filesData;
        }
    }
}
