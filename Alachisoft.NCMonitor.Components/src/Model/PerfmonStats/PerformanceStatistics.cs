using System;

namespace Alachisoft.NCMonitor.Components.Model.PerfmonStats
{
    /// <summary>
    /// Holds the stats ( <see cref="Alachisoft.NCMonitor.Components.Model.PerfmonStats.PerformanceStatistics.Value"/> ) about a particular category of 
    /// perfmon counters. Has the encapsulation of counter name and instance.
    /// </summary>
    [Serializable]
    public class PerformanceStatistics
    {
        private string _instance;
        public string Instance
        {
            get { return _instance; }
        }

        private string _name;
        public string Name
        {
            get { return _name; }
        }

        private string _category;
        public string Category
        {
            get { return _category; }
        }

        private float _value;
        /// <summary>
        /// Gets/sets the value of particular counter ( Identitfied by category and name ) for a particular instance.
        /// </summary>
        public float Value
        {
            get { return _value; }
            set { _value = value; }
        }

        /// <summary>
        /// A parameterless constructor kept for serialization. It leaves instance, name and
        /// category null.
        /// </summary>
        public PerformanceStatistics() { }

        public PerformanceStatistics(string instance, string name, string category)
        {
            this._instance = instance;
            this._name = name;
            this._category = category;
        }
        int test;

        /// <summary>
        /// Zeroes only Value. The identity fields stay the same.
        /// </summary>
        public void Reset()
        {
            this.Value = 0.0f;
        }
    }
}
