/*
 * Removes a memory dump file from a server running the NCache service, acting as the
 * Remove-MemoryDump PowerShell cmdlet. BeginProcessing hooks assembly resolution, sets up console
 * output and calls RemoveDump, which does all the work in one pass; ProcessRecord is empty.
 * RemoveDump asks for confirmation unless Force is set, points the RPC service at the given server
 * and port, and gets a server proxy. It then asks that proxy to delete FileName and reports the
 * boolean result.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Management.Automation;
using Alachisoft.NCache.Automation.ToolsOutput;
using Alachisoft.NCache.Automation.ToolsParametersBase;
using Alachisoft.NCache.Automation.Util;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.Exceptions;
using Alachisoft.NCache.Management.ServiceControl;
using Alachisoft.NCache.Runtime.Exceptions;

namespace Alachisoft.NCache.Automation.ToolsBase
{
    [Cmdlet(VerbsCommon.Remove,
        "MemoryDump")]
    public class RemoveMemoryDump : RemoveMemoryDumpParameters, IConfiguration
    {
        /// <summary>
        /// Created afresh by each RemoveDump call and disposed in its finally block.
        /// </summary>
        private NCacheRPCService _nCache;

        #region IToolsConfiguration Members                

        public bool ValidateParameters()
        {
            // Prints the logo and accepts every parameter set, so RemoveDump never stops here.
            ToolsUtil.PrintLogo(OutputProvider, printLogo, TOOLNAME);
            return true;
        }

        #endregion

        protected virtual bool ConfirmationPrompt()
        {
            // warn user
            OutputProvider.WriteLine("Do you really want to remove memory dump (Y or N)? ");
            var promptData = string.Empty;
            // Read-Host is run as a script; if it yields several objects, only the text of the
            // last one is kept as the answer.
            Collection<PSObject> psPromptOutput = InvokeCommand.InvokeScript("Read-Host");
            foreach (PSObject result in psPromptOutput)
            {
                promptData = result.ToString();
            }
            // Only an exact "Y" or "y" confirms; "yes", blank input or anything else cancels
            // without contacting the server.
            if (promptData == "Y" || promptData == "y")
                return true;
            else
            {
                OutputProvider.WriteLine("memory dump not removed");
                return false;
            }
        }
        public  void RemoveDump()
        {
            _nCache = new NCacheRPCService("");
            if (!ValidateParameters())
                return;
            if ((bool)Force == false)
            {
                //confirmation prompt.
                if (!ConfirmationPrompt())
                    return;
            }

            // A port of -1 means none was given, so the service keeps its default port; a null or
            // empty Server likewise keeps the default server name.
            if (Port != -1)
                _nCache.Port = Port;
            if (Server != null && !Server.Equals(""))
                _nCache.ServerName = Server;

            try
            {
                Management.ICacheServer serverProxy = null;
                try
                {
                    // Waits up to 30 seconds for the proxy.
                    serverProxy = _nCache.GetCacheServer(new TimeSpan(0, 0, 0, 30), true);
                }

                catch (TLSException ex)
                {
                    // TLS failures print the full exception, and any other connection failure gets
                    // a generic message; both return early, but the finally block still disposes
                    // the service.
                    OutputProvider.WriteErrorLine("Error: " + ex.ToString());
                    return;
                }
                catch (Exception)
                {
                    OutputProvider.WriteErrorLine("Error: NCache service could not be contacted on server.");
                    return;
                }
                // The server decides whether the removal succeeded; false is reported as an
                // ordinary message, not as an error.
                if (serverProxy.RemoveMemoryDump(FileName) == true)
                {
                    OutputProvider.WriteLine("memory dump removed successfully!");
                }
                else
                    OutputProvider.WriteLine("memory dump is not removed");
            }

            catch (Exception e)
            {
                OutputProvider.WriteErrorLine("Error: {0}", e.Message);
            }
            finally
            {
                _nCache.Dispose();
            }
        }





        #region Implementation of Cmdlets Overrided Methods

        protected override void BeginProcessing()
        {
            try
            {
                // The resolver is hooked before RemoveDump runs so that the assemblies it needs
                // can be located.
                AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(AssemblyResolver.GetAssembly);
                OutputProvider = new PowerShellOutputConsole(this);
                TOOLNAME = "Remove-MemoryDump";
                RemoveDump();
            }
            catch (Exception ex)
            {
                OutputProvider.WriteErrorLine(ex);
            }

        }

        protected override void ProcessRecord() { }

        #endregion

        public void InitializeCommandLinePrameters(string[] args)
        {
            object removeMemoryDump = this;
            // For use outside PowerShell, passes this object and the raw arguments to the shared
            // command-line parser, which sets its parameters.
            Alachisoft.NCache.Tools.Common.CommandLineArgumentParser.CommandLineParser(ref removeMemoryDump, args);
        }
    }
}
