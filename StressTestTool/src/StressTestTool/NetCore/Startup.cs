/*
 * Works out whether the tool was launched by Web Manager or from a console and runs the test on a
 * separate task. A numeric second argument is read as a time limit in milliseconds, and its
 * presence marks a Web Manager launch. In that mode the arguments are reshaped, explicit client
 * certificates are turned off, and a loop polls the task until the limit passes or the task ends,
 * then stops the test and exits the process. Console runs just wait for the task.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace StressTestTool.NetCore
{
    class Startup
    {
        public void StressTest(string[] args)
        {
            try
            {
                int executionTime = GetExecutionTime(args);
                // A zero limit, whether absent or not a number, means a console run with no time
                // limit.
                bool fromWebManager = executionTime != 0;

                Configuration config = ConfigurationManager.OpenMappedExeConfiguration(new ExeConfigurationFileMap { ExeConfigFilename = "tools.config" }, ConfigurationUserLevel.None);

                var stressTest = new Alachisoft.NCache.Tools.StressTestTool.StressTest();

                if (fromWebManager)
                {
                    Alachisoft.NCache.Common.TLS.ManagementClientTlsIdentity.RequireExplicitCertificate = false;
                }

                Task stressTestExecutionTask =
                    fromWebManager ?
                    new Task(() => stressTest.Run(GetCommandLineArguments(args), fromWebManager)) :
                    new Task(() => stressTest.Run(args, fromWebManager));

                Stopwatch taskExecutionTimer = Stopwatch.StartNew();

                stressTestExecutionTask.Start();

                // Polls every 10 seconds, so shutdown can lag the limit by up to that long.
                // Environment.Exit ends the process, so the Wait below is reached only in console
                // mode.
                while (fromWebManager)
                {
                    Thread.Sleep(10 * 1000);

                    if (Convert.ToInt32(taskExecutionTimer.ElapsedMilliseconds) >= executionTime ||
                        stressTestExecutionTask.IsFaulted ||
                        stressTestExecutionTask.IsCanceled ||
                        stressTestExecutionTask.IsCompleted)
                    {
                        stressTest.StopTask();
                        Environment.Exit(0);
                    }
                }
                stressTestExecutionTask?.Wait();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
            }
        }

        private static int GetExecutionTime(string[] args)
        {
            try
            {
                // For example, ["myCache", "60000", "user", "pw"] gives 60000. In "--cache-name
                // x", "x" fails to parse and gives 0.
                if (args.Length >= 2) return Convert.ToInt32(args[1]);
            }
            catch (FormatException)
            {
            }
            return 0;
        }

        private static string[] GetCommandLineArguments(string[] args)
        {
            // Web Manager will always send cache name as the first argument
            string cacheName = null;

            if (args.Length != 0)
            {
                cacheName = args[0];
            }

            // With the example above this yields ["myCache", "user", "pw"]. Other lengths give
            // null credentials, which Run treats as no login.
            if (args.Length == 4)
            {
                return new string[] { cacheName, args[2], args[3] };
            }
            else
            {
                return new string[] { cacheName, null, null };
            }
        }
    }
}
