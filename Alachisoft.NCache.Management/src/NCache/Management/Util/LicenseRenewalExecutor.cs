using System;
using System.Diagnostics;
using System.IO;
using Alachisoft.NCache.Common;

namespace Alachisoft.NCache.Management.Util
{
    /// <summary>
    /// Runs the licence activation program (NActivate) with a prepared command line and hands back
    /// what it printed. The program is taken from beside this assembly's process, or else from the
    /// install folder's bin.
    /// </summary>
    public class LicenseRenewalExecutor
    {
        private const string ProgramName = "NActivate.dll";
        private readonly string _arguments;

        public LicenseRenewalExecutor(string arguments)
        {
            _arguments = arguments;
        }

        /// <summary>Runs the program to its end; returns its standard output and error, trimmed.</summary>
        public string Execute()
        {
            string program = Path.Combine(AppContext.BaseDirectory, ProgramName);
            if (!File.Exists(program))
                program = Path.Combine(AppUtil.InstallDir, "bin", ProgramName);
            if (!File.Exists(program))
                throw new FileNotFoundException("The licence activation program was not found.", program);

            ProcessStartInfo start = new ProcessStartInfo("dotnet", "exec \"" + program + "\" " + _arguments)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                WorkingDirectory = AppUtil.InstallDir,
            };

            using (Process process = Process.Start(start))
            {
                var error = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return (output + error.Result).Trim();
            }
        }
    }
}
