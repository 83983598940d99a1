/*
 * Two sinks behind one interface let a tool write the same lines either into the PowerShell
 * pipeline of the cmdlet running it or to the process console. Each formatting overload calls
 * string.Format only when arguments are given, so a message with literal braces and no arguments
 * is written unchanged.
 */
using System;
using System.Management.Automation;

namespace Alachisoft.NCache.Automation.ToolsOutput
{
    /// <summary>Where a tool writes its lines: the PowerShell pipeline or the console.</summary>
    public interface IOutputConsole
    {
        void WriteLine(object message);
        void WriteLine(string format, params object[] args);
        void WriteErrorLine(object message);
        void WriteErrorLine(string format, params object[] args);
        void WriteWarning(string format, params object[] args);
    }

    public class PowerShellOutputConsole : IOutputConsole
    {
        private readonly Cmdlet _cmdlet;

        public PowerShellOutputConsole(Cmdlet cmdlet) { _cmdlet = cmdlet; }

        public void WriteLine(object message) => _cmdlet.WriteObject(message?.ToString());
        /// <summary>
        /// The cast to object selects the object overload instead of recursing into this one.
        /// </summary>
        public void WriteLine(string format, params object[] args) => WriteLine((object)(args.Length == 0 ? format : string.Format(format, args)));
        public void WriteErrorLine(object message)
        {
            // An Exception passed in keeps its type and stack trace in the error record; any other
            // message is wrapped. The cmdlet's type name serves as the error id.
            Exception e = message as Exception ?? new Exception(message?.ToString());
            _cmdlet.WriteError(new ErrorRecord(e, _cmdlet.GetType().Name, ErrorCategory.NotSpecified, null));
        }
        public void WriteErrorLine(string format, params object[] args) => WriteErrorLine((object)(args.Length == 0 ? format : string.Format(format, args)));
        public void WriteWarning(string format, params object[] args) => _cmdlet.WriteWarning(args.Length == 0 ? format : string.Format(format, args));
    }

    public class CommandLineOutputConsole : IOutputConsole
    {
        public void WriteLine(object message) => Console.WriteLine(message);
        public void WriteLine(string format, params object[] args) => Console.WriteLine(args.Length == 0 ? format : string.Format(format, args));
        public void WriteErrorLine(object message) => Console.Error.WriteLine(message);
        public void WriteErrorLine(string format, params object[] args) => Console.Error.WriteLine(args.Length == 0 ? format : string.Format(format, args));
        /// <summary>
        /// On the console, warnings go to standard output rather than standard error, with no
        /// marker setting them apart.
        /// </summary>
        public void WriteWarning(string format, params object[] args) => Console.WriteLine(args.Length == 0 ? format : string.Format(format, args));
    }
}
