/*
 * Runs the loader daemon either in this process or by launching a new one. With "start" as the
 * first argument it starts an NLoaderHost, logs an event and then blocks. Any other first argument
 * spawns a process built by the runtime environment, with the command set to "start". An
 * assembly-resolve handler loads missing dependencies from a deploy or lib directory.
 */
using Alachisoft.NCache.Common;
using Alachisoft.NCache.SocketServer;
using System;
using System.Diagnostics;
using System.Threading;

namespace Alachisoft.NCache.LoaderDaemon
{
    class NCLoaderDaemon
    {
        static NLoaderHost s_loaderhost;

        static void Main(string[] args)
        {
            // Registered before Loader so that assemblies needed by Loader's types can be
            // resolved.
            AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(GetAssembly);

            Loader(args);
        }

        static void Loader(string[] args)
        {
            // With no arguments nothing runs and the process exits.
            if (args.Length != 0)
                if (args[0].Equals("start"))
                {
                    AppUtil.LogEvent("NCacheSvc", "NCache loaderdaemon is starting..... ", EventLogEntryType.Information, 3, 1025);
                    Start();
                }
                else
                {
                    // The first argument is passed on as Argument, and the spawned process is not
                    // waited on.
                    Common.RuntimeEnvironment.RuntimeOption ro = new Common.RuntimeEnvironment.RuntimeOption
                    {
                        Argument = args[0],
                        Command = "start"
                    };

                    ProcessStartInfo psi = Common.RuntimeEnvironment.NCacheRuntimeEnvironment.GetEnvironment.GetLoaderServiceProcessInfo(ro);
                    Process p = new Process(){ StartInfo = psi };
                    p.Start();
                }
        }

        static void Start()
        {
            // This event is local and nothing here sets it, so WaitOne keeps the main thread, and
            // with it the host, alive.
            ManualResetEvent stopped = new ManualResetEvent(false);
            s_loaderhost = new NLoaderHost();
            s_loaderhost.OnStart();
            AppUtil.LogEvent("NCacheSvc", "NCache loader daemon has started. ", EventLogEntryType.Information, 3, 1025);
            stopped.WaitOne();
            s_loaderhost.OnStop();
        }


        static System.Reflection.Assembly GetAssembly(object sender, ResolveEventArgs args)
        {
            try
            {
                string binDirectory;
                String path = args.RequestingAssembly.Location;

                // Outside a deploy path, C:\x\bin\svc\daemon.exe gives GetParent C:\x\bin\svc, two
                // Parents up C:\x, so C:\x\lib.
                if (path.Contains("ncache" + System.IO.Path.DirectorySeparatorChar + "deploy"))
                    binDirectory = System.IO.Path.GetDirectoryName(path);
                else
                {
                    path = System.Reflection.Assembly.GetExecutingAssembly().Location;
                    binDirectory = System.IO.Path.Combine(System.IO.Directory.GetParent(path).Parent.Parent.FullName, "lib");
                }

                string assemblyFilename = System.IO.Path.Combine(binDirectory, new System.Reflection.AssemblyName(args.Name).Name + ".dll");
                return System.Reflection.Assembly.LoadFrom(assemblyFilename);
            }
            catch (Exception)
            {
                // Any failure, such as a null RequestingAssembly or a missing file, returns null
                // so the runtime reports its usual load failure.
                return null;
            }
        }

    }
}
