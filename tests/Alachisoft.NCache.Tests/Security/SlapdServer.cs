using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace Alachisoft.NCache.Tests.Security
{
    /// <summary>Runs only where Debian's slapd is installed; skips with a message elsewhere.</summary>
    public sealed class SlapdFactAttribute : FactAttribute
    {
        public SlapdFactAttribute()
        {
            if (!File.Exists(SlapdServer.Slapd))
                Skip = "slapd is not installed (apt-get install slapd)";
        }
    }

    /// <summary>
    /// A throwaway slapd on a free loopback port, with a directory made for the test. slapd takes only
    /// DNs as simple-bind names while the provider binds as "UserId@domain" (an AD principal name), so
    /// alice's password sits on an entry named that way, beside her account entry. Her account name
    /// (sAMAccountName) is that same sign-in name, as in a directory where the bind name is name@domain.
    /// As Active Directory does, it takes a name with an empty password as an anonymous bind. Alice is
    /// also in Operators, and Operators and Auditors are members of each other.
    /// </summary>
    public sealed class SlapdServer : IDisposable
    {
        public const string Slapd = "/usr/sbin/slapd";
        public const string UserId = "uid=alice", Password = "alice-pw", UserDn = "cn=alice,dc=example,dc=com", BindDn = "uid=alice@example.com";

        private const string Schema = @"
attributetype ( 1.3.6.1.4.1.4203.666.11.1 NAME 'sAMAccountName' EQUALITY caseIgnoreMatch SUBSTR caseIgnoreSubstringsMatch SYNTAX 1.3.6.1.4.1.1466.115.121.1.15 SINGLE-VALUE )
attributetype ( 1.3.6.1.4.1.4203.666.11.2 NAME 'memberOf' EQUALITY distinguishedNameMatch SYNTAX 1.3.6.1.4.1.1466.115.121.1.12 )
attributetype ( 1.3.6.1.4.1.4203.666.11.3 NAME 'objectCategory' EQUALITY caseIgnoreMatch SYNTAX 1.3.6.1.4.1.1466.115.121.1.15 )
objectclass ( 1.3.6.1.4.1.4203.666.11.4 NAME 'user' SUP top AUXILIARY MAY ( sAMAccountName $ memberOf $ objectCategory ) )
";

        private const string Data = @"dn: dc=com
objectClass: domain
dc: com

dn: dc=example,dc=com
objectClass: domain
dc: example

dn: cn=alice,dc=example,dc=com
objectClass: person
objectClass: user
cn: alice
sn: Alice
sAMAccountName: uid=alice
objectCategory: person
memberOf: cn=CacheAdmins,dc=example,dc=com
memberOf: CN=Operators,dc=example,dc=com

dn: uid=alice@example.com
objectClass: account
objectClass: simpleSecurityObject
uid: alice@example.com
userPassword: alice-pw

dn: cn=Operators,dc=example,dc=com
objectClass: organizationalRole
objectClass: user
cn: Operators
sAMAccountName: Operators
memberOf: CN=Auditors,dc=example,dc=com

dn: cn=Auditors,dc=example,dc=com
objectClass: organizationalRole
objectClass: user
cn: Auditors
sAMAccountName: Auditors
memberOf: CN=Operators,dc=example,dc=com
";

        private readonly string _dir = Path.Combine(Path.GetTempPath(), "slapd-" + Guid.NewGuid().ToString("N"));
        private readonly Process _slapd;

        public SlapdServer()
        {
            if (!File.Exists(Slapd)) return;
            Directory.CreateDirectory(Path.Combine(_dir, "db"));
            File.WriteAllText(Path.Combine(_dir, "ad.schema"), Schema);
            File.WriteAllText(Path.Combine(_dir, "data.ldif"), Data);
            string config = Path.Combine(_dir, "slapd.conf");
            File.WriteAllText(config, $@"include /etc/ldap/schema/core.schema
include /etc/ldap/schema/cosine.schema
include {_dir}/ad.schema
pidfile {_dir}/slapd.pid
modulepath /usr/lib/ldap
moduleload back_mdb
allow bind_anon_dn
database mdb
suffix """"
directory {_dir}/db
");
            Run("/usr/sbin/slapadd", $"-f {config} -l {_dir}/data.ldif");

            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            _slapd = Process.Start(Slapd, $"-f {config} -h ldap://127.0.0.1:{Port}/ -d 0");
            for (int i = 0; i < 100; i++)
            {
                try { using (new TcpClient("127.0.0.1", Port)) return; }
                catch (SocketException) { Thread.Sleep(100); }
            }
            Dispose();
            throw new InvalidOperationException("slapd did not start on port " + Port);
        }

        public int Port { get; }

        private static void Run(string file, string arguments)
        {
            using var process = Process.Start(new ProcessStartInfo(file, arguments) { RedirectStandardError = true });
            string error = process.StandardError.ReadToEnd();
            process.WaitForExit();
            if (process.ExitCode != 0) throw new InvalidOperationException(file + " failed: " + error);
        }

        public void Dispose()
        {
            if (_slapd == null) return;
            if (!_slapd.HasExited) _slapd.Kill();
            _slapd.WaitForExit();
            Directory.Delete(_dir, true);
        }
    }
}
