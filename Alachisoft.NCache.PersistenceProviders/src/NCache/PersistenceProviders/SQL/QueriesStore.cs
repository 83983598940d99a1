/*
 * Builds T-SQL text for a table of rows that carry a key, a value, a dataset ID and a soft-delete
 * flag, plus a separate meta-info table looked up by key. Callers bind the named parameters
 * themselves. Writes use @val1, @val2 and @val3 for key, value and dataset; reads and deletes use
 * @key and @dsId; multi-key queries use the names returned through paramNames. Selects and the
 * count see only rows whose flag is 0, and both insert forms write 0 there. The class holds no
 * state, so every instance returns identical strings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Alachisoft.NCache.PersistenceProviders.Util;

namespace Alachisoft.NCache.PersistenceProviders.SQL
{
    internal class QueriesStore
    {
        private static QueriesStore instance;

        public static QueriesStore Instance
        {
            get
            {
                // The instance is created on first access.
                if (instance == null) instance = new QueriesStore();

                return instance;
            }
        }

        public string CreateInsertSingleQuery()
        {
            // Table and column names are concatenated into the text, and only values travel as
            // parameters. The is_deleted column is fixed at 0 so the new row is visible to the
            // selects.
            return
                "INSERT into " + StringConstants.tableName + " WITH (ROWLOCK) (" + StringConstants.keyColName + ", " +
                StringConstants.valColName + ", " + StringConstants.datasetColName + ", " + StringConstants.is_deleted + ") values(@val1, @val2, @val3, 0)";
        }

        public string CreateUpdateSingleQuery()
        {
            // Changes only the value of an existing row matched by key and dataset; a missing row
            // is left missing, with no error.
            return "UPDATE " + StringConstants.tableName + " WITH (ROWLOCK) SET " + StringConstants.valColName +
                   " = @val2 WHERE " +
                   StringConstants.keyColName + " = @val1 AND " + StringConstants.datasetColName + " = @val3";
        }

        public string CreateUpsertSingleQuery()
        {
            // The update runs first, and @@ROWCOUNT is 0 when no row matched key and dataset; only
            // then is the row inserted. The text must run as one batch, because @@ROWCOUNT refers
            // to the statement just before it.
            return @"UPDATE " + StringConstants.tableName + @" WITH (ROWLOCK) 
                SET " + StringConstants.valColName +
                   @" = @val2 
                WHERE " + StringConstants.keyColName + " = @val1 AND " + StringConstants.datasetColName +
                   @" = @val3;
                IF @@ROWCOUNT = 0 
                BEGIN 
                  INSERT into " + StringConstants.tableName + " WITH (ROWLOCK) (" + StringConstants.keyColName +
                   ", " + StringConstants.valColName + ", " + StringConstants.datasetColName + ", " + StringConstants.is_deleted +
                   @") values(@val1, @val2, @val3, 0);
                END
            ";
        }

        public string CreateSelectSingleRecordQuery()
        {
            // Soft-deleted rows are excluded, so a key that is absent or flagged returns no rows.
            return "Select " + StringConstants.valColName + " from " + StringConstants.tableName + " where " +
                   StringConstants.keyColName + " = @key and " + StringConstants.datasetColName + " = @dsId and " +
                   StringConstants.is_deleted + " =0";
        }
        public string CreateMetaInfoFetchRecordQuery()
        {
            return "Select " + StringConstants.valColName + " from " + StringConstants.metaInfoTableName + " where " +
                    StringConstants.keyColName + " = @key";
        }

        public string CreateSelectMultipleRecordQuery(ICollection<string> keys, out string[] paramNames)
        {
            // QueryFormatter fills the {0} placeholder with one parameter per key and returns
            // their names in paramNames for the caller to bind.
            return QueryFormatter.GetFormattedInClauseQuery(
                "Select " + StringConstants.keyColName + "," + StringConstants.valColName + " from " +
                StringConstants.tableName + " where " +
                StringConstants.keyColName + " In ({0}) and " + StringConstants.datasetColName +
                " = @dsId and " + StringConstants.is_deleted + " =0", keys, out paramNames);
        }

        public string CreateSelectDatasetQuery()
        {
            return "Select " + StringConstants.keyColName + "," + StringConstants.valColName + " from " +
                   StringConstants.tableName + " where " +
                   StringConstants.datasetColName + " = @dsId and " + StringConstants.is_deleted + " =0";
        }
        public string CreateSelectMetaInfoQuery()
        {
            return "Select " + StringConstants.keyColName + "," + StringConstants.valColName + " from " +
                    StringConstants.metaInfoTableName;
        }

        public string CreateRemoveSingleRecordQuery()
        {
            // Deletes the row outright rather than setting the flag, and only when its flag is
            // still 0.
            return "delete from " + StringConstants.tableName + " WITH (ROWLOCK) where " + StringConstants.keyColName +
                   " = @key and " + StringConstants.datasetColName + " = @dsId and  " + StringConstants.is_deleted +
                   " = 0";
        }
        public string CreateRemoveSingleRecordQueryForMetaInfo()
        {
            return "delete from " + StringConstants.metaInfoTableName + " WITH (ROWLOCK) where " + StringConstants.keyColName +
                   " = @key";
        }

        public string CreateRemoveMultipleRecordQuery(ICollection<string> keys, out string[] paramNames)
        {
            return QueryFormatter.GetFormattedInClauseQuery("delete from " + StringConstants.tableName + " WITH (ROWLOCK) where " +
                                                            StringConstants.keyColName + " In ({0}) and " +
                                                            StringConstants.datasetColName + " = @dsId", keys,
                out paramNames);
        }

        public string CreateRemoveDatasetQuery()
        {
            // Deletes every row of one dataset, regardless of the flag.
            return "delete from " + StringConstants.tableName + " WITH (ROWLOCK) where " +
                   StringConstants.datasetColName + " = @dsId";
        }
        public string CreateClearQuery()
        {
            // Deletes every row of every dataset, with no parameters to bind.
            return "delete from " + StringConstants.tableName + " ";
        }

        public string CreateDeleteDatabaseQuery()
        {
            return "DELETE FROM " + StringConstants.tableName + " WITH (ROWLOCK);";
        }

        public string CreateDropDatabaseQuery(string database)
        {
            // Closing brackets are doubled so the name stays one bracketed identifier, for example
            // a]b becomes [a]]b]. A null name yields [].
            return "DROP DATABASE [" + database?.Replace("]", "]]") + "]";
        }

        public string CreateCountQuery()
        {
            // Counts only the unflagged rows of one dataset, the same rows that
            // CreateSelectDatasetQuery returns.
            return "SELECT COUNT(*) FROM " + StringConstants.tableName + " WHERE " + StringConstants.datasetColName +
                   " = @dsId and " + StringConstants.is_deleted + " =0";
        }
    }
}
