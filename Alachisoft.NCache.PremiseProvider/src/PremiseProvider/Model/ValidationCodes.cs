namespace Alachisoft.NCache.PremiseProvider.Model
{
    /// <summary>The <see cref="ValidationInfo.validationCode"/> of a cache in sync on all its servers; the other codes are the ExceptionsCode values.</summary>
    public enum ValidationCodes
    {
        Success = 0
    }
}
