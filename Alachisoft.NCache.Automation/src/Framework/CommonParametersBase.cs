using System;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;
using System.Reflection;
using Alachisoft.NCache.Automation.NetCore.Util;
using Alachisoft.NCache.Automation.ToolsBase;
using Alachisoft.NCache.Automation.ToolsOutput;
using Newtonsoft.Json.Linq;

namespace Alachisoft.NCache.Automation.Util
{
    /// <summary>Base of every tool: its output, name, logo switch, usage flag and TLS client identity.</summary>
    public class CommonParametersBase : PSCmdlet
    {
        protected internal IOutputConsole OutputProvider;
        protected string TOOLNAME;
        protected bool printLogo = true;
        /// <summary>Running as a cmdlet (prompts go through the PowerShell host), not from a command line.</summary>
        protected internal bool isPowershell = true;
        internal string TlsCertificatePathCore;
        internal string TlsCertificatePasswordCore;

        [CLIArgument("?", "help", "Displays the usage of this tool.", false, false)]
        public bool IsUsage { get; set; }

        /// <summary>One entry per command-line option of this tool.</summary>
        public string GenerateOptionUsage()
        {
            return string.Join("\n\n", GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .Select(p => (p, a: p.GetCustomAttribute<CLIArgumentAttribute>()))
                .Where(x => x.a != null)
                .Select(x => "    " + new CommandParameter(x.a, x.p).ToString().Replace("\n", "\n    ")));
        }

        /// <summary>The class names a JSON types file declares: each object's "$Index_Class$" value.</summary>
        protected static List<string> GetJsonTypes(JsonObject jsonObject)
        {
            return (jsonObject.objects ?? new List<object>()).OfType<JObject>()
                .SelectMany(o => o.Properties()).Where(p => p.Name == "$Index_Class$")
                .Select(p => p.Value.ToString()).ToList();
        }
    }

    public static class CmdletNouns
    {
        public const string CacheLogs = "CacheLogs";
        public const string CacheLogsList = "CacheLogsList";
        public const string ClientConnectionString = "ClientConnectionString";
        public const string ConnectedClients = "ConnectedClients";
        public const string MemoryDumpList = "MemoryDumpList";
    }

    /// <summary>Finds assemblies the module depends on next to the module's own assembly.</summary>
    public static class AssemblyResolver
    {
        public static Assembly GetAssembly(object sender, ResolveEventArgs args)
        {
            string dir = System.IO.Path.GetDirectoryName(typeof(AssemblyResolver).Assembly.Location);
            string path = System.IO.Path.Combine(dir, new AssemblyName(args.Name).Name + ".dll");
            return System.IO.File.Exists(path) ? Assembly.LoadFrom(path) : null;
        }
    }
}
