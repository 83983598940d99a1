/*
 * Converts data between Java objects reached over the JNI bridge and their .NET counterparts for
 * the cache's provider and data-structure paths. Java provider items, including those inside
 * write-operation results, are copied field by field into .NET ProviderItemBase objects, with the
 * private helpers building the tag arrays and named-tag dictionaries. Named tags, provider items
 * and loader configs are also converted from .NET back to Java. List, set and map contents are
 * serialized element by element into byte arrays, so .NET receives opaque bytes rather than typed
 * values, and set elements are first checked against the allowed types. All members are static and
 * the class holds no fields, so calls share no state and may come in any order.
 */
using Alachisoft.NCache.Common.CacheLoader;
using Alachisoft.NCache.Common.DataStructures.Clustered;
using Alachisoft.NCache.Common.ErrorHandling;
using Alachisoft.NCache.Common.Util;
using Alachisoft.NCache.JNIBridge.Net;
using Alachisoft.NCache.JNIBridge.Net.JavaWrappers;
using Alachisoft.NCache.JNIBridge.JavaWrappers;
using Alachisoft.NCache.JNIBridge.JavaWrappers.Serialization;
using Alachisoft.NCache.NetJNIBridge.JavaWrappers;
using Alachisoft.NCache.NetJNIBridge.Net;
using Alachisoft.NCache.Runtime;
using Alachisoft.NCache.Runtime.Caching;
using Alachisoft.NCache.Runtime.DatasourceProviders;
using Alachisoft.NCache.Runtime.Exceptions;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;

namespace Alachisoft.NCache.JNIBridge.Util
{
    /// <summary>
    /// Class to provide methods related with java convertions
    /// </summary>
    public class DotNetJavaUtility
    {
        /// <summary>
        /// Converts JProviderItem to provider item for dotnet
        /// </summary>
        /// <param name="jItem">Java provider item</param>
        /// <param name="item">Dotnet provider item</param>
        internal static void ConvertJProviderItemBaseToProviderItemBase(JProviderItemBase jItem, ProviderItemBase item)
        {
            // Both arguments must be non-null; each assignment below overwrites the matching .NET
            // property with the Java value.
            item.Group = jItem.GetGroup();
            // The Java priority is narrowed to sbyte and cast numerically to the .NET enum, so
            // both sides must use the same numbering for each priority.
            item.ItemPriority = (CacheItemPriority)(sbyte)jItem.GetItemPriority();

            JResyncOptions jResyncOptions = jItem.GetResyncOptions();
            // When Java returns no resync options, the item keeps whatever ResyncOptions it
            // already had.
            if (jResyncOptions != null)
            {
                item.ResyncOptions = new ResyncOptions(jResyncOptions.GetResyncOnExpiration(), jResyncOptions.GetResyncProviderName());
            }

            /// convert JTag to .net Tag
            JList jTagList = jItem.GetTags();
            // CreateTagArray gives null for both a null and an empty Java list, so Tags becomes
            // null rather than an empty array.
            item.Tags = CreateTagArray(jTagList);

            JExpiration jExpiration = jItem.GetExpiration();
            if (jExpiration != null)
            {
                JTimeSpan span = new JTimeSpan(jExpiration.GetExpireAfter());
                // The tick count is passed straight to the TimeSpan constructor, so it is read as
                // 100-nanosecond .NET ticks; the expiration type is cast numerically, so the enums
                // must share numbering.
                item.Expiration = new Expiration((ExpirationType)jExpiration.GetExpirationType(), new TimeSpan(span.GetTotalTicks()));
            }

            // Set unconditionally, so every item converted here is marked as Java read-through
            // whatever its content.
            item.IsJavaReadThrough = true;
            JCacheDependency jDependency = jItem.GetDependency();
            if (jDependency != null)
            {
                // Without a Java dependency, the existing Dependency value is left untouched.
                item.Dependency = JDependencyFactory.GetCacheDependency(jDependency);
            }

            JNamedTagsDictionary jNamedTags = jItem.GetNamedTagsDictionary();
            // Assigned unconditionally, so a null Java dictionary clears NamedTags to null.
            item.NamedTags = DotNetJavaUtility.CreateNamedTagsDictionary(jNamedTags);
        }

        /// <summary>
        /// Creates darray of Tag in java
        /// </summary>
        /// <param name="jTagList">JList of tags</param>
        /// <returns>Tag[] in .net</returns>
        private static Tag[] CreateTagArray(JList jTagList)
        {
            // Returns null for a null list and for a list of size zero; otherwise the array has
            // exactly the list's length.
            if (jTagList != null)
            {
                int length = jTagList.Size();
                if (length > 0)
                {
                    Tag[] tArr = new Tag[length];
                    for (int i = 0; i < length; i++)
                    {
                        // Null entries stay null at the same index so positions line up, e.g. a
                        // Java list [a, null, b] becomes a Tag[3] of {a, null, b}.
                        if (jTagList.Get(i) == null)
                        {
                            tArr[i] = null;
                            continue;
                        }
                        // Each element is wrapped as a JTag and only its tag name is copied into
                        // the new .NET Tag.
                        tArr[i] = new Tag(new JTag(jTagList.Get(i)).GetTagName());
                    }

                    return tArr;
                }
            }

            return null;
        }

        /// <summary>
        /// Creates NamedTagDictionary of .net
        /// </summary>
        /// <param name="jNmDic">java named tags dictionary</param>
        /// <returns>NamedTagsDictionary of .net</returns>
        internal static NamedTagsDictionary CreateNamedTagsDictionary(JNamedTagsDictionary jNmDic)
        {
            // Yields null for a null dictionary or a null key iterator; otherwise yields a
            // dictionary, possibly with fewer entries than the Java one.
            if (jNmDic != null)
            {
                JObject jKeyIterator = jNmDic.GetKeysIterator();
                if (jKeyIterator != null)
                {
                    JIterator iterator = new JIterator(jKeyIterator);
                    NamedTagsDictionary jNamedTags = new NamedTagsDictionary();
                    while (iterator.HasNext())
                    {
                        // Each key from the Java iterator is turned into a .NET string and then
                        // used to fetch its value from the same Java dictionary.
                        string key = JUTFString.toString(iterator.Next());
                        JObject value = jNmDic.GetValue(key);
                        // The Java type reported by JDataTypeUtil chooses the parse below, and the
                        // value's Java toString text is what gets parsed.
                        JavaTypes type = (JavaTypes)JDataTypeUtil.GetType(value);
                        string strValue = JUTFString.toString(value.toString());
                        switch (type)
                        {
                            // The numeric Parse calls use the invariant culture, matching the
                            // dot decimal separator of Java text such as "1.5".
                            case JavaTypes.intType:
                                jNamedTags.Add(key, int.Parse(strValue, CultureInfo.InvariantCulture));
                                break;
                            case JavaTypes.longType:
                                jNamedTags.Add(key, long.Parse(strValue, CultureInfo.InvariantCulture));
                                break;
                            case JavaTypes.floatType:
                                jNamedTags.Add(key, float.Parse(strValue, CultureInfo.InvariantCulture));
                                break;
                            case JavaTypes.doubleType:
                                jNamedTags.Add(key, double.Parse(strValue, CultureInfo.InvariantCulture));
                                break;
                            case JavaTypes.stringType:
                                jNamedTags.Add(key, strValue);
                                break;
                            case JavaTypes.charType:
                                try
                                {
                                    // Char.Parse throws FormatException unless the text is exactly
                                    // one character; the value is then stored as '\0' only when
                                    // JDataTypeUtil reports the Java char minimum, otherwise the
                                    // entry is logged and left out.
                                    jNamedTags.Add(key, Char.Parse(strValue));
                                }
                                catch (FormatException e)
                                {
                                    if (JDataTypeUtil.IsCharMinValue(value)) jNamedTags.Add(key, '\0');
                                    else NCacheLog.Error("JniBridge", "DotNetJavaUtility.CreateNamedTagsDictionary()", "Unable to parse string = '" + strValue + "' to char." + e.Message);
                                }
                                break;
                            case JavaTypes.booleanType:
                                // bool.Parse accepts "true" and "false" in any letter case, which
                                // covers the text Java writes for booleans.
                                jNamedTags.Add(key, bool.Parse(strValue));
                                break;
                            case JavaTypes.decimalType:
                                jNamedTags.Add(key, decimal.Parse(strValue, CultureInfo.InvariantCulture));
                                break;
                            case JavaTypes.dateType:
                                // A Java date is wrapped as JDate and then JDateTime, which yields
                                // the .NET date value that is stored.
                                JDateTime jDatetime = new JDateTime(new JDate(value));
                                jNamedTags.Add(key, jDatetime.GetDate());
                                break;
                            // Values of any other Java type are dropped without error, so the
                            // result can hold fewer entries than the source.
                            default:
                                break;
                        }
                    }

                    return jNamedTags;
                }

                return null;
            }

            return null;
        }

        /// <summary>
        /// The text of a Java string or number (a number as Java writes it); null for any other value.
        /// </summary>
        public static string GetStringOrNumberText(JObject value)
        {
            // Strings are converted directly; int, long, float and double use Java's own toString
            // text, so a Java double 1.0 gives "1.0"; decimals go through JDataTypeUtil.GetString,
            // and chars, booleans, dates and all other types give null.
            switch ((JavaTypes)JDataTypeUtil.GetType(value))
            {
                case JavaTypes.stringType:
                    return JUTFString.toString(value);
                case JavaTypes.intType:
                case JavaTypes.longType:
                case JavaTypes.floatType:
                case JavaTypes.doubleType:
                    return JUTFString.toString(value.toString());
                case JavaTypes.decimalType:
                    return JDataTypeUtil.GetString(value);
                default:
                    return null;
            }
        }

        /// <summary>
        /// Create jnamedTags dictionary in java
        /// </summary>
        /// <param name="nameTagsDic">named tags dictionary of .net</param>
        /// <returns>JNamedTagsDictionary of java</returns>
        internal static JNamedTagsDictionary CreateJNamedTagsDictionary(NamedTagsDictionary nameTagsDic)
        {
            // A null .NET dictionary gives null, while an empty one gives an empty Java
            // dictionary.
            JNamedTagsDictionary jNamedTags = null;
            if (nameTagsDic != null)
            {
                jNamedTags = new JNamedTagsDictionary();
                foreach (DictionaryEntry item in nameTagsDic)
                {
                    // The key is read with "as", so a non-string key reaches the Java side as
                    // null.
                    string key = item.Key as string;
                    object value = item.Value;

                    // Null values, and values whose type matches none of the checks below, are
                    // skipped silently.
                    if (value != null)
                    {
                        if (value is string) jNamedTags.AddString(key, item.Value as string);
                        else if (value is int) jNamedTags.AddInteger(key, (int)item.Value);
                        else if (value is float) jNamedTags.AddFloat(key, (float)item.Value);
                        else if (value is long) jNamedTags.AddLong(key, (long)item.Value);
                        else if (value is bool) jNamedTags.AddBoolean(key, (bool)item.Value);
                        else if (value is double) jNamedTags.AddDouble(key, (double)item.Value);
                        else if (value is decimal) jNamedTags.AddDecimal(key, (decimal)item.Value);
                        else if (value is char) jNamedTags.AddChar(key, (char)item.Value);
                        else if (value is DateTime) jNamedTags.AddDate(key, (DateTime)item.Value);
                    }
                }
            }

            return jNamedTags;
        }

        /// <summary>
        /// To convert Jlist/jSet to IEnumerable to pass in dotnet. BytesArray format is passed from java so dotnet doesnt know
        /// actual type of object i.e string,datetime.
        /// </summary>
        /// <param name="collection">It can be of type jList or jSet</param>
        internal static void ConvertJListToIEnumerable(JObject collection, out IEnumerable collectionResult, DistributedDataType dataType)
        {
            // The result holds one serialized byte array per element, in the Java list's index
            // order.
            var keys = new ClusteredList<byte[]>();
            var jArrList = new JArrayList(collection);

            for (int i = 0; i < jArrList.Size(); i++)
            {
                var jObj = jArrList.Get(i);

                if (dataType == DistributedDataType.HashSet)
                {
                    // For a HashSet, every element is checked before serialization, and one
                    // disallowed type throws and ends the whole conversion without setting the
                    // output.
                    ValidateTypeForHashSet(jObj);
                }

                JByteArray serializeDataTypeItem = JSerializationUtil.SerializeDataTypeItem(jObj);
                // Elements whose serialized form is not a byte array are skipped, so the result
                // can be shorter than the Java collection.
                if (serializeDataTypeItem.Elements is byte[])
                    keys.Add((byte[]) serializeDataTypeItem.Elements);
            }

            collectionResult = keys;
        }

        /// <summary>
        /// To convert JHashMap to IDictionary to pass in dotnet. BytesArray format is passed from java so dotnet doesnt know
        /// actual type of object i.e string,datetime.
        /// </summary>
        /// <param name="collection">Map interface implemented object</param>
        internal static void ConvertJHashMapToIEnumerable(JObject collection, out IEnumerable collectionResult)
        {
            var dic = new HashVector<string, byte[]>();
            var jMap = new JHashMap(collection);
            var jIt = jMap.KeySet().Iterator();
            while (jIt.HasNext())
            {
                var jObj = jIt.Next();
                // Keys must be Java strings; the first non-string key throws a plain Exception and
                // ends the conversion.
                if (!JDataTypeUtil.IsStringType(jObj))
                    throw new Exception("Map only supports keys of type String.");

                var jKey = new JUTFString(jObj);
                // Each value is fetched by its key and serialized; as in the list conversion, a
                // value that does not serialize to a byte array is left out.
                JByteArray serializeDataTypeItem = JSerializationUtil.SerializeDataTypeItem(jMap.Get(jKey));
                if (serializeDataTypeItem.Elements is byte[])
                    dic.Add(jKey.toString(), (byte[])serializeDataTypeItem.Elements);
            }

            collectionResult = dic;
        }

        /// <summary>
        /// Converts string array to JObjectArray
        /// </summary>
        /// <param name="keys">String array</param>
        /// <returns>JObjectArray</returns>
        internal static JObjectArray ConvertStringArrayToJObjectArray(ICollection<string> keys)
        {
            // A null collection gives null; otherwise the Java array is as long as keys.Count and
            // keeps the enumeration order.
            JObjectArray jobjArr = null;
            if (keys != null)
            {
                var jArr = new JUTFString[keys.Count];
                var i = 0;
                foreach (var key in keys)
                {
                    // Null keys become a JUTFString built with its parameterless constructor, so
                    // no slot in the Java array is null.
                    jArr[i] = key != null ? new JUTFString(key) : new JUTFString();
                    i++;
                }

                JObject[] temp = jArr;
                // The array is typed with the JUTFString class on the Java side.
                jobjArr = new JObjectArray(temp, JUTFString.Class);
                new JList(jobjArr);
            }

            return jobjArr;
        }



        /// <summary>
        /// To be used in GetCacheItemsbyTagInfo method to convert ICollection of string to JArrayList
        /// </summary>
        internal static JArrayList ConvertCollectionToJArrayList(ICollection<string> keys)
        {
            // A null collection gives null, and an empty one gives an empty JArrayList.
            JArrayList jobjArr = null;
            if (keys != null)
            {
                jobjArr = new JArrayList();
                foreach (var key in keys)
                {
                    // Null keys are replaced by a parameterless JUTFString, so the list keeps one
                    // entry per key in enumeration order.
                    jobjArr.Add(key != null ? new JUTFString(key) : new JUTFString());
                }
            }

            return jobjArr;
        }

        /// <summary>
        /// Converts JObject to string[] 
        /// </summary>
        /// <param name="arrayOfString">JObject to be converted</param>
        /// <returns>string[]</returns>
        internal static string[] ConvertJObjectToStringArray(JObject arrayOfString)
        {
            var jArr = new JObjectArray(arrayOfString);
            // The wrapper's elements are read as a JObject array and converted index by index,
            // keeping the length.
            var jObjects = (JObject[])jArr.Elements;
            var len = jArr.Length;
            var stringArray = new string[len];
            for (int i = 0; i < len; i++)
            {
                // Null Java entries stay null, e.g. a Java array ["x", null] becomes { "x", null
                // }.
                if (jObjects[i] != null)
                {
                    stringArray[i] = JUTFString.toString(jObjects[i]);
                }
                else
                {
                    stringArray[i] = null;
                }
            }
            return stringArray;


        }

        /// <summary>
        /// Converts a Dotnet based Loader Config to Jave based Loader Config
        /// </summary>
        /// <param name="config">Dotnet based Loader Config</param>
        /// <returns>Jave based Loader Config</returns>
        public static JLoaderConfig GetJLoaderConfigFromLoaderConfig(LoaderConfig config)
        {
            // A null config gives null, so callers must handle a missing config.
            if (config == null)
            {
                return null;
            }
            // Every LoaderConfig property is copied one to one through its setter; a property that
            // is set here but not read back in GetLoaderConfigFromJLoaderConfig is lost on a round
            // trip.
            JLoaderConfig jLoaderConfig = new JLoaderConfig();
            jLoaderConfig.SetRetries(config.Retries);
            jLoaderConfig.SetRetryInterval(config.RetryInterval);
            jLoaderConfig.SetRefreshInterval(config.RefreshInterval);
            jLoaderConfig.SetRefreshOnEvent(config.RefreshOnEvent);
            jLoaderConfig.SetEnabled(config.Enabled);
            jLoaderConfig.SetAssembly(config.Assembly);
            jLoaderConfig.SetClassName(config.ClassName);
            jLoaderConfig.SetFullName(config.FullName);
            jLoaderConfig.SetToLoad(config.ToLoad);
            jLoaderConfig.SetTag(config.Tag);
            jLoaderConfig.SetTagList(config.TagList);
            jLoaderConfig.SetEnableTags(config.EnableTags);
            jLoaderConfig.SetStartupParams(config.StartupParams);
            jLoaderConfig.SetUserName(config.UserName);
            jLoaderConfig.SetPassword(config.Password);
            jLoaderConfig.SetUserContext(config.UserContext);
            return jLoaderConfig;
        }

        /// <summary>
        /// Converts a Jave based Loader Config to Dotnet based Loader Config
        /// </summary>
        /// <param name="jLoaderConfig">Java based Loader Config</param>
        /// <returns>Dotnet based Loader Config</returns>
        public static LoaderConfig GetLoaderConfigFromJLoaderConfig(JLoaderConfig jLoaderConfig)
        {
            // Mirrors GetJLoaderConfigFromLoaderConfig: null gives null, and each property is read
            // back through its matching Java getter.
            if (jLoaderConfig == null)
            {
                return null;
            }

            var loaderConfig = new LoaderConfig
            {
                Retries = jLoaderConfig.GetRetries(),
                RetryInterval = jLoaderConfig.GetRetryInterval(),
                RefreshInterval = jLoaderConfig.GetRefreshInterval(),
                RefreshOnEvent = jLoaderConfig.GetResfreshOnEvent(),
                Enabled = jLoaderConfig.GetEnabled(),
                Assembly = jLoaderConfig.GetAssembly(),
                ClassName = jLoaderConfig.GetClassName(),
                FullName = jLoaderConfig.GetFullName(),
                Tag = jLoaderConfig.GetTag(),
                ToLoad = jLoaderConfig.GetToLoad(),
                TagList = jLoaderConfig.GetTagList(),
                EnableTags = jLoaderConfig.GetEnableTags(),
                StartupParams = jLoaderConfig.GetStartupParams(),
                UserName = jLoaderConfig.GetUserName(),
                Password = jLoaderConfig.GetPassword(),
                UserContext = jLoaderConfig.GetUserContext()
            };
            return loaderConfig;
        }

        /// <summary>
        /// Converts JAarrayList to string[]
        /// </summary>
        /// <param name="arrrayList">Java array list of strings</param>
        /// <returns>string[]</returns>
        internal static string[] ConvertJArrayListToStringArray(JArrayList arrrayList)
        {
            // The list must be non-null, since Size is called directly; the result has one string
            // per element.
            var len = arrrayList.Size();
            var stringArray = new string[len];
            for (int i = 0; i < len; i++)
            {
                var obj = arrrayList.Get(i);
                // Null elements stay null at their index, so positions match the Java list.
                if (obj != null)
                {

                    stringArray[i] = JUTFString.toString(obj);
                }
                else
                {
                    stringArray[i] = null;
                }

            }
            return stringArray;
        }

        /// <summary>
        /// Converts java operation result to .net operation for cache item
        /// </summary>
        internal static void GetOperationResultForCacheItem(JOperationResult jOperationResult, out OperationResult operationResult)
        {
            // Only when Java supplies a write operation is a .NET WriteOperation built; its
            // provider item is built only when the Java operation carries one.
            JWriteOperation jWriteOperation = jOperationResult.GetOperation();
            WriteOperation writeOperation = null;
            if (jWriteOperation != null)
            {
                ProviderCacheItem providerCacheItem = null;
                JProviderCacheItem jProviderCacheItem = jWriteOperation.GetProviderCacheItem();
                if (jProviderCacheItem != null)
                {
                    // The item is created from the Java value and then filled by
                    // ConvertJProviderItemBaseToProviderItemBase, which also marks it as Java
                    // read-through.
                    providerCacheItem = new ProviderCacheItem(jProviderCacheItem.GetValue());
                    DotNetJavaUtility.ConvertJProviderItemBaseToProviderItemBase(new JProviderItemBase(jProviderCacheItem), providerCacheItem);
                }

                // The operation type is cast numerically to WriteOperationType, so both sides must
                // number operation types the same way.
                writeOperation = new WriteOperation(jWriteOperation.GetKey(), providerCacheItem, (WriteOperationType)jWriteOperation.GetOperationType(), jWriteOperation.GetRetryCount());
            }

            operationResult = GetOperationResult(writeOperation, jOperationResult);
        }

        /// <summary>
        /// Converts java opeartion result to .net operation result for data type
        /// </summary>
        internal static void GetOperationResultForDataType(JOperationResult jOperationResult, out OperationResult operationResult)
        {
            // Same flow as GetOperationResultForCacheItem, but for data-structure operations and
            // their data-type items.
            JDataTypeWriteOperation jDataTypeWriteOperation = jOperationResult.GetDataTypeOperation();
            DataTypeWriteOperation dataTypeWriteOperation = null;

            if (jDataTypeWriteOperation != null)
            {
                ProviderDataTypeItem<object> providerDataTypeItem = null;
                JProviderDataTypeItem jProviderDataTypeItem = jDataTypeWriteOperation.GetDataTypeItem();
                if (jProviderDataTypeItem != null)
                {
                    providerDataTypeItem = new ProviderDataTypeItem<object>(jProviderDataTypeItem.GetData());
                    DotNetJavaUtility.ConvertJProviderItemBaseToProviderItemBase(new JProviderItemBase(jProviderDataTypeItem), providerDataTypeItem);
                    // The data-structure type is set after the shared fields are copied, by
                    // casting the Java number to DistributedDataType.
                    providerDataTypeItem.Type = (DistributedDataType)jProviderDataTypeItem.GetDistributedDataType();
                }

                dataTypeWriteOperation = new DataTypeWriteOperation(jDataTypeWriteOperation.GetKey(), providerDataTypeItem,
                    (DatastructureOperationType)jDataTypeWriteOperation.GetOperationType(), jDataTypeWriteOperation.GetRetryCount());
            }
            operationResult = GetOperationResult(dataTypeWriteOperation, jOperationResult);
        }
        
        /// <summary>
        /// Gets Operation result represented by java operation result
        /// </summary>
        /// <param name="writeOperation">write operation</param>
        /// <param name="operation">operation</param>
        /// <returns>Operation result</returns>
        private static OperationResult GetOperationResult(WriteOperationBase writeOperation, JOperationResult operation)
        {
            OperationResult oResult = null;
            // The runtime type of the write operation picks the OperationResult constructor; the
            // Java status is cast numerically to OperationResult.Status.
            if (writeOperation is WriteOperation)
            {
                oResult = new OperationResult(writeOperation as WriteOperation, (OperationResult.Status)operation.GetOperationStatus());
            }
            else if (writeOperation is DataTypeWriteOperation)
            {
                oResult = new OperationResult(writeOperation as DataTypeWriteOperation, (OperationResult.Status)operation.GetOperationStatus());

            }

            oResult.UpdateInCache = operation.GetUpdateInCache();
            // Error is copied only when non-empty and Exception only when non-null, so otherwise
            // both keep the values the constructor gave them.
            if (!string.IsNullOrEmpty(operation.GetError()))
            {
                oResult.Error = operation.GetError();
            }

            if (operation.GetException() != null)
            {
                oResult.Exception = operation.GetException();
            }
            return oResult;

        }

        /// <summary>
        /// Converts provider item base to JProviderItem base
        /// </summary>
        internal static void ConvertProviderItemBaseToJProviderItemBase(ProviderItemBase item, JProviderItemBase jItem)
        {
            // Reverse of ConvertJProviderItemBaseToProviderItemBase: each .NET value goes to a
            // Java setter, and resync is passed as two separate values rather than a ResyncOptions
            // object.
            jItem.SetGroup(item.Group);
            jItem.SetItemPriority(item.ItemPriority);
            jItem.SetResyncOptions(item.ResyncItemOnExpiration, item.ResyncProviderName);
            jItem.SetTags(item.Tags);
            jItem.SetExpiration(item.Expiration);
            jItem.SetDependency(item.Dependency);
            jItem.SetNamedTags(item.NamedTags);
        }

        private static void ValidateTypeForHashSet(JObject item)
        {
            // The Java object's full class name is mapped to a CLR type name with
            // JavaClrTypeMapping, and Type.GetType resolves it.
            var type = Type.GetType(JavaClrTypeMapping.JavaToClr(JCommonUtil.GetObjectFullName(item)));
            var nonPrimitiveNonAllowedTypes = new[] { typeof(decimal), typeof(String) };

            // Any CLR primitive type is accepted; decimal and string are accepted too even though
            // they are not primitive.
            if (type.IsPrimitive)
                return;
            foreach (var t in nonPrimitiveNonAllowedTypes)
            {
                if (t == type)
                    return;
            }

            // Any other type is rejected, e.g. a mapping to DateTime, which is neither primitive
            // nor listed, throws OperationFailedException with error code 45013 and its message.
            throw new OperationFailedException(45013, ErrorMessages.GetErrorMessage(45013));
        }
    }
}
