/*
 * Runs every LiteDB persistence operation under the identity of a configured Windows account. The
 * constructor logs that account on with LogonUser and keeps the token. Each interface method then
 * calls the matching method of an inner LiteDBProvider inside WindowsIdentity.RunImpersonated and
 * passes results straight back. Readers are wrapped in SecureLiteDBReader, which holds the same
 * token so every step of enumeration also runs as that account. If the token field is null when a
 * method starts, that method logs on again before delegating.
 */
using Alachisoft.NCache.Common.Enum;
using Alachisoft.NCache.Common.Logger;
using Alachisoft.NCache.Runtime.DataPersistence;
using Microsoft.Win32.SafeHandles;
using System;
using System.Collections;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.ComponentModel;
using System.Collections.Generic;
using Alachisoft.NCache.PersistenceProviders.Enum;
using Alachisoft.NCache.PersistenceProviders.Management;

namespace Alachisoft.NCache.PersistenceProviders.LiteDB
{
    class SecureLiteDBProvider : Runtime.DataPersistence.IDataPersistenceProvider
    {
        #region [ Fields ]

        /// <summary>
        /// The credentials are kept so InitializeAccessHandle can log on again later with the same
        /// account.
        /// </summary>
        string _domainName, _userName, _password;
        LiteDBProvider _liteProvider;

        /// <summary>
        /// Token returned by LogonUser, shared with every reader this provider creates.
        /// </summary>
        SafeAccessTokenHandle _accessHandle;

        #endregion



        /// <summary>
        /// These two constants select an interactive logon through the default logon provider, and
        /// both LogonUser calls pass them.
        /// </summary>
        private const int LOGON32_PROVIDER_DEFAULT = 0;
        const int LOGON32_LOGON_INTERACTIVE = 2;

        /// <summary>
        /// SetLastError is needed so that Marshal.GetLastWin32Error reports why a failed logon was
        /// rejected.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern bool LogonUser(String lpszUsername, String lpszDomain, String lpszPassword,
            int dwLogonType, int dwLogonProvider, out SafeAccessTokenHandle phToken);

        /// <summary>
        /// The inner provider is built before the logon attempt. A failed logon throws
        /// Win32Exception with the system error code, so the caller never gets the object.
        /// </summary>
        public SecureLiteDBProvider(string domainName, string userName, string password, OpenDatabaseMode databaseMode, ILogger logger)
        {
            this._domainName = domainName;
            this._userName = userName;
            this._password = password;
            _liteProvider = new LiteDBProvider(databaseMode, logger);

            if (!LogonUser(
            _userName, _domainName, _password,
            LOGON32_LOGON_INTERACTIVE, LOGON32_PROVIDER_DEFAULT,
            out _accessHandle))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
        }
        public void RemoveSafeDeletedRows()
        {
            
        }
        /// <summary>
        /// RunImpersonated runs the lambda on the calling thread under the token, and restores the
        /// original identity when the lambda returns or throws.
        /// </summary>
        public void ClearDataset(DatasetIdentifier dataSetIdentifier)
        {
            if (_accessHandle == null) InitializeAccessHandle();

            WindowsIdentity.RunImpersonated(
                  _accessHandle,
                  () =>
                  {
                      _liteProvider.ClearDataset(dataSetIdentifier);
                  });
        }

        /// <summary>
        /// Access checks made while the inner provider destroys its store are made against the
        /// logged-on account, not the process identity.
        /// </summary>
        public void Destroy()
        {
            if (_accessHandle == null) InitializeAccessHandle();

            WindowsIdentity.RunImpersonated(
                  _accessHandle,
                  () =>
                  {
                      _liteProvider.Destroy();
                  });
        }

        /// <summary>
        /// Disposal also goes through impersonation. If the token is null, a fresh logon happens
        /// just to release the inner provider.
        /// </summary>
        public void Dispose()
        {
            if (_accessHandle == null) InitializeAccessHandle();

            WindowsIdentity.RunImpersonated(
                  _accessHandle,
                  () =>
                  {
                      _liteProvider.Dispose();
                  });
        }

        public void DisposeDataset(DatasetIdentifier dataSetIdentifier)
        {
            if (_accessHandle == null) InitializeAccessHandle();

            WindowsIdentity.RunImpersonated(
                  _accessHandle,
                  () =>
                  {
                      _liteProvider.DisposeDataset(dataSetIdentifier);
                  });
        }

        /// <summary>
        /// The inner provider is also initialized as the logged-on account, so whatever it touches
        /// during setup is checked against that account.
        /// </summary>
        public void Initialize(string databaseName, IDictionary parameters)
        {
            if (_accessHandle == null) InitializeAccessHandle();

            WindowsIdentity.RunImpersonated(
                  _accessHandle,
                  () =>
                  {
                      _liteProvider.Initialize(databaseName, parameters);
                  });
        }

        /// <summary>
        /// The Func overload of RunImpersonated returns the lambda's result, so the inner key/value
        /// pair passes through unchanged.
        /// </summary>
        public KeyValuePair<string, string> LoadData(DatasetIdentifier dataSetIdentifier, string key)
        {
            if (_accessHandle == null) InitializeAccessHandle();

            return WindowsIdentity.RunImpersonated(
                  _accessHandle,
                  () =>
                  {
                      return _liteProvider.LoadData(dataSetIdentifier, key);
                  });          
        }

        /// <summary>
        /// The bulk load is one impersonated call, and the whole key collection goes to the inner
        /// provider at once.
        /// </summary>
        public IDictionary<string, string> LoadData(DatasetIdentifier dataSetIdentifier, ICollection<string> keys)
        {
            if (_accessHandle == null) InitializeAccessHandle();

            return WindowsIdentity.RunImpersonated(
                  _accessHandle,
                  () =>
                  {
                      return _liteProvider.LoadData(dataSetIdentifier, keys);
                  });
        }

        public IDictionary<string, string> LoadDataset(DatasetIdentifier dataSetIdentifier)
        {
            if (_accessHandle == null) InitializeAccessHandle();

            return WindowsIdentity.RunImpersonated(
                  _accessHandle,
                  () =>
                  {
                      return _liteProvider.LoadDataset(dataSetIdentifier);
                  });
        }

        public long GetDatasetItemsCount(DatasetIdentifier dataSetIdentifier)
        {
            if (_accessHandle == null) InitializeAccessHandle();

            return WindowsIdentity.RunImpersonated(
                  _accessHandle,
                  () =>
                  {
                      return _liteProvider.GetDatasetItemsCount(dataSetIdentifier);
                  });
        }

        public void RemoveData(DatasetIdentifier dataSetIdentifier, string key)
        {
            if (_accessHandle == null) InitializeAccessHandle();

            WindowsIdentity.RunImpersonated(
                  _accessHandle,
                  () =>
                  {
                       _liteProvider.RemoveData(dataSetIdentifier, key);
                  });
        }

        public void RemoveData(DatasetIdentifier dataSetIdentifier, ICollection<string> keys)
        {
            if (_accessHandle == null) InitializeAccessHandle();

            WindowsIdentity.RunImpersonated(
                  _accessHandle,
                  () =>
                  {
                      _liteProvider.RemoveData(dataSetIdentifier, keys);
                  });
        }

        public void StoreData(DatasetIdentifier dataSetIdentifier, string key, StorageEntryInfo entryInfo)
        {
            if (_accessHandle == null) InitializeAccessHandle();

            WindowsIdentity.RunImpersonated(
                  _accessHandle,
                  () =>
                  {
                      _liteProvider.StoreData(dataSetIdentifier, key, entryInfo);
                  });
        }

        public void StoreData(DatasetIdentifier dataSetIdentifier, IDictionary<string, StorageEntryInfo> keyValuePairs)
        {
            if (_accessHandle == null) InitializeAccessHandle();

            WindowsIdentity.RunImpersonated(
                  _accessHandle,
                  () =>
                  {
                      _liteProvider.StoreData(dataSetIdentifier, keyValuePairs);
                  });
        }

        /// <summary>
        /// A bad account shows up as a Win32Exception at construction or when the token is
        /// refreshed, before the inner test runs.
        /// </summary>
        public void TestConnection()
        {
            if (_accessHandle == null) InitializeAccessHandle();

            WindowsIdentity.RunImpersonated(
                  _accessHandle,
                  () =>
                  {
                      _liteProvider.TestConnection();
                  });
        }

        public void CreateStore()
        {
            if (_accessHandle == null) InitializeAccessHandle();

            WindowsIdentity.RunImpersonated(
                  _accessHandle,
                  () =>
                  {
                      _liteProvider.CreateStore();
                  });
        }

        public void VerifyStore()
        {
            if (_accessHandle == null) InitializeAccessHandle();

            WindowsIdentity.RunImpersonated(
                  _accessHandle,
                  () =>
                  {
                      _liteProvider.VerifyStore();
                  });
        }

        /// <summary>
        /// Repeats the constructor's logon with the stored credentials and overwrites the token
        /// field. Failure throws Win32Exception with the last Win32 error.
        /// </summary>
        private void InitializeAccessHandle()
        {
            if (!LogonUser(
            _userName, _domainName, _password,
            LOGON32_LOGON_INTERACTIVE, LOGON32_PROVIDER_DEFAULT,
            out _accessHandle))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
        }

        /// <summary>
        /// The inner reader is created under impersonation and then wrapped, so its later MoveNext
        /// and Current calls also run as the logged-on account rather than as the process identity.
        /// </summary>
        public IDataReader<string, string> GetDatasetReader(DatasetIdentifier dataSetIdentifier)
        {
            if (_accessHandle == null) InitializeAccessHandle();

            return new SecureLiteDBReader(_accessHandle,
                WindowsIdentity.RunImpersonated(
                  _accessHandle,
                  () =>
                  {
                     return _liteProvider.GetDatasetReader(dataSetIdentifier);
                  }));
        } 
    }

    /// <summary>
    /// Wraps another reader so that Current, MoveNext, Reset and Dispose each run impersonated with
    /// the token it was given. It never refreshes or disposes that token.
    /// </summary>
    class SecureLiteDBReader: IDataReader<string, string>
    {
        #region [ Fields ]

        SafeAccessTokenHandle _accessHandle;
        IDataReader<string, string> _liteDBReader;

        #endregion

        public SecureLiteDBReader(SafeAccessTokenHandle accessHandle, IDataReader<string, string> liteDBReader)
        {
          
            // Both arguments are required because every member uses both.
            if (accessHandle == null) throw new ArgumentNullException("accessHandle");
            if (liteDBReader == null) throw new ArgumentNullException("liteDBReader");

            this._accessHandle = accessHandle;
            this._liteDBReader = liteDBReader;
        }

        /// <summary>
        /// Even this getter runs impersonated, matching the other members.
        /// </summary>
        public KeyValuePair<string, string> Current
        {
            get
            {
                return WindowsIdentity.RunImpersonated(
                  _accessHandle,
                  () =>
                  {
                      return _liteDBReader.Current;
                  });

            }
        }

        public void Dispose()
        {
            WindowsIdentity.RunImpersonated(
                  _accessHandle,
                  () =>
                  {
                      _liteDBReader.Dispose();
                  });
        }

        /// <summary>
        /// Returns the inner reader's result, and false marks the end of the dataset.
        /// </summary>
        public bool MoveNext()
        {
            return WindowsIdentity.RunImpersonated(
                  _accessHandle,
                  () =>
                  {
                      return _liteDBReader.MoveNext();

                  });
        }

        public void Reset()
        {
            WindowsIdentity.RunImpersonated(
                  _accessHandle,
                  () =>
                  {
                      _liteDBReader.Reset();
                  });
        }
    }
}
