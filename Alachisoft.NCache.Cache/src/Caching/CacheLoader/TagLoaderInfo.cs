/*
 * Pairs a tag with its LoaderDistInfo and supports compact serialization, so the pair can be
 * written and read back. Serialize and Deserialize use the same field order: tag first, then
 * distribution info.
 */
using Alachisoft.NCache.Runtime.Serialization;
using Alachisoft.NCache.Runtime.Serialization.IO;
using System;

namespace Alachisoft.NCache.Caching.CacheLoader
{
   [Serializable]
    public class TagLoaderInfo : ICompactSerializable
    {
        public string Tag { get; set; }

        public LoaderDistInfo LoaderDistInfo { get; set; }
        public TagLoaderInfo(string tag, LoaderDistInfo loaderDistInfo)
        {
            this.Tag = tag;
            this.LoaderDistInfo = loaderDistInfo;
        }
        public override string ToString()
        {
            // Throws when LoaderDistInfo is null, because ToString is called on it directly.
            return "{ " + "Tag: " + Tag + ", " + "LoaderDistInfo: " + this.LoaderDistInfo.ToString()
                + " }";
        }
        #region ICompactSerializable implementation

        public void Deserialize(CompactReader reader)
        {
            // The "as" casts give null, not an exception, when the stream holds an object of
            // another type at that position.
            this.Tag = reader.ReadObject() as string;
            this.LoaderDistInfo = reader.ReadObject() as LoaderDistInfo;
        }

        public void Serialize(CompactWriter writer)
        {
            writer.WriteObject(Tag);
            writer.WriteObject(this.LoaderDistInfo);
        }
        #endregion
    }
}
