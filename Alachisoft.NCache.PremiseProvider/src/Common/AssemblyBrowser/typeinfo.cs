using Alachisoft.NCache.Common.Util;
using System.Collections;
using System.Reflection;

namespace Alachisoft.NCache.Common.AssemblyBrowser
{
    /// <summary>
    /// Registry entry for one type: its name and the attributes picked for it. Keys of the
    /// attribute table are attribute names, values are their type names.
    /// </summary>
    [System.Serializable]
    public class TypeInfo
    {
        public TypeInfo(TypeDef type)
        {
            ActualType = type;
            // Nested type names use "+" in reflection, so "Outer+Inner" is stored as
            // "Outer.Inner". Lookups and removals by name must use the dotted form.
            TypeName = type.FullName.Replace("+", ".");
        }

        // for JAVA/C++ types
        public TypeInfo(string typeFullName)
        {
            // No TypeDef exists for these types, so ActualType stays null.
            TypeName = typeFullName.Replace("+", ".");
        }

        #region	/                 --- Public fields ---           /

        /// <summary>
        /// Created once and never replaced, so the null checks below never fail for this class.
        /// </summary>
        public Hashtable SelectedAttributes_WithTypes { get; } = new Hashtable();

        #endregion

        #region	/                 --- Properties ---           /
        /// <summary>
        /// Returns the names of the selected attributes
        /// </summary>
        public string[] SelectedAttributes
        {
            get
            {
                // An empty table yields null, not an empty array; callers must check for null.
                if (SelectedAttributes_WithTypes != null && SelectedAttributes_WithTypes.Count > 0)
                {
                    string[] attributes = new string[SelectedAttributes_WithTypes.Count];
                    SelectedAttributes_WithTypes.Keys.CopyTo(attributes, 0);
                    return attributes;
                }
                return null;
            }
        }

        /// <summary>
        /// Gets the <see cref="TypeDef"/> object of this type.
        /// </summary>
        public TypeDef ActualType { get; }

        /// <summary>
        /// Gets the fullname of the type.
        /// </summary>
        public string TypeName { get; }

        /// <summary>
        /// returns specified attribute type as stated in type revealer
        /// </summary>
        /// <param name="attrib"></param>
        public string GetAttributeType(string attrib)
        {
            Hashtable attributes = SelectedAttributes_WithTypes;

            if (attributes != null)
            {
                // An unknown attribute yields null, since the Hashtable indexer returns null for a
                // missing key.
                return (string)attributes[attrib];
            }
            return null;
        }
        #endregion

        #region	/               --- Public Methods ---        /
        /// <summary>
        /// Add an attribute to the type.
        /// </summary>
        /// <param name="attrib">Attribute name</param>
        /// <param name="attribType">attribute type</param>

        public bool AddPublicAttribute(string attrib, string attribType)
        {
            Hashtable attributes = SelectedAttributes_WithTypes;

            // Duplicate names are rejected and the first type string is kept; false tells the
            // caller nothing was added.
            if (attributes != null && !attributes.Contains(attrib))
            {
                attributes.Add(attrib, attribType);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Remove an attribute from type.
        /// </summary>
        /// <param name="attrib">The attribute name.</param>
        public void RemovePublicAttribute(string attrib)
        {
            Hashtable attributes = SelectedAttributes_WithTypes;

            if (attributes != null && attributes.Contains(attrib))
            {
                attributes.Remove(attrib);
            }
        }
        #endregion
        public short TypHandle { get; set; }

        public LanguageContext LanguageContext { get; set; }
    }
}
