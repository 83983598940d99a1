using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using LicenseServer;
using Microsoft.AspNetCore.Builder;

namespace Alachisoft.NCache.Tests.Licensing
{
    /// <summary>
    /// Runs the licensing-service stand-in on a free local port, and NActivate as its own process with
    /// a fresh install folder (NCACHE_INSTALL_DIR) and the services host (NCACHE_SERVICES_HOST) set to
    /// the stand-in, so no setting of this test process is touched.
    /// </summary>
    public sealed class LicenseServerFixture : IDisposable
    {
        private readonly WebApplication _app;

        public string Url { get; }

        public LicenseServerFixture()
        {
            _app = LicenseServerHost.Build(new[] { "--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default", "Warning" });
            _app.StartAsync().GetAwaiter().GetResult();
            Url = _app.Urls.First();
        }

        public void Dispose()
        {
            _app.StopAsync().GetAwaiter().GetResult();
        }

        /// <summary>An install folder whose registration record names an installed product, with the given stored auth code.</summary>
        public static string NewInstallDir(bool withProduct = true, string authCode = null)
        {
            string dir = Path.Combine(Path.GetTempPath(), "nactivate-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(dir, "config"));
            if (withProduct)
            {
                File.WriteAllText(Path.Combine(dir, "config", "registration.xml"),
                    "<?xml version=\"1.0\"?><LicenseProperties><UserInfo><Email>ops@example.com</Email>" +
                    (authCode == null ? "" : "<AuthCode>" + authCode + "</AuthCode>") +
                    "</UserInfo><Product><ProductName>Cache Server</ProductName><Edition>Enterprise</Edition>" +
                    "<Version>5.3.0</Version><VersionId>1</VersionId><InstallType>Enterprise</InstallType></Product></LicenseProperties>");
            }
            return dir;
        }

        /// <summary>Runs NActivate with the arguments; returns its exit code and what it wrote to stdout and stderr.</summary>
        public (int ExitCode, string Output) RunNActivate(string installDir, params string[] args)
        {
            var start = new ProcessStartInfo("dotnet")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                WorkingDirectory = installDir
            };
            start.ArgumentList.Add("exec");
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "NActivate.dll"));
            foreach (string arg in args)
                start.ArgumentList.Add(arg);
            start.Environment["NCACHE_INSTALL_DIR"] = installDir;
            start.Environment["NCACHE_SERVICES_HOST"] = Url;
            start.Environment["NCACHE_CLOUD_HOST"] = Url;
            start.Environment.Remove("KUBERNETES_SERVICE_HOST");
            start.Environment.Remove("NCACHE_CLOUD_METADATA_HOST");

            using (Process process = Process.Start(start))
            {
                var stderr = process.StandardError.ReadToEndAsync();
                string stdout = process.StandardOutput.ReadToEnd();
                if (!process.WaitForExit(60000))
                {
                    process.Kill(true);
                    throw new TimeoutException("NActivate did not finish.");
                }
                return (process.ExitCode, stdout + stderr.Result);
            }
        }
    }
}
