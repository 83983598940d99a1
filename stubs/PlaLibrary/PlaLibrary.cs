// Stand-in for Windows' Performance Logs and Alerts COM library (PlaLibrary), with the members the
// perfmon loggers call. A committed data collector set is recorded as a file under the store folder
// (env PLA_STORE, else <temp>/pla-sets): its name, display name, root path, status, values and its
// performance counter collectors. Starting a set marks it running and creates its root path;
// stopping marks it stopped; deleting removes the record. No counters are sampled.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace PlaLibrary
{
    public enum AutoPathFormat { plaNone = 0, plaPattern = 1, plaComputer = 2, plaMonthDayHour = 256, plaSerialNumber = 512, plaYearDayOfYear = 1024, plaYearMonth = 2048, plaYearMonthDay = 4096, plaYearMonthDayHour = 8192, plaMonthDayHourMinute = 16384 }

    public enum CommitMode { plaCreateNew = 1, plaModify = 2, plaCreateOrModify = 3, plaUpdateRunningInstance = 16, plaFlushTrace = 32, plaValidateOnly = 4096 }

    public enum DataCollectorSetStatus { plaStopped = 0, plaRunning = 1, plaCompiling = 2, plaPending = 3, plaUndefined = 4 }

    public enum DataCollectorType { plaPerformanceCounter = 0, plaTrace = 1, plaConfiguration = 2, plaAlert = 3, plaApiTrace = 4 }

    public enum FileFormat { plaCommaSeparated = 0, plaTabSeparated = 1, plaSql = 2, plaBinary = 3 }

    public interface IDataCollector
    {
        string FileName { get; set; }
        FileFormat LogFileFormat { get; set; }
        bool LogOverwrite { get; set; }
    }

    public interface IPerformanceCounterDataCollector : IDataCollector
    {
        uint SampleInterval { get; set; }
        Array PerformanceCounters { get; set; }
    }

    public interface IDataCollectorCollection : IEnumerable
    {
        int Count { get; }
        void Add(object collector);
        IDataCollector CreateDataCollector(DataCollectorType type);
    }

    public interface IDataCollectorSet
    {
        string Name { get; }
        string DisplayName { get; set; }
        string RootPath { get; set; }
        uint SerialNumber { get; set; }
        string SubdirectoryFormatPattern { get; set; }
        AutoPathFormat SubdirectoryFormat { get; set; }
        bool Segment { get; set; }
        uint SegmentMaxDuration { get; set; }
        DataCollectorSetStatus Status { get; }
        IDataCollectorCollection DataCollectors { get; }
        void SetValue(string key, string value);
        string GetValue(string key);
        object Commit(string name, string server, CommitMode mode);
        void start(bool synchronous);
        void Stop(bool synchronous);
        void Delete();
    }

    public interface DataCollectorSet : IDataCollectorSet { }

    public interface IDataCollectorSetCollection : IEnumerable
    {
        int Count { get; }
        void GetDataCollectorSets(string server, string filter);
    }

    public interface DataCollectorSetCollection : IDataCollectorSetCollection { }

    public class PerformanceCounterDataCollector : IPerformanceCounterDataCollector
    {
        public string FileName { get; set; }
        public FileFormat LogFileFormat { get; set; }
        public bool LogOverwrite { get; set; }
        public uint SampleInterval { get; set; } = 15;
        public Array PerformanceCounters { get; set; }
    }

    internal class DataCollectorCollection : IDataCollectorCollection
    {
        internal readonly List<IDataCollector> Items = new List<IDataCollector>();

        public int Count => Items.Count;

        public void Add(object collector)
        {
            if (!(collector is IDataCollector item)) throw new ArgumentException("Not a data collector.", nameof(collector));
            Items.Add(item);
        }

        /// <summary>
        /// Only performance counter collectors can be made in this stub, and any other type throws
        /// NotSupportedException, whereas the Windows library also creates trace, configuration,
        /// alert and API trace collectors.
        /// </summary>
        public IDataCollector CreateDataCollector(DataCollectorType type)
        {
            if (type != DataCollectorType.plaPerformanceCounter) throw new NotSupportedException("Only performance counter collectors are kept.");
            return new PerformanceCounterDataCollector();
        }

        public IEnumerator GetEnumerator() => Items.GetEnumerator();
    }

    public class DataCollectorSetClass : DataCollectorSet
    {
        private readonly Dictionary<string, string> _values = new Dictionary<string, string>();
        private readonly DataCollectorCollection _collectors = new DataCollectorCollection();

        public string Name { get; private set; }
        public string DisplayName { get; set; }
        public string RootPath { get; set; }
        public uint SerialNumber { get; set; } = 1;
        public string SubdirectoryFormatPattern { get; set; }
        public AutoPathFormat SubdirectoryFormat { get; set; }
        public bool Segment { get; set; }
        public uint SegmentMaxDuration { get; set; }
        public DataCollectorSetStatus Status { get; private set; } = DataCollectorSetStatus.plaStopped;
        public IDataCollectorCollection DataCollectors => _collectors;

        internal static string StoreFolder
        {
            get
            {
                string folder = Environment.GetEnvironmentVariable("PLA_STORE");
                if (string.IsNullOrEmpty(folder)) folder = Path.Combine(Path.GetTempPath(), "pla-sets");
                Directory.CreateDirectory(folder);
                return folder;
            }
        }

        private string RecordPath => Path.Combine(StoreFolder, Uri.EscapeDataString(Name) + ".xml");

        public void SetValue(string key, string value) { _values[key] = value; }

        public string GetValue(string key)
        {
            string value;
            return _values.TryGetValue(key, out value) ? value : null;
        }

        /// <summary>
        /// The server argument is ignored and the set is always recorded locally, while the Windows
        /// library commits to the named computer; the Windows call also returns a value map of
        /// validation results, where this stub returns null.
        /// </summary>
        public object Commit(string name, string server, CommitMode mode)
        {
            if (string.IsNullOrEmpty(name)) throw new ArgumentException("A data collector set needs a name.", nameof(name));
            Name = name;
            bool exists = File.Exists(RecordPath);
            if (exists && mode == CommitMode.plaCreateNew) throw new InvalidOperationException("Data collector set '" + name + "' already exists.");
            if (!exists && mode == CommitMode.plaModify) throw new InvalidOperationException("Data collector set '" + name + "' does not exist.");
            if ((mode & CommitMode.plaValidateOnly) == 0) Save();
            return null;
        }

        /// <summary>
        /// The synchronous flag is ignored, so starting behaves the same whether or not the caller
        /// asks to wait.
        /// </summary>
        public void start(bool synchronous)
        {
            RequireCommitted();
            if (!string.IsNullOrEmpty(RootPath)) Directory.CreateDirectory(RootPath);
            Status = DataCollectorSetStatus.plaRunning;
            Save();
        }

        public void Stop(bool synchronous)
        {
            RequireCommitted();
            Status = DataCollectorSetStatus.plaStopped;
            Save();
        }

        public void Delete()
        {
            RequireCommitted();
            if (Status == DataCollectorSetStatus.plaRunning) throw new InvalidOperationException("Data collector set '" + Name + "' is running.");
            File.Delete(RecordPath);
        }

        private void RequireCommitted()
        {
            if (Name == null || !File.Exists(RecordPath)) throw new InvalidOperationException("The data collector set is not committed.");
        }

        /// <summary>
        /// The serial number, the subdirectory and segment settings, and a collector's log format
        /// and overwrite flag are not recorded, so a set read back by GetDataCollectorSets has
        /// their defaults, unlike sets kept by the Windows library.
        /// </summary>
        private void Save()
        {
            XElement record = new XElement("DataCollectorSet",
                new XAttribute("name", Name),
                new XAttribute("displayName", DisplayName ?? ""),
                new XAttribute("rootPath", RootPath ?? ""),
                new XAttribute("status", Status),
                _values.Select(v => new XElement("Value", new XAttribute("key", v.Key), new XAttribute("value", v.Value ?? ""))),
                _collectors.Items.OfType<IPerformanceCounterDataCollector>().Select(c => new XElement("PerformanceCounterDataCollector",
                    new XAttribute("fileName", c.FileName ?? ""),
                    new XAttribute("sampleInterval", c.SampleInterval),
                    (c.PerformanceCounters ?? new string[0]).Cast<object>().Select(p => new XElement("Counter", p)))));
            record.Save(RecordPath);
        }

        internal static DataCollectorSetClass Load(string file)
        {
            XElement record = XElement.Load(file);
            DataCollectorSetClass set = new DataCollectorSetClass
            {
                Name = (string)record.Attribute("name"),
                DisplayName = (string)record.Attribute("displayName"),
                RootPath = (string)record.Attribute("rootPath"),
                Status = Enum.Parse<DataCollectorSetStatus>((string)record.Attribute("status")),
            };
            foreach (XElement value in record.Elements("Value"))
                set._values[(string)value.Attribute("key")] = (string)value.Attribute("value");
            foreach (XElement collector in record.Elements("PerformanceCounterDataCollector"))
                set._collectors.Items.Add(new PerformanceCounterDataCollector
                {
                    FileName = (string)collector.Attribute("fileName"),
                    SampleInterval = (uint)collector.Attribute("sampleInterval"),
                    PerformanceCounters = collector.Elements("Counter").Select(c => c.Value).ToArray(),
                });
            return set;
        }
    }

    public class DataCollectorSetCollectionClass : DataCollectorSetCollection
    {
        private readonly List<DataCollectorSetClass> _sets = new List<DataCollectorSetClass>();

        public int Count => _sets.Count;

        /// <summary>Reads the recorded sets; the filter, when given, is matched against the set names with '*' as a wildcard.</summary>
        public void GetDataCollectorSets(string server, string filter)
        {
            _sets.Clear();
            // The server argument is ignored here, and only sets recorded in the local store
            // folder are listed.
            string pattern = string.IsNullOrEmpty(filter) ? "*" : Uri.EscapeDataString(filter).Replace("%2A", "*");
            foreach (string file in Directory.GetFiles(DataCollectorSetClass.StoreFolder, pattern + ".xml"))
                _sets.Add(DataCollectorSetClass.Load(file));
        }

        public IEnumerator GetEnumerator() => _sets.GetEnumerator();
    }
}
