/*
 * Records the executing assembly's major and minor version as a "major.minor" string and reports
 * whether a stored value matches the running one. A new instance starts with the current value and
 * Deserialize replaces it with the stored one, so only a deserialized instance can differ. The
 * comparison is exact on the string, so build and revision numbers never affect it.
 */
using Alachisoft.NCache.Runtime.Serialization;
using Alachisoft.NCache.Runtime.Serialization.IO;
using System;
using System.Reflection;

namespace Alachisoft.NCache.DataPersistence.StorageUnit.Common
{
    internal class PersistedDataVersionInfo : ICompactSerializable
    {
        public string NCacheVersion { get; set; } = Assembly.GetExecutingAssembly().GetName().Version.Major.ToString() + '.' + Assembly.GetExecutingAssembly().GetName().Version.Minor.ToString();

        public bool CompareWithCurentVersion()
        {
            var cacheVersion = Assembly.GetExecutingAssembly().GetName().Version.Major.ToString() + '.' + Assembly.GetExecutingAssembly().GetName().Version.Minor.ToString();
            return NCacheVersion.Equals(cacheVersion);
        }

        public void Deserialize(CompactReader reader)
        {
            NCacheVersion = reader.ReadObject() as string;
        }

        public void Serialize(CompactWriter writer)
        {
            writer.WriteObject(NCacheVersion);
        }

    }
}
