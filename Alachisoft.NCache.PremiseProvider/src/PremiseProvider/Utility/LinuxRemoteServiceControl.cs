/*
 * Runs service control commands on a remote Linux machine over SSH with password login, piping the
 * same password to sudo. Callers build a command with GetCommand from one of the systemctl
 * templates and pass it to PerformLinuxManagementCommand, which throws CommandFailedException with
 * the trimmed error text when the exit status is non-zero.
 */
using System;
using Renci.SshNet;

namespace Alachisoft.NCache.PremiseProvider.Utility
{
    static class LinuxRemoteServiceControl
    {
        #region [Command Templates]

        /// <summary>
        /// Each template takes a systemctl action as {0}, so GetCommand(template, "restart") yields
        /// "systemctl restart" followed by the service name.
        /// </summary>
        internal const string GardaRiaServiceCommandText = "systemctl {0} ncached";
        internal const string NBridgeServiceCommandText = "systemctl {0} ncachebridged";
        internal const string NCExecutionServiceCommandText = "systemctl {0} ncexecution";

        #endregion

        class CommandFailedException : Exception
        {
            public CommandFailedException(string message) : base(message)
            {
            }
        }

        public static void PerformLinuxManagementCommand(string machineAddress, ushort sshPort,
            string sudoerUsername, string password, string command)
        {
            ExecuteSudoCommand(machineAddress, sshPort, sudoerUsername, password, command);
        }

        internal static string GetCommand(string commandTemplate, string commandArg)
        {
            return string.Format(commandTemplate, commandArg);
        }

        private static void ExecuteSudoCommand(string machineAddress, ushort sshPort, string username,
            string password, string commandText)
        {
            using (var client = new SshClient(new ConnectionInfo(machineAddress, sshPort, username,
                new PasswordAuthenticationMethod(username, password))))
            {
                client.Connect();

                // Wraps the password in single quotes and writes each embedded quote as '\'' so
                // the shell passes it literally. printf sends it with a newline to sudo -S, which
                // reads the password from stdin.
                string quotedPassword = "'" + (password ?? string.Empty).Replace("'", "'\\''") + "'";
                SshCommand command = client.CreateCommand("printf '%s\\n' " + quotedPassword + " | sudo -S " + commandText);
                command.Execute();
                if (command.ExitStatus != 0)
                {
                    throw new CommandFailedException(FilterErrorStatement(command.Error));
                }
            }
        }

        /// <summary>
        /// Keeps the text after the first colon; with no colon, IndexOf gives -1, so the whole
        /// string is kept. A null input stays null.
        /// </summary>
        private static string FilterErrorStatement(string errorStatement)
        {
            // grab the error after the :, and trim the white spaces
            return errorStatement?.Substring(errorStatement.IndexOf(':') + 1).Trim();
        }
    }
}
