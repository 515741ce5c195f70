// ServerConnection: the server choice of the settings, the cloud server or a local server at an http(s) address.
using System;

namespace MeshCentralRouter
{
    internal static class ServerConnection
    {
        internal const string Cloud = "cloud";
        internal const string Local = "local";

        // Local only for the mode "local" (any letter case) with an absolute http or https address;
        // anything else is Cloud. addressIgnored tells that an address was given but is not used.
        internal static string Normalize(string mode, string address, out bool addressIgnored)
        {
            Uri server;
            bool local = string.Equals((mode ?? "").Trim(), Local, StringComparison.OrdinalIgnoreCase)
                && Uri.TryCreate((address ?? "").Trim(), UriKind.Absolute, out server)
                && (server.Scheme == Uri.UriSchemeHttp || server.Scheme == Uri.UriSchemeHttps);
            addressIgnored = !local && !string.IsNullOrWhiteSpace(address);
            return local ? Local : Cloud;
        }
    }
}
