/*
 * Runs one stress-test session on top of a shared base class that parses options and drives the
 * load. Run has two argument paths. Web Manager passes a fixed array of cache name, user and
 * password, which is turned into a cache-name switch and optional credentials. A console run
 * passes its switches straight to the parser. After parsing, the method either prints help or
 * starts testing, and any exception is written to the console output rather than rethrown.
 */
using System;
using System.Linq;
using Alachisoft.NCache.Automation;
using Alachisoft.NCache.Automation.NetCore.Util;
using Alachisoft.NCache.Automation.ToolsOutput;
using System.Security;
using System.Management.Automation;

namespace Alachisoft.NCache.Tools.StressTestTool
{
    public class StressTest : Automation.ToolsBase.StresstestBase
    {
        public void Run(string[] args, bool fromWebManager)
        {
            try
            {
                OutputProvider = new CommandLineOutputConsole();

                if (fromWebManager)
                {
                    // Credentials are set only when both user and password are non-empty;
                    // otherwise only the cache name is passed.
                    if (!string.IsNullOrEmpty(args[1]) && !string.IsNullOrEmpty(args[2]))
                    {
                        InitializeCommandLinePrameters(new string[] { CLIParameters.LongPrefix + "cache-name", args[0] });
                        Credentials = new PSCredential(args[1], ToSecureString(args[2]));
                    }
                    else
                    {
                        InitializeCommandLinePrameters(new string[] { CLIParameters.LongPrefix + "cache-name", args[0] });
                    }
                }
                else
                {
                    InitializeCommandLinePrameters(args);
                }


                // The help flag comes from parsing, so this check must follow initialization.
                if (IsUsage==true)
                {
                    AssemblyUsage.PrintUsage(this);
                    return;
                }

                StartTesting();

            }
            catch (Exception e)
            {
                OutputProvider.WriteErrorLine(e);
            }
        }

        public void StopTask()
        {
            base.StopTask();
        }

        public static SecureString ToSecureString(string unsecureString)
        {
            if (unsecureString == null)
                return null;
            // The seed is a new SecureString. Each character is appended, and the final selector
            // makes it read-only. An empty string yields an empty, read-only instance.
            return unsecureString.Aggregate(
                new SecureString(),
                (s, c) =>
                {
                    s.AppendChar(c);
                    return s;
                }, s =>
                {
                    s.MakeReadOnly();
                    return s;
                });
        }
    }
}
