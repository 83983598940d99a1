using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace Alachisoft.NCache.Tests.Monitor
{
    /// <summary>
    /// The monitor's CSV statistics logger, which exists only in the net48 build of 002: a C# script
    /// run by Mono's csharp shell drives it, and the file it wrote is checked here.
    /// </summary>
    public class CsvStatsLoggerTests
    {
        private const string Script = @"
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
var asm = Assembly.LoadFrom(System.Environment.GetEnvironmentVariable(""MONITOR_DLL""));
var infoType = asm.GetType(""Alachisoft.NCMonitor.Components.Model.StatsLogging.CounterInfo"");
var info = System.Activator.CreateInstance(infoType);
infoType.GetProperty(""Node"").SetValue(info, ""n1"");
infoType.GetProperty(""Instance"").SetValue(info, ""NCache"");
infoType.GetProperty(""CounterName"").SetValue(info, ""Count"");
var infos = (IList)System.Activator.CreateInstance(typeof(List<>).MakeGenericType(infoType));
infos.Add(info);
var loggerType = asm.GetType(""Alachisoft.NCMonitor.Components.Model.StatsLogging.CSVStatsLogger"");
var logger = System.Activator.CreateInstance(loggerType);
loggerType.GetMethod(""Initialize"").Invoke(logger, new object[] { ""orders"", infos, null });
loggerType.GetMethod(""LogStats"").Invoke(logger, new object[] { System.DateTime.Now, new Dictionary<string, double> { { ""a"", 3 }, { ""b"", 7 } }, ""n1"" });
loggerType.GetMethod(""LogStats"").Invoke(logger, new object[] { System.DateTime.Now, new Dictionary<string, double> { { ""a"", 4 }, { ""b"", 8 } }, ""n1"" });
loggerType.GetMethod(""Stop"").Invoke(logger, null);
";

        /// <summary>A header naming each counter, then one timestamped, quoted row per LogStats call.</summary>
        [Fact]
        public void WritesAHeaderAndTheRowsItReceives()
        {
            string dir = Path.Combine(Path.GetTempPath(), "ncmonitor-csv-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string script = Path.Combine(dir, "log.cs");
            File.WriteAllText(script, Script);
            RunScript(dir, script);

            // The logger joins its path with backslashes, so on Linux the whole path is one file name.
            string file = Directory.GetFiles(dir).Single(f => f.EndsWith("_n1.csv"));
            string[] lines = File.ReadAllLines(file).Where(l => l.Length > 0).ToArray();
            Assert.StartsWith("\"(PDH-CSV 4.0)", lines[0]);
            Assert.EndsWith(",\"\\\\n1\\NCache(orders)\\Count\"", lines[0]);
            Assert.Equal(3, lines.Length);
            Assert.Matches("^\"\\d\\d/\\d\\d/\\d{4} \\d\\d:\\d\\d:\\d\\d\\.\\d{3}\",\"3\",\"7\"$", lines[1]);
            Assert.EndsWith(",\"4\",\"8\"", lines[2]);
            Directory.Delete(dir, true);
        }

        /// <summary>Runs the C# script under Mono's csharp in the folder, with the monitor's assembly and an install folder of its own.</summary>
        private static void RunScript(string dir, string script)
        {
            var start = new ProcessStartInfo("csharp") { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, WorkingDirectory = dir };
            start.ArgumentList.Add(script);
            start.Environment["MONITOR_DLL"] = FindMonitorAssembly();
            start.Environment["NCACHE_INSTALL_DIR"] = Path.Combine(dir, "install");
            using (Process process = Process.Start(start))
            {
                string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
                Assert.True(process.WaitForExit(60000), "the script did not end");
                Assert.True(process.ExitCode == 0, output);
            }
        }

        /// <summary>Logging stopped and started again writes the new rows to a new file with its own header.</summary>
        [Fact]
        public void LoggingStartedAgainAfterStopWritesANewFile()
        {
            string dir = Path.Combine(Path.GetTempPath(), "ncmonitor-csv-restart-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string script = Path.Combine(dir, "restart.cs");
            File.WriteAllText(script, Script + @"
System.Threading.Thread.Sleep(50);
loggerType.GetMethod(""LogStats"").Invoke(logger, new object[] { System.DateTime.Now, new Dictionary<string, double> { { ""a"", 5 }, { ""b"", 9 } }, ""n1"" });
loggerType.GetMethod(""Stop"").Invoke(logger, null);
");
            RunScript(dir, script);

            string[][] files = Directory.GetFiles(dir).Where(f => f.EndsWith("_n1.csv")).OrderBy(f => f)
                .Select(f => File.ReadAllLines(f).Where(l => l.Length > 0).ToArray()).ToArray();
            Assert.Equal(2, files.Length);
            string[] second = files.Single(lines => lines.Length == 2);
            Assert.StartsWith("\"(PDH-CSV 4.0)", second[0]);
            Assert.EndsWith(",\"5\",\"9\"", second[1]);
            Directory.Delete(dir, true);
        }

        /// <summary>The net48 build of 002 (the monitor's, beside NCMonitor.exe or in the part's bin folder).</summary>
        private static string FindMonitorAssembly()
        {
            for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
            {
                foreach (string candidate in new[] { Path.Combine(dir.FullName, "NCMonitor"), Path.Combine(dir.FullName, "Alachisoft.NCMonitor.Components", "bin"), Path.Combine(dir.FullName, "Alachisoft.NCMonitor.Components") })
                {
                    FileInfo dll = Directory.Exists(candidate)
                        ? new DirectoryInfo(candidate).GetFiles("Alachisoft.NCMonitor.Components.dll", SearchOption.AllDirectories)
                            .Where(f => f.DirectoryName.Contains("net48") || File.Exists(Path.Combine(f.DirectoryName, "NCMonitor.exe")))
                            .OrderByDescending(f => f.LastWriteTimeUtc).FirstOrDefault()
                        : null;
                    if (dll != null)
                        return dll.FullName;
                }
            }
            throw new FileNotFoundException("The net48 build of 002 is missing: build Alachisoft.NCMonitor.Components/Host/NCMonitor.csproj first.");
        }
    }
}
