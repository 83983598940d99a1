namespace Alachisoft.NCache.Licensing
{
    /// <summary>Opcodes of <see cref="LicenseManager.GetLCData"/> past 1 (the stub file).</summary>
    public enum NCHardwareInfo
    {
        GET_MACHINE_CORES = 2,
        GET_MACHINE_MACS,
        GET_MACHINE_PCORES,
        GET_MACHINE_LCORES,
        GET_ALLLOWED_LICENSES,
        GET_ACTIVATE_EDTIONID,
        GET_ACTIVATION_MODE
    }
}
