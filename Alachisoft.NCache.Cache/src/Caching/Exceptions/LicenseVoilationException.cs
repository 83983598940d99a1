using Alachisoft.NCache.Runtime.Exceptions;

namespace Alachisoft.NCache.Caching.Exceptions
{
    /// <summary>This machine's configuration no longer matches its activation, past the extension date.</summary>
    public class LicenseVoilationException : LicensingException
    {
        public LicenseVoilationException(string message) : base(message)
        {
        }
    }
}
