/*
 * Fans each counter lifecycle call out to every registered metrics agent, in the order the agents
 * were added. Sessions talk to this one object while any number of exporters receive the same
 * data. Agents are added first; counter instances are then initialized, published to and disposed
 * through the same list. Dispose disposes each agent and empties the list.
 */
using System;
using System.Collections.Generic;
using Alachisoft.NCache.MetricServer.DataModel;
using Alachisoft.NCache.Common.Monitoring;
using Alachisoft.NCache.MetricServer.Sessions.MetricsSessions;

namespace Alachisoft.NCache.MetricServer.MetricsAgents
{
    public class MetricsAgentManager : IDisposable
    {
        IList<IMetricsAgent> _meticsAgents = new List<IMetricsAgent>();

        public void AddMetricsAgent(IMetricsAgent metricsAgent)
        {
            // A null agent is ignored rather than stored, so the loops below never meet a null
            // entry.
            if(metricsAgent != null)
            {
                _meticsAgents.Add(metricsAgent);
            }
        }

        public void InitalizeCounterInstance(string instanceName, string counterName, CounterMetadata counterMetaData)
        {
            // An exception from one agent ends the loop, so agents later in the list do not
            // receive that call.
            foreach(IMetricsAgent agent in _meticsAgents)
            {
                agent.InitalizeCounterInstance(instanceName, counterName, counterMetaData);
            }
        }

        public void PublishCounterData(string instanceName, CounterData counterData, List<string> counterParams)
        {
            foreach(IMetricsAgent agent in _meticsAgents)
            {
                agent.PublishCounterData(instanceName, counterData , counterParams);
            }
        }

        public void DiposeCounterInstance(string instanceName, List<string> counterParams = null)
        {
            foreach(IMetricsAgent agent in _meticsAgents)
            {
                agent.DiposeCounterInstance(instanceName, counterParams);
            }
        }

        #region [ IDispose Implementation ]

        public void Dispose()
        {
            foreach (IMetricsAgent agent in _meticsAgents)
            {
                agent.Dispose();
            }
            // Clearing after disposal means a second Dispose finds no agents and does nothing.
            _meticsAgents.Clear();
        }

        #endregion
    }
}
