/*
 * Abstract base that stores an oid string and leaves calculate, which folds a list of values into
 * one float, to subclasses.
 */
using System.Collections.Generic;

namespace Alachisoft.NCMonitor.Components.Model.PerfmonStats.Client.Calculators
{
    abstract class CounterCalculator : ICounterCalculator
    {
        string Oid;

        public CounterCalculator(string Oid)
        {
            this.Oid = Oid;
        }

        public abstract float calculate(List<float> values);
    }
}
