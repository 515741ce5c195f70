// A redeemed device-access connection (home page Connect): the device ID and the server's connection reply.
using System.Collections.Generic;

namespace MeshCentralRouter
{
    internal sealed class RemoteTokenRecord
    {
        public string DeviceId;
        public Dictionary<string, object> Connection;
    }
}
