/*
 * Gathers the default Lucene indexing settings for a class type: the assembly path and class,
 * merge factor, Lucene type, analyzer, term vector, pattern and stop words, plus the cache name,
 * server and port. According to the help text, these defaults are used for attributes that do not
 * give their own values. Every setting is mandatory in PowerShell except Server and Port. Each
 * property passes its value straight to its field without checks, so an unknown analyzer name or a
 * term vector outside the listed ones is accepted by this class.
 */
using System;
using System.Management.Automation;
using Alachisoft.NCache.Tools.Common;


namespace Alachisoft.NCache.Automation.ToolsParametersBase
{
    public class AddLuceneQueryIndexDefaultsParameters : ParameterBase
    {
        #region Fields
        private string _AssemblyPath = string.Empty;
        private string _class = string.Empty;
        private string _cacheId = string.Empty;
        private string _server = string.Empty;
        /// <summary>
        /// Stays -1 until a port is supplied.
        /// </summary>
        private int _port = -1;
        /// <summary>
        /// Starts at 5, but because MergeFactor is mandatory in PowerShell, the 5 remains only when
        /// the property is never assigned; there is no range check, so 0 or a negative number is
        /// stored as is.
        /// </summary>
        private int _mergefactor = 5;
        /// <summary>
        /// _luceneType, _analyzer, _termVector, _pattern and _stopWords have no initializer, so
        /// their properties read null until set, unlike the empty-string fields above.
        /// </summary>
        private string _luceneType;
        private string _analyzer;
        private string _fieldStore;
        private string _termVector;
        private string _pattern;
        private string _stopWords;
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
        /// Position 0 makes the first unnamed argument the cache name; unlike the analyzer and
        /// pattern classes, there is no ValidateNotNullOrEmpty and no pipeline input.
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

        /// <summary>
        /// Because this is an int parameter, PowerShell rejects input that does not convert to a
        /// whole number before the setter runs; an input of 10 is stored as 10.
        /// </summary>
        [Parameter(Mandatory = true, ValueFromPipelineByPropertyName = true, ValueFromPipeline = false, HelpMessage = "Specifies the merge factor of the lucene index against the type")]
        [Argument("/m", "/merge-factor", "-m", "--merge-factor")]
        public int MergeFactor
        {
            get { return _mergefactor; }
            set { _mergefactor = value; }
        }

        /// <summary>
        /// Free text: the help lists String, Numeric or Spatial, but there is no ValidateSet, so
        /// other spellings reach the field unchanged.
        /// </summary>
        [Parameter(Mandatory = true, ValueFromPipelineByPropertyName = true, ValueFromPipeline = false,
            HelpMessage = "Specifies default Lucene Type against class type specified. Can be String, Numeric or Spatial. If it'snot specified with attribute(s) this will be used")]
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
        /// Takes either a built-in analyzer name from the help list or a user-provided one; both
        /// are stored as the same plain string.
        /// </summary>
        [Parameter(Mandatory = true, ValueFromPipelineByPropertyName = true, ValueFromPipeline = false,
            HelpMessage = "Specifies default Analyzer against class type specified. Can be from the list of analyzers already provided (Standard, Whitespace, Keyword, Simple, Stop, Arabic, Brazilian, French, Czech, German, Dutch, CJK, Russian, Greek, Persian, Pattern, Thai, Chinese), or can be user provided. If it's not specified with attribute(s) this will be used")]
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
        /// Holds one of the term vector names from the help, such as Store-With-Offsets, without
        /// validation.
        /// </summary>
        [Parameter(Mandatory = true, ValueFromPipelineByPropertyName = true, ValueFromPipeline = false,
            HelpMessage = "Specifies default Term-Vector against class type specified. Can be Not-Store, Store, Store-With-Positions, Store-With-Offsets and Store-With-PositionsOffsets. If it's not specified with attribute(s) this will be used")]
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
        /// Pattern and StopWords each take the word Default or a user-supplied value, stored
        /// verbatim.
        /// </summary>
        [Parameter(Mandatory = true, ValueFromPipelineByPropertyName = true, ValueFromPipeline = false, HelpMessage = "Specifies default Pattern against class type specified. Can be Default, or can be user provided. If it's not specified with attribute(s) this will be used")]
        [Argument("/p", "/pattern", "-p", "--pattern")]
        public String Pattern
        {
            get { return _pattern; }
            set { _pattern = value; }
        }

        [Parameter(Mandatory = true, ValueFromPipelineByPropertyName = true, ValueFromPipeline = false, HelpMessage = "Specifies default Stop words against class type specified. Can be Default, or can be user provided. If it's not specified with attribute(s) this will be used")]
        [Argument("/w", "/stop-words", "-w", "--stop-words")]
        public String StopWords
        {
            get { return _stopWords; }
            set { _stopWords = value; }
        }

        /// <summary>
        /// Optional; empty when the server option is not used.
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
