// A local TCP port mapped to a port of a device: each accepted connection is carried over its own relay websocket of the server.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;

namespace MeshCentralRouter
{
    /// <summary>
    /// Forwards a local TCP port to a port on a remote device through the server. The constructor
    /// starts listening at once and launches AcceptLoop, which hands each accepted client to Serve.
    /// Serve opens one relay websocket per client through OpenRelayAsync and starts Upstream to
    /// copy local bytes into binary messages, while it copies received messages back to the socket
    /// until a close arrives. Each client and websocket is registered in the shared open list
    /// through Track under a lock, so stop() can cancel the token, stop the listener and dispose
    /// whatever is still live. Serve's finally unregisters and closes its own pair.
    /// </summary>
    internal sealed class MeshMapper
    {
        /// <summary>
        /// Holds the port actually bound, read back after Start, so a requested port of 0 is
        /// replaced by the one the system picked.
        /// </summary>
        public int localport;
        private readonly MeshCentralServer server;
        private readonly string relayQuery;
        private readonly Action<Exception> onRelay;
        private readonly TcpListener listener;
        private readonly CancellationTokenSource cancel = new CancellationTokenSource();
        private readonly List<IDisposable> open = new List<IDisposable>();

        /// <summary>
        /// Listens at once on bindAddress:localPort (0 picks a free port, read back from localport).
        /// onRelay, when given, hears of every relay opened (null) or refused (the failure).
        /// </summary>
        public MeshMapper(MeshCentralServer server, string nodeid, int remotePort, string remoteAddress, IPAddress bindAddress, int localPort, Action<Exception> onRelay)
        {
            this.server = server;
            this.onRelay = onRelay;
            // nodeid and remoteAddress are URI-escaped, and tcpaddr is left out when remoteAddress
            // is null or empty; for example, node n and port 3389 give nodeid=n&tcpport=3389.
            relayQuery = "nodeid=" + Uri.EscapeDataString(nodeid) + "&tcpport=" + remotePort + (string.IsNullOrEmpty(remoteAddress) ? "" : "&tcpaddr=" + Uri.EscapeDataString(remoteAddress));
            listener = new TcpListener(bindAddress, localPort);
            listener.Start();
            localport = ((IPEndPoint)listener.LocalEndpoint).Port;
            Task.Run(AcceptLoop);
        }

        public void stop()
        {
            cancel.Cancel();
            listener.Stop();
            List<IDisposable> all;
            // The list is copied and cleared under the lock but disposed outside it, so Serve's
            // finally, which also locks open, does not wait on slow disposal.
            lock (open) { all = new List<IDisposable>(open); open.Clear(); }
            foreach (IDisposable item in all) { try { item.Dispose(); } catch (Exception) { } }
        }

        internal async Task<ClientWebSocket> OpenRelayAsync(CancellationToken token)
        {
            ClientWebSocket ws;
            // A failed connect is reported to onRelay and then rethrown, so Serve ends and closes
            // the TCP client.
            try { ws = await server.OpenWebSocketAsync(server.RelayUri(relayQuery), token).ConfigureAwait(false); }
            catch (Exception ex) { if (onRelay != null) onRelay(ex); throw; }
            if (onRelay != null) onRelay(null);
            return ws;
        }

        private async Task AcceptLoop()
        {
            while (!cancel.IsCancellationRequested)
            {
                TcpClient tcp;
                try { tcp = await listener.AcceptTcpClientAsync().ConfigureAwait(false); }
                catch (Exception) { return; }
                if (!Track(tcp)) return;
                // The task is not awaited, so connections are served concurrently while accepting
                // continues.
                _ = Serve(tcp);
            }
        }

        // False (and the item disposed) once stop() has run, so nothing outlives the mapping.
        private bool Track(IDisposable item)
        {
            lock (open) { if (!cancel.IsCancellationRequested) { open.Add(item); return true; } }
            item.Dispose();
            return false;
        }

        private async Task Serve(TcpClient tcp)
        {
            ClientWebSocket ws = null;
            try
            {
                ws = await OpenRelayAsync(cancel.Token).ConfigureAwait(false);
                // If stop() ran while the relay was opening, Track has already disposed ws, and
                // the finally closes tcp.
                if (!Track(ws)) return;
                NetworkStream stream = tcp.GetStream();
                // Runs alongside the receive loop below; its close of the output side is answered
                // by a Close message, which ends that loop.
                Task upstream = Upstream(stream, ws);
                var buffer = new byte[65536];
                while (true)
                {
                    WebSocketReceiveResult result = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), cancel.Token).ConfigureAwait(false);
                    if (result.MessageType == WebSocketMessageType.Close) break;
                    await stream.WriteAsync(buffer, 0, result.Count, cancel.Token).ConfigureAwait(false);
                }
            }
            catch (Exception) { }
            finally
            {
                lock (open) { open.Remove(tcp); if (ws != null) open.Remove(ws); }
                tcp.Close();
                // Abort drops the socket whatever its close state, so a send still pending in
                // Upstream fails instead of waiting.
                if (ws != null) { ws.Abort(); ws.Dispose(); }
            }
        }

        // The local side's end is passed on as a close of the relay, whose close then ends Serve.
        private async Task Upstream(NetworkStream stream, ClientWebSocket ws)
        {
            var buffer = new byte[65536];
            try
            {
                int count;
                while ((count = await stream.ReadAsync(buffer, 0, buffer.Length, cancel.Token).ConfigureAwait(false)) > 0)
                    await ws.SendAsync(new ArraySegment<byte>(buffer, 0, count), WebSocketMessageType.Binary, true, cancel.Token).ConfigureAwait(false);
                await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", cancel.Token).ConfigureAwait(false);
            }
            catch (Exception) { ws.Abort(); }
        }
    }
}
