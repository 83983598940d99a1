namespace Alachisoft.NCache.WebManager.State.Model
{
    /// <summary>
    /// Provides base state information about a particular NCache caches.
    /// </summary>
    public abstract class CacheStateBase
    {
        #region Constants
        /// <summary>
        /// A shared empty array, used wherever node input is null so node lists are never null.
        /// </summary>
        protected static readonly string[] _noNodes = new string[0];
        #endregion

        #region Properties

        /// <summary>
        /// The configuration ID of the corresponding cache.
        /// </summary>
        public string ConfigId { get; }
        #endregion
        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="CacheStateBase"/> class.
        /// </summary>
        /// <param name="configId">The configuration ID of the corresponding cache.</param>
        public CacheStateBase(string configId)
        {
            // Every state carries the configuration ID, including removal states that lack node
            // data.
            ConfigId = configId;
        }

        #endregion
    }
}
