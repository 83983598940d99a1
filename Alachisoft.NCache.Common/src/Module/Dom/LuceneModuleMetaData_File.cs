/*
 * Configuration model for the Lucene indexes: Indexes keeps a list of Index entries, and each
 * Index holds one index's name, path, uid, type and taxonomy flag.
 */
using System.Collections.Generic;
using System.Linq;
using Alachisoft.NCache.Common.Configuration;

namespace Alachisoft.NCache.Common.Module.Dom
{

    public class Indexes
    {
        private List<Index> _index;
        [ConfigurationSection("index")]
        public Index[] Index
        {
            // Returns a new array copied from the list, so callers cannot change the list through
            // it. It is null until the setter or Add has run.
            get
            {
                return _index?.ToArray();
            }
            // The incoming array is turned into a new list with ToList, so it must not be null.
            set
            {
                _index = value.ToList();
            }
        }

        /// <summary>
        /// The list is created on first use, so entries can be added to an Indexes object built
        /// with no configuration.
        /// </summary>
        public void Add(Index index)
        {
            if (_index == null)
                _index = new List<Index>();

            lock (_index)
            {
                _index.Add(index);
            }
        }

        /// <summary>
        /// Removes only the first matching entry. Index does not override Equals, so the match is
        /// by reference. Nothing happens when the list was never created.
        /// </summary>
        public void Remove(Index index)
        {
            if (_index != null)
            {
                lock (_index)
                {
                    _index.Remove(index);
                }
            }
        }
    }

    public class Index
    {
        private string _name;
        private string _path;
        private string _uId;
        private string _type;
        private bool _taxonomy;
        private long _size;

        public Index() { }

        [ConfigurationAttribute("name")]
        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }
        [ConfigurationAttribute("taxonomy")]
        public bool IsTaxonomy
        {
            get { return _taxonomy; }
            set { _taxonomy = value; }
        }
        [ConfigurationAttribute("uid")]
        public string UId
        {
            get { return _uId; }
            set { _uId = value; }
        }
        [ConfigurationAttribute("type")]
        public string Type
        {
            get { return _type; }
            set { _type = value; }
        }

        [ConfigurationAttribute("path")]
        public string Path
        {
            get { return _path; }
            set { _path = value; }
        }

        public bool FullyTransffered { get; set; }
    }
}
