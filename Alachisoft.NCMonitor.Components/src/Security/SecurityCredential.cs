/*
 * Holds one successful login: machine, user name, password and the Windows principal and identity
 * built from it. MonitorSecurityManager creates it after authentication. Every field is set only
 * in the constructor, and the properties are read-only.
 */
using System.Security.Principal;
using Alachisoft.NCMonitor.Components.Util;

namespace Alachisoft.NCMonitor.Components.Security
{
    public sealed class SecurityCredential
    {
        private string _machineName;
        private string _userName;
        private string _password;
        private WindowsPrincipal _windowsPrincipal;
        private WindowsIdentity _windowsIdentity;


        public string MachineName
        {
            get { return _machineName; }
        }

        public string UserName
        {
            get { return _userName; }
        }

        /// <summary>
        /// Returns the password exactly as it was passed to the constructor.
        /// </summary>
        public string Password
        {
            get { return _password; }
        }

        public WindowsPrincipal ExecutionPrincipal
        {
            get { return _windowsPrincipal; }
        }

        public WindowsIdentity ExecutionIdentity
        {
            get { return _windowsIdentity; }
        }

        /// <summary>
        /// Stores the arguments as given, without null checks. MonitorSecurityManager builds the
        /// principal from the identity passed here.
        /// </summary>
        public SecurityCredential(string machineName, string userName, string password, WindowsPrincipal windowsPrincipal, WindowsIdentity windowsIdentity)
        {
            _machineName = machineName;
            _userName = userName;
            _password = password;
            _windowsPrincipal = windowsPrincipal;
            _windowsIdentity = windowsIdentity;
        }
    }
}
