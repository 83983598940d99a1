/*
 * Builds a throwaway server install folder for the service's tests and makes it the process's
 * install folder through NCACHE_INSTALL_DIR. The constructor writes the service's settings, with
 * loopback binding and freshly drawn ports, then a config.ncconf with one local-cache entry per
 * requested cache and a resp.ncconf with one RESP listener per cache. Dispose clears the variable
 * and deletes the folder. The variable is process-wide, so instances should not overlap: disposing
 * one clears it even if a later instance set it. Resp and Complete form a small RESP client for
 * the tests.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace Alachisoft.NCache.Tests.Service
{
    /// <summary>
    /// The service's tests set the process-wide install folder (NCACHE_INSTALL_DIR), so they run
    /// alone, after the parallel collections.
    /// </summary>
    [CollectionDefinition("Service install", DisableParallelization = true)]
    public class ServiceInstallCollection
    {
    }

    /// <summary>
    /// A fresh server install folder (bin/service with the service's settings, config/) on free
    /// loopback ports, made the process's install folder.
    /// </summary>
    internal sealed class ServiceInstall : IDisposable
    {
        /// <summary>
        /// Each instance gets its own folder under the temp path; the "N" format gives 32 hex
        /// digits with no dashes.
        /// </summary>
        public string Dir { get; } = Path.Combine(Path.GetTempPath(), "ncache-svc-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Only the HTTP and monitor ports are kept for tests to reach; the other ports in the
        /// settings are drawn inline and not exposed.
        /// </summary>
        public int HttpPort { get; } = FreePort();
        public int MonitorPort { get; } = FreePort();

        /// <param name="caches">Name, auto-start and RESP port of each cache.</param>
        public ServiceInstall(params (string Name, bool AutoStart, int RespPort)[] caches)
        {
            // CreateDirectory also makes every missing parent, so Dir itself comes into being
            // here.
            Directory.CreateDirectory(Path.Combine(Dir, "bin", "service"));
            Directory.CreateDirectory(Path.Combine(Dir, "config"));
            // Every FreePort call draws a different port, so the server, management, HTTP, monitor
            // and metric listeners never share one.
            File.WriteAllText(Path.Combine(Dir, "bin", "service", "Alachisoft.NCache.Daemon.dll.config"),
                "<configuration><appSettings>" +
                "<add key=\"NCacheServer.BindToClusterIP\" value=\"127.0.0.1\"/>" +
                "<add key=\"NCacheServer.Port\" value=\"" + FreePort() + "\"/>" +
                "<add key=\"NCacheServer.ManagementPort\" value=\"" + FreePort() + "\"/>" +
                "<add key=\"NCacheServer.EnableRespServer\" value=\"true\"/>" +
                "<add key=\"NCacheServer.ServiceHttpPort\" value=\"" + HttpPort + "\"/>" +
                "<add key=\"NCacheServer.MonitorServerPort\" value=\"" + MonitorPort + "\"/>" +
                "<add key=\"NCacheServer.EnablePrometheusMonitoring\" value=\"true\"/>" +
                "<add key=\"NCacheServer.MetricServerPort\" value=\"" + FreePort() + "\"/>" +
                "</appSettings></configuration>");

            StringBuilder config = new StringBuilder("<configuration>");
            StringBuilder resp = new StringBuilder("<configuration><resp-servers>");
            foreach (var cache in caches)
            {
                // A bool concatenates as True or False, the value the auto-start attribute gets.
                // Names go in without XML escaping, so cache names must not hold quotes or angle
                // brackets.
                config.Append("<cache-config cache-name=\"" + cache.Name + "\"><cache-settings inproc=\"False\" auto-start=\"" + cache.AutoStart + "\">" +
                    "<logging enabled=\"False\"/><cache-topology topology=\"local-cache\"/></cache-settings></cache-config>");
                // Each RESP listener binds to loopback on the port the caller gave; that port is
                // not checked here.
                resp.Append("<resp-server cache-id=\"" + cache.Name + "\" enabled=\"true\" port=\"" + cache.RespPort + "\" bind-ip=\"127.0.0.1\"/>");
            }
            // The closing tags are appended just before writing; with no caches both files hold
            // empty root elements.
            File.WriteAllText(Path.Combine(Dir, "config", "config.ncconf"), config.Append("</configuration>").ToString());
            File.WriteAllText(Path.Combine(Dir, "config", "resp.ncconf"), resp.Append("</resp-servers></configuration>").ToString());
            // This is set last, so the variable only ever names a folder whose files already
            // exist.
            Environment.SetEnvironmentVariable("NCACHE_INSTALL_DIR", Dir);
        }

        /// <summary>A free port that no other test is handed (see <see cref="Cluster.PartitionOfReplicasTests.FreePortPair"/>).</summary>
        public static int FreePort() => Cluster.PartitionOfReplicasTests.FreePortPair();

        /// <summary>Sends one RESP command on the stream and returns the reply's text up to its end.</summary>
        public static string Resp(Stream stream, params string[] parts)
        {
            // A command is a RESP array of bulk strings. For example, Resp(s, "GET", "k") sends
            // *2\r\n$3\r\nGET\r\n$1\r\nk\r\n.
            StringBuilder command = new StringBuilder("*" + parts.Length + "\r\n");
            // The $ length is the part's UTF-8 byte count, not its character count, so non-ASCII
            // parts are framed by their bytes.
            foreach (string part in parts)
                command.Append("$" + Encoding.UTF8.GetByteCount(part) + "\r\n" + part + "\r\n");
            byte[] bytes = Encoding.UTF8.GetBytes(command.ToString());
            stream.Write(bytes, 0, bytes.Length);

            StringBuilder reply = new StringBuilder();
            byte[] buffer = new byte[4096];
            do
            {
                // A read of 0 means the peer closed; the loop then stops and returns whatever text
                // arrived.
                int read = stream.Read(buffer, 0, buffer.Length);
                if (read == 0) break;
                reply.Append(Encoding.UTF8.GetString(buffer, 0, read));
            }
            while (!Complete(reply.ToString()));
            return reply.ToString();
        }

        /// <summary>
        /// Only a bulk string ($) waits for its payload. Any other reply, arrays included, counts
        /// as whole as soon as the text read so far ends in CRLF.
        /// </summary>
        private static bool Complete(string reply)
        {
            // An empty reply fails this check, so reply[0] below is never read on empty text.
            if (!reply.EndsWith("\r\n")) return false;
            if (reply[0] != '$') return true;
            // The length is the text between '$' and the first CR.
            int length = int.Parse(reply.Substring(1, reply.IndexOf('\r') - 1));
            // For $5\r\nhello\r\n, the newline is at index 3, so the reply needs 3+1+5+2 = 11
            // characters, which it has. A negative length such as $-1 marks a null bulk string and
            // completes at once.
            return length < 0 || reply.Length >= reply.IndexOf('\n') + 1 + length + 2;
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("NCACHE_INSTALL_DIR", null);
            // Only IOException is swallowed, so a folder still in use is left behind; other
            // exceptions, such as UnauthorizedAccessException, still propagate.
            try { Directory.Delete(Dir, true); } catch (IOException) { }
        }
    }
}
