/*
 * Contract for a metrics back end. It is given a logger, started, creates counter instances by
 * name, publishes samples with extra parameters, drops instances and is disposed.
 */
using Alachisoft.NCache.Common.Logger;
using Alachisoft.NCache.Common.Monitoring;
using Alachisoft.NCache.MetricServer.DataModel;
using System.Collections.Generic;

namespace Alachisoft.NCache.MetricServer.MetricsAgents
{
    public interface IMetricsAgent
    {
        void Initialize(ILogger logger);

        void Start();

        void InitalizeCounterInstance(string instanceName, string counterName, CounterMetadata counterMetaData);

        void PublishCounterData(string instanceName, CounterData counterData, List<string> counterParams);

        void DiposeCounterInstance(string instanceName, List<string> counterParams = null);

        void Dispose();
    }
}
