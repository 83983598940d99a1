/*
 * Copies log files from a cache server into a local directory, as a PowerShell cmdlet.
 * BeginProcessing installs an assembly resolver and a PowerShell output console, then calls
 * GetCacheLogs. GetCacheLogs validates Server, FileNames and Destination, chooses the port,
 * connects through the RPC service with a 30-second timeout and checks the caller's credentials.
 * The requested names go through GetParams and are sent to the server, which returns a dictionary
 * from file name to either the file's text or a message starting with "ERROR:". Each good entry is
 * written under Destination by its bare file name, and the RPC service is disposed in a finally
 * block.
 */
using System;
using System.Collections.Generic;
using System.Management.Automation;
using System.IO;
using Alachisoft.NCache.Automation.ToolsParametersBase;
using Alachisoft.NCache.Automation.Util;
using Alachisoft.NCache.Management;
using Alachisoft.NCache.Management.ServiceControl;
using Alachisoft.NCache.Tools.Common;

namespace Alachisoft.NCache.Automation.ToolsBase
{
    /// <summary>
    /// The Get-CacheLogs cmdlet copies log files from a cache server to a destination directory
    /// </summary>
    [Cmdlet(VerbsCommon.Get, CmdletNouns.CacheLogs)]

    public class GetCacheLogsBase : GetCacheLogsParameters, IConfiguration
    {
        /// <summary>
        /// Formatting justification for outputting Cache Logs
        /// </summary>
        private const string OUTPUT_FORMAT = "{0,-15}";

        /// <summary>
        /// Used to validate commandline parameters
        /// </summary>
        /// <returns>true/false</returns>
        public bool ValidateParameters()
        {
            // The three required parameters are checked in order, and the first one that is null
            // or empty stops validation, so only one missing parameter is reported per run.
            if (Server == null || Server == String.Empty) { OutputProvider.WriteErrorLine("Error: Server not specified."); return false; }
            if (FileNames == null || FileNames == String.Empty) { OutputProvider.WriteErrorLine("Error: FileNames not specified."); return false; }
            if (Destination == null || Destination == String.Empty) { OutputProvider.WriteErrorLine("Error: Destination not specified."); return false; }

            // The logo is printed only after all three checks have passed.
            ToolsUtil.PrintLogo(OutputProvider, printLogo, TOOLNAME);

            return true;
        }

        /// <summary>
        /// Created with an empty name when the cmdlet is constructed; GetCacheLogs sets its Port
        /// and ServerName before connecting and disposes it at the end.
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
        public void GetCacheLogs()
        {
            ICacheServer server = null;
            IList<string> copyParameters = null;
            IDictionary<string, string> logFiles;
            // The finally block reads this flag to decide on the success message, and every error
            // path below clears it before returning or throwing.
            bool success = true;
            string path = String.Empty;
            string hostName = String.Empty;
            // A validation failure returns before the try, so neither the success message nor the
            // Dispose call in finally runs.
            if (!ValidateParameters()) return;
            try
            {
                // A Port of -1 means no port was given, and the TCP or HTTP port from
                // CacheConfigManager is then chosen by NCache.UseTcp; any other value is used as
                // given.
                if (Port != -1) NCache.Port = Port;
                if (Port == -1)
                    NCache.Port = NCache.UseTcp ? CacheConfigManager.NCacheTcpPort : CacheConfigManager.HttpPort;

                if (Server != null && Server != String.Empty)
                    NCache.ServerName = Server;

                try
                {
                    // A failure while connecting, or in the first call on the returned server, is
                    // handled by the catch just below rather than the outer one.
                    server = NCache.GetCacheServer(new System.TimeSpan(0, 0, 0, 30), true);
                    string ip = server.GetBindIP();
                }
                catch (Exception exc)
                {
                    success = false;

                    // When the exception text contains error message 98501 or 98502 it is shown as
                    // is; any other failure gets the generic could-not-contact message.
                    if (exc.Message.Contains(Common.ErrorHandling.ErrorMessages.GetErrorMessage(98501))
                        || exc.Message.Contains(Common.ErrorHandling.ErrorMessages.GetErrorMessage(98502)))
                    {
                        OutputProvider.WriteErrorLine("Error: " + exc.Message + ".");
                    }
                    else
                        OutputProvider.WriteErrorLine("Error: NCache service could not be contacted on server.");
                    // Returning inside the try still runs finally, but success is already false,
                    // so only Dispose happens.
                    return;
                }
                if (server != null)
                {
                    if (!ToolsUtil.VerifySecurity(server, UserId, Password))
                    {
                        OutputProvider.WriteErrorLine("SecurityException: You do not have permissions to perform this operation on: " + NCache.ServerName);
                        success = false;
                        return;
                    }

                    #region [log their parameters]


                    // GetParams turns "*" into an empty list and otherwise into the distinct
                    // comma-separated names, e.g. "a.log,b.log,a.log" becomes [a.log, b.log].
                    copyParameters = GetParams(FileNames);

                    #endregion
                    // The result is cast with "as", so a reply of any other type becomes null and
                    // is reported as an empty directory below.
                    logFiles = server.GetCacheLogs(copyParameters) as IDictionary<string, string>;

                    if (logFiles == null || logFiles.Count == 0)
                    {
                        success = false;
                        // The outer catch prints this message, and finally then disposes without
                        // the success line.
                        throw new Exception("NCache log-files directory does not contain any file to be copied.");
                    }

                    if (!Directory.Exists(Destination))
                    {
                        // DirectoryInfo resolves a relative Destination against the current
                        // working directory before the directory is created.
                        Directory.CreateDirectory(new DirectoryInfo(Destination).FullName);
                    }

                    // An empty list means "*" was given, so every name the server returned is
                    // added here; this happens after the server call because the server was asked
                    // with the empty list.
                    if (copyParameters.Count == 0)
                    {
                        foreach (KeyValuePair<string, string> kv in logFiles)
                        {
                            copyParameters.Add(kv.Key);
                        }
                    }

                    // A failed file clears success but does not stop the loop, so the remaining
                    // files are still written.
                    foreach (string s in copyParameters)
                    {
                        // A name the server did not return is reported as not copied. Otherwise
                        // the value is either an "ERROR:" message or the file's text, and the text
                        // is written as Destination plus the name's file part, overwriting any
                        // file already there.
                        if (logFiles.ContainsKey(s))
                        {
                            if (logFiles[s].StartsWith("ERROR:"))
                            {
                                OutputProvider.WriteErrorLine("Error : {0}", Path.GetFileName(s) + " was not copied successfully due to following " + logFiles[s]);
                                success = false;
                            }
                            else
                                File.WriteAllText(Path.Combine(Destination, Path.GetFileName(s)), logFiles[s]);
                        }
                        else
                        {
                            OutputProvider.WriteErrorLine("Error : {0}", Path.GetFileName(s) + " was not copied successfully");
                            success = false;
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                success = false;
                OutputProvider.WriteErrorLine("Error : {0}", exc.Message);
            }
            finally
            {
                // The success line appears only when no step cleared the flag; the early returns
                // above all clear it before finally runs.
                if (success)
                {
                    OutputProvider.WriteLine("LogFiles were successfully copied to destination directory {0}", hostName);
                }
                NCache.Dispose();
            }
        }

        /// <summary>
        /// Entries are not trimmed, so "a.log, b.log" yields "a.log" and " b.log", and the second
        /// one will not match a dictionary key unless the server returns it with the space.
        /// </summary>
        private IList<string> GetParams(string param)
        {
            IList<string> logParams = new List<string>();
            if (param.Equals("*")) return logParams;
            foreach (string p in param.Split(','))
            {
                if (!logParams.Contains(p))
                    logParams.Add(p);
            }
            return logParams;
        }

        /// <summary>
        /// Initializes the command line parameters
        /// </summary>
        /// <param name="args"></param>
        public void InitializeCommandLinePrameters(string[] args)
        {
            // The parser takes a ref object, so this instance is passed through an object
            // variable, and it fills the cmdlet's parameter properties from args.
            object parameters = this;
            CommandLineArgumentParser.CommandLineParser(ref parameters, args);
        }

        #region /   --- PowerShell ---   /

        protected override void BeginProcessing()
        {
            try
            {
                // Registers AssemblyResolver.GetAssembly for assembly resolution before
                // GetCacheLogs touches any NCache types.
                AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(AssemblyResolver.GetAssembly);
                // Output must be set before GetCacheLogs runs, because validation and every
                // message write through it.
                OutputProvider = new ToolsOutput.PowerShellOutputConsole(this);

                TOOLNAME = "Get-CacheLogs";
                // The whole operation runs once in BeginProcessing; ProcessRecord is empty, so
                // piped input does not repeat it.
                GetCacheLogs();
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
