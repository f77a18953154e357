using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using ScreenCopy;
using Xunit;

namespace Tests
{
    /// <summary>
    /// QueryToolVer's URL stays as written; the test reaches the update server's stand-in, or
    /// nothing, as the process's HTTP proxy.
    /// </summary>
    public class LiveUpdateTests
    {
        /// <summary>
        /// Port 0 lets the system choose a free port. Stopping the listener releases it for the
        /// caller.
        /// </summary>
        private static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static BsReceiveData QueryThroughProxy(int _port)
        {
            // Mono's HttpClient takes its proxy from http_proxy, read as each client is made.
            Environment.SetEnvironmentVariable("http_proxy", "http://127.0.0.1:" + _port);
            try
            {
                // .Result blocks until the query's task completes.
                return ScreenCopy.LiveUpdate.QueryToolVer("1.0.0.0", 1).Result;
            }
            finally
            {
                // http_proxy is cleared in finally, so a failed assertion doesn't leave later
                // tests going through this proxy.
                Environment.SetEnvironmentVariable("http_proxy", null);
            }
        }

        [Fact]
        public void OlderVersionGetsTheServersUpdate()
        {
            int port = FreePort();
            Process server = Process.Start(new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "UpdateServer.exe"), port.ToString())
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            try
            {
                // Reading the server's first output line waits until its listener is up, so the
                // query isn't sent too early.
                Assert.StartsWith("Listening", server.StandardOutput.ReadLine());

                BsReceiveData rev = QueryThroughProxy(port);

                Assert.Equal(0, rev.Code);
                Assert.Equal("http://127.0.0.1:" + port + "/files/ScreenCopy_update.zip", rev.Data.FileUrl);
                Assert.Equal("ScreenCopy 1.0.1.0", rev.Data.Description);
            }
            finally
            {
                server.Kill();
            }
        }

        [Fact]
        public void NothingListeningGives0x1905()
        {
            // This is the code the test expects when the proxy port refuses connections.
            Assert.Equal(0x1905, QueryThroughProxy(FreePort()).Code);
        }

        [Fact]
        public void ServerThatNeverAnswersTimesOutWith0x1904()
        {
            // The connection is accepted into the listener's backlog but never answered, so the
            // query can only end by timing out.
            TcpListener silent = new TcpListener(IPAddress.Loopback, 0);
            silent.Start();
            try
            {
                Stopwatch watch = Stopwatch.StartNew();
                Assert.Equal(0x1904, QueryThroughProxy(((IPEndPoint)silent.LocalEndpoint).Port).Code);
                // The elapsed time must lie between 4.5 and 15 seconds, so the timeout neither
                // fires at once nor hangs.
                Assert.InRange(watch.Elapsed.TotalSeconds, 4.5, 15);
            }
            finally
            {
                silent.Stop();
            }
        }
    }
}
