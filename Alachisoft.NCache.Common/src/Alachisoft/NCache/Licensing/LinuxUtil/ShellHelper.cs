using System.Diagnostics;

namespace Alachisoft.NCache.Licensing.LinuxUtil
{
    /// <summary>Runs shell commands on Linux.</summary>
    public static class ShellHelper
    {
        /// <summary>Runs the command with /bin/bash -c and returns what it wrote to standard output.</summary>
        public static string Bash(string command)
        {
            var startInfo = new ProcessStartInfo("/bin/bash")
            {
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            startInfo.ArgumentList.Add("-c");
            startInfo.ArgumentList.Add(command);

            using (Process process = Process.Start(startInfo))
            {
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }
    }
}
