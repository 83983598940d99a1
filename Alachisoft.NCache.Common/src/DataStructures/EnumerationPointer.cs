using System;

namespace Alachisoft.NCache.Common.DataStructures
{
    /// <summary>
    /// Names one enumeration of a cache's keys across the chunks it is fetched in.
    /// </summary>
    [Serializable]
    public class EnumerationPointer
    {
        private readonly string _id = Guid.NewGuid().ToString();

        public string Id
        {
            get { return _id; }
        }

        /// <summary>Set once the last chunk has been handed out.</summary>
        public bool HasFinished { get; set; }
    }
}
