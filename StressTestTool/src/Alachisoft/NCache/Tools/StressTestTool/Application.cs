/*
 * Sets up where missing assemblies are loaded from, then hands the command-line arguments to the
 * stress-test startup. A resolver that looks in the install's service and PowerShell-tools folders
 * is added first. A platform-specific resolver follows for Windows or Linux. All resolvers are
 * attached before any stress-test type is touched, so later loads can fall back to them.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using Alachisoft.NCache.Common.Util;
using Alachisoft.NCache.Automation.Util;
using StressTestTool.NetCore;

namespace Alachisoft.NCache.Tools.StressTestTool
{
    class Application
    {
        [STAThread]
        private static void Main(string[] args)
        {
            // Added before the platform-specific handler so the install folders are tried first.
            RegisterAssemblyResolver();
            var currentDomain = AppDomain.CurrentDomain;
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(AssemblyResolveEventHandler.DeployAssemblyHandler);
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                RegisterLinuxAssemblyResolver(currentDomain);
            }

            RunStressTest(args);
        }

        private static void RunStressTest(string[] args)
        {
            new Startup().StressTest(args);
        }

        private static void RegisterLinuxAssemblyResolver(AppDomain currentDomain)
        {
            currentDomain.AssemblyResolve += new ResolveEventHandler(AssemblyResolver.GetAssembly);
        }

        private static void RegisterAssemblyResolver()
        {
            // The base directory is assumed to sit two levels below the install root, e.g.
            // root/bin/tools gives root.
            string rootPath = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", ".."));
            string servicePath = Path.Combine(rootPath, "bin", "service");
            string powershellPath = Path.Combine(rootPath, "bin", "tools", "ncacheps");

            AppDomain.CurrentDomain.AssemblyResolve += (s, e) =>
            {
                // Only the simple name is kept, so version, culture and key are ignored when
                // matching a file.
                string assemblyName = new AssemblyName(e.Name).Name + ".dll";

                string path = Path.Combine(servicePath, assemblyName);

                // The service folder wins; the PowerShell tools folder is tried only when no such
                // file exists there.
                if (!File.Exists(path))
                {
                    path = Path.Combine(powershellPath, assemblyName);
                }

                if (File.Exists(path))
                {
                    return Assembly.LoadFrom(path);
                }

                // Returning null lets any other registered handler, or the runtime's failure,
                // decide the outcome.
                return null;
            };
        }

    }
}
