/*
 * Reads, writes and deletes lock files holding JSON FileLockContent, turning failures into return
 * values instead of exceptions. Read failures come back as marker subclasses that NCacheFileLock
 * checks by type.
 */
using System;
using System.IO;
using System.Runtime.Serialization.Json;

namespace Alachisoft.NCache.Common.DataPersistence.FileLocking
{
    internal static class LockIO
    {
        private static readonly DataContractJsonSerializer JsonSerializer;

        static LockIO()
        {
            JsonSerializer = new DataContractJsonSerializer(typeof(FileLockContent));
        }

        public static bool LockExists(string lockFilePath)
        {
            return File.Exists(lockFilePath);
        }

        /// <summary>
        /// A missing file or content that cannot be parsed, such as an empty file, yields
        /// MissingFileLockContent. Other IO errors, such as the file being open in another process,
        /// yield OtherProcessOwnsFileLockContent. FileNotFoundException derives from IOException,
        /// so its catch must come first.
        /// </summary>
        public static FileLockContent ReadLock(string lockFilePath)
        {
            try
            {
                using (var fileStream = File.OpenRead(lockFilePath))
                {
                    var lockContent = (FileLockContent)JsonSerializer.ReadObject(fileStream);

                    return lockContent ?? new MissingFileLockContent();
                }
            }
            catch (FileNotFoundException)
            {
                return new MissingFileLockContent();
            }
            catch (IOException)
            {
                return new OtherProcessOwnsFileLockContent();
            }
            catch (Exception)
            {
                return new MissingFileLockContent();
            }
        }

        /// <summary>
        /// File.Create truncates any existing content, so each write replaces the whole record; any
        /// failure returns false.
        /// </summary>
        public static bool WriteLock(string lockFilePath, FileLockContent lockContent)
        {
            try
            {
                using (Stream fileStream = File.Create(lockFilePath))
                {
                    JsonSerializer.WriteObject(fileStream, lockContent);
                }

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static void DeleteLock(string lockFilePath)
        {
            try
            {
                File.Delete(lockFilePath);
            }
            catch (Exception)
            {
                // Delete failed but probably not for a problem that
                // should be raised as an error.
            }
        }
    }
}
