/*
 * Converts cache dependencies in both directions between Java wrapper objects and .NET dependency
 * objects. Going from Java to .NET, GetCacheDependency asks the Java side for a type code through
 * JDependencyUtil. It then dispatches to one Create method per kind, which rewraps the Java object
 * in its specific wrapper and copies the fields into the matching .NET type. Going the other way,
 * GetJCacheDependency tests the .NET object's runtime type and fills a new Java wrapper through
 * setters. Aggregates are handled recursively. Nested Java aggregates are flattened into one .NET
 * list, while nested .NET aggregates stay nested on the Java side.
 */
using System;
using System.Collections.Generic;
using Alachisoft.NCache.JNIBridge.JavaWrappers.Dependencies;
using Alachisoft.NCache.JNIBridge.Net;
using Alachisoft.NCache.JNIBridge.Net.JavaWrappers;
using Alachisoft.NCache.NetJNIBridge.JavaWrappers.Dependencies;
using Alachisoft.NCache.NetJNIBridge.Net;
using Alachisoft.NCache.Runtime.Dependencies;

namespace Alachisoft.NCache.JNIBridge.Util
{
    class JDependencyFactory
    {
        public static CacheDependency GetCacheDependency(JCacheDependency jDependency)
        {
                // The Java int is cast straight to JDependencyType, so both sides must agree on
                // the numeric codes; a code matching none of the five single kinds is handled as
                // an aggregate.
                switch ((JDependencyType)JDependencyUtil.GetDependencyTypeInfo(jDependency))
                {
                    case JDependencyType.KEY_DEPENEDENCY:
                    return CreateNewKeyDependency(jDependency);
                    case JDependencyType.File_DEPENEDENCY:
                    return CreateNewFileDependency(jDependency);
                    case JDependencyType.DB_CACHE_DEPENEDENCY:
                    return CreateNewDBCacheDependency(jDependency);
                    case JDependencyType.SQL_CACHE_DEPENEDENCY:
                    return CreateNewSqlCacheDependency(jDependency);
                    case JDependencyType.ORACLE_CACHE_DEPENEDENCY:
                    return CreateNewOracleCacheDependency(jDependency);
                default:
                        return CreateNewAggregateCacheDependency(jDependency);
                }
          
        }

        /// <summary>
        /// Start-after ticks become a DateTime through new DateTime(ticks), which reads them as
        /// .NET ticks of 100 nanoseconds; a value outside DateTime's range throws
        /// ArgumentOutOfRangeException. The key dependency type code is cast directly to
        /// KeyDependencyType.
        /// </summary>
        public static KeyDependency CreateNewKeyDependency(JCacheDependency jDependency)
        {
            var jKeyDependency = new JKeyDependency(jDependency);
          return new KeyDependency(jKeyDependency.GetCacheKeys(),
                new DateTime(jKeyDependency.GetStartAfterTicks()),
                               (KeyDependencyType) jKeyDependency.GetKeyDependencyType());
        }

        public static FileDependency CreateNewFileDependency(JCacheDependency jDependency)
        {
            var jFileDependency = new JFileDependency(jDependency);
            // Uses the same start-after tick conversion as the key dependency, so the same range
            // rule applies.
            return new FileDependency(jFileDependency.GetFileNames(), new DateTime(jFileDependency.GetStartAfterTicks()));
        }

        /// <summary>
        /// Returns null when the Java object reports no DB dependency type, or a type other than
        /// Sql or OleDb. Otherwise DBDependencyFactory builds the dependency from the connection
        /// string and primary key.
        /// </summary>
        public static DBCacheDependency CreateNewDBCacheDependency(JCacheDependency jDependency)
        {
            var jDBDependency = new JDBCacheDependency(jDependency);
            JObject dbcacheDepType = jDBDependency.GetDBDependencyType();

            if (dbcacheDepType != null)
            {
                // The Java code is cast directly to the .NET DBDependencyType, so the two must
                // share numeric values.
                switch ((DBDependencyType)JDependencyUtil.GetDBDependencyTypeInfo(dbcacheDepType))
                {
                    case DBDependencyType.Sql:
                        return DBDependencyFactory.CreateSqlCacheDependency(jDBDependency.GetConnectionString(), jDBDependency.GetPrimaryKey());                        
                    case DBDependencyType.OleDb:
                        return DBDependencyFactory.CreateOleDbCacheDependency(jDBDependency.GetConnectionString(), jDBDependency.GetPrimaryKey());                  
                }
            }
            return null;
        }

        public static SqlCacheDependency CreateNewSqlCacheDependency(JCacheDependency jDependency)
        {
            var jSqlDependency = new JSqlCacheDependency(jDependency);
            // Only a code equal to (int)SqlCommandType.StoredProcedure gives StoredProcedure;
            // every other integer, including an unrecognised one, becomes Text.
            SqlCommandType commType = jSqlDependency.GetCommandType() == (int)SqlCommandType.StoredProcedure 
                                                           ?SqlCommandType.StoredProcedure
                                                           :SqlCommandType.Text;
            return new SqlCacheDependency(jSqlDependency.GetConnectionString(),
                                           jSqlDependency.GetCommandText(),
                                           commType,
                                           jSqlDependency.GetCommandParams());
        }

        public static OracleCacheDependency CreateNewOracleCacheDependency(JCacheDependency jDependency)
        {
            var jOracleDependency = new JOracleCacheDependency(jDependency);
            // The Java command-type code is compared with the integer value of
            // SqlCommandType.StoredProcedure; on a match the result is
            // OracleCommandType.StoredProcedure, and any other value gives Text.
            OracleCommandType commandType = jOracleDependency.GetCommandType() ==(int)SqlCommandType.StoredProcedure
                                                                                ? OracleCommandType.StoredProcedure
                                                                                : OracleCommandType.Text;

            return new OracleCacheDependency(jOracleDependency.GetConnectionString(),
                                             jOracleDependency.GetCommandText(),
                                             commandType,
                                             jOracleDependency.GetCommandParams());
        }

        /// <summary>
        /// Creates an empty aggregate and lets the recursive helper fill it. The top-level object
        /// goes through the type switch again, so passing a single key dependency here returns an
        /// aggregate holding just that one key dependency.
        /// </summary>
        public static AggregateCacheDependency CreateNewAggregateCacheDependency(JCacheDependency jDependency)
        {
            var jAggregateDependency = new JCacheDependency(jDependency);
            AggregateCacheDependency aggregateCacheDependency = new AggregateCacheDependency();
            GetAggregateCacheDependency(jAggregateDependency, aggregateCacheDependency);
            return aggregateCacheDependency;
        }

        /// <summary>
        /// Adds leaf dependencies to the single aggregate passed down every level, which flattens
        /// nested Java aggregates. For example, an aggregate holding a key dependency and an inner
        /// aggregate of two file dependencies yields one .NET aggregate with three entries: the key
        /// first, then the two files in list order.
        /// </summary>
        private static void GetAggregateCacheDependency(JCacheDependency jDependency, AggregateCacheDependency aggregateCacheDependency)
        {
            JDependencyType type = (JDependencyType)JDependencyUtil.GetDependencyTypeInfo(jDependency);
            switch (type)
            {
                case JDependencyType.KEY_DEPENEDENCY:
                    aggregateCacheDependency.Dependencies.Add(CreateNewKeyDependency(jDependency));
                    break;

                case JDependencyType.File_DEPENEDENCY:
                    aggregateCacheDependency.Dependencies.Add(CreateNewFileDependency(jDependency));
                    break;

                case JDependencyType.DB_CACHE_DEPENEDENCY:
                    aggregateCacheDependency.Dependencies.Add(CreateNewDBCacheDependency(jDependency));
                    break;

                case JDependencyType.SQL_CACHE_DEPENEDENCY:
                    aggregateCacheDependency.Dependencies.Add(CreateNewSqlCacheDependency(jDependency));
                    break;
                case JDependencyType.ORACLE_CACHE_DEPENEDENCY:
                    aggregateCacheDependency.Dependencies.Add(CreateNewOracleCacheDependency(jDependency));
                    break;
                // Any code outside the five single kinds is read as a container and its child list
                // is walked. A null list or zero children adds nothing, so an empty Java aggregate
                // yields an empty .NET aggregate.
                default:
                    JList dependencies = jDependency.GetDependencies();
                    if (dependencies != null)
                    {
                        int count = dependencies.Size();
                        if (count > 0)
                        {
                            for (int j = 0; j < count; j++)
                            {
                                JObject child = dependencies.Get(j);
                                // Null list slots are skipped; each non-null child is rewrapped
                                // and recursed into, so recursion depth follows the Java nesting.
                                if (child != null)
                                {
                                    GetAggregateCacheDependency(new JCacheDependency(child), aggregateCacheDependency);
                                }
                            }
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// The first type test that matches wins, so the order of the checks decides the result for
        /// an object that matches several of them. A null or unlisted dependency fails every test
        /// and returns null.
        /// </summary>
        public static JObject GetJCacheDependency(CacheDependency dependency)
        {
            if (dependency is KeyDependency)
            {
                return CreateNewJKeyDependency(dependency);
            }
            if (dependency is FileDependency)
            {
                return CreateNewJFileDependency(dependency);
            }
            if (dependency is SqlCacheDependency)
            {
                return CreateNewJSqlCacheDependency(dependency);
            }
            if (dependency is OracleCacheDependency)
            {
                return CreateNewJOracleCacheDependency(dependency);
            }
            if (dependency is DBCacheDependency)
            {
                return CreateNewJDBCacheDependency(dependency);
            }
            if (dependency is AggregateCacheDependency)
            {
                return CreateNewJAggregateCacheDependency(dependency);
            }
            return null;
        }
        /// <summary>
        /// Expects a KeyDependency, which GetJCacheDependency checks before calling; keys, key
        /// dependency type and start-after ticks are copied through the Java wrapper's setters.
        /// </summary>
        private static JObject CreateNewJKeyDependency(CacheDependency dependency)
        {
            KeyDependency keyDependency = dependency as KeyDependency;
            JKeyDependency jDependency = new JKeyDependency();
            jDependency.SetCacheKeys(keyDependency.CacheKeys);
            jDependency.SetKeyDependencyType(keyDependency.KeyDependencyType);
            jDependency.SetStartAfterTicks(keyDependency.StartAfterTicks);

            return jDependency;
        }

        private static JObject CreateNewJFileDependency(CacheDependency dependency)
        {
            FileDependency fileDependency = dependency as FileDependency;
            JFileDependency jDependency = new JFileDependency();
            jDependency.SetFileNames(fileDependency.FileNames);
            jDependency.SetStartAfterTicks(fileDependency.StartAfterTicks);

            return jDependency;
        }

        /// <summary>
        /// Expects a SqlCacheDependency; connection string, command text, command type and
        /// parameters are each set on a new Java wrapper.
        /// </summary>
        private static JObject CreateNewJSqlCacheDependency(CacheDependency dependency)
        {
            SqlCacheDependency sqlCacheDependency = dependency as SqlCacheDependency;
            JSqlCacheDependency jDependency = new JSqlCacheDependency();
            jDependency.SetConnectionString(sqlCacheDependency.ConnectionString);
            jDependency.SetCommandText(sqlCacheDependency.CommandText);
            jDependency.SetCommandType(sqlCacheDependency.CommandType);
            jDependency.SetCommandParams(sqlCacheDependency.CommandParams);

            return jDependency;
        }

        private static JObject CreateNewJOracleCacheDependency(CacheDependency dependency)
        {
            OracleCacheDependency oracleCacheDependency = dependency as OracleCacheDependency;
            JOracleCacheDependency jDependency = new JOracleCacheDependency();
            jDependency.SetConnectionString(oracleCacheDependency.ConnectionString);
            jDependency.SetCommandText(oracleCacheDependency.CommandText);
            jDependency.SetCommandType(oracleCacheDependency.CommandType);
            jDependency.SetCommandParams(oracleCacheDependency.CommandParams);

            return jDependency;
        }

        /// <summary>
        /// Returns null for any DB dependency type other than Sql or OleDb, which matches the
        /// Java-to-.NET direction.
        /// </summary>
        private static JObject CreateNewJDBCacheDependency(CacheDependency dependency)
        {
            DBCacheDependency dbCacheDependency = dependency as DBCacheDependency;
            switch (dbCacheDependency.Type)
            {
                case DBDependencyType.Sql:
                    {
                        return JDBDependencyFactory.CreateSqlCacheDependency(dbCacheDependency.ConnectionString, dbCacheDependency.PrimaryKey);
                    }
                case DBDependencyType.OleDb:
                    {
                        return JDBDependencyFactory.CreateOleDbCacheDependency(dbCacheDependency.ConnectionString, dbCacheDependency.PrimaryKey);
                    }
                default: return null;
            }
        }


        /// <summary>
        /// Public, and it casts without checking, so callers must pass an AggregateCacheDependency.
        /// Children go through GetJCacheDependency, so a nested .NET aggregate becomes a nested
        /// Java aggregate. Null children and children with no Java counterpart are dropped.
        /// </summary>
        public static JObject CreateNewJAggregateCacheDependency(CacheDependency dependency)
        {
            JAggregateCacheDependency jDependency = new JAggregateCacheDependency();
            List<CacheDependency> dependencies = (dependency as AggregateCacheDependency).Dependencies;
            JArrayList list = new JArrayList();

            if (dependencies != null && dependencies.Count > 0)
            {
                for (int i = 0; i < dependencies.Count; i++)
                {
                    CacheDependency cacheDependency = dependencies[i];
                    if (cacheDependency != null)
                    {
                        JObject childJDependency = GetJCacheDependency(cacheDependency);
                        if (childJDependency != null)
                        {
                            list.Add(childJDependency);
                        }
                    }
                }
            }

            // The list is handed over even when it is empty, so an aggregate with no convertible
            // children still produces a Java aggregate with an empty dependency list.
            jDependency.AddDependencies(list);
            return jDependency;
        }
    }
}
