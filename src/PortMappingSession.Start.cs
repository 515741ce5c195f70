// Starting a port mapping session and waiting for its relay: the form the devices page's Remote Desktop button uses.
using System;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;

namespace MeshCentralRouter
{
    internal sealed partial class PortMappingSession
    {
        /// <summary>The guidance flag for Persian failure texts (otherwise English).</summary>
        internal const int PersianTexts = 1;
        public readonly string NodeId;
        /// <summary>Loopback unless set before Start; a mapping on another address is public.</summary>
        public IPAddress BindAddress = IPAddress.Loopback;
        /// <summary>Start only listens; the first accepted connection opens the first relay.</summary>
        public bool PrepareOnly;
        /// <summary>Needed to map through a server whose certificate is not verified.</summary>
        public bool TrustSelectedServer;
        private readonly MeshCentralServer client;
        private readonly int requestedLocalPort;
        private readonly bool verifyCertificate;
        private readonly int guidanceFlags;
        private readonly TaskCompletionSource<bool> firstRelay = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

        public string RemoteHost { get { return RemoteAddress; } }

        public PortMappingSession(MeshCentralServer client, string nodeId, int remotePort, int localPort, string name, bool verifyCertificate, int guidanceFlags, bool autoClose)
        {
            this.client = client; NodeId = nodeId; RemotePort = remotePort; requestedLocalPort = localPort; Name = name;
            this.verifyCertificate = verifyCertificate; this.guidanceFlags = guidanceFlags; AutoClose = autoClose;
            Protocol = 1; RemoteAddress = "127.0.0.1";
            if (client.nodes != null) lock (client.nodes) client.nodes.TryGetValue(nodeId, out Node);
        }

        public void Start()
        {
            if (!verifyCertificate && !TrustSelectedServer) throw new InvalidOperationException(T("گواهی سرور تأیید نشده است؛ نگاشت فقط برای سرور مورد اعتماد باز می\u200Cشود.", "The server's certificate is not verified; a mapping is opened only for a trusted server."));
            try { Mapper = new MeshMapper(client, NodeId, RemotePort, RemoteAddress, BindAddress, requestedLocalPort, RelayResult); }
            catch (SocketException ex) { throw new InvalidOperationException(T("پورت محلی " + requestedLocalPort + " در دسترس نیست: ", "Local port " + requestedLocalPort + " is not available: ") + ex.Message, ex); }
            MeshMapper mapper = Mapper;
            // A full start opens the first relay now, so the route is being set up before the first local connection.
            if (!PrepareOnly) Task.Run(async () => { try { using (ClientWebSocket ws = await mapper.OpenRelayAsync(CancellationToken.None)) ws.Abort(); } catch (Exception) { } });
        }

        /// <summary>
        /// Completes once the mapping's first relay opened; throws its refusal, or TimeoutException
        /// when no relay answered within timeout milliseconds.
        /// </summary>
        public async Task WaitForConnectionAsync(int timeout)
        {
            if (await Task.WhenAny(firstRelay.Task, Task.Delay(timeout)).ConfigureAwait(false) != firstRelay.Task)
                throw new TimeoutException(T("مسیر دستگاه در زمان مقرر برقرار نشد.", "The route to the device was not set up in time."));
            await firstRelay.Task.ConfigureAwait(false);
        }

        private void RelayResult(Exception failure)
        {
            if (failure == null) firstRelay.TrySetResult(true);
            else firstRelay.TrySetException(new InvalidOperationException(T("سرور مسیر دستگاه را نپذیرفت: ", "The server refused the route to the device: ") + (failure.InnerException ?? failure).Message, failure));
        }

        private string T(string fa, string en) { return (guidanceFlags & PersianTexts) != 0 ? fa : en; }
    }
}
