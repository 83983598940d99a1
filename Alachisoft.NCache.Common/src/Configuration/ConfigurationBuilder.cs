/*
 * Reads an XML file into objects, and writes objects back to XML, by reflection over their
 * attributed properties. A builder made from a file needs its root types registered with
 * RegisterRootConfigurationObject before ReadConfiguration. ReadConfiguration walks the document
 * and turns each matching element into an object through ReadObject. A builder made from objects
 * turns them into XML fragments with GetXmlString, which also needs their root types registered on
 * that builder. Dynamic section types sit in one static table shared by all builders and are
 * looked up by section name while reading.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Xml;

namespace Alachisoft.NCache.Common.Configuration
{
    /// <summary>
    /// Maps XML configuration to objects and back through the Configuration* attributes:
    /// <see cref="ConfigurationRootAttribute"/> names the root element of a registered type,
    /// <see cref="ConfigurationAttributeAttribute"/> binds a property to an XML attribute and
    /// <see cref="ConfigurationSectionAttribute"/> binds a property to child elements.
    /// </summary>
    public class ConfigurationBuilder
    {
        private readonly string _file;
        /// <summary>
        /// Maps root element name to type. Names compare ignoring case, so registering a second
        /// type under a name that differs only in case replaces the first.
        /// </summary>
        private readonly Dictionary<string, Type> _roots = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Shared by every builder and thread, which is why each access is wrapped in a lock.
        /// </summary>
        private static readonly Dictionary<string, Type> s_dynamicSections = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase);
        private object[] _configuration;

        /// <summary>Reads from a file with <see cref="ReadConfiguration"/>.</summary>
        public ConfigurationBuilder(string file)
        {
            _file = file;
        }

        /// <summary>Writes the given objects with <see cref="GetXmlString"/>.</summary>
        public ConfigurationBuilder(object[] configuration)
        {
            _configuration = configuration;
        }

        /// <summary>The objects read, or given; null when a read found no registered root element.</summary>
        public object[] Configuration => _configuration;

        /// <summary>
        /// Throws ArgumentException when the type lacks ConfigurationRoot. Registering a type under
        /// a name already present overwrites the earlier type.
        /// </summary>
        public void RegisterRootConfigurationObject(Type type)
        {
            var root = type.GetCustomAttribute<ConfigurationRootAttribute>();
            if (root == null)
                throw new ArgumentException("Type '" + type.FullName + "' has no ConfigurationRoot attribute.", nameof(type));
            _roots[root.RootSectionName] = type;
        }

        /// <summary>The type the objects of a <see cref="DynamicConfigurationSectionAttribute"/> section of that name are read as.</summary>
        public static void RegisterDynamicSection(string sectionName, Type type)
        {
            lock (s_dynamicSections) s_dynamicSections[sectionName] = type;
        }

        /// <summary>
        /// Loads the file and builds one object for every element, at any depth, whose name is a
        /// registered root.
        /// </summary>
        public void ReadConfiguration()
        {
            var document = new XmlDocument();
            document.Load(_file);

            var result = new List<object>();
            Collect(document.DocumentElement, result);
            _configuration = result.Count > 0 ? result.ToArray() : null;
        }

        /// <summary>
        /// A depth-first search. An element whose name matches a root, ignoring case, becomes one
        /// object, and its subtree is not searched any further. So a registered root nested inside
        /// another matching root is only reached through the outer object's sections.
        /// </summary>
        private void Collect(XmlElement element, List<object> result)
        {
            if (_roots.TryGetValue(element.Name, out Type type))
            {
                result.Add(ReadObject(element, type));
                return;
            }
            foreach (XmlNode child in element.ChildNodes)
            {
                if (child is XmlElement childElement) Collect(childElement, result);
            }
        }

        /// <summary>
        /// Creates the object through any parameterless constructor, public or not, then fills each
        /// writable property. An attribute-bound property is filled from its XML attribute, and a
        /// section-bound one from the child elements named for the section. Properties with neither
        /// binding, and absent optional attributes or sections, keep their constructor values.
        /// </summary>
        private static object ReadObject(XmlElement element, Type type)
        {
            object target = Activator.CreateInstance(type, true);
            foreach (PropertyInfo property in type.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                if (!property.CanWrite) continue;

                var attribute = property.GetCustomAttribute<ConfigurationAttributeAttribute>();
                if (attribute != null)
                {
                    XmlAttribute xmlAttribute = element.Attributes[attribute.AttributeName];
                    // A present attribute is trimmed, stripped of its AppendedText suffix and
                    // converted to the property type. An absent required attribute throws
                    // FormatException naming it.
                    if (xmlAttribute != null)
                        property.SetValue(target, ConvertValue(StripSuffix(xmlAttribute.Value, attribute.AppendedText), property.PropertyType));
                    else if (attribute.IsRequired)
                        throw new FormatException("Attribute '" + attribute.AttributeName + "' is required in <" + element.Name + ">.");
                    // A property bound as an attribute is never also read as a section.
                    continue;
                }

                var section = property.GetCustomAttribute<ConfigurationSectionAttribute>();
                if (section == null) continue;

                var children = new List<XmlElement>();
                foreach (XmlNode child in element.ChildNodes)
                {
                    // Section names match case-sensitively here, unlike the root lookup in
                    // Collect.
                    if (child is XmlElement childElement && childElement.Name == section.SectionName) children.Add(childElement);
                }
                if (children.Count == 0) continue;

                // An array gets one item per matching child, in document order. Any other property
                // type reads only the first matching child and ignores the rest.
                if (property.PropertyType.IsArray)
                {
                    Type itemType = property.PropertyType.GetElementType();
                    Array items = Array.CreateInstance(itemType, children.Count);
                    for (int i = 0; i < children.Count; i++) items.SetValue(ReadObject(children[i], itemType), i);
                    property.SetValue(target, items);
                }
                else
                {
                    Type sectionType = property.PropertyType;
                    // For a dynamic section, the registered type replaces the property type. When
                    // no type is registered, TryGetValue sets sectionType to null and the property
                    // stays unset.
                    if (section is DynamicConfigurationSectionAttribute)
                        lock (s_dynamicSections) s_dynamicSections.TryGetValue(section.SectionName, out sectionType);
                    if (sectionType != null) property.SetValue(target, ReadObject(children[0], sectionType));
                }
            }
            return target;
        }

        /// <summary>
        /// Example: " 512 MB " with suffix "mb" trims to "512 MB". It ends with "mb" ignoring case,
        /// so it becomes "512 ", and the final trim gives "512".
        /// </summary>
        private static string StripSuffix(string value, string suffix)
        {
            value = value.Trim();
            if (!string.IsNullOrEmpty(suffix) && value.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                value = value.Substring(0, value.Length - suffix.Length).Trim();
            return value;
        }

        /// <summary>
        /// Strings pass through untouched, and empty text for a nullable property gives null. Enums
        /// parse by name, ignoring case. Everything else goes through ChangeType with the invariant
        /// culture, so "1.5" reads as 1.5 whatever the machine's locale. Empty text for a
        /// non-nullable number throws FormatException.
        /// </summary>
        private static object ConvertValue(string text, Type type)
        {
            Type target = Nullable.GetUnderlyingType(type) ?? type;
            if (target == typeof(string)) return text;
            if (text.Length == 0 && target != type) return null;
            if (target.IsEnum) return System.Enum.Parse(target, text, true);
            return System.Convert.ChangeType(text, target, CultureInfo.InvariantCulture);
        }

        /// <summary>The configuration objects as XML, one root element after another.</summary>
        public string GetXmlString()
        {
            var builder = new StringBuilder();
            // Fragment conformance lets several root elements sit side by side without a wrapping
            // element. No XML declaration is written.
            var settings = new XmlWriterSettings { Indent = true, OmitXmlDeclaration = true, ConformanceLevel = ConformanceLevel.Fragment };
            using (XmlWriter writer = XmlWriter.Create(builder, settings))
            {
                // A null configuration array writes nothing, and null entries are skipped.
                foreach (object configuration in _configuration ?? new object[0])
                {
                    if (configuration == null) continue;
                    var root = configuration.GetType().GetCustomAttribute<ConfigurationRootAttribute>();
                    // The builder made from objects registers nothing by itself, so callers must
                    // register each root type before calling this; otherwise it throws.
                    if (root == null || !_roots.ContainsKey(root.RootSectionName))
                        throw new InvalidOperationException("Type '" + configuration.GetType().FullName + "' is not a registered configuration root.");
                    WriteObject(writer, root.RootSectionName, configuration);
                }
            }
            return builder.AppendLine().ToString();
        }

        private static void WriteObject(XmlWriter writer, string name, object value)
        {
            writer.WriteStartElement(name);
            PropertyInfo[] properties = value.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

            // Attributes are written in a first pass and sections in a second because XmlWriter
            // needs all of an element's attributes before any child element.
            foreach (PropertyInfo property in properties)
            {
                var attribute = property.GetCustomAttribute<ConfigurationAttributeAttribute>();
                if (attribute == null || !property.CanRead) continue;

                object propertyValue = property.GetValue(value);
                // Null values are left out unless WriteIfNull is set. In that case the attribute
                // holds an empty string plus AppendedText.
                if (propertyValue == null && !attribute.WriteIfNull) continue;
                writer.WriteAttributeString(attribute.AttributeName, FormatValue(propertyValue) + attribute.AppendedText);
            }

            foreach (PropertyInfo property in properties)
            {
                var section = property.GetCustomAttribute<ConfigurationSectionAttribute>();
                if (section == null || !property.CanRead) continue;

                object propertyValue = property.GetValue(value);
                // An array writes one element per non-null item, all named for the section. An
                // empty array writes nothing, so it reads back as an unset property.
                if (propertyValue is Array items)
                {
                    foreach (object item in items)
                    {
                        if (item != null) WriteObject(writer, section.SectionName, item);
                    }
                }
                else if (propertyValue != null)
                {
                    WriteObject(writer, section.SectionName, propertyValue);
                }
            }
            writer.WriteEndElement();
        }

        /// <summary>
        /// Booleans are written in lowercase. IFormattable values such as numbers and enums use the
        /// invariant culture, which matches how ConvertValue reads them back.
        /// </summary>
        private static string FormatValue(object value)
        {
            switch (value)
            {
                case null: return string.Empty;
                case bool b: return b ? "true" : "false";
                case IFormattable formattable: return formattable.ToString(null, CultureInfo.InvariantCulture);
                default: return value.ToString();
            }
        }
    }
}
