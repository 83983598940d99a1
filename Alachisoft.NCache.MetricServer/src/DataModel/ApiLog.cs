/*
 * Data-model record extending an API runtime log item with its own integer key and a metric key;
 * the constructor passes the exception message to the base.
 */
using Alachisoft.NCache.Common.Monitoring.APILogging;
// ReSharper disable CheckNamespace
namespace Alachisoft.NCache.MetricServer.DataModel
    // ReSharper restore CheckNamespace
{
    public class APILog : APIRuntimeLogItem
    {
        public int Id { set; get; }
        public int MetricId { get; set; }

        public APILog(string exceptionMessage)
            : base(exceptionMessage)
        {
        }
    }
}
