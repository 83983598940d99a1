/*
 * Runs one external child process per instance: PowerShell scripts for cache configuration,
 * building and SDK checks, or a sample started as java -jar or dotnet. Standard input, output and
 * error are redirected and wired to SignalR-backed streams tagged with the client, connection and
 * web process ids. Every run goes through StartProcessInternal, which blocks until the process
 * exits or its TTL ends and then kills the process tree. While a run is active the instance
 * listens on ConsoleHub.KillProcess, so a stop request or disconnect for its connection id ends
 * it. The _process field is replaced on each run, so an SDK check's process is overwritten by the
 * run that follows it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Configuration;
using System.Diagnostics;
using WebConsole;

using Alachisoft.NCache.Playground.API.Hubs;
using Alachisoft.NCache.Playground.API.Interfaces;
using Alachisoft.NCache.Playground.API.Streams;

namespace Alachisoft.NCache.Playground.API.Processes
{
    public class ExecutableProcess
    {
        private string _processPath;
        private string _connection;
        private string _url;
        private string _client;
        private string _webConsoleId;
        private string _sampleLang;
        private ILoggerInterface _logger;
        private Process _process;
        private IConfiguration _configuration;
        /// <summary>
        /// In seconds; 0 waits without any time limit.
        /// </summary>
        private int _processTTL;

        /// <summary>
        /// "pwsh" on non-Windows platforms; the constructor switches it to powershell.exe on
        /// Windows.
        /// </summary>
        private string _powershell = "pwsh";

        public ExecutableProcess(string processPath, string signalrUrl, string clientId, string connectionId, string webProcessId, string sampleLang, ILoggerInterface logger, IConfiguration configuration, int processTTL = 0)
        {
            _process = new Process();
            _client = clientId;
            _processPath = processPath;
            _url = signalrUrl;
            _connection = connectionId;
            _webConsoleId = webProcessId;
            _logger = logger;
            _sampleLang = sampleLang;
            _processTTL = processTTL;
            _configuration = configuration;
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                _powershell = "powershell.exe";
            }
        }

        public bool RunConfigurationScript(string cacheName, string directory, string configPath, string servers)
        {
            // Each key is added with its value right after it, so the script receives pairs such
            // as "-cache <name>". ArgumentList keeps each entry as a single argument, even one
            // that contains spaces.
            IDictionary<string, string> config = new Dictionary<string, string>
            {
                {"-ExecutionPolicy", "Bypass"},
                {"-File", _processPath},
                {"-cache", cacheName},
                {"-directory", directory},
                {"-config", configPath},
                {"-servers", servers}
            };

            var info = GetInfo(_powershell);
            foreach (string key in config.Keys)
            {
                info.ArgumentList.Add(key);
                info.ArgumentList.Add(config[key]);
            }
            StartProcessInternal(info);
            // The process has already exited here, because StartProcessInternal waits for it; only
            // exit code 0 counts as success.
            if (_process.ExitCode == 0)
            {
                return true;
            }
            return false;

        }

        /// <summary>
        /// The console is overridden and the kill callback subscribed before the process starts, so
        /// output relaying and stop requests are in place for the whole run; Kill removes the
        /// subscription.
        /// </summary>
        private void StartProcessInternal(ProcessStartInfo info)
        {
            OverrideConsole();
            ConsoleHub.KillProcess += KillProcessCallback; 
            _process = Process.Start(info);
            _logger.LogInformation($"Execution for {_processPath} has been started with process ID {_process.Id} with TTL: {_processTTL} seconds");
            if (_process != null)
            {
                new OutputStream().RegisterWriteLineEvent(ref _process, _client, _connection, _webConsoleId);
                new InputStream().RegisterInputStream(_process, _client, _connection, _webConsoleId);
                // A TTL of 30 becomes WaitForExit(30000) milliseconds; once the wait ends, Kill
                // stops whatever is still running.
                if (_processTTL != 0)
                {
                    _process.WaitForExit(_processTTL * 1000);
                }
                else
                {
                    _process.WaitForExit();
                }
                // Called after a normal exit too, which unsubscribes the callback and removes the
                // client queue. The unbounded wait that follows lets ExitCode be read after a
                // forced kill.
                Kill();
                _process.WaitForExit();
            }
        }

        public bool RunBuildScript(string project)
        {
            IDictionary<string, string> configArgs = new Dictionary<string, string>
            {
                {"-ExecutionPolicy", "Bypass"},
                {"-File", _processPath},
                {"-project", project}
            };

            var info = GetInfo(_powershell);
            foreach (string key in configArgs.Keys)
            {
                info.ArgumentList.Add(key);
                info.ArgumentList.Add(configArgs[key]);
            }

            // Only dotnet builds run an SDK check first; any other language goes straight to the
            // build script.
            if (_sampleLang.ToLower().Equals("dotnet"))
            {
                // A failed check returns false without starting the build script.
                if (!ValidateSdk(_configuration["VERIFY_DOTNET"])) return false;
            }

            StartProcessInternal(info);
            if (_process.ExitCode != 0)
            {
                return false;
            }
            return true;
        }
        /// <summary>
        /// Replaces the executable with java and adds "-jar" with the jar path, then the second
        /// pair, each entry as its own argument.
        /// </summary>
        public void SetJavaArgs(ref ProcessStartInfo info)
        {
            IDictionary<string, string> config = new Dictionary<string, string>
            {
                {"-jar", _processPath},
                {"--illegal-access", "deny"}
            };

            foreach (string key in config.Keys)
            {
                info.ArgumentList.Add(key);
                info.ArgumentList.Add(config[key]);
            }
            info.FileName = "java";
        }
        private bool ValidateSdk(string filePath)
        {
            // An unset JAVA_HOME comes back as null and is turned into "", so "-env" is always
            // followed by a value.
            string env = !String.IsNullOrEmpty(Environment.GetEnvironmentVariable("JAVA_HOME")) ? Environment.GetEnvironmentVariable("JAVA_HOME") : "";
            IDictionary<string, string> configArgs = new Dictionary<string, string>
            {
                {"-ExecutionPolicy", "Bypass"},
                {"-File", filePath},
                {"-env", env }
            };

            var info = GetInfo(_powershell);
            foreach (string key in configArgs.Keys)
            {
                info.ArgumentList.Add(key);
                info.ArgumentList.Add(configArgs[key]);
            }
            // The check runs through StartProcessInternal like any other run, so its output
            // reaches the same client and it is bound by the same TTL.
            StartProcessInternal(info);
            if (_process.ExitCode != 0)
            {
                return false;
            }
            return true;

        }

        public void SetDotnetArgs(ref ProcessStartInfo info)
        {
            // The path is quoted so a path with spaces stays one argument. Arguments and
            // ArgumentList must not both be filled, and this route only fills Arguments.
            info.Arguments = $"\"{_processPath}\"";
            info.FileName = $"dotnet";
        }
        /// <summary>
        /// Languages other than java and dotnet run the process path directly, with no SDK check.
        /// </summary>
        public void Start()
        {
            var info = GetInfo(_processPath);
            if (_sampleLang.ToLower().Equals("java"))
            {
                // A failed check returns without starting the sample and without raising an error.
                if (!ValidateSdk(_configuration["VERIFY_JAVA"])) return;
                SetJavaArgs(ref info);
            }
            else if (_sampleLang.ToLower().Equals("dotnet"))
            {
                if (!ValidateSdk(_configuration["VERIFY_DOTNET"])) return;
                SetDotnetArgs(ref info);
            }
            
            StartProcessInternal(info);
        }

        private ProcessStartInfo GetInfo(string file)
        {
            // Redirecting all three streams needs UseShellExecute to be false, which is the
            // default on .NET Core.
            return new ProcessStartInfo
            {
                FileName = file,
                RedirectStandardOutput = true,
                RedirectStandardInput = true,
                RedirectStandardError = true,
                StandardErrorEncoding = System.Text.Encoding.UTF8,
                StandardOutputEncoding = System.Text.Encoding.UTF8
            };
        }

        private void KillProcessCallback(string connection)
        {
            // Every subscribed instance receives every id, so only the instance whose connection
            // matches reacts.
            if (connection.Equals(_connection))
                Kill(" on user requrest!");
        }

        /// <summary>
        /// Kill(true) ends the whole process tree, e.g. the PowerShell host and anything it
        /// launched. Removing a handler that is not subscribed does nothing, and an exited process
        /// is skipped, so a second call only repeats the log entry and the queue removal.
        /// </summary>
        public void Kill(string reason = null)
        {
            ConsoleHub.KillProcess -= KillProcessCallback;
            _logger.LogWarning("Killing process " + _processPath + " " + reason);
            if (_process != null && !_process.HasExited)
                _process.Kill(true);
            RemoveClient();
        }

        private void OverrideConsole()
        {
            // UseWebCosnole runs only while SignalRConsole._alreadyConfigured is false; later
            // instances skip it.
            if (!SignalRConsole._alreadyConfigured)
            {
                _logger.LogInformation("Trying to override console input/output Stream.....");
                new SignalRConsole(_url).UseWebCosnole();
                _logger.LogInformation("Input/Ouput streams of console has been overrided successfuly. Streams will be redirected using SignalR at " + _url);
            }
        }
        private void RemoveClient()
        {
            // A fresh SignalRConsole for the same URL is created just to remove this client's
            // queue.
            SignalRConsole sConsole = new SignalRConsole(_url);
            sConsole.RemoveClientQueue(_client);
        }
    }
}
