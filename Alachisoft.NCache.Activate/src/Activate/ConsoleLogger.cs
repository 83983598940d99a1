/*
 * Writes licensing log messages to the console: errors and information always print, while debug
 * messages print only when _debug is true.
 */
using Alachisoft.NCache.Common.Licensing.Logging;
using System;

namespace Alachisoft.NCache.Activate
{
    internal class ConsoleLogger : ILogger
    {
        public void LogError(string message)
        {
            Log(message);
        }

        private void Log(string message)
        {
            Console.WriteLine(message);
        }

        public void LogInformation(string message)
        {
            Log(message);
        }

        /// <summary>
        /// Starts false, so Debug output is off by default.
        /// </summary>
        bool _debug = false;

        public void Debug(string message)
        {
            if (_debug)
                Log(message);
        }
    }
}
