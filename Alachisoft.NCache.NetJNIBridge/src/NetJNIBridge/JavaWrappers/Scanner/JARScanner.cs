/*
 * Finds and describes the classes in a jar, or in a single .class file, by parsing the binary
 * class-file format directly. ReadClasses opens the input and hands each class stream to AddClass,
 * which walks the header through the constant pool to the class name, its interfaces and its
 * fields. The public methods then filter or regroup the resulting ClassFile records. Manifest
 * reading is separate and stops at the first blank line. No state is kept between calls, so each
 * public call reopens and rereads the file.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace Alachisoft.NCache.NetJNIBridge.JavaWrappers.Scanner
{
    /// <summary>
    /// Reads the classes of a jar (or a single .class file) from their class-file headers, without
    /// running a Java machine.
    /// </summary>
    public class JARScanner
    {
        /// <summary>The dotted names of the classes that name the interface (dotted) among the ones they implement.</summary>
        public List<string> GetClassNames(string path, string interfaceName)
        {
            List<string> names = new List<string>();
            // The match is exact on the dotted name, and only interfaces listed directly by the
            // class count, since the super class is read but never followed.
            foreach (ClassFile cls in ReadClasses(path))
                if (cls.Interfaces.Contains(interfaceName))
                    names.Add(cls.Name);
            return names;
        }

        /// <summary>The fields of each class of the jar (or .class file), by the class's dotted name.</summary>
        public IDictionary<string, List<Fields>> GetFieldsDictionary(string path)
        {
            Dictionary<string, List<Fields>> classes = new Dictionary<string, List<Fields>>();
            foreach (ClassFile cls in ReadClasses(path))
                classes[cls.Name] = cls.Fields;
            return classes;
        }

        /// <summary>The main attributes of the jar's manifest (Implementation-Version and the like); empty when it has none.</summary>
        public Hashtable GetManifestAttributes(string path)
        {
            Hashtable attributes = new Hashtable();
            // A lone .class file has no manifest, so the empty table is returned.
            if (path.EndsWith(".class", StringComparison.OrdinalIgnoreCase)) return attributes;
            using (ZipArchive jar = ZipFile.OpenRead(path))
            {
                ZipArchiveEntry manifest = jar.GetEntry("META-INF/MANIFEST.MF");
                if (manifest == null) return attributes;
                using (StreamReader reader = new StreamReader(manifest.Open()))
                {
                    string line;
                    // Reading stops at the first empty line or at end of stream, which ends the
                    // main section, so per-entry sections after it are never read.
                    while (!string.IsNullOrEmpty(line = reader.ReadLine()))
                    {
                        int colon = line.IndexOf(": ", StringComparison.Ordinal);
                        // For example "Main-Class: com.example.App" gives key "Main-Class" and
                        // value "com.example.App". A later line with the same key overwrites an
                        // earlier one.
                        if (colon > 0) attributes[line.Substring(0, colon)] = line.Substring(colon + 2).Trim();
                    }
                }
            }
            return attributes;
        }

        private sealed class ClassFile
        {
            public string Name;
            public List<string> Interfaces = new List<string>();
            public List<Fields> Fields = new List<Fields>();
        }

        private static List<ClassFile> ReadClasses(string path)
        {
            List<ClassFile> classes = new List<ClassFile>();
            if (path.EndsWith(".class", StringComparison.OrdinalIgnoreCase))
            {
                using (FileStream stream = File.OpenRead(path))
                    AddClass(stream, classes);
                return classes;
            }
            using (ZipArchive jar = ZipFile.OpenRead(path))
                foreach (ZipArchiveEntry entry in jar.Entries)
                    if (entry.FullName.EndsWith(".class", StringComparison.Ordinal))
                        using (Stream stream = entry.Open())
                            AddClass(stream, classes);
            return classes;
        }

        private static void AddClass(Stream stream, List<ClassFile> classes)
        {
            BinaryReader reader = new BinaryReader(stream);
            // A stream that does not start with the class-file magic number is skipped, and
            // nothing is added for it.
            if (ReadU4(reader) != 0xCAFEBABE) return;
            ReadU2(reader); ReadU2(reader); // minor and major version
            // The constant pool count is one more than the number of entries, because slot 0 is
            // unused, so the loop starts at 1.
            int count = ReadU2(reader);
            // classNameIndex maps a Class constant to the Utf8 index of its name, so
            // utf8[classNameIndex[i]] resolves a class reference to text.
            string[] utf8 = new string[count];
            int[] classNameIndex = new int[count];
            for (int i = 1; i < count; i++)
            {
                byte tag = reader.ReadByte();
                switch (tag)
                {
                    case 1: utf8[i] = Encoding.UTF8.GetString(reader.ReadBytes(ReadU2(reader))); break;
                    case 7: classNameIndex[i] = ReadU2(reader); break;
                    // Tags 8, 16, 19 and 20 each carry a single two-byte index, and tag 15 carries
                    // one kind byte followed by one index.
                    case 8: case 16: case 19: case 20: ReadU2(reader); break;
                    case 15: reader.ReadByte(); ReadU2(reader); break;
                    case 5: case 6: reader.ReadBytes(8); i++; break; // long and double take two slots
                    default: reader.ReadBytes(4); break; // int, float, refs, name-and-type, dynamic
                }
            }
            ReadU2(reader); // access flags
            // Internal names use '/', so "com/x/Foo" becomes "com.x.Foo".
            ClassFile cls = new ClassFile { Name = utf8[classNameIndex[ReadU2(reader)]].Replace('/', '.') };
            ReadU2(reader); // super class
            int interfaces = ReadU2(reader);
            for (int i = 0; i < interfaces; i++)
                cls.Interfaces.Add(utf8[classNameIndex[ReadU2(reader)]].Replace('/', '.'));
            int fields = ReadU2(reader);
            for (int i = 0; i < fields; i++)
            {
                ReadU2(reader); // access flags
                // The name and descriptor indexes point straight at Utf8 constants, not at Class
                // constants.
                string name = utf8[ReadU2(reader)];
                string descriptor = utf8[ReadU2(reader)];
                int attributes = ReadU2(reader);
                // Each attribute is skipped by its four-byte length. Methods and class attributes
                // come after the fields and are never read.
                for (int a = 0; a < attributes; a++)
                {
                    ReadU2(reader);
                    reader.ReadBytes((int)ReadU4(reader));
                }
                cls.Fields.Add(new Fields(name, JavaTypeName(descriptor)));
            }
            classes.Add(cls);
        }

        /// <summary>A field descriptor ("I", "Ljava/lang/String;", "[J") as Java source names the type.</summary>
        private static string JavaTypeName(string descriptor)
        {
            int dimensions = 0;
            while (descriptor[dimensions] == '[') dimensions++;
            string element = descriptor.Substring(dimensions);
            switch (element[0])
            {
                case 'B': element = "byte"; break;
                case 'C': element = "char"; break;
                case 'D': element = "double"; break;
                case 'F': element = "float"; break;
                case 'I': element = "int"; break;
                case 'J': element = "long"; break;
                case 'S': element = "short"; break;
                case 'Z': element = "boolean"; break;
                // Object types have the form "L...;", so dropping the first and last characters of
                // "Ljava/lang/String;" leaves "java/lang/String", which becomes
                // "java.lang.String".
                default: element = element.Substring(1, element.Length - 2).Replace('/', '.'); break;
            }
            for (int i = 0; i < dimensions; i++) element += "[]";
            return element;
        }

        /// <summary>
        /// Class-file numbers are big-endian, while BinaryReader reads little-endian, so the value
        /// is built one byte at a time with the high byte first.
        /// </summary>
        private static int ReadU2(BinaryReader reader) => (reader.ReadByte() << 8) | reader.ReadByte();

        private static uint ReadU4(BinaryReader reader) => ((uint)ReadU2(reader) << 16) | (uint)ReadU2(reader);
    }
}
