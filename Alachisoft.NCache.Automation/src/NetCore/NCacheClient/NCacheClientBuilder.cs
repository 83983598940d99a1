using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

using Alachisoft.NCache.Automation.Util;
using Alachisoft.NCache.Client;
using Alachisoft.NCache.Runtime.Caching;

namespace Alachisoft.NCache.Automation.NetCore.NCacheClient
{
    /// <summary>
    /// Configures and creates an NCache client instance (<see cref="ICache"/>).
    /// Chain the fluent methods and finish with <see cref="Build()"/>.
    /// Every method returns the same builder so calls can be chained.
    /// Servers can be given as "host" / "host:port" (IPv6 as "[addr]" / "[addr]:port"); entries with no port get <see cref="DefaultPort"/>.
    /// </summary>
    public sealed class NCacheClientBuilder
    {
        /// <summary>Port assigned to server entries without an explicit port.</summary>
        public const int DefaultPort = 9800;

        /// <summary>
        /// Splitting on any of these lets one list mix commas, semicolons and whitespace;
        /// RemoveEmptyEntries in the parser drops the empty pieces left by runs of separators.
        /// </summary>
        private static readonly char[] ServerSeparators = { ',', ';', ' ', '\n', '\r', '\t' };
        private readonly string _cacheName;
        private readonly CacheConnectionOptions _options;

        private NCacheClientBuilder(string cacheName)
        {
            // Null, empty and whitespace-only names are all rejected here, so the cache name held
            // afterwards is never blank.
            if (string.IsNullOrWhiteSpace(cacheName)) throw new ArgumentException("Cache name must be provided.", nameof(cacheName));

            _cacheName = cacheName.Trim();
            // The list starts empty so the add methods and Validate can use it without a null
            // check, unless Configure replaces it.
            _options = new CacheConnectionOptions { ServerList = new List<ServerInfo>() };

        }

        /// <summary>Starts building a client for the given cache.</summary>
        public static NCacheClientBuilder ForCache(string cacheName) => new NCacheClientBuilder(cacheName);

        /// <summary>Cache this builder targets.</summary>
        public string CacheName => _cacheName;

        /// <summary>Servers configured so far, in the order they were added.</summary>
        public IReadOnlyList<ServerInfo> Servers => _options.ServerList.ToList().AsReadOnly();

        /// <summary>
        /// Authenticates with cache username and password.
        /// If user Id and password are empty then no authentication will be used and internally no security options will be set.
        /// </summary>
        /// <param name="userId">Cache username.</param>
        /// <param name="password">Cache password.</param>
        public NCacheClientBuilder WithCredentials(string userId, string password)
        {
            // Credentials are set only when at least one of the two values is non-empty; passing
            // null or empty for both leaves any existing Security untouched.
            if (!string.IsNullOrEmpty(userId) || !string.IsNullOrEmpty(password))
            {
                // A password with no user id is rejected, but an empty password with a user id is
                // accepted.
                if (string.IsNullOrWhiteSpace(userId))
                    throw new ArgumentException("User id must be provided.", nameof(userId));
                if (password == null)
                    throw new ArgumentNullException(nameof(password));
                _options.Security = new SecurityOptions() { UserCredentials = new Credentials(userId, password) };
            }
            return this;
        }

        public NCacheClientBuilder IgnoreClientCache()
        {
            _options.IgnoreClientCache = true;
            return this;
        }

        /// <summary>Authenticates with cache credentials.</summary>
        /// <param name="credentials">Cache credentials.</param>
        public NCacheClientBuilder WithCredentials(Credentials credentials)
        {
            // This sets UserCredentials directly on the options, while the other overload sets it
            // through a new SecurityOptions.
            _options.UserCredentials = credentials ?? throw new ArgumentNullException(nameof(credentials));
            return this;
        }

        /// <summary>Adds a server by host and port.</summary>
        /// <param name="host">Server host name or IP address.</param>
        /// <param name="port">Cache server port (1-65535). Defaults to <see cref="DefaultPort"/>.</param>
        public NCacheClientBuilder AddServer(string host, int port = DefaultPort)
        {
            if (string.IsNullOrWhiteSpace(host)) throw new ArgumentException("Host must be provided.", nameof(host));
            // The port is checked before the ServerInfo is made, so an out-of-range port never
            // reaches the server list.
            ValidatePort(port, host);
            return AddServer(new ServerInfo(host.Trim(), port), isLoadBalancerEnabled: false);
        }

        /// <summary>Adds a server.</summary>
        /// <param name="server">Server to add.</param>
        /// <param name="isLoadBalancerEnabled">Whether client requests should be routed through this server.</param>
        public NCacheClientBuilder AddServer(ServerInfo server, bool isLoadBalancerEnabled = false)
        {
            if (server == null) throw new ArgumentNullException(nameof(server));
            // Duplicates are matched by name ignoring case plus exact port, so "Node1:9800" and
            // "node1:9800" count as one server.
            bool exist = _options.ServerList.Any(s => string.Equals(s.Name, server.Name, StringComparison.OrdinalIgnoreCase) && s.Port == server.Port);
            // The flag is set on the passed instance even when it is a duplicate and is not added
            // to the list.
            server.IsLoadBalancer = isLoadBalancerEnabled;
            if (!exist)
                _options.ServerList.Add(server);

            return this;
        }

        /// <summary>
        /// Adds multiple <see cref="ServerInfo"/> entries.
        /// </summary>
        /// <param name="servers">Servers to add.</param>
        /// <param name="isLoadBalancerEnabled">Whether client requests should be routed through added servers.</param>
        /// <returns>The same <see cref="NCacheClientBuilder"/> instance for fluent chaining.</returns>
        public NCacheClientBuilder AddServers(IEnumerable<ServerInfo> servers, bool isLoadBalancerEnabled)
        {
            if (servers == null) throw new ArgumentNullException(nameof(servers));
            foreach (var server in servers)
            {
                // Each entry goes through the single-server overload, so null entries throw and
                // duplicates are skipped there too.
                AddServer(server, isLoadBalancerEnabled);
            }

            return this;
        }

        /// <summary>
        /// Adds servers from an NCache server-list string.
        /// </summary>
        /// <param name="serverList">Server list; entries separated by commas, semicolons or whitespace (e.g. "node1:9800,node2:9800", "[fe80::1]:9800"). If an entry omits the port, DefaultPort is used. If null or white space, the deployed server list of the cache is fetched.</param>
        /// <param name="isLoadBalancerEnabled">Whether client requests should be routed through added servers. Default: false.</param>
        /// <returns>The same <see cref="NCacheClientBuilder"/> instance for fluent chaining.</returns>
        public NCacheClientBuilder AddServers(string serverList, bool isLoadBalancerEnabled = false)
        {
            if (string.IsNullOrWhiteSpace(serverList))
            {
                // A blank list falls back to the servers deployed for this cache; that result is
                // then parsed like any user-supplied list.
                serverList = ToolsUtil.GetDeployedServers(_cacheName);
            }

            return AddServers(ParseServerList(serverList), isLoadBalancerEnabled);
        }

        /// <summary>
        /// Parses an NCache server-list string into <see cref="ServerInfo"/> entries, defaulting a missing port to <see cref="DefaultPort"/>.
        /// </summary>
        /// <param name="serverList">Server list; entries separated by commas, semicolons or whitespace (e.g. "node1:9800,node2:9800", "[fe80::1]:9800"). If an entry omits the port, DefaultPort is used.</param>
        public static IReadOnlyList<ServerInfo> ParseServerList(string serverList)
        {
            if (serverList == null) throw new ArgumentNullException(nameof(serverList));

            var servers = new List<ServerInfo>();
            foreach (var rawEntry in serverList.Split(ServerSeparators, StringSplitOptions.RemoveEmptyEntries))
            {
                var entry = rawEntry.Trim();
                // Guards against an entry that becomes empty after trimming.
                if (entry.Length == 0) continue;

                (var name, var port) = ParseEndpoint(entry);
                servers.Add(new ServerInfo(name, port));
            }
            return servers;
        }

        /// <summary>
        /// Set advanced options or user credentials. For advance options refer to the client API.
        /// </summary>
        /// <param name="configure">The options to change the defaults.</param>
        public NCacheClientBuilder Configure(Action<CacheConnectionOptions> configure)
        {
            if (configure == null) throw new ArgumentNullException(nameof(configure));

            configure(_options);
            return this;
        }

        /// <summary>
        /// Builds (without connecting) the <see cref="CacheConnectionOptions"/> assembled from this builder.
        /// </summary>
        /// <remarks>
        /// Use this when you want NCache to open the connection for you, e.g. with <c>using var cache = Cache.Connect(builder.BuildOptions())</c>.
        /// </remarks>
        /// <returns>The assembled <see cref="CacheConnectionOptions"/>.</returns>
        public CacheConnectionOptions BuildOptions()
        {
            Validate();

            // Validation runs first so a builder without servers fails before any TLS identity is
            // applied.
            return ToolsUtil.ApplyClientTlsIdentity(_options);
        }

        /// <summary>
        /// Builds the configured cache client.
        /// </summary>
        /// <returns>An <see cref="ICache"/> instance.</returns>
        public ICache Build()
        {
            Validate();

            var tlsOptions = ToolsUtil.ApplyClientTlsIdentity(_options);
            // The two trailing nulls are cast so the call picks the intended GetCache overload.
            return CacheManager.GetCache(_cacheName, tlsOptions, (string) null, (CacheConnectionOptions) null);
        }

        /// <summary>
        /// Configures a client certificate for Mutual TLS (mTLS) authentication.
        /// </summary>
        /// <param name="certificatePath">
        /// Path to the client certificate file. Supports:
        /// <list type="bullet">
        /// <item>Certificate stores (e.g., "LocalMachine\My")</item>
        /// <item>Certificate file paths (.crt, .cer, .pem, .pfx, .p12)</item>
        /// </list>
        /// </param>
        /// <returns>The same <see cref="NCacheClientBuilder"/> instance for fluent chaining.</returns>
        /// <example>
        /// <code>
        /// // Using a certificate from Windows certificate store
        /// var client = NCacheClientBuilder
        ///     .ForCache("demoCache")
        ///     .AddServer("node1", 9800)
        ///     .WithClientCertificate(@"LocalMachine\My")
        ///     .Build();
        /// 
        /// // Using a certificate file
        /// var client = NCacheClientBuilder
        ///     .ForCache("demoCache")
        ///     .AddServer("node1", 9800)
        ///     .WithClientCertificate("/path/to/client-cert.pfx")
        ///     .Build();
        /// </code>
        /// </example>
        public NCacheClientBuilder WithClientCertificate(string certificatePath)
        {
            // The path is stored as given, with no null or existence check here.
            _options.TLSCertPath = certificatePath;
            return this;
        }

        private void Validate()
        {
            // The null check covers a ServerList replaced through Configure.
            if (_options.ServerList == null || _options.ServerList.Count == 0)
                throw new InvalidOperationException("No servers configured for cache '" + _cacheName + "'. Call AddServer/AddServers before Build.");
        }
        private static (string Name, int Port) ParseEndpoint(string entry)
        {
            // A bracketed entry is IPv6; the brackets are removed, so "[fe80::1]:9800" gives host
            // "fe80::1" and port 9800.
            if (entry.StartsWith("[", StringComparison.Ordinal))
            {
                var end = entry.IndexOf(']');
                if (end < 0)
                    throw new FormatException("Invalid server entry '" + entry + "': missing closing ']' for IPv6 address.");

                var address = entry.Substring(1, end - 1);
                var rest = entry.Substring(end + 1);
                // "[fe80::1]" with nothing after the bracket gets the default port.
                if (rest.Length == 0) return (address, DefaultPort);
                if (rest[0] != ':')
                    throw new FormatException("Invalid server entry '" + entry + "': expected ':port' after ']'.");

                return (address, ParsePort(rest.Substring(1), entry));
            }

            // A bare IPv6 address such as "fe80::1" has several colons and cannot carry a port
            // without brackets, so the whole entry is the host on the default port.
            if (entry.Count(c => c == ':') > 1)
                return (entry, DefaultPort);

            var colon = entry.IndexOf(':');
            if (colon < 0)
                return (entry, DefaultPort);

            // Exactly one colon splits host and port: "node1:9801" gives "node1" and 9801.
            var host = entry.Substring(0, colon);
            if (host.Length == 0)
                throw new FormatException("Invalid server entry '" + entry + "': host is empty.");

            return (host, ParsePort(entry.Substring(colon + 1), entry));
        }

        private static int ParsePort(string text, string entry)
        {
            // NumberStyles.None rejects signs, spaces and separators, so "+80" and " 80" fail; a
            // value too large for int also fails here rather than overflowing.
            if (!int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out var port))
                throw new FormatException($"Invalid server entry '{entry}': port '{text}' is not a number.");

            ValidatePort(port, entry);
            return port;
        }

        private static void ValidatePort(int port, string context)
        {
            // Port 0 is rejected along with anything above 65535.
            if (port < 1 || port > 65535)
                throw new ArgumentOutOfRangeException(nameof(port), port, "Port for '" + context + "' must be between 1 and 65535.");
        }
    }
}
