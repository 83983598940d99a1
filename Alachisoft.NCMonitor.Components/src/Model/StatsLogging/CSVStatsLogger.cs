/*
 * Writes cache performance counter samples to a CSV file in a PDH-CSV style layout, one file per
 * logging session. Initialize fixes the target directory, Start opens a timestamped file and
 * writes the header row of counter paths, LogStats appends one quoted row per sample and flushes
 * it, and Stop closes the file. The _headerRow flag ties these together: LogStats calls Start on
 * its own when no file is open, and Stop clears the flag so the next Start begins a new file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Alachisoft.NCache.Common;
using Alachisoft.NCMonitor.Components.View.Widget;

namespace Alachisoft.NCMonitor.Components.Model.StatsLogging
{
    class CSVStatsLogger : IStatsLogger
    {
        bool _started;
        /// <summary>
        /// Counters whose paths form the header columns; the first entry's Node also goes into the
        /// file name.
        /// </summary>
        List<CounterInfo> _logInfo;
        StreamWriter _outfile;
        /// <summary>
        /// True while a file is open with its header written; cleared by Stop.
        /// </summary>
        bool _headerRow;
        string _filePath;
        string _logFileName;
        string _cacheId;

        public CSVStatsLogger() { }

        public void Initialize(string cacheId, List<CounterInfo> logInfo, ReportViewWidgetFormBase reportWidget)
        {
            _logInfo = logInfo;
            _cacheId = cacheId;


            // Logs go under the install directory; the widget type picks a Server or Client
            // subfolder, and a null widget leaves the base folder.
            _filePath = AppUtil.InstallDir + "\\log-files\\NCacheMonitor";

            if(reportWidget != null)
            {
                if(reportWidget is ServerReportViewWidgetForm)
                {
                    _filePath += "\\Server";
                }
                else
                {
                    _filePath += "\\Client";
                }
            }
            

            if (!Directory.Exists(_filePath))
                Directory.CreateDirectory(_filePath);
        }

        public bool IsStarted
        {
            get { return _started; }
        }

        public void Start()
        {
            _started = true;

            StringBuilder stringToWrite = new StringBuilder();

            // The file and header are created once after construction or Stop; later calls only
            // write an empty line to the same file.
            if (!_headerRow)
            {
                TimeZone localTimezone = TimeZone.CurrentTimeZone;

                string instanceName = string.Empty;
                string headerString = string.Empty;
                
                // Each counter adds one quoted column such as ,"\\node1\inst(myCache)\Counter" to
                // the header row.
                foreach (CounterInfo counterInfo in _logInfo)
                {
                    instanceName =  instanceName +  ",\"\\\\" + counterInfo.Node +
                                    "\\" + counterInfo.Instance + "("+ _cacheId+ ")"  +
                                    "\\" + counterInfo.CounterName + "\"";

                    headerString = "\"" + headerString +  ",\"";
                    
                }
                // The first cell records the time zone name and the negated UTC offset in minutes,
                // so a zone at UTC+05:00 writes (-300).
                TimeSpan offset = new TimeSpan();
                offset = localTimezone.GetUtcOffset(DateTime.Now);
                        stringToWrite.Append("\"(PDH-CSV 4.0)  (" + localTimezone.StandardName + ") (" + (offset.TotalMinutes * -1) + ")\"" +
                                       instanceName);
                // The file name is cacheId_hour_minute_second.millisecond_firstNode, e.g.
                // myCache_9_7_3.45_node1; First throws InvalidOperationException if _logInfo is
                // empty.
                _logFileName = _cacheId  + "_" + DateTime.Now.Hour + "_" + DateTime.Now.Minute + "_" + DateTime.Now.Second + "." + DateTime.Now.Millisecond + "_" + _logInfo.First().Node;

                // Opened in append mode, so a file with the same name would be extended rather
                // than replaced.
                _outfile = new StreamWriter(_filePath + "\\" + _logFileName + ".csv", true);
            }

            _headerRow = true;

            _outfile.WriteLine(stringToWrite.ToString());
        }

        public void LogStats(DateTime logTime, Dictionary<string, double> value, string nodeName)
        {
            if (!_headerRow)
            {
                Start();
            }
            
            StringBuilder stringToWrite = new StringBuilder();
            string valuesString = string.Empty;

            // Locks the caller's dictionary while its values are enumerated; values go out
            // unlabeled in enumeration order, so they must line up with the header columns.
            lock (value)
            {
                foreach (KeyValuePair<string, double> entry in value)
                {
                    valuesString = valuesString +  ",\"" + entry.Value + "\"";
                }
            }

            // The row time comes from the clock at write time, formatted with the invariant
            // culture.
            stringToWrite.Append("\"" + System.DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture) + "\"" + valuesString);
            _outfile.WriteLine(stringToWrite.ToString());
            // Flushing each row keeps the file current on disk while it stays open.
            _outfile.Flush();   
        }

        public void Stop()
        {
            // Closes the file if Start has opened one.
            if (_outfile != null)
                _outfile.Close();
            // Clearing this makes the next Start or LogStats create a new file.
            _headerRow = false;
            _started = false;
        }

        public void Dispose()
        {
            this.Stop();
        }
    }
}
