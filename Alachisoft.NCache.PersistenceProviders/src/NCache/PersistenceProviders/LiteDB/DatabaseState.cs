namespace Alachisoft.NCache.PersistenceProviders.LiteDB
{
    /// <summary>
    /// Represents States of LiteDatabase
    /// Objective of this status is to ensure proper order in getting muliple
    /// opration locks, before disposing DB Instance.
    /// </summary>
    internal class DatabaseState
    {
        public const byte Fuctional = 1;  //That Database is fully functional
        public const byte Disposing = 2;  //That Database Is being disposed
        public const byte Disposed = 4;   //That Database is fully disposed

        /// <summary>
        /// Takes a single state; combined bits give an empty string.
        /// </summary>
        public static string ToString(byte persistenceState)
        {
            switch (persistenceState)
            {
                case Fuctional:
                    return "Fuctional";
                case Disposing:
                    return "Disposing";
                case Disposed:
                    return "Disposed";
            }
            return string.Empty;
        }
    }
}
