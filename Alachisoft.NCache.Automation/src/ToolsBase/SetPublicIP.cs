/*
 * Implements a cmdlet that sets the public IP address of a cache server. BeginProcessing hooks the
 * assembly resolver, creates the output console and calls Run. Run validates the address and port,
 * connects to the chosen server, and sends the address with encrypted credentials.
 */
using System;
using System.Net;
using System.Management.Automation;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Automation.ToolsOutput;
using Alachisoft.NCache.Management;
using Alachisoft.NCache.Management.ServiceControl;
using Alachisoft.NCache.Automation.ToolsParametersBase;
using Alachisoft.NCache.ServiceControl;

namespace Alachisoft.NCache.Automation.ToolsBase
{
    [Cmdlet(VerbsCommon.Set, "CacheServerPublicIP")]
    public class SetPublicIP : SetPublicIPParam
    {
        private NCacheRPCService NCache = new NCacheRPCService("");
        private string TOOLNAME = "CacheServerPublicIP Tool";

        /// <summary>
        /// Accepts any string IPAddress.TryParse understands, IPv4 or IPv6; host names are
        /// rejected.
        /// </summary>
        public static bool IsValidIP(string ip)
        {
            return IPAddress.TryParse(ip, out var _);
        }

        public bool ValidateParameters()
        {
            if (string.IsNullOrEmpty(PublicIP))
            {
                OutputProvider.WriteErrorLine("Error: Public IP not specified.");
                return false;
            }

            if (!IsValidIP(PublicIP))
            {
                OutputProvider.WriteErrorLine("Invalid Public IP Address Provided: " + PublicIP);
                return false;
            }

            // A Port of -1 means none was given and is replaced by the default TCP or HTTP port
            // for the service's transport.
            NCache.Port = Port;

            if (Port == -1)
            {
                NCache.Port = (NCache.UseTcp) ? CacheConfigManager.NCacheTcpPort : CacheConfigManager.HttpPort;
            }

            Util.ToolsUtil.PrintLogo(OutputProvider, printLogo, TOOLNAME);

            return true;
        }

        public void Run()
        {
            try
            {
                if (!ValidateParameters())
                    return;

                // Without -Server, ServerName keeps whatever the service was constructed with.
                if (!string.IsNullOrEmpty(Server))
                {
                    NCache.ServerName = Server;
                }

                ICacheServer cacheServer = NCache.GetCacheServer(new TimeSpan(0, 0, 0, 30), true);
                // UserId and Password are encrypted on every call here, with a 30-second limit on
                // obtaining the connection above.
                cacheServer.SetPublicIPConfiguration(PublicIP, EncryptionUtil.Encrypt(UserId), EncryptionUtil.Encrypt(Password));

                cacheServer.Dispose();

                OutputProvider.WriteLine("Public IP {0} has been successfully set for the cache server {1}.", PublicIP, NCache.ServerName);
            }
            catch (Exception exc)
            {
                OutputProvider.WriteErrorLine("Error: {0}", exc.Message);
            }
        }

        /// <summary>
        /// The tool name is overwritten before Run, so the logo shows this value rather than the
        /// field's initializer.
        /// </summary>
        protected override void BeginProcessing()
        {
            try
            {
                AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(Util.AssemblyResolver.GetAssembly);
                OutputProvider = new PowerShellOutputConsole(this);
                TOOLNAME = "Set-NCacheEndPointMapping Cmdlet";
                Run();
            }
            catch (Exception exc)
            {
                OutputProvider.WriteErrorLine(exc);
            }
        }
    }
}
