/*
 * Starts the cache service as a separate dotnet process with an install folder written for one
 * cache and a RESP password in its environment. Over a raw RESP connection it then checks which
 * commands are refused before authentication and which AUTH forms are accepted. The process is
 * killed and its folder removed whatever the outcome.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace Alachisoft.NCache.Tests.Resp
{
    public class RespAuthTests
    {
        /// <summary>
        /// The RESP gate reads NCACHE_RESP_PASSWORD once per process, so the service runs in a
        /// process of its own, started from the daemon the way it is shipped.
        /// </summary>
        [Fact]
        public void PasswordFromTheEnvironmentIsRequiredAndAWrongOneRefused()
        {
            string dir = Path.Combine(Path.GetTempPath(), "ncache-resp-auth-" + Guid.NewGuid().ToString("N"));
            // Two free ports are taken; the first is the RESP port the client connects to.
            int respPort = RespServerFixture.FreePort();
            RespServerFixture.WriteInstall(dir, "authCache", respPort, RespServerFixture.FreePort());

            ProcessStartInfo start = new ProcessStartInfo("dotnet") { UseShellExecute = false };
            start.ArgumentList.Add(typeof(Alachisoft.NCache.Hosting.Service.NCacheService).Assembly.Location);
            start.Environment["NCACHE_INSTALL_DIR"] = dir;
            start.Environment["NCACHE_RESP_PASSWORD"] = "s3cret";
            using (Process service = Process.Start(start))
            {
                try
                {
                    using (RespClient c = ConnectWhenUp(respPort, service))
                    {
                        // Any command before AUTH gets NOAUTH; a one-argument AUTH with a wrong
                        // password and a two-argument AUTH for a user other than default both get
                        // WRONGPASS.
                        Assert.Equal("-NOAUTH Authentication required.", c.Call("GET", "k"));
                        Assert.Equal("-WRONGPASS invalid username-password pair or user is disabled.", c.Call("AUTH", "wrong"));
                        Assert.Equal("-WRONGPASS invalid username-password pair or user is disabled.", c.Call("AUTH", "admin", "s3cret"));
                        // HELLO with protocol 2 is refused as well until authenticated.
                        Assert.StartsWith("-NOAUTH HELLO must be called", (string)c.Call("HELLO", "2"));
                        // Only the default user with the environment's password succeeds, after
                        // which ordinary commands work.
                        Assert.Equal("+OK", c.Call("AUTH", "default", "s3cret"));
                        Assert.Equal("+OK", c.Call("SET", "k", "v"));
                        Assert.Equal("v", c.Call("GET", "k"));
                    }
                }
                finally
                {
                    // Kill(true) ends the service's child processes too; the wait lets the process
                    // release the folder before it is deleted.
                    service.Kill(true);
                    service.WaitForExit();
                    // A file still in use only leaves the temporary folder behind instead of
                    // failing the test.
                    try { Directory.Delete(dir, true); } catch (IOException) { }
                }
            }
        }

        /// <summary>
        /// Retries every 100 ms while the service starts; once 300 retries have passed or the
        /// process has exited, the SocketException is no longer caught and reaches the test.
        /// </summary>
        private static RespClient ConnectWhenUp(int port, Process service)
        {
            for (int i = 0; ; i++)
            {
                try { return new RespClient(port); }
                catch (SocketException) when (i < 300 && !service.HasExited) { Thread.Sleep(100); }
            }
        }
    }
}
