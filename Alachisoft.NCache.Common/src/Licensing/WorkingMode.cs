namespace Alachisoft.NCache.Common.Licensing
{
    /// <summary>Slot of the licence store a code is read from: as the installation chose it, the server's or the client's.</summary>
    public enum WorkingMode : short
    {
        AUTOMATIC = 0,
        SERVER = 1,
        CLIENT = 2
    }
}
