/*
 * A PowerShell cmdlet that turns off TLS settings, either on the local machine or on each node in
 * a comma-separated list. BeginProcessing sets up console output and then runs UnRegisterTLS. Any
 * exception that escapes that path is written as an error line. When Node is given, it is split
 * into server names, and each server is asked over RPC to unregister TLS, using the encrypted
 * UserId and Password. Otherwise the local registration helper is called. Names of nodes that
 * succeed are collected and reported in one line at the end.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Management.Automation;
using Alachisoft.NCache.Automation.ToolsOutput;
using Alachisoft.NCache.Automation.ToolsParametersBase;
using Alachisoft.NCache.Management;
using Alachisoft.NCache.ServiceControl;
using Alachisoft.NCache.Management.Util;
using Alachisoft.NCache.Management.ServiceControl;
using Alachisoft.NCache.Tools.Common;
using Alachisoft.NCache.Common;

namespace Alachisoft.NCache.Automation
{
    /// <summary>
    /// The UnSetTLSBase Cmdlet to disable TLS settings on the machine.
    /// </summary>
    [Cmdlet(VerbsLifecycle.Disable, "NCacheTLS")]
    public class UnSetTLSBase : TLSConfigurationParameterBase, IConfiguration
    {
        private ICacheServer cacheServer;

        #region Implementation of IConfiguration Interface



        private string TOOLNAME = "Disable-NCacheTLS Cmdlet";
        NCacheRPCService NCache = new NCacheRPCService("");

        /// <summary>
        /// Passes this instance by reference so the parser can fill the cmdlet's parameter
        /// properties from args.
        /// </summary>
        void IConfiguration.InitializeCommandLinePrameters(string[] args)
        {
            object obj = this;
            CommandLineArgumentParser.CommandLineParser(ref obj, args);
        }
        #endregion

        protected override void BeginProcessing()
        {
            try
            {
                // This must be assigned before UnRegisterTLS runs, because both that method and
                // the catch block below write through OutputProvider.
                OutputProvider = new PowerShellOutputConsole(this);
                this.TOOLNAME = "Disable-NCacheTLS Cmdlet";


                this.UnRegisterTLS();


            }
            catch (Exception e)
            {
                OutputProvider.WriteErrorLine(e);
            }
        }

        /// <summary>
        /// Returns true for any input, so the early return in UnRegisterTLS is never taken.
        /// </summary>
        public bool ValidateParameters()
        {        
            return true;
        }

        private void UnRegisterTLS()
        {
            ArrayList servers = null;

            if (ValidateParameters() == false)
            {
                return;
            }

            // If Node is null or empty, servers stays null, which makes RemoveTLSConfiguration
            // take the local-machine branch.
            if (this.Node != null && !this.Node.Equals(""))
            {
                servers = GetServers(this.Node);
            }
            List<string> nodesPassed = RemoveTLSConfiguration(servers);
            // The local branch prints its own success message and returns an empty list, so this
            // summary appears only for remote runs with at least one success.
            if (nodesPassed.Count > 0 && this.Node != null && !this.Node.Equals(""))
            {
                OutputProvider.WriteLine("TLS settings disabled successfully from node(s): " + String.Join(",", nodesPassed));
            }
        }

        private List<string> RemoveTLSConfiguration(ArrayList servers)
        {
            List<string> nodesPassed = new List<string>();
            if (servers != null)
            {
                foreach (object server in servers)
                {
                    // Each server gets its own RPC connection, with a 30-second timeout for
                    // obtaining the cache server.
                    NCacheRPCService rpc= new NCacheRPCService(server.ToString());
                    try
                    {
                        rpc.GetCacheServer(new TimeSpan(0, 0, 0, 30), true).UnRegisterTLS(EncryptionUtil.Encrypt(UserId),EncryptionUtil.Encrypt(Password));
                    }
                    catch (System.Exception ex)
                    {
                        // An access-denied message ends the whole loop, so the remaining nodes are
                        // not attempted.
                        if (ex.Message.Contains("is denied"))
                        {
                            OutputProvider.WriteErrorLine("An error of type '" + ex.GetType().ToString() + "' occured while trying to disable TLS settings. Please make sure that you run this command using administrative privileges.");
                            break;
                        }
                        // Other errors are reported, and the loop moves on to the next node
                        // without recording this one.
                        OutputProvider.WriteErrorLine("Failed to disable TLS configuration on the node due to Error:" + server.ToString() + " due to Error:" + ex.Message 
                            + "\n");
                        continue;
                    }
                    // Reached only when the remote call returned without throwing.
                    nodesPassed.Add(server.ToString());
                }
            }
            else
            {
                try
                {
                    TLSRegistrationHelper.UnRegisterTLS();
                    OutputProvider.WriteLine("TLS settings disabled successfully.");
                }
                catch (System.Exception ex)
                {
                    if (ex.Message.Contains("is denied"))
                    {
                        OutputProvider.WriteErrorLine("An error of type '" + ex.GetType().ToString() + "' occured while trying to disable TLS settings. Please make sure that you run this command using administrative privileges.");
                    }
                    else { 
                        OutputProvider.WriteErrorLine("Failed to disable TLS configuration on the node due to Error:" +ex.Message 
                            + "\n");
                    }
                }


            }

            return nodesPassed;
        }

        private ArrayList GetServers(string servers)
        {
            ArrayList list = new ArrayList();
            // Entries are not trimmed, and empty ones are kept. For example, "a, b" yields "a" and
            // " b", and " b" is then used as the server name.
            string[] node = servers.Split(',');
            for (int i = 0; i < node.Length; i++)
            {
                list.Add(node[i]);
            }
            return list;
        }
    }
}
