// Stand-in for LdapForNet's connection (the library is not served): connect, simple bind and
// search, done by System.DirectoryServices.Protocols. Connect opens a socket to the server first,
// so an unreachable server fails there, as a "Connect Error".
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Protocols = System.DirectoryServices.Protocols;
using static LdapForNet.Native.Native;

namespace LdapForNet
{
    public enum LdapSchema
    {
        LDAP,
        LDAPS
    }

    public class LdapException : Exception
    {
        public LdapException(string message, int resultCode = 0, Exception innerException = null) : base(message, innerException)
        {
            ResultCode = resultCode;
        }

        public int ResultCode { get; }
    }

    public class DirectoryResponse
    {
    }

    public class SearchRequest
    {
        public SearchRequest(string distinguishedName, string filter, LdapSearchScope scope, params string[] attributes)
        {
            DistinguishedName = distinguishedName;
            Filter = filter;
            Scope = scope;
            Attributes = attributes == null ? new List<string>() : new List<string>(attributes);
        }

        public string DistinguishedName { get; set; }
        public string Filter { get; set; }
        public LdapSearchScope Scope { get; set; }
        public List<string> Attributes { get; }
        public TimeSpan TimeLimit { get; set; }
        public int SizeLimit { get; set; }
    }

    public class SearchResponse : DirectoryResponse
    {
        public List<LdapEntry> Entries { get; } = new List<LdapEntry>();
    }

    public class LdapConnection : IDisposable
    {
        private const int ServerDown = 81;
        private const int ConnectError = 91;

        private Protocols.LdapConnection _connection;
        private TimeSpan _timeLimit;
        private TimeSpan _networkTimeout = TimeSpan.FromSeconds(30);

        public void Connect(string hostname, int port, LdapSchema schema = LdapSchema.LDAP)
        {
            try
            {
                using (var probe = new TcpClient())
                {
                    if (!probe.ConnectAsync(hostname, port).Wait(_networkTimeout))
                        throw new TimeoutException("Timed out connecting to " + hostname + ":" + port);
                }
            }
            catch (Exception e)
            {
                throw new LdapException("Connect Error: " + hostname + ":" + port + " " + (e.InnerException ?? e).Message, ConnectError, e);
            }

            _connection?.Dispose();
            _connection = new Protocols.LdapConnection(new Protocols.LdapDirectoryIdentifier(hostname, port)) { Timeout = _networkTimeout };
            _connection.SessionOptions.ProtocolVersion = 3;
            _connection.SessionOptions.SecureSocketLayer = schema == LdapSchema.LDAPS;
        }

        public void Bind(string mechanism, string userDn, string password)
        {
            // Only SIMPLE binds are accepted. LdapForNet itself also binds with SASL mechanisms
            // such as GSSAPI, DIGEST-MD5 and EXTERNAL, which this stub rejects with an
            // LdapException.
            if (!string.Equals(mechanism, "SIMPLE", StringComparison.OrdinalIgnoreCase))
                throw new LdapException("Bind mechanism '" + mechanism + "' is not supported");

            Call(() =>
            {
                if (string.IsNullOrEmpty(userDn))
                {
                    _connection.AuthType = Protocols.AuthType.Anonymous;
                    _connection.Bind();
                }
                else
                {
                    _connection.AuthType = Protocols.AuthType.Basic;
                    _connection.Bind(new NetworkCredential(userDn, password));
                }
                return 0;
            });
        }

        /// <summary>
        /// Options other than the time limit and the network timeout are dropped here without
        /// error, whereas LdapForNet hands each option to the native LDAP library.
        /// </summary>
        public void SetOption(LdapOption option, int value)
        {
            if (option == LdapOption.LDAP_OPT_TIMELIMIT)
                _timeLimit = TimeSpan.FromSeconds(value);
            else if (option == LdapOption.LDAP_OPT_NETWORK_TIMEOUT)
            {
                _networkTimeout = TimeSpan.FromSeconds(value);
                if (_connection != null) _connection.Timeout = _networkTimeout;
            }
        }

        public IList<LdapEntry> Search(string @base, string filter, string[] attributes = null, LdapSearchScope scope = LdapSearchScope.LDAP_SCOPE_SUBTREE)
        {
            return ((SearchResponse)SendRequest(new SearchRequest(@base, filter, scope, attributes))).Entries;
        }

        public DirectoryResponse SendRequest(SearchRequest request)
        {
            var searchRequest = new Protocols.SearchRequest(request.DistinguishedName, request.Filter, (Protocols.SearchScope)(int)request.Scope, request.Attributes.ToArray())
            {
                TimeLimit = request.TimeLimit > TimeSpan.Zero ? request.TimeLimit : _timeLimit,
                SizeLimit = request.SizeLimit
            };
            var found = Call(() => (Protocols.SearchResponse)_connection.SendRequest(searchRequest));

            var response = new SearchResponse();
            foreach (Protocols.SearchResultEntry entry in found.Entries)
            {
                var attributes = new Dictionary<string, List<string>>();
                foreach (string name in entry.Attributes.AttributeNames)
                    attributes[name] = entry.Attributes[name].GetValues(typeof(string)).Cast<string>().ToList();
                response.Entries.Add(new LdapEntry(entry.DistinguishedName, attributes));
            }
            return response;
        }

        public void Dispose()
        {
            _connection?.Dispose();
            _connection = null;
        }

        private T Call<T>(Func<T> call)
        {
            if (_connection == null)
                throw new LdapException("Connect Error: not connected", ConnectError);
            try
            {
                return call();
            }
            catch (Protocols.LdapException e) when (e.ErrorCode == ServerDown || e.ErrorCode == ConnectError)
            {
                throw new LdapException("Connect Error: " + e.Message, e.ErrorCode, e);
            }
            catch (Protocols.LdapException e)
            {
                throw new LdapException(e.Message + (string.IsNullOrEmpty(e.ServerErrorMessage) ? "" : " " + e.ServerErrorMessage), e.ErrorCode, e);
            }
            catch (Protocols.DirectoryOperationException e)
            {
                throw new LdapException(e.Message, (int)(e.Response?.ResultCode ?? 0), e);
            }
        }
    }
}
