using System;
using System.Collections;
namespace Alachisoft.NCache.Common.AssemblyBrowser
{
    public class AssemblyInfo
    {
        Hashtable _types = new Hashtable();

        public AssemblyInfo(string assemblyName)
        {
        }
        #region	/                 --- Properties ---           /
        /// <summary>
        /// Returns the name of the assembly
        /// </summary>
        public string Name
        {
            get
            {
                string fullName = FullName;
                string[] assemblyInfo = fullName.Split(',');
                string assemblyName = null;
                if (assemblyInfo != null && assemblyInfo.Length > 0)
                    assemblyName = assemblyInfo[0];
                return assemblyName;
            }
        }

        /// <summary>
        /// Gets the full assembly name with version and other information.
        /// </summary>
        public string FullName { get; }

        /// <summary>
        /// Returns all the types available in the assembly
        /// </summary>
        public ICollection Types
        {
            get { return _types.Values; }
        }

        /// <summary>
        /// Returns the names of all the types available in the assembly
        /// </summary>
        public string[] TypeNames
        {
            get
            {
                string[] names = null;

                if (_types.Count > 0)
                {
                    names = new string[_types.Count];
                    _types.Keys.CopyTo(names, 0);
                }

                return names;
            }
        }
        #endregion

        #region	/               --- Public Methods ---        /
        /// <summary>
        /// Get the type by its name
        /// </summary>
        /// <param name="name">The full type name</param>
        /// <returns>TypeDef if existed in the collection</returns>
        public TypeDef GetType(string name)
        {
            if (_types.Contains(name))
                return ((Common.AssemblyBrowser.TypeInfo)_types[name]).ActualType;
            return null;
        }

        public TypeInfo GetTypeInfo(string name)
        {
            if (_types.Contains(name))
                return (Common.AssemblyBrowser.TypeInfo)_types[name];
            return null;
        }

        /// <summary>
        /// Check either the assembly contains the specified type or not.
        /// </summary>
        /// <param name="name">The full type name.</param>
        public bool ContainsType(string name)
        {
            return _types.Contains(name);
        }

        /// <summary>
        /// Add type in the assembly. No duplicate type will be added.
        /// </summary>
        public void AddType(TypeInfo type)
        {
            if (!_types.Contains(type.TypeName))
            {

                _types.Add(type.TypeName, type);
            }
        }

        /// <summary>
        /// Removes the type from the assembly.
        /// </summary>
        /// <param name="type">The <see cref="TypeInfo"/> object of the type.</param>
        public void RemoveType(TypeInfo type)
        {
            _types.Remove(type.TypeName);
        }

        /// <summary>
        /// Removes the type from the assembly.
        /// </summary>
        /// <param name="typeFullName">The fullname of the type.</param>
        public void RemoveType(string typeFullName)
        {
            if (typeFullName != null)
                _types.Remove(typeFullName.Replace("+", "."));
        }

        /// <summary>
        /// Clears the AssemblyInfo object of all types contained in it.
        /// </summary>
        public void Clear()
        {
            _types.Clear();
        }
        #endregion
    }
}
