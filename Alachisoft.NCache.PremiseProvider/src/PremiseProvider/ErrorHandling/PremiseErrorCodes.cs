namespace Alachisoft.NCache.PremiseProvider.ErrorHandling
{
    /// <summary>
    /// Error codes of the node connection; each value is a code of ErrorMessages' map.
    /// </summary>
    public enum PremiseErrorCodes
    {
        ErrorInCommunicationServer = ErrorCodes.Communication.NODE_NOT_AVAILABLE
    }
}
