namespace Alachisoft.NCache.PremiseProvider.ErrorHandling
{
    /// <summary>Codes of the events the web manager's pages report through <see cref="ErrorMessages"/>.</summary>
    public static class Events
    {
        public const int SERVER_NOT_REACHABLE = ErrorCodes.Communication.NODE_NOT_AVAILABLE;
        public const int USER_MISSING_ROLE_OPERATION = 10025;
    }
}
