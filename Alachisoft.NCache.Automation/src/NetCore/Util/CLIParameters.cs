/*
 * Defines the short and long spellings of command-line options as public string constants, each
 * stored without a leading dash, together with the two dash prefixes and the host platform. Each
 * option is a pair named X_SHORTNAME and X_LONGNAME, and a caller builds option text by joining a
 * prefix with one of them: ShortPrefix with "cn" gives "-cn", and LongPrefix with "cache-name"
 * gives "--cache-name". CommandParameter uses ShortPrefix and LongPrefix to render help entries
 * and reads OS to pick between "/" and "-". Many short names repeat across pairs, and nothing here
 * keeps them distinct.
 */
using System;

namespace Alachisoft.NCache.Automation.NetCore.Util
{
    /// <summary>
    /// Holds only constants, two getters and one static readonly field, so there is no per-instance
    /// state. Because the names are C# const fields, their values are copied into every assembly
    /// that references them at compile time, so a changed value reaches a caller only after that
    /// caller is rebuilt.
    /// </summary>
    public static class CLIParameters
    {
        // *********************** SHORT AND LONG NAMES FOR CLI PARAMETERS ***********************
        public const string CACHENAME_SHORTNAME = "cn";
        public const string CACHENAME_LONGNAME = "cache-name";

        /// <summary>
        /// "s" is also the short name of STATE, SIZE and SERVERS. SERVER and SERVERS differ only by
        /// the final letter of their long forms.
        /// </summary>
        public const string SERVER_SHORTNAME = "s";
        public const string SERVER_LONGNAME = "server";

        /// <summary>
        /// "p" is the most reused short name here. PATH, PASSWORD and PARAMETERS use it too, so
        /// wherever two of these four meet, only their long forms differ.
        /// </summary>
        public const string PORT_SHORTNAME = "p";
        public const string PORT_LONGNAME = "port";

        public const string INPROC_SHORTNAME = "i";
        public const string INPROC_LONGNAME = "inproc";

        public const string SERIALIZATIONFORMAT_SHORTNAME = "sf";
        public const string SERIALIZATIONFORMAT_LONGNAME = "serialization-format";

        /// <summary>
        /// "t" is shared with TIMEOUT and LOGGINGTYPE.
        /// </summary>
        public const string TOPOLOGY_SHORTNAME = "t";
        public const string TOPOLOGY_LONGNAME = "topology";

        /// <summary>
        /// Kept apart from the EVICTION pair further down, whose values are "ev" and "eviction".
        /// EVICTIONRATIO below uses "er".
        /// </summary>
        public const string EVICTIONPOLICY_SHORTNAME = "ep";
        public const string EVICTIONPOLICY_LONGNAME = "eviction-policy";

        public const string EVICTIONRATIO_SHORTNAME = "er";
        public const string EVICTIONRATIO_LONGNAME = "eviction-ratio";

        public const string CLEANUPINTERVAL_SHORTNAME = "ci";
        public const string CLEANUPINTERVAL_LONGNAME = "cleanup-interval";

        public const string REPLICATIONSTRATEGY_SHORTNAME = "rs";
        public const string REPLICATIONSTRATEGY_LONGNAME = "replication-strategy";

        /// <summary>
        /// "cp" is also CONFIGPATH's short name, although the long forms "cluster-port" and
        /// "config-path" differ.
        /// </summary>
        public const string CLUSTERPORT_SHORTNAME = "cp";
        public const string CLUSTERPORT_LONGNAME = "cluster-port";

        /// <summary>
        /// "dp" is also DEFAULTPROVIDER's short name.
        /// </summary>
        public const string DEFAULTPRIORITY_SHORTNAME = "dp";
        public const string DEFAULTPRIORITY_LONGNAME = "default-priority";

        /// <summary>
        /// Both short names in this pair and the next repeat earlier ones: "p" as with PORT, and
        /// "cp" as with CLUSTERPORT.
        /// </summary>
        public const string PATH_SHORTNAME = "p";
        public const string PATH_LONGNAME = "path";

        public const string CONFIGPATH_SHORTNAME = "cp";
        public const string CONFIGPATH_LONGNAME = "config-path";

        public const string PERSISTENCESTORENAME_SHORTNAME = "psn";
        public const string PERSISTENCESTORENAME_LONGNAME = "persistence-store-name";

        public const string NEWPERSISTENCESTORE_SHORTNAME = "nps";
        public const string NEWPERSISTENCESTORE_LONGNAME = "new-persistence-store";

        /// <summary>
        /// This pair and the two after it run together without blank lines. Each still follows the
        /// SHORTNAME and LONGNAME convention and has a short name found nowhere else in the class.
        /// </summary>
        public const string PERSISTENCESTORECONNECTIONSTRING_SHORTNAME = "pscs";
        public const string PERSISTENCESTORECONNECTIONSTRING_LONGNAME = "persistence-store-connection-string";
        public const string LUCENEINDEXPATH_SHORTNAME = "lip";
        public const string LUCENEINDEXPATH_LONGNAME = "lucene-index-path";
        public const string USEEXISTINGINDEX_SHORTNAME = "uei";
        public const string USEEXISTINGINDEX_LONGNAME = "use-existing-index";

        public const string INMEMORYSTORETYPE_SHORTNAME = "imst";
        public const string INMEMORYSTORETYPE_LONGNAME = "in-memory-store-type";

        /// <summary>
        /// "f" is also FORMAT's short name.
        /// </summary>
        public const string FORCE_SHORTNAME = "f";
        public const string FORCE_LONGNAME = "force";

        public const string REMOVEIFUNAVAILABLE_SHORTNAME = "ru";
        public const string REMOVEIFUNAVAILABLE_LONGNAME = "remove-unavaiable";

        /// <summary>
        /// "fn" is shared with FIRSTNAME and FILENAMES. FILENAME and FILENAMES differ only by the
        /// plural in the long form.
        /// </summary>
        public const string FILENAME_SHORTNAME = "fn";
        public const string FILENAME_LONGNAME = "file-name";

        public const string PROCESSID_SHORTNAME = "pid";
        public const string PROCESSID_LONGNAME = "process-id";

        public const string WAITFORCOMPLETION_SHORTNAME = "wfc";
        public const string WAITFORCOMPLETION_LONGNAME = "wait-for-completion";

        public const string BRIDGEPORT_SHORTNAME = "bp";
        public const string BRIDGEPORT_LONGNAME = "bridge-port";

        public const string MAXQUEUESIZE_SHORTNAME = "mqs";
        public const string MAXQUEUESIZE_LONGNAME = "max-queue-size";

        public const string REPLICATORQUEUESIZE_SHORTNAME = "rqs";
        public const string REPLICATORQUEUESIZE_LONGNAME = "replicator-queue-size";

        public const string QUEUEREPLICATIONINTERVAL_SHORTNAME = "qri";
        public const string QUEUEREPLICATIONINTERVAL_LONGNAME = "queue-replication-interval";

        public const string CONNECTIONRETRYINTERVAL_SHORTNAME = "cri";
        public const string CONNECTIONRETRYINTERVAL_LONGNAME = "connection-retry-interval";

        public const string QUEUEOPTIMIZED_SHORTNAME = "qo";
        public const string QUEUEOPTIMIZED_LONGNAME = "queue-optimized";

        /// <summary>
        /// The other identity options below follow this pattern with leading letters added: "cuid",
        /// "auid", "nauid", "mauid" and "dbuid", each with its own long form.
        /// </summary>
        public const string USERID_SHORTNAME = "uid";
        public const string USERID_LONGNAME = "user-id";

        /// <summary>
        /// Unlike the other password options, which use "cup", "dbp", "ap", "map" or "tcpw", this
        /// one has the single letter "p", the same as PORT, PATH and PARAMETERS.
        /// </summary>
        public const string PASSWORD_SHORTNAME = "p";
        public const string PASSWORD_LONGNAME = "password";

        public const string CLIENTCACHENAME_SHORTNAME = "ccn";
        public const string CLIENTCACHENAME_LONGNAME = "client-cache-name";

        /// <summary>
        /// "d" is the short name of six pairs: DATASET, DISABLE, DESTINATION, DETAIL, DURATION and
        /// DATATYPE.
        /// </summary>
        public const string DATASET_SHORTNAME = "d";
        public const string DATASET_LONGNAME = "dataset";

        /// <summary>
        /// GRACEFULSTOP and ISGRACEFULSTOP are separate pairs with different values on both sides
        /// ("gs"/"graceful-stop" and "igs"/"is-graceful-stop"), so they never collide.
        /// </summary>
        public const string GRACEFULSTOP_SHORTNAME = "gs";
        public const string GRACEFULSTOP_LONGNAME = "graceful-stop";

        public const string ISGRACEFULSTOP_SHORTNAME = "igs";
        public const string ISGRACEFULSTOP_LONGNAME = "is-graceful-stop";

        public const string EXISTINGSERVER_SHORTNAME = "es";
        public const string EXISTINGSERVER_LONGNAME = "existing-server";

        /// <summary>
        /// "n" is also NODE's short name, while NODENAME uses "nn".
        /// </summary>
        public const string NAME_SHORTNAME = "n";
        public const string NAME_LONGNAME = "name";

        public const string VALUE_SHORTNAME = "v";
        public const string VALUE_LONGNAME = "value";

        /// <summary>
        /// "sc" and TARGETCACHE's "tc" have server variants "scs" and "tcs" further down. "tc" is
        /// also THREADCOUNT's short name.
        /// </summary>
        public const string SOURCECACHE_SHORTNAME = "sc";
        public const string SOURCECACHE_LONGNAME = "source-cache";

        public const string TARGETCACHE_SHORTNAME = "tc";
        public const string TARGETCACHE_LONGNAME = "target-cache";

        public const string ISSTOPFORMAINTENANCE_SHORTNAME = "isfm";
        public const string ISSTOPFORMAINTENANCE_LONGNAME = "is-stop-for-maintenance";

        /// <summary>
        /// "t", the same as TOPOLOGY and LOGGINGTYPE.
        /// </summary>
        public const string TIMEOUT_SHORTNAME = "t";
        public const string TIMEOUT_LONGNAME = "timeout";

        public const string KEY_SHORTNAME = "k";
        public const string KEY_LONGNAME = "key";

        /// <summary>
        /// "fn", the same as FILENAME and FILENAMES.
        /// </summary>
        public const string FIRSTNAME_SHORTNAME = "fn";
        public const string FIRSTNAME_LONGNAME = "first-name";

        public const string LASTNAME_SHORTNAME = "ln";
        public const string LASTNAME_LONGNAME = "last-name";

        /// <summary>
        /// "e" is shared by four pairs: EMAIL, ENABLE, EXPIRY and ENVIRONMENT.
        /// </summary>
        public const string EMAIL_SHORTNAME = "e";
        public const string EMAIL_LONGNAME = "email";

        /// <summary>
        /// "c" is shared by six pairs: CLIENTS, COMPANY, CITY, COUNTRY, CLASS and CONTINUOUS.
        /// COMPANY, CITY and COUNTRY are declared next to each other with the same "c".
        /// </summary>
        public const string CLIENTS_SHORTNAME = "c";
        public const string CLIENTS_LONGNAME = "clients";

        public const string COMPANY_SHORTNAME = "c";
        public const string COMPANY_LONGNAME = "company";

        /// <summary>
        /// "a" is also ATTRIBUTES' short name.
        /// </summary>
        public const string ADDRESS_SHORTNAME = "a";
        public const string ADDRESS_LONGNAME = "address";

        public const string CITY_SHORTNAME = "c";
        public const string CITY_LONGNAME = "city";

        public const string STATE_SHORTNAME = "s";
        public const string STATE_LONGNAME = "state";

        public const string COUNTRY_SHORTNAME = "c";
        public const string COUNTRY_LONGNAME = "country";

        /// <summary>
        /// "pn" is also PROVIDERNAME's short name.
        /// </summary>
        public const string PHONENUMBER_SHORTNAME = "pn";
        public const string PHONENUMBER_LONGNAME = "phone-number";

        public const string ZIPCODE_SHORTNAME = "zc";
        public const string ZIPCODE_LONGNAME = "zip-code";

        public const string KEYTYPE_SHORTNAME = "kt";
        public const string KEYTYPE_LONGNAME = "key-type";

        public const string AUTHCODE_SHORTNAME = "ac";
        public const string AUTHCODE_LONGNAME = "auth-code";

        /// <summary>
        /// "r" is shared with READTHRU, RETRIES and REGISTERAS.
        /// </summary>
        public const string REACTIVATE_SHORTNAME = "r";
        public const string REACTIVATE_LONGNAME = "reactivate";

        public const string RECURRING_SHORTNAME = "rc";
        public const string RECURRING_LONGNAME = "recurring";

        public const string LICENSEDURATION_SHORTNAME = "ld";
        public const string LICENSEDURATION_LONGNAME = "license-duration";

        public const string OFFLINEACTIVATE_SHORTNAME = "oa";
        public const string OFFLINEACTIVATE_LONGNAME = "offline-activate";

        /// <summary>
        /// "od" is also OPERATIONDELAY's short name, while OFFLINEACTIVATE just above has "oa".
        /// </summary>
        public const string OFFLINEDEACTIVATE_SHORTNAME = "od";
        public const string OFFLINEDEACTIVATE_LONGNAME = "offline-deactivate";

        /// <summary>
        /// Both single letters here are already taken: "e" by EMAIL and "d" by DATASET.
        /// </summary>
        public const string ENABLE_SHORTNAME = "e";
        public const string ENABLE_LONGNAME = "enable";

        public const string DISABLE_SHORTNAME = "d";
        public const string DISABLE_LONGNAME = "disable";

        public const string REFRESHPREFERENCE_SHORTNAME = "rp";
        public const string REFRESHPREFERENCE_LONGNAME = "refresh-preference";
        public const string SOURCECACHESERVER_SHORTNAME = "scs";
        public const string SOURCECACHESERVER_LONGNAME = "source-cache-server";
        public const string TARGETCACHESERVER_SHORTNAME = "tcs";
        public const string TARGETCACHESERVER_LONGNAME = "target-cache-server";
        public const string BULKSIZE_SHORTNAME = "bs";
        public const string BULKSIZE_LONGNAME = "bulk-size";
        /// <summary>
        /// Related expiry options use longer short names: ABSOLUTEEXPIRATION is "ae" and
        /// SLIDINGEXPIRATION is "se".
        /// </summary>
        public const string EXPIRY_SHORTNAME = "e";
        public const string EXPIRY_LONGNAME = "expiry";
        public const string NOLOGO_SHORTNAME = "nl";
        public const string NOLOGO_LONGNAME = "no-logo";
        public const string HELP_SHORTNAME = "h";
        public const string HELP_LONGNAME = "help";
        /// <summary>
        /// "ap" is shared with ADMINPASSWORD and NODEADMINPASSWORD.
        /// </summary>
        public const string ASSEMBLYPATH_SHORTNAME = "ap";
        public const string ASSEMBLYPATH_LONGNAME = "assembly-path";
        public const string CLASS_SHORTNAME = "c";
        public const string CLASS_LONGNAME = "class";
        public const string PARAMETERS_SHORTNAME = "p";
        public const string PARAMETERS_LONGNAME = "parameters";
        /// <summary>
        /// Both long forms here are single unhyphenated words, unlike most multi-word long names in
        /// this class.
        /// </summary>
        public const string READTHRU_SHORTNAME = "r";
        public const string READTHRU_LONGNAME = "readthru";
        public const string WRITETHRU_SHORTNAME = "w";
        public const string WRITETHRU_LONGNAME = "writethru";
        public const string PROVIDERNAME_SHORTNAME = "pn";
        public const string PROVIDERNAME_LONGNAME = "provider-name";
        public const string NODEPLOY_SHORTNAME = "nd";
        public const string NODEPLOY_LONGNAME = "no-deploy";
        public const string DEPENDENTASSEMBLYPATH_SHORTNAME = "dap";
        public const string DEPENDENTASSEMBLYPATH_LONGNAME = "dependent-assembly-path";
        public const string DEFAULTPROVIDER_SHORTNAME = "dp";
        public const string DEFAULTPROVIDER_LONGNAME = "default-provider";
        public const string ISBATCHING_SHORTNAME = "ib";
        public const string ISBATCHING_LONGNAME = "is-batching";
        public const string OPERATIONDELAY_SHORTNAME = "od";
        public const string OPERATIONDELAY_LONGNAME = "operation-delay";
        public const string BATCHINTERVAL_SHORTNAME = "bi";
        public const string BATCHINTERVAL_LONGNAME = "batch-interval";
        public const string OPERATIONPERSECOND_SHORTNAME = "ops";
        public const string OPERATIONPERSECOND_LONGNAME = "operation-per-second";
        public const string OPERATIONQUEUELIMIT_SHORTNAME = "oql";
        public const string OPERATIONQUEUELIMIT_LONGNAME = "operation-queue-limit";
        public const string OPERATIONEVICTIONRATIO_SHORTNAME = "oer";
        public const string OPERATIONEVICTIONRATIO_LONGNAME = "operation-eviction-ratio";
        /// <summary>
        /// "cs" is also CHUNKSIZE's short name.
        /// </summary>
        public const string CACHESERVER_SHORTNAME = "cs";
        public const string CACHESERVER_LONGNAME = "cache-server";
        public const string MODE_SHORTNAME = "m";
        public const string MODE_LONGNAME = "mode";
        public const string ENVIRONMENT_SHORTNAME = "e";
        public const string ENVIRONMENT_LONGNAME = "environment";
        /// <summary>
        /// INSTALLTYPE has a long-name constant and no short-name constant, so only
        /// "--install-type" can be built for it from this class.
        /// </summary>
        public const string INSTALLTYPE_LONGNAME = "install-type";
        public const string NEWSERVER_SHORTNAME = "ns";
        public const string NEWSERVER_LONGNAME = "new-server";
        /// <summary>
        /// "cn", the same as CACHENAME and COUNTERNAMES.
        /// </summary>
        public const string CLIENTNODE_SHORTNAME = "cn";
        public const string CLIENTNODE_LONGNAME = "client-node";
        public const string UPDATESERVERCONFIG_SHORTNAME = "usc";
        public const string UPDATESERVERCONFIG_LONGNAME = "update-server-config";
        public const string ACQUIRESERVERMAPPING_SHORTNAME = "asm";
        public const string ACQUIRESERVERMAPPING_LONGNAME = "acquire-server-mapping";
        public const string NODE_SHORTNAME = "n";
        public const string NODE_LONGNAME = "node";
        public const string NODENAME_SHORTNAME = "nn";
        public const string NODENAME_LONGNAME = "node-name";
        public const string USEGMSAAUTHENTICATION_SHORTNAME = "uga";
        public const string USEGMSAAUTHENTICATION_LONGNAME = "use-gmsa-authentication";
        /// <summary>
        /// "al" is also ACCESSLEVEL's short name.
        /// </summary>
        public const string ATTRIBUTESLIST_SHORTNAME = "al";
        public const string ATTRIBUTESLIST_LONGNAME = "attributes-list";
        public const string ATTRIBUTES_SHORTNAME = "a";
        public const string ATTRIBUTES_LONGNAME = "attributes";
        public const string NONCOMPACTATTRIBUTES_SHORTNAME = "nca";
        public const string NONCOMPACTATTRIBUTES_LONGNAME = "non-compact-attributes";
        public const string CACHEUSERID_SHORTNAME = "cuid";
        public const string CACHEUSERID_LONGNAME = "cache-user-id";
        public const string CACHEUSERPASSWORD_SHORTNAME = "cup";
        public const string CACHEUSERPASSWORD_LONGNAME = "cache-user-password";
        public const string ADMINUSERID_SHORTNAME = "auid";
        public const string ADMINUSERID_LONGNAME = "admin-user-id";
        public const string NODEADMINUSERID_SHORTNAME = "nauid";
        public const string NODEADMINUSERID_LONGNAME = "node-admin-user-id";
        public const string MACHINEADMINUSERID_SHORTNAME = "mauid";
        public const string MACHINEADMINUSERID_LONGNAME = "machine-admin-user-id";
        public const string DIRECTORYBROWSINGUSERID_SHORTNAME = "dbuid";
        public const string DIRECTORYBROWSINGUSERID_LONGNAME = "directory-browsing-user-id";
        public const string DIRECTORYBROWSINGPASSWORD_SHORTNAME = "dbp";
        public const string DIRECTORYBROWSINGPASSWORD_LONGNAME = "directory-browsing-password";
        public const string ADMINPASSWORD_SHORTNAME = "ap";
        public const string ADMINPASSWORD_LONGNAME = "admin-password";
        /// <summary>
        /// Both values equal ADMINPASSWORD's "ap" and "admin-password", so the two constants are
        /// interchangeable at any comparison. NODEADMINUSERID and NODEADMINNAME, by contrast, have
        /// values of their own.
        /// </summary>
        public const string NODEADMINPASSWORD_SHORTNAME = "ap";
        public const string NODEADMINPASSWORD_LONGNAME = "admin-password";
        public const string MACHINEADMINPASSWORD_SHORTNAME = "map";
        public const string MACHINEADMINPASSWORD_LONGNAME = "machine-admin-password";
        /// <summary>
        /// "se" is also SLIDINGEXPIRATION's short name.
        /// </summary>
        public const string SCHEDULEEXPRESSION_SHORTNAME = "se";
        public const string SCHEDULEEXPRESSION_LONGNAME = "schedule-expression";
        public const string SCHEDULEOPTION_SHORTNAME = "so";
        public const string SCHEDULEOPTION_LONGNAME = "schedule-option";
        public const string USERORGROUPNAME_SHORTNAME = "uogn";
        public const string USERORGROUPNAME_LONGNAME = "user-or-group-name";
        public const string NODEADMINNAME_SHORTNAME = "nan";
        public const string NODEADMINNAME_LONGNAME = "node-admin-name";
        public const string NODEADMINDN_SHORTNAME = "nadn";
        public const string NODEADMINDN_LONGNAME = "node-admin-dn";
        public const string USERNAME_SHORTNAME = "un";
        public const string USERNAME_LONGNAME = "user-name";
        public const string USERORGROUPDN_SHORTNAME = "uogdn";
        public const string USERORGROUPDN_LONGNAME = "user-or-group-dn";
        public const string USERDN_SHORTNAME = "udn";
        public const string USERDN_LONGNAME = "user-dn";
        public const string ACCESSLEVEL_SHORTNAME = "al";
        public const string ACCESSLEVEL_LONGNAME = "access-level";
        public const string DOMAINCONTROLLER_SHORTNAME = "dc";
        public const string DOMAINCONTROLLER_LONGNAME = "domain-controller";
        public const string DOMAINCONTROLLERPORT_SHORTNAME = "dcp";
        public const string DOMAINCONTROLLERPORT_LONGNAME = "domain-controller-port";
        public const string SECONDARYDOMAINCONTROLLER_SHORTNAME = "sdc";
        public const string SECONDARYDOMAINCONTROLLER_LONGNAME = "secondary-domain-controller";
        public const string SECONDARYDOMAINCONTROLLERPORT_SHORTNAME = "sdcp";
        public const string SECONDARYDOMAINCONTROLLERPORT_LONGNAME = "secondary-domain-controller-port";
        /// <summary>
        /// "ds" is also DATASIZE's short name.
        /// </summary>
        public const string DISABLESECURITY_SHORTNAME = "ds";
        public const string DISABLESECURITY_LONGNAME = "disable-security";
        public const string ATTRIBUTETYPES_SHORTNAME = "at";
        public const string ATTRIBUTETYPES_LONGNAME = "attribute-types";
        public const string POLLFORDATASETSTOREFRESH_SHORTNAME = "pfdtr";
        public const string POLLFORDATASETSTOREFRESH_LONGNAME = "poll-for-datasets-to-refresh";
        public const string RETRIES_SHORTNAME = "r";
        public const string RETRIES_LONGNAME = "retries";
        /// <summary>
        /// "ri" is shared by three interval options: RETRYINTERVAL, REFRESHINTERVAL and
        /// REPORTINGINTERVAL.
        /// </summary>
        public const string RETRYINTERVAL_SHORTNAME = "ri";
        public const string RETRYINTERVAL_LONGNAME = "retry-interval";
        public const string REFRESHINTERVAL_SHORTNAME = "ri";
        public const string REFRESHINTERVAL_LONGNAME = "refresh-interval";
        public const string ITEMCOUNT_SHORTNAME = "ic";
        public const string ITEMCOUNT_LONGNAME = "item-count";
        /// <summary>
        /// ITEMCOUNT and ITEMSCOUNT share "ic", and their long forms differ by one letter
        /// ("item-count" and "items-count").
        /// </summary>
        public const string ITEMSCOUNT_SHORTNAME = "ic";
        public const string ITEMSCOUNT_LONGNAME = "items-count";
        public const string SIZE_SHORTNAME = "s";
        public const string SIZE_LONGNAME = "size";
        public const string ABSOLUTEEXPIRATION_SHORTNAME = "ae";
        public const string ABSOLUTEEXPIRATION_LONGNAME = "absolute-expiration";
        public const string CLEARJSS_SHORTNAME = "cj";
        public const string CLEARJSS_LONGNAME = "clear-jss";
        public const string MAXTASKS_SHORTNAME = "mt";
        public const string MAXTASKS_LONGNAME = "max-tasks";
        public const string CHUNKSIZE_SHORTNAME = "cs";
        public const string CHUNKSIZE_LONGNAME = "chunk-size";
        public const string QUEUESIZE_SHORTNAME = "qs";
        public const string QUEUESIZE_LONGNAME = "queue-size";
        public const string MAXEXCEPTIONS_SHORTNAME = "me";
        public const string MAXEXCEPTIONS_LONGNAME = "max-exceptions";
        public const string OPTIMISTIC_SHORTNAME = "o";
        public const string OPTIMISTIC_LONGNAME = "optimistic";
        public const string FILESIZE_SHORTNAME = "fs";
        public const string FILESIZE_LONGNAME = "file-size";
        public const string ERRORTHRESHOLD_SHORTNAME = "et";
        public const string ERRORTHRESHOLD_LONGNAME = "error-threshold";
        public const string KEYCOUNT_SHORTNAME = "kc";
        public const string KEYCOUNT_LONGNAME = "key-count";
        public const string KEYFILTER_SHORTNAME = "kf";
        public const string KEYFILTER_LONGNAME = "key-filter";
        public const string WRITECREDENTIALSTOSERVICECONFIG_SHORTNAME = "wctsc";
        public const string WRITECREDENTIALSTOSERVICECONFIG_LONGNAME = "write-credentials-to-service-config";
        public const string PROTOCOLVERSION_SHORTNAME = "pv";
        public const string PROTOCOLVERSION_LONGNAME = "protocol-version";
        /// <summary>
        /// The identifiers read CUSTOMCERTIFICATE while the values read leaf-cert. Only the values
        /// are joined with a prefix to form option text. The password pair below follows the same
        /// scheme with "lcpw".
        /// </summary>
        public const string CUSTOMCERTIFICATEPATH_SHORTNAME = "lcp";
        public const string CUSTOMCERTIFICATEPATH_LONGNAME = "leaf-cert-path";
        public const string USEMUTUALTLS_SHORTNAME = "umtf";
        public const string USEMUTUALTLS_LONGNAME = "use-mutual-tls";
        public const string CLIENTCERTIFICATEPATH_SHORTNAME = "ccp";
        public const string CLIENTCERTIFICATEPATH_LONGNAME = "client-cert-path";
        /// <summary>
        /// The TLS certificate pair uses "tcp" and "tcpw", which are distinct from TARGETCACHE's
        /// "tc".
        /// </summary>
        public const string TLSCERTPATH_SHORTNAME = "tcp";
        public const string TLSCERTPATH_LONGNAME = "tls-cert-path";
        public const string TLSCERTPASSWORD_SHORTNAME = "tcpw";
        public const string TLSCERTPASSWORD_LONGNAME = "tls-cert-password";
        public const string CUSTOMCERTIFICATEPASSWORD_SHORTNAME = "lcpw";
        public const string CUSTOMCERTIFICATEPASSWORD_LONGNAME = "leaf-cert-password";
        public const string COUNTERNAMES_SHORTNAME = "cn";
        public const string COUNTERNAMES_LONGNAME = "counter-names";
        public const string DONOTSHOWDEFAULTCOUNTERS_SHORTNAME = "dnsdc";
        public const string DONOTSHOWDEFAULTCOUNTERS_LONGNAME = "do-not-show-default-counters";
        public const string CONTINUOUS_SHORTNAME = "c";
        public const string CONTINUOUS_LONGNAME = "continuous";
        public const string SAMPLEINTERVAL_SHORTNAME = "si";
        public const string SAMPLEINTERVAL_LONGNAME = "sample-interval";
        /// <summary>
        /// "f", the same as FORCE. DATAFORMAT further down uses "df".
        /// </summary>
        public const string FORMAT_SHORTNAME = "f";
        public const string FORMAT_LONGNAME = "format";
        public const string MAXSAMPLES_SHORTNAME = "ms";
        public const string MAXSAMPLES_LONGNAME = "max-samples";
        public const string FILENAMES_SHORTNAME = "fn";
        public const string FILENAMES_LONGNAME = "file-names";
        public const string DESTINATION_SHORTNAME = "d";
        public const string DESTINATION_LONGNAME = "destination";
        public const string JSON_SHORTNAME = "j";
        public const string JSON_LONGNAME = "json";
        public const string DETAIL_SHORTNAME = "d";
        public const string DETAIL_LONGNAME = "detail";
        public const string SHOWALL_SHORTNAME = "sa";
        public const string SHOWALL_LONGNAME = "show-all";
        public const string TESTCASEITERATIONS_SHORTNAME = "tci";
        public const string TESTCASEITERATIONS_LONGNAME = "test-case-iterations";
        public const string TESTCASEITERATIONDELAY_SHORTNAME = "tcid";
        public const string TESTCASEITERATIONDELAY_LONGNAME = "test-case-iteration-delay";
        public const string GETSPERITERATION_SHORTNAME = "gpi";
        public const string GETSPERITERATION_LONGNAME = "gets-per-iteration";
        public const string UPDATESPERITERATION_SHORTNAME = "upi";
        public const string UPDATESPERITERATION_LONGNAME = "updates-per-iteration";
        public const string DATASIZE_SHORTNAME = "ds";
        public const string DATASIZE_LONGNAME = "data-size";
        public const string SLIDINGEXPIRATION_SHORTNAME = "se";
        public const string SLIDINGEXPIRATION_LONGNAME = "sliding-expiration";
        public const string THREADCOUNT_SHORTNAME = "tc";
        public const string THREADCOUNT_LONGNAME = "thread-count";
        public const string REPORTINGINTERVAL_SHORTNAME = "ri";
        public const string REPORTINGINTERVAL_LONGNAME = "reporting-interval";
        public const string CACHEFULLNAME_SHORTNAME = "cfn";
        public const string CACHEFULLNAME_LONGNAME = "cache-full-name";
        public const string SERVERS_SHORTNAME = "s";
        public const string SERVERS_LONGNAME = "servers";
        /// <summary>
        /// The long form is camelCase ("registerAs") rather than lower-case hyphenated text.
        /// </summary>
        public const string REGISTERAS_SHORTNAME = "r";
        public const string REGISTERAS_LONGNAME = "registerAs";
        public const string REREGISTERMACHINE_SHORTNAME = "rm";
        public const string REREGISTERMACHINE_LONGNAME = "reregister-machine";
        public const string DURATION_SHORTNAME = "d";
        public const string DURATION_LONGNAME = "duration";
        public const string OBJECTSIZE_SHORTNAME = "os";
        public const string OBJECTSIZE_LONGNAME = "object-size";
        public const string READWRITERATIO_SHORTNAME = "rwr";
        public const string READWRITERATIO_LONGNAME = "read-write-ratio";
        public const string CLIENTCACHETYPE_SHORTNAME = "cct";
        public const string CLIENTCACHETYPE_LONGNAME = "client-cache-type";
        /// <summary>
        /// Both short forms here are whole words ("sqlquery", "l2fallback") and both long forms are
        /// camelCase, so neither follows the hyphenated pattern used by most pairs.
        /// </summary>
        public const string FailQueryOnPartialDataset_SHORTNAME = "sqlquery";
        public const string FailQueryOnPartialDataset_LONGNAME = "failQueryOnPartialDataset";
        public const string DisableL2FallbackOnMiss_SHORTNAME = "l2fallback";
        public const string DisableL2FallbackOnMiss_LONGNAME = "disableL2FallbackOnMiss";
        public const string DATARELOADTHRESHOLD_SHORTNAME = "drt";
        public const string DATARELOADTHRESHOLD_LONGNAME = "data-reload-threshold";
        public const string DATAFORMAT_SHORTNAME = "df";
        public const string DATAFORMAT_LONGNAME = "data-format";
        /// <summary>
        /// "d" again, and the long form "datatype" has no hyphen, unlike DATAFORMAT's
        /// "data-format".
        /// </summary>
        public const string DATATYPE_SHORTNAME = "d";
        public const string DATATYPE_LONGNAME = "datatype";
        /// <summary>
        /// The identifiers of these pairs do not match letter for letter (BRIDGERSERVER against
        /// BRIDGESERVER, CACHESERVER against CACHESERVR), so searching for one identifier does not
        /// find its partner. The short form "lbBs" mixes upper and lower case.
        /// </summary>
        public const string LOADBALANCERBRIDGERSERVER_SHORTNAME = "lbBs";
        public const string LOADBALANCERBRIDGESERVER_LONGNAME = "loadBalancer-bridgeServer";
        public const string LOADBALANCERCACHESERVER_SHORTNAME = "lbcs";
        public const string LOADBALANCERCACHESERVR_LONGNAME = "loadBalancer-cacherServer";
        public const string LOADBALANCERENABLED_SHORTNAME = "lbe";
        public const string LOADBALANCERENABLED_LONGNAME = "loadBalancer-enable";
        public const string DOMAINSERVER_SHORTNAME = "dns";
        public const string DOMAINSERVER_LONGNAME = "dns-server";
        /// <summary>
        /// The long forms in this group mix camelCase with hyphens. The client flag's pair is just
        /// "ce" and "clientEnabled".
        /// </summary>
        public const string OPENTELEMETRYENABLED_SHORTNAME = "otele";
        public const string OPENTELEMETRYENABLED_LONGNAME = "openTelemtry-enabled";
        public const string OPENTELEMETRYCLIENTENABLED_SHORTNAME = "ce";
        public const string OPENTELEMETRYCLIENTENABLED_LONGNAME = "clientEnabled";
        public const string OPENTELEMETRYMETRICSENDPOINT_SHORTNAME = "otelmep";
        public const string OPENTELEMETRYMETRICSENDPOINT_LONGNAME = "openTelemtryMetrics-endpoint";
        public const string OPENTELEMETRYLOGSENDPOINT_SHORTNAME = "otellog";
        public const string OPENTELEMETRYLOGSENDPOINT_LONGNAME = "openTelemtrylog-endpoint";
        /// <summary>
        /// These long forms are bare words ("level", "type"). LOGGINGTYPE also shares "t" with
        /// TOPOLOGY and TIMEOUT.
        /// </summary>
        public const string LOGLEVEL_SHORTNAME = "ll";
        public const string LOGLEVEL_LONGNAME = "level";
        public const string LOGGINGTYPE_SHORTNAME = "t";
        public const string LOGGINGTYPE_LONGNAME = "type";
        public const string ENABLECLIENTCACHE_SHORTNAME = "ecc";
        public const string ENABLECLIENTCACHE_LONGNAME = "enable-client-cache";
        public const string EVICTION_SHORTNAME = "ev";
        public const string EVICTION_LONGNAME = "eviction";
        public const string CLIENTPOLLINGINTERVAL_SHORTNAME = "cpi";
        public const string CLIENTPOLLINGINTERVAL_LONGNAME = "client-polling-interval";

        /// <summary>
        /// Returns "-" on every platform. CommandParameter.ToString prepends it to short names, so
        /// help text shows dash forms even where CommandParameter.Prefix would choose "/".
        /// </summary>
        public static string ShortPrefix
        {
            get
            {
                return "-";
            }
        }

        /// <summary>
        /// Joined with a long name, for example with CACHENAME_LONGNAME it gives "--cache-name".
        /// </summary>
        public static string LongPrefix
        {
            get
            {
                return "--";
            }
        }

        /// <summary>
        /// Read once when the class is first initialised and never refreshed.
        /// CommandParameter.Prefix compares it with PlatformID.Win32NT to choose "/".
        /// </summary>
        public static readonly PlatformID OS = Environment.OSVersion.Platform;
    }
}
