/*
 * Runs the bridge daemon process. Main hooks assembly resolution, then Daemon reads the first
 * argument: "start" hosts an NBridgeHost in this process and blocks, while any other value
 * launches a separate bridge service process. With no arguments nothing happens and the process
 * exits.
 */
using System;
using System.Reflection;
using System.Diagnostics;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.SocketServer;
using System.Threading;
using RuntimeEnvironment = Alachisoft.NCache.Common.RuntimeEnvironment;

namespace Alachisoft.NCache.BridgeDaemon
{
    internal class NCBridgeDaemon
    {
        private static NBridgeHost _bridgehost;
        private static void Main(string[] args)
        {
            //subscribe to resolve the assembly resolution.
            System.AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(GetAssembly);
            // The resolve handler is registered before Daemon runs, so failed loads of referenced
            // assemblies while it runs go through GetAssembly.
            Daemon(args);
        }

        private static void Daemon(string[] args)
        {
            if (args.Length > 0)
            {
                if (args[0].Equals("start"))
                {
                    AppUtil.LogEvent("NCacheSvc", "NCache bridge daemon is starting..... ", EventLogEntryType.Information, 3, 1025);
                    StartBridgeDaemon();
                }
                else
                {
                    // Any other first argument is passed to a new process with "start" as its
                    // command, and this process returns without waiting for it.
                    RuntimeEnvironment.RuntimeOption command = new RuntimeEnvironment.RuntimeOption() { Command = "start", Argument = args[0] };
                    ProcessStartInfo info = RuntimeEnvironment.NCacheRuntimeEnvironment.GetEnvironment.GetBridgeServiceProcessInfo(command);
                    Process process = new Process { StartInfo = info };
                    process.Start();
                }

            }
        }
        private static void StartBridgeDaemon()
        {
            ManualResetEvent resetEvent = new ManualResetEvent(false);
            _bridgehost = new NBridgeHost();
            _bridgehost.Start();
            AppUtil.LogEvent("NCacheSvc", "NCache bridge daemon has started. ", EventLogEntryType.Information, 3, 1025);
            // Nothing here sets this local event, so the wait keeps the daemon running, and Stop
            // below runs only if the wait ends.
            resetEvent.WaitOne();

            _bridgehost.Stop();
        }
        /// <summary>
        /// Find the requested assembly in lib folder, mostly Common.dll
        /// </summary>
        private static Assembly GetAssembly(object sender, System.ResolveEventArgs args)
        {
            try
            {
                string libPath;
                string location = args.RequestingAssembly.Location;
                // For example, an executing assembly at X/bin/svc/a.exe gives GetParent X/bin/svc,
                // then two Parent steps give X, so libPath is X/lib.
                if (location.Contains("ncache" + System.IO.Path.DirectorySeparatorChar + "deploy"))
                {
                    libPath = System.IO.Path.GetDirectoryName(location);
                }
                else
                {
                    location = Assembly.GetExecutingAssembly().Location;
                    libPath = System.IO.Path.Combine(System.IO.Directory.GetParent(location).Parent.Parent.FullName, "lib");
                }
                // Only the simple name is kept, so version and culture are ignored: "Foo,
                // Version=..." loads Foo.dll.
                return Assembly.LoadFrom(System.IO.Path.Combine(libPath, new AssemblyName(args.Name).Name + ".dll"));
            }
            catch (Exception)
            {
                // Any failure returns null, so the runtime treats the load as failed.
                return null;
            }
        }
    }
}
