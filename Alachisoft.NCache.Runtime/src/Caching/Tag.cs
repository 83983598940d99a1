using System;

namespace Alachisoft.NCache.Runtime.Caching
{
    /// <summary>
    /// A tag that marks an item, so items can be found by their tags.
    /// </summary>
    [Serializable]
    public class Tag
    {
        public Tag(string tagName)
        {
            TagName = tagName;
        }

        public string TagName { get; }

        public override string ToString()
        {
            return TagName;
        }
    }
}
