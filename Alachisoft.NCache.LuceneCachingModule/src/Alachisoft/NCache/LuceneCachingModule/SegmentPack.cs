/*
 * Groups segments under a numeric ID and an owner name. Segments is an untyped Hashtable whose
 * keys and values are chosen by callers, and the constructor leaves every field at its default.
 */
using System.Collections;

namespace Alachisoft.NCache.LuceneCachingModule
{
    internal class SegmentPack
    {
        private string _owner = string.Empty; 
        private int _id ;
        private Hashtable _segments = new Hashtable();
        private SegmentStatus _status;

        public int ID
        {
            get { return _id; }
            set { _id = value; }
        }
        public string Owner
        {
            get { return _owner; }
            set { _owner = value; }
        }

        public Hashtable Segments
        {
            get { return _segments; }
            set { _segments = value; }
        }

        public SegmentPack()
        { 
        
        }
    }
}
