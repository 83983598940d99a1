/*
 * Six log levels; implicit values run zero through five in declaration order.
 */
namespace Alachisoft.NCMonitor.Components.Util
{
    public enum LOG_LEVEL
    {
        LOG_INFO,
        LOG_ERROR,
        LOG_WARNING,
        LOG_DEBUG,
        LOG_FATAL,
        LOG_CRITICAL
    }
}
