/*
 * Builds `CompactClass` descriptions of the closed generic types that a user-supplied
 * `IGenericTypeProvider` reports, and merges JSON type trees for display.
 * `GetGenericTypeHandlerClass` is the entry point. It loads the assembly `fileName` from the
 * per-config folder under the temp webmanager directory, instantiates `classname` as the provider
 * and takes its `GetGenericTypes` list. Each generic type becomes one `CompactClass` through the
 * recursive `GetGenericArgsType`. `ShuffleGenerics` then folds closures of the same generic
 * definition into one entry, with one numbered argument list per closure. `GetGenericTypeTree`
 * works separately on two serialized trees and needs no assembly.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Alachisoft.NCache.Runtime.GenericTypesProvider;
using Alachisoft.NCache.Config.Dom;
using System.Reflection;
using Alachisoft.NCache.PremiseProvider.Model;
using Alachisoft.NCache.Common.AssemblyBrowser;
using Alachisoft.NCache.Runtime.Caching;

using System.Linq;
using System.IO;
using Newtonsoft.Json;
using TypeInfo = Alachisoft.NCache.Common.AssemblyBrowser.TypeInfo;
using Type = System.Type;

namespace Alachisoft.NCache.PremiseProvider.Utility
{
    public class GenericProvderHandler
    {
        /// <summary>
        /// Name of the subfolder of the system temp directory under which per-config folders
        /// holding uploaded assemblies are looked up.
        /// </summary>
        public const string TempManagerFolder = "webmanager";
        const string EmptyArray = @"[]";

        #region	API Defined Constants
        //Constants
        const string GEN_ARG_TYPE = @"Parameters Type : ";
        #endregion
 
        /// <summary>
        /// Construtor.
        /// </summary>
        public GenericProvderHandler()
        {
        }
    
        /// <summary>
        /// Returns null when the provider returns no type array. Otherwise it returns one merged
        /// entry per distinct generic definition. Loading and instantiation errors propagate to the
        /// caller.
        /// </summary>
        public CompactClass[] GetGenericTypeHandlerClass(string classname, string fileName, string configId)
        {
            Type[] _genclasses = null;
            IGenericTypeProvider _gencls = null;
            CompactClass[] genCmptCls = null;
            try
            {
                _genclasses = GetGenericProviderClasses(classname, fileName, configId, out _gencls);
            }
            catch (Exception e)
            {
                throw e;
            }

            // Only a non-null type list is converted and merged. Non-generic and null entries in
            // it are dropped by `GetCompactClasses`.
            if (_genclasses != null)
            {
                genCmptCls = GetCompactClasses(_genclasses, _gencls);

                if (genCmptCls != null)
                {
                    genCmptCls = ShuffleGenerics(genCmptCls);
                }
            }
            return genCmptCls;
        }
        /// <summary>
        /// Gets all the generic classes defined within the assembly file
        /// </summary>
        /// <param name="classname">the generic type provider class</param>
        /// <param name="fileName">the assembly name</param>
        /// <returns> list of all the generic classes defined within the assembly</returns>
        private Type[] GetGenericProviderClasses(string classname, string fileName, string configId, out IGenericTypeProvider genProvider)
        {
            Type[] _genTypes = null;
            IGenericTypeProvider _genTypeProvider = null;
            Assembly _asm = null;
            // Both path parts are confined with `GetPathInsideFolder`, so a `configId` or
            // `fileName` containing ".." or an absolute path outside the folder raises
            // `ArgumentException` before any load.
            string configFolder = GetPathInsideFolder(System.IO.Path.Combine(System.IO.Path.GetTempPath(), TempManagerFolder), configId);
            string assemblyPath = GetPathInsideFolder(configFolder, fileName);

            try
            {
                // A load failure is rethrown as a plain Exception whose message names the path and
                // the original error.
                _asm = Assembly.LoadFrom(assemblyPath);
            }
            catch (Exception ex)
            {
                throw new Exception(string.Format("Could not load assembly " + assemblyPath + ". Error {0}", ex.Message));
            }
            
            // `Assembly.CreateInstance` returns null when no type of that name exists, which leads
            // to the "Unable to instantiate" exception below. A type that does not implement
            // `IGenericTypeProvider` fails at the cast instead.
            if (_asm != null)
                _genTypeProvider = (IGenericTypeProvider)_asm.CreateInstance(classname);
            // The out value is assigned before the null check, but a null provider throws, so a
            // normal return always carries a non-null provider.
            genProvider = _genTypeProvider;

            if (_genTypeProvider == null)
            {
                throw new Exception("Unable to instantiate " + classname);
            }

            try
            {
                // On `FileNotFoundException` the assembly is loaded again with `LoadFile` from its
                // own location and `GetGenericTypes` is retried once. A second failure, or any
                // other exception, propagates unchanged.
                _genTypes = _genTypeProvider.GetGenericTypes();
            }
            catch (FileNotFoundException)
            {
                Assembly.LoadFile(_asm.Location);
                _genTypes = _genTypeProvider.GetGenericTypes();
            }
            catch (Exception)
            {
                throw;
            }
            return _genTypes;
        }

        /// <summary>
        /// Resolves `relativePath` against `baseFolder` and returns it only if it stays inside.
        /// Trailing separators are trimmed, so "base/" equals "base". The separator in the prefix
        /// test stops a sibling such as "/tmp/webmanagerX" from matching "/tmp/webmanager". For
        /// example, "/tmp/webmanager" with "c1" gives "/tmp/webmanager/c1", while "../x" gives
        /// "/tmp/x" and throws. The ordinal comparison is case-sensitive.
        /// </summary>
        private static string GetPathInsideFolder(string baseFolder, string relativePath)
        {
            string basePath = System.IO.Path.TrimEndingDirectorySeparator(System.IO.Path.GetFullPath(baseFolder));
            string fullPath = System.IO.Path.TrimEndingDirectorySeparator(System.IO.Path.GetFullPath(System.IO.Path.Combine(basePath, relativePath)));
            if (!string.Equals(fullPath, basePath, StringComparison.Ordinal) &&
                !fullPath.StartsWith(basePath + System.IO.Path.DirectorySeparatorChar, StringComparison.Ordinal))
            {
                throw new ArgumentException("Path " + relativePath + " is outside of folder " + basePath + ".");
            }
            return fullPath;
        }

        /// <summary>
        /// The array is sized with the same non-null, generic filter used in the loop, so every
        /// slot is filled and the index never passes the end. For example, [`List&lt;int&gt;`,
        /// string, null, `Dictionary&lt;string,int&gt;`] gives two entries.
        /// </summary>
        private CompactClass[] GetCompactClasses(Type[] genTypes,IGenericTypeProvider genProvider)
        {
            if(genTypes != null)
            {
                CompactClass[] cmptSelectedClasses = null;
                cmptSelectedClasses = new CompactClass[this.GetGenericCount(genTypes)];
                int i = 0;
                foreach (Type t in genTypes)
                {

                    if (t != null && t.IsGenericType)
                    {
                        // Top-level types are built with `checkField` true and the provider, so
                        // their non-serializable fields are collected.
                        cmptSelectedClasses[i++] = this.GetGenericArgsType(t, true, genProvider);
                    }
                }
                return cmptSelectedClasses;
            }
            return null;
        }

        /// <summary>
        /// Entries are keyed by `Name`, which is the generic definition's full name. The first
        /// entry for a name is kept and each later one adds its argument list to it. For example,
        /// `List&lt;int&gt;` and `List&lt;string&gt;` both use "System.Collections.Generic.List`1"
        /// and become one entry with argument lists "1" and "2". Hashtable does not keep insertion
        /// order, so the output order is unspecified.
        /// </summary>
        private CompactClass[] ShuffleGenerics(CompactClass[] cmptSelectedClasses)
        {
            Hashtable _selectedGenericClasses = new Hashtable();

            foreach (CompactClass compactClass in cmptSelectedClasses)
            {
                if (!_selectedGenericClasses.Contains(compactClass.Name))
                {
                    _selectedGenericClasses.Add(compactClass.Name, compactClass);
                }
                else
                {
                    CompactClass cmptCls = (_selectedGenericClasses[compactClass.Name] as CompactClass);
                    this.MergGenericHandlerClasses(cmptCls, compactClass);
                }
            }
            cmptSelectedClasses = new CompactClass[_selectedGenericClasses.Count];
            _selectedGenericClasses.Values.CopyTo(cmptSelectedClasses, 0);
            return cmptSelectedClasses;
        }

        private int GetGenericCount(Type[] genTypes)
        {
            int count = 0;
            foreach (Type t in genTypes)
            {
                if (t != null && t.IsGenericType)
                {
                    count++;
                }
            }
            return count;
        }

        /// <summary>
        /// Only the first argument list of `cls` is taken. `GetGenericArgsType` always builds
        /// exactly one, with ID "1". It is renumbered to the existing count plus one, so a class
        /// holding one list gets the new list as "2". The ID is changed on the incoming object
        /// itself.
        /// </summary>
        private void MergGenericHandlerClasses(CompactClass existingCmptCls, CompactClass cls)
        {
            GenericArgumentType newGenHandler = cls.GenericArgumentTypeList[0];
            int ID = existingCmptCls.GenericArgumentTypeList.Count + 1;
            newGenHandler.ID = ID.ToString();
            existingCmptCls.GenericArgumentTypeList.Add(newGenHandler);
        }
        /// <summary>
        /// Returns the dom structure for the generic types.
        /// </summary>
        /// <param name="genType">Type info</param>
        /// <returns>dom structure</returns>
        private CompactClass GetGenericArgsType(Type genType, bool checkField, IGenericTypeProvider genProvider = null)
        {
            Type[] argsType = genType.GetGenericArguments();
            Type genericTypeDef = genType.GetGenericTypeDefinition();
            TypeDef typeDef = new TypeDef(genericTypeDef);
            TypeInfo typeInfo = new TypeInfo(typeDef);

            CompactClass compactClass = new CompactClass()
            {
                ID = Convert.ToString(1),
                Name = genericTypeDef.FullName,
                Assembly = genericTypeDef.Assembly.FullName,
                Type = "net",
                IsGeneric = genericTypeDef.IsGenericType,
            };
            if (compactClass.IsGeneric)
                compactClass.NumberOfArgs = genType.GetGenericArguments().Length.ToString();
            else
                compactClass.NumberOfArgs = string.Empty ;

            // Field checks happen only at the top level. Recursive calls pass false and no
            // provider. Public and non-public instance fields for which the provider's
            // `CheckIfSerializable` returns false are listed as `NonCompactFields`.
            if (genProvider != null && checkField == true)
            {
                var flags = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public;

                FieldInfo[] fes = genericTypeDef.GetFields(flags);
                List<Attrib> fListAttribs = new List<Attrib>();

                foreach (FieldInfo fi in fes)
                {
                    if(!genProvider.CheckIfSerializable(genericTypeDef, fi))
                    {
                        Attrib fldAttrib = new Attrib()
                        {
                            ID = fi.Name,
                            Name = fi.Name,
                            Type = fi.FieldType.ToString(),
                        };
                        fListAttribs.Add(fldAttrib);
                    }
                }
                compactClass.NonCompactFields = fListAttribs.ToArray();
            }

            // Creates the list if the `CompactClass` initializer left it null, so the `Add` below
            // cannot fail on a null list.
            if (compactClass.GenericArgumentTypeList == null)
                compactClass.GenericArgumentTypeList = new List<GenericArgumentType>();

            GenericArgumentType genHandler = new GenericArgumentType()
            {
                ID = "1"
            };

            foreach (Type type in argsType)
            {
                TypeDef tDef = new TypeDef(genericTypeDef);
                TypeInfo typeInfo1 = new TypeInfo(typeDef);

                if (genHandler.GenericArgsCompactTypeList == null)
                    genHandler.GenericArgsCompactTypeList = new List<CompactClass>();

                // A generic argument recurses without field checks, so nested closures become full
                // `CompactClass` entries with their own argument lists. A non-generic argument
                // becomes a leaf entry with an empty `NumberOfArgs`.
                if (type.IsGenericType)
                {
                    genHandler.GenericArgsCompactTypeList.Add(this.GetGenericArgsType(type, false));
                }
                else
                {
                    CompactClass argumentClass = new CompactClass() { ID = Convert.ToString(1), Name = type.FullName, Assembly = type.Assembly.FullName, Type = "net", IsGeneric = type.IsGenericType };
                    if (argumentClass.IsGeneric)
                        argumentClass.NumberOfArgs = type.GetGenericArguments().Length.ToString();
                    else
                        argumentClass.NumberOfArgs = string.Empty;

                    genHandler.GenericArgsCompactTypeList.Add(argumentClass);
                }

            }
            compactClass.GenericArgumentTypeList.Add(genHandler);

            return compactClass;
        }


        /// <summary>
        /// Construct a CompactTreeNew using genreic tree user selected generic types
        /// </summary>
        /// <param name="existingTree"> User selected Normal Types</param>
        /// <param name="compactTypeADDTstringTree">User selected Generic type</param>
        /// <param name="displayTypes">User selected classes</param>
        /// <returns></returns>
        public List<TreeObject> GetGenericTypeTree(string existingTree, string compactTypeADDTstringTree, Dictionary<string,TypeInfo> displayTypes)
        {
            List<TreeObject> compactTypeADDTTree = JsonConvert.DeserializeObject<List<TreeObject>>(compactTypeADDTstringTree);

            List<TreeObject> existingCompactTypesTree = JsonConvert.DeserializeObject<List<TreeObject>>(existingTree);

            foreach (var existingAssemblyNode in existingCompactTypesTree)
            {
                //Adding Generic argType only in Assembly which are selected
                if (existingAssemblyNode.state.selected == true)
                {
                    //Generating genric arg type node
                    int jCount = existingAssemblyNode.children.Count + 1;
                    TreeObject child = new TreeObject() { text = GEN_ARG_TYPE + jCount.ToString() };
                    foreach (var ct in compactTypeADDTTree)
                    {
                        //Only Checked Node will be recognized as Type
                        if (ct.state.selected == true)
                        {
                            child.children.Add(ct);
                        }
                    }
                    existingAssemblyNode.children.Add(child);
                }

            }

            return existingCompactTypesTree;
        }


    }
}
