/*
 * Exposes the static methods of the Java SerializationUtil class to .NET, starting the Java VM
 * before any class lookup. Every call targets a static Java method, so each passes null as the
 * target object, and string arguments are wrapped as JUTFString first. A cache context string
 * names the per-cache state: Initialize and RegisterTypeInfoMap pass it with registration data,
 * the two unregister calls pass it alone, and serialization and query calls name it. GetQueryInfo
 * results come back as Java maps and are rebuilt as .NET Hashtables with integer keys.
 */
using System;
using System.Collections;
using Alachisoft.NCache.JNIBridge.Net;
using Alachisoft.NCache.Runtime;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.Util;

namespace Alachisoft.NCache.JNIBridge.JavaWrappers.Serialization
{
    public class JSerializationUtil : JObject
    {
        static readonly JClass _serializationUtil;
        static readonly JConstructor _ctr;
        static readonly JMethod _initialize;
        static readonly JMethod _safeSerialize;
        static readonly JMethod _safeDeserialize;
        static readonly JMethod _unRegister;
        static readonly JMethod _getQueryInfo;
        static readonly JMethod _getQueryInfoFromTypeMap;
        static readonly JMethod _registerTypeInfoMap;
        static readonly JMethod _unregisterTypeInfoMap;
        static readonly JMethod _serializeDataTypeItem;

        /// <summary>
        /// The VM must be running before JClass.ForName can resolve the class, so the VM call comes
        /// first.
        /// </summary>
        static JSerializationUtil()
        {
            // initializes the jvm, also checks whether an instance of jvm already exists!
            JVMProvider.InitalizeJavaVM(null);

            _serializationUtil = JClass.ForName("com/alachisoft/ncache/serialization/util/SerializationUtil");

            _ctr = _serializationUtil.GetConstructor();
            _initialize = _serializationUtil.GetStaticMethod("initialize", "(Ljava/lang/String;Ljava/lang/String;)V");
            _safeSerialize = _serializationUtil.GetStaticMethod("safeSerialize", "(Ljava/lang/Object;Ljava/lang/String;Lcom/alachisoft/ncache/serialization/util/SerializationBitSet;)[B");
            _safeDeserialize = _serializationUtil.GetStaticMethod("safeDeserialize", "(Ljava/lang/Object;Ljava/lang/String;Lcom/alachisoft/ncache/serialization/util/SerializationBitSet;)Ljava/lang/Object;");
            _unRegister = _serializationUtil.GetStaticMethod("unRegisterCache", "(Ljava/lang/String;)V");
            _getQueryInfo = _serializationUtil.GetStaticMethod("getQueryInfo", "(Ljava/lang/Object;Ljava/lang/String;)Ljava/util/HashMap;");
            // Two Java overloads named getQueryInfo are resolved: one takes a cache context string
            // and the other a TypeInfoMap object.
            _getQueryInfoFromTypeMap = _serializationUtil.GetStaticMethod("getQueryInfo", "(Ljava/lang/Object;Lcom/alachisoft/ncache/serialization/util/TypeInfoMap;)Ljava/util/HashMap;");
            _registerTypeInfoMap = _serializationUtil.GetStaticMethod("registerTypeInfoMap", "(Ljava/lang/String;Lcom/alachisoft/ncache/serialization/util/TypeInfoMap;)V");
            _unregisterTypeInfoMap = _serializationUtil.GetStaticMethod("UnRegisterTypeInfoMap", "(Ljava/lang/String;)V");
            _serializeDataTypeItem = _serializationUtil.GetStaticMethod("serializeDataStructureItem", "(Ljava/lang/Object;)[B");

        }

        public JSerializationUtil()
            : base(_ctr)
        {
        }

        public JSerializationUtil(JObject other) : base(other) { }

        public static void Initialize(string compactTypeInfoString, string cacheContext)
         {
             // call actual java method
            _initialize.CallVoid(null, new JUTFString(compactTypeInfoString), new JUTFString(cacheContext));
        }

        /// <summary>
        /// Builds a Java map from type name to attribute names ordered by their 1-based "order"
        /// value. The input nests Hashtables: each outer value maps type names to a table whose
        /// "attribute" entry maps attribute names to tables holding "order". For attributes Id with
        /// order 2 and Name with order 1, the array is [Name, Id]. An order outside 1 to the
        /// attribute count throws IndexOutOfRangeException, and two attributes sharing an order
        /// leave the later one in place and one slot empty.
        /// </summary>
        private static JHashMap extractAttributeOrder(Hashtable compactTypes)
        {
            JHashMap typeAndAttributesHashMap = new JHashMap();
            IDictionaryEnumerator compactTypesEnumerator = compactTypes.GetEnumerator();
            while (compactTypesEnumerator.MoveNext())
            {
                IDictionaryEnumerator typeEnumerator = ((Hashtable)compactTypesEnumerator.Value).GetEnumerator();

                //Key is the Type Name
                while (typeEnumerator.MoveNext())
                {
                    string typeName = typeEnumerator.Key.ToString();
                    string[] attributeOrderArray = new string[((Hashtable)((Hashtable)typeEnumerator.Value)["attribute"]).Count];

                    //Key is the Attribute Name
                    IDictionaryEnumerator attributeEnumerator = ((Hashtable)((Hashtable)typeEnumerator.Value)["attribute"]).GetEnumerator();
                    while (attributeEnumerator.MoveNext())
                    {
                        attributeOrderArray[Convert.ToInt32(((Hashtable)attributeEnumerator.Value)["order"].ToString()) - 1] = attributeEnumerator.Key.ToString();
                    }

                    JUTFString[] jAttributeArray = new JUTFString[attributeOrderArray.Length];
                    for (int i = 0; i < attributeOrderArray.Length; i++)
                    {
                        jAttributeArray[i] = new JUTFString(attributeOrderArray[i]);
                    }

                    // The strings are packed into a Java String[] typed with JUTFString.Class
                    // before being stored under the type name.
                    JObjectArray attributeOrderObjectArray = new JObjectArray(jAttributeArray, JUTFString.Class);
                    typeAndAttributesHashMap.Put(new JUTFString(typeName), attributeOrderObjectArray);
                }
            }
            return typeAndAttributesHashMap;
        }

        /// <summary>
        /// The Java method returns a byte[] as a plain object, so it is wrapped in JByteArray to
        /// read its elements; the bit set argument is passed as null.
        /// </summary>
        public static byte[] SafeSerialization(JObject value, string cacheContext)
        {
            // calls static method from java mapped as object by jni hence casting.
            return (byte[])new JByteArray(_safeSerialize.CallObject(null, value, new JUTFString(cacheContext), null)).Elements;
        }

        /// <summary>
        /// The value goes to Java unchanged with a null bit set, and the deserialized Java object
        /// is returned as is.
        /// </summary>
        public static Object SafeDeserialize(Object value, string cacheContext)
        {
            new JByteArray((byte[])value);
            return _safeDeserialize.CallObject(null, value, new JUTFString(cacheContext), null);
        }

        public static void UnregisterCacheContext(string cacheContext)
        {
            _unRegister.CallVoid(null, new JUTFString(cacheContext));
        }

        /// <summary>
        /// Converts the Java map into a Hashtable keyed by integers: a Java key "3" with list ["a",
        /// null] becomes hashtable[3] = ArrayList { "a", null }. Null list entries stay null rather
        /// than being dropped. A null map or key set returns null; a key that is not an integer
        /// throws FormatException, and two keys parsing to the same integer throw from
        /// Hashtable.Add.
        /// </summary>
        public static Hashtable GetQueryInfo(JObject value, string cacheContext)
        {
            JHashMap hashMap = _getQueryInfo.CallHashMap(null, value, new JUTFString(cacheContext));

            if(hashMap == null)
                return null;
            Hashtable hashtable = new Hashtable();
            JSet keyset = hashMap.KeySet();
            if (keyset == null) return null;
            int count = keyset.Size();
            JIterator it = keyset.Iterator();

            // Loops for the key set's size and checks HasNext each time, so a shorter iterator
            // ends the work without calling Next past the end.
            for (int i = 0; i < count; i++)
            {
                if (it.HasNext())
                {
                    JObject key = it.Next();
                    JList hashtableValue = new JList(hashMap.Get(key));
                    int keyCount = int.Parse(JUTFString.toString(key));
                    int valueCount = hashtableValue.Size();

                    System.Collections.ArrayList arrayListValue = new System.Collections.ArrayList();
                    for (int j = 0; j < valueCount; j++)
                    {
                        JObject obj = hashtableValue.Get(j);
                        if (obj != null)
                        {
                            string stringValue = JUTFString.toString(obj.toString());
                            arrayListValue.Add(stringValue);
                        }
                        else
                        {
                            arrayListValue.Add(null);
                        }
                    }
                    hashtable.Add(keyCount, arrayListValue);
                }

            }

            return hashtable;
        }

        /// <summary>
        /// A null type map returns null without calling Java. Otherwise the map is sent as its
        /// protocol string rebuilt into a Java TypeInfoMap, and the result is converted exactly as
        /// in the cache context overload.
        /// </summary>
        public static Hashtable GetQueryInfo(JObject value, TypeInfoMap typeInfoMap)
        {
            if (typeInfoMap == null)
                return null;

            JHashMap hashMap = _getQueryInfoFromTypeMap.CallHashMap(null, value, new JTypeInfoMap(typeInfoMap.ToProtocolString()));

            if (hashMap == null)
                return null;
            Hashtable hashtable = new Hashtable();
            JSet keyset = hashMap.KeySet();
            if (keyset == null) return null;
            int count = keyset.Size();
            JIterator it = keyset.Iterator();

            for (int i = 0; i < count; i++)
            {
                if (it.HasNext())
                {
                    JObject key = it.Next();
                    JList hashtableValue = new JList(hashMap.Get(key));
                    int keyCount = int.Parse(JUTFString.toString(key));
                    int valueCount = hashtableValue.Size();

                    System.Collections.ArrayList arrayListValue = new System.Collections.ArrayList();
                    for (int j = 0; j < valueCount; j++)
                    {
                        JObject obj = hashtableValue.Get(j);
                        if (obj != null)
                        {
                            string stringValue = JUTFString.toString(obj.toString());
                            arrayListValue.Add(stringValue);
                        }
                        else
                        {
                            arrayListValue.Add(null);
                        }
                    }
                    hashtable.Add(keyCount, arrayListValue);
                }
            }

            return hashtable;
        }
        /// <summary>
        /// A null type map is ignored; otherwise the map's protocol string is rebuilt as a Java
        /// TypeInfoMap and registered under the cache context.
        /// </summary>
        public static void RegisterTypeInfoMap(string cacheContext, TypeInfoMap typeInfoMap)
        {
            if( typeInfoMap != null)
            {

                    JTypeInfoMap newMap = new JTypeInfoMap(typeInfoMap.ToProtocolString());
                    _registerTypeInfoMap.CallVoid(null, new JUTFString(cacheContext), new JTypeInfoMap(typeInfoMap.ToProtocolString()));
                
            }
        }

        public static void UnregisterTypeInfoMap(string cacheContext)
        {
            _unregisterTypeInfoMap.CallVoid(null, new JUTFString(cacheContext));
        }

        /// <summary>
        /// A null Java result gives null; otherwise the Java array is returned wrapped in
        /// JByteArray rather than as a .NET byte array.
        /// </summary>
        public static JByteArray SerializeDataTypeItem(JObject item)
        {
            JObject value = _serializeDataTypeItem.CallObject(null,item);
            if (value == null)
            {
                return null;
            }
            return new JByteArray(value);
        }


    }

}
