using System;

namespace Alachisoft.NCache.WebManager.State.Model
{
    /// <summary>
    /// Provides the model to apply filtering for browsing the directory.
    /// </summary>
    [Serializable]
    public class FileModel
    {
        /// <summary>
        /// File name to be included in lookup.
        /// </summary>
        public string FileName { get; set; }

        /// <summary>
        /// File path to be included in lookup.
        /// </summary>
        public string FilePath { get; set; }
    }
}
