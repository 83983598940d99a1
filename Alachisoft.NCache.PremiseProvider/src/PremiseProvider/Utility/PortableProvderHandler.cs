/*
 * Turns uploaded .NET assemblies and Java JAR or class files into tree nodes for a web widget.
 * While scanning, it records each class in DotNetTypes or JavaTypes and its fields in classFields,
 * all keyed by "name:version:language". AddPortableClasses then filters the keys a user picked and
 * copies their field lists into selectedClassesWithFields. GetSharedTypeClass builds a shared
 * Config.Dom.Type from the chosen classes, numbers their attributes into one union list and hangs
 * the type as a group node under the root tree. GetTreeFromPortableTypes rebuilds that tree from
 * stored types, and two private passes rewrite attribute type names between .NET unsigned
 * spellings and Java signed ones. All of these steps share the instance dictionaries, so scanning
 * has to run before selection on the same object.
 */
using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Alachisoft.NCache.Common.AssemblyBrowser;
using Alachisoft.NCache.Common.Util;
using Alachisoft.NCache.Config.Dom;
using Alachisoft.NCache.NetJNIBridge.JavaWrappers.Scanner;
using Alachisoft.NCache.PremiseProvider.Model;
using Microsoft.AspNetCore.Http;
using Type = Alachisoft.NCache.Config.Dom.Type;
using TypeInfo = Alachisoft.NCache.Common.AssemblyBrowser.TypeInfo;

namespace Alachisoft.NCache.PremiseProvider.Utility
{
    /// <summary>
    /// Holds per-instance lookup tables, so one instance carries a scan, selection and shared-type
    /// session.
    /// </summary>
    public class PortableProvderHandler
    {
        /// <summary>
        /// Text of the single top-level node. DisplayShareObjects and GetSelectedTreeObject compare
        /// node text against it to tell the root apart from group nodes.
        /// </summary>
        public const string RootNodeText = "SharedType";
        /// <summary>
        /// Stored in data.Type of every second-level group node. GetSelectedItem relies on this
        /// marker to find the selected group among the root's children.
        /// </summary>
        public const string PortableClassGroupName = "PortableClassGroupName";
        /// <summary>
        /// Folder under the system temp path where ExtractJavaAssembly writes uploads, with one
        /// subfolder per configuration id.
        /// </summary>
        public const string TempManagerFolder = "webmanager";
        /// <summary>
        /// Field lists of every scanned class, Java or .NET, keyed by the unique key. A rescan of
        /// the same class, version and language overwrites the earlier entry.
        /// </summary>
        public Dictionary<string, PortableClassObject> classFields;
        /*
          * Key: typename + Version + ClassType
          * the TypeInfo contains all the information from the .NET Assembly
          * JAR files won't be same with .DLls
          */
        public Dictionary<string, TypeInfo> DotNetTypes { get; set; }
        /// <summary>
        /// Shared types built by GetSharedTypeClass, keyed by type name. Only the first type with a
        /// given name is stored and drawn in the tree; later ones with that name are dropped.
        /// </summary>
        public Dictionary<string, Type> SharedDataTypes { get; private set; } = new Dictionary<string, Type>();
        /// <summary>
        /// Subset of classFields for the keys that AddPortableClasses accepted or at least
        /// inspected; entries are the same PortableClassObject instances as in classFields.
        /// </summary>
        public Dictionary<string, PortableClassObject> selectedClassesWithFields;
        /// <summary>
        /// Third segment of .NET unique keys and the classtype value of .NET PortableClassObjects.
        /// </summary>
        private readonly string NET_TEXT = "net";
        /// <summary>
        /// Third segment of Java unique keys and the classtype value of Java PortableClassObjects;
        /// GetLanguageContext results are compared against it.
        /// </summary>
        private readonly string JAVA_TEXT = "java";
        /// <summary>
        /// Last handed-out type ID. GetSharedTypeClass overwrites it with the caller's maximum and
        /// pre-increments, so a maximum of 1005 yields ID "1006".
        /// </summary>
        private short _maxTypeHandle = 1000;
        /// <summary>
        /// Manifest keys tried in this order by GetJarVersion; the first key present decides the
        /// version.
        /// </summary>
        private string[] JAR_VERSIONS = { "Specification-Version", "Implementation-Version", "Bundle-Version" };
        /// <summary>
        /// Version used when no listed manifest key is present or its value is empty.
        /// </summary>
        private readonly string DEFAULT_JAR_VERSION = "0.0";
        /*
         * key: ClassName + Version + ClassType
         * the list has the fields of the Java Classes
         */
        public Dictionary<string, List<NetJNIBridge.JavaWrappers.Scanner.Fields>> JavaTypes { get; set; }

        /// <summary>
        /// Creates the four lookup dictionaries; SharedDataTypes is created by its own initializer.
        /// </summary>
        public PortableProvderHandler()
        {
            DotNetTypes = new Dictionary<string, TypeInfo>();
            JavaTypes = new Dictionary<string, List<NetJNIBridge.JavaWrappers.Scanner.Fields>>();
            classFields = new Dictionary<string, PortableClassObject>();
            selectedClassesWithFields = new Dictionary<string, PortableClassObject>();
        }

        /// <summary>
        /// Builds a shared type from newlyAddedPClasses, assigns its ID, computes the attribute
        /// union and, for a new name, registers it and adds it to treeObject. When editExisting is
        /// true, existingPortableTypePart supplies the ID and the earlier class list, so it must
        /// not be null in that case.
        /// </summary>
        public void GetSharedTypeClass(int maxSharedTypeID, Dictionary<string, PortableClassObject> newlyAddedPClasses, Dictionary<string, TypeInfo> DotNetTypes, string sharedObjectName, TreeObjectPortableType treeObject, Type existingPortableTypePart, bool editExisting, Dictionary<string, List<NetJNIBridge.JavaWrappers.Scanner.Fields>> JavaTypes)
        {
            // Resets the ID counter to the caller's highest known ID so the next new type gets the
            // following number.
            _maxTypeHandle = (short)maxSharedTypeID;
            // Uses the DotNetTypes argument, not the property, to resolve assemblies of .NET
            // classes.
            Type sharedType = GetSelectedType(newlyAddedPClasses, DotNetTypes, sharedObjectName);
            // With no selected classes nothing is changed: no ID is used and no tree node is
            // added.
            if (sharedType != null && sharedType.PortableClasses != null && sharedType.PortableClasses.Length > 0)
            {
                Type typeObj = sharedType;

                // Editing keeps the existing ID and appends the group's earlier classes, so
                // ReAssignAttributesOrder below also sees them.
                if (editExisting)
                {
                    typeObj.ID = existingPortableTypePart.ID;
                    foreach (var item in existingPortableTypePart.PortableClassList)
                    {
                        typeObj.PortableClassList.Add(item);
                    }
                }
                else
                {
                    // Pre-increment means the first new type after a maximum of 1000 becomes
                    // "1001".
                    typeObj.ID = (++_maxTypeHandle).ToString();
                }

                // Renumbers the classes 1, 2, ... and replaces AttributeList with the union of all
                // class attributes, ordered.
                CreateAttributeUnionList(typeObj);
                if (editExisting)
                {
                    // Only needed when editing, because the appended earlier classes still carry
                    // orders from the old union.
                    ReAssignAttributesOrder(typeObj);
                }

                // A second type with the same name leaves both the dictionary and the tree
                // unchanged.
                if (!SharedDataTypes.ContainsKey(typeObj.Name))
                {
                    SharedDataTypes.Add(typeObj.Name, typeObj);
                    DisplayShareObjects(typeObj, treeObject, existingPortableTypePart, editExisting);
                }
            }
        }

        /// <summary>
        /// Rebuilds a three-level tree: the root, one group node per type and one node per portable
        /// class. The result list always holds exactly one root, even when types is empty.
        /// </summary>
        public List<TreeObjectPortableType> GetTreeFromPortableTypes(Type[] types)
        {
            // Always ends with one entry, the root, which is what GetSelectedTreeObject expects.
            List<TreeObjectPortableType> list = new List<TreeObjectPortableType>();

            //creating top level root parent for treeslider grid
            TreeObjectPortableType rootTreeObject = new TreeObjectPortableType
            {
                text = RootNodeText,
                state = new State
                {
                    loaded = true,
                    opened = true
                }
            };

            foreach (Type type in types)
            {
                /* creating 2nd level parent for for displaying the class group name*/
                DataPortableType data = null; // the object of data will then be dumped in the children
                // The data object marks the node as a group via PortableClassGroupName and keeps
                // the Type itself for later use by the widget.
                data = new DataPortableType() { Type = PortableClassGroupName, isGeneric = true, portableType = type };

                TreeObjectPortableType objClassParent = new TreeObjectPortableType()
                {
                    text = type.Name,
                    data = data
                };

                //adding portable group attributes
                if (type.AttributeList.PortableAttributes.Length != 0)
                {
                    // Every type must have a non-null AttributeList here, since its
                    // PortableAttributes is read without a check. The union attributes are copied
                    // into a list for the group node.
                    List<Config.Dom.PortableAttribute> portableAttributes = new List<Config.Dom.PortableAttribute>();
                    foreach (Config.Dom.PortableAttribute attributeObj in type.AttributeList.PortableAttributes)
                    {
                        portableAttributes.Add(attributeObj);
                    }
                    objClassParent.data.attributeListUnion = portableAttributes;
                }

                /* prepopulating our third level, which is the either the sourceClass or the targetClass */
                if (type.PortableClasses != null && type.PortableClasses.Length > 0)
                {
                    // Each class node carries that class's own attribute list, while the group
                    // node carries the union.
                    foreach (Config.Dom.PortableClass portableClass in type.PortableClasses)
                    {
                        TreeObjectPortableType classNode = new TreeObjectPortableType()
                        {
                            text = portableClass.Name,
                            data = new DataPortableType() { attributeList = portableClass.PortableAttributeList }
                        };
                        objClassParent.children.Add(classNode);
                    }
                }
                rootTreeObject.children.Add(objClassParent);
            }

            // The root is added last, after all its children are in place.
            list.Add(rootTreeObject);

            return list;
        }

        /// <summary>
        /// For each union attribute, looks in every class for the first attribute with the same
        /// name and type and copies the union's Order onto it. The break stops after the first
        /// match in one class, so a class with repeated name and type pairs gets only its first one
        /// renumbered.
        /// </summary>
        private void ReAssignAttributesOrder(Config.Dom.Type newlyAddedPart)
        {
            foreach (PortableAttribute attribUnion in newlyAddedPart.AttributeList.PortableAttributes)
            {
                foreach (PortableClass attribClass in newlyAddedPart.PortableClassList)
                {
                    foreach (PortableAttribute attribs in attribClass.PortableAttributeList)
                    {
                        if (attribs.Name == attribUnion.Name && attribs.Type == attribUnion.Type)
                        {
                            attribs.Order = attribUnion.Order;
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// If treeObjects is the root, adds a new group node for type under it and merges the union
        /// into portableGroup. Otherwise treeObjects is taken to be an existing group and only its
        /// class nodes are rebuilt.
        /// </summary>
        private void DisplayShareObjects(Type type, TreeObjectPortableType treeObjects, Type portableGroup, bool editExisting)
        {
            // Matching is by node text only, so any node whose text equals RootNodeText is handled
            // as the root.
            if (treeObjects.text == RootNodeText)
            {
                TreeObjectPortableType rootTreeObject = treeObjects;

                TreeObjectPortableType objClassParent = new TreeObjectPortableType()
                {
                    text = type.Name,
                    data = new DataPortableType()
                    {
                        Type = PortableClassGroupName
                    }
                };

                // Merges this type's union attributes into portableGroup before its classes are
                // copied in.
                UnionListAttributes(type, portableGroup);
                // The new group node has the same name as type, so AddClassinPortableGroups clears
                // its children, which are still empty, and then fills them.
                AddClassinPortableGroups(type, objClassParent, portableGroup);
                //add the object, which is parent of portable group to the children collection of the root tree object
                rootTreeObject.children.Add(objClassParent);
            }

            else
            {
                /* if its edit we dont need to create the head and the portable group again. we just need to add the SourceClass or the TargetClass*/
                AddClassinPortableGroups(type, treeObjects, portableGroup);
            }
        }

        /// <summary>
        /// Sends each non-empty upload to the Java scanner when its name ends in ".jar" or
        /// ".class", and to the .NET reader otherwise. The suffix test is case-sensitive, so
        /// "A.JAR" goes to the .NET path. Nodes from all files are joined into one list.
        /// </summary>
        public List<TreeObject> ExtractFiles(List<IFormFile> files, string configId = "")
        {
            /* we create a list of the nodes because, the user may select multiple files, a single jar file is selected, the API reads & extract all the tree object and sends to the widget for displaying in a holder*/
            List<TreeObject> listTreeObjects = new List<TreeObject>();

            try
            {
                // Null entries and zero-length files are skipped without adding anything.
                foreach (IFormFile file in files)
                {
                    if (file != null && file.Length > 0)
                    {
                        if (file.FileName.EndsWith(".jar") || file.FileName.EndsWith(".class"))
                        {
                            listTreeObjects.AddRange(ExtractJavaAssembly(file, configId));
                        }
                        else
                        {
                            // The stream is read by AssemblyDef.LoadFromStream, which fills
                            // DotNetTypes and classFields as a side effect.
                            var reader = file.OpenReadStream();
                            listTreeObjects.AddRange(ExtractDotNetAssembly(reader));
                        }
                    }
                }
            }
            catch (Exception)
            {
                //May Occur parsing the jar file.
                throw;
            }
            // Any exception from either scanner has already left through the rethrow, so this list
            // only holds results when every file succeeded.
            return listTreeObjects;
        }

        /// <summary>
        /// Writes the upload into a per-configuration temp folder, scans it with JARScanner and
        /// returns one node per file with namespace and class children. Path checks run before
        /// anything is deleted or written, and an argument that fails them throws
        /// ArgumentException.
        /// </summary>
        private List<TreeObject> ExtractJavaAssembly(IFormFile file, string configID, bool fieldExcluded = false)
        {
            /* we create a list of the nodes because, the user may select multiple files, a single jar file is selected, the API reads & extract all the tree object and sends to the widget for displaying in a holder*/
            List<TreeObject> listTreeObjects = new List<TreeObject>();

            //Hardcoded path for close of the web manager

            string baseDir = Path.GetFullPath(Path.Combine(Path.GetTempPath(), TempManagerFolder));
            // The folder must be the webmanager folder itself, which is the case for an empty
            // configID, or lie strictly inside it. A configID of "../x" resolves to a sibling of
            // webmanager and is rejected.
            string tempDir = Path.GetFullPath(Path.Combine(baseDir, configID));
            if (!string.Equals(tempDir, baseDir, PathComparison) && !IsWithinFolder(baseDir, tempDir))
            {
                throw new ArgumentException("The configuration id does not name a folder inside the temporary folder.", nameof(configID));
            }

            // The resolved file path must lie strictly inside tempDir, so a file name that climbs
            // out with ".." is rejected before any disk work.
            var fulLFilePath = Path.GetFullPath(Path.Combine(tempDir, file.FileName));
            if (!IsWithinFolder(tempDir, fulLFilePath))
            {
                throw new ArgumentException("The uploaded file name does not name a file inside the temporary folder.", nameof(file));
            }

            try
            {
                // Deleting the folder first drops earlier uploads for this configuration. With an
                // empty configID the whole webmanager folder is removed. Errors here are
                // swallowed, so scanning still proceeds.
                if (Directory.Exists(tempDir))
                {
                    Directory.Delete(tempDir, true);
                }

                Directory.CreateDirectory(tempDir);
            }
            catch (Exception)
            {
                //do nothing. May be the directory doesn't exit
            }
            try
            {
                // Failures while writing the file are swallowed, so the scan below runs against
                // whatever is at fulLFilePath, possibly an earlier copy.
                Helper.UploadingFile(file, configID, tempDir);
            }
            catch (Exception)
            {
                //May be the user has tries to upload the same dll again
            }

            try
            {
                // The scanner maps each class name to its field list, and the file's manifest
                // gives the version used in every key from this file.
                JARScanner jarScanner = new JARScanner();
                IDictionary<string, List<NetJNIBridge.JavaWrappers.Scanner.Fields>> fieldScannerVersions = jarScanner.GetFieldsDictionary(fulLFilePath);

                Hashtable htVersions = jarScanner.GetManifestAttributes(fulLFilePath);

                // Looks up the first listed manifest version key, falling back to "0.0".
                string version = GetJarVersion(htVersions);

                // A file with no classes produces no node, so the returned list may be empty.
                if (fieldScannerVersions != null && fieldScannerVersions.Count > 0)
                {
                    TreeObject objTree = new TreeObject
                    {
                        text = file.FileName,
                    };

                    // Fills objTree with namespace and class nodes and records each class in
                    // JavaTypes and classFields.
                    GetTypeForJavaInfo(fieldScannerVersions, objTree, version);

                    listTreeObjects.Add(objTree);
                }
            }
            catch (ReflectionTypeLoadException)
            {
            }

            // Only ReflectionTypeLoadException is swallowed here; other scanner exceptions reach
            // the caller.
            return listTreeObjects;
        }

        /// <summary>
        /// Paths compare case-insensitively on Windows and case-sensitively on other systems.
        /// </summary>
        private static StringComparison PathComparison => OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

        /// <summary>
        /// True only when fullPath is strictly below baseDir. The separator is appended so that
        /// "/tmp/webmanager2/a" does not pass for base "/tmp/webmanager", and the length test makes
        /// the folder itself fail.
        /// </summary>
        private static bool IsWithinFolder(string baseDir, string fullPath)
        {
            string prefix = baseDir.EndsWith(Path.DirectorySeparatorChar.ToString()) ? baseDir : baseDir + Path.DirectorySeparatorChar;
            return fullPath.Length > prefix.Length && fullPath.StartsWith(prefix, PathComparison);
        }

        /// <summary>
        /// Splits each Java class name into package and simple name, records the class under its
        /// unique key and builds one node per package with sorted class nodes beneath it. Classes
        /// without a package are collected under the "." bucket and added directly to the root.
        /// </summary>
        private void GetTypeForJavaInfo(IDictionary<string, List<Fields>> types, TreeObject rootTreeObject, string version)
        {
            //get all the types from the scanner class using the class scanned method
            // convert all them in the to a custom format i.e PortableClassObject for consistency with .net
            string defaultNameSpace = ".";
            Dictionary<string, Hashtable> htNamespaces = new Dictionary<string, Hashtable>();
            /* get the types from the provider and perform scan and respond to the web
             * extract the namespace of the classes */
            if (types != null)
            {
                // JavaTypes keeps the first field list seen for a key, while classFields below is
                // overwritten on every scan.
                foreach (KeyValuePair<string, List<NetJNIBridge.JavaWrappers.Scanner.Fields>> typeObj in types)
                {
                    string typeName = typeObj.Key;

                    string uniqueKey = GetUniqueKey(typeName, version, JAVA_TEXT);
                    if (!JavaTypes.ContainsKey(uniqueKey))
                    {
                        JavaTypes.Add(uniqueKey, typeObj.Value);
                    }

                    string strNameSpace = "";
                    //only for the namespace extraction then loose the hash table
                    string[] classNameArr = typeName.Split('.');
                    // Joins all segments but the last, so "com.acme.Order" gives "com.acme". A
                    // name with no dot gives "" and falls into the "." bucket.
                    if (classNameArr.Length > 0)
                    {
                        for (int indx = 0; indx < classNameArr.Length - 1; indx++)
                        {
                            if (strNameSpace != "")
                            {
                                strNameSpace += ".";
                            }
                            strNameSpace += classNameArr[indx];
                        }
                    }
                    
                    if (strNameSpace == "")
                    {
                        strNameSpace = defaultNameSpace;
                    }

                    // Each bucket's entries are package plus "." plus simple name, which restores
                    // "com.acme.Order" but gives "..Order" for a class in the "." bucket.
                    if (!htNamespaces.ContainsKey(strNameSpace))
                    {
                        htNamespaces.Add(strNameSpace, new Hashtable());
                    }
                    //finish the namespace parsing and scanning

                    htNamespaces[strNameSpace].Add(strNameSpace + "." + classNameArr[classNameArr.Length - 1], null);

                    /* get the fields of the Java class type */
                    List<PortableAttribute> listPortableAttrs = new List<PortableAttribute>();
                    // Each Java field becomes a PortableAttribute with name and type only; Order
                    // stays unset until CreateAttributeUnionList assigns one.
                    foreach (Fields fieldobj in typeObj.Value)
                    {
                        PortableAttribute portableAttr = new PortableAttribute
                        {
                            Name = fieldobj.Name,
                            Type = fieldobj.Type
                        };
                        listPortableAttrs.Add(portableAttr);
                    }


                    PortableClassObject temp = new PortableClassObject
                    {
                        classname = typeName,
                        portableAttributes = listPortableAttrs,
                        version = version,
                        classtype = JAVA_TEXT,
                    };
                    // Indexer assignment means a rescan of the same class and version replaces the
                    // stored fields.
                    classFields[uniqueKey] = temp;

                }
            }

            //since we receive all the type in array, we need to classify them according to the namespace
            //we need to create the tree from the namespace i.e 1st level nodes, 2nd child nodes, like wise
            IDictionaryEnumerator enumNamespaces = htNamespaces.GetEnumerator();
            // Packages appear in dictionary enumeration order, while the classes inside each
            // package are sorted with TreeObjectComparer.
            while (enumNamespaces.MoveNext())
            {
                if ((string)enumNamespaces.Key != defaultNameSpace)
                {
                    TreeObject objNamespaceTree = new TreeObject()
                    {
                        text = (string)enumNamespaces.Key,
                    };

                    Hashtable htClasses = (Hashtable)enumNamespaces.Value;
                    List<TreeObject> list = new List<TreeObject>();
                    IDictionaryEnumerator enumClasses = htClasses.GetEnumerator();
                    while (enumClasses.MoveNext())
                    {
                        string typename = (string)enumClasses.Key;
                        // For packaged classes the stored entry equals the full class name, so
                        // this key matches the one used for JavaTypes and classFields.
                        string uniqueKey = GetUniqueKey(typename, version, JAVA_TEXT);
                        TreeObject klasstreeobj = new TreeObject
                        {
                            text = typename,
                            data = new Data
                            {
                               Type= "java",
                                data = uniqueKey
                            }
                        };

                        list.Add(klasstreeobj);
                    }

                    // Only the class nodes are sorted; package nodes keep enumeration order.
                    list.Sort(new TreeObjectComparer<TreeObject>());
                    for (int index = 0; index < list.Count; index++)
                    {
                        objNamespaceTree.children.Add(list[index]);
                    }

                    rootTreeObject.children.Add(objNamespaceTree);
                }
            }

            //same way we need to perform the class lookup on the namespace having the default hierarchy/ tree
            if (htNamespaces.ContainsKey(defaultNameSpace))
            {
                // These root-level nodes carry the stored entry as text, for example "..Order",
                // and only "java" in data.data rather than a unique key.
                enumNamespaces = htNamespaces["."].GetEnumerator();
                while (enumNamespaces.MoveNext())
                {
                    TreeObject objNamespaceTree = new TreeObject()
                    {
                        text = (string)enumNamespaces.Key,
                        data = new Data
                        {
                            data = "java"
                        }
                    };

                    rootTreeObject.children.Add(objNamespaceTree);
                }
            }
        }

        /// <summary>
        /// Loads the assembly from the stream and returns one node named by the assembly's full
        /// name, with namespace and class nodes beneath it. Only ReflectionTypeLoadException is
        /// swallowed, which leaves the list empty; other load errors propagate.
        /// </summary>
        private List<TreeObject> ExtractDotNetAssembly(Stream fileStream)
        {
            /* we create a list of the nodes because, the user may select multiple files, a single jar file is selected, the API reads & extract all the tree object and sends to the widget for displaying in a holder*/
            List<TreeObject> listTreeObjects = new List<TreeObject>();

            try
            {
                //could throw exception if the dll is null, or couldn't be loaded in the reflection only load context
                var assemblyDef = AssemblyDef.LoadFromStream(fileStream);
                //get the types from the provider and perform scan and respond to the web 
                
                if (assemblyDef != null)
                {
                    // A null assemblyDef gives an empty result rather than an exception.
                    TreeObject objTree = new TreeObject
                    {
                        text = assemblyDef.FullName,
                    };

                    TypeDef[] assemblyTypes = assemblyDef.GetTypes();
                    // Registers each class in DotNetTypes and classFields while building the tree.
                    GetTypeForDotNetInfo(assemblyTypes, objTree);
                    listTreeObjects.Add(objTree);
                }
            }
            catch (ReflectionTypeLoadException)
            {

            }
            return listTreeObjects;
        }

        /// <summary>
        /// Groups types by namespace, keeping by default only those ValidateType accepts. Each
        /// namespace other than "." becomes a node under the root, and types in "." are added
        /// straight to the root.
        /// </summary>
        private void GetTypeForDotNetInfo(TypeDef[] types, TreeObject rootTreeObject, bool complexAttributeValidate = true)
        {
            //get all the types from the reflection class using the GetTypes method
            // convert all them in the to a custom format i.e PortableClassObject for consistency with .net

            //.net need to grab the namespace and show them on web in tree form 
            string defaultNameSpace = ".";
            Dictionary<string, List<TypeDef>> htNamespaces = new Dictionary<string, List<TypeDef>>();

            /* get the types from the provider and perform scan and respond to the web
             * extract the namespace of the classes */
            if (types != null)
            {
                // With complexAttributeValidate false, every type is kept, including those
                // ValidateType would drop.
                for (int typeIndx = 0; typeIndx < types.Length; typeIndx++)
                {
                    TypeDef typeObj = types[typeIndx];

                    if (complexAttributeValidate)
                    {
                        if (ValidateType(typeObj))
                        {
                            if (!htNamespaces.ContainsKey(typeObj.Namespace))
                            {
                                htNamespaces.Add(typeObj.Namespace, new List<TypeDef>());
                            }
                            htNamespaces[typeObj.Namespace].Add(typeObj);
                        }

                    }
                    else
                    {
                        if (!htNamespaces.ContainsKey(typeObj.Namespace))
                        {
                            htNamespaces.Add(typeObj.Namespace, new List<TypeDef>());
                        }
                        htNamespaces[typeObj.Namespace].Add(typeObj);
                    }

                }
            }

            //for .net, we loose the  namespace i.e no useless attached nodes and start creating the tree here
            //similar to java for creating the namspace and the classes list
            IDictionaryEnumerator enumNamespaces = htNamespaces.GetEnumerator();
            // Namespace nodes come in dictionary enumeration order, and AddClassTypeWithField
            // sorts the classes inside each.
            while (enumNamespaces.MoveNext())
            {
                if ((string)enumNamespaces.Key != defaultNameSpace)
                {
                    TreeObject namespaceTree = new TreeObject()
                    {
                        text = (string)enumNamespaces.Key,
                    };
                    List<TypeDef> classesList = (enumNamespaces.Value as List<TypeDef>);
                    // The "net" value ends up in each class node's Attributes under "Type".
                    AddClassTypeWithField(namespaceTree, classesList, "net");

                    rootTreeObject.children.Add(namespaceTree);
                }
            }

            //same way we need to perform the class lookup on the namespace having the default hierarchy/ tree
            if (htNamespaces.ContainsKey(defaultNameSpace))
            {
                // Same class handling as above, but the class nodes are attached directly to the
                // root.
                List<TypeDef> classesList = htNamespaces[defaultNameSpace];
                AddClassTypeWithField(rootTreeObject, classesList, "net");
            }
        }

        /// <summary>
        /// Rejects non-class types and any type whose name starts with "&lt;".
        /// </summary>
        private bool ValidateType(TypeDef type)
        {
            bool isValid = true;
            if (type.Name.StartsWith("<") || !(type.IsClass))
            {
                isValid = false;
            }
            return isValid;
        }

        /// <summary>
        /// Adding the type class to the tree structure
        /// including the NAMESPACE or the Folder or NO Namespace
        /// </summary>
        /// <param name="treeObject"></param>
        /// <param name="list"></param>
        private void AddClassTypeWithField(TreeObject treeObject, List<TypeDef> list, string classType = "net")
        {
            // Sorts the caller's list in place with TypeDefComparer before nodes are made, so tree
            // order follows that comparer.
            list.Sort(new TypeDefComparer<TypeDef>());

            foreach (TypeDef typeObj in list)
            {
                TypeInfo tempTypeInfoObj = new TypeInfo(typeObj);

                // Version comes from AssemblyFileVersionAttribute and is empty when absent, giving
                // keys such as "Shop.Order::net".
                string version = GetAssemblyVersion(tempTypeInfoObj);
                string uniqueKey = GetUniqueKey(tempTypeInfoObj.TypeName, version, NET_TEXT);
                tempTypeInfoObj.LanguageContext = LanguageContext.DOTNET;
                // Indexer assignment replaces any earlier entry for the same type name, version
                // and language.
                DotNetTypes[uniqueKey] = tempTypeInfoObj;

                // Generic flag and argument count travel with the node so the widget can tell
                // generic classes apart.
                Dictionary<string, dynamic> attributes = new Dictionary<string, dynamic> {
                    { "assembly", typeObj.AssemblyFullName },
                    { "isGeneric", typeObj.IsGenericType },
                    { "NumOfArgs", typeObj.GetGenericArguments().Count },
                    { "Type", classType },
                };
                TreeObject classTreeObject = new TreeObject
                {
                    text = typeObj.FullName,
                    data = new Data
                    {
                        data = uniqueKey,
                        Attributes = attributes
                    }
                };

                // Records the class's fields in classFields under the same key as the node's data.
                GetDotNetFieldOfClasses(classTreeObject, typeObj, uniqueKey, version);

                treeObject.children.Add(classTreeObject);
            }
        }

        /// <summary>
        /// Collects each field returned by GetFields whose name contains neither "&lt;" nor "&gt;",
        /// stores name and full type name, and saves the list in classFields under uniqueKey.
        /// </summary>
        private void GetDotNetFieldOfClasses(TreeObject classTreeObject, TypeDef classTypeDef, string uniqueKey, string version)
        {
            List<PortableAttribute> listPortableAttrs = new List<PortableAttribute>();
            foreach (FieldDef fieldobj in classTypeDef.GetFields())
            {
                if (!fieldobj.Name.Contains("<") && !fieldobj.Name.Contains(">"))
                {
                    listPortableAttrs.Add(new PortableAttribute
                    {
                        Name = fieldobj.Name,
                        Type = fieldobj.FieldType.FullName
                    });
                }
            }
            PortableClassObject temp = new PortableClassObject
            {
                classname = classTypeDef.FullName,
                portableAttributes = listPortableAttrs,
                version = version,
                classtype = NET_TEXT
            };
            classFields[uniqueKey] = temp;
        }

        /// <summary>
        /// Adds every class of type to portableGroup.PortableClassList, skipping ones already
        /// present, and creates one child node per class under treeObject.
        /// </summary>
        private void AddClassinPortableGroups(Type type, TreeObjectPortableType treeObject, Type portableGroup)
        {
            // Creates the list on first use so the group can always be appended to.
            if (portableGroup.PortableClassList == null)
            {
                portableGroup.PortableClassList = new List<Config.Dom.PortableClass>();
            }
            // When treeObject is this type's own group node, its old class nodes are removed so
            // that rebuilding does not duplicate them.
            if (type.Name == treeObject.text)
            {
                treeObject.children.Clear();
            }
            /* we iterate over the set of portable classes which is the list of selected Classes from the list (left Hand Side List) for serialization
           * From the structure, we need to create a list of Type IDs and Assemblies, that make up a Portable Group
           */
            if (type.PortableClasses != null)
            {
                // Whether a class counts as already present depends on PortableClass.Equals. Tree
                // nodes are added for every class either way.
                for (int indx = 0; indx < type.PortableClasses.Length; indx++)
                {
                    PortableClass portableClass = type.PortableClasses[indx];
                    if (!portableGroup.PortableClassList.Contains(portableClass))
                    {
                        portableGroup.PortableClassList.Add(portableClass);
                    }
                    TreeObjectPortableType classNode = new TreeObjectPortableType
                    {
                        text = portableClass.Name
                    };
                    //director the 2nd level parent output to the HTML Tree
                    treeObject.children.Add(classNode);
                }
            }
        }

        /// <summary>
        /// Applies the per-type conversion to each entry of TypesList; dataSharing.TypesList must
        /// not be null when dataSharing is set.
        /// </summary>
        private void MakeXMLValidConfiguration(DataSharing dataSharing)
        {
            if (dataSharing != null && dataSharing.TypesList.Count > 0)
            {
                foreach (var type in dataSharing.TypesList)
                {
                    MakeXMLValidConfiguration(type);
                }
            }
        }

        /// <summary>
        /// Keeps only those entries of unsignedOrderAttribs whose order key also appears on an
        /// attribute of a "net" class with an order other than "-1". For example, {"2": "int", "3":
        /// "long"} with a .NET attribute at order "2" gives {"2": "int"}.
        /// </summary>
        private Dictionary<string, string> GetNetAttribsOrderUsingJavaAttribType(List<Config.Dom.PortableClass> listPortable,
            Dictionary<string, string> unsignedOrderAttribs)
        {
            // A fresh dictionary is returned, and callers replace their own map with it.
            Dictionary<string, string> unsignedDotNetAttribs = new Dictionary<string, string>();
            foreach (Config.Dom.PortableClass portableClass in listPortable)
            {
                if (portableClass.PortableAttributes != null && portableClass.PortableAttributes.Length > 0)
                {
                    foreach (Config.Dom.PortableAttribute portableAttrib in portableClass.PortableAttributes)
                    {
                        if (unsignedOrderAttribs.ContainsKey(portableAttrib.Order) && portableClass.Type == "net") // ignore the javaAttribute
                        {
                            if (portableAttrib.Order != "-1")
                            {
                                unsignedDotNetAttribs.Add(portableAttrib.Order, unsignedOrderAttribs[portableAttrib.Order].ToString());
                            }
                        }
                    }
                }
            }
            return unsignedDotNetAttribs;
        }

        /// <summary>
        /// Numbers the classes of type from 1 and builds the union of their attributes keyed by
        /// name concatenated with type. The first occurrence keeps its own Order or gets
        /// unionList.Count + 1 if it has none. The union copies are then numbered by enumeration
        /// position, and later duplicates take the union's number. For example, A {Id:int,
        /// Name:string} and B {Id:int, Age:int} give Id 1, Name 2 and Age 3, and B.Id gets "1".
        /// </summary>
        private void CreateAttributeUnionList(Type type)
        {
            try
            {
                var unionList = new Dictionary<string, Config.Dom.PortableAttribute>();
                var duplicateAttr = new ArrayList();

                // Overwrites the IDs that GetSelectedType gave, so classes end up numbered by
                // their position.
                int classID = 1;


                for (int index = 0; index < type.PortableClasses.Length; index++)
                {
                    var portableClass = type.PortableClasses[index];
                    portableClass.ID = Convert.ToString(classID++);

                    foreach (var attribute in portableClass.PortableAttributes)
                    {


                        // Only the first attribute with this name and type pair creates a union
                        // entry; later ones are kept aside for renumbering.
                        if (!unionList.ContainsKey(attribute.Name + attribute.Type))
                        {
                            if(string.IsNullOrEmpty(attribute.Order))
                            {
                                attribute.Order = Convert.ToString(unionList.Count + 1);
                            }
                            var portableAttr = new PortableAttribute()
                            {
                                Name = attribute.Name,
                                Type = attribute.Type
                            };
                            unionList.Add(attribute.Name + attribute.Type, portableAttr);
                        }
                        else
                        {
                            duplicateAttr.Add(attribute);
                        }
                    }
                }

                // The union becomes the type's AttributeList and replaces any earlier union.
                var list = new AttributeListUnion();
                var arrPortableAttribs = new PortableAttribute[unionList.Count];
                IEnumerator values = unionList.Values.GetEnumerator();
                int indx = 0;
                while (values.MoveNext())
                {
                    PortableAttribute portableAttrib = (PortableAttribute)values.Current;
                    // Orders are rewritten as "1", "2", ... in enumeration order, whatever the
                    // class attributes carried.
                    portableAttrib.Order = Convert.ToString((indx + 1));
                    arrPortableAttribs[indx++] = portableAttrib;

                }
                list.PortableAttributes = arrPortableAttribs;

                type.AttributeList = list;

                // Duplicates get the union's order, so matching attributes across classes share
                // one number.
                for (var index = 0; index < duplicateAttr.Count; index++)
                {
                    var objectAttr = (PortableAttribute)duplicateAttr[index];
                    var union = unionList[objectAttr.Name + objectAttr.Type];

                    if (objectAttr.Name == union.Name && objectAttr.Type == union.Type)
                    {
                        objectAttr.Order = union.Order;
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Builds a portable Type named sharedObjectName with one PortableClass per selected entry,
        /// named "classname:version" and numbered from 1. Java classes get an empty Assembly. A
        /// .NET class needs its unique key in DotNetType, because the indexer throws
        /// KeyNotFoundException otherwise.
        /// </summary>
        private Type GetSelectedType(Dictionary<string, PortableClassObject> listOfSelectedPortableClasses, Dictionary<string, TypeInfo> DotNetType, string sharedObjectName)
        {
            Type sharedType = null;
            sharedType = new Type()
            {
                Name = sharedObjectName,
                Portable = true
            };

            Config.Dom.PortableClass[] source = new Config.Dom.PortableClass[listOfSelectedPortableClasses.Count];
            int index = 0;
            foreach (var item in listOfSelectedPortableClasses)
            {
                var pclassObj = item.Value;

                // The key is rebuilt from the entry's own fields, not taken from the dictionary
                // key.
                string javaUniqueKey = GetUniqueKey(pclassObj.classname, pclassObj.version, pclassObj.classtype);
                Config.Dom.PortableClass portableClass = null;

                if (pclassObj.classtype == JAVA_TEXT) // Java test
                {
                    portableClass = new Config.Dom.PortableClass
                    {
                        ID = Convert.ToString(index + 1),
                        Name = pclassObj.classname + ":" + pclassObj.version,
                        Assembly = "",
                        Type = JAVA_TEXT,
                        PortableAttributeList = pclassObj.portableAttributes
                    };
                }
                else
                {
                    // Provides the assembly full name recorded at scan time for the .NET class.
                    TypeInfo tempDotNETClassInfo = DotNetType[javaUniqueKey];
                    portableClass = new Config.Dom.PortableClass
                    {
                        ID = Convert.ToString(index + 1),
                        Name = pclassObj.classname + ":" + pclassObj.version,
                        Assembly = tempDotNETClassInfo.ActualType.AssemblyFullName,
                        Type = NET_TEXT,
                        PortableAttributeList = pclassObj.portableAttributes
                    };
                }
                source[index++] = portableClass;

            }
            // Classes keep the enumeration order of listOfSelectedPortableClasses.
            sharedType.PortableClasses = source;

            return sharedType;
        }

        /// <summary>
        /// Adds the name and type of each union attribute of type to portableGroup's union. Only
        /// portable types with a union are merged. A new attribute object is built for each, so
        /// whether it counts as already present depends on PortableAttribute.Equals.
        /// </summary>
        private void UnionListAttributes(Type type, Config.Dom.Type portableGroup)
        {
            if (type.Portable && type.AttributeList != null && type.AttributeList.PortableAttributes != null)
            {
                List<PortableAttribute> list = new List<PortableAttribute>();

                if (portableGroup.AttributeList != null)
                {
                    // Starts from the group's existing union so earlier attributes are kept; the
                    // group must then have a non-null PortableAttributes.
                    list = portableGroup.AttributeList.PortableAttributes.ToList();
                }

                IEnumerator it = type.AttributeList.PortableAttributes.GetEnumerator();
                while (it.MoveNext())
                {
                    var pa = (PortableAttribute)it.Current;

                    PortableAttribute portableObj = new PortableAttribute()
                    {
                        Name = pa.Name,
                        Type = pa.Type
                    };
                    if (!list.Contains(portableObj))
                    {
                        list.Add(portableObj);
                    }
                }

                // Replaces the group's union with the merged list; Order values are not carried
                // over to the copies.
                portableGroup.AttributeList = new AttributeListUnion()
                {
                    PortableAttributes = list.ToArray()
                };
            }
        }

        /// <summary>
        /// Appends one "Name(Type)" string per class attribute, such as "Id(int)";
        /// portableClass.attributes must already exist.
        /// </summary>
        private void ClassAttributesList(PortableClass portable, PortableClassModel portableClass)
        {
            if (portable != null && portable.PortableAttributeList != null)
            {
                foreach (var attribute in portable.PortableAttributeList)
                {
                    portableClass.attributes.Add(attribute.Name + "(" + attribute.Type + ")");
                };
            }
        }

        /// <summary>
        /// Turns stored configuration back into display form. It unescapes "&amp;lt;" and
        /// "&amp;gt;" in class attribute names and maps the unsigned type codes back to the Java
        /// signed names. Union names with "&lt;" are escaped first, and the union is scanned to
        /// find which orders hold .NET unsigned types and which hold Java signed types.
        /// </summary>
        private void MakeDisplayableConfiguration(DataSharing dataSharing)
        {
            if (dataSharing != null && dataSharing.TypesList.Count > 0)
            {
                List<PortableClass> PortableClassList = null;
                Dictionary<string, string> unsignedAttributesToDisplay = new Dictionary<string, string>();
                Dictionary<string, string> signedAttributesToDisplay = new Dictionary<string, string>();

                foreach (Type typeInfo in dataSharing.TypesList)
                {
                    // Both maps are cleared per type, so Orders from an earlier type do not
                    // collide with this one.
                    unsignedAttributesToDisplay.Clear();
                    // Both maps use the union Order as key, so each union order contributes at
                    // most one entry.
                    signedAttributesToDisplay.Clear();
                    PortableAttribute[] typeAttributesList = null;
                    if (typeInfo.AttributeList != null && typeInfo.AttributeList.PortableAttributes != null && typeInfo.AttributeList.PortableAttributes.Length > 0)
                    {
                        // Classes below are only matched when the type has a non-empty union,
                        // since typeAttributesList stays null otherwise.
                        typeAttributesList = typeInfo.AttributeList.PortableAttributes;
                        foreach (var attribute in typeAttributesList)
                        {
                            if (attribute.Name.Contains("<"))
                            {
                                attribute.Name = attribute.Name.Replace("<", "&lt;");
                                attribute.Name = attribute.Name.Replace(">", "&gt;");
                            }
                            if (attribute.Type != null)
                            {
                                // The substring test lets both scalars and arrays through, and the
                                // switch then needs an exact match. So "System.Byte[]" maps to
                                // "unsignedbyte[]", while other spellings that merely contain
                                // these names add nothing.
                                if (attribute.Type.Contains("System.UInt64") || attribute.Type.Contains("System.UInt16") || attribute.Type.Contains("System.UInt32") || attribute.Type.Contains("System.Byte"))

                                {
                                    switch (attribute.Type)
                                    {
                                        case "System.UInt64":
                                            unsignedAttributesToDisplay.Add(attribute.Order, "unsigned64");
                                            break;
                                        case "System.UInt32":
                                            unsignedAttributesToDisplay.Add(attribute.Order, "unsigned32");
                                            break;
                                        case "System.UInt16":
                                            unsignedAttributesToDisplay.Add(attribute.Order, "unsigned16");
                                            break;
                                        case "System.Byte":
                                            unsignedAttributesToDisplay.Add(attribute.Order, "unsignedbyte");
                                            break;
                                        case "System.UInt64[]":
                                            unsignedAttributesToDisplay.Add(attribute.Order, "unsigned64[]");
                                            break;
                                        case "System.UInt32[]":
                                            unsignedAttributesToDisplay.Add(attribute.Order, "unsigned32[]");
                                            break;
                                        case "System.UInt16[]":
                                            unsignedAttributesToDisplay.Add(attribute.Order, "unsigned16[]");
                                            break;
                                        case "System.Byte[]":
                                            {
                                                unsignedAttributesToDisplay.Add(attribute.Order, "unsignedbyte[]");
                                            }
                                            break;
                                    }
                                }
                            }

                            if (attribute.Type != null)
                            {
                                // The substring test also admits names that only contain "int",
                                // such as "java.awt.Point", but only the exact names in the switch
                                // are recorded.
                                if (attribute.Type.Contains("int") || attribute.Type.Contains("long") || attribute.Type.Contains("java.math.BigInteger")|| attribute.Type.Contains("short"))
                                {
                                    // Order "-1" marks additional attributes, which take no part
                                    // in the mapping.
                                    if (attribute.Order != "-1") //type id left -1 for additional attributes
                                    {
                                        switch (attribute.Type)
                                        {
                                            case "int":
                                                signedAttributesToDisplay.Add(attribute.Order, "int");
                                                break;
                                            case "long":
                                                signedAttributesToDisplay.Add(attribute.Order, "long");
                                                break;
                                            case "java.math.BigInteger":
                                                signedAttributesToDisplay.Add(attribute.Order, "java.math.BigInteger");
                                                break;
                                            case "short":
                                                signedAttributesToDisplay.Add(attribute.Order, "short");
                                                break;
                                            case "int[]":
                                                signedAttributesToDisplay.Add(attribute.Order, "int[]");
                                                break;
                                            case "long[]":
                                                signedAttributesToDisplay.Add(attribute.Order, "long[]");
                                                break;
                                            case "java.math.BigInteger[]":
                                                signedAttributesToDisplay.Add(attribute.Order, "java.math.BigInteger[]");
                                                break;
                                            case "short[]":
                                                {
                                                    signedAttributesToDisplay.Add(attribute.Order, "short[]");
                                                }
                                                break;
                                        }
                                    }
                                }
                            }
                        }
                    }

                    // Keeps only signed orders that a .NET class also uses, so Java attributes
                    // alone do not trigger a rewrite.
                    if (typeInfo.PortableClassList != null && typeInfo.PortableClassList.Count > 0)
                    {
                        //get the optionalAttributes for both Java and dotNET 
                        PortableClassList = typeInfo.PortableClassList;
                        //Get the unsigned Attributes as well
                        signedAttributesToDisplay = GetNetAttribsOrderUsingJavaAttribType(PortableClassList, signedAttributesToDisplay);

                        foreach (Config.Dom.PortableClass portableClass in PortableClassList)
                        {
                            if (portableClass.PortableAttributes != null && portableClass.PortableAttributes.Length > 0)
                            {
                                foreach (var attrib in portableClass.PortableAttributes)
                                {
                                    // Reverses the escaping done by MakeXMLValidConfiguration, for
                                    // example "List&lt;int&gt;" becomes "List<int>".
                                    if (attrib.Name.Contains("&lt;"))
                                    {
                                        attrib.Name = attrib.Name.Replace("&lt;", "<");
                                        attrib.Name = attrib.Name.Replace("&gt;", ">");
                                    }
                                    // An unsigned code at an order shared with a Java signed union
                                    // entry becomes that Java name, so "unsigned16" at order "2"
                                    // with union "int" at "2" becomes "int".
                                    if (signedAttributesToDisplay.ContainsKey(attrib.Order))
                                    {
                                        switch (attrib.Type)
                                        {
                                            case "unsigned16":
                                                attrib.Type = signedAttributesToDisplay[attrib.Order]; break;
                                            case "unsigned32":
                                                attrib.Type = signedAttributesToDisplay[attrib.Order]; break;
                                            case "unsigned64":
                                                attrib.Type = signedAttributesToDisplay[attrib.Order]; break;
                                            case "unsignedbyte":
                                                attrib.Type = signedAttributesToDisplay[attrib.Order]; break;
                                            case "unsigned16[]":
                                                attrib.Type = signedAttributesToDisplay[attrib.Order]; break;
                                            case "unsigned32[]":
                                                attrib.Type = signedAttributesToDisplay[attrib.Order]; break;
                                            case "unsigned64[]":
                                                attrib.Type = signedAttributesToDisplay[attrib.Order]; break;
                                            case "unsignedbyte[]":
                                                {
                                                    attrib.Type = signedAttributesToDisplay[attrib.Order];
                                                }
                                                break;
                                        }

                                    }

                                    // For Java classes at an order whose union type is a .NET
                                    // unsigned type, the code is mapped to its Java name:
                                    // unsigned16 to int, unsigned32 to long, unsigned64 to
                                    // BigInteger and unsignedbyte to short.
                                    foreach (var typeInfoAttribute in typeAttributesList)
                                    {
                                        if (attrib.Type != null && typeInfoAttribute.Order == attrib.Order && unsignedAttributesToDisplay.ContainsKey(attrib.Order) && portableClass.Type == "java" && attrib.Order != "-1")
                                        {
                                            switch (attrib.Type)
                                            {
                                                case "unsigned16":
                                                    attrib.Type = "int";
                                                    break;
                                                case "unsigned32":
                                                    attrib.Type = "long";
                                                    break;
                                                case "unsigned64":
                                                    attrib.Type = "java.math.BigInteger";
                                                    break;
                                                case "unsignedbyte":
                                                    attrib.Type = "short";
                                                    break;
                                                case "unsigned16[]":
                                                    attrib.Type = "int[]";
                                                    break;
                                                case "unsigned32[]":
                                                    attrib.Type = "long[]";
                                                    break;
                                                case "unsigned64[]":
                                                    attrib.Type = "java.math.BigInteger[]";
                                                    break;
                                                case "unsignedbyte[]":
                                                    {
                                                        attrib.Type = "short[]";
                                                    }
                                                    break;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

        }
        /// <summary>
        /// Turns display form into storage form for one type. It escapes "&lt;" and "&gt;" in union
        /// and class attribute names and rewrites Java signed type names into unsigned codes where
        /// the union and the .NET classes call for it. Java attributes with order "-1" that already
        /// hold unsigned codes go back to the Java names.
        /// </summary>
        private void MakeXMLValidConfiguration(Type type)
        {
            if (type.PortableClassList != null && type.PortableClassList.Count > 0)
            {
                List<PortableClass> PortableClassList = type.PortableClassList;
                Dictionary<string, string> unsignedAttributesToDisplay = new Dictionary<string, string>();
                Dictionary<string, string> signedAttributesToDisplay = new Dictionary<string, string>();
                PortableAttribute[] typeAttributesList = null;
                //to avoid the MDV space attribute crash and wrong register at the backend for same MDV

                if (type.AttributeList != null && type.AttributeList.PortableAttributes != null && type.AttributeList.PortableAttributes.Length > 0)
                {
                    // Union names are escaped in place, so the type's own AttributeList is changed
                    // as well.
                    typeAttributesList = type.AttributeList.PortableAttributes;
                    foreach (var attribute in typeAttributesList)
                    {
                        if (attribute.Name.Contains("<"))
                        {
                            attribute.Name = attribute.Name.Replace("<", "&lt;");
                            attribute.Name = attribute.Name.Replace(">", "&gt;");
                        }

                        if (attribute.Type != null)
                        {
                            // Unlike the display pass, a union "short" is recorded as
                            // "unsignedbyte", so a Java short lines up with a .NET byte.
                            if (attribute.Type.Contains("System.UInt64") || attribute.Type.Contains("System.UInt16") || attribute.Type.Contains("System.UInt32") || attribute.Type.Contains("short") || attribute.Type.Contains("System.Byte"))
                            {
                                if (attribute.Order != "-1")
                                {
                                    switch (attribute.Type)
                                    {
                                        case "System.UInt64":
                                            unsignedAttributesToDisplay.Add(attribute.Order, "unsigned64");
                                            break;
                                        case "System.UInt32":
                                            unsignedAttributesToDisplay.Add(attribute.Order, "unsigned32");
                                            break;
                                        case "System.UInt16":
                                            unsignedAttributesToDisplay.Add(attribute.Order, "unsigned16");
                                            break;
                                        case "short":
                                            unsignedAttributesToDisplay.Add(attribute.Order, "unsignedbyte");
                                            break;
                                        case "System.Byte":
                                            unsignedAttributesToDisplay.Add(attribute.Order, "unsignedbyte");
                                            break;
                                        case "System.UInt64[]":
                                            unsignedAttributesToDisplay.Add(attribute.Order, "unsigned64[]");
                                            break;
                                        case "System.UInt32[]":
                                            unsignedAttributesToDisplay.Add(attribute.Order, "unsigned32[]");
                                            break;
                                        case "System.UInt16[]":
                                            unsignedAttributesToDisplay.Add(attribute.Order, "unsigned16[]");
                                            break;
                                        case "short[]":
                                            {
                                                unsignedAttributesToDisplay.Add(attribute.Order, "unsignedbyte[]");
                                            }
                                            break;
                                        case "System.Byte[]":
                                            {
                                                unsignedAttributesToDisplay.Add(attribute.Order, "unsignedbyte[]");
                                            }
                                            break;
                                    }
                                }
                            }
                        }


                        if (attribute.Type != null)
                        {
                            // Maps each Java signed union type to the code of the matching .NET
                            // unsigned width, for example "long" to "unsigned32" and "short[]" to
                            // "unsignedbyte[]".
                            if (attribute.Type.Contains("int") || attribute.Type.Contains("long") || attribute.Type.Contains("java.math.BigInteger") || attribute.Type.Contains("short"))
                            {
                                if (attribute.Order != "-1") //type id left -1 for additional attributes
                                {
                                    switch (attribute.Type)
                                    {
                                        case "int":
                                            signedAttributesToDisplay.Add(attribute.Order, "unsigned16");
                                            break;
                                        case "long":
                                            signedAttributesToDisplay.Add(attribute.Order, "unsigned32");
                                            break;
                                        case "java.math.BigInteger":
                                            signedAttributesToDisplay.Add(attribute.Order, "unsigned64");
                                            break;
                                        case "short":
                                            signedAttributesToDisplay.Add(attribute.Order, "unsignedbyte");
                                            break;
                                        case "int[]":
                                            signedAttributesToDisplay.Add(attribute.Order, "unsigned16[]");
                                            break;
                                        case "long[]":
                                            signedAttributesToDisplay.Add(attribute.Order, "unsigned32[]");
                                            break;
                                        case "java.math.BigInteger[]":
                                            signedAttributesToDisplay.Add(attribute.Order, "unsigned64[]");
                                            break;
                                        case "short[]":
                                            {
                                                signedAttributesToDisplay.Add(attribute.Order, "unsignedbyte[]");
                                            }
                                            break;
                                    }
                                }
                            }
                        }
                    }
                }

                //Get the unsigned Attributes as well
                signedAttributesToDisplay = GetNetAttribsOrderUsingJavaAttribType(PortableClassList, signedAttributesToDisplay);
                // The signed map now holds only orders that a .NET class uses, and only those
                // orders are rewritten below.
                foreach (Config.Dom.PortableClass portableClass in PortableClassList)
                {
                    if (portableClass.PortableAttributes != null && portableClass.PortableAttributes.Length > 0)
                    {
                        foreach (Config.Dom.PortableAttribute attrib in portableClass.PortableAttributes)
                        {
                            if (attrib.Name.Contains("<"))
                            {
                                attrib.Name = attrib.Name.Replace("<", "&lt;");
                                attrib.Name = attrib.Name.Replace(">", "&gt;");
                            }
                            // Any class attribute at such an order that still has a Java signed
                            // name takes the unsigned code, so "int" at order "2" becomes
                            // "unsigned16".
                            if (signedAttributesToDisplay.ContainsKey(attrib.Order))
                            {
                                switch (attrib.Type)
                                {
                                    case "int":
                                        attrib.Type = signedAttributesToDisplay[attrib.Order];
                                        break;
                                    case "long":
                                        attrib.Type = signedAttributesToDisplay[attrib.Order];
                                        break;
                                    case "java.math.BigInteger":
                                        attrib.Type = signedAttributesToDisplay[attrib.Order];
                                        break;
                                    case "short":
                                        attrib.Type = signedAttributesToDisplay[attrib.Order];
                                        break;
                                    case "int[]":
                                        attrib.Type = signedAttributesToDisplay[attrib.Order];
                                        break;
                                    case "long[]":
                                        attrib.Type = signedAttributesToDisplay[attrib.Order];
                                        break;
                                    case "java.math.BigInteger[]":
                                        attrib.Type = signedAttributesToDisplay[attrib.Order];
                                        break;
                                    case "short[]":
                                        {
                                            attrib.Type = signedAttributesToDisplay[attrib.Order];
                                        }
                                        break;
                                }
                            }
                            // Each class attribute is compared against every union entry. The
                            // first branch applies to Java attributes whose order matches a union
                            // entry holding a .NET unsigned type; every non-matching entry runs
                            // the else branch.
                            foreach (var pAtrribute in typeAttributesList)
                            {
                                if (attrib.Order == pAtrribute.Order && unsignedAttributesToDisplay.ContainsKey(attrib.Order) && portableClass.Type == "java" && attrib.Order != "-1")
                                {
                                    switch (attrib.Type)
                                    {
                                        case "int":
                                            attrib.Type = unsignedAttributesToDisplay[pAtrribute.Order];
                                            break;
                                        case "long":
                                            attrib.Type = unsignedAttributesToDisplay[pAtrribute.Order];
                                            break;
                                        case "java.math.BigInteger":
                                            attrib.Type = unsignedAttributesToDisplay[pAtrribute.Order];
                                            break;
                                        case "short":
                                            {
                                                // A Java short is only turned into "unsignedbyte"
                                                // when the union entry is a .NET byte, not when it
                                                // is the Java short itself.
                                                if (pAtrribute.Type == "System.Byte")
                                                {
                                                    attrib.Type = unsignedAttributesToDisplay[pAtrribute.Order];
                                                }
                                            }
                                            break;
                                        case "int[]":
                                            attrib.Type = unsignedAttributesToDisplay[pAtrribute.Order];
                                            break;
                                        case "long[]":
                                            attrib.Type = unsignedAttributesToDisplay[pAtrribute.Order];
                                            break;
                                        case "java.math.BigInteger[]":
                                            attrib.Type = unsignedAttributesToDisplay[pAtrribute.Order];
                                            break;
                                        case "short[]":
                                            {
                                                if (pAtrribute.Type == "System.Byte[]")
                                                {
                                                    attrib.Type = unsignedAttributesToDisplay[pAtrribute.Order];
                                                }
                                            }
                                            break;

                                    }

                                }
                                else
                                {
                                    if (attrib.Type != null)
                                    {
                                        if (attrib.Type.Contains("unsigned16") || attrib.Type.Contains("unsigned32") || attrib.Type.Contains("unsigned64") || attrib.Type.Contains("unsignedbyte"))
                                        {
                                            // Additional Java attributes, with order "-1", that
                                            // carry an unsigned code go back to their Java signed
                                            // name.
                                            if (portableClass.Type == "java" && attrib.Order == "-1")
                                            {
                                                switch (attrib.Type)
                                                {
                                                    case "unsigned16":
                                                        attrib.Type = "int";
                                                        break;
                                                    case "unsigned32":
                                                        attrib.Type = "long";
                                                        break;
                                                    case "unsigned64":
                                                        attrib.Type = "java.math.BigInteger";
                                                        break;
                                                    case "unsignedbyte":
                                                        attrib.Type = "short";
                                                        break;
                                                    case "unsigned16[]":
                                                        attrib.Type = "int[]";
                                                        break;
                                                    case "unsigned32[]":
                                                        attrib.Type = "long[]";
                                                        break;
                                                    case "unsigned64[]":
                                                        attrib.Type = "java.math.BigInteger[]";
                                                        break;
                                                    case "unsignedbyte[]":
                                                        {
                                                            attrib.Type = "short[]";
                                                        }
                                                        break;
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Builds "name:version:language", for example "com.acme.Order:1.2:java". The split helpers
        /// below rely on names and versions containing no ':'.
        /// </summary>
        private string GetUniqueKey(string className, string version, string classType)
        {
            return className + ":" + version + ":" + classType;
        }
        private string GetLanguageContext(string uniqueKey)
        {
            // Third segment of a unique key, "java" or "net"; a key with fewer than three segments
            // throws IndexOutOfRangeException.
            string[] split = uniqueKey.Split(':');
            return split[2];
        }
        private string GetTypeVersion(string uniqueKey)
        {
            // Second segment, the version, which is "" for .NET assemblies without a file version.
            string[] split = uniqueKey.Split(':');
            return split[1];
        }
        /*
         * Method to create a dummy tree for the web manager, so that we don't have to write the parsing logic again
         */
        internal List<TreeObject> CreateDummyTree()
        {
            //creating a dummy parent root for parsing the structure
            TreeObject rootTreeObject = new TreeObject
            {
                text = RootNodeText,
                state = new State
                {
                    loaded = true,
                    opened = true
                }
            };
            // Returns a one-root list shaped like GetTreeFromPortableTypes output, so
            // GetSelectedTreeObject and DisplayShareObjects can work on it without any stored
            // types.
            return new List<TreeObject>()
            {
                rootTreeObject
            };
        }


        /*
         * Method to order the attributes, get all the .net attributes we need to arrange, including inherited members
         * since we won't get the basic attributes, we need to use the base type
         */
        private FieldDef[] GetDotnetAttribs(TypeInfo ti)
        {
            // Starts with the type's own fields, then adds each base type's fields in order up the
            // chain.
            TypeDef actualType = ti.ActualType;

            List<FieldDef> fieldsList = new List<FieldDef>();
            fieldsList.AddRange(actualType.GetFields());

            TypeDef baseTypeInfo = actualType;

            // The loop ends at the first base whose FullName is System.Object, so Object's fields
            // are never included.
            while (true)
            {
                baseTypeInfo = baseTypeInfo.BaseType;

                //keep getting the base types until we reach the end of the line, to get the inheritance attributes
                if (baseTypeInfo.FullName == typeof(Object).FullName)
                {
                    break;
                }
                fieldsList.AddRange(baseTypeInfo.GetFields());
            }

            return fieldsList.ToArray();
        }

        /// <summary>
        /// Sorts the picked keys into accepted classes and two rejection strings. Java keys missing
        /// from JavaTypes are ignored. Names of classes without fields go into hasAttributes, and
        /// names of generic .NET classes into strGenericType; both are joined without a separator,
        /// so "A" and "B" give "AB".
        /// </summary>
        public List<PortableClassObject> AddPortableClasses(Dictionary<string, string> keyValuePair, out string strGenericType, out string hasAttributes)
        {
            //create a list of the classes names and assembly names
            List<PortableClassObject> listOfClasses = new List<PortableClassObject>();

            strGenericType = "";
            hasAttributes = "";

            foreach (var item in keyValuePair)
            {
                string uniqueKey = item.Key;
                string typeName = item.Value;

                // The language segment of the key decides the branch, so any value other than
                // "java" is treated as .NET.
                if (GetLanguageContext(uniqueKey) == JAVA_TEXT)
                {
                    if (JavaTypes.ContainsKey(uniqueKey))
                    {
                        // A Java class with no fields is reported through hasAttributes and
                        // skipped.
                        if (!HasAttributes(uniqueKey))
                        {
                            hasAttributes += typeName;
                            continue;
                        }

                        //adding the point user has selected.
                        //this list will be iterated to update the changes in the browse file
                        if (classFields.ContainsKey(uniqueKey))
                        {
                            // For Java this copy happens before the support check, so a class
                            // rejected by IsSupportType still lands in selectedClassesWithFields.
                            selectedClassesWithFields[uniqueKey] = classFields[uniqueKey];
                        }

                        // A Java class passes if at least one field has a supported type;
                        // otherwise it is skipped silently.
                        if (!IsSupportType(uniqueKey))
                        {
                            continue;
                        }

                        // The Java class name comes from the dictionary value, not from the key.
                        listOfClasses.Add(new PortableClassObject() { classname = typeName, classtype = JAVA_TEXT, version = GetTypeVersion(uniqueKey) });
                    }
                }
                else
                {
                    uniqueKey = item.Key;
                    if (DotNetTypes.ContainsKey(uniqueKey))
                    {
                        TypeInfo actualDef = DotNetTypes[uniqueKey];
                        TypeDef typeDef = actualDef.ActualType;

                        // A .NET class with no fields is reported through hasAttributes.
                        if (!HasAttributes(typeDef))
                        {
                            hasAttributes += actualDef.TypeName;
                            continue;
                        }

                        // A class counts as generic if it or any of its base types is generic.
                        if (IsGenericType(actualDef))
                        {
                            strGenericType += actualDef.TypeName;
                            continue;
                        }

                        // The .NET class name comes from the stored TypeInfo, and the version from
                        // the key.
                        listOfClasses.Add(new PortableClassObject() { classname = actualDef.TypeName, classtype = NET_TEXT, version = GetTypeVersion(uniqueKey) });

                        //adding the point user has selected.
                        //this list will be iterated to update the changes in the browse file
                        if (classFields.ContainsKey(uniqueKey))
                        {
                            selectedClassesWithFields[uniqueKey] = classFields[uniqueKey];
                        }
                    }
                }
            }
            return listOfClasses;
        }

        /// <summary>
        /// True if any field of the Java class has a type that IsSupportedDataType accepts. The key
        /// must be in JavaTypes, or the lookup throws KeyNotFoundException.
        /// </summary>
        public bool IsSupportType(string uniqueKey)
        {
            bool result = false;
            List<Fields> list = JavaTypes[uniqueKey];

            for (int indx = 0, count = list.Count; indx < count; indx++)
            {
                string fieldType = list[indx].Type;
                if (IsSupportedDataType(fieldType))
                {
                    result = true;
                    break;
                }
            }
            return result;
        }

        /// <summary>
        /// Exact, case-sensitive match against a fixed set of type names; array types such as
        /// "int[]" are not accepted.
        /// </summary>
        private bool IsSupportedDataType(string strJavaDataType)
        {
            bool result = false;
            switch (strJavaDataType)
            {
                case "java.lang.String":
                    result = true;
                    break;
                case "int":
                    result = true;
                    break;
                case "long":
                    result = true;
                    break;
                case "System.UInt64":
                    result = true;
                    break;
                case "float":
                    result = true;
                    break;
                case "double":
                    result = true;
                    break;
                case "short":
                    result = true;
                    break;
                case "byte":
                    result = true;
                    break;
                case "char":
                    result = true;
                    break;
                case "boolean":
                    result = true;
                    break;
                case "java.util.Date":
                    result = true;
                    break;
                default:
                    result = false;
                    break;
            }
            return result;
        }
        /// <summary>
        /// True when the Java class has at least one field; the key must exist in JavaTypes.
        /// </summary>
        private bool HasAttributes(string uniqueKey)
        {
            return JavaTypes[uniqueKey].Count > 0;
        }
        /// <summary>
        /// True when GetFields on the type returns at least one field.
        /// </summary>
        private bool HasAttributes(TypeDef typeDef)
        {
            FieldDef[] list = typeDef.GetFields();
            if (list.Length > 0)
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Walks the type and its base types and returns true at the first generic one; false when
        /// none is generic or ActualType is null.
        /// </summary>
        private bool IsGenericType(TypeInfo typeInfo)
        {
            bool isGenericType = false;
            TypeDef typedef = typeInfo.ActualType;
            if (typedef != null)
            {
                do
                {
                    if (typedef.IsGenericType)
                    {
                        return typedef.IsGenericType;
                    }
                    typedef = typedef.BaseType;
                } while (typedef != null);
            }
            return isGenericType;
        }
        /// <summary>
        /// Reads the AssemblyFileVersionAttribute value from the type; when it is absent, the empty
        /// result becomes the middle part of the unique key.
        /// </summary>
        private string GetAssemblyVersion(TypeInfo typeInfo)
        {
            string version = String.Empty;
            string versionAtt = (typeof(AssemblyFileVersionAttribute)).FullName;
            object att = typeInfo.ActualType.GetCustomAttributeValue(versionAtt);
            if (att != null)
            {
                version = att.ToString();
            }
            return version;
        }

        /// <summary>
        /// Returns the root itself if it is marked selected, otherwise the first selected group
        /// directly beneath a top-level node, or null when none is selected. Nodes whose text
        /// equals RootNodeText must have a non-null state.
        /// </summary>
        public TreeObjectPortableType GetSelectedTreeObject(List<TreeObjectPortableType> alreadyList)
        {
            TreeObjectPortableType treeObject = null;

            foreach (var tempOjbect in alreadyList)
            {
                // A root that is not selected falls through to a search of its children.
                if (tempOjbect.text == RootNodeText && tempOjbect.state.selected)
                {
                    treeObject = tempOjbect;
                    break;
                }
                else
                {
                    // Only one level is searched; class nodes under a group are never returned.
                    if (GetSelectedItem(tempOjbect.children, out treeObject))
                    {
                        break;
                    }
                }
            }
            return treeObject;
        }

        /// <summary>
        /// Finds the first direct child that is a group node marked selected; it needs state on
        /// every child whose data is a group.
        /// </summary>
        private bool GetSelectedItem(List<TreeObjectPortableType> alreadyList, out TreeObjectPortableType treeObject)
        {
            treeObject = null;

            //Looking for the selected group in the already added list
            foreach (var obj in alreadyList)
            {
                // Children with null data or a different Type marker are passed over.
                if (obj.data != null && obj.data.Type == PortableClassGroupName && obj.state.selected)
                {
                    treeObject = obj;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Takes the value of the first listed manifest key present, for example "2.1" from
        /// Implementation-Version when Specification-Version is absent.
        /// </summary>
        private string GetJarVersion(Hashtable htVersion)
        {
            string version = string.Empty;

            foreach (var attr in JAR_VERSIONS)
            {
                // The loop stops at the first present key even if its value is empty, so an empty
                // Specification-Version yields "0.0" although Implementation-Version may hold
                // "2.1".
                if (htVersion.ContainsKey(attr))
                {
                    version = (string)htVersion[attr];
                    break;
                }
            }

            return string.IsNullOrEmpty(version) ? DEFAULT_JAR_VERSION : version;
        }
    }
}
