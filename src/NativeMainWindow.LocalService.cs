/*
 * Ties the signed-in server session to this computer: it finds which online node is the local
 * machine, registers a temporary agent package, and tells installed agent services apart by
 * comparing the server they were set up for with the current one. Registry values under the
 * per-service and per-process keys, the service ImagePath and the agent's .msh settings feed
 * InstalledServiceMatchesServer and FindLocalPanelNode. DownloadMeshSettings records the server
 * identity those comparisons rely on. The rest builds the device list, opens viewers only for
 * nodes re-read from the live node table, runs the update dialog, and applies client headers and
 * the local-certificate rule to web requests.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Security;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Microsoft.Win32;

namespace MeshCentralRouter
{
    sealed partial class NativeMainWindow : Window
    {
        /// <summary>
        /// Picks the node that stands for this computer. An active temporary session returns its
        /// own node outright, and a running limited temporary agent is matched only by the node id
        /// it wrote to the registry. Otherwise an online node whose id tail equals the installed
        /// service's NodeId wins; without such an id, a single online node named like this machine
        /// is accepted. For example, two online nodes named PC1 give machineCandidates 2 and a null
        /// result.
        /// </summary>
        NodeClass FindLocalPanelNode()
        {
            if (temporarySessionMesh != null) return temporarySessionNode;
            if (client == null || client.nodes == null) return null;
            if (temporaryAgentLimited && TemporaryAgentIsRunning())
            {
                string temporaryNodeId = null;
                // Both registry views are read in turn; when the key exists in the 32-bit view,
                // its value replaces the one read from the 64-bit view.
                foreach (RegistryView view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
                {
                    using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, view))
                    using (var key = baseKey.OpenSubKey("Software\\Open Source\\Almetia Limited " + Process.GetCurrentProcess().Id))
                    {
                        if (key != null) temporaryNodeId = Convert.ToString(key.GetValue("NodeId"));
                    }
                }
                if (string.IsNullOrEmpty(temporaryNodeId)) return null;
                lock (client.nodes)
                {
                    // Ids are compared by the part after the last '/', because the registry holds
                    // only that tail; for example, a/b/xyz matches xyz, and an id without '/' is
                    // compared whole.
                    foreach (var candidate in client.nodes.Values)
                        if ((candidate.conn & 1) != 0 && candidate.nodeid.Substring(candidate.nodeid.LastIndexOf('/') + 1) == temporaryNodeId)
                            return candidate;
                }
                return null;
            }
            NodeClass fallback = null;
            int machineCandidates = 0;
            var installedServiceName = InstalledServiceName();
            // When no regular service passes the server check but the temporary agent runs, the
            // temporary support service is used, but only if it was set up for this server.
            if (installedServiceName == null && TemporaryAgentIsRunning() && InstalledServiceMatchesServer("Almetia Temporary Support"))
                installedServiceName = "Almetia Temporary Support";
            // A null service name yields a null id here, which leaves only the machine-name path
            // below.
            var serviceNodeId = InstalledServiceNodeId(installedServiceName);
            lock (client.nodes)
            foreach (var candidate in client.nodes.Values)
            {
                if ((candidate.conn & 1) == 0) continue;
                if (!string.IsNullOrEmpty(serviceNodeId) &&
                    string.Equals(candidate.nodeid.Substring(candidate.nodeid.LastIndexOf('/') + 1), serviceNodeId, StringComparison.Ordinal))
                    return candidate;
                if (string.Equals(candidate.name, Environment.MachineName, StringComparison.OrdinalIgnoreCase))
                {
                    // Compatibility with installed agents created before this
                    // client learned to store their exact node id.
                    if (string.IsNullOrEmpty(serviceNodeId) && !string.IsNullOrEmpty(localPanelNodeId) &&
                        string.Equals(candidate.nodeid, localPanelNodeId, StringComparison.Ordinal))
                        return candidate;
                    fallback = candidate;
                    machineCandidates++;
                }
            }
            // A known service node id that no online node carried means the local node is not
            // connected, so the name fallback is never used in that case; the fallback also needs
            // exactly one name match.
            if (!string.IsNullOrEmpty(serviceNodeId) || machineCandidates != 1) return null;
            return fallback;
        }

        /// <summary>
        /// With a temporary session this hands off to DeployAgent, and with an installed service it
        /// asks before redeploying. Otherwise it waits for the limited agent's node id and writes
        /// the selected group's settings to a temp file. It then runs the package twice, first with
        /// -info to confirm it reports a MeshID, then through the elevated helper with
        /// -fulltempservice to register it. Every failure shows a message and returns before any
        /// session field changes.
        /// </summary>
        async Task ToggleTemporaryAgent()
        {
            if (temporarySessionMesh != null)
            {
                bool installed = IsServiceInstalled();
                await DeployAgent(!installed, true);
                return;
            }
            if (IsServiceInstalled())
            {
                bool deployForConnect = NativeProgram.Ask(this,
                    T("ریموتو روی این دستگاه از قبل نصب است. نسخه فعلی را برای پذیرش سشن جدید به\u200Cروزرسانی کنیم؟", "Almetia is already installed on this device. Update it so this panel can accept a new session?"),
                    "Almetia", persian);
                if (!deployForConnect) return;
                await DeployAgent(true);
                return;
            }

            int currentPid = Process.GetCurrentProcess().Id;
            string logPath = Path.Combine(Path.GetTempPath(), "AlmetiaTemporary-" + currentPid + ".log");
            if (File.Exists(logPath)) File.Delete(logPath);
            var arguments = new StringBuilder();

            string nodeId = LimitedAgentNodeId();
            if (string.IsNullOrEmpty(nodeId))
            {
                // The service normally writes this after it finishes starting.
                // Wait briefly instead of attaching the selected node to a
                // small shared session that was merely announced optimistically.
                for (int i = 0; i < 30 && string.IsNullOrEmpty(nodeId); i++)
                {
                    // Thirty one-second polls cap the wait at about thirty seconds, and the loop
                    // leaves early once an id appears.
                    await Task.Delay(1000);
                    nodeId = LimitedAgentNodeId();
                }
            }
            if (string.IsNullOrEmpty(nodeId))
            {
                NativeProgram.ShowMessage(this, T("این SSO قدیمی است و شناسه دستگاه اولویت\u200Cدار ندارد. اجرای نسخه بدون شناسه برای شما ایمن نیست.", "This is an old limited package without a preferred node id. Opening it is unsafe for you."), "Almetia");
                return;
            }
            // The same argument string, starting with this id, is reused unchanged for both the
            // -info run and the -fulltempservice run.
            arguments.Append(" --nodeid=" + nodeId);

            // The package gets the settings of the selected group.
            var mesh = groupBox.SelectedItem as MeshClass;
            if (mesh == null)
            {
                NativeProgram.ShowMessage(this, T("برای دستگاه جدید ابتدا یک گروه انتخاب کنید.", "Select a group before connecting to a new device."), "Almetia");
                return;
            }
            try
            {
                string settings = DownloadMeshSettings(mesh);
                string settingsPath = Path.Combine(Path.GetTempPath(), "AlmetiaTemporary-settings-" + currentPid + ".msh");
                // The file is UTF-8 without a byte-order mark. The local agent receives its path
                // through MESH_SETTINGSFILE, and the service helper receives it as a quoted first
                // argument.
                File.WriteAllText(settingsPath, settings, new UTF8Encoding(false));
                ProcessStartInfo meshInfo;
                // ManifestBool is false for a missing or unparsable key, so the scoped path is
                // added unless the manifest explicitly marks legacyTemporary as true.
                if (!ManifestBool(AgentManifest, "legacyTemporary"))
                    // A scoped settings path, short enough to keep the agent's helper pipe
                    // and generated name under the 260-character service launch limit.
                    AddAgentArgument(arguments, "TemporaryScopedSettingsPath",
                        Path.Combine(ProgramDataRoot, "Logs", "AlmetiaPlatformAnonymous-" + currentPid + ".msh"), true);
                // Without the anonymous service binary, the check runs through the elevated helper
                // with -update. Otherwise the first of LimitedMeshService, MeshAgent or
                // MeshService found in AppDir runs directly, and the MeshService name is used when
                // neither of the others exists.
                if (!File.Exists(Path.Combine(AppDir, "MeshServiceAnonymous.exe")))
                    meshInfo = NativeProgram.HelperStartInfo(true, "-update " + arguments + " -info");
                else
                {
                    meshInfo = new ProcessStartInfo(Path.Combine(AppDir,
                        File.Exists(Path.Combine(AppDir, "LimitedMeshService.exe")) ? "LimitedMeshService.exe"
                        : File.Exists(Path.Combine(AppDir, "MeshAgent.exe")) ? "MeshAgent.exe" : "MeshService.exe"),
                        arguments + " -info")
                    { UseShellExecute = false, CreateNoWindow = true };
                    meshInfo.EnvironmentVariables["MESH_SETTINGSFILE"] = settingsPath;
                }
                string output = NativeProgram.ReadToEnd(meshInfo);
                // The run must both pass the elevation check and print MeshID somewhere in its
                // output, compared case-insensitively.
                if (!NativeProgram.ElevationSucceeded(output) || output.IndexOf("MeshID", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    NativeProgram.ShowMessage(this, T("بررسی اولیه نسخه موقت ناموفق بود؛ شناسه یا دسترسی ویندوز تأیید نشد.", "Temporary package did not identify itself safely."), "Almetia");
                    return;
                }
                // The settings path is quoted and placed before the arguments only while the file
                // still exists.
                var serviceInfo = NativeProgram.HelperStartInfo(true, "-fulltempservice " + (File.Exists(settingsPath) ? "\"" + settingsPath + "\" " : "") + arguments);
                if (!NativeProgram.ElevationSucceeded(NativeProgram.ReadToEnd(serviceInfo)))
                {
                    NativeProgram.ShowMessage(this, T("ثبت نسخه موقت ناموفق بود. اجرای دستی به\u200Cعنوان مدیر را بررسی کنید.", "Could not start the temporary package. Check manual administrator execution."), "Almetia");
                    return;
                }
                // Only this success path stores the settings and clears the limited-agent fields,
                // so the running package is no longer treated as the limited one.
                temporarySessionSettings = settings;
                temporaryAgentProcess = null;
                temporaryAgentLimited = false;
                Task.Run(delegate {
                    for (int retry = 0; retry < 10; retry++)
                    {
                        if (TemporarySupportServiceIsRunning())
                            break;
                        Thread.Sleep(1000);
                    }
                });
                UpdateLocalAgentButtonState();
                Status.Text = T("نسخه موقت با تنظیمات مش فعال شد.", "The temporary package has the selected group settings.");
            }
            catch
            {
                // Any exception, including a failed settings download or validation, ends here
                // with this one generic message.
                NativeProgram.ShowMessage(this, T("ثبت نسخه کامل موقت ناموفق بود. ممکن است رمز بالای شش حرف باشد یا بسته نسخه قدیمی باشد.", "Could not start the full temporary package. The code may be too long or the package is old."), "Almetia");
            }
        }

        /// <summary>
        /// Wraps the callback-style SendServerCommand as a task. TrySetResult keeps a repeated
        /// callback from throwing, and the task never completes if the callback is never invoked.
        /// </summary>
        Task<Dictionary<string, object>> TemporarySessionRequest(Dictionary<string, object> command)
        {
            var completion = new TaskCompletionSource<Dictionary<string, object>>();
            SendServerCommand(command, delegate (Dictionary<string, object> response) { completion.TrySetResult(response); }, false);
            return completion.Task;
        }

        /// <summary>
        /// Asks the server to end the session group under its lease, ignoring send failures, and
        /// kills the limited agent process if it is still running. It then clears every
        /// temporary-session field even when those steps fail, so later calls see no session.
        /// </summary>
        void ResetTemporarySessionOwnership()
        {
            if (temporarySessionMesh != null && client != null)
            {
                try
                {
                    client.sendCommand(new JavaScriptSerializer().Serialize(new {
                        action = "endAlmetiaSessionGroup",
                        meshId = temporarySessionMesh.meshid,
                        lease = temporarySessionLease
                    }));
                }
                catch { }
            }
            if (temporaryAgentLimited && temporaryAgentProcess != null)
            {
                try { if (!temporaryAgentProcess.HasExited) temporaryAgentProcess.Kill(); } catch { }
            }
            temporaryAgentProcess = null;
            temporaryAgentLimited = false;
            temporarySessionMesh = null;
            temporarySessionNode = null;
            temporarySessionLease = null;
            temporarySessionSettings = null;
        }

        /// <summary>
        /// Reads NodeId from the current user's key named with this process id, trying the 64-bit
        /// view first and returning the first non-empty value. A registry error skips to the next
        /// view, and null means neither view had a value.
        /// </summary>
        static string LimitedAgentNodeId()
        {
            foreach (RegistryView view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
                try
                {
                    using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, view))
                    using (var key = baseKey.OpenSubKey("Software\\Open Source\\Almetia Limited " + Process.GetCurrentProcess().Id))
                    {
                        string id = key == null ? null : Convert.ToString(key.GetValue("NodeId"));
                        if (!string.IsNullOrEmpty(id)) return id;
                    }
                }
                catch { }
            return null;
        }

        /// <summary>
        /// For the active temporary session's group, cached settings are reused when present.
        /// Otherwise they are fetched from meshsettings with the id tail and, for that group, the
        /// session lease. In both cases the settings are validated against the mesh before ServerID
        /// and the current server URL are stored; InstalledServiceMatchesServer trusts that
        /// ServerID only while the URL still matches.
        /// </summary>
        string DownloadMeshSettings(MeshClass mesh)
        {
            string currentServer = CurrentServerUrl();
            if (temporarySessionMesh != null && mesh.meshid == temporarySessionMesh.meshid && !String.IsNullOrEmpty(temporarySessionSettings))
            {
                ValidateMeshSettings(temporarySessionSettings, mesh);
                agentServerIdentity = AgentSetting(temporarySessionSettings, "ServerID");
                agentServerIdentityUrl = currentServer;
                return temporarySessionSettings;
            }
            string meshId = mesh.meshid.Substring(mesh.meshid.LastIndexOf('/') + 1);
            string sessionLease = temporarySessionMesh != null && mesh.meshid == temporarySessionMesh.meshid ? "&sessionLease=" + Uri.EscapeDataString(temporarySessionLease) : "";
            // Redirects are followed with the shared cookies. ApplyLocalCertificatePolicy
            // re-checks each sent request's own address, so a redirect to another host does not
            // inherit the relaxed certificate rule.
            var request = (HttpWebRequest)WebRequest.Create(new Uri(GetHttpBase(), "meshsettings?id=" + Uri.EscapeDataString(meshId) + sessionLease));
            request.CookieContainer = cookies;
            request.AllowAutoRedirect = true;
            ApplyClientHeaders(request);
            ApplyLocalCertificatePolicy(request);
            using (var response = (HttpWebResponse)request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            {
                string settings = reader.ReadToEnd();
                ValidateMeshSettings(settings, mesh);
                agentServerIdentity = AgentSetting(settings, "ServerID");
                agentServerIdentityUrl = currentServer;
                return settings;
            }
        }

        bool IsServiceInstalled()
        {
            return InstalledServiceName() != null;
        }

        /// <summary>
        /// Returns the first service whose name or display name is one of the known agent names and
        /// whose recorded server matches the current one. Each ServiceController is disposed, and
        /// any enumeration failure yields null, as if nothing were installed.
        /// </summary>
        string InstalledServiceName()
        {
            try
            {
                foreach (var service in ServiceController.GetServices())
                    using (service)
                    {
                        bool candidate = service.ServiceName == "Almetia Mesh Agent" || service.DisplayName == "Almetia Mesh Agent" ||
                            service.DisplayName == "Almetia Agent" || service.ServiceName == "AlmetiaAgentService" ||
                            service.DisplayName == "Almetia Support" ||
                            service.ServiceName == "Mesh Agent" || service.DisplayName == "Mesh Agent";
                        if (candidate && InstalledServiceMatchesServer(service.ServiceName))
                            return service.ServiceName;
                    }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Scans key=value lines for the first whose trimmed key equals name, ignoring case, and
        /// returns the trimmed rest; for example, ' ServerID = x' gives 'x'. Lines without '=' or
        /// starting with '=' are skipped, and null text gives null.
        /// </summary>
        static string AgentSetting(string text, string name)
        {
            using (var reader = new StringReader(text ?? ""))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    int separator = line.IndexOf('=');
                    if (separator > 0 && line.Substring(0, separator).Trim().Equals(name, StringComparison.OrdinalIgnoreCase))
                        return line.Substring(separator + 1).Trim();
                }
            }
            return null;
        }

        /// <summary>
        /// Looks under the machine-wide key for the service, in the 64-bit view and then the 32-bit
        /// view, and returns the first non-blank value trimmed. An empty service name returns null
        /// at once.
        /// </summary>
        static string InstalledServiceRegistryValue(string serviceName, string name)
        {
            if (String.IsNullOrEmpty(serviceName)) return null;
            foreach (RegistryView view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
                try
                {
                    using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                    using (var key = baseKey.OpenSubKey("SOFTWARE\\Open Source\\" + serviceName))
                    {
                        string value = key == null ? null : Convert.ToString(key.GetValue(name));
                        if (!String.IsNullOrWhiteSpace(value)) return value.Trim();
                    }
                }
                catch { }
            return null;
        }

        static string InstalledServiceNodeId(string serviceName)
        {
            return InstalledServiceRegistryValue(serviceName, "NodeId");
        }

        internal static bool SameAgentServer(string expectedId, string actualId, string expectedUrl, string actualUrl)
        {
            Uri expected, actual;
            if (!Uri.TryCreate(expectedUrl, UriKind.Absolute, out expected) || !Uri.TryCreate(actualUrl, UriKind.Absolute, out actual))
                return false;
            bool expectedSecure = expected.Scheme == "https" || expected.Scheme == "wss";
            bool actualSecure = actual.Scheme == "https" || actual.Scheme == "wss";
            string actualPath = actual.AbsolutePath;
            int endpoint = actualPath.LastIndexOf("/agent.ashx", StringComparison.OrdinalIgnoreCase);
            if (endpoint < 0 ||
                expectedSecure != actualSecure ||
                !string.Equals(expected.AbsolutePath.TrimEnd('/'), actualPath.Substring(0, endpoint).TrimEnd('/'), StringComparison.Ordinal))
                return false;
            if (!string.IsNullOrWhiteSpace(expectedId) && !string.IsNullOrWhiteSpace(actualId))
                return string.Equals(expectedId.Trim(), actualId.Trim(), StringComparison.OrdinalIgnoreCase);
            return expected.Port == actual.Port && string.Equals(expected.Host, actual.Host, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The server id and URL come from the service's registry values, and any blank one is
        /// filled from the ServerID or MeshServer line of the .msh file beside the service
        /// executable. The locally recorded identity is offered only when it was stored for the
        /// current server URL; otherwise the comparison falls back to host and port.
        /// </summary>
        bool InstalledServiceMatchesServer(string serviceName)
        {
            string id = InstalledServiceRegistryValue(serviceName, "MeshServerId");
            string url = InstalledServiceRegistryValue(serviceName, "MeshServerUrl");
            if (string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(url))
            {
                // Limited and direct packages allocate MeshServerId during
                // service startup. Until then use this exact copy's original
                // local SHA-256 server identity plus MeshServerUrl; reject
                // colliding Mesh Agent, old-generation, or wrong-URL records.
                try
                {
                    var executable = InstalledServiceExecutable(serviceName);
                    // A null executable path makes ChangeExtension return null and ReadAllText
                    // throw, and the catch then leaves id and url as they were.
                    var diskSettings = File.ReadAllText(Path.ChangeExtension(executable, ".msh"));
                    if (string.IsNullOrWhiteSpace(id)) id = AgentSetting(diskSettings, "ServerID");
                    if (string.IsNullOrWhiteSpace(url)) url = AgentSetting(diskSettings, "MeshServer");
                }
                catch { }
            }
            string activeId = string.Equals(agentServerIdentityUrl, CurrentServerUrl(), StringComparison.OrdinalIgnoreCase) ? agentServerIdentity : null;
            return SameAgentServer(activeId, id, CurrentServerUrl(), url);
        }

        /// <summary>
        /// Takes the program path from the service ImagePath after expanding environment variables.
        /// A quoted path is cut at its closing quote; otherwise everything through the first .exe
        /// is kept, so C:\a\agent.exe -x gives C:\a\agent.exe. An empty or unclosed quoted path, a
        /// missing key or any error gives null, and an unquoted path without .exe is returned
        /// whole.
        /// </summary>
        static string InstalledServiceExecutable(string serviceName)
        {
            try
            {
                using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                    "SYSTEM\\CurrentControlSet\\Services\\" + serviceName))
                {
                    string image = key == null ? null : Convert.ToString(key.GetValue("ImagePath"));
                    if (String.IsNullOrWhiteSpace(image)) return null;
                    image = Environment.ExpandEnvironmentVariables(image.Trim());
                    if (image.StartsWith("\""))
                    {
                        int end = image.IndexOf('"', 1);
                        return end <= 1 ? null : image.Substring(1, end - 1);
                    }
                    int extension = image.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
                    return extension < 0 ? image : image.Substring(0, extension + 4).Trim();
                }
            }
            catch { return null; }
        }

        /// <summary>
        /// A nonzero DeleteFlag under the service key counts as marked for deletion; a missing key
        /// or a read error counts as not marked.
        /// </summary>
        static bool IsServiceMarkedForDeletion(string serviceName)
        {
            try
            {
                using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Services\\" + serviceName))
                    return key != null && Convert.ToInt32(key.GetValue("DeleteFlag", 0)) != 0;
            }
            catch { return false; }
        }
        static string ServiceDiagnosticLogPath()
        {
            // Returns the path that last accepted a write; otherwise it starts from the
            // machine-wide log.
            if (!String.IsNullOrEmpty(serviceDiagnosticActivePath)) return serviceDiagnosticActivePath;
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Almetia", "Logs", "service-lifecycle.log");
        }

        /// <summary>
        /// Tries the current path, then the per-user local folder, then the temp folder, and
        /// remembers the first that accepts the line so later calls start there. If all three fail,
        /// the line is dropped.
        /// </summary>
        static void WriteServiceDiagnostic(string message)
        {
            string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture) + "  " + message + Environment.NewLine;
            string path = ServiceDiagnosticLogPath();
            if (TryAppendServiceDiagnostic(path, line))
            {
                serviceDiagnosticActivePath = path;
                return;
            }
            path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Almetia", "Logs", "service-lifecycle.log");
            if (TryAppendServiceDiagnostic(path, line))
            {
                serviceDiagnosticActivePath = path;
                return;
            }
            path = Path.Combine(Path.GetTempPath(), "Almetia", "Logs", "service-lifecycle.log");
            if (TryAppendServiceDiagnostic(path, line)) serviceDiagnosticActivePath = path;
        }

        static bool TryAppendServiceDiagnostic(string path, string line)
        {
            try
            {
                // Creates the folder first, so a missing log directory does not count as a
                // failure; any error returns false.
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.AppendAllText(path, line, new UTF8Encoding(false));
                return true;
            }
            catch { return false; }
        }

        static Button NativeActionButton(string glyph, string text)
        {
            var content = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
            content.Children.Add(AlmetiaUiAssets.Icon(glyph, 17, false));
            content.Children.Add(new TextBlock { Text = text });
            return new Button { Content = content, Height = 41, Margin = new Thickness(5), VerticalContentAlignment = VerticalAlignment.Center, Background = Brush("#F2F8FD"), Foreground = Brush("#185681"), BorderBrush = Brush("#91BCE0"), BorderThickness = new Thickness(1), Cursor = Cursors.Hand };
        }

        void GroupChanged(object sender, SelectionChangedEventArgs e) { RefreshNodes(); }

        /// <summary>
        /// Lists nodes of the selected group that have bit 0 set in both conn and agentcaps, sorted
        /// by name ignoring case in the current culture. The source is cleared and refreshed before
        /// the new list is assigned so the box rebuilds, and the first item is selected when any
        /// exist.
        /// </summary>
        void RefreshNodes()
        {
            var mesh = groupBox.SelectedItem as MeshClass;
            var nodes = new List<NodeClass>();
            if (mesh != null && client != null && client.nodes != null)
                lock (client.nodes)
                foreach (var node in client.nodes.Values)
                    if (node.meshid == mesh.meshid && (node.conn & 1) != 0 && (node.agentcaps & 1) != 0) nodes.Add(node);
            nodes.Sort(delegate(NodeClass a, NodeClass b) { return String.Compare(a.name, b.name, StringComparison.CurrentCultureIgnoreCase); });
            deviceBox.ItemsSource = null;
            deviceBox.Items.Refresh();
            deviceBox.ItemsSource = nodes;
            if (nodes.Count > 0) deviceBox.SelectedIndex = 0;
        }

        /// <summary>
        /// Returns the node stored under the requested nodeid only if it is still in the table with
        /// the same id and with conn bit 0 set. Null input, a blank id or a missing table give
        /// null.
        /// </summary>
        NodeClass ResolveLiveNode(NodeClass requestedNode)
        {
            if (requestedNode == null || string.IsNullOrWhiteSpace(requestedNode.nodeid) || client == null || client.nodes == null) return null;
            lock (client.nodes)
            {
                // nodeid is the stable control-channel identity. Never reinterpret
                // a stale render item by isolated labels; re-read the live server.
                if (!client.nodes.TryGetValue(requestedNode.nodeid, out NodeClass node) || node == null ||
                    !string.Equals(node.nodeid, requestedNode.nodeid, StringComparison.Ordinal) ||
                    (node.conn & 1) == 0)
                    return null;
                return node;
            }
        }

        void OpenViewer() { OpenViewer(deviceBox.SelectedItem as NodeClass); }

        void OpenViewer(NodeClass requestedNode)
        {
            if (updateRequired) { ShowRequiredUpdateNotice(); return; }
            // Re-read from the live server at the action boundary. The settings callback
            // may leave a list item that was valid at render time but is not
            // current; never fall back to a server, node name, or type label.
            NodeClass node = ResolveLiveNode(requestedNode);
            if (node == null)
            {
                SystemMessage(this, T("ابتدا یک دستگاه آنلاین را انتخاب کنید.", "Select an online device first."), "Almetia", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // Invalid local certificates are passed on as accepted only when the cloud server is
            // off and the local setting is on.
            var viewer = new NativeRemoteWindow(GetHttpBase(), node, cookies, client.loginCookie, client, !useCloudServer && trustInvalidLocalCertificate, persian);
            ShowConnectionWindow(viewer);
        }

        void ShowConnectionWindow(Window viewer)
        {
            // The viewer is detached from this window and shown in the taskbar, and CenterOwner is
            // turned into CenterScreen because there is no owner to center on.
            viewer.Owner = null;
            if (viewer.WindowStartupLocation == WindowStartupLocation.CenterOwner)
                viewer.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            viewer.ShowInTaskbar = true;
            viewer.Show();
        }

        /// <summary>
        /// Shows a modal update card. For a mandatory update there is no Later button, and
        /// CancelRequiredUpdateWindow is attached to Closing. Install downloads the package,
        /// checked against the given SHA-256, runs the elevated -platformupdate helper with the
        /// package path and this executable, and waits for it off the UI thread.
        /// </summary>
        void ShowUpdateDialog(string latest, string downloadUrl, string sha256, string message, bool mandatory)
        {
            Window dialog = new Window
            {
                Title = T("به\u200Cروزرسانی ریموتو", "Almetia Update"), Width = 480, Height = 330, Owner = this,
                WindowStartupLocation = WindowStartupLocation.CenterOwner, ResizeMode = ResizeMode.NoResize,
                Background = Brush("#F4F8FD"), FontFamily = NativeProgram.Vazir,
                FlowDirection = persian ? System.Windows.FlowDirection.RightToLeft : System.Windows.FlowDirection.LeftToRight
            };
            Border card = Card();
            card.Margin = new Thickness(24);
            StackPanel panel = new StackPanel();
            card.Child = panel;
            panel.Children.Add(CardTitle("\uE895", mandatory ? T("به\u200Cروزرسانی الزامی", "Required Update") : T("نسخه جدید در دسترس است", "A new version is available")));
            panel.Children.Add(Description(T("نسخه فعلی: ", "Current version: ") + AppVersion));
            panel.Children.Add(Description(T("نسخه جدید: ", "New version: ") + latest));
            if (!String.IsNullOrWhiteSpace(message)) panel.Children.Add(Description(message));
            TextBlock progress = Description("");
            panel.Children.Add(progress);
            Button install = PrimaryButton(T("دانلود و نصب به\u200Cروزرسانی", "Download and Install Update"), Brush("#169BEA"));
            install.Margin = new Thickness(0, 14, 0, 0);
            install.Click += async delegate
            {
                install.IsEnabled = false;
                progress.Text = T("در حال دانلود بسته سرور...", "Downloading the server package...");
                dialog.Closing -= CancelRequiredUpdateWindow;
                try
                {
                    string path = await DownloadVerifiedUpdate(downloadUrl, sha256);
                    progress.Text = T("بسته دانلود شد. نصب به\u200Cروزرسانی به\u200Cصورت سیستمی آغاز می\u200Cشود.", "Downloaded. Starting system-level update installation...");
                    string exe = Application.ResourceAssembly.Location;
                    if (String.IsNullOrWhiteSpace(exe)) exe = Process.GetCurrentProcess().MainModule.FileName;
                    StartProcessArguments updateArguments = new StartProcessArguments();
                    updateArguments.Add("-platformupdate");
                    updateArguments.Add(path);
                    updateArguments.Add(exe);
                    if (persian) updateArguments.Add("-fa");
                    if (trustInvalidLocalCertificate) updateArguments.Add("-allow-local-certificate");
                    ProcessStartInfo info = NativeProgram.HelperStartInfo(true, updateArguments.ToString());
                NativeProgram.SetChildEncoding(info);
                    Process helper = Process.Start(info);
                    await Task.Run(delegate { helper.WaitForExit(); });
                    dialog.Closing -= CancelRequiredUpdateWindow;
                    // The downloaded package and its folder are removed whatever the result; the
                    // folder goes only if it is empty, and failures are ignored.
                    try { File.Delete(path); if (Directory.Exists(Path.GetDirectoryName(path))) Directory.Delete(Path.GetDirectoryName(path)); } catch { }
                    // Only exit code 0 with the executable still present shuts the app down. Any
                    // other code except 42 throws into the catch below, which re-enables Install
                    // and shows the message.
                    if (helper.ExitCode == 42)
                    {
                        // Another authorized Almetia window or service helper
                        // still owns the files. Remove stale pending records for
                        // future launches, but never terminate that session.
                        try { File.Delete(Path.Combine(ProgramDataRoot, "PendingUpdate.txt")); } catch { }
                        NativeProgram.ShowMessage(dialog, T("به\u200Cروزرسانی آماده شد. لطفاً همه پنجره\u200Cها و فرایندهای ریموتو را ببندید و دوباره تلاش کنید.", "The update is ready. Please close all Almetia windows and service helpers, then try again."), "Almetia Update", MessageBoxImage.Information, persian);
                        progress.Text = T("بدون قطع پنجره\u200Cهای فعلی", "No active session was interrupted");
                    }
                    else if (helper.ExitCode != 0 || !File.Exists(exe))
                        throw new InvalidOperationException("Update did not complete successfully.");
                    else
                    {
                        Application.Current.Shutdown();
                        // Exit ends the process right after the shutdown request, so no later code
                        // in this handler runs.
                        Environment.Exit(0);
                    }
                }
                catch (Exception exception)
                {
                    install.IsEnabled = true;
                    progress.Text = T("به\u200Cروزرسانی ناموفق شد: ", "Update failed: ") + exception.Message;
                }
            };
            panel.Children.Add(install);
            if (!mandatory)
            {
                Button later = SmallTextButton(T("بعداً", "Later"));
                later.HorizontalAlignment = HorizontalAlignment.Center;
                later.Margin = new Thickness(0, 9, 0, 0);
                later.Click += delegate { dialog.Close(); };
                panel.Children.Add(later);
            }
            else dialog.Closing += CancelRequiredUpdateWindow;
            dialog.Content = card;
            dialog.ShowDialog();
        }

        static string ManifestText(Dictionary<string, object> values, string key)
        {
            object value;
            // Gives an empty string for a null dictionary, a missing key or a null value.
            return values == null || !values.TryGetValue(key, out value) || value == null ? "" : Convert.ToString(value);
        }

        static bool ManifestBool(Dictionary<string, object> values, string key)
        {
            object value;
            bool parsed;
            // True only for a present value whose text parses as true, such as "True" or "true";
            // anything else is false.
            return values != null && values.TryGetValue(key, out value) && bool.TryParse(Convert.ToString(value), out parsed) && parsed;
        }

        /// <summary>
        /// Unparsable versions count as 0.0, so comparing "abc" with "1.2" is negative. Fields
        /// compare numerically, so 1.10 is greater than 1.9.
        /// </summary>
        static int CompareVersions(string left, string right)
        {
            Version a, b;
            if (!Version.TryParse(left, out a)) a = new Version(0, 0);
            if (!Version.TryParse(right, out b)) b = new Version(0, 0);
            return a.CompareTo(b);
        }

        static void ApplyClientHeaders(HttpWebRequest request)
        {
            request.UserAgent = "Almetia-Win/" + AppVersion;
            request.Headers["X-Almetia-Client"] = "windows";
            request.Headers["X-Almetia-Version"] = AppVersion;
        }

        static void ApplyClientHeaders(WebClient web)
        {
            web.Headers[HttpRequestHeader.UserAgent] = "Almetia-Win/" + AppVersion;
            web.Headers["X-Almetia-Client"] = "windows";
            web.Headers["X-Almetia-Version"] = AppVersion;
        }

        bool ShouldTrustInvalidLocalCertificate(Uri requestUri)
        {
            if (useCloudServer || !trustInvalidLocalCertificate || requestUri == null || requestUri.Scheme != Uri.UriSchemeHttps) return false;
            string localUrl = localServerUrl;
            if (String.IsNullOrWhiteSpace(localUrl)) return false;
            if (!localUrl.Contains("://")) localUrl = "https://" + localUrl;
            Uri serverUri;
            return Uri.TryCreate(localUrl, UriKind.Absolute, out serverUri) && serverUri.Scheme == Uri.UriSchemeHttps
                && String.Equals(serverUri.Host, requestUri.Host, StringComparison.OrdinalIgnoreCase) && serverUri.Port == requestUri.Port;
        }

        void ApplyLocalCertificatePolicy(HttpWebRequest request)
        {
            // The callback is attached only when the first address qualifies, and it checks again
            // for every request actually sent.
            if (!ShouldTrustInvalidLocalCertificate(request.RequestUri)) return;
            request.ServerCertificateValidationCallback = delegate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors errors)
            {
                var sentRequest = sender as HttpWebRequest;
                // Never reuse a dialog-time callback for a later local or
                // redirected request. A custom service port and an URL without
                // an explicit HTTPS scheme are both supported.
                return sentRequest != null && ShouldTrustInvalidLocalCertificate(sentRequest.Address);
            };
        }

        MessageBoxResult SystemMessage(Window owner, string message, string caption, MessageBoxButton buttons, MessageBoxImage image)
        {
            return NativeProgram.SystemMessage(owner, message, caption, buttons, image, persian);
        }
    }
}
