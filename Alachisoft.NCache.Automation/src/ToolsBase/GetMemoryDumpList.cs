/*
 * Lists the memory-dump files on a cache server, oldest first, as a PowerShell cmdlet.
 * BeginProcessing sets up assembly resolution and PowerShell output and calls GetMemoryDumps.
 * GetMemoryDumps creates a new RPC service, prints the logo, connects with a 30-second timeout,
 * checks credentials and fetches the dump-file metadata. SortFileMetaInfoAscending orders a copy
 * of that list by parsed creation time, and each file is printed as a row with its name, size and
 * creation time. The RPC service created at the start of the call is disposed in finally.
 */
using System;
using System.Management.Automation;
using Alachisoft.NCache.Management;
using Alachisoft.NCache.Management.Management;
using Alachisoft.NCache.Management.ServiceControl;
using Alachisoft.NCache.Common.Exceptions;
using Alachisoft.NCache.Tools.Common;
using Alachisoft.NCache.Automation.ToolsParametersBase;
using Alachisoft.NCache.Automation.Util;

namespace Alachisoft.NCache.Automation.ToolsBase
{
    /// <summary>
    /// The Get-MemoryDumpList cmdlet lists the memory-dump files on a cache server
    /// </summary>
    [Cmdlet(VerbsCommon.Get, CmdletNouns.MemoryDumpList)]

    public class GetMemoryDumpList : GetMemoryDumpListParameters, IConfiguration
    {
        /// <summary>
        /// Created at the start of each GetMemoryDumps call rather than at construction, and
        /// disposed in that call's finally block.
        /// </summary>
        private NCacheRPCService _nCache;

        #region IToolComamnd Members

        public bool ValidateParameters()
        {
            // Nothing is checked; validation only prints the logo and returns true.
            ToolsUtil.PrintLogo(OutputProvider, printLogo, TOOLNAME);
            return true;
        }

        /// <summary>
        /// Performs operation against cache server
        /// </summary>
        public void GetMemoryDumps()
        {
            _nCache = new NCacheRPCService("");
            if (!ValidateParameters()) return;
            // A Port of -1 leaves the RPC service's port unchanged, and a null or empty Server
            // leaves ServerName unchanged.
            if (Port != -1) _nCache.Port = Port;
            if (Server != null && !Server.Equals(""))
                _nCache.ServerName = Server;
            try
            {
                ICacheServer server = null;

                try
                {
                    server = _nCache.GetCacheServer(new System.TimeSpan(0, 0, 0, 30), true);
                }
                catch (TLSException ex)
                {
                    OutputProvider.WriteErrorLine("Error: " + ex.ToString());
                    return;
                }
                catch (Exception)
                {
                    OutputProvider.WriteErrorLine("Error: NCache service could not be contacted on server.");
                    return;
                }

                // Credentials are verified before any file information is requested.
                if (!ToolsUtil.VerifySecurity(server, UserId, Password))
                {
                    OutputProvider.WriteErrorLine("SecurityException: You do not have permissions to perform this operation on: " + _nCache.ServerName);
                    return;
                }

                var filesInfo = server.GetMemoryDumpList();

                // When any creation date fails to parse, the server's original order is kept.
                filesInfo = SortFileMetaInfoAscending(filesInfo);
                if (filesInfo.Length != 0)
                {
                    // The header shows the -Server text, not the server's bind IP.
                    OutputProvider.WriteLine("Listing memory-dump files on server '{0}'\n", Server);
                    OutputProvider.WriteLine("{0,-77} {1,-15} {2,-15}", "File name ", "Size (MB)", "Creation Time");
                    OutputProvider.WriteLine("{0,-77} {1,-15} {2,-15}", "----------", "---------", "-----------");
                }
                else
                {
                    OutputProvider.WriteLine("No memory-dump file exists on server '{0}'", Server);
                }
                // With no files the loop does not run, so only the "no file" message and a blank
                // line are printed.
                for (int i = 0; i < filesInfo.Length; ++i)
                {
                    // Names longer than 80 characters become their first 73 characters plus "...",
                    // 76 in all, which fits the 77-wide column. A 90-character name prints as 76
                    // characters, while names of 78 to 80 characters stay whole and overflow the
                    // column.
                    string trimmedName = filesInfo[i].FileName.Length > 80 ? filesInfo[i].FileName.Substring(0, 73) + "..." : filesInfo[i].FileName;
                    // Size is printed exactly as the server returns it.
                    OutputProvider.WriteLine("{0,-77} {1,-15} {2,-15}", trimmedName, filesInfo[i].Size,
                        filesInfo[i].DateCreated);
                }

                OutputProvider.WriteLine("");
            }
            catch (Exception exc)
            {
                OutputProvider.WriteErrorLine("Error: {0}", exc.Message);
            }
            finally
            {
                _nCache.Dispose();
            }
        }
        private FileMetaInfo[] SortFileMetaInfoAscending(FileMetaInfo[] filesInfo)
        {
            // Sorting a clone leaves the server's array untouched, so the catch can still return
            // it in its original order if parsing fails mid-sort.
            FileMetaInfo[] InfoClone = ((FileMetaInfo[])filesInfo.Clone());

            try
            {
                Array.Sort(InfoClone, delegate(FileMetaInfo file1, FileMetaInfo file2)
                {
                    // DateTime.Parse uses the current culture, and an unparseable DateCreated
                    // throws out of the comparison into the catch below.
                    DateTime one = DateTime.Parse(file1.DateCreated);
                    DateTime two = DateTime.Parse(file2.DateCreated);
                    return one.CompareTo(two);
                });
            }
            catch
            {
                // if could not be parsed correctly
                return filesInfo;
            }

            return InfoClone;
        }

        #endregion


        #region /   --- PowerShell ---   /

        protected override void BeginProcessing()
        {
            try
            {
                AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(AssemblyResolver.GetAssembly);
                OutputProvider = new ToolsOutput.PowerShellOutputConsole(this);

                TOOLNAME = "Get-MemoryDumpList";
                // The listing runs once here; ProcessRecord is empty, so piped input does not
                // repeat it.
                GetMemoryDumps();
            }
            catch (Exception exc)
            {
                OutputProvider.WriteErrorLine(exc);
            }
        }

        public void InitializeCommandLinePrameters(string[] args)
        {
            object parameters = this;
            // The parser takes a ref object, so this instance is passed through an object
            // variable, and it fills the cmdlet's parameter properties from args.
            CommandLineArgumentParser.CommandLineParser(ref parameters, args);
        }

        protected override void ProcessRecord()
        {
        }

        #endregion
    }
}
