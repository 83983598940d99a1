/*
 * Runs a batch script found under a folder given on the command line, and waits for the script to
 * finish. The arguments are rejoined into one folder path. The script location is built from that
 * path, and the path itself is passed to the script in its Windows short form. Any exception is
 * only printed to the console.
 */
using System;
using System.Diagnostics;
using System.Text;
using System.Runtime.InteropServices;

namespace Alachisoft.NCache.SetACLVISTA
{
    class Program
    {
        [DllImport("user32.dll")]
        static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
        const int SW_MINIMIZE = 6;

        private static string sSource;
        private static string sLog;
        private static string sEvent;
        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        public static extern int GetShortPathName(
            [MarshalAs(UnmanagedType.LPTStr)]
               string path,
            [MarshalAs(UnmanagedType.LPTStr)]
               System.Text.StringBuilder shortPath,
            int shortPathLength);

        static void Main(string[] args)

        {
            try
            {
                // Minimize the Process Window
                IntPtr hWnd = Process.GetCurrentProcess().MainWindowHandle;
                ShowWindow(hWnd, SW_MINIMIZE);

                string path = "";
                string resourcePath = "";
                string plainPath = string.Empty;

                // Rejoins arguments that the command line split at spaces, so "C:\Program" and
                // "Files\App\" become "C:\Program Files\App\"; runs of several spaces come back as
                // one.
                for (int i = 0; i < args.Length; i++)
                {
                    if (i != args.Length - 1)
                    {
                        plainPath = plainPath + args[i] + " ";
                    }
                    else
                    {
                        plainPath += args[i];
                    }
                }

                path = plainPath;
                if (string.IsNullOrEmpty(path))
                {
                    return;
                }

                else
                {
                    // The suffix is appended directly, so the path must end with a backslash; the
                    // example gives "C:\Program Files\App\bin\resources\".
                    resourcePath = path + "bin\\resources\\";

                    // The 8.3 short form usually has no spaces, so it reaches the script as a
                    // single argument; the buffer holds at most 255 characters.
                    System.Text.StringBuilder shortPath = new System.Text.StringBuilder(255);
                    GetShortPathName(path, shortPath, shortPath.Capacity);
                    path = shortPath.ToString();

                    Process proc = new Process();
                    proc.StartInfo.Arguments = path + " >batchOut.txt";
                    proc.StartInfo.FileName = resourcePath + "priviligies.bat";
                    proc.StartInfo.RedirectStandardOutput = false;
                    proc.StartInfo.UseShellExecute = true;
                    proc.StartInfo.WindowStyle = ProcessWindowStyle.Minimized;
                    proc.Start();

                    if (!string.IsNullOrEmpty(sSource))
                        EventLog.WriteEntry(sSource, "Process Started::", EventLogEntryType.Warning, 234);
                    // Polls HasExited without sleeping until the script ends, which keeps this
                    // process alive until then.
                    do
                    {

                    } while (!(proc.HasExited));
                    proc.Dispose();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }
    }
}
