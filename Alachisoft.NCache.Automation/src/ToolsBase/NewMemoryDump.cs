/*
 * Captures a memory dump of a cache process on an NCache server node, identified by cache name or
 * process id. TakeNewMemoryDump validates input, connects through NCacheRPCService to the chosen
 * server and port, and checks permissions with ToolsUtil.VerifySecurity before asking the node for
 * the dump. With WaitForCompletion it polls the node every _seconds seconds until the dump
 * finishes; otherwise it only reports where the file will be written.
 */
using System;
using System.Management.Automation;
using System.Threading;
using Alachisoft.NCache.Automation.ToolsOutput;
using Alachisoft.NCache.Automation.ToolsParametersBase;
using Alachisoft.NCache.Automation.Util;
using Alachisoft.NCache.Common.Exceptions;
using Alachisoft.NCache.Management;
using Alachisoft.NCache.Management.Management;
using Alachisoft.NCache.Management.ServiceControl;
using Alachisoft.NCache.Runtime.Exceptions;
using Alachisoft.NCache.Tools.Common;

namespace Alachisoft.NCache.Automation.ToolsBase
{
    [Cmdlet(VerbsCommon.New, "MemoryDump")]

    public class NewMemoryDump : NewMemoryDumpParameters, IConfiguration
    {
        /// <summary>
        /// Created at the start of TakeNewMemoryDump; once the connection attempt is reached, it is
        /// disposed in that method's finally block.
        /// </summary>
        NCacheRPCService _nCache;
        /// <summary>
        /// Pause, in seconds, between completion checks while waiting for the dump.
        /// </summary>
        private int _seconds = 5;
        public bool ValidateParameters()
        {

            // At least one target is needed, and a ProcessId of 0 counts as not given.
            if (string.IsNullOrEmpty(CacheName) && ProcessId == 0)
            {
                OutputProvider.WriteErrorLine("Please provide CacheName or Process Id for creating dump");
                return false;
            }
            // The logo prints only after validation succeeds, so invalid input produces just the
            // error.
            ToolsUtil.PrintLogo(OutputProvider, printLogo, TOOLNAME);
            return true;
        }
        public void TakeNewMemoryDump()
        {
            // Starts with an empty server name; Port and ServerName are overridden below only when
            // those parameters were supplied.
            _nCache = new NCacheRPCService("");
            if (!ValidateParameters())
                return;

            // A value of -1 means no port was given.
            if (Port != -1)
            {
                _nCache.Port = Port;
            }
            if (Server != null && !Server.Equals(""))
            {
                _nCache.ServerName = Server;
            }
            try
            {
                ICacheServer serverNode = null;
                try
                {
                    // A TLS failure prints the full exception and any other connection failure
                    // prints a generic message; both end the command.
                    serverNode = _nCache.GetCacheServer(new TimeSpan(0, 0, 0, 30), true);
                }
                catch (TLSException e)
                {
                    OutputProvider.WriteErrorLine("Error: " + e.ToString());
                    return;
                }
                catch (Exception)
                {
                    OutputProvider.WriteErrorLine("Error: NCache service could not be contacted on server.");
                    return;
                }
                if (!ToolsUtil.VerifySecurity(serverNode, UserId, Password))
                {
                    OutputProvider.WriteErrorLine("SecurityException: You do not have permissions to perform this operation on: " + _nCache.ServerName);
                    return;
                }
                // A named cache must be running on the node; the exception is reported by the
                // outer catch as 'Error: <name> is not running'.
                if (!string.IsNullOrEmpty(CacheName) && !serverNode.IsRunning(CacheName))
                    throw new OperationFailedException(CacheName + " is not running");

                if (!string.IsNullOrWhiteSpace(CacheName))
                {
                    OutputProvider.WriteLine("Initiating memory dump for '{0}'...", CacheName);
                }
                else
                {
                    OutputProvider.WriteLine("Initiating memory dump for Process : '{0}'...", ProcessId.ToString());
                }
                // The returned DumpProcessId is what the completion checks below are keyed on.
                var response = serverNode.TakeMemoryDump(ProcessId, CacheName, WaitForCompletion);
                if (WaitForCompletion)
                {
                    // No upper bound on waiting: the loop ends when isDumpCompleted returns true
                    // or when a call to the node throws.
                    while (true)
                    {
                        if (serverNode.isDumpCompleted(response.DumpProcessId))
                        {
                            OutputProvider.WriteLine("Memory dump is created at '{0}'", response.FileName);
                            break;
                        }
                        // Progress goes to the verbose stream, which is shown only with -Verbose.
                        WriteVerbose("Capturing memory dump. Please wait.");
                        Thread.Sleep(TimeSpan.FromSeconds(_seconds));
                    }
                }
                else
                {
                    OutputProvider.WriteLine("Memory dump is being captured. It will be placed at '{0}' on Server '{1}'", response.FileName, Server);
                }
            }
            catch (Exception ex)
            {
                OutputProvider.WriteErrorLine("Error: {0}", ex.Message);
            }
            finally
            {
                // Runs on every path past this point, including the early returns inside the try.
                _nCache.Dispose();
            }
        }
        protected override void BeginProcessing()
        {
            try
            {
                AppDomain.CurrentDomain.AssemblyResolve += Util.AssemblyResolver.GetAssembly;
                OutputProvider = new PowerShellOutputConsole(this);
                TOOLNAME = "New-MemoryDump";
                TakeNewMemoryDump();
            }
            catch (Exception ex)
            {
                OutputProvider.WriteErrorLine(ex);
            }
        }
        protected override void ProcessRecord()
        {

        }

        public void InitializeCommandLinePrameters(string[] args)
        {
            object parameters = this;
            CommandLineArgumentParser.CommandLineParser(ref parameters, args);
        }
    }
}
