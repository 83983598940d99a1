/*
 * Carries one counter reading as category, instance and counter names plus a double value, and
 * writes these four fields in that order through compact serialization.
 */
using System;
using Alachisoft.NCache.Runtime.Serialization;
using Alachisoft.NCache.Runtime.Serialization.IO;

namespace Alachisoft.NCache.Common.Monitoring
{
    /// <summary>One performance counter, named by category, instance and counter, with its value.</summary>
    [Serializable]
    public class PerfmonCounterDetails : ICompactSerializable
    {
        public string Category { get; set; }
        public string Instance { get; set; }
        public string Counter { get; set; }
        public double Value { get; set; }

        public void Serialize(CompactWriter writer)
        {
            // This order must match Deserialize: three strings, then the double.
            writer.Write(Category);
            writer.Write(Instance);
            writer.Write(Counter);
            writer.Write(Value);
        }

        public void Deserialize(CompactReader reader)
        {
            Category = reader.ReadString();
            Instance = reader.ReadString();
            Counter = reader.ReadString();
            Value = reader.ReadDouble();
        }
    }
}
