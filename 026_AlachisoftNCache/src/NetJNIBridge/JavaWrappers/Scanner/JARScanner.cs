using System;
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
            if (path.EndsWith(".class", StringComparison.OrdinalIgnoreCase))
            {
                using (FileStream stream = File.OpenRead(path))
                    AddIfImplements(stream, interfaceName, names);
                return names;
            }
            using (ZipArchive jar = ZipFile.OpenRead(path))
                foreach (ZipArchiveEntry entry in jar.Entries)
                    if (entry.FullName.EndsWith(".class", StringComparison.Ordinal))
                        using (Stream stream = entry.Open())
                            AddIfImplements(stream, interfaceName, names);
            return names;
        }

        private static void AddIfImplements(Stream stream, string interfaceName, List<string> names)
        {
            BinaryReader reader = new BinaryReader(stream);
            if (ReadU4(reader) != 0xCAFEBABE) return;
            ReadU2(reader); ReadU2(reader); // minor and major version
            int count = ReadU2(reader);
            string[] utf8 = new string[count];
            int[] classNameIndex = new int[count];
            for (int i = 1; i < count; i++)
            {
                byte tag = reader.ReadByte();
                switch (tag)
                {
                    case 1: utf8[i] = Encoding.UTF8.GetString(reader.ReadBytes(ReadU2(reader))); break;
                    case 7: classNameIndex[i] = ReadU2(reader); break;
                    case 8: case 16: case 19: case 20: ReadU2(reader); break;
                    case 15: reader.ReadByte(); ReadU2(reader); break;
                    case 5: case 6: reader.ReadBytes(8); i++; break; // long and double take two slots
                    default: reader.ReadBytes(4); break; // int, float, refs, name-and-type, dynamic
                }
            }
            ReadU2(reader); // access flags
            string className = utf8[classNameIndex[ReadU2(reader)]];
            ReadU2(reader); // super class
            int interfaces = ReadU2(reader);
            for (int i = 0; i < interfaces; i++)
            {
                if (utf8[classNameIndex[ReadU2(reader)]].Replace('/', '.') == interfaceName)
                {
                    names.Add(className.Replace('/', '.'));
                    return;
                }
            }
        }

        private static int ReadU2(BinaryReader reader) => (reader.ReadByte() << 8) | reader.ReadByte();

        private static uint ReadU4(BinaryReader reader) => ((uint)ReadU2(reader) << 16) | (uint)ReadU2(reader);
    }
}
