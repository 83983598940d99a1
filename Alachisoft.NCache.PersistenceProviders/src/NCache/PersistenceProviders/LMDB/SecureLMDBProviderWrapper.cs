/*
 * Wraps an LMDB persistence provider so that each of its operations runs under a Windows account
 * whose credentials are given at construction. The constructor logs that account on through the
 * Win32 LogonUser call and keeps the resulting token. Each interface method then checks the token,
 * logs on again through InitializeAccessHandle if the token is null, and passes a lambda that
 * forwards to the inner provider into WindowsIdentity.RunImpersonated, which runs it under that
 * account. Methods that return a value use the generic overload, so the inner result passes
 * straight back to the caller.
 */
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Principal;

using Microsoft.Win32.SafeHandles;

using Alachisoft.NCache.Runtime.DataPersistence;

namespace Alachisoft.NCache.PersistenceProviders.LMDB
{
    internal class SecureLMDBProviderWrapper : IDataPersistenceProvider
    {
        /// <summary>
        /// Domain, user name and password are kept after construction so that
        /// InitializeAccessHandle can repeat the same logon later.
        /// </summary>
        string _domainName;
        string _userName;
        string _password;
        /// <summary>
        /// Every forwarded call goes to this single inner instance, which the constructor creates.
        /// </summary>
        LMDBPersistenceProvider _lmdbProvider;
        /// <summary>
        /// Logon token that RunImpersonated uses, filled by the out parameter of LogonUser in the
        /// constructor and in InitializeAccessHandle.
        /// </summary>
        SafeAccessTokenHandle _accessHandle;
        /// <summary>
        /// Win32 constant that tells LogonUser to use the system's default logon provider.
        /// </summary>
        private const int LOGON32_PROVIDER_DEFAULT = 0;
        /// <summary>
        /// Win32 constant for an interactive logon type, which LogonUser uses to build the token.
        /// </summary>
        private const int LOGON32_LOGON_INTERACTIVE = 2;

        /// <summary>
        /// SetLastError = true makes Marshal.GetLastWin32Error return the error that LogonUser set,
        /// and the Unicode charset binds to the wide-character entry point.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern bool LogonUser(string lpszUsername, string lpszDomain, string lpszPassword, int dwLogonType, int dwLogonProvider, out SafeAccessTokenHandle phToken);

        /// <summary>
        /// Throws Win32Exception if the credentials are rejected, so no wrapper is returned without
        /// a successful logon.
        /// </summary>
        public SecureLMDBProviderWrapper(string domainName, string userName, string password)
        {
            _domainName = domainName;
            _userName = userName;
            _password = password;
            // The inner provider is created before the logon, so if the logon fails it is never
            // used.
            _lmdbProvider = new LMDBPersistenceProvider();

            // The token comes from the same logon call that InitializeAccessHandle makes.
            bool logonResult = LogonUser(_userName, _domainName, _password, LOGON32_LOGON_INTERACTIVE, LOGON32_PROVIDER_DEFAULT, out _accessHandle);
            if (!logonResult)
                throw new Win32Exception(Marshal.GetLastWin32Error());
        }

        public void RemoveSafeDeletedRows()
        {
        }

        public void ClearDataset(DatasetIdentifier datasetId)
        {
            // If the token is null, a fresh logon is done before impersonating; that logon can
            // also throw Win32Exception.
            if (_accessHandle == null) InitializeAccessHandle();

            // RunImpersonated runs the lambda under the token's identity and restores the caller's
            // identity afterwards, even if the inner call throws.
            WindowsIdentity.RunImpersonated(
            _accessHandle,
            // User action
            () =>
            {
                _lmdbProvider.ClearDataset(datasetId);
            }
            );
        }

        public void Destroy()
        {
            if (_accessHandle == null) InitializeAccessHandle();
            WindowsIdentity.RunImpersonated(
            _accessHandle,
            // User action
            () =>
            {
                _lmdbProvider.Destroy();
            }
             );
        }


        /// <summary>
        /// The inner provider is disposed while impersonating, like every other call.
        /// </summary>
        public void Dispose()
        {
            if (_accessHandle == null) InitializeAccessHandle();
            WindowsIdentity.RunImpersonated(
            _accessHandle,
            // User action
            () =>
            {
                _lmdbProvider.Dispose();
            }
            );
        }

        public void DisposeDataset(DatasetIdentifier datasetId)
        {
            if (_accessHandle == null) InitializeAccessHandle();
            WindowsIdentity.RunImpersonated(
            _accessHandle,
            // User action
            () =>
            {
                _lmdbProvider.DisposeDataset(datasetId);
            }
            );
        }

        public void Initialize(string databaseName, IDictionary parameters)
        {
            if (_accessHandle == null) InitializeAccessHandle();
            WindowsIdentity.RunImpersonated(
            _accessHandle,
            // User action
            () =>
            {
                _lmdbProvider.Initialize(databaseName, parameters);
            }
            );
        }

        /// <summary>
        /// Returns through the generic RunImpersonated overload. For example, a key read inside the
        /// lambda comes back as the same KeyValuePair the inner provider produced.
        /// </summary>
        public KeyValuePair<string, string> LoadData(DatasetIdentifier datasetId, string key)
        {
            if (_accessHandle == null) InitializeAccessHandle();
            return WindowsIdentity.RunImpersonated(
            _accessHandle,
            // User action
            () =>
            {
                return _lmdbProvider.LoadData(datasetId, key);
            }
            );
        }

        /// <summary>
        /// Batch read for many keys, delegated in a single impersonated call rather than one call
        /// per key.
        /// </summary>
        public IDictionary<string, string> LoadData(DatasetIdentifier datasetId, ICollection<string> keys)
        {
            if (_accessHandle == null) InitializeAccessHandle();
            return WindowsIdentity.RunImpersonated(
            _accessHandle,
            // User action
            () =>
            {
                return _lmdbProvider.LoadData(datasetId, keys);
            }
            );
        }

        public IDictionary<string, string> LoadDataset(DatasetIdentifier datasetId)
        {
            if (_accessHandle == null) InitializeAccessHandle();
            return WindowsIdentity.RunImpersonated(
            _accessHandle,
            // User action
            () =>
            {
                return _lmdbProvider.LoadDataset(datasetId);
            }
            );
        }

        /// <summary>
        /// The item count is computed by the inner provider under the impersonated identity and
        /// returned as is.
        /// </summary>
        public long GetDatasetItemsCount(DatasetIdentifier datasetId)
        {
            if (_accessHandle == null) InitializeAccessHandle();
            return WindowsIdentity.RunImpersonated(
            _accessHandle,
            // User action
            () =>
            {
                return _lmdbProvider.GetDatasetItemsCount(datasetId);
            }
            );
        }

        public void RemoveData(DatasetIdentifier datasetId, string key)
        {
            if (_accessHandle == null) InitializeAccessHandle();
            WindowsIdentity.RunImpersonated(
            _accessHandle,
            // User action
            () =>
            {
                _lmdbProvider.RemoveData(datasetId, key);
            }
            );
        }

        /// <summary>
        /// Batch removal, forwarded as one impersonated call for the whole key collection.
        /// </summary>
        public void RemoveData(DatasetIdentifier datasetId, ICollection<string> keys)
        {
            if (_accessHandle == null) InitializeAccessHandle();
            WindowsIdentity.RunImpersonated(
            _accessHandle,
            // User action
            () =>
            {
                _lmdbProvider.RemoveData(datasetId, keys);
            }
            );
        }

        public void StoreData(DatasetIdentifier datasetId, string key, StorageEntryInfo entryInfo)
        {
            if (_accessHandle == null) InitializeAccessHandle();
            WindowsIdentity.RunImpersonated(
            _accessHandle,
            // User action
            () =>
            {
                _lmdbProvider.StoreData(datasetId, key, entryInfo);
            }
            );
        }

        /// <summary>
        /// Batch store, in which the whole dictionary of entries is passed to the inner provider in
        /// one impersonated call.
        /// </summary>
        public void StoreData(DatasetIdentifier datasetId, IDictionary<string, StorageEntryInfo> keyValuePairs)
        {
            if (_accessHandle == null) InitializeAccessHandle();
            WindowsIdentity.RunImpersonated(
            _accessHandle,
            // User action
            () =>
            {
                _lmdbProvider.StoreData(datasetId, keyValuePairs);
            }
            );
        }

        /// <summary>
        /// Any failure of the connection check in the inner provider surfaces to the caller from
        /// inside RunImpersonated.
        /// </summary>
        public void TestConnection()
        {
            if (_accessHandle == null) InitializeAccessHandle();
            WindowsIdentity.RunImpersonated(
            _accessHandle,
            // User action
            () =>
            {
                _lmdbProvider.TestConnection();
            }
            );
        }

        public void CreateStore()
        {
            if (_accessHandle == null) InitializeAccessHandle();
            WindowsIdentity.RunImpersonated(
            _accessHandle,
            // User action
            () =>
            {
                _lmdbProvider.CreateStore();
            }
            );
        }

        public void VerifyStore()
        {
            if (_accessHandle == null) InitializeAccessHandle();
            WindowsIdentity.RunImpersonated(
            _accessHandle,
            // User action
            () =>
            {
                _lmdbProvider.VerifyStore();
            }
            );
        }

        /// <summary>
        /// Repeats the constructor's logon with the stored credentials and overwrites
        /// _accessHandle. When the logon is refused it throws Win32Exception carrying the last
        /// Win32 error code.
        /// </summary>
        private void InitializeAccessHandle()
        {
            bool logonResult = LogonUser(_userName, _domainName, _password, LOGON32_LOGON_INTERACTIVE, LOGON32_PROVIDER_DEFAULT, out _accessHandle);
            if (!logonResult)
                throw new Win32Exception(Marshal.GetLastWin32Error());
        }

        /// <summary>
        /// The inner provider creates the reader while impersonation is active. The reader object
        /// is then returned to the caller after RunImpersonated has restored the caller's identity.
        /// </summary>
        public IDataReader<string,string> GetDatasetReader(DatasetIdentifier datasetId)
        {
            if (_accessHandle == null) InitializeAccessHandle();
            return WindowsIdentity.RunImpersonated(
            _accessHandle,
            // User action
            () =>
            {
                return _lmdbProvider.GetDatasetReader(datasetId);
            }
            );
        }
    }
}
