// Tests of MeshMapper and PortMappingSession through the stand-in server's TCP relay.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace MeshCentralRouter.Tests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test has its own server process and echo
    /// listener, and Dispose stops both.
    /// </summary>
    public sealed class PortMappingTests : IDisposable
    {
        private readonly StandInServer server = StandInServer.Start();
        /// <summary>
        /// Port 0 lets the system choose a free loopback port, which is read back through EchoPort.
        /// </summary>
        private readonly TcpListener echo = new TcpListener(IPAddress.Loopback, 0);

        public PortMappingTests()
        {
            echo.Start();
            // The accept loop ends when Stop makes AcceptTcpClientAsync throw. Each accepted
            // client copies everything it reads back to itself until the other side closes.
            Task.Run(async () =>
            {
                while (true)
                {
                    TcpClient peer;
                    try { peer = await echo.AcceptTcpClientAsync(); } catch (Exception) { return; }
                    _ = Task.Run(async () => { using (peer) { try { await peer.GetStream().CopyToAsync(peer.GetStream()); } catch (IOException) { } } });
                }
            });
        }

        public void Dispose() { echo.Stop(); server.Dispose(); }

        private int EchoPort { get { return ((IPEndPoint)echo.LocalEndpoint).Port; } }

        /// <summary>
        /// The auth token travels in the control URL's query string. Start opens the local
        /// listener, whose port is then read from LocalPort.
        /// </summary>
        private PortMappingSession Session(string auth, bool prepareOnly = false)
        {
            var client = new MeshCentralServer { wsurl = new Uri("ws://127.0.0.1:" + server.Port + "/control.ashx?auth=" + auth) };
            var session = new PortMappingSession(client, server.NodeId, EchoPort, 0, "echo", true, 0, false) { PrepareOnly = prepareOnly };
            session.Start();
            return session;
        }

        private static async Task<string> RoundTrip(TcpClient tcp, string text)
        {
            byte[] sent = Encoding.ASCII.GetBytes(text);
            NetworkStream stream = tcp.GetStream();
            await stream.WriteAsync(sent, 0, sent.Length);
            var received = new byte[sent.Length];
            // Reads until as many bytes as were sent have come back. A closed stream stops the
            // loop early and leaves zeros, which fail the comparison.
            for (int total = 0; total < sent.Length;)
            {
                int count = await stream.ReadAsync(received, total, received.Length - total);
                if (count == 0) break;
                total += count;
            }
            return Encoding.ASCII.GetString(received);
        }

        private static async Task<T> Within<T>(Task<T> task, int timeout)
        {
            // Fails the test if the task hasn't finished within the timeout; otherwise returns its
            // result, rethrowing its exception if it failed.
            Assert.Same(task, await Task.WhenAny(task, Task.Delay(timeout)));
            return await task;
        }

        [Fact]
        public async Task BytesComeBackFromTheEchoServerOverTwoConnectionsAtOnce()
        {
            PortMappingSession session = Session(server.Token);
            try
            {
                using (var first = new TcpClient()) using (var second = new TcpClient())
                {
                    // Both connections are open before either one sends, so the session must carry
                    // two relays at once, one of them with a 100000-character payload.
                    await first.ConnectAsync(IPAddress.Loopback, session.LocalPort);
                    await second.ConnectAsync(IPAddress.Loopback, session.LocalPort);
                    Task<string> firstEcho = RoundTrip(first, "first connection " + new string('a', 100000));
                    Task<string> secondEcho = RoundTrip(second, "second connection");
                    string[] echoed = await Within(Task.WhenAll(firstEcho, secondEcho), 10000);
                    Assert.Equal("first connection " + new string('a', 100000), echoed[0]);
                    Assert.Equal("second connection", echoed[1]);
                }
                // Having carried traffic, the session's wait for a connection completes without
                // error.
                await session.WaitForConnectionAsync(5000);
            }
            finally { session.Stop(); }
        }

        [Fact]
        public async Task StopClosesTheConnectionsAndReleasesTheLocalPort()
        {
            PortMappingSession session = Session(server.Token);
            int port = session.LocalPort;
            using (var tcp = new TcpClient())
            {
                await tcp.ConnectAsync(IPAddress.Loopback, port);
                Assert.Equal("x", await RoundTrip(tcp, "x"));
                // Stop must close connections that are still open: the client's next read returns
                // 0, meaning end of stream.
                session.Stop();
                Assert.Equal(0, await Within(tcp.GetStream().ReadAsync(new byte[1], 0, 1), 5000));
            }
            // LocalPort drops back to 0 and the port can be bound again. ReuseAddress lets the
            // bind succeed while closed sockets linger in TIME_WAIT.
            Assert.Equal(0, session.LocalPort);
            var again = new TcpListener(IPAddress.Loopback, port);
            again.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            again.Start();
            again.Stop();
        }

        [Fact]
        public async Task ARefusedRelayClosesTheAcceptedConnection()
        {
            // The wrong token makes the server refuse the relay.
            PortMappingSession session = Session("wrong-token", true);
            try
            {
                using (var tcp = new TcpClient())
                {
                    await tcp.ConnectAsync(IPAddress.Loopback, session.LocalPort);
                    // The accepted local connection is closed rather than left hanging. Waiting
                    // for a connection then fails with InvalidOperationException instead of a
                    // timeout.
                    Assert.Equal(0, await Within(tcp.GetStream().ReadAsync(new byte[1], 0, 1), 5000));
                }
                await Assert.ThrowsAsync<InvalidOperationException>(() => session.WaitForConnectionAsync(5000));
            }
            finally { session.Stop(); }
        }

        [Fact]
        public async Task APreparedSessionWithoutConnectionsTimesOut()
        {
            PortMappingSession session = Session(server.Token, true);
            // With nobody connecting, the wait gives up after 300 ms with TimeoutException.
            try { await Assert.ThrowsAsync<TimeoutException>(() => session.WaitForConnectionAsync(300)); }
            finally { session.Stop(); }
        }

        [Fact]
        public void AnUnverifiedServerNeedsTrustBeforeStarting()
        {
            // With ignoreCert set and the sixth constructor argument false, Start refuses and
            // opens no port until TrustSelectedServer is set.
            var client = new MeshCentralServer { wsurl = server.ControlUri, ignoreCert = true };
            var session = new PortMappingSession(client, server.NodeId, EchoPort, 0, "echo", false, 0, false);
            Assert.Throws<InvalidOperationException>(() => session.Start());
            Assert.Equal(0, session.LocalPort);
            session.TrustSelectedServer = true;
            session.Start();
            Assert.NotEqual(0, session.LocalPort);
            session.Stop();
        }
    }
}
