/*
 * Stores and reads string entries in an Oracle schema. Initialize captures the connection string,
 * schema name and password. CreateStore and VerifyStore set up or check the schema, and the data
 * methods read, write and remove entries for each dataset. Each operation opens its own
 * short-lived connection from _connectionString, so Initialize must run before any other call.
 * IsMetaDataDataset chooses between separate metadata and regular query paths; OracleUtil.Instance
 * builds the SQL, and values are bound as parameters. Writes and multi-key removals for regular
 * datasets both go through UpsertCacheTable and differ only in the flag passed.
 */
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.Logger;
using Alachisoft.NCache.Common.Util;
using Alachisoft.NCache.PersistenceProviders.Util;
using Alachisoft.NCache.Runtime.DataPersistence;
using Oracle.ManagedDataAccess.Client;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Alachisoft.NCache.PersistenceProviders.SQL;

namespace Alachisoft.NCache.PersistenceProviders.Oracle
{
    /// <summary>
    /// Summary description for OraclePersistenceProvider.
    /// </summary>
    public class OraclePersistenceProvider : IDataPersistenceProvider
    {
        /// <summary>
        /// Taken from the ConnectionString parameter; stays null if Initialize received none.
        /// </summary>
        private string _connectionString;
        /// <summary>
        /// Schema (user) name, upper-cased in Initialize; it is placed into DDL and passed to every
        /// OracleUtil query builder.
        /// </summary>
        private string _databaseName;
        /// <summary>
        /// Extracted from the connection string; CreateStore uses it as the new user's password.
        /// </summary>
        private string _password;
        /// <summary>
        /// Optional: every use is null-conditional, so leaving it unset only drops the log line.
        /// </summary>
        public ILogger Logger { get; set; }

        #region ConnectionManager Impl

        /// <summary>
        /// Upper-casing makes the name match Oracle's stored form for unquoted identifiers and lets
        /// CreateStore's character check accept lower-case input; a null databaseName throws here.
        /// Without a ConnectionString entry, both the connection string and the password stay null.
        /// </summary>
        public void Initialize(string databaseName,IDictionary parameters)
        {
            _databaseName = databaseName.ToUpper();
            var connectionStringKey = "ConnectionString";
            if (parameters != null && parameters.Contains(connectionStringKey))
            { 
                _connectionString = parameters[connectionStringKey] as string;
                _password = OracleUtil.Instance.GetPassword(_connectionString);
            }
        }

        /// <summary>
        /// This method does not open the connection itself; it hands the connection to OracleUtil
        /// for the check and disposes it on exit.
        /// </summary>
        public void TestConnection()
        {
            using (OracleConnection conn = new OracleConnection(_connectionString))
            {
              OracleUtil.Instance.TestDBConnection(conn);
            }
        }

        public void CreateStore()
        {
            // The name goes unquoted into the DDL, so any character outside A-Z, 0-9, _, $ and #
            // is refused: CACHE_1 passes, MY-DB fails on the hyphen. A double quote would end the
            // quoted password, so it is refused too.
            if (_databaseName != null && Regex.IsMatch(_databaseName, "[^A-Z0-9_$#]"))
                throw new ArgumentException("Invalid database name.");
            if (_password != null && _password.Contains("\""))
                throw new ArgumentException("Invalid password.");

            // Single quotes are doubled because this text is later placed inside a single-quoted
            // PL/SQL literal: a password a'b becomes a''b there, which Oracle reads back as a'b.
            var newLoginUserQuery = $"CREATE USER {_databaseName} IDENTIFIED BY \"{_password?.Replace("'", "''")}\"";
            var sysAdminQuery = "GRANT CREATE TABLE TO " + _databaseName;
            using (OracleConnection conn = new OracleConnection(_connectionString))
            {
                try
                {
                    conn.Open();
                    using (OracleCommand cmd = new OracleCommand())
                    {
                        cmd.Connection = conn;
                        
                        // DDL cannot run directly inside a PL/SQL block, so both statements go
                        // through execute immediate. This creates the user and then grants it
                        // CREATE TABLE, in that order and in one round trip.
                        cmd.CommandText = $"begin " +
                                          $"  execute immediate '{newLoginUserQuery}';" +
                                          $"  execute immediate '{sysAdminQuery}';" +
                                          $"end;";
                        cmd.CommandType = CommandType.Text;
                        cmd.ExecuteNonQuery();
                    }

                   // Runs only after the user exists and holds CREATE TABLE, on the same open
                   // connection.
                   OracleUtil.Instance.CreateTable(conn, _databaseName);
                }
                finally
                {
                    if (conn != null) conn.Close();
                }

            }
        }

        /// <summary>
        /// Checks the user first, then the persistence table, then the metadata table; table names
        /// are upper-cased to match how Oracle stores unquoted names.
        /// </summary>
        public void VerifyStore()
        {
           
            using (OracleConnection conn = new OracleConnection(_connectionString))
            {
                try
                {
                    
                    conn.Open();
                   OracleUtil.Instance.VerifyUserExists(conn, _databaseName);
                    
                    OracleUtil.Instance.VerifyTableExists(conn, PersistenceProviderFactory.PersistenceTableName.ToUpper(), _databaseName);
                    OracleUtil.Instance.VerifyTableExists(conn, PersistenceProviderFactory.MetaDataTableName.ToUpper(), _databaseName);
                }
                finally
                {
                    if (conn != null) conn.Close();
                }
            }
        }

        #endregion

        #region Provider Impl

        /// <summary>
        /// Rejects an empty DatasetId or null Data before wrapping; a null key makes Dictionary.Add
        /// throw. The single entry is then written through the bulk overload.
        /// </summary>
        public void StoreData(DatasetIdentifier dataSetIdentifier, string key, StorageEntryInfo storageEntryInfo)
        {
            var value = storageEntryInfo.Data;

            if (String.IsNullOrEmpty(dataSetIdentifier.DatasetId))
            {
                throw new ArgumentNullException("datasetId");
            }
            if (value == null)
            {
                throw new ArgumentException("value");
            }
            IDictionary<string, StorageEntryInfo> keyVals = new Dictionary<string, StorageEntryInfo>();
            keyVals.Add(key, storageEntryInfo);
            StoreData(dataSetIdentifier, keyVals);
        }

        /// <summary>
        /// Rejects an empty DatasetId or a null dictionary, then sends all entries in one call to
        /// OracleUtil, targeting the metadata table or the cache table depending on
        /// IsMetaDataDataset.
        /// </summary>
        public void StoreData(DatasetIdentifier dataSetIdentifier, IDictionary<string, StorageEntryInfo> storageEntriesInfo)
        {
            if (String.IsNullOrEmpty(dataSetIdentifier.DatasetId))
            {
                throw new ArgumentNullException("datasetId");
            }
            if (storageEntriesInfo == null)
            {
                throw new ArgumentException("value");
            }
            // false marks an ordinary store; the multi-key RemoveData passes true to the same
            // cache-table upsert.
            var commandType = false;
            if (dataSetIdentifier.IsMetaDataDataset)
            {
                OracleUtil.Instance.UpsertMetaInfoTable(dataSetIdentifier, storageEntriesInfo, _connectionString, commandType, _databaseName);
                return;
            }
            OracleUtil.Instance.UpsertCacheTable(dataSetIdentifier, storageEntriesInfo, _connectionString, commandType, _databaseName);

        }

        /// <summary>
        /// Returns the key paired with its stored value, or paired with null when no row matches.
        /// </summary>
        public KeyValuePair<string, string> LoadData(DatasetIdentifier dataSetIdentifier, string key)
        {
            if (String.IsNullOrEmpty(dataSetIdentifier.DatasetId))
            {
                throw new ArgumentNullException("datasetId");
            }

            if (String.IsNullOrEmpty(key))
            {
                throw new ArgumentNullException("key");
            }

            OracleDataReader rdr = null;

            using (var connection = new OracleConnection(_connectionString))
            {
                try
                {
                    connection.Open();
                    OracleCommand cmd;
                    // Regular datasets are filtered by key and dataset id; the metadata query
                    // binds only the key.
                    if (!dataSetIdentifier.IsMetaDataDataset)
                    {
                        cmd = new OracleCommand(OracleUtil.Instance.CreateSelectSingleRecordQuery(this._databaseName), connection);
                        cmd.Parameters.Add(new OracleParameter(":key", key));
                        cmd.Parameters.Add(new OracleParameter(":dsId", dataSetIdentifier.DatasetId));
                    }
                    else
                    {
                        cmd = new OracleCommand(OracleUtil.Instance.CreateMetaInfoFetchRecordQuery(this._databaseName), connection);
                        cmd.Parameters.Add(new OracleParameter(":key", key));
                    }

                    using (rdr = cmd.ExecuteReader())
                    {
                        // Returns on the first row, so at most one value is read even if several
                        // rows match.
                        while (rdr.Read())
                        {
                            return new KeyValuePair<string, string>(key, rdr[StringConstants.valColName].ToString());
                        }
                    }

                    return new KeyValuePair<string, string>(key, null);
                }
                catch (Exception e)
                {
                    throw;
                }
                finally
                {
                    connection.Close();

                    if (rdr != null)
                        rdr.Close();
                }
            }
        }

        /// <summary>
        /// Keys with no row are simply absent from the result; a null keys collection throws at
        /// ToList.
        /// </summary>
        public IDictionary<string, string> LoadData(DatasetIdentifier dataSetIdentifier, ICollection<string> keys)
        {
            if (String.IsNullOrEmpty(dataSetIdentifier.DatasetId))
            {
                throw new ArgumentNullException("datasetId");
            }

            IDictionary<string, string> items = new Dictionary<string, string>();

            using (var connection = new OracleConnection(_connectionString))
            {
                connection.Open();
                OracleDataReader rdr = null;

                try
                {
                    // The list fixes an order, so the i-th generated parameter name is bound to
                    // the i-th key in the enumeration order of keys.
                    List<string> listKeys = keys.ToList();
                    OracleCommand cmd;
                    if (dataSetIdentifier.IsMetaDataDataset)
                    {
                        string[] metaDataParamNames;

                        cmd = new OracleCommand(OracleUtil.Instance.CreateSelectMultipleMetaInfoQuery(keys, out metaDataParamNames, this._databaseName), connection);
                        for (var i = 0; i < metaDataParamNames.Length; i++)
                        {
                            cmd.Parameters.Add(metaDataParamNames[i], listKeys[i]);
                        }
                    }
                    else
                    {
                        string[] paramNames;

                        cmd = new OracleCommand(OracleUtil.Instance.CreateSelectMultipleRecordQuery(keys, out paramNames, this._databaseName), connection);
                        for (var i = 0; i < paramNames.Length; i++)
                        {
                            cmd.Parameters.Add(paramNames[i], listKeys[i]);
                        }
                        // The dataset id is bound after the key parameters; the metadata branch
                        // has no dataset filter.
                        cmd.Parameters.Add(new OracleParameter(":dsId", dataSetIdentifier.DatasetId));
                    }

                    using (rdr = cmd.ExecuteReader())
                    {
                        while (rdr.Read())
                        {
                            string key = rdr[StringConstants.keyColName].ToString();
                            string value = rdr[StringConstants.valColName].ToString();
                            // Dictionary.Add throws if two returned rows carry the same key.
                            items.Add(key, value);
                        }
                    }



                    return items;
                }
                catch (Exception e)
                {
                    throw;
                }
                finally
                {
                    if (connection != null) connection.Close();
                    if (rdr != null) rdr.Close();
                }

            }
        }

        /// <summary>
        /// Reads every row of the dataset into memory at once; the metadata dataset is read whole,
        /// with no dataset filter.
        /// </summary>
        public IDictionary<string, string> LoadDataset(DatasetIdentifier dataSetIdentifier)
        {
            if (string.IsNullOrEmpty(dataSetIdentifier.DatasetId))
            {
                throw new ArgumentNullException("datasetId");
            }
            IDictionary<string, string> items = new Dictionary<string, string>();

            using (var conn = new OracleConnection(_connectionString))
            {
                OracleDataReader rdr = null;

                try
                {
                    conn.Open();
                    OracleCommand cmd;
                    if (dataSetIdentifier.IsMetaDataDataset)
                    {
                        cmd = new OracleCommand(OracleUtil.Instance.CreateSelectMetaInfoQuery(this._databaseName), conn);
                    }
                    else
                    {
                        cmd = new OracleCommand(OracleUtil.Instance.CreateSelectDatasetQuery(this._databaseName), conn);
                        cmd.Parameters.Add(new OracleParameter(":dsId", dataSetIdentifier.DatasetId));
                    }

                    using (rdr = cmd.ExecuteReader())
                    {
                        while (rdr.Read())
                        {
                            // Reads by column position, so the query's first two columns must be
                            // the key and then the value.
                            items.Add(rdr.GetString(0), rdr.GetString(1));
                        }
                    }

                    return items;
                }
                catch (Exception e)
                {
                    throw;
                }
                finally
                {
                    if (rdr != null) { rdr.Close(); }
                    if (conn != null) { conn.Close(); }
                }

            }
        }

        /// <summary>
        /// Returns the scalar that the count query yields for this dataset id, converted to long.
        /// </summary>
        public long GetDatasetItemsCount(DatasetIdentifier dataSetIdentifier)
        {
            string SQLQuery = OracleUtil.Instance.CreateCountQuery(_databaseName);
            long result = 0;
            using (var connection = new OracleConnection(_connectionString))
            {
                try
                {
                    connection.Open();
                    using (var cmd = new OracleCommand(SQLQuery, connection))
                    {
                        cmd.Parameters.Add(new OracleParameter(":dsId", dataSetIdentifier.DatasetId));
                        result = Convert.ToInt64(cmd.ExecuteScalar());
                    }
                }
                finally
                {
                    if (connection != null) connection.Close();
                }
            }
            return result;
        }

        /// <summary>
        /// Reads all rows while the connection is open; the returned OracleDBDataReader is built
        /// only from the filled list, after the connection has closed.
        /// </summary>
        public IDataReader<string, string> GetDatasetReader(DatasetIdentifier dataSetIdentifier)
        {
            List<KeyValuePair<string, string>> items = new List<KeyValuePair<string, string>>();
            if (String.IsNullOrEmpty(dataSetIdentifier.DatasetId))
            {
                throw new ArgumentNullException("datasetId");
            }

            using (var conn = new OracleConnection(_connectionString))
            {
                OracleDataReader rdr = null;

                try
                {
                    conn.Open();
                    OracleCommand cmd;
                    if (dataSetIdentifier.IsMetaDataDataset)
                    {
                        cmd = new OracleCommand(OracleUtil.Instance.CreateSelectMetaInfoQuery(this._databaseName), conn);
                    }
                    else
                    {
                        cmd = new OracleCommand(OracleUtil.Instance.CreateSelectDatasetQuery(this._databaseName), conn);
                        cmd.Parameters.Add(new OracleParameter(":dsId", dataSetIdentifier.DatasetId));
                    }

                    using (rdr = cmd.ExecuteReader())
                    {
                        while (rdr.Read())
                        {
                            items.Add(new KeyValuePair<string, string>(rdr[StringConstants.keyColName].ToString(),
                            rdr[StringConstants.valColName].ToString()));
                        }
                    }
                }
                catch (Exception e)
                {
                    throw;
                }
                finally
                {
                    if (rdr != null) { rdr.Close(); }
                    if (conn != null) { conn.Close(); }
                }

            }
            return new OracleDBDataReader(items);
        }



        /// <summary>
        /// Deletes one key inside a transaction. On any failure the transaction is rolled back
        /// before the exception is rethrown, and finally releases the command, the transaction and
        /// the connection.
        /// </summary>
        public void RemoveData(DatasetIdentifier dataSetIdentifier, string key)
        {
            if (String.IsNullOrEmpty(dataSetIdentifier.DatasetId))
            {
                throw new ArgumentNullException("datasetId");
            }

            using (var connection = new OracleConnection(_connectionString))
            {
                OracleTransaction transaction = null;
                OracleCommand cmd = null;

                try
                {
                    connection.Open();
                    transaction = connection.BeginTransaction();

                    // Same split as LoadData: regular rows match on key and dataset id, metadata
                    // rows on key alone.
                    if (!dataSetIdentifier.IsMetaDataDataset)
                    {
                        cmd = new OracleCommand(OracleUtil.Instance.CreateRemoveSingleRecordQuery(this._databaseName), connection);
                        cmd.Parameters.Add(new OracleParameter(":key", key));
                        cmd.Parameters.Add(new OracleParameter(":dsId", dataSetIdentifier.DatasetId));
                    }
                    else
                    {
                        cmd = new OracleCommand(OracleUtil.Instance.CreateRemoveSingleRecordQueryForMetaInfo(_databaseName), connection);
                        cmd.Parameters.Add(new OracleParameter(":key", key));
                    }

                    cmd.Transaction = transaction;
                    cmd.ExecuteNonQuery();
                    transaction.Commit();

                }
                catch (Exception e)
                {
                    if (transaction != null) transaction.Rollback();
                    throw;
                }
                finally
                {
                    if (cmd != null) cmd.Dispose();
                    if (transaction != null) transaction.Dispose();
                    if (connection != null) connection.Close();
                }
            }
        }

        /// <summary>
        /// Returns early for an empty collection; a null one throws at keys.Count. For regular
        /// datasets the keys are not deleted here but upserted with placeholder Data "removed" and
        /// the true flag, the same path StoreData takes with false.
        /// </summary>
        public void RemoveData(DatasetIdentifier dataSetIdentifier, ICollection<string> keys)
        {
            if (String.IsNullOrEmpty(dataSetIdentifier.DatasetId))
            {
                throw new ArgumentNullException("datasetId");
            }

            if (keys.Count <= 0)
                return;

            var cStorageEntries = new Dictionary<string, StorageEntryInfo>();

            // A key repeated in the collection makes Dictionary.Add throw before anything is
            // written.
            foreach (var key in keys)
            {
                cStorageEntries.Add(key, new StorageEntryInfo()
                {
                    Data = "removed"
                });
            }

            // Metadata keys go to a dedicated removal call instead of the upsert.
            if (dataSetIdentifier.IsMetaDataDataset)
            {
                OracleUtil.Instance.RemoveDataFromMetaInfotable(keys, _connectionString, _databaseName);
                return;
            }
            OracleUtil.Instance.UpsertCacheTable(dataSetIdentifier, cStorageEntries, _connectionString, true, _databaseName);

        }


        /// <summary>
        /// The clear query runs only for a dataset whose bucket id works out to 1; for any other
        /// bucket the call returns without touching the database.
        /// </summary>
        public void ClearDataset(DatasetIdentifier dataSetIdentifier)
        {
            if (string.IsNullOrEmpty(dataSetIdentifier.DatasetId))
            {
                throw new ArgumentNullException("datasetId");
            }

            if (OracleUtil.Instance.GetBucketIdFromDatasetId(dataSetIdentifier) == 1)
            {
                OracleTransaction transaction = null;
                using (var connection = new OracleConnection(_connectionString))
                {
                    try
                    {
                        connection.Open();
                        transaction = connection.BeginTransaction();

                        // Commit sits after ExecuteNonQuery, so it runs only if the clear
                        // succeeded; a failure rolls back in the catch.
                        using (var cmd = new OracleCommand(OracleUtil.Instance.CreateClearQuery(this._databaseName), connection))
                        {
                            cmd.Transaction = transaction;
                            cmd.ExecuteNonQuery();
                            transaction.Commit();
                        }
                    }
                    catch (Exception e)
                    {
                        if (transaction != null) transaction.Rollback();
                        throw;
                    }
                    finally
                    {
                        if (transaction != null) transaction.Dispose();
                        if (connection != null) connection.Close();
                    }
                }

            }
        }

        /// <summary>
        /// Calls the schema's clear_soft_deleted_rows procedure, passing the retention time in
        /// minutes from ServiceConfiguration, and commits its work in one transaction.
        /// </summary>
        public void RemoveSafeDeletedRows()
        {
            int removedRows = 0;
            using (var connection = new OracleConnection(_connectionString))
            {
                try
                {
                    connection.Open();
                    using (var transaction = connection.BeginTransaction())
                    {
                        using (var cmd = new OracleCommand($"{_databaseName}.clear_soft_deleted_rows", connection))
                        {
                            cmd.Transaction = transaction;
                            cmd.CommandType = CommandType.StoredProcedure;
                            var returnValueParameter = new OracleParameter("@retentionMinutes", OracleDbType.Int32) 
                            { 
                                Value = ServiceConfiguration.MSSQLStoreDataRetentionTime 
                            };
                            cmd.Parameters.Add(returnValueParameter);
                            cmd.ExecuteNonQuery();
                            transaction.Commit();
                            return;
                        }
                    }
                }
                finally
                {
                    // Sits in finally, so it runs on success and on failure alike, and only when
                    // info logging is enabled.
                    if (Logger?.IsInfoEnabled == true)
                        Logger?.CriticalInfo("RemoveSafeDeletedRows", $"ClearSoftDeletedRows removed {removedRows} rows");

                }
            }
        }
        public void DisposeDataset(DatasetIdentifier dataSetIdentifier)
        {
            // Do nothing, not applicable for RDBMS
        }

        /// <summary>
        /// Runs the delete query for the schema on a plain connection with no transaction, so a
        /// failure leaves nothing to roll back.
        /// </summary>
        public void Destroy()
        {
            using (var connection = new OracleConnection(_connectionString))
            {
                try
                {
                    connection.Open();
                    var cmd = new OracleCommand(OracleUtil.Instance.CreateDeleteDatabaseQuery(_databaseName), connection);
                    cmd.ExecuteNonQuery();
                }
                finally
                {
                    if (connection != null) connection.Close();
                }
            }
        }
        /// <summary>
        /// ClearAllPools empties every Oracle connection pool in the process, not only the pools
        /// this provider used.
        /// </summary>
        public void Dispose()
        {
            OracleConnection.ClearAllPools();
        }

        #endregion
    }
}
