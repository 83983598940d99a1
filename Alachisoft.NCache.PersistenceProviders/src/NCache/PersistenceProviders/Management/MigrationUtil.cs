using Alachisoft.NCache.Common.Enum;
using Alachisoft.NCache.PersistenceProviders.LiteDB;
using Microsoft.Win32.SafeHandles;
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;

namespace Alachisoft.NCache.PersistenceProviders.Management
{
    internal static class MigrationUtil
    {
        /// <summary>
        /// Standard Win32 values: the default logon provider and the interactive logon type.
        /// </summary>
        public const int LOGON32_PROVIDER_DEFAULT = 0;
        public const int LOGON32_LOGON_INTERACTIVE = 2;
        /// <summary>
        /// SetLastError = true keeps the failure code, so Marshal.GetLastWin32Error can read it
        /// after a failed call.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public extern static bool LogonUser(String lpszUsername, String lpszDomain, String lpszPassword, int dwLogonType, int dwLogonProvider, out SafeAccessTokenHandle phToken);

        /// <summary>
        /// Logs the user on interactively and returns the token. A failed logon throws
        /// Win32Exception carrying the last Win32 error.
        /// </summary>
        public static SafeAccessTokenHandle GetAccessHandle(string domain, string username, string password)
        {
            SafeAccessTokenHandle handle = null;
            if (!LogonUser(username, domain, password, LOGON32_LOGON_INTERACTIVE, LOGON32_PROVIDER_DEFAULT, out handle))
            {
                // error codes can be found in winerror.h 

                // Win32Exception automatically fetches the last Win32 error's description
                throw new Win32Exception(Marshal.GetLastWin32Error());
                
            }
            return handle; 
        }

       

        /// <summary>
        /// Accepts only names with a single dot ending in .csv or .json, ignoring case; "a.b.json"
        /// is rejected.
        /// </summary>
        public static EXIMFormat ValidateExtension(string path)
        {
            string fileName = Path.GetFileName(path);
            string extension = Path.GetExtension(fileName).ToLower();
            // "data.json" splits into two parts and passes; "a.b.json" gives three and throws;
            // "data" gives an empty extension and throws.
            string[] fileParts = fileName.Split('.');

            if (fileParts.Length > 2)
                throw new Exception("The specified path must be a path to either .csv or .json file.");
            if (string.IsNullOrEmpty(extension))
                throw new Exception("The specified path must be a path to either .csv or .json file.");


            // The comparison works on the lower-cased extension, so "DATA.JSON" also returns JSON.
            if (extension.Equals(".csv"))
                return EXIMFormat.CSV;
            else if (extension.Equals(".json"))
                return EXIMFormat.JSON;
            else
                throw new Exception("The specified path must be a path to either .csv or .json file.");
        }
        public static string GetDomain(ref string username)
        {
            var domain = string.Empty;
            if (!string.IsNullOrEmpty(username))
            {
                string[] parts = username.Split('\\');
                if (parts.Length > 1)
                {
                    domain = parts[0];
                    username = parts[1];
                }
            }

            return domain;
        }
        public static EXIMBase GetEXIMObject()
        {
            return new JSONEXIMUtil();
        }

    }
}
