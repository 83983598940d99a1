namespace Alachisoft.NCache.NActivateCommon
{
    /// <summary>Outcome of checking an authentication code against this machine and product; Ok (the default) when it fits.</summary>
    public enum VerifyResult
    {
        Ok = 0,
        ErrKey,
        ErrLicScheme,
        ErrEdition,
        ErrVersion,
        ErrMac,
        ErrNumCpu,
        ErrPhysicalCpus
    }
}
