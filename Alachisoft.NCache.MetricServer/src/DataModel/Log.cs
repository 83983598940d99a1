// ReSharper disable CheckNamespace
namespace Alachisoft.NCache.MetricServer.DataModel
    // ReSharper restore CheckNamespace
{
    /// <summary>
    /// Has no members.
    /// </summary>
    public class Log
    {
    }
}
