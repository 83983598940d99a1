/*
 * Root of the Lucene module metadata configuration: one "lucene-module-metadata" element holding
 * an "indexes" section.
 */
using Alachisoft.NCache.Common.Configuration;

namespace Alachisoft.NCache.Common.Module.Dom
{
    [ConfigurationRoot("lucene-module-metadata")]
    public class LuceneModuleMetaData
    {
        private Indexes _indexes;

        [ConfigurationSection("indexes")]
        public Indexes Indexes
        {
            get { return _indexes; }
            set { _indexes = value; }
        }

        /// <summary>
        /// Starts with an empty Indexes object, so a new instance never returns null from Indexes
        /// until the setter stores one.
        /// </summary>
        public LuceneModuleMetaData()
        {
            _indexes = new Indexes();
        }
    }
}
