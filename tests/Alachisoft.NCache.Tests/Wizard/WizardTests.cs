/*
 * Runs the activation wizard under a virtual X server and checks that its first page appears. A
 * custom fact attribute skips the test unless mono, xvfb-run and xdotool are found on PATH. The
 * test starts xvfb-run with a shell script that launches the wizard under Mono, polls for the
 * first option's window, prints "opened" and kills the wizard. FindWizard supplies the executable
 * path by walking up from the test output folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Alachisoft.NCache.Tests.Licensing;
using Xunit;

namespace Alachisoft.NCache.Tests.Wizard
{
    /// <summary>Runs only where Mono, Xvfb and xdotool are installed; skips with a message elsewhere.</summary>
    public sealed class XvfbFactAttribute : FactAttribute
    {
        public XvfbFactAttribute()
        {
            // Each tool is looked for in every PATH directory split on ':', and the first tool not
            // found names the skip reason.
            string missing = new[] { "mono", "xvfb-run", "xdotool" }.FirstOrDefault(tool =>
                !(Environment.GetEnvironmentVariable("PATH") ?? "").Split(':').Any(dir => File.Exists(Path.Combine(dir, tool))));
            if (missing != null)
                Skip = missing + " is not installed (apt-get install mono-complete xvfb xauth xdotool)";
        }
    }

    public class WizardTests
    {
        /// <summary>
        /// The wizard starts under its own X server, and the first page's first option comes up as a
        /// window; then the wizard is ended.
        /// </summary>
        [XvfbFact]
        public void FirstPageOpensUnderXvfb()
        {
            string installDir = LicenseServerFixture.NewInstallDir();
            // "$0" is the wizard path given after the script; the loop polls 120 times at
            // half-second steps, about 60 seconds, and exits 1 early if kill -0 shows the wizard
            // has ended.
            const string script = "mono \"$0\" & pid=$!; for i in $(seq 120); do " +
                "if xdotool search --name 'Activate with License Key' >/dev/null; then echo opened; kill $pid; exit 0; fi; " +
                "kill -0 $pid 2>/dev/null || exit 1; sleep 0.5; done; kill $pid; exit 1";
            var start = new ProcessStartInfo("xvfb-run") { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, WorkingDirectory = installDir };
            foreach (string arg in new[] { "-a", "sh", "-c", script, FindWizard() })
                start.ArgumentList.Add(arg);
            start.Environment["NCACHE_INSTALL_DIR"] = installDir;

            using (Process process = Process.Start(start))
            {
                // Stderr is read asynchronously while stdout is read to the end, so neither pipe
                // can fill and stall the child.
                var stderr = process.StandardError.ReadToEndAsync();
                string stdout = process.StandardOutput.ReadToEnd();
                // The 120-second limit leaves room for the script's roughly 60-second poll.
                Assert.True(process.WaitForExit(120000), "the wizard did not end");
                Assert.True(stdout.Contains("opened"), "no first page: " + stdout + stderr.Result);
            }
        }

        /// <summary>The built wizard: beside this build's output (artifacts layout) or in the part's bin folder.</summary>
        private static string FindWizard()
        {
            for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
            {
                foreach (string candidate in new[] { Path.Combine(dir.FullName, "NActivateWizard", "bin"), Path.Combine(dir.FullName, "NActivateWizard") })
                {
                    // When several builds exist, the most recently written executable wins.
                    FileInfo exe = Directory.Exists(candidate)
                        ? new DirectoryInfo(candidate).GetFiles("NActivateWizard.exe", SearchOption.AllDirectories).OrderByDescending(f => f.LastWriteTimeUtc).FirstOrDefault()
                        : null;
                    if (exe != null)
                        return exe.FullName;
                }
            }
            throw new FileNotFoundException("NActivateWizard.exe is not built: build NActivateWizard/NActivateWizard.csproj first.");
        }
    }
}
