/*
 * Turns uploaded .NET assemblies, Java archives or classes, and JSON sample files into nested tree
 * nodes (namespace or package, then class, then field) for a web management UI, and answers later
 * questions about the fields of those classes for query indexes and compact types. ExtractFiles
 * first saves every upload under a per-configuration folder in the system temp directory, then
 * routes each file by extension to a .NET, Java or JSON extractor, and each extractor records the
 * classes it finds in one of three dictionaries on the instance. The query-index, compact-type and
 * selected-class lookups read only those dictionaries, so they find a class only if extraction
 * already ran on the same instance. Other helpers list built-in primitive and generic .NET types,
 * build trees from saved query-index configuration, merge submitted tree selections with saved
 * ones, and query a domain directory for users and groups.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace Alachisoft.NCache.PremiseProvider.Utility
{
    public class TreeHelper
    {

        private readonly SecurityHelper _securityHelper;

        /// <summary>
        /// Name of the working folder under the system temp directory; ExtractFiles and
        /// ExtractJavaAssembly both build their paths from it, so the Java scanner finds the files
        /// that ExtractFiles saved.
        /// </summary>
        public const string TempManagerFolder    = "webmanager";

        /// <summary>
        /// The three caches start empty rather than null, so a lookup made before any extraction
        /// simply finds no class instead of throwing.
        /// </summary>
        public TreeHelper()
        {
            
            // Each cache is keyed by class name and filled as a side effect of building trees; a
            // later upload with the same class name replaces the earlier entry.
            DotNetType = new Dictionary<string, Common.AssemblyBrowser.TypeInfo>();
            JavaTypes = new Dictionary<string, List<NetJNIBridge.JavaWrappers.Scanner.Fields>>();
            JsonTypes = new Dictionary<string, List<JsonAttribute>>();
        }
        /// <summary>
        /// .NET classes seen by AddClassesWithFields, keyed by TypeInfo.TypeName; read by the .NET
        /// query-index, compact-type and selected-class lookups through ActualType.
        /// </summary>
        public Dictionary<string, Common.AssemblyBrowser.TypeInfo> DotNetType
        {
            get;
            set;
        }
        /// <summary>
        /// JSON classes found by GetJsonTypeTable, keyed by the "$Index_Class$" value, each with
        /// its attribute names and token types; read by GetJsonFieldsQueryIndex.
        /// </summary>
        public Dictionary<string, List<JsonAttribute>> JsonTypes
        {
            get;
            set;
        }
        /// <summary>
        /// Java classes returned by the JAR scanner, keyed by fully qualified class name with their
        /// scanned fields; read by the Java query-index, compact-type and selected-class lookups.
        /// </summary>
        public Dictionary<string, List<NetJNIBridge.JavaWrappers.Scanner.Fields>> JavaTypes
        {
            get;
            set;
        }
        /// <summary>
        /// Returns one root node per uploaded file that yields classes; files that are null or
        /// empty are skipped in both loops. configId picks the working subfolder; fieldExcluded
        /// drops field children from .NET trees; isQueryIndexes leaves generic .NET types out.
        /// </summary>
        public List<Model.TreeObject> ExtractFiles(List<IFormFile> files, string configId = "", bool fieldExcluded = false,bool isQueryIndexes =false)
        {
            List<Model.TreeObject> returnTreeObject = new List<Model.TreeObject>();
            try
            {
                // The working folder is <temp>/webmanager/<configId>; GetPathInside throws if
                // configId would lead outside the webmanager folder, and that exception leaves the
                // method before anything is deleted. With the default configId the working folder
                // is the webmanager folder itself.
                string dir = GetPathInside(Path.Combine(Path.GetTempPath(), TempManagerFolder), configId);
                try
                {
                    // The folder is deleted and recreated so it holds only this request's uploads;
                    // if deletion or creation throws, the exception is caught and processing
                    // continues with whatever folder exists.
                    if (Directory.Exists(dir))
                    {
                        Directory.Delete(dir, true);
                    }
                    Directory.CreateDirectory(dir);
                }
                catch (Exception)
                {

                }
                // All files are saved to disk before any is parsed, because the Java extractor
                // reads its file back from the working folder while the .NET and JSON extractors
                // read the upload stream directly.
                foreach (IFormFile file in files)
                {

                    if (file != null && file.Length > 0)
                    {
                        try
                        {
                            // The returned path is not used; the call only throws when the file
                            // name would escape the working folder, which skips
                            // Helper.UploadingFile for that file because the catch below swallows
                            // the exception.
                            GetPathInside(dir, file.FileName);
                            Helper.UploadingFile(file, configId, dir);
                        }
                        catch (Exception)
                        {
                        }
                    }
                }

                // Routing is by file name suffix: .jar and .class go to the Java scanner, .dll and
                // .exe to the assembly browser, and every other name is parsed as JSON.
                foreach (IFormFile file in files)
                {
                    if (file != null && file.Length > 0)
                    {
                        if (file.FileName.EndsWith(".jar") || file.FileName.EndsWith(".class"))
                        {

                            // The Java extractor receives the IFormFile, not a stream, because it
                            // needs the file name to find the copy saved in the first loop.
                            returnTreeObject.AddRange(ExtractJavaAssembly((file), configId, fieldExcluded));
                        }
                        else if (file.FileName.EndsWith(".dll") || file.FileName.EndsWith(".exe"))
                        {
                            returnTreeObject.AddRange(ExtractDotNetAssembly((file.OpenReadStream()), fieldExcluded, isQueryIndexes));
                        }
                        else
                        {
                            returnTreeObject.AddRange(ExtractJsonFile((file.OpenReadStream()), file.FileName, fieldExcluded));
                        }
                    }
                }


            }
            catch (Exception)
            {
                // Rethrowing keeps the exception type, so a failure in any extractor aborts the
                // whole call and the trees already built for earlier files are not returned.
                throw;
            }
            return returnTreeObject;
        }
        /// <summary>
        /// Loads the assembly from the stream and returns a single root node titled with the
        /// assembly's full name, with namespace and class nodes below it; if loading yields null,
        /// an empty list is returned.
        /// </summary>
        private List<Model.TreeObject> ExtractDotNetAssembly(Stream fileStream, bool fieldExcluded = false,bool isQueryIndexes = false)
        {

            List<Model.TreeObject> returnTreeObject = new List<Model.TreeObject>();
            try
            {
                // The assembly is read from the upload stream, not from the copy on disk, so this
                // path does not depend on the save step succeeding.
                Common.AssemblyBrowser.AssemblyDef Assembly = Common.AssemblyBrowser.AssemblyDef.LoadFromStream(fileStream);

                if (Assembly != null)
                {
                    Model.TreeObject rootTreeObject = new Model.TreeObject
                    {
                        text  = Assembly.FullName
                    };
                    Common.AssemblyBrowser.TypeDef[] list = Assembly.GetTypes();
                    // Passing true validates each type, so compiler-generated types and types that
                    // are not classes are left out of the tree and out of DotNetType.
                    GetTypeForDotNet(list, rootTreeObject, fieldExcluded, true, isQueryIndexes);
                    returnTreeObject.Add(rootTreeObject);
                }
            }
            catch (ReflectionTypeLoadException)
            {


            }


            return returnTreeObject;
        }
        /// <summary>
        /// Groups types by namespace and adds one child node per namespace to rootTreeObject,
        /// filling it with class nodes; types whose namespace equals "." are added as classes
        /// directly under the root after all namespace nodes. Every type that passes the filters
        /// ends up in DotNetType through AddClassesWithFields.
        /// </summary>
        private void GetTypeForDotNet(Common.AssemblyBrowser.TypeDef[] types, Model.TreeObject rootTreeObject, bool fieldExcluded=false,bool complexAttributeValidate = true,bool isQueryIndexes = false)
        {
            string defaultNamespace = ".";
            Dictionary<string, List<Common.AssemblyBrowser.TypeDef>> outTable = new Dictionary<string, List<Common.AssemblyBrowser.TypeDef>>();

            if (types != null && types.Length > 0)
            {
                foreach (Common.AssemblyBrowser.TypeDef type in types)
                {
                    // With complexAttributeValidate set, ValidateType removes types whose name
                    // starts with "<" and types that IsClass reports as not classes; callers
                    // listing built-in value types pass false so int, bool and the like are kept.
                    if (complexAttributeValidate && !ValidateType(type))
                        continue;
                    if (type.Namespace != null)
                    {
                        string nameSpace = type.Namespace;
                    }
                    // if its generic type then skip it.
                    if (isQueryIndexes && IsGenericType(type))
                        continue;

                    if (!outTable.ContainsKey(type.Namespace))
                    {
                        outTable.Add(type.Namespace, new List<Common.AssemblyBrowser.TypeDef>());
                    }

                    outTable[type.Namespace].Add(type);
                }
            }

            // Each namespace key becomes a tree node whose children are that namespace's classes;
            // the "." key is held back and handled after the loop.
            IDictionaryEnumerator enumerator = (IDictionaryEnumerator)outTable.GetEnumerator();
            // Iterate
            while (enumerator.MoveNext())
            {
                if ((string)enumerator.Key != defaultNamespace)
                {
                    Model.TreeObject treeObject = new Model.TreeObject
                    {
                        text = (string)enumerator.Key,
                    };

                    List<Common.AssemblyBrowser.TypeDef> list = enumerator.Value as List<Common.AssemblyBrowser.TypeDef>;
                    AddClassesWithFields(treeObject, list, fieldExcluded);
                    rootTreeObject.children.Add(treeObject);
                }
            };
            // Classes stored under "." get no namespace node, so they appear as direct children of
            // the root alongside the namespace nodes.
            if (outTable.ContainsKey(defaultNamespace))
            {
                List<Common.AssemblyBrowser.TypeDef> list = outTable[defaultNamespace];
                AddClassesWithFields(rootTreeObject, list, fieldExcluded);
            }
        }
        /// <summary>
        /// Walks from the type up through BaseType until it finds a generic type (returns true) or
        /// runs off the top of the chain (returns false); the loop starts with the given type, so
        /// it must not be null.
        /// </summary>
        private bool IsGenericType(Common.AssemblyBrowser.TypeDef currentType)
        {
            do
            {
                if (!currentType.IsGenericType)
                {
                    currentType = currentType.BaseType;
                }
                else
                {
                    return currentType.IsGenericType;
                }
            } while (currentType != null);

            return false;
        }
        /// <summary>
        /// Sorts the list with TypeDefComparer, then adds one class node per type under treeObject
        /// and records each type in DotNetType, replacing any earlier entry with the same TypeName.
        /// Within this class it is always called with the default classType "net", which becomes
        /// the node's data tag and its "Type" attribute.
        /// </summary>
        private void AddClassesWithFields(Model.TreeObject treeObject, List<Common.AssemblyBrowser.TypeDef> list, bool fieldExculded = false,string classType = "net")
        {


            // Sort works in place, so the caller's list is reordered as well.
            list.Sort(new TypeDefComparer<Common.AssemblyBrowser.TypeDef>());
            foreach (Common.AssemblyBrowser.TypeDef type in list)
            {
                Common.AssemblyBrowser.TypeInfo info = new Common.AssemblyBrowser.TypeInfo(type);
                info.LanguageContext = Common.Util.LanguageContext.DOTNET;
                DotNetType[info.TypeName] = info;
                // These attributes travel with the class node to the client: the defining
                // assembly, whether the type is generic and how many generic arguments it
                // declares.
                Dictionary<string, object> attributeDictionary = new Dictionary<string, object>()
                {
                    {"assembly", type.AssemblyFullName},
                    {"isGeneric", type.IsGenericType},
                    {"NumOfArgs", type.GetGenericArguments().Count},
                    { "Type",classType},
                };
                Model.TreeObject classTreeObject = new Model.TreeObject
                {
                    text = type.FullName,
                    data = new Model.Data
                    {
                        data = classType,
                        Attributes = attributeDictionary,
                    }
                };
                // With fieldExcluded the class node has no field children, but the type is still
                // cached, so later field lookups work either way.
                if (!fieldExculded)
                {
                    GetFieldOfClasses(classTreeObject, type);
                }
                treeObject.children.Add(classTreeObject);
            }
        }
        /// <summary>
        /// Adds one child node per field name under the class node, skipping names that contain
        /// angle brackets, such as the backing fields the C# compiler generates for
        /// auto-properties.
        /// </summary>
        private void GetFieldOfClasses(Model.TreeObject classTreeObject, Common.AssemblyBrowser.TypeDef classTypeDef)
        {

            var fields = classTypeDef.GetFields();
            foreach (Common.AssemblyBrowser.FieldDef field in fields)
            {
                if (field.Name.Contains("<") || field.Name.Contains(">"))
                    continue;
                Model.TreeObject fieldTreeObject = new Model.TreeObject
                {
                    text = field.Name,
                };
                classTreeObject.children.Add(fieldTreeObject);


            }
        }
        /// <summary>
        /// Scans the copy of the upload saved by ExtractFiles and returns one root node titled with
        /// the file name, with package and class nodes below it; if the scanner finds no classes
        /// the list is empty. fieldExcluded is accepted but does not change the Java tree.
        /// </summary>
        private List<Model.TreeObject> ExtractJavaAssembly(IFormFile file, string configID, bool fieldExcluded = false)
        {
            List<Model.TreeObject> returnTreeObject = new List<Model.TreeObject>();
            // The path is rebuilt the same way ExtractFiles built it, so configID must match the
            // one used for saving; it is computed outside the try, so a name that escapes the
            // folder throws ArgumentException straight to the caller.
            string tempFilePath = GetPathInside(GetPathInside(Path.Combine(Path.GetTempPath(), TempManagerFolder), configID), file.FileName);

            try
            {
                
                // The scanner returns a map from fully qualified class name to that class's
                // fields, which GetTypeForJavaInfo stores in JavaTypes.
                IDictionary<string, List<NetJNIBridge.JavaWrappers.Scanner.Fields>> list = new NetJNIBridge.JavaWrappers.Scanner.JARScanner().GetFieldsDictionary(tempFilePath);
                if (list != null && list.Count > 0)
                {
                    Model.TreeObject rootTreeObject = new Model.TreeObject
                    {
                        text = file.FileName,
                    };
                    GetTypeForJavaInfo(list, rootTreeObject);
                    returnTreeObject.Add(rootTreeObject);
                }

            }
            catch (ReflectionTypeLoadException)
            {

            }
            catch (Exception ex)
            {
                // Any other failure is rethrown as its inner exception when there is one, so the
                // caller sees the underlying scanner error rather than the wrapper.
                throw ex.InnerException != null ? ex.InnerException: ex;
            }           
            

            return returnTreeObject;
        }
        /// <summary>
        /// Caches every scanned class in JavaTypes, then groups class names by package into sorted
        /// package nodes under rootTreeObject; classes without a package are added directly under
        /// the root, unsorted, after the package nodes. Class nodes carry the data tag "java".
        /// </summary>
        private void GetTypeForJavaInfo(IDictionary<string, List<NetJNIBridge.JavaWrappers.Scanner.Fields>> types, Model.TreeObject rootTreeObject)
        {
            string defaultNamespace = ".";
            Dictionary<string, Hashtable> outTable = new Dictionary<string, Hashtable>();

            if (types != null)
            {
                foreach (KeyValuePair<string, List<NetJNIBridge.JavaWrappers.Scanner.Fields>> type in ((IDictionary<string, List<NetJNIBridge.JavaWrappers.Scanner.Fields>>)types))
                {
                    JavaTypes[type.Key] = type.Value;

                    string packageName = "";

                    // The package is everything before the last dot: "com.shop.Order" splits into
                    // three parts, the loop joins the first two into "com.shop", and the entry key
                    // is rebuilt as "com.shop.Order".
                    string[] classNames = type.Key.Split(new char[] { '.' });
                    if (classNames.Length > 0)
                    {
                        for (int index = 0; index < classNames.Length - 1; index++)
                        {
                            if (packageName != "")
                                packageName += ".";
                            packageName += classNames[index];
                        }

                    }
                    // A name with no dot has no package and is filed under ".", which the second
                    // loop below places at root level.
                    if (packageName == "")
                        packageName = defaultNamespace;
                    if (!outTable.ContainsKey(packageName))
                    {
                        outTable.Add(packageName, new Hashtable());
                    }

                    // The Hashtable is used only as a set of class names; the value stays null.
                    // Keys in the source dictionary are distinct, so the rebuilt names do not
                    // collide on Add.
                    outTable[packageName].Add(packageName + "." + classNames[classNames.Length - 1], null);
                }


            }


            IDictionaryEnumerator enumerator = (IDictionaryEnumerator)outTable.GetEnumerator();
            // Iterate
            while (enumerator.MoveNext())
            {
                if ((string)enumerator.Key != defaultNamespace)
                {
                    Model.TreeObject treeObject = new Model.TreeObject
                    {
                        text = (string)enumerator.Key,
                    };
                    // Hashtable enumeration order is not defined, so class nodes are collected
                    // first and sorted with TreeObjectComparer before being attached to the
                    // package node.
                    Hashtable list = (Hashtable)enumerator.Value;
                    List<Model.TreeObject> unsortedList = new List<Model.TreeObject>();
                    IDictionaryEnumerator listEnum = (IDictionaryEnumerator)list.GetEnumerator();
                    while (listEnum.MoveNext())
                    {
                        string className = (string)listEnum.Key;
                        Model.TreeObject clsTreeObj = new Model.TreeObject
                        {
                            text = className,
                            data = new Model.Data
                            {
                                data = "java"
                            }
                        };
                        unsortedList.Add(clsTreeObj);
                    }
                    unsortedList.Sort(new TreeObjectComparer<Model.TreeObject>());
                    for (int i = 0; i < unsortedList.Count; i++)
                    {
                        treeObject.children.Add(unsortedList[i]);
                    }
                    rootTreeObject.children.Add(treeObject);
                }
            }
            // The root-level classes are added in Hashtable order, without the sort applied to
            // package members.
            if (outTable.ContainsKey(defaultNamespace))
            {
                enumerator = (IDictionaryEnumerator)outTable["."].GetEnumerator();
                while (enumerator.MoveNext())
                {
                    Model.TreeObject treeObject = new Model.TreeObject
                    {
                        text = (string)enumerator.Key,
                        data = new Model.Data
                        {
                            data = "java"
                        }
                    };
                    rootTreeObject.children.Add(treeObject);
                }
            }
        }
        /// <summary>
        /// Reads the whole stream as one JSON document, groups its properties into classes with
        /// GetJsonTypeTable and returns a single "JsonObjects" root node when at least one class
        /// was found, otherwise an empty list. fieldExcluded does not affect JSON trees.
        /// </summary>
        private List<Model.TreeObject> ExtractJsonFile(Stream fileStream, string fileName, bool fieldExcluded = false)
        {
            List<Model.TreeObject> returnTreeObject = new List<Model.TreeObject>();
            try
            {
                // Disposing the reader also disposes the upload stream it wraps, which is not
                // reused after this call.
                using (StreamReader reader = new StreamReader(fileStream))
                {
                    JsonObject items = JsonConvert.DeserializeObject<JsonObject>(reader.ReadToEnd());
                    IDictionary<string, List<JsonAttribute>> outTable = GetJsonTypeTable(items);


                    if (outTable.Count > 0)
                    {
                        Model.TreeObject rootTreeObject = new Model.TreeObject();

                        GetTypesForJson(outTable, ref rootTreeObject);

                        returnTreeObject.Add(rootTreeObject);
                    }
                }

            }
            catch (Exception ex)
            {
                // Parse errors and the duplicate-class exception from GetJsonTypeTable propagate
                // to ExtractFiles and abort the whole extraction.
                throw ex;
            }
            return returnTreeObject;
        }
        /// <summary>
        /// Same grouping as GetTypeForJavaInfo, applied to JSON classes: each class is cached in
        /// JsonTypes, dotted names are filed under their prefix as sorted child nodes tagged
        /// "json", and undotted names go directly under the root. The root node is passed by ref
        /// and has its text set here.
        /// </summary>
        private void GetTypesForJson(IDictionary<string, List<JsonAttribute>> types, ref Model.TreeObject rootTreeObject)
        {
            string defaultNamespace = ".";
            Dictionary<string, Hashtable> outTable = new Dictionary<string, Hashtable>();
            rootTreeObject.text = "JsonObjects";
            if (types != null)
            {
                foreach (KeyValuePair<string, List<JsonAttribute>> type in types)
                {
                    JsonTypes[type.Key] = type.Value;

                    string packageName = "";
                    // For "Shop.Order" the prefix is "Shop" and the entry key is rebuilt as
                    // "Shop.Order"; a name with no dot is filed under ".".
                    string[] classNames = type.Key.Split(new char[] { '.' });

                    if (classNames.Length > 0)
                    {
                        for (int index = 0; index < classNames.Length - 1; index++)
                        {
                            if (packageName != "")
                                packageName += ".";
                            packageName += classNames[index];
                        }

                    }
                    if (packageName == "")
                        packageName = defaultNamespace;
                    if (!outTable.ContainsKey(packageName))
                    {
                        outTable.Add(packageName, new Hashtable());
                    }

                    outTable[packageName].Add(packageName + "." + classNames[classNames.Length - 1], null);
                }


            }


            IDictionaryEnumerator enumerator = (IDictionaryEnumerator)outTable.GetEnumerator();
            // Iterate
            while (enumerator.MoveNext())
            {
                if ((string)enumerator.Key != defaultNamespace)
                {
                    Model.TreeObject treeObject = new Model.TreeObject
                    {
                        text = (string)enumerator.Key,
                    };
                    Hashtable list = (Hashtable)enumerator.Value;
                    List<Model.TreeObject> unsortedList = new List<Model.TreeObject>();
                    IDictionaryEnumerator listEnum = (IDictionaryEnumerator)list.GetEnumerator();
                    while (listEnum.MoveNext())
                    {
                        string className = (string)listEnum.Key;
                        Model.TreeObject clsTreeObj = new Model.TreeObject
                        {
                            text = className,
                            data = new Model.Data
                            {
                                data = "json"
                            }
                        };
                        unsortedList.Add(clsTreeObj);
                    }
                    // Sorting with TreeObjectComparer gives a stable display order, since
                    // Hashtable enumeration order is not defined.
                    unsortedList.Sort(new TreeObjectComparer<Model.TreeObject>());
                    for (int i = 0; i < unsortedList.Count; i++)
                    {
                        treeObject.children.Add(unsortedList[i]);
                    }
                    rootTreeObject.children.Add(treeObject);
                }
            }
            // Undotted class names are added last, directly under the "JsonObjects" root, without
            // sorting.
            if (outTable.ContainsKey(defaultNamespace))
            {
                enumerator = (IDictionaryEnumerator)outTable["."].GetEnumerator();
                while (enumerator.MoveNext())
                {
                    Model.TreeObject treeObject = new Model.TreeObject
                    {
                        text = (string)enumerator.Key,
                        data = new Model.Data
                        {
                            data = "json"
                        }
                    };
                    rootTreeObject.children.Add(treeObject);
                }
            }
        }
        /// <summary>
        /// Builds a map from class name to attribute list by walking the properties of every object
        /// in order. A property named "$Index_Class$" opens a new class named by its value; every
        /// later property, in the same or a following object, is added to the most recently opened
        /// class until the next marker. For [{"$Index_Class$":"Shop.Order","Id":1,"Total":2.5}] the
        /// result is Shop.Order with Id as Integer and Total as Float.
        /// </summary>
        private IDictionary<string, List<JsonAttribute>> GetJsonTypeTable(JsonObject items)
        {
            IDictionary<string, List<JsonAttribute>> result = new Dictionary<string, List<JsonAttribute>>();
            // currentClass is not reset between objects, so an object without a marker adds its
            // properties to the class opened by an earlier object.
            string currentClass = "";
            foreach (JObject item in items.objects)
            {
                foreach (JProperty element in item.OfType<JProperty>())
                {
                    string className = element.Name;
                    JTokenType jTypeTable = element.Value.Type;
                    if (className.Equals("$Index_Class$"))
                    {
                        currentClass = element.Value.ToString();
                        // Each class name may be declared only once in the document; a second
                        // marker with the same value throws and aborts the whole extraction.
                        if (!result.ContainsKey(currentClass))
                            result.Add(currentClass, new List<JsonAttribute>());
                        else
                            throw new Exception("There must be only one object with attribute name \"$Index_Class$\"");
                    }
                    else
                    {
                        // Properties seen before any marker has opened a class have no entry to
                        // join and are not recorded.
                        if (result.ContainsKey(currentClass))
                            result[currentClass].Add(new JsonAttribute
                            {
                                attributeName = className,
                                attributeType = jTypeTable
                            });
                    }
                }
            }
            return result;
        }
        /// <summary>
        /// Returns a "Defualt Genaric" root listing the built-in generic collection types grouped
        /// under their namespace, without field children; the call also adds both types to
        /// DotNetType.
        /// </summary>
        public List<Model.TreeObject> GetDefaultGenerics()
        {
            List<Model.TreeObject> returnTreeObject = new List<Model.TreeObject>();
            try
            {
                Common.AssemblyBrowser.TypeDef[] defaultTypes = GetDefaultGenericsTypes();

                Model.TreeObject rootTreeObject = new Model.TreeObject
                {
                    text = "Defualt Genaric",
                };
                // Validation stays on here; both types are classes, so neither is filtered out.
                GetTypeForDotNet(defaultTypes, rootTreeObject, true, true);
                returnTreeObject.Add(rootTreeObject);


            }
            catch (ReflectionTypeLoadException)
            {


            }


            return returnTreeObject;
        }
        /// <summary>
        /// Open generic definitions with two and one type parameters, so each class node reports
        /// NumOfArgs of 2 and 1 respectively.
        /// </summary>
        private Common.AssemblyBrowser.TypeDef[] GetDefaultGenericsTypes()
        {
            Common.AssemblyBrowser.TypeDef[] types = new Common.AssemblyBrowser.TypeDef[]
            {
                new Common.AssemblyBrowser.TypeDef(typeof(Dictionary<,>)),
                new Common.AssemblyBrowser.TypeDef(typeof(List<>)),

            };
            return types;

        }
        /// <summary>
        /// Returns a "Default Primitive" root listing the built-in scalar, array, collection and
        /// date types grouped by namespace, without field children; the call also adds each type to
        /// DotNetType.
        /// </summary>
        public IEnumerable<Model.TreeObject> GetPrimitiveTypes()
        {
            List<Model.TreeObject> returnTreeObject = new List<Model.TreeObject>();
            try
            {
                Model.TreeObject rootTreeObject = new Model.TreeObject
                {
                    text = "Default Primitive",
                };
                Common.AssemblyBrowser.TypeDef[] defaultTypes = GetDefaultPrimitiveTypes();
                // Validation is turned off because int, bool, DateTime and the other value types
                // are not classes and would otherwise all be dropped by ValidateType.
                GetTypeForDotNet(defaultTypes, rootTreeObject, true,false);
                returnTreeObject.Add(rootTreeObject);
            }
            catch (ReflectionTypeLoadException)
            {


            }
            return returnTreeObject;
        }
        /// <summary>
        /// The fixed set of built-in types offered as choices: the numeric types, string, char and
        /// bool, their single-dimension arrays, the non-generic ArrayList and Hashtable with their
        /// arrays, and DateTime with its array.
        /// </summary>
        private Common.AssemblyBrowser.TypeDef[] GetDefaultPrimitiveTypes()
        {
            Common.AssemblyBrowser.TypeDef[] types = new Common.AssemblyBrowser.TypeDef[]
            {
                new Common.AssemblyBrowser.TypeDef(typeof(string)),
                new Common.AssemblyBrowser.TypeDef(typeof(int)),
                new Common.AssemblyBrowser.TypeDef(typeof(Int64)),
                new Common.AssemblyBrowser.TypeDef(typeof(float)),
                new Common.AssemblyBrowser.TypeDef(typeof(decimal)),
                new Common.AssemblyBrowser.TypeDef(typeof(double)),
                new Common.AssemblyBrowser.TypeDef(typeof(short)),
                new Common.AssemblyBrowser.TypeDef(typeof(sbyte)),
                new Common.AssemblyBrowser.TypeDef(typeof(byte)),
                new Common.AssemblyBrowser.TypeDef(typeof(char)),
                new Common.AssemblyBrowser.TypeDef(typeof(bool)),
                new Common.AssemblyBrowser.TypeDef(typeof(string[])),
                new Common.AssemblyBrowser.TypeDef(typeof(int[])),
                new Common.AssemblyBrowser.TypeDef(typeof(Int64[])),
                new Common.AssemblyBrowser.TypeDef(typeof(float[])),
                new Common.AssemblyBrowser.TypeDef(typeof(decimal[])),
                new Common.AssemblyBrowser.TypeDef(typeof(double[])),
                new Common.AssemblyBrowser.TypeDef(typeof(short[])),
                new Common.AssemblyBrowser.TypeDef(typeof(sbyte[])),
                new Common.AssemblyBrowser.TypeDef(typeof(byte[])),
                new Common.AssemblyBrowser.TypeDef(typeof(char[])),
                new Common.AssemblyBrowser.TypeDef(typeof(bool[])),
                new Common.AssemblyBrowser.TypeDef(typeof(UInt64)),
                new Common.AssemblyBrowser.TypeDef(typeof(UInt32)),
                new Common.AssemblyBrowser.TypeDef(typeof(UInt16)),
                new Common.AssemblyBrowser.TypeDef(typeof(UInt64[])),
                new Common.AssemblyBrowser.TypeDef(typeof(UInt32[])),
                new Common.AssemblyBrowser.TypeDef(typeof(UInt16[])),
                new Common.AssemblyBrowser.TypeDef(typeof(ArrayList)),
                new Common.AssemblyBrowser.TypeDef(typeof(Hashtable)),
                new Common.AssemblyBrowser.TypeDef(typeof(ArrayList[])),
                new Common.AssemblyBrowser.TypeDef(typeof(Hashtable[])),
                new Common.AssemblyBrowser.TypeDef(typeof(DateTime)),
                new Common.AssemblyBrowser.TypeDef(typeof(DateTime[]))
            };
            return types;
        }

        /// <summary>
        /// Maps each requested class name to its query-indexable fields, choosing the lookup by the
        /// value: "java" and "json" go to their own caches and any other value to the .NET cache.
        /// Classes that are not cached or have no indexable field add nothing to the result.
        /// </summary>
        public List<Model.FancyTreeObject> GetFieldForQueryIndex(Dictionary<string, string> list)
        {
            List<Model.FancyTreeObject> result = new List<Model.FancyTreeObject>();
            foreach (KeyValuePair<string, string> pair in list)
            {
                if (pair.Value == "java")
                {
                    List<Model.FancyTreeObject> fields = GetJavaFieldsQueryIndex(pair);
                    if (fields.Count > 0)
                    {
                        result.AddRange(fields);
                    }
                }
                else if (pair.Value == "json")
                {
                    List<Model.FancyTreeObject> fields = GetJsonFieldsQueryIndex(pair);
                    if (fields.Count > 0)
                    {
                        result.AddRange(fields);
                    }
                }
                else
                {
                    List<Model.FancyTreeObject> fields = GetDotNetFieldForQueryIndex(pair);
                    if (fields.Count > 0)
                    {
                        result.AddRange(fields);
                    }
                }
            }
            return result;
        }
        /// <summary>
        /// Returns at most one node: the class with the fields whose Java type appears in
        /// IsSupportedDataType, each labelled with its wrapper class name; a class that is not
        /// cached, has no fields or has no supported field yields an empty list.
        /// </summary>
        public List<Model.FancyTreeObject> GetJavaFieldsQueryIndex(KeyValuePair<string, string> pair)
        {
            List<Model.FancyTreeObject> returnTreeObject = new List<Model.FancyTreeObject>();
            if (JavaTypes.ContainsKey(pair.Key))
            {
                List<NetJNIBridge.JavaWrappers.Scanner.Fields> list = JavaTypes[pair.Key];

                int size = list.Count;
                if (size > 0)
                {
                    Model.FancyTreeObject classTreeObject = new Model.FancyTreeObject
                    {
                        title = pair.Key,
                    };
                    for (int k = 0; k < size; k++)
                    {
                        Common.AssemblyBrowser.TypeInfo info = new Common.AssemblyBrowser.TypeInfo(pair.Key);
                        info.LanguageContext = Common.Util.LanguageContext.JAVA;
                        // The scanner reports Java type names as strings, such as "int" or
                        // "java.lang.String", which are checked against the supported list below.
                        string datatype = (list[k]).GetType();

                        if (IsSupportedDataType(datatype))
                        {
                            Model.FancyTreeObject fieldTreeObject = new Model.FancyTreeObject
                            {
                                title = list[k].GetName(),
                                Data = new Model.FancyData
                                {
                                    Type = ConvertJavaPrimitivesToClasses((list[k]).GetType()),
                                    Language="java"

                                }
                            };
                            // Contains relies on FancyTreeObject's equality; a field equal to one
                            // already added is not added twice.
                            if (!classTreeObject.Children.Contains(fieldTreeObject))
                            {
                                classTreeObject.Children.Add(fieldTreeObject);
                            }
                        }


                    }
                    if (classTreeObject.Children.Count > 0)
                    {
                        returnTreeObject.Add(classTreeObject);
                    }
                }

            }
            return returnTreeObject;
        }
        /// <summary>
        /// Returns at most one node: the JSON class with attributes whose token type is Boolean,
        /// Integer, Float, String or Date, each labelled with a type name from
        /// ConvertJsonPrimitivesToClasses; anything else yields an empty list.
        /// </summary>
        public List<Model.FancyTreeObject> GetJsonFieldsQueryIndex(KeyValuePair<string, string> pair)
        {
            List<Model.FancyTreeObject> returnTreeObject = new List<Model.FancyTreeObject>();
            if (JsonTypes.ContainsKey(pair.Key))
            {
                List<JsonAttribute> list = JsonTypes[pair.Key];

                int size = list.Count;
                if (size > 0)
                {
                    Model.FancyTreeObject classTreeObject = new Model.FancyTreeObject
                    {
                        title = pair.Key,
                    };
                    for (int k = 0; k < size; k++)
                    {
                        Common.AssemblyBrowser.TypeInfo info = new Common.AssemblyBrowser.TypeInfo(pair.Key);
                        info.LanguageContext = Common.Util.LanguageContext.JSON;
                        JTokenType datatype = list[k].attributeType;

                        if (IsSupportedJsonType(datatype))
                        {
                            Model.FancyTreeObject fieldTreeObject = new Model.FancyTreeObject
                            {
                                title = list[k].attributeName,
                                Data = new Model.FancyData
                                {
                                    Type = ConvertJsonPrimitivesToClasses(list[k].attributeType),
                                    Language="json"

                                }
                            };
                            if (!classTreeObject.Children.Contains(fieldTreeObject))
                            {
                                classTreeObject.Children.Add(fieldTreeObject);
                            }
                        }


                    }
                    if (classTreeObject.Children.Count > 0)
                    {
                        returnTreeObject.Add(classTreeObject);
                    }
                }

            }
            return returnTreeObject;
        }
        /// <summary>
        /// Returns at most one node: the cached .NET class with its properties and then its fields
        /// whose types pass ValidateDataType, each labelled with its type's full name and the
        /// language "dotnet". Generic classes get no field children and are therefore left out of
        /// the result.
        /// </summary>
        public List<Model.FancyTreeObject> GetDotNetFieldForQueryIndex(KeyValuePair<string, string> pair)
        {
            List<Model.FancyTreeObject> returnTreeObject = new List<Model.FancyTreeObject>();
            if (DotNetType != null && DotNetType.ContainsKey(pair.Key))
            {

                Common.AssemblyBrowser.TypeDef classType = (DotNetType[pair.Key]).ActualType;
                Model.FancyTreeObject classTreeObject = new Model.FancyTreeObject
                {
                    title = classType.FullName,
                };
                if (!classType.IsGenericType)
                {

                    Common.AssemblyBrowser.PropertyDef[] properties = classType.GetProperties();
                    foreach (Common.AssemblyBrowser.PropertyDef property in properties)
                    {
                        Common.AssemblyBrowser.TypeDef fieldType = property.PropertyType;
                        
                        // Only primitives, string, decimal, DateTime and nullable forms that
                        // resolve to one of these are accepted, so a property of a custom class
                        // type is not listed.
                        if (ValidateDataType(fieldType))
                        {
                            Model.FancyTreeObject fieldTreeObject = new Model.FancyTreeObject
                            {
                                title = property.Name,
                            
                            };
                            Model.FancyData data = new Model.FancyData
                            {
                                Language="dotnet"
                            };
                            
                            
                            //checking that field is nuallable or not. if nullable then retain actual type.
                            if (property.PropertyType.FullName.StartsWith("System.Nullable"))
                            {
                                // A nullable type is reported as its underlying type: if the full
                                // name reads "System.Nullable<System.Int32>", splitting on '<' and
                                // '>' gives "System.Nullable", "System.Int32" and an empty string,
                                // and element 1 is kept.
                                data.Type = property.PropertyType.FullName.Split(new char[] { '<', '>' })[1];
                            }
                            else
                            {
                                data.Type = property.PropertyType.FullName;
                            }

                            fieldTreeObject.Data = data;
                            
                            if (!classTreeObject.Children.Contains(fieldTreeObject))
                            {
                                classTreeObject.Children.Add(fieldTreeObject);
                            }
                        }
                    }



                    // Fields are listed after properties; names containing angle brackets are
                    // skipped, which leaves out the compiler-generated backing fields of the
                    // auto-properties already listed above.
                    var fields = classType.GetFields();
                    foreach (Common.AssemblyBrowser.FieldDef field in fields)
                    {
                        Common.AssemblyBrowser.TypeDef fieldType = field.FieldType;
                        if (ValidateDataType(fieldType) && !field.Name.Contains("<") && !field.Name.Contains(">"))
                        {
                            Model.FancyTreeObject fieldTreeObject = new Model.FancyTreeObject
                            {
                                title = field.Name,
                                
                            };

                            Model.FancyData data = new Model.FancyData
                            {
                                Language="dotnet"
                            };

                            //checking that field is nuallable or not. if nullable then retain actual type.
                            if (field.FieldType.FullName.StartsWith("System.Nullable"))
                            {
                                data.Type = field.FieldType.FullName.Split(new char[] { '<', '>' })[1];
                            }
                            else
                            {
                                data.Type = field.FieldType.FullName;
                            }

                            fieldTreeObject.Data = data;

                            if (!classTreeObject.Children.Contains(fieldTreeObject))
                            {
                                classTreeObject.Children.Add(fieldTreeObject);
                            }

                        }


                    }
                }

                if (classTreeObject.Children.Count > 0)
                {
                    returnTreeObject.Add(classTreeObject);
                }

            }
            return returnTreeObject;
        }

        /// <summary>
        /// Builds one node per class saved in the query-index configuration, with one child per
        /// saved attribute name; when Classes is null the list is empty.
        /// </summary>
        public List<Model.TreeObject> GetTreeFromQueriesIndex(Config.Dom.QueryIndex queryIndices)
        {
            List<Model.TreeObject> returnTreeObject = new List<Model.TreeObject>();

            if(queryIndices.Classes!=null)
            {
                foreach (Config.Dom.Class cls in queryIndices.Classes)
                {
                    Model.TreeObject classTreeObject = new Model.TreeObject
                    {
                        text = cls.Name,
                    };
                    // Attribute children are added only when AttributesTable has entries, even
                    // though the loop itself walks Attributes.
                    if(cls.AttributesTable.Count > 0)
                    {
                        foreach(Config.Dom.Attrib attr in cls.Attributes)
                        {
                            Model.TreeObject attrTreeObject = new Model.TreeObject
                            {
                                text = attr.Name,
                            };
                            classTreeObject.children.Add(attrTreeObject);
                        }
                    }
                    returnTreeObject.Add(classTreeObject);
                }
            }

            return returnTreeObject;
        }
        /// <summary>
        /// Parses the posted tree and keeps, for each class, only the children marked Selected;
        /// classes left with no selected child are dropped. The parsed objects are changed in
        /// place, so each returned item's Children holds only the selected entries.
        /// </summary>
        public List<Model.FancyTreeObject> GetSelectedQueryIndex(string jsonDataFromForm)
        {
            List<Model.FancyTreeObject> treeObjectList = JsonConvert.DeserializeObject<List<Model.FancyTreeObject>>(jsonDataFromForm);
            List<Model.FancyTreeObject> toReturn = new List<Model.FancyTreeObject>();
            
           
            foreach (Model.FancyTreeObject item in treeObjectList)
            {
                List<Model.FancyTreeObject> selectedChilds = new List<Model.FancyTreeObject>();
                foreach(Model.FancyTreeObject childItem in item.Children)
                {
                    if(childItem.Selected)
                    {
                        selectedChilds.Add(childItem);
                    }
                }
                item.Children = selectedChilds;
                if(selectedChilds.Count > 0)
                {
                    toReturn.Add(item);
                }
            }
            

            return toReturn;
        }
        /// <summary>
        /// Anything not marked "java" is treated as .NET, so JSON classes are looked up in
        /// DotNetType here. isTypeT is passed on to the .NET lookup only.
        /// </summary>
        public List<Model.TreeObject> GetFieldForCompactTypes(Dictionary<string, string> list, bool isTypeT=false)
        {
            List<Model.TreeObject> result = new List<Model.TreeObject>();
            foreach (KeyValuePair<string, string> pair in list)
            {
                if (pair.Value== "java")
                {
                    List<Model.TreeObject> fields = GetJavaFieldsForCompactTypes(pair);
                    if (fields.Count > 0)
                    {
                        result.AddRange(fields);
                    }
                }
                else
                {
                    List<Model.TreeObject> fields = GetDotNetFieldForCompactTypes(pair, isTypeT);
                    if (fields.Count > 0)
                    {
                        result.AddRange(fields);
                    }
                }
            }
            return result;
        }
        /// <summary>
        /// Returns one class node whenever the class is cached, even if it ends up with no field
        /// children. Generic classes, and every class when isTypeT is set, get only the class data;
        /// other classes also get one child per field, labelled with the field type's namespace and
        /// name.
        /// </summary>
        public List<Model.TreeObject> GetDotNetFieldForCompactTypes(KeyValuePair<string, string> pair, bool isTypeT = false)
        {
            List<Model.TreeObject> returnTreeObject = new List<Model.TreeObject>();
            if (DotNetType.ContainsKey(pair.Key))
            {


                Common.AssemblyBrowser.TypeDef classType = (DotNetType[pair.Key]).ActualType;

                Model.TreeObject classTreeObject = new Model.TreeObject
                {
                    text = classType.FullName,

                };
                // The same assembly and generic-argument attributes that AddClassesWithFields
                // attaches, so the client sees consistent class data from both paths.
                Dictionary<string, object> attributeDictionary = new Dictionary<string, object>()
                {
                    {"assembly", classType.AssemblyFullName},
                    {"isGeneric", classType.IsGenericType},
                    {"NumOfArgs", classType.GetGenericArguments().Count},
                };

                // The non-short-circuit | still gives true when either side is true; in that case
                // fields are not listed.
                if (classType.IsGenericType | isTypeT)
                {
                    classTreeObject.data = new Model.Data
                    {
                        Type = "class",
                        Attributes = attributeDictionary
                    };

                }
                else
                {
                    classTreeObject.data = new Model.Data
                    {
                        Type = "class",
                        Attributes = attributeDictionary,
                    };
                    var fields = classType.GetFields();
                    foreach (Common.AssemblyBrowser.FieldDef field in fields)
                    {
                        Common.AssemblyBrowser.TypeDef fieldType = field.FieldType;
                        // Names with angle brackets are compiler-generated backing fields and are
                        // left out.
                        if (field.Name.Contains("<") || field.Name.Contains(">"))
                            continue;
                        Model.TreeObject fieldTreeObject = new Model.TreeObject
                        {
                            text = field.Name,
                            data = new Model.Data
                            {
                                Type = field.FieldType.Namespace + "." + field.FieldType.Name
                            }

                        };
                        if (!classTreeObject.children.Contains(fieldTreeObject))
                        {
                            classTreeObject.children.Add(fieldTreeObject);
                        }
                    }

                }

                returnTreeObject.Add(classTreeObject);
            }
            return returnTreeObject;
        }
        /// <summary>
        /// Returns a single "Domain Users" root node whose children member is the boolean true
        /// rather than a list, which marks the node as having children without supplying them.
        /// </summary>
        public List<Model.RootTreeObject> GetRootSecurityNode()
        {
            Model.RootTreeObject rootTreeObject = new Model.RootTreeObject
            {
                
                text = "Domain Users",
                children = true
            };
            
           
            List<Model.RootTreeObject> returnTreeObject = new List<Model.RootTreeObject>();
            returnTreeObject.Add(rootTreeObject);
            return returnTreeObject;
        }

        /// <summary>
        /// Connects to the domain controller described by securityModel and returns its active
        /// users or groups. A blank searchBase argument means the model's SearchBase is used;
        /// otherwise the trimmed argument replaces it.
        /// </summary>
        public List<Model.LdapUser> GetUserOrGroup(Model.SecurityModel securityModel, bool isAdmin = false, bool getGmsaUsers = true,string searchBase=null)
        {
            
            // For callers that are not admins the gMSA choice is not taken from the argument: it
            // is forced to true on Windows and false elsewhere.
            if (!isAdmin)
             getGmsaUsers = System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows);
            
            Common.Util.UserInfo userInfo =new Common.Util.UserInfo
            {
               UserId = securityModel.UserName,
               Password = securityModel.Password,
               UserDn = string.IsNullOrWhiteSpace(securityModel.DistinguishedName) ? securityModel.SearchBase : securityModel.DistinguishedName
            };
            SecurityHelper securityHelper = SecurityHelper.GetSecurityHelper(securityModel.DomainController,securityModel.Port, securityModel.SecondaryDomainController, securityModel.SecondaryPort,userInfo, string.IsNullOrWhiteSpace(searchBase) ? securityModel.SearchBase : searchBase.Trim(),true,null);

            // A failed connection stops here with InvalidOperationException instead of querying
            // through an unconnected helper.
            if (!securityHelper.IsConnected)
            {
                throw new InvalidOperationException("Unable to authenticate with the configured domain credentials.");
            }

            // Result blocks the calling thread until the lookup ends; a failure in the task
            // surfaces as an AggregateException wrapping the original error.
            return securityHelper.GetActiveDomainLdapUsersOrGroups(default(CancellationToken), getGmsaUsers).Result;

        }
        
        /// <summary>
        /// Returns one node titled with the domain name whose children are the names of the active
        /// domain users; unlike GetUserOrGroup there is no connection check here, and the bind DN
        /// is taken from DistinguishedName only.
        /// </summary>
        public List<Model.TreeObject> GetDomianUsers(Model.SecurityModel securityModel, ILogger logger)
        {
            
            Common.Util.UserInfo userInfo = new Common.Util.UserInfo
            {
                UserId = securityModel.UserName,
                Password = securityModel.Password,
                UserDn = securityModel.DistinguishedName
            };
            SecurityHelper securityHelper = SecurityHelper.GetSecurityHelper(securityModel.DomainController, securityModel.Port, securityModel.SecondaryDomainController,securityModel.SecondaryPort,userInfo, securityModel.SearchBase,false,logger);
            List<Model.TreeObject> returnTreeObject = new List<Model.TreeObject>();
            string domainName = securityHelper.GetDomainName();
            // Result blocks until the user list is fetched; a failure surfaces as an
            // AggregateException.
            List<string> userList = securityHelper.GetActiveDomainUsers(default(CancellationToken)).Result;
            Model.TreeObject rootTreeObject = new Model.TreeObject
            {
                text = domainName,

            };
            foreach (var user in userList)
            {
                Model.TreeObject userTreeObject = new Model.TreeObject
                {
                    text = user
                };
                rootTreeObject.children.Add(userTreeObject);
            }

            returnTreeObject.Add(rootTreeObject);





            return returnTreeObject;

        }

        /// <summary>
        /// Merges posted class nodes into the saved tree's children, matching classes by exact
        /// title: a known class receives the posted children it does not already contain, and an
        /// unknown class is appended whole. The merged list is returned as a JSON array.
        /// </summary>
        public JArray GetCombineTree(string jsonDataFromForm,string alreadySavedData, bool isFromQueryIndex = false)
        {
            // In query-index mode the posted tree is first reduced to selected children by
            // GetSelectedQueryIndex; otherwise it is used as posted.
            List<Model.FancyTreeObject> treeObjectList = isFromQueryIndex ? this.GetSelectedQueryIndex(jsonDataFromForm) : JsonConvert.DeserializeObject<List<Model.FancyTreeObject>>(jsonDataFromForm);
            
            Model.FancyTreeObject fancyTree = JsonConvert.DeserializeObject<Model.FancyTreeObject>(alreadySavedData);
            // The saved tree's own root node is not returned; only its children list is merged and
            // serialized, and that list is changed in place.
            List<Model.FancyTreeObject> combinedTreeObject = fancyTree.Children;
          


            foreach (Model.FancyTreeObject item in treeObjectList)
            {
                Model.FancyTreeObject selectedtreeObject = null;
                foreach (Model.FancyTreeObject element in combinedTreeObject)
                {
                    // string.Equals is an ordinal, case-sensitive comparison, so "Order" and
                    // "order" count as different classes.
                    if (element.title.Equals(item.title))
                    {
                        selectedtreeObject = element;
                        break;
                    }
                }
                if (selectedtreeObject != null)
                {
                    foreach (var child in item.Children)
                    {
                        if (isFromQueryIndex && !child.Selected)
                            continue;

                        // Contains relies on FancyTreeObject's equality, which decides whether a
                        // posted child already exists under the saved class.
                        if (!selectedtreeObject.Children.Contains(child))
                        {


                            selectedtreeObject.Children.Add(child);
                        }
                    }
                }
                else
                {
                    // The posted class is appended with all of its children, so in query-index
                    // mode it keeps only the children that were selected.
                    combinedTreeObject.Add(item);
                   
                }
                
            }
            
            return JArray.Parse(JsonConvert.SerializeObject(combinedTreeObject));

        }
        
        /// <summary>
        /// Re-extracts the uploads so the caches hold their classes, then returns the named class
        /// with its fields marked selected when their names appear in keys. The .NET cache is
        /// checked before the Java cache; a class found in neither, including any JSON class,
        /// throws.
        /// </summary>
        public List<Model.TreeObject> GetAttributeOfSelectedClass(List<IFormFile> files, string className,string[] keys)
        {
            
            // No configId is passed, so the uploads are saved to and read from the webmanager
            // folder itself rather than a per-configuration subfolder.
            this.ExtractFiles(files, fieldExcluded:true);

            List<Model.TreeObject> returnTreeObject = new List<Model.TreeObject>();
            if (DotNetType.ContainsKey(className))
            {
                Common.AssemblyBrowser.TypeDef classType = DotNetType[className].ActualType;
                Model.TreeObject classTreeObject = new Model.TreeObject
                {
                    text=classType.FullName,
                   
                };
                classTreeObject.data = new Model.Data
                {
                    Type = "class",
                };
                // The class node is sent already opened and loaded, so its field children are
                // shown without a further request.
                classTreeObject.state = new Model.State
                {
                    opened = true,
                    loaded = true,

                };
                var fields = classType.GetFields();

                foreach (Common.AssemblyBrowser.FieldDef field in fields)
                {
                    if (field.Name.Contains("<") || field.Name.Contains(">"))
                        continue;
                    Model.State state = new Model.State
                    {
                        selected=keys!=null? keys.Contains(field.Name):false
                    };
                    Model.TreeObject fieldTreeObject = new Model.TreeObject
                    {
                        text = field.Name,
                        data = new Model.Data
                        {
                            Type = field.FieldType.Name
                        },
                        state = state,
                        children = null
                    };
                    classTreeObject.children.Add(fieldTreeObject);
                }
                returnTreeObject.Add(classTreeObject);

            }
            else if (JavaTypes.ContainsKey(className))
            {
                List<NetJNIBridge.JavaWrappers.Scanner.Fields> list = JavaTypes[className];

                int size = list.Count;
                // A Java class with no scanned fields adds no node to the result, although it was
                // found and no exception is thrown.
                if (size > 0)
                {
                    Model.TreeObject classTreeObject = new Model.TreeObject
                    {
                        text = className,

                        data = new Model.Data
                        {
                            Type = "class",
                        }
                    };
                    for (int k = 0; k < size; k++)
                    {
                        Common.AssemblyBrowser.TypeInfo info = new Common.AssemblyBrowser.TypeInfo(className);
                        info.LanguageContext = Common.Util.LanguageContext.JAVA;
                        string datatype = (list[k]).GetType();
                        Model.State state = new Model.State
                        {
                            selected = keys != null ? keys.Contains(list[k].GetName()) : false
                        };
                        Model.TreeObject fieldTreeObject = new Model.TreeObject
                        {
                            text = list[k].GetName(),
                            data = new Model.Data
                            {
                                Type = ConvertJavaPrimitivesToClasses((list[k]).GetType())
                            },
                            state = state,
                            children = null
                        };
                        if (!classTreeObject.children.Contains(fieldTreeObject))
                        {
                            classTreeObject.children.Add(fieldTreeObject);
                        }


                    }
                    if (classTreeObject.children.Count > 0)
                    {
                        returnTreeObject.Add(classTreeObject);
                    }
                }

            }
            else
            {
                // Reached when the class is in neither the .NET nor the Java cache, which also
                // covers a class that came from a JSON file.
                throw new Exception("Loaded assembly doesn't contain class " + className + ".");
            }
            return returnTreeObject;
        }

        #region Private Functions
        /// <summary>
        /// Resolves name against baseDir and returns the full path, throwing ArgumentException if
        /// the result is neither the base itself nor inside it. With base /tmp/webmanager, "../x"
        /// resolves to /tmp/x, which lacks the prefix /tmp/webmanager/ and throws; a null or empty
        /// name returns the base path.
        /// </summary>
        private static string GetPathInside(string baseDir, string name)
        {
            string basePath = Path.GetFullPath(baseDir);
            // GetFullPath collapses "." and ".." segments before the check, and Path.Combine
            // returns name alone when it is absolute, so an absolute name outside the base is
            // rejected too.
            string fullPath = Path.GetFullPath(Path.Combine(basePath, name ?? string.Empty));
            // The trailing separator makes a sibling such as /tmp/webmanager2 fail the prefix test
            // instead of passing as inside /tmp/webmanager.
            string prefix = basePath.EndsWith(Path.DirectorySeparatorChar.ToString()) ? basePath : basePath + Path.DirectorySeparatorChar;
            // The comparison ignores case on every platform.
            if (!fullPath.Equals(basePath, StringComparison.OrdinalIgnoreCase) && !fullPath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("The path must stay inside " + basePath + ".");
            return fullPath;
        }
        /// <summary>
        /// Accepts primitive types plus DateTime, String and Decimal, and nullable forms whose
        /// underlying type is one of these. The underlying name is resolved with Type.GetType,
        /// which only finds types by bare name in the calling assembly and the core library, so an
        /// unresolved name returns false.
        /// </summary>
        private bool ValidateDataType(Common.AssemblyBrowser.TypeDef type)
        {
            Common.AssemblyBrowser.TypeDef actualType = null;

            // Contains matches "System.Nullable" anywhere in the full name, while the callers
            // above use StartsWith for the same test.
            if(type.FullName.Contains("System.Nullable"))
            {
                Type myType = System.Type.GetType(type.FullName.Split(new char[] { '<', '>' })[1]);
                if (myType != null)
                {
                    actualType = new Common.AssemblyBrowser.TypeDef(myType);
                }
            }
            else
            {
                actualType = type;
            }

            // A resolved type passes only if it is primitive or is one of the three named system
            // types; any other resolved type fails.
            if (actualType != null && !actualType.IsPrimitive && actualType.FullName!="System.DateTime" && actualType.FullName !="System.String" && actualType.FullName != "System.Decimal")
                return false;
            else if (actualType == null)
                return false;





            return true;
        }
        /// <summary>
        /// Accepts the Java scalar type names, java.lang.String, java.util.Date, and the literal
        /// name "System.UInt64"; array types such as "int[]" are not listed and so are not offered
        /// for query indexes.
        /// </summary>
        private bool IsSupportedDataType(string strJavaDataType)
        {
            bool isSupportedDataType = false;
            switch (strJavaDataType)
            {
                case "java.lang.String":
                    isSupportedDataType = true;
                    break;
                case "int":
                    isSupportedDataType = true;
                    break;
                case "long":
                    isSupportedDataType = true;
                    break;
                case "System.UInt64":
                    isSupportedDataType = true;
                    break;
                case "float":
                    isSupportedDataType = true;
                    break;
                case "double":
                    isSupportedDataType = true;
                    break;
                case "short":
                    isSupportedDataType = true;
                    break;
                case "byte":
                    isSupportedDataType = true;
                    break;
                case "char":
                    isSupportedDataType = true;
                    break;
                case "boolean":
                    isSupportedDataType = true;
                    break;
                case "java.util.Date":
                    isSupportedDataType = true;
                    break;
                default:
                    isSupportedDataType = false;
                    break;
            }
            return isSupportedDataType;
        }
        /// <summary>
        /// Only scalar JSON tokens are indexable; objects, arrays, null and every other token type
        /// are rejected.
        /// </summary>
        private bool IsSupportedJsonType(JTokenType type)
        {
            bool isSupportedDataType = false;
            switch (type)
            {
                case JTokenType.Boolean:
                    isSupportedDataType = true;
                    break;
                case JTokenType.Integer:
                    isSupportedDataType = true;
                    break;
                case JTokenType.Float:
                    isSupportedDataType = true;
                    break;
                case JTokenType.String:
                    isSupportedDataType = true;
                    break;
                case JTokenType.Date:
                    isSupportedDataType = true;
                    break;
                default:
                    isSupportedDataType = false;
                    break;
            }
            return isSupportedDataType;
        }
        /// <summary>
        /// A type fails when its name starts with "&lt;", as compiler-generated types do, or when
        /// IsClass is false.
        /// </summary>
        private bool ValidateType(Common.AssemblyBrowser.TypeDef type)
        {
            bool isValid = true;
            if (type.Name.StartsWith("<") || !type.IsClass)
            {
                isValid = false;
            }

            return isValid;
        }
        /// <summary>
        /// Maps Java primitive and primitive-array names to their wrapper classes, such as "char[]"
        /// to "java.lang.Character[]"; any other name is returned unchanged and null stays null.
        /// </summary>
        private string ConvertJavaPrimitivesToClasses(string javaDataType)
        {
            string retVal = null;
            if (javaDataType != null)
            {

                switch (javaDataType)
                {
                    case "int":
                        retVal = "java.lang.Integer";
                        break;
                    case "long":
                        retVal = "java.lang.Long";
                        break;
                    case "float":
                        retVal = "java.lang.Float";
                        break;
                    case "double":
                        retVal = "java.lang.Double";
                        break;
                    case "short":
                        retVal = "java.lang.Short";
                        break;
                    case "byte":
                        retVal = "java.lang.Byte";
                        break;
                    case "char":
                        retVal = "java.lang.Character";
                        break;
                    case "boolean":
                        retVal = "java.lang.Boolean";
                        break;

                    case "int[]":
                        retVal = "java.lang.Integer[]";
                        break;
                    case "long[]":
                        retVal = "java.lang.Long[]";
                        break;
                    case "float[]":
                        retVal = "java.lang.Float[]";
                        break;
                    case "double[]":
                        retVal = "java.lang.Double[]";
                        break;
                    case "short[]":
                        retVal = "java.lang.Short[]";
                        break;
                    case "byte[]":
                        retVal = "java.lang.Byte[]";
                        break;
                    case "char[]":
                        retVal = "java.lang.Character[]";
                        break;
                    case "boolean[]":
                        retVal = "java.lang.Boolean[]";
                        break;
                    default:
                        retVal = javaDataType;
                        break;

                }
            }
            return retVal;
        }
        /// <summary>
        /// Maps the five token types accepted by IsSupportedJsonType to display names and returns
        /// null for any other; the only caller filters with IsSupportedJsonType first, so null does
        /// not reach the output there.
        /// </summary>
        private string ConvertJsonPrimitivesToClasses(JTokenType attributeType)
        {
            string retVal = null;
            switch (attributeType)
            {
                case JTokenType.Integer:
                    retVal = "Integer";
                    break;
                case JTokenType.Float:
                    retVal = "Double";
                    break;
                case JTokenType.Boolean:
                    retVal = "Boolean";
                    break;
                case JTokenType.String:
                    retVal = "String";
                    break;
                case JTokenType.Date:
                    retVal = "Date";
                    break;
            }
            return retVal;
        }


        /// <summary>
        /// Returns one class node whenever the Java class is cached, even with no fields, with one
        /// child per scanned field labelled through ConvertJavaPrimitivesToClasses; no field is
        /// filtered out by type.
        /// </summary>
        public List<Model.TreeObject> GetJavaFieldsForCompactTypes(KeyValuePair<string, string> pair)
        {
            List<Model.TreeObject> returnTreeObject = new List<Model.TreeObject>();
            if (JavaTypes.ContainsKey(pair.Key))
            {
                List<NetJNIBridge.JavaWrappers.Scanner.Fields> list = JavaTypes[pair.Key];

                int size = list.Count;
                Model.TreeObject classTreeObject = new Model.TreeObject
                {
                    text = pair.Key,

                    data = new Model.Data
                    {
                        Type = "class",
                    }
                };
                if (size > 0)
                {

                    for (int k = 0; k < size; k++)
                    {
                        Common.AssemblyBrowser.TypeInfo info = new Common.AssemblyBrowser.TypeInfo(pair.Key);
                        info.LanguageContext = Common.Util.LanguageContext.JAVA;
                        string datatype = (list[k]).GetType();
                        Model.TreeObject fieldTreeObject = new Model.TreeObject
                        {
                            text = list[k].GetName(),
                            data = new Model.Data
                            {
                                Type = ConvertJavaPrimitivesToClasses((list[k]).GetType())
                            }
                        };
                        // Contains relies on TreeObject's equality to keep a field equal to one
                        // already added from being listed twice.
                        if (!classTreeObject.children.Contains(fieldTreeObject))
                        {
                            classTreeObject.children.Add(fieldTreeObject);
                        }


                    }
                }
                returnTreeObject.Add(classTreeObject);

            }
            return returnTreeObject;
        }

        #endregion
    }
}
