/*
 * Describes a Lucene query index to add on a cache for one class: the assembly and class, the list
 * of attributes to index, and optional Lucene settings for those attributes (type, analyzer, term
 * vector, spatial strategy and prefix tree, pattern and stop words), along with the server and
 * port. Only the assembly path, cache name, class and attribute list are mandatory. The Lucene
 * settings stay null when omitted, while the path and name fields start empty. The help text links
 * some options, such as a spatial strategy for the Spatial type and a pattern for the Pattern
 * analyzer, but no code here enforces those links.
 */
using System;
using System.Management.Automation;
using Alachisoft.NCache.Tools.Common;


namespace Alachisoft.NCache.Automation.ToolsParametersBase
{
    public class AddLuceneQueryIndexParameters : ParameterBase
    {
        #region Fields
        private string _AssemblyPath = string.Empty;
        private string _class = string.Empty;
        /// <summary>
        /// Backs the mandatory Attributes option; the list is kept as one string and is not split
        /// into attribute names here.
        /// </summary>
        private string _attributes = string.Empty;
        private string _cacheId = string.Empty;
        private string _server = string.Empty;
        /// <summary>
        /// -1 marks a port that was not given.
        /// </summary>
        private int _port = -1;
        private string _DeployAssemblyPath = string.Empty;
        private bool _nodeploy;
        /// <summary>
        /// _luceneType through _spatialPrefixTree have no initializer, so an omitted option reads
        /// null, which lets a reader tell an unset setting from one that was given, even as empty
        /// text.
        /// </summary>
        private string _luceneType;
        private string _analyzer;
        private string _termVector;
        private string _pattern;
        private string _stopWords;
        private string _spatialStrategy;
        private string _spatialPrefixTree;
        #endregion

        #region Properties
        [Parameter(Mandatory = true, ValueFromPipelineByPropertyName = true, ValueFromPipeline = false,
            HelpMessage = "Specifies the path of the assembly which will be configured as a startup loader. ")]
        [Argument("/a", "/assembly-path", "-a", "--assembly-path")]
        public String AssemblyPath
        {
            get { return _AssemblyPath; }
            set
            {
                _AssemblyPath = value;
            }
        }

        /// <summary>
        /// Position 0 makes the first unnamed argument the cache name; in this class it has no
        /// pipeline input and no not-empty validation.
        /// </summary>
        [Parameter(Position = 0, Mandatory = true, ValueFromPipelineByPropertyName = true, ValueFromPipeline = false,
                   HelpMessage = "Specifies the name of the cache.")]
        [Argument("", "")]
        public String CacheName
        {
            get { return _cacheId; }
            set
            {
                _cacheId = value;
            }
        }

        [Parameter(Mandatory = true, ValueFromPipelineByPropertyName = true, ValueFromPipeline = false,
            HelpMessage = "Specifies the fully qualified class.")]
        [Argument("/c", "/class", "-c", "--class")]
        public String Class
        {
            get { return _class; }
            set
            {
                _class = value;
            }
        }

        /// <summary>
        /// Mandatory, so PowerShell asks for the attribute list when it is missing; the /L and
        /// --lattrib-list spellings reach the same property.
        /// </summary>
        [Parameter(Mandatory = true, ValueFromPipelineByPropertyName = true, ValueFromPipeline = false,
            HelpMessage = "Specifies the attributes that have to be used while defining lucene query indexes on cache.")]
        [Argument("/L", "/lattrib-list", "-L", "--lattrib-list")]
        public String Attributes
        {
            get { return _attributes; }
            set
            {
                _attributes = value;
            }
        }

        /// <summary>
        /// Optional here, whereas the defaults class makes it mandatory; the value is free text and
        /// is not checked against String, Numeric or Spatial.
        /// </summary>
        [Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true, ValueFromPipeline = false,
            HelpMessage = "Specifies the Lucene Type of the attribute(s) provided. Can be String, Numeric or Spatial")]
        [Argument("/t", "/lucene-type", "-t", "--lucene-type")]
        public String LuceneType
        {
            get { return _luceneType; }
            set
            {
                _luceneType = value;
            }
        }

        /// <summary>
        /// Accepts a built-in analyzer name or a user-provided one as the same plain string.
        /// </summary>
        [Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true, ValueFromPipeline = false,
            HelpMessage = "Specifies the Lucene Analyzer of the attribute(s) provided. Can be from the list of analyzers already provided (Standard, Whitespace, Keyword, Simple, Stop, Arabic, Brazilian, French, Czech, German, Dutch, CJK, Russian, Greek, Persian, Pattern, Thai, Chinese), or can be user provided")]
        [Argument("/A", "/analyzer", "-A", "--analyzer")]
        public String Analyzer
        {
            get { return _analyzer; }
            set
            {
                _analyzer = value;
            }
        }

        /// <summary>
        /// Stored unchecked, so a name outside the five listed term vector values is kept as given.
        /// </summary>
        [Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true, ValueFromPipeline = false,
            HelpMessage = "Specifies the Lucene Term Vector value of the attribute(s) provided. Can be Not-Store, Store, Store-With-Positions, Store-With-Offsets and Store-With-PositionsOffsets")]
        [Argument("/v", "/term-vector", "-v", "--term-vector")]
        public String TermVector
        {
            get { return _termVector; }
            set
            {
                _termVector = value;
            }
        }

        /// <summary>
        /// Kept independently of LuceneType: this class rejects neither a Spatial type without a
        /// strategy nor a strategy with another type.
        /// </summary>
        [Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true, ValueFromPipeline = false, HelpMessage = "Specifies the Lucene spatial strategy to be used of the attribute(s) provided, this is required if lucene type is Spatial")]
        [Argument("/S", "/strategy", "-S", "--strategy")]
        public String SpatialStrategy
        {
            get { return _spatialStrategy; }
            set { _spatialStrategy = value; }
        }

        /// <summary>
        /// Has the same null default and the same lack of cross-checks as SpatialStrategy; the
        /// value is kept as plain text.
        /// </summary>
        [Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true, ValueFromPipeline = false, HelpMessage = "Specifies the Lucene spatial strategy to be used of the attribute(s) provided, this is required if lucene type is Spatial")]
        [Argument("/T", "/prefixtree", "-T", "--prefixtree")]
        public String SpatialPrefixTree
        {
            get { return _spatialPrefixTree; }
            set { _spatialPrefixTree = value; }
        }

        /// <summary>
        /// Accepted with any analyzer here, even though its help limits its use to the Pattern
        /// analyzer.
        /// </summary>
        [Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true, ValueFromPipeline = false, HelpMessage = "Specifies the pattern of the attribute(s) provided. It is only required/used if Pattern analyzer is selected Can be Default, or can be user provided")]
        [Argument("/P", "/pattern", "-P", "--pattern")]
        public String Pattern
        {
            get { return _pattern; }
            set { _pattern = value; }
        }

        /// <summary>
        /// Takes Default or a user value, stored verbatim.
        /// </summary>
        [Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true, ValueFromPipeline = false, HelpMessage = "Specifies the stop words of the attribute(s) provided. Can be Default, or can be user provided")]
        [Argument("/w", "/stop-words", "-w", "--stop-words")]
        public String StopWords
        {
            get { return _stopWords; }
            set { _stopWords = value; }
        }

        /// <summary>
        /// Optional; empty when omitted.
        /// </summary>
        [Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true, ValueFromPipeline = false,
            HelpMessage = "Specifies a server name where the NCache service is running. The default is the local machine.")]
        [Argument("/s", "/server", "-s", "--server")]
        public String Server
        {
            get { return _server; }
            set
            {
                _server = value;
            }
        }

        /// <summary>
        /// Optional int; non-numeric text fails when PowerShell converts it during binding.
        /// </summary>
        [Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true, ValueFromPipeline = false,
            HelpMessage = "Specifies the port on which NCache server is listening. Default port is 9803.")]
        [Argument("/p", "/port", "-p", "--port")]
        public int Port
        {
            get { return _port; }
            set
            {
                _port = value;
            }
        }

        #endregion
    }
}
