/*
 * Carries the inputs for importing a certificate file into a certificate store: the file path, an
 * optional password, and the store name and location. Store name and location default to Root and
 * CurrentUser. ValidateSet limits the cmdlet values to the two names listed for each.
 */
using Alachisoft.NCache.Automation.Util;
using Alachisoft.NCache.Tools.Common;
using System.Management.Automation;

namespace Alachisoft.NCache.Automation.ToolsParametersBase
{
    public class ImportCertificateParameters : ParameterBase
    {
        /// <summary>
        /// _filePath and _password start as null, not empty, when not supplied.
        /// </summary>
        private string _filePath;
        private string _password;
        /// <summary>
        /// The defaults sit in the fields rather than in the attributes, so they hold whichever
        /// path fills the object.
        /// </summary>
        private string _storeName = "Root";
        private string _storeLocation = "CurrentUser";


        [Parameter(Mandatory = true, ValueFromPipelineByPropertyName = true, ValueFromPipeline = true,
            HelpMessage = "Path to certificate file (.pfx, .crt, .cer)")]
        [CLIArgument("f", "filepath", "Path to certificate file (.pfx, .crt, .cer)", false, false)]
        public string FilePath
        {
            get { return _filePath; }
            set { _filePath = value; }
        }

        [Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true, ValueFromPipeline = true,
            HelpMessage = "Password for the .pfx file")]
        [CLIArgument("p", "password", "Password for the .pfx file", false, false)]
        public string Password
        {
            get { return _password; }
            set { _password = value; }
        }

        /// <summary>
        /// ValidateSet applies only on the cmdlet path and by default ignores case, so "root"
        /// passes. The CLIArgument path has no such check in this class.
        /// </summary>
        [Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true, ValueFromPipeline = true,
            HelpMessage = "Target store (My or Root)")]
        [CLIArgument("sn", "storename", "Target store (My or Root)", false, false)]
        [ValidateSet("My", "Root")]
        public string StoreName
        {
            get { return _storeName; }
            set { _storeName = value; }
        }

        [Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true, ValueFromPipeline = true,
            HelpMessage = "Store location")]
        [CLIArgument("sl", "storelocation", "Store location", false, false)]
        [ValidateSet("CurrentUser", "LocalMachine")]
        public string StoreLocation
        {
            get { return _storeLocation; }
            set { _storeLocation = value; }
        }
    }
}
