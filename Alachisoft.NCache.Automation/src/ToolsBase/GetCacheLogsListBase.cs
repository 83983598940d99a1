/*
 * Lists the log files on a cache server, optionally for one cache, as a PowerShell cmdlet.
 * BeginProcessing sets up assembly resolution and PowerShell output, then calls GetCacheLogsList.
 * GetCacheLogsList validates the server name, chooses the port, connects through the RPC service
 * with a 30-second timeout, checks credentials and asks the server for file metadata. Each file is
 * printed as one row with its name, creation time and size in kilobytes, and once the try block is
 * entered the RPC service is disposed in finally.
 */
using System;
using System.Collections;
using System.Management.Automation;
using Alachisoft.NCache.Management;
using Alachisoft.NCache.Common.Exceptions;
using Alachisoft.NCache.Management.Management;
using Alachisoft.NCache.Management.ServiceControl;
using Alachisoft.NCache.Tools.Common;
using Alachisoft.NCache.Automation.ToolsParametersBase;
using Alachisoft.NCache.Automation.Util;
using System.Linq;

namespace Alachisoft.NCache.Automation.ToolsBase
{
    /// <summary>
    /// The Get-CacheLogsList cmdlet lists the log files on a cache server
    /// </summary>
    [Cmdlet(VerbsCommon.Get, CmdletNouns.CacheLogsList)]

    public class GetCacheLogsListBase : GetCacheLogsListParameters, IConfiguration
    {
        /// <summary>
        /// Formatting justification for outputting Cache Logs details' FileName, Creation Time and Size (KB).
        /// </summary>
        private const string OUTPUT_FORMAT = "{0,-60} {1,-35} {2,-25}";

        /// <summary>
        /// Used to validate commandline parameters.
        /// </summary>
        /// <returns>true/false.</returns>
        public bool ValidateParameters()
        {
            // Only the server is required; CacheName may be empty, and that only changes the
            // wording of the message printed when no files come back.
            if (Server == null || Server == String.Empty)
            {
                OutputProvider.WriteErrorLine("Error: Server not specified.");
                return false;
            }

            ToolsUtil.PrintLogo(OutputProvider, printLogo, TOOLNAME);

            return true;
        }

        /// <summary>
        /// Created with an empty name when the cmdlet is constructed; GetCacheLogsList sets its
        /// Port and ServerName and disposes it in its finally block.
        /// </summary>
        private NCacheRPCService NCache = new NCacheRPCService("");
        private ToolOperations toolOp = new ToolOperations();
        /// <summary>
        /// PrintMessage has an empty body, so anything LogErrors passes to it produces no output.
        /// </summary>
        private LogErrors logErr = new LogErrors(PrintMessage);

        private static void PrintMessage(string msg)
        {
        }

        /// <summary>
        /// Performs operation against cache server
        /// </summary>
        public void GetCacheLogsList()
        {
            // Validation happens before the try, so a failure here returns without disposing
            // NCache.
            if (!ValidateParameters()) return;
            ICacheServer server = null;
            string bindip = string.Empty;
            try
            {
                // A Port of -1 selects the TCP or HTTP port from CacheConfigManager according to
                // NCache.UseTcp; any other value is used as given.
                if (Port != -1) NCache.Port = Port;
                if (Port == -1)
                    NCache.Port = NCache.UseTcp ? CacheConfigManager.NCacheTcpPort : CacheConfigManager.HttpPort;

                if (Server != null && Server != String.Empty)
                    NCache.ServerName = Server;

                try
                {
                    server = NCache.GetCacheServer(new System.TimeSpan(0, 0, 0, 30), true);
                    // The bind IP is kept for the listing header, so the header shows the address
                    // the server reports rather than the -Server text.
                    bindip = server.GetBindIP();
                }
                catch (TLSException ex)
                {
                    // A TLS failure prints the exception's full text, stack trace included; any
                    // other connection failure gets the generic message below.
                    OutputProvider.WriteErrorLine("Error: " + ex.ToString());
                    return;
                }
                catch (Exception)
                {
                    OutputProvider.WriteErrorLine("Error: NCache service could not be contacted on server.");
                    return;
                }

                if (server != null)
                {
                    if (!ToolsUtil.VerifySecurity(server, UserId, Password))
                    {
                        OutputProvider.WriteErrorLine("SecurityException: You do not have permissions to perform this operation on: " + NCache.ServerName);
                        return;
                    }

                    // CacheName is passed through unchanged, even when it is null or empty.
                    FileMetaInfo[] filesInfo = server.GetCacheLogList(CacheName);

                    OutputProvider.WriteLine("Listing cache log-files on server {0}" + Environment.NewLine, bindip);

                    // The enumerator is only walked when the array has entries.
                    IEnumerator enumerator = filesInfo.GetEnumerator();

                    if (filesInfo.Any())
                    {
                        OutputProvider.WriteLine(OUTPUT_FORMAT, "File-Name", "Creation-Time", "Size (KB)");
                        OutputProvider.WriteLine(OUTPUT_FORMAT, "----------", "----------", "----------");
                        while (enumerator.MoveNext())
                        {
                            FileMetaInfo info = enumerator.Current as FileMetaInfo;
                            // Size is divided by 1024 for display, e.g. a Size of 5120 prints as
                            // "5 KB".
                            OutputProvider.WriteLine(OUTPUT_FORMAT, info.FileName, info.DateCreated, (info.Size / 1024).ToString() + " KB");
                        }
                    }
                    else
                    {
                        // The empty-result message names the cache only when one was given.
                        if (string.IsNullOrEmpty(CacheName))
                            OutputProvider.WriteLine("No log-files found.");
                        else
                            OutputProvider.WriteLine("No log-files found for the cache " + CacheName);
                    }
                }
            }
            catch (Exception exc)
            {
                // Failures after connecting print only the exception message, not its stack trace.
                OutputProvider.WriteErrorLine("Error : {0}", exc.Message);
            }
            finally
            {
                NCache.Dispose();
            }
        }

        /// <summary>
        /// Initializes the command line parameters
        /// </summary>
        /// <param name="args"></param>
        public void InitializeCommandLinePrameters(string[] args)
        {
            object parameters = this;
            CommandLineArgumentParser.CommandLineParser(ref parameters, args);
        }

        #region /   --- PowerShell ---   /

        protected override void BeginProcessing()
        {
            try
            {
                // Registers AssemblyResolver.GetAssembly before GetCacheLogsList touches any
                // NCache types.
                AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(AssemblyResolver.GetAssembly);
                OutputProvider = new ToolsOutput.PowerShellOutputConsole(this);

                TOOLNAME = "Get-CacheLogsList";
                // The listing runs once here; ProcessRecord is empty, so piped input does not
                // repeat it.
                GetCacheLogsList();
            }
            catch (Exception exc)
            {
                OutputProvider.WriteErrorLine(exc);
            }
        }

        protected override void ProcessRecord()
        {
        }

        #endregion
    }
}
