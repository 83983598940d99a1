/*
 * Polling kinds, numbered from zero: Script and Ncache.
 */
namespace Alachisoft.NCMonitor.Components
{
    public enum PollingType
    {
        Script = 0,
        Ncache,
    }
}
