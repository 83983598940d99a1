/*
 * Declares an interface that exposes a task through a settable property, and an internal enum that
 * lists management operation names.
 */
using System.Threading.Tasks;

namespace Alachisoft.NCache.PremiseProvider
{
    public interface IAsyncOperation
    {
        /// <summary>
        /// The setter lets another object replace the task, so a caller should read the property
        /// when it needs the task rather than keep an earlier reference.
        /// </summary>
        Task Task { get; set; }
    }

    /// <summary>
    /// No values are assigned, so members count up from zero in the order they are declared;
    /// inserting or reordering members changes the numbers behind every later name.
    /// </summary>
    enum OperationType
    {
        APPLYTLSCONFIGURATION,
        CREATECACHE,
        REMOVECACHE,
        REMOVENODE,
        ADDEXISTINGCACHE,
        STARTNODE,
        STARTCACHE,
        STOPCACHE,
        ADDSERVERNODE,
        REMOVESERVERNODE,        
        STOPNODE,
        STOPNODEGRACEFUL,
        RESTARTNODE,
        DEPLOYPROVIDER,
        GETPROVIDER,
        APPLYHOTCONFIGURATION,
        APPLYCONFIGURATION,
        RESTARTCACHE,
        STARTBRIDGE,
        ADDBRIDGENODE,
        REMOVEBRIDGE,
        REMOVEBRIDGENODE,
        STARTBRIDGENODE,
        STOPBRIDGE,
        STOPBRIDGENODE,
        ADDBRIDGECACHE,
        REMOVEBRIDGECACHE,
        STARTBRIDGCACHEESTATETRANSFER,
        CHANGEBRIDGECACHEROLE,
        STOPNODEFORMAINTENANCE,
        EXITMAINTENANCEMODE,
        SAVEPERFMONLOGS,
        SAVENODEPERFMONLOGS,
        APPLYCLIENTNODECONFIGURATION,
        NICCHANGE,
        CLEARCACHE,
        REMOVECLIENTCACHE,
        ENABLECLIENTCACHE,
        DISABLECLIENTCACHE,
        MAKEACTIVE,
        RESTARTBRIDGE,
        LEAVEBRIDGE,
        REMOVECACHEFROMBRIDGEFORCE,
        CANNOTREMOVE,
        RUNNINGCACHESTATUS,
        STARTTESTSTRESS,
        REMOVEPERSISTENCESTOREOWNERINFO,
        TESTPERSISTENCESTORECONNECTION,
        VALIDATEINDEXPATH,
        ACTIVATNCACHE,
        REGISTEREVAL,
        EXTENEDEVAL,
        UPDATESECURITYCONFIG,
        TAKEDUMP,
        GETKEK,
        GETCEK
    }
}
