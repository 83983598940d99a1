/*
 * Contract for reducing a list of float samples to one float.
 */
using System.Collections.Generic;

namespace Alachisoft.NCMonitor.Components.Model.PerfmonStats.Client.Calculators
{
    public interface ICounterCalculator
    {
        float calculate(List<float> values);
    }
}
