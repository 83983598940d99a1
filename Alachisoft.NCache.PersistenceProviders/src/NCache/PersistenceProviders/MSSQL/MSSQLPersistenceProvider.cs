/*
 * Stores cache datasets in a SQL Server database for NCache's persistence provider contract, and
 * hands SQL text, table setup and upserts to MSSQLUtil. Initialize must run first, because it
 * records the database name and connection string that every other method reads. CreateStore
 * creates the database over a Master-mode connection. It then rewrites the stored connection
 * string to name that database as its initial catalog, so later PersistenceDatabase-mode calls
 * pick it up. Most reads, removals and counts open a fresh connection for each call, bind the
 * dataset id as @dsId, and close the connection before returning. In most methods a metadata
 * dataset switches to the meta-info queries or upsert.
 */
using System;
using System.CodeDom;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Data;
using System.Linq;

using Alachisoft.NCache.PersistenceProviders.SQL;
using Alachisoft.NCache.PersistenceProviders.Util;
using Alachisoft.NCache.Runtime.DataPersistence;
using Alachisoft.NCache.Common.Util;
using Alachisoft.NCache.Common.Logger;

namespace Alachisoft.NCache.PersistenceProviders.MSSQL
{
    /// <summary>
    /// A MS SQL Server store provider class for NCache.
    /// </summary>
    public class MSSQLPersistenceProvider : IDataPersistenceProvider
    {
        /// <summary>
        /// Set by Initialize from the "ConnectionString" entry and later rewritten by CreateStore
        /// so its initial catalog names the new database. MSSQLUtil receives it either directly or
        /// through GetConnectionString.
        /// </summary>
        private string _connectionString;
        /// <summary>
        /// Database name taken as given by Initialize. CreateStore creates the database under this
        /// name and sets it as the catalog, and Destroy drops it.
        /// </summary>
        private string _databaseName;

        /// <summary>
        /// Optional. Only RemoveSafeDeletedRows writes to it, and that call checks for a null
        /// logger first.
        /// </summary>
        public ILogger Logger { get; set; }
        #region IDataPersistenceProvider Members

        /// <summary>
        /// Initialize the DB based on the values provided in the configuration file.
        /// </summary>
        /// <param name="databaseName"></param>
        /// <param name="parameters">Connection string passed as params.</param>
        public void Initialize(string databaseName, System.Collections.IDictionary parameters)
        {
            _databaseName = databaseName; 

            string cnKey = "ConnectionString";

            // The connection string is read only when the dictionary holds this exact key. A
            // missing key leaves _connectionString at whatever value it already had, and a value
            // that is not a string becomes null through the as cast.
            if (parameters != null && parameters.Contains(cnKey))
            {
                _connectionString = parameters[cnKey] as string;
            }

        }

        /// <summary>
        /// Test the connection to the underlying data source.
        /// </summary>
        public void TestConnection()
        {
            // Tests the Master-mode connection, the same mode CreateStore and Destroy use, not the
            // PersistenceDatabase mode used by data operations.
            using (SqlConnection connection = new SqlConnection(MSSQLUtil.Instance.GetConnectionString(_connectionString, MSSQLUtil.ConnectionMode.Master)))
            {
                MSSQLUtil.Instance.TestDBConnection(connection);
            }
        }

        /// <summary>
        /// Create a store based on the provided parameters.
        /// </summary>
        public void CreateStore()
        {
            // Double quotes inside the name are doubled so the whole name stays one quoted
            // identifier: a name of a"b is sent as "a""b". AUTO_CLOSE OFF stops SQL Server from
            // closing the database each time its last connection ends, which would otherwise
            // happen often here because every data method opens and closes its own connection.
            var query = string.Format("CREATE DATABASE \"{0}\"; ALTER DATABASE \"{0}\" SET AUTO_CLOSE OFF", _databaseName?.Replace("\"", "\"\""));

            // CREATE DATABASE runs over the Master-mode connection because the target database
            // does not exist yet.
            using (SqlConnection connection = new SqlConnection(MSSQLUtil.Instance.GetConnectionString(_connectionString, MSSQLUtil.ConnectionMode.Master)))
            {
                try
                {
                    connection.Open();

                    using (SqlCommand command = new SqlCommand(query, connection))
                    {
                        command.ExecuteNonQuery();

                        // Once the database exists, the stored connection string is rebuilt with
                        // the database as InitialCatalog. Later calls then point at it, including
                        // VerifyStore's CreateTableIfNotExists, which receives _connectionString
                        // without going through GetConnectionString.
                        var connectionStringBuilder = new SqlConnectionStringBuilder(_connectionString);
                        connectionStringBuilder.InitialCatalog = _databaseName;
                        _connectionString = connectionStringBuilder.ConnectionString;
                    }

                    if (connection != null)
                    {
                        // Switches the still-open connection to the new database, so the
                        // transaction-mode setup and table creation below run inside it and not in
                        // the database the connection started in.
                        connection.ChangeDatabase(_databaseName);
                    }
                    MSSQLUtil.Instance.ConfigureTransactionMode(connection, _databaseName);
                    MSSQLUtil.Instance.CreateTable(connection, string.Empty);
                }
                finally
                {
                    if (connection != null)
                    {
                        connection.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Verify an already created store.
        /// </summary>
        public void VerifyStore()
        {
            // Checks the PersistenceDatabase-mode connection and then makes sure the table exists.
            // Unlike CreateStore, it neither creates the database nor changes _connectionString.
            using (SqlConnection connection = new SqlConnection(MSSQLUtil.Instance.GetConnectionString(_connectionString, MSSQLUtil.ConnectionMode.PersistenceDatabase)))
            {
                MSSQLUtil.Instance.TestDBConnection(connection);
            }
            MSSQLUtil.Instance.CreateTableIfNotExists(_connectionString, string.Empty);
        }

        /// <summary>
        /// Store the item inside the data source.
        /// </summary>
        /// <param name="dataset">dataset in the data source for read operations.</param>
        /// <param name="key">key to store.</param>
        /// <param name="value">value to store.</param>
        public void StoreData(DatasetIdentifier dataSetIdentifier, string key, StorageEntryInfo storageEntryInfo)
        {
            // Validates the input, wraps the single pair in a one-entry dictionary and hands it to
            // the batch overload, so single and batch writes take the same upsert path.
            var value = storageEntryInfo.Data;
            if (string.IsNullOrEmpty(dataSetIdentifier.DatasetId))
            {
                throw new ArgumentNullException("datasetId");
            }
            if (value == null)
            {
                throw new ArgumentException("value");
            }

            IDictionary<string, StorageEntryInfo> items = new Dictionary<string, StorageEntryInfo>();

            // A null key makes Dictionary.Add throw ArgumentNullException before any database
            // work.
            items.Add(key, storageEntryInfo);
            StoreData(dataSetIdentifier, items);
        }

        /// <summary>
        /// Store the items inside the data source.
        /// </summary>
        /// <param name="dataset">dataset in the data source for read operations.</param>
        /// <param name="keys">keys to store.</param>
        public void StoreData(DatasetIdentifier dataSetIdentifier, IDictionary<string, StorageEntryInfo> storageEntriesInfo)
        {
            // A null or empty DatasetId and a null dictionary both throw before any database work.
            // An empty dictionary is passed on as it is.
            if (string.IsNullOrEmpty(dataSetIdentifier.DatasetId))
            {
                throw new ArgumentNullException("datasetId");
            }
            if (storageEntriesInfo == null)
            {
                throw new ArgumentException("value");
            }

            // Metadata datasets go to the meta-info upsert and all others to the cache-table
            // upsert. RemoveData(keys) calls UpsertCacheTable with true in place of this false,
            // together with its removal entries.
            if (dataSetIdentifier.IsMetaDataDataset)
            {
                MSSQLUtil.Instance.UpsertMetaInfoTable(dataSetIdentifier, storageEntriesInfo, _connectionString, false, string.Empty);
            }
            else
            {
                MSSQLUtil.Instance.UpsertCacheTable(dataSetIdentifier, storageEntriesInfo, _connectionString, false, string.Empty);
            }

        }

        /// <summary>
        /// Retrieve the item from the underlying data source.
        /// </summary>
        /// <param name="dataset">dataset in the data store to search.</param>
        /// <param name="key">key to search.</param>
        /// <returns>object that was fetched</returns>
        public KeyValuePair<string, string> LoadData(DatasetIdentifier dataSetIdentifier, string key)
        {
            if (string.IsNullOrEmpty(dataSetIdentifier.DatasetId))
            {
                throw new ArgumentNullException("datasetId");
            }

            if (string.IsNullOrEmpty(key))
            {
                throw new ArgumentNullException("key");
            }

            SqlDataReader reader = null;
            // Data reads and writes use the PersistenceDatabase-mode connection string. Creating,
            // testing and destroying the store use Master mode.
            using (SqlConnection connection = new SqlConnection(MSSQLUtil.Instance.GetConnectionString(_connectionString, MSSQLUtil.ConnectionMode.PersistenceDatabase)))
            {
                try
                {
                    connection.Open();

                    SqlCommand command;
                    // Both branches bind the same @key and @dsId parameters. Only the query text
                    // differs between the cache table and the meta-info table.
                    if (!dataSetIdentifier.IsMetaDataDataset)
                    {
                        command = new SqlCommand(MSSQLUtil.Instance.CreateSelectSingleRecordQuery(string.Empty), connection);
                        command.Parameters.Add(new SqlParameter("@key", key));
                        command.Parameters.Add(new SqlParameter("@dsId", dataSetIdentifier.DatasetId));
                    }
                    else
                    {
                        command = new SqlCommand(MSSQLUtil.Instance.CreateMetaInfoFetchRecordQuery(string.Empty), connection);
                        command.Parameters.Add(new SqlParameter("@key", key));
                        command.Parameters.Add(new SqlParameter("@dsId", dataSetIdentifier.DatasetId));
                    }


                    // The loop returns on the first row, so at most one row is read and any
                    // further matches are ignored. A database NULL in the value column comes back
                    // as an empty string, because DBNull.ToString returns "".
                    using (reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            return new KeyValuePair<string, string>(key, reader[StringConstants.valColName].ToString());
                        }
                    }
                    // When no row matches, the result is the key paired with a null value, not an
                    // exception.
                    return new KeyValuePair<string, string>(key, null);
                }
                finally
                {
                    if (connection != null)
                    {
                        connection.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Retrieve the items from the underlying data source.
        /// </summary>
        /// <param name="dataset">dataset in the data store to search.</param>
        /// <param name="keys">keys to search.</param>
        /// <returns></returns>
        public IDictionary<string, string> LoadData(DatasetIdentifier dataSetIdentifier, ICollection<string> keys)
        {
            IDictionary<string, string> result = new Dictionary<string, string>();
            if (string.IsNullOrEmpty(dataSetIdentifier.DatasetId))
            {
                throw new ArgumentNullException("datasetId");
            }

            String query;
            string[] parameters;

            // The query builder returns the SQL and, through parameters, the parameter names it
            // placed in that SQL.
            query = MSSQLUtil.Instance.CreateSelectMultipleRecordQuery(keys, out parameters, string.Empty);

            using (SqlConnection connection = new SqlConnection(MSSQLUtil.Instance.GetConnectionString(_connectionString, MSSQLUtil.ConnectionMode.PersistenceDatabase)))
            {
                try
                {
                    connection.Open();

                    using (SqlCommand command = new SqlCommand(query, connection))
                    {
                        command.Parameters.Add(new SqlParameter("@dsId", dataSetIdentifier.DatasetId));
                        var suppliedKeys = keys.ToList();

                        // Names are bound by position to the keys in the collection's enumeration
                        // order. With two keys, parameters[0] takes the first key and
                        // parameters[1] the second.
                        for (int i = 0; i < parameters.Length; i++)
                        {
                            command.Parameters.AddWithValue(parameters[i], suppliedKeys[i]);
                        }
                        using (SqlDataReader reader = command.ExecuteReader())
                        {
                            // Keys with no matching row are simply absent from the result. Columns
                            // are read by name, and a NULL value becomes an empty string. A key
                            // returned twice would make Dictionary.Add throw.
                            while (reader.Read())
                            {
                                var key = reader[StringConstants.keyColName].ToString();
                                var value = reader[StringConstants.valColName].ToString();
                                result.Add(key, value);
                            }
                        }

                        return result;
                    }
                }
                finally
                {
                    if (connection != null)
                    {
                        connection.Close();
                    }
                }
            }
        }

       
        /// <summary>
        /// Gets the complete dataset from the underlying data source.
        /// </summary>
        /// <param name="dataset"></param>
        /// <returns></returns>
        public IDictionary<string, string> LoadDataset(DatasetIdentifier dataSetIdentifier)
        {
            IDictionary<string, string> dataSet = new Dictionary<string, string>();

            if (string.IsNullOrEmpty(dataSetIdentifier.DatasetId))
            {
                throw new ArgumentNullException("datasetId");
            }

            string query = string.Empty;

            // Metadata datasets use the meta-info select and other datasets use the cache-table
            // dataset select. Both are filtered by @dsId.
            if (!dataSetIdentifier.IsMetaDataDataset)
            {
                query = MSSQLUtil.Instance.CreateSelectDatasetQuery(string.Empty);
            }
            else
            {
                query = MSSQLUtil.Instance.CreateSelectMetaInfoQuery(string.Empty);
            }

            using (SqlConnection connection = new SqlConnection(MSSQLUtil.Instance.GetConnectionString(_connectionString, MSSQLUtil.ConnectionMode.PersistenceDatabase)))
            {
                try
                {
                    connection.Open();

                    using (SqlCommand command = new SqlCommand(query, connection))
                    {
                        command.Parameters.Add(new SqlParameter("@dsId", dataSetIdentifier.DatasetId));

                        using (SqlDataReader reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                // Columns are read by position, key first and value second, so
                                // both queries have to select them in that order. GetString throws
                                // on a NULL column, unlike the ToString reads elsewhere, and a
                                // repeated key makes Add throw.
                                dataSet.Add(reader.GetString(0), reader.GetString(1));
                            }
                        }
                        return dataSet;
                    }

                }
                finally
                {
                    if (connection != null)
                    {
                        connection.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Remove the item from the underlying data source.
        /// </summary>
        /// <param name="dataset">dataset in the data source for delete operations.</param>
        /// <param name="key">key to delete.</param>
        public void RemoveData(DatasetIdentifier dataSetIdentifier, string key)
        {
            // Only DatasetId is validated here. The key is bound as given.
            if (string.IsNullOrEmpty(dataSetIdentifier.DatasetId))
            {
                throw new ArgumentNullException("datasetId");
            }

            using (SqlConnection connection = new SqlConnection(MSSQLUtil.Instance.GetConnectionString(_connectionString, MSSQLUtil.ConnectionMode.PersistenceDatabase)))
            {
                try
                {
                    connection.Open();

                    // The delete runs in its own transaction. If ExecuteNonQuery throws, Commit is
                    // skipped, and disposing the uncommitted SqlTransaction rolls the delete back.
                    using (SqlTransaction transaction = connection.BeginTransaction())
                    {
                        string query = string.Empty;
                        // Cache-table and meta-info deletes use different query text but the same
                        // @key and @dsId parameters.
                        if (!dataSetIdentifier.IsMetaDataDataset)
                        {
                            query = MSSQLUtil.Instance.CreateRemoveSingleRecordQuery(string.Empty);
                        }
                        else
                        {
                            query = MSSQLUtil.Instance.CreateRemoveSingleRecordQueryForMetaInfo(string.Empty);
                        }
                        using (SqlCommand command = new SqlCommand(query, connection, transaction))
                        {
                            command.Parameters.Add(new SqlParameter("@key", key));
                            command.Parameters.Add(new SqlParameter("@dsId", dataSetIdentifier.DatasetId));

                            command.ExecuteNonQuery();
                            transaction.Commit();
                        }
                    }
                }
                finally
                {
                    if (connection != null)
                    {
                        connection.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Remove the item from the underlying data source.
        /// </summary>
        /// <param name="dataset">dataset in the data source for delete operations.</param>
        /// <param name="key">key to delete.</param>
        public void RemoveData(DatasetIdentifier dataSetIdentifier, ICollection<string> keys)
        {
            if (string.IsNullOrEmpty(dataSetIdentifier.DatasetId))
            {
                throw new ArgumentNullException("datasetId");
            }

            // An empty collection returns without opening any connection.
            if (keys.Count > 0)
            {
                IDictionary<string, StorageEntryInfo> items = new Dictionary<string, StorageEntryInfo>();

                // Each key is paired with an entry whose Data is "removed". A collection holding
                // the same key twice makes Dictionary.Add throw ArgumentException before anything
                // is removed.
                foreach (var key in keys)
                {
                    items.Add(key, new StorageEntryInfo { Data = "removed" });
                }

                // The metadata table has no removal flag, so its rows are deleted one by one, as
                // by the single-key overload; every other dataset is flagged in the cache table.
                if (dataSetIdentifier.IsMetaDataDataset)
                {
                    // Each key opens its own connection and transaction, so a failure partway
                    // through leaves the earlier keys already deleted.
                    foreach (var key in keys)
                    {
                        RemoveData(dataSetIdentifier, key);
                    }
                }
                else
                {
                    // Passing true with these entries is what separates this call from the writes
                    // StoreData sends through the same upsert.
                    MSSQLUtil.Instance.UpsertCacheTable(dataSetIdentifier, items, _connectionString, true, string.Empty);
                }
            }

        }

        /// <summary>
        /// removes all items from the dataset.
        /// </summary>
        /// <param name="dataset"></param>
        public void ClearDataset(DatasetIdentifier dataSetIdentifier)
        {
            //Implemented only for Primary DatasetId 
            if (MSSQLUtil.Instance.GetBucketIdFromDatasetId(dataSetIdentifier) == 1)
            {
                // Any bucket id other than 1 returns without doing anything, and this DatasetId
                // check only runs for bucket 1. The command below binds no parameters, so the
                // clear query never receives the dataset id.
                if (string.IsNullOrEmpty(dataSetIdentifier.DatasetId))
                {
                    throw new ArgumentNullException("datasetId");
                }

                string query = MSSQLUtil.Instance.CreateClearQuery(string.Empty);

                using (SqlConnection connection = new SqlConnection(MSSQLUtil.Instance.GetConnectionString(_connectionString, MSSQLUtil.ConnectionMode.PersistenceDatabase)))
                {
                    try
                    {
                        connection.Open();

                        // Commit follows ExecuteNonQuery, so a clear that fails is rolled back
                        // when the transaction is disposed.
                        using (SqlTransaction transaction = connection.BeginTransaction())
                        {
                            using (SqlCommand command = new SqlCommand(query, connection, transaction))
                            {
                                command.ExecuteNonQuery();
                                transaction.Commit();
                            }
                        }
                    }
                    finally
                    {
                        if (connection != null)
                        {
                            connection.Close();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Force release the resources so that store can be successfully deleted.
        /// </summary>
        /// <param name="dataset">dataset in the data store to dispose.</param>
        public void DisposeDataset(DatasetIdentifier dataSetIdentifier)
        {
            // no code required here.
        }
        /// <summary>
        /// deletes the complete store from the data source.
        /// </summary>
        public void Destroy()
        {
            // SQL Server refuses to drop a database that other sessions are using, so existing
            // connections are closed first. The drop then runs over the Master-mode connection,
            // because a session cannot drop the database it is using.
            MSSQLUtil.Instance.CloseExistingDatabaseConnections(_databaseName, _connectionString);
            using (SqlConnection connection = new SqlConnection(MSSQLUtil.Instance.GetConnectionString(_connectionString, MSSQLUtil.ConnectionMode.Master)))
            {
                try
                {
                    connection.Open();
                    new SqlCommand(MSSQLUtil.Instance.CreateDropDatabaseQuery(_databaseName), connection).ExecuteNonQuery();
                }
                finally
                {
                    if (connection != null)
                    {
                        connection.Close();
                    }
                }
            }
        }

        #endregion

        #region IDisposable Members

        public void Dispose()
        {
            // ClearAllPools empties every SqlClient connection pool in the process, not only the
            // pools for this provider's connection strings.
            SqlConnection.ClearAllPools();
        }

        #endregion

        /// <summary>
        /// Returns the number of items in the dataset
        /// </summary>
        /// <param name="dataSetIdentifier"></param>
        /// <returns></returns>
        public long GetDatasetItemsCount(DatasetIdentifier dataSetIdentifier)
        {
            // The same count query serves metadata and ordinary datasets, filtered only by @dsId.
            string query = MSSQLUtil.Instance.CreateCountQuery(string.Empty);

            long count = 0;

            using (SqlConnection connection = new SqlConnection(MSSQLUtil.Instance.GetConnectionString(_connectionString, MSSQLUtil.ConnectionMode.PersistenceDatabase)))
            {
                try
                {
                    connection.Open();

                    using (SqlCommand command = new SqlCommand(query, connection))
                    {
                        command.Parameters.Add(new SqlParameter("@dsId", dataSetIdentifier.DatasetId));
                        // The scalar is unboxed as int and then widened to the long that the
                        // method returns.
                        count = (int)command.ExecuteScalar();
                    }
                }
                finally
                {
                    if (connection != null)
                    {
                        connection.Close();
                    }
                }
            }
            return count;

        }


        /// <summary>
        /// Gets an IDataReader for the given dataset.
        /// </summary>
        /// <param name="dataset"></param>
        /// <returns></returns>
        public IDataReader<String, String> GetDatasetReader(DatasetIdentifier dataSetIdentifier)
        {
            // Every row is copied into a list while the connection is open, because the finally
            // block closes the connection as soon as the method returns. The returned
            // MSSQLDataReader then walks that in-memory list. The cache-table dataset query is
            // used for every dataset, metadata or not.
            string query = MSSQLUtil.Instance.CreateSelectDatasetQuery(string.Empty);
            List<KeyValuePair<string, string>> result = new List<KeyValuePair<string, string>>();
            using (SqlConnection connection = new SqlConnection(MSSQLUtil.Instance.GetConnectionString(_connectionString, MSSQLUtil.ConnectionMode.PersistenceDatabase)))
            {
                try
                {
                    connection.Open();

                    using (SqlCommand command = new SqlCommand(query, connection))
                    {
                        command.Parameters.Add(new SqlParameter("@dsId", dataSetIdentifier.DatasetId));

                        using (SqlDataReader reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                // Both columns are read by name and converted with ToString, so a
                                // NULL becomes an empty string.
                                result.Add(new KeyValuePair<string, string>(reader[StringConstants.keyColName].ToString(), reader[StringConstants.valColName].ToString()));
                            }
                        }

                        return new MSSQLDataReader(result);
                    }
                }
                finally
                {
                    if (connection != null)
                    {
                        connection.Close();
                    }
                }
            }
        }

        public void RemoveSafeDeletedRows()
        {
            int deletionCount = 0;
            using (SqlConnection connection = new SqlConnection(MSSQLUtil.Instance.GetConnectionString(_connectionString, MSSQLUtil.ConnectionMode.PersistenceDatabase)))
            {
                try
                {
                    connection.Open();

                    using (SqlTransaction transaction = connection.BeginTransaction())
                    {
                        using (SqlCommand command = new SqlCommand("[clear_soft_deleted_rows]", connection, transaction))
                        {
                            command.CommandType = CommandType.StoredProcedure;
                            SqlParameter sqlDeletionCount =
                                new SqlParameter("@retentionMinutes", SqlDbType.Int) { 
                                    Value = ServiceConfiguration.MSSQLStoreDataRetentionTime };
                            command.Parameters.Add(sqlDeletionCount);

                            // ExecuteNonQuery returns the rows affected by the procedure, or -1 if
                            // the procedure runs with NOCOUNT on.
                            deletionCount = command.ExecuteNonQuery();
                            transaction.Commit();
                        }
                    }
                }
                finally
                {
                    // Logging sits in finally, so it also runs when the procedure fails, and
                    // deletionCount is then still 0. The message is written only when a logger is
                    // set and IsInfoEnabled is true, even though it goes out at CriticalInfo
                    // level.
                    if (Logger?.IsInfoEnabled ?? false) Logger?.CriticalInfo("RemoveSafeDeletedRows", $"ClearSoftDeletedRows removed {deletionCount} rows");
                }
            }
        }

      
    }
}
