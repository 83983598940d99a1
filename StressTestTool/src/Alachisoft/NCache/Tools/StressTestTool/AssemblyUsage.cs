/*
 * Prints the command-line help for the stress-test tool. The per-option list comes from the tool
 * itself, and the examples are built from the parser's long-switch prefix, so both follow the
 * option definitions without being restated here.
 */
using System;
using Alachisoft.NCache.Automation;
using Alachisoft.NCache.Automation.NetCore.Util;
using StressTestTool.NetCore;

namespace Alachisoft.NCache.Tools.StressTestTool
{
    internal sealed class AssemblyUsage
    {
        /// <summary>
        /// The caller supplies the configured tool so GenerateOptionUsage can describe the options
        /// the parser actually accepts.
        /// </summary>
        public static void PrintUsage(StressTest tool)
        {
            // A verbatim interpolated string: doubled quotes produce literal quote marks. The
            // prefix constant is interpolated so the examples match the real switch syntax.
            // Example 3 shows that a comma-separated server list replaces the deployment details
            // from client.ncconf.
            Console.WriteLine($@"NOTE: Please note that switches can be used with hyphens (-) for short notations and double hyphens (--) for full name notations.

Usage: test-stress [--cache-name] <string> [--server <string>] [--data-size <int>] [--gets-per-iteration <int>] [--items-count <int>] [--no-logo] [--reporting-interval <int>] [--sliding-expiration <int>] [--test-case-iteration-delay <int>] [--test-case-iterations <int>] [--thread-count <int>] [--updates-per-iteration <int>] [--user-id <string> --password <string>]test-stress [--cache-name] <string> [--server <string>] [--data-size <int>] [--gets-per-iteration <int>] [--items-count <int>] [--no-logo] [--reporting-interval <int>] [--sliding-expiration <int>] [--test-case-iteration-delay <int>] [--test-case-iterations <int>] [--thread-count <int>] [--updates-per-iteration <int>] [--user-id <string> --password <string>].

Description:
    test-stress tool enables users to quickly simulate heavy transactional load on a given cache. And, this helps you see how NCache actually performs under stress in your own environment. Please watch NCache performance counters in NCache Manager ""statistics"" or regular PerfMon.

{tool.GenerateOptionUsage()}

Examples:

    --------------------------  Example 1  --------------------------

    test-stress {CLIParameters.LongPrefix}cache-name defaultCache

    This command executes stresstesttool on defaultCache.This command reads deployment details specified in client.ncconf


    --------------------------  Example 2  --------------------------

    test-stress {CLIParameters.LongPrefix}cache-name defaultCache {CLIParameters.LongPrefix}data-size 2048

    This command executes stresstesttool on defaultCache and will add items of size 2kb. This command reads deployment details specified in client.ncconf


    --------------------------  Example 3  --------------------------

    test-stress {CLIParameters.LongPrefix}cache-name defaultCache {CLIParameters.LongPrefix}data-size 2048 {CLIParameters.LongPrefix}server 203.0.113.11,203.0.113.10

    This command executes stresstesttool on defaultCache and will add items of size 2kb. This command ignores deployment details specified in client.ncconf
");
        }
    }
}
