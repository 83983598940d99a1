/*
 * Holds the arguments for adding a dataset to a cache: the dataset and cache names, the server and
 * port, and an optional refresh schedule made of an expression string and a DatasetScheduleOption.
 * Only Dataset and CacheName are mandatory, none of the parameters has a Position, and the
 * properties store their values without checking them.
 */
using System;
using System.Management.Automation;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Automation.Util;

namespace Alachisoft.NCache.Automation.ToolsParametersBase
{

    public class AddDatasetParameters : ParameterBase
    {
        #region Field Variables

        /// <summary>
        /// Has no initializer, so Dataset reads null until it is bound, whereas CacheName and
        /// Server start empty.
        /// </summary>
        private string _dataset;
        private string _cacheId = string.Empty;
        private string _server = string.Empty;
        /// <summary>
        /// Stays -1 when no port is given.
        /// </summary>
        private int _port = -1;
        /// <summary>
        /// Stored unparsed: an expression in the help's Week:Days/Weekdays:Hours:Minutes form is
        /// neither split nor matched against that form here.
        /// </summary>
        private string _scheduleExpression = string.Empty;
        /// <summary>
        /// Starts at DailyInterval, so reading ScheduleOption cannot tell an explicit DailyInterval
        /// from an omitted option.
        /// </summary>
        private DatasetScheduleOption _scheduleOption = DatasetScheduleOption.DailyInterval;

        #endregion

        #region Properties

        [Parameter(Mandatory = true, ValueFromPipelineByPropertyName = true)]
        [CLIArgument("d", "dataset", "Specifies the name of the dataset that needs to be configured.", false, false)]
        public String Dataset
        {
            get { return _dataset; }
            set
            {
                _dataset = value;
            }
        }

        /// <summary>
        /// Mandatory, so PowerShell asks for the cache name if it is missing; the value goes into
        /// _cacheId.
        /// </summary>
        [Parameter(Mandatory = true, ValueFromPipelineByPropertyName = true)]
        [CLIArgument("cn", "cache-name", "Specifies the name of the cache.", false, true)]
        public String CacheName
        {
            get { return _cacheId; }
            set
            {
                _cacheId = value;
            }
        }

        [Parameter(ValueFromPipelineByPropertyName = true,
            HelpMessage = "Specifies a server name where the NCache service is running. The default is the local machine.")]
        [CLIArgument("s", "server", "Specifies a server name where the NCache service is running. The default is the local machine.", false, false)]
        public String Server
        {
            get { return _server; }
            set
            {
                _server = value;
            }
        }

        [Parameter(ValueFromPipelineByPropertyName = true)]
        [CLIArgument("p", "port", "Specifies the port on which NCache server is listening. Default port is 9803.", false, false)]
        public int Port
        {
            get { return _port; }
            set
            {
                _port = value;
            }
        }

        [Parameter(ValueFromPipelineByPropertyName = true)]
        [CLIArgument("se", "schedule-expression", "Specifies the schedule at which dataset needs to be refreshed. The schedule expression must match the following format (Week:Days/Weekdays:Hours:Minutes). The expression must be enclosed in single or double inverted commas incase of multiple days or weekdays.", false, false)]
        public String ScheduleExpression
        {
            get { return _scheduleExpression; }
            set { _scheduleExpression = value; }
        }

        /// <summary>
        /// While binding, PowerShell converts the text given, such as Weekly, to the
        /// DatasetScheduleOption member of that name, and it rejects names that match no member.
        /// </summary>
        [Parameter(ValueFromPipelineByPropertyName = true)]
        [CLIArgument("so", "schedule-option", "Specifies the type of schedule for the given dataset.ScheduleOption only holds its default value if schedule expression is sepcified. ScheduleOption must be from one of the four options given below:\n\ti.   DailyInterval\n\tii.  DailyTime\n\tiii. Weekly\n\tiv.  Monthly", false, false)]
        public DatasetScheduleOption ScheduleOption
        {
            get { return _scheduleOption; }
            set { _scheduleOption = value; }
        }

        #endregion
    }
}
