namespace Alachisoft.NCache.Licensing
{
    /// <summary>Verifies this machine's activation; Validate throws when it does not hold.</summary>
    public interface ILicenseValidator
    {
        LicScheme LicScheme { get; }

        void Validate(InstallType installType, bool ignoreMac = false);
    }
}
