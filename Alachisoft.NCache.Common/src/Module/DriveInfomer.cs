/*
 * Returns the free space, in bytes, on a drive or path. On Linux it runs df through the shell. On
 * every other OS it asks DriveInfo.
 */
using Alachisoft.NCache.Licensing.LinuxUtil;
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Alachisoft.NCache.Common.Module
{
    public class DriveInfomer
    {
        bool _isWindows;
        /// <summary>
        /// Only Linux takes the shell path. Any other platform, not only Windows, uses DriveInfo.
        /// </summary>
        public DriveInfomer()
        {
            _isWindows = true;
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                _isWindows = false;
        }

        /// <summary>
        /// To get AvaibleFreeSpace in the given drive
        /// </summary>
        /// <param name="drive"></param>
        /// <returns>AvaibleFreeSpace in Bytes</returns>
        public long GetAvailableSpace(string drive)
        {
            if (_isWindows)
            {
                return GetAvailableSpaceOnWindows(drive);
            }
            else
            {
                return GetAvailbleSpaceOnLinux(drive);
            }
        }

        /// <summary>
        /// DriveInfo gives AvailableFreeSpace in bytes, so the value is returned as it is.
        /// </summary>
        public long GetAvailableSpaceOnWindows(string drive)
        {
            DriveInfo driveInfo = null;
            try
            {
                driveInfo = new DriveInfo(drive);
                return driveInfo.AvailableFreeSpace;
            }
            catch (Exception e)
            {
                throw e;
            }
            finally
            {
                if (driveInfo != null)
                {
                    driveInfo = null;
                }
            }
        }

        public long GetAvailbleSpaceOnLinux(string drive)
        {
            var avaibleSpaceOnLinux = 0L;
            try
            {
                // Wraps the path in single quotes and turns each embedded quote into '\'' so the
                // shell sees one literal argument. A null or empty drive adds no path argument.
                string quotedDrive = string.IsNullOrEmpty(drive) ? drive : "'" + drive.Replace("'", "'\\''") + "'";
                // df prints a header line and then the free space. After trimming and splitting on
                // newlines, the last line holds the number.
                string[] driveInfo = ShellHelper.Bash("df --output=avail " + " " + quotedDrive).Trim().Split('\n');
                // df reports 1024-byte blocks. For example, a last line of "2048" gives 2048 *
                // 1024 = 2097152 bytes. An empty last line leaves the result at 0, and a line that
                // is not a number makes long.Parse throw.
                if (driveInfo.Length > 0 && driveInfo[driveInfo.Length - 1] != "")
                    avaibleSpaceOnLinux = long.Parse(driveInfo[driveInfo.Length - 1]) * 1024;
                return avaibleSpaceOnLinux;
            }
            catch (Exception e)
            {
                throw e;
            }
        }
    }
}
