/*
 * Json.NET helpers that write values under their runtime type and read them back, using a "$type"
 * property to pick the concrete type. They also convert the named-tag section of a query-info
 * Hashtable to and from JSON. SerializeNamedTagToJSON writes a NamedTagsInfo object holding the
 * tag type, the types list and an array of NamedTagData entries. DeserializeNamedTagToJSON reads
 * that object back into a Hashtable keyed by named-tags-list, named-tags-types-list and type.
 * Assemblies that normal type lookup cannot find are loaded from the service folder under the
 * install directory.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization.Json;

namespace Alachisoft.NCache.Common.DataPersistence
{
    public class DataPersistenceSerializationUtil
    {
        /// <summary>
        /// Property holding a type name; ReadJsonValue uses it to choose the concrete type to
        /// deserialize.
        /// </summary>
        private const string ClassType = "$type";

        public const string NamedTagsInfo = "NamedTagsInfo";
        
        public const string NamedTagsList = "NamedTagsList";

        public const string NamedTagType = "NamedTagType";
        
        public const string NamedTagsTypesList = "NamedTagsTypesList";


        public static void WriteJsonValue(JsonWriter writer, JsonSerializer serializer, object value)
        {
            if (value == null)
            {
                writer.WriteNull();
                return;
            }
            // Passing the runtime type rather than the declared one makes the serializer handle
            // the value as its actual type.
            serializer.Serialize(writer,value,value.GetType());
        }

        /// <summary>
        /// Returns default(T) for a missing token or a JSON null; an object without $type, or any
        /// non-object token, is deserialized directly as T.
        /// </summary>
        public static T ReadJsonValue<T>(JToken token, JsonSerializer serializer)
        {
            if (token == null)
            {
                return default(T);
            }
            bool isNull = token.Type == JTokenType.Null;
            if (isNull)
            {
                return default(T);
            }

            var isJsonObject = token.Type == JTokenType.Object;
            if (isJsonObject)
            {
                JObject jsonObject = token as JObject;
                if (jsonObject.ContainsKey(ClassType))
                {
                    string objType = jsonObject.GetValue(ClassType).Value<string>();
                    Type type = Type.GetType(objType);
                    if (type == null)
                    {
                        // When plain lookup fails, the resolver retries the assembly from the
                        // service folder.
                        type = Type.GetType(objType, new Func<AssemblyName, Assembly>(HandleTypeResolve), null);
                    }
                    // A type that still cannot be resolved skips this check; a resolved type must
                    // be assignable to T, or the read fails.
                    if (type != null && !typeof(T).IsAssignableFrom(type))
                    {
                        throw new JsonSerializationException("Type '" + objType + "' is not compatible with expected type '" + typeof(T).FullName + "'.");
                    }
                    return (T)serializer.Deserialize(token.CreateReader(), type);
                }
            }
            return serializer.Deserialize<T>(token.CreateReader());
        }

        /// <summary>
        /// Expects propertiesMap to hold NamedTagsInfo. Each NamedTagsList element is read as
        /// NamedTagData and stored under its key, so a repeated key keeps its last value.
        /// </summary>
        public static Hashtable DeserializeNamedTagToJSON(JObject propertiesMap, JsonSerializer serializer)
        {
            Hashtable namedTags = new Hashtable();
            // Both lists start empty; the types list is replaced below by whatever was stored.
            namedTags["named-tags-list"] = new Hashtable();
            namedTags["named-tags-types-list"] = new Hashtable();

            var namedTagsInfo = ReadJsonValue<Hashtable>(propertiesMap.GetValue(NamedTagsInfo), serializer);

            var namedTagType = namedTagsInfo[NamedTagType]; 
            var namedTagsTypesList = namedTagsInfo[NamedTagsTypesList];

            foreach (var taginfoObject in namedTagsInfo[NamedTagsList] as JArray)
            {
                var tag = ReadJsonValue<NamedTagData>((taginfoObject as JObject), serializer);
                
                (namedTags["named-tags-list"] as Hashtable)[tag.Key] = tag.Value;
            }

            namedTags["type"] = namedTagType;
            namedTags["named-tags-types-list"] = namedTagsTypesList;

            return namedTags;
        }

        /// <summary>
        /// Reads queryInfo["named-tag-info"] as a Hashtable with type, named-tags-types-list and
        /// named-tags-list entries. Because it writes a property name first, the writer must
        /// already be inside an open JSON object.
        /// </summary>
        public static void SerializeNamedTagToJSON(JsonWriter writer, JsonSerializer serializer, Hashtable queryInfo)
        {
            writer.WritePropertyName(NamedTagsInfo);
            writer.WriteStartObject();
            writer.WritePropertyName(NamedTagType);
            writer.WriteValue((queryInfo["named-tag-info"] as Hashtable)["type"]);
            writer.WritePropertyName(NamedTagsTypesList);
            WriteJsonValue(writer, serializer, (queryInfo["named-tag-info"] as Hashtable)["named-tags-types-list"]);
            writer.WritePropertyName(NamedTagsList);
            writer.WriteStartArray();

            IDictionaryEnumerator queryParamEnumerator = ((queryInfo["named-tag-info"] as Hashtable)["named-tags-list"] as Hashtable).GetEnumerator();
            while (queryParamEnumerator.MoveNext())
            {
                NamedTagData namedTagData = new NamedTagData();
                namedTagData.Key = queryParamEnumerator.Key as string;
                // A null tag value leaves Value and Type unset, so that entry is written with null
                // Value and Type.
                if (queryParamEnumerator.Value != null)
                {
                    namedTagData.Value = queryParamEnumerator.Value;
                    namedTagData.Type = queryParamEnumerator.Value.GetType();
                }

                WriteJsonValue(writer, serializer, namedTagData);
            }
            writer.WriteEndArray();
            writer.WriteEndObject();
        }

        /// <summary>
        /// Appends .dll when missing, so Foo becomes Foo.dll. It returns null for names with
        /// directory parts, found by comparing the name with its bare file name. Otherwise it loads
        /// the file from bin/service under the install directory when present. Returning null makes
        /// Type.GetType yield null.
        /// </summary>
        private static Assembly HandleTypeResolve(AssemblyName assemblyName)
        {
            Assembly assembly = null;
            string assemblyFileName = assemblyName.Name;
            if (!Path.GetExtension(assemblyFileName).Equals(".dll"))
            {
                assemblyFileName = assemblyFileName + ".dll";
            }
            if (!string.Equals(Path.GetFileName(assemblyFileName), assemblyFileName, StringComparison.Ordinal))
            {
                return null;
            }
            string absolutePath = Path.Combine(AppUtil.InstallDir, "bin", "service", assemblyFileName);
            if (File.Exists(absolutePath))
            {
                assembly = Assembly.LoadFrom(absolutePath);
            }
            return assembly;
        }
    }
}
