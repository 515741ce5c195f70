/*
 * Holds one port mapping's target and its running mapper. LocalPort and Stop treat a null Mapper
 * as not running.
 */
namespace MeshCentralRouter
{
    internal sealed partial class PortMappingSession
    {
        public string Name;
        public NodeClass Node;
        public int Protocol;
        public int RemotePort;
        public string RemoteAddress;
        public MeshMapper Mapper;
        public bool AutoClose;
        public int LocalPort { get { return Mapper != null ? Mapper.localport : 0; } }
        /// <summary>
        /// Protocol 2 means UDP; every other value, including 0, reports TCP.
        /// </summary>
        public string ProtocolName { get { return Protocol != 2 ? "TCP" : "UDP"; } }
        public void Stop() { if (Mapper != null) { Mapper.stop(); Mapper = null; } }
    }
}
