/*
 * Writes the optional parts of a provider item to a CompactWriter: expiration, resync options,
 * dependency, group, tags, named tags and a read-through flag. It also rebuilds dependencies, tags
 * and named tags from a CompactReader. Each Serialize* method first writes a boolean presence
 * flag. The Deserialize* and RebuildDependency methods start after that flag, so the caller must
 * read it first. A dependency is written as an int type code followed by fields specific to its
 * type, and aggregates recurse through SerializeDependencyDetails and RebuildDependency. Every
 * read sequence here must mirror its write sequence field for field, or every later field in the
 * stream is misread.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Alachisoft.NCache.Config;
using Alachisoft.NCache.Runtime.Serialization.IO;
using Alachisoft.NCache.Caching.Util;
using Alachisoft.NCache.Config.Dom;
using Alachisoft.NCache.Caching.Messaging;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Runtime.Dependencies;
using System.Collections;
using Alachisoft.NCache.Caching.CacheLoader;
using Alachisoft.NCache.JNIBridge.Util;
using Alachisoft.NCache.Common.Util;
using Alachisoft.NCache.Runtime.Caching;

namespace Alachisoft.NCache.Cache.Caching.DatasourceProviders
{
    public class ProviderUtil
    {
        /// <summary>
        /// Writes false when the expiration type is zero. Otherwise it writes true, the type as an
        /// int and the ExpireAfter span in ticks. For example, a non-zero type with a one-minute
        /// span emits true, the type code and 600000000.
        /// </summary>
        public static void SerializeExpiration(CompactWriter writer, ProviderItemBase provider)
        {
            if (provider.Expiration.Type != 0)
            {
                writer.Write(true);
                writer.Write((int)provider.Expiration.Type);
                writer.Write(provider.Expiration.ExpireAfter.Ticks);
            }
            else
            {
                writer.Write(false);
            }
        }

        /// <summary>
        /// Writes false when ResyncItemOnExpiration is off. Otherwise it writes true, the
        /// ResyncOnExpiration value and the provider name from ResyncOptions, so those options are
        /// only read when the item flag is set.
        /// </summary>
        public static void SerializeResyncOptions(CompactWriter writer, ProviderItemBase provider)
        {
            if (provider.ResyncItemOnExpiration)
            {
                writer.Write(true);
                writer.Write(provider.ResyncOptions.ResyncOnExpiration);
                writer.Write(provider.ResyncOptions.ProviderName);
            }
            else
            {
                writer.Write(false);
            }
        }

        /// <summary>
        /// A null dependency produces a single false. Otherwise true is followed by the type code
        /// and the fields from SerializeDependencyDetails.
        /// </summary>
        public static void SerializeDependency(CompactWriter writer, ProviderItemBase provider)
        {
            if (provider.Dependency != null)
            {
                writer.Write(true);
                SerializeDependencyDetails(provider.Dependency, writer);
            }
            else
            {
                writer.Write(false);
            }
        }

        /// <summary>
        /// Null and empty group names are treated alike and both produce only false. A non-empty
        /// group is written with WriteObject rather than as a plain string.
        /// </summary>
        public static void SerializeGroup(CompactWriter writer, ProviderItemBase provider)
        {
            if (!string.IsNullOrEmpty(provider.Group))
            {
                writer.Write(true);
                writer.WriteObject(provider.Group);
            }
            else
            {
                writer.Write(false);
            }
        }

        /// <summary>
        /// A null Tags array writes false, but an empty array writes true followed by an empty
        /// list. Only each tag's TagName is kept, in array order, and DeserializeTags rebuilds Tag
        /// objects from those names.
        /// </summary>
        public static void SerializeTags(CompactWriter writer, ProviderItemBase provider)
        {
            if (provider.Tags != null)
            {
                writer.Write(true);

                List<string> tagList = new List<string>();

                for (int i = 0; i < provider.Tags.Length; i++)
                    tagList.Add(provider.Tags[i].TagName);

                SerializationUtility.SerializeList(tagList, writer);
            }
            else
            {
                writer.Write(false);
            }
        }

        /// <summary>
        /// Writes two dictionaries in a fixed order, the tag values first and then the per-tag type
        /// information. DeserializeNamedTags reads them back in the same order and uses the second
        /// dictionary to restore each value's type.
        /// </summary>
        public static void SerializeNamedTags(CompactWriter writer, ProviderItemBase provider)
        {
            if (provider.NamedTags != null)
            {
                writer.Write(true);

                Runtime.Caching.NamedTagsDictionary namedTags = provider.NamedTags;

                IDictionary<string, object> namedTagsList = CacheLoaderUtil.GetNamedTagsList("", namedTags);
                IDictionary<string, object> namedTagsInformation = CacheLoaderUtil.GetNamedTagsInformation("", namedTags);

                SerializationUtility.SerializeDictionary(namedTagsList, writer);
                SerializationUtility.SerializeDictionary(namedTagsInformation, writer);
            }
            else
            {
                writer.Write(false);
            }
        }

        /// <summary>
        /// When the flag is set, two booleans are written (true, then the flag itself, which is
        /// also true). Otherwise a single false is written, so a reader must use the first boolean
        /// to decide whether a second follows.
        /// </summary>
        public static void SerializeIsJavaReadThrough(CompactWriter writer, ProviderItemBase provider)
        {
            if (provider.IsJavaReadThrough)
            {
                writer.Write(true);
                writer.Write(provider.IsJavaReadThrough);
            }
            else
            {
                writer.Write(false);
            }
        }

        /// <summary>
        /// Writes the type code first, then tests the concrete type in a fixed order, and the first
        /// match decides the layout. If the dependency matches none of these types, only the type
        /// code is written.
        /// </summary>
        public static void SerializeDependencyDetails(CacheDependency dependency, CompactWriter writer)
        {
            // RebuildDependency switches on this value as a DependencyType, so the code must be
            // one of the values it handles for the dependency to be rebuilt.
            int depType = DependencyUtil.GetDependencyTypeInfo(dependency);
            writer.Write(depType);
            KeyDependency keyDep = dependency as KeyDependency;
            if (keyDep != null)
            {
                // Key layout: the key list, the start time in ticks, then the key dependency type
                // as an int. RebuildDependency reads these back in exactly this order.
                SerializationUtility.SerializeList(keyDep.CacheKeys, writer);
                writer.Write(keyDep.StartAfterTicks);
                writer.Write((int)keyDep.KeyDependencyType);
                return;
            }
            FileDependency fileDep = dependency as FileDependency;
            if (fileDep != null)
            {
                // File layout matches the key layout without the trailing type int.
                SerializationUtility.SerializeList(fileDep.FileNames, writer);
                writer.Write(fileDep.StartAfterTicks);
                return;
            }
            if (dependency is AggregateCacheDependency)
            {
                SerializedAgg(dependency, writer);
                return;
            }
            SqlCacheDependency sqlDep = dependency as SqlCacheDependency;
            if (sqlDep != null)
            {
                // Parameters are written before the connection string, command text and command
                // type. DeserializationSqlDep reads them in that same order.
                SerializeSqlParams(sqlDep, writer);
                writer.WriteObject(sqlDep.ConnectionString);
                writer.WriteObject(sqlDep.CommandText);
                writer.Write((int)sqlDep.CommandType);
                return;
            }
            OracleCacheDependency oracleDep = dependency as OracleCacheDependency;
            if (oracleDep != null)
            {
                SerializeOracleParams(oracleDep, writer);
                // Unlike the SQL branch, these strings use Write rather than WriteObject, and
                // DeserializeOracleDep reads them with ReadString to match.
                writer.Write(oracleDep.ConnectionString);
                writer.Write(oracleDep.CommandText);
                writer.Write((int)oracleDep.CommandType);
                return;
            }
            DBCacheDependency dbCacheDependency = dependency as DBCacheDependency;
            if (dependency is DBCacheDependency)
            {
                // The DB layout is the DB type as an int, the connection string, then PrimaryKey.
                // The reader takes PrimaryKey back as the table name.
                writer.Write((int)dbCacheDependency.Type);
                writer.WriteObject(dbCacheDependency.ConnectionString);
                writer.WriteObject(dbCacheDependency.PrimaryKey);
            }
        }

        /// <summary>
        /// Writes the child count and then each child through SerializeDependencyDetails, so nested
        /// aggregates recurse. For example, an aggregate holding a key dependency and a file
        /// dependency emits 2, then the key layout, then the file layout, each with its own type
        /// code.
        /// </summary>
        public static void SerializedAgg(CacheDependency dependency, CompactWriter writer)
        {
            List<CacheDependency> deps = ((AggregateCacheDependency)dependency).Dependencies;
            writer.Write(deps.Count);
            foreach (CacheDependency dep in deps)
            {
                SerializeDependencyDetails(dep, writer);
            }
        }

        /// <summary>
        /// Each parameter is written as its key followed by sixteen fields in a fixed order.
        /// DeserializationSqlDep assigns them back in that same order, so adding or reordering a
        /// field here requires the same change there.
        /// </summary>
        public static void SerializeSqlParams(SqlCacheDependency sqldep, CompactWriter writer)
        {
            Dictionary<string, SqlCmdParams> param = sqldep.CommandParams;
            writer.Write(param.Count);

            foreach (KeyValuePair<string, SqlCmdParams> kvp in param)
            {
                writer.Write(kvp.Key);
                SqlCmdParams value = kvp.Value;
                writer.Write((int)value.Type);
                writer.Write((int)value.Direction);
                writer.WriteObject(value.Value);
                writer.Write(value.Size);
                writer.Write(value.IsNullable);
                writer.Write(value.LocaleID);
                writer.Write(value.Offset);
                writer.Write(value.Precision);
                writer.Write(value.Scale);
                writer.Write(value.SourceColumn);
                writer.Write(value.SourceColumnNullMapping);
                writer.WriteObject(value.SqlValue);
                writer.Write(value.TypeName);
                writer.Write(value.UdtTypeName);
                writer.Write((int)value.SourceVersion);
                writer.Write((int)value.CompareInfo);
            }
        }

        /// <summary>
        /// Writes the parameter count, then for each parameter its key, its direction, its type and
        /// its value. Direction comes before type here, which is the reverse of the SQL parameter
        /// layout.
        /// </summary>
        public static void SerializeOracleParams(OracleCacheDependency oracledep, CompactWriter writer)
        {
            Dictionary<string, OracleCmdParams> param = oracledep.CommandParams;
            writer.Write(param.Count);
            foreach (KeyValuePair<string, OracleCmdParams> kvp in param)
            {
                writer.Write(kvp.Key);
                OracleCmdParams value = kvp.Value;
                writer.Write((int)value.Direction);
                writer.Write((int)value.Type);
                writer.WriteObject(value.Value);
            }
        }

        /// <summary>
        /// Reads the type code and dispatches to the matching reader. An unrecognised code returns
        /// null and consumes nothing further, so the rest of the stream is left unread.
        /// </summary>
        public static CacheDependency RebuildDependency(CompactReader reader)
        {
            switch ((DependencyType)reader.ReadInt32())
            {
                case DependencyType.KEY_DEPENDENCY:
                    return new KeyDependency(
                        SerializationUtility.DeserializeList<string>(reader).ToArray(),
                        new DateTime(reader.ReadInt64()),
                        (KeyDependencyType)reader.ReadInt32());
                case DependencyType.FILE_DEPENDENCY:
                    return new FileDependency(
                        SerializationUtility.DeserializeList<string>(reader).ToArray(),
                        new DateTime(reader.ReadInt64()));
                case DependencyType.AGGREGATE_CACHE_DEPENDENCY:
                    return DeserializeAggerateDep(reader);
                case DependencyType.SQL_CACHE_DEPENDENCY:
                    return DeserializationSqlDep(reader);
                case DependencyType.ORACLE_CACHE_DEPENDENCY:
                    return DeserializeOracleDep(reader);
                case DependencyType.DB_CACHE_DEPENDENCY:
                    return DeserializeDBDependency(reader);
            }
            return null;
        }

        /// <summary>
        /// All three fields are consumed before the switch, so the reader stays aligned even when
        /// the DB type is neither SQL nor ORACLE. In that case the method returns null.
        /// </summary>
        private static CacheDependency DeserializeDBDependency(CompactReader reader)
        {
            DBDependencyType dBDependencyType = (DBDependencyType)reader.ReadInt32();
            string connectionString = reader.ReadObject() as string;
            // This is the value written from PrimaryKey by SerializeDependencyDetails.
            string tableName = reader.ReadObject() as string;

            DBCacheDependency _dBDependency = null;

            switch (dBDependencyType)
            {
                case DBDependencyType.SQL:
                    _dBDependency = DBDependencyFactory.CreateSqlCacheDependency(connectionString, tableName);
                    break;
                case DBDependencyType.ORACLE:
                    _dBDependency = DBDependencyFactory.CreateOleDbCacheDependency(connectionString, tableName);
                    break;
            }
            return _dBDependency;
        }

        /// <summary>
        /// Reads the count, then rebuilds each child with RebuildDependency. A child with an
        /// unknown type code comes back as null and is still placed in the array. A count of zero
        /// yields an aggregate built from an empty array.
        /// </summary>
        public static CacheDependency DeserializeAggerateDep(CompactReader reader)
        {
            AggregateCacheDependency aggDependency = new AggregateCacheDependency();
            int count = reader.ReadInt32();
            CacheDependency[] dependencies = new CacheDependency[count];
            for (int i = 0; i < count; i++)
            {
                dependencies[i] = RebuildDependency(reader);
            }
            aggDependency.Add(dependencies);
            return aggDependency;
        }

        /// <summary>
        /// Rebuilds the parameter dictionary first, because SerializeSqlParams is written before
        /// the connection string, command text and command type.
        /// </summary>
        public static CacheDependency DeserializationSqlDep(CompactReader reader)
        {
            int dictSize = reader.ReadInt32();
            Dictionary<string, SqlCmdParams> newDict = new Dictionary<string, SqlCmdParams>();
            for (int i = 0; i < dictSize; i++)
            {
                string key = reader.ReadString();
                SqlCmdParams value = new SqlCmdParams();
                value.Type = (CmdParamsType)reader.ReadInt32();
                value.Direction = (SqlParamDirection)reader.ReadInt32();
                value.Value = reader.ReadObject();
                value.Size = reader.ReadInt32();
                value.IsNullable = reader.ReadBoolean();
                value.LocaleID = reader.ReadInt32();
                value.Offset = reader.ReadInt32();
                value.Precision = reader.ReadByte();
                value.Scale = reader.ReadByte();
                value.SourceColumn = reader.ReadString();
                value.SourceColumnNullMapping = reader.ReadBoolean();
                value.SqlValue = reader.ReadObject();
                value.TypeName = reader.ReadString();
                value.UdtTypeName = reader.ReadString();
                value.SourceVersion = (SqlDataRowVersion)reader.ReadInt32();
                value.CompareInfo = (SqlCmpOptions)reader.ReadInt32();
                // Dictionary.Add throws on a duplicate key. The writer emits keys from a
                // dictionary, so a matching stream has none.
                newDict.Add(key, value);
            }
            // C# evaluates constructor arguments left to right, so the connection string, command
            // text and command type are read in the order they were written.
            return new SqlCacheDependency(reader.ReadObject() as string, reader.ReadObject() as string, (SqlCommandType)reader.ReadInt32(), newDict);
        }

        /// <summary>
        /// Reads direction before type, matching SerializeOracleParams. The trailing connection
        /// string and command text are then read as plain strings.
        /// </summary>
        public static CacheDependency DeserializeOracleDep(CompactReader reader)
        {
            int paramSize = reader.ReadInt32();
            Dictionary<string, OracleCmdParams> newParams = new Dictionary<string, OracleCmdParams>();
            for (int i = 0; i < paramSize; i++)
            {
                string key = reader.ReadString();
                OracleCmdParams value = new OracleCmdParams();
                value.Direction = (OracleParameterDirection)reader.ReadInt32();
                value.Type = (OracleCmdParamsType)reader.ReadInt32();
                value.Value = reader.ReadObject();
                newParams.Add(key, value);
            }
            return new OracleCacheDependency(reader.ReadString(), reader.ReadString(), (OracleCommandType)reader.ReadInt32(), newParams);
        }

        /// <summary>
        /// Rebuilds a Tag for each name in list order. Only names survive the round trip through
        /// SerializeTags.
        /// </summary>
        public static Runtime.Caching.Tag[] DeserializeTags(CompactReader reader)
        {
            List<string> tags = SerializationUtility.DeserializeList<string>(reader);

            Runtime.Caching.Tag[] stags = new Runtime.Caching.Tag[tags.Count];

            for (int i = 0; i < tags.Count; i++)
                stags[i] = new Runtime.Caching.Tag(tags[i]);

            return stags;
        }

        /// <summary>
        /// Both dictionaries are read in the order SerializeNamedTags wrote them. Each tag value is
        /// then converted back to a typed value according to its entry in the information
        /// dictionary.
        /// </summary>
        public static Runtime.Caching.NamedTagsDictionary DeserializeNamedTags(Runtime.Serialization.IO.CompactReader reader)
        {
            IDictionary<string, object> namedTagsList = SerializationUtility.DeserializeDictionaryObject<string, object>(reader, null);
            IDictionary<string, object> namedTagsInformation = SerializationUtility.DeserializeDictionaryObject<string, object>(reader, null);

            Runtime.Caching.NamedTagsDictionary tags = new Runtime.Caching.NamedTagsDictionary();

            foreach (KeyValuePair<string, object> tags_entry in namedTagsList)
            {
                string _tagName = tags_entry.Key;
                // The value is reduced to text and re-parsed by type below. Parse uses the current
                // culture, so a value such as 1.5 is read according to this process's culture
                // settings.
                string _tagValue = tags_entry.Value.ToString();

                object _tagType;
                JavaTypes _type;

                // A tag is added only when its type entry exists and its text names a JavaTypes
                // member. Tags that fail either test are silently dropped from the result. For
                // example, the value 42 with type INTEGER becomes the Int32 42.
                if (namedTagsInformation.TryGetValue(_tagName, out _tagType) && Enum.TryParse<JavaTypes>(_tagType.ToString(), out _type))
                {
                    switch (_type)
                    {
                        case JavaTypes.INTEGER:
                            tags.Add(_tagName, Int32.Parse(_tagValue));
                            break;

                        case JavaTypes.LONG:
                            tags.Add(_tagName, Int64.Parse(_tagValue));
                            break;

                        case JavaTypes.FLOAT:
                            tags.Add(_tagName, Single.Parse(_tagValue));
                            break;

                        case JavaTypes.DOUBLE:
                            tags.Add(_tagName, Double.Parse(_tagValue));
                            break;

                        case JavaTypes.STRING:
                            tags.Add(_tagName, _tagValue);
                            break;

                        case JavaTypes.CHAR:
                            tags.Add(_tagName, Char.Parse(_tagValue));
                            break;

                        case JavaTypes.BOOLEAN:
                            tags.Add(_tagName, Boolean.Parse(_tagValue));
                            break;

                        // Uses the original object rather than its text, and adds the tag only if
                        // it is already a DateTime. Any other value is skipped.
                        case JavaTypes.DATE_TIME:

                            var _modifiedTagValue = tags_entry.Value;
                            if (_modifiedTagValue is DateTime)
                            {
                                DateTime _dateTimeObj = (DateTime)_modifiedTagValue;

                                tags.Add(_tagName, _dateTimeObj);
                            }
                            break;

                        case JavaTypes.DECIMAL:
                            tags.Add(_tagName, Decimal.Parse(_tagValue));
                            break;
                    }
                }
            }
            return tags;
        }
    }
}
