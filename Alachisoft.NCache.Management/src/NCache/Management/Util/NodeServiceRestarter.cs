using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading;
using Alachisoft.NCache.Caching.CacheLoader;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.CacheLoader.Interfaces;
using Alachisoft.NCache.Common.Config;
using Alachisoft.NCache.Common.Logger;
using Alachisoft.NCache.Common.RPCFramework;
using Alachisoft.NCache.Common.Util;
using Alachisoft.NCache.Licensing.RegistryUtil;
using Alachisoft.NCache.Management.RPC;
using Alachisoft.NCache.Runtime.Exceptions;

namespace Alachisoft.NCache.Management.Util
{
    /// <summary>
    /// Restarts the NCache Bridge Service or the NCache Execution Service on this node so that a
    /// changed TLS configuration takes effect.
    ///
    /// <para>
    /// If the service is not running on this node it is not started, and the caller is told so.
    /// If it does not accept connections again within the timeout, the restart is reported as
    /// failed rather than as applied.
    /// </para>
    /// </summary>
    public static class NodeServiceRestarter 
    {
        /// <summary>
        /// Display names appear in messages. Windows service names are used with ServiceControl.
        /// Linux daemon names are matched by pgrep/pkill -f against full command lines.
        /// </summary>
        private const string EventSource = "NCache";
        private const string BridgeDisplayName = "NCache Bridge Service";
        private const string ExecutionDisplayName = "NCache Execution Service";
        private const string BridgeWindowsService = "NBridgeSvc";
        private const string ExecutionWindowsService = "NCExecutionSvc";
        private const string BridgeLinuxDaemon = "Alachisoft.NCache.BridgeDaemon";
        private const string ExecutionLinuxDaemon = "Alachisoft.NCache.LoaderDaemon";

        /// <summary>
        /// How long to wait for the old process to stop.
        /// </summary>
        private static readonly TimeSpan ServiceStopTimeout = TimeSpan.FromSeconds(25);

        /// <summary>
        /// How long to wait for the Windows service to start again.
        /// </summary>
        private static readonly TimeSpan ServiceStartTimeout = TimeSpan.FromSeconds(25);

        /// <summary>
        /// How long to wait for the new process to start accepting connections.
        /// </summary>
        private static readonly TimeSpan ServiceReconnectTimeout = TimeSpan.FromSeconds(25);

        /// <summary>
        /// Pause between reconnect attempts, so up to about 13 attempts fit in the 25-second
        /// reconnect window.
        /// </summary>
        private static readonly TimeSpan RetryInterval = TimeSpan.FromSeconds(2);

        /// <summary>
        /// One restart at a time.
        /// </summary>
        private static readonly object @s_sync = new object();

        /// <summary>
        /// Option passed to waitpid so that reaping never blocks.
        /// </summary>
        private const int WNOHANG = 1;

        /// <summary>
        /// libc's <c>waitpid</c>, used to reap an exited process that was left as a zombie.
        /// </summary>
        [DllImport("libc.so.6", SetLastError = true)]
        static extern int waitpid(int pid, out int status, int options);

        /// <summary>
        /// Restarts the bridge service on this node. Hands back a message describing the outcome,
        /// including the case where the service is not running here at all; that is not a failure, it
        /// is the answer.
        /// </summary>
        public static string RestartBridgeService(CacheServer cacheServer)
        {
            return RestartService(BridgeDisplayName,
                BridgeWindowsService,
                BridgeLinuxDaemon,
                () => ConnectToBridgeService(cacheServer));
        }

        /// <summary>
        /// Restarts the execution service on this node. Same contract as <see cref="RestartBridgeService"/>.
        /// </summary>
        public static string RestartExecutionService()
        {
            return RestartService(ExecutionDisplayName,
                ExecutionWindowsService,
                ExecutionLinuxDaemon,
                ConnectToExecutionService);
        }

        /// <summary>
        /// Stops the service's process by whatever means applies on this node, and starts it again.
        /// </summary>
        private static string RestartService(string displayName, string windowsService, string linuxDaemon,
            Func<RemoteServerBase> connect)
        {
            // Holds the lock for the whole restart, including reconnect waits that can last up to
            // about 50 seconds, so concurrent callers queue behind it.
            lock (s_sync)
            {
                // This probe decides whether the service runs on this node. It happens before the
                // restartability check, so a service that is not running never produces a systemd
                // or container error.
                RemoteServerBase connection = connect();
                if (connection == null)
                {
                    // Not a failure: the caller is told which service is not running on this node.
                    string notRunningMessage = displayName + " is not running on this node; it was not restarted.";
                    LogEvent(notRunningMessage, EventLogEntryType.Information, 3);
                    return notRunningMessage;
                }

                // The probe connection is released before stopping, so it does not hold the old
                // process's channel.
                Dispose(connection);

                // Throws before anything is stopped, so an unrestartable node is left running.
                EnsureServiceCanBeRestarted(displayName);

                LogEvent("Restarting the " + displayName + " to apply the TLS configuration.", EventLogEntryType.Information, 3);

                try
                {
                    if (IsContainerInstallation())
                    {
                        RestartContainerProcess(linuxDaemon);
                    }
                    else if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                    {
                        using (Alachisoft.NCache.Common.ServiceControl control = new Alachisoft.NCache.Common.ServiceControl(".", windowsService))
                        {
                            // On Windows the service is stopped and then started by name, each
                            // with its own 25-second timeout.
                            control.WaitForStop(ServiceStopTimeout);
                            control.WaitForStart(ServiceStartTimeout);
                        }
                    }
                    else
                    {
                        // The PIDs are captured before pkill so that the wait can follow exactly
                        // the processes that were signalled.
                        List<int> oldProcesses = FindLinuxProcesses(linuxDaemon);

                        // SIGTERM lets the service shut down cleanly; systemd brings it back.
                        RunLinuxCommand("pkill", "-TERM -f " + linuxDaemon);

                        // This does not start anything. It relies on systemd to respawn the
                        // service, which EnsureServiceCanBeRestarted requires.
                        WaitForExit(oldProcesses, ServiceStopTimeout);
                    }
                }
                catch (Exception ex)
                {
                    string failureMessage = displayName + " could not be restarted: " + ex.Message;
                    LogEvent(failureMessage, EventLogEntryType.Error, 1);
                    // ex.Message is embedded after "could not be restarted: ", which is why the
                    // container helpers phrase their messages as "its process ...".
                    throw new ManagementException(failureMessage + " Restart it manually to apply the TLS configuration.");
                }

                // The service took the listener down, so a connection that now succeeds is the new
                // process. A failure means it is still down – it is slow, or it did not come back.
                DateTime reconnectDeadline = DateTime.UtcNow + ServiceReconnectTimeout;
                while (DateTime.UtcNow < reconnectDeadline)
                {
                    RemoteServerBase reconnection = connect();
                    if (reconnection != null)
                    {
                        Dispose(reconnection);

                        string appliedMessage = displayName + " restarted.";
                        LogEvent(appliedMessage, EventLogEntryType.Information, 3);
                        return appliedMessage;
                    }

                    Thread.Sleep(RetryInterval);
                }

                // Not reported as success: the operator needs to know the node was left out.
                string timeoutMessage = displayName + " was restarted but is not accepting connections yet.";
                LogEvent(timeoutMessage, EventLogEntryType.Warning, 2);
                throw new ManagementException(timeoutMessage + " Check that it is running.");
            }
        }

        /// <summary>
        /// Fails before stopping anything if nothing on this node would bring the service back:
        /// on Windows the service is started again by name, on Linux only systemd restarts it, and
        /// a Linux container process is started again from here.
        /// </summary>
        private static void EnsureServiceCanBeRestarted(string displayName)
        {
            if (IsContainerInstallation())
            {
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                {
                    return;
                }

                throw new ManagementException("NCache runs in a container, so the " + displayName + " cannot be restarted from here. Restart the container to apply the TLS configuration.");
            }

            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                // Starting a Windows service by name works no matter how the installation is laid out.
                return;
            }

            // systemd sets INVOCATION_ID for the processes it starts, so its presence shows that
            // this process runs under systemd.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux)
                && !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("INVOCATION_ID")))
            {
                return;
            }

            throw new ManagementException("NCache is not managed by systemd on this node, so the " + displayName + " cannot be restarted automatically. Restart it manually to apply the TLS configuration.");
        }

        /// <summary>
        /// True when NCache is installed as a Docker image.
        /// </summary>
        private static bool IsContainerInstallation()
        {
            // Both "docker-image" and "docker" count, compared case-insensitively.
            string installType = RegUtil.GetInstallType();

            return string.Equals(installType, "docker-image", StringComparison.OrdinalIgnoreCase)
                || string.Equals(installType, "docker", StringComparison.OrdinalIgnoreCase);
        }

        private static RemoteServerBase ConnectToBridgeService(CacheServer cacheServer)
        {
            // Which interface the service binds, and which port its management channel listens on,
            // are read from the service's configuration, falling back to the defaults if they are
            // not set.
            string bindIp = null;
            // Default port, used when the configuration has no positive integer ManagementPort.
            int port = BridgeConfigurationManager.NCacheTcpPort;

            try
            {
                NCacheServiceConfig configuration = ServiceConfiguration.GetConfiguration(
                    "Alachisoft.NCache.BridgeService.dll",
                    "Alachisoft.NCache.BridgeDaemon.dll", "bridge");

                if (configuration != null && configuration.AppSettings != null)
                {
                    string configuredIp;
                    // Only a value that parses as an IP address is used. Surrounding whitespace is
                    // trimmed and the address is normalised through ToString.
                    if (configuration.AppSettings.TryGetValue("NBridgeServer.BindToIP", out configuredIp)
                        && configuredIp != null
                        && IPAddress.TryParse(configuredIp.Trim(), out IPAddress parsedIp))
                    {
                        bindIp = parsedIp.ToString();
                    }

                    string configuredPortValue;
                    int configuredPort;
                    if (configuration.AppSettings.TryGetValue("NBridgeServer.ManagementPort", out configuredPortValue)
                        && int.TryParse(configuredPortValue, out configuredPort)
                        && configuredPort > 0)
                    {
                        port = configuredPort;
                    }
                }
            }
            catch (Exception)
            {
                // Fall through to the defaults rather than fail the restart before it has begun.
            }

            // Otherwise use the node's cluster address, or loopback if it has none.
            if (string.IsNullOrEmpty(bindIp))
            {
                // Bind address in order of preference: the configured BindToIP, then the node's
                // cluster IP, then loopback.
                bindIp = string.IsNullOrEmpty(cacheServer.ClusterIP) ? IPAddress.Loopback.ToString() : cacheServer.ClusterIP;
            }

            RemoteBridgeServer connection = null;
            try
            {
                connection = new RemoteBridgeServer(bindIp, port);
                // Any exception during connect or Initialize means "not reachable", and a partly
                // built connection is disposed.
                connection.Initialize(null, null, null);
                return connection;
            }
            catch (Exception)
            {
                // Treated as "not running here": the caller reports that instead of failing.
                Dispose(connection);
                return null;
            }
        }

        /// <summary>
        /// Connects to the execution service through its loader server on the loopback address.
        /// </summary>
        private static RemoteServerBase ConnectToExecutionService()
        {
            RemoteLoaderServer loaderServer = null;
            try
            {
                // The loader port comes from service configuration, and the host is always
                // loopback.
                loaderServer = new RemoteLoaderServer(IPAddress.Loopback.ToString(), ServiceConfiguration.GetLoaderServicePort);
                ((ILoaderServer)loaderServer).Initialize(null, null);
                return loaderServer;
            }
            catch (Exception)
            {
                Dispose(loaderServer);
                return null;
            }
        }

        /// <summary>
        /// Kills the running container process and starts the same executable again with the same
        /// arguments and working directory.
        /// </summary>
        private static void RestartContainerProcess(string daemon)
        {
            // The command line and working directory come from the first matching PID only. All
            // matching PIDs are signalled.
            List<int> oldProcessIds = FindLinuxProcesses(daemon);
            if (oldProcessIds.Count == 0)
            {
                throw new InvalidOperationException("its process was not found.");
            }

            string[] commandLine = ReadCommandLine(oldProcessIds[0]);
            if (commandLine.Length == 0)
            {
                throw new InvalidOperationException("its command line could not be read.");
            }

            string workingDirectory = ReadWorkingDirectory(oldProcessIds[0]);
            string pids = string.Join(" ", oldProcessIds);

            // SIGTERM first. SIGKILL is sent only if the processes remain after 25 seconds,
            // followed by a further 5-second wait.
            RunLinuxCommand("kill", "-TERM " + pids);
            if (!WaitForContainerProcessesToExit(oldProcessIds, ServiceStopTimeout))
            {
                RunLinuxCommand("kill", "-KILL " + pids);
                if (!WaitForContainerProcessesToExit(oldProcessIds, TimeSpan.FromSeconds(5)))
                {
                    throw new InvalidOperationException("its process did not stop.");
                }
            }

            // commandLine[0] is the executable and the rest is re-quoted by JoinArguments.
            ProcessStartInfo startInfo = new ProcessStartInfo(commandLine[0], JoinArguments(commandLine))
            {
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            // If the working directory is unreadable or gone, the new process inherits this
            // process's directory.
            if (!string.IsNullOrEmpty(workingDirectory) && Directory.Exists(workingDirectory))
            {
                startInfo.WorkingDirectory = workingDirectory;
            }

            using (Process started = Process.Start(startInfo))
            {
                if (started == null) throw new InvalidOperationException("it could not be started again.");
                // The process keeps running after its handle is released.
            }
        }

        private static string[] ReadCommandLine(int processId)
        {
            try
            {
                // /proc cmdline separates arguments with NUL bytes. Empty entries are dropped, so
                // an empty argument in the original command is lost. Read failure returns an empty
                // array, which the caller rejects.
                return File.ReadAllText("/proc/" + processId + "/cmdline")
                    .Split(new char[] { '\0' }, StringSplitOptions.RemoveEmptyEntries);
            }
            catch (Exception)
            {
                return new string[0];
            }
        }

        private static string ReadWorkingDirectory(int processId)
        {
            try
            {
                // readlink resolves the /proc cwd symlink. Any failure gives null.
                ProcessStartInfo startInfo = new ProcessStartInfo("readlink", "/proc/" + processId + "/cwd")
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardOutput = true
                };

                using (Process process = Process.Start(startInfo))
                {
                    if (process == null)
                    {
                        return null;
                    }

                    string output = process.StandardOutput.ReadToEnd();
                    process.WaitForExit();
                    return output.Trim();
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static string JoinArguments(string[] commandLine)
        {
            List<string> arguments = new List<string>();
            for (int i = 1; i < commandLine.Length; i++)
            {
                string argument = commandLine[i];
                // Arguments containing a space, a tab or a quote are wrapped in quotes, with inner
                // quotes escaped as \". Example: a"b becomes "a\"b".
                if (argument.IndexOfAny(new char[] { ' ', '\t', '"' }) >= 0)
                {
                    argument = "\"" + argument.Replace("\"", "\\\"") + "\"";
                }

                arguments.Add(argument);
            }

            return string.Join(" ", arguments);
        }

        private static bool WaitForContainerProcessesToExit(List<int> processIds, TimeSpan timeout)
        {
            // A process can remain as a zombie after SIGTERM because nothing reaps it. That is
            // "killed", not "still running", and must not make the service appear stuck.
            DateTime deadline = DateTime.UtcNow + timeout;
            while (true)
            {
                bool allExited = true;
                foreach (int processId in processIds)
                {
                    if (!HasLinuxProcessExited(processId))
                    {
                        allExited = false;
                    }
                }

                if (allExited)
                {
                    return true;
                }

                if (DateTime.UtcNow >= deadline)
                {
                    return false;
                }

                Thread.Sleep(200);
            }
        }

        /// <summary>
        /// A missing /proc entry or an unparsable stat counts as exited. The state letter is taken
        /// 2 characters after the last ')' because the command name in parentheses may itself
        /// contain spaces or ')'.
        /// </summary>
        private static bool HasLinuxProcessExited(int processId)
        {
            string stat;
            try
            {
                stat = File.ReadAllText("/proc/" + processId + "/stat");
            }
            catch (Exception)
            {
                return true;
            }

            int commandEnd = stat.LastIndexOf(')');
            if (commandEnd < 0 || commandEnd + 2 >= stat.Length)
            {
                return true;
            }

            char state = stat[commandEnd + 2];
            // Z is a zombie and X is dead. A zombie is reaped if it is our child, and otherwise
            // just counted as exited.
            if (state == 'Z' || state == 'X')
            {
                ReapChild(processId);
                return true;
            }

            return false;
        }

        private static void ReapChild(int processId)
        {
            try
            {
                waitpid(processId, out _, WNOHANG);
            }
            catch (Exception)
            {
                // Best effort.
            }
        }

        private static List<int> FindLinuxProcesses(string pattern)
        {
            List<int> processIds = new List<int>();
            // pgrep -f matches the pattern anywhere in the full command line, and its output is
            // one PID per line. Lines that are not numbers are ignored.
            ProcessStartInfo startInfo = new ProcessStartInfo("pgrep", "-f " + pattern)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true
            };

            using (Process process = Process.Start(startInfo))
            {
                if (process == null)
                {
                    return processIds;
                }

                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();

                string[] lines = output.Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (string line in lines)
                {
                    int processId;
                    if (int.TryParse(line.Trim(), out processId))
                    {
                        processIds.Add(processId);
                    }
                }
            }

            return processIds;
        }

        private static void WaitForExit(List<int> processIds, TimeSpan timeout)
        {
            DateTime deadline = DateTime.UtcNow + timeout;
            foreach (int processId in processIds)
            {
                try
                {
                    using (Process process = Process.GetProcessById(processId))
                    {
                        // A single deadline is shared across all PIDs, so the total wait is
                        // bounded by the timeout rather than by the timeout for each process.
                        int remaining = (int)Math.Max(0, (deadline - DateTime.UtcNow).TotalMilliseconds);
                        process.WaitForExit(remaining);
                    }
                }
                catch (ArgumentException)
                {
                    // Already exited.
                }
            }
        }

        private static void RunLinuxCommand(string fileName, string arguments)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo(fileName, arguments)
            {
                UseShellExecute = false,
                CreateNoWindow = true
            };

            using (Process process = Process.Start(startInfo))
            {
                if (process == null)
                {
                    return;
                }

                process.WaitForExit();
            }
        }

        /// <summary>
        /// Tolerates null and swallows Dispose errors, so cleanup never masks the real outcome.
        /// </summary>
        private static void Dispose(RemoteServerBase connection)
        {
            if (connection == null)
            {
                return;
            }

            try
            {
                connection.Dispose();
            }
            catch (Exception)
            {
            }
        }

        private static void LogEvent(string message, EventLogEntryType type, short category)
        {
            string fullMessage = "NodeServiceRestarter : " + message;
            // 1054 is passed as the event ID for every message from this class.
            AppUtil.LogEvent(EventSource, fullMessage, type, category, 1054, true);
            // Errors are also written to the service log.
            if (type == EventLogEntryType.Error)
            {
                NCacheServiceLogger.LogError(fullMessage);
            }
        }
    }
}
