using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Alachisoft.NCache.Common.Util;
using Alachisoft.NCache.Management;
using Xunit;

namespace Alachisoft.NCache.Tests.Management
{
    /// <summary>The fixture sets the process's install folder and service settings, so its tests run alone.</summary>
    [CollectionDefinition("Management service", DisableParallelization = true)]
    public class ManagementServiceCollection : ICollectionFixture<ManagementServiceFixture>
    {
    }

    /// <summary>
    /// One local cache started as the service starts it (CacheServer from config.ncconf) and the
    /// management calls served the way the service host serves them: on the bind address and
    /// management port of the service's settings.
    /// </summary>
    public sealed class ManagementServiceFixture : IDisposable
    {
        public const string CacheName = "mgmtCache";

        public string Dir { get; } = Path.Combine(Path.GetTempPath(), "ncache-mgmt-" + Guid.NewGuid().ToString("N"));
        public CacheServer Server { get; } = new CacheServer();

        public ManagementServiceFixture()
        {
            Directory.CreateDirectory(Path.Combine(Dir, "bin", "service"));
            Directory.CreateDirectory(Path.Combine(Dir, "config"));
            File.WriteAllText(Path.Combine(Dir, "bin", "service", "Alachisoft.NCache.Daemon.dll.config"),
                "<configuration><appSettings>" +
                "<add key=\"NCacheServer.BindToClusterIP\" value=\"127.0.0.1\"/>" +
                "<add key=\"NCacheServer.ManagementPort\" value=\"" + FreePort() + "\"/>" +
                "<add key=\"NCacheServer.Port\" value=\"" + FreePort() + "\"/>" +
                "</appSettings></configuration>");
            File.WriteAllText(Path.Combine(Dir, "config", "config.ncconf"),
                "<configuration><cache-config cache-name=\"" + CacheName + "\">" +
                "<cache-settings inproc=\"False\" auto-start=\"True\"><logging enabled=\"False\"/><cleanup interval=\"1\"/>" +
                "<storage type=\"heap\" cache-size=\"64\"/><cache-topology topology=\"local-cache\"/></cache-settings>" +
                "</cache-config></configuration>");
            Environment.SetEnvironmentVariable("NCACHE_INSTALL_DIR", Dir);
            ServiceConfiguration.Load();

            Server.StartCache(CacheConfigManager.ConfigFile, CacheName);
            Server.StartManagement(ServiceConfiguration.LoadBindToClusterIp(), ServiceConfiguration.ManagementPort);
        }

        /// <summary>A free port that no other test is handed (see <see cref="Cluster.PartitionOfReplicasTests.FreePortPair"/>).</summary>
        public static int FreePort() => Cluster.PartitionOfReplicasTests.FreePortPair();

        public void Dispose()
        {
            Server.StopManagement();
            Server.StopAllCaches();
            Environment.SetEnvironmentVariable("NCACHE_INSTALL_DIR", null);
            try { Directory.Delete(Dir, true); } catch (IOException) { }
        }
    }
}
