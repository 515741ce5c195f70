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
        NodeClass FindLocalPanelNode()
        {
            if (temporarySessionMesh != null) return temporarySessionNode;
            if (client == null || client.nodes == null) return null;
            if (temporaryAgentLimited && TemporaryAgentIsRunning())
            {
                string temporaryNodeId = null;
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
                    foreach (var candidate in client.nodes.Values)
                        if ((candidate.conn & 1) != 0 && candidate.nodeid.Substring(candidate.nodeid.LastIndexOf('/') + 1) == temporaryNodeId)
                            return candidate;
                }
                return null;
            }
            NodeClass fallback = null;
            int machineCandidates = 0;
            var installedServiceName = InstalledServiceName();
            if (installedServiceName == null && TemporaryAgentIsRunning() && InstalledServiceMatchesServer("Almetia Temporary Support"))
                installedServiceName = "Almetia Temporary Support";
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
            if (!string.IsNullOrEmpty(serviceNodeId) || machineCandidates != 1) return null;
            return fallback;
        }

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
                    await Task.Delay(1000);
                    nodeId = LimitedAgentNodeId();
                }
            }
            if (string.IsNullOrEmpty(nodeId))
            {
                NativeProgram.ShowMessage(this, T("این SSO قدیمی است و شناسه دستگاه اولویت\u200Cدار ندارد. اجرای نسخه بدون شناسه برای شما ایمن نیست.", "This is an old limited package without a preferred node id. Opening it is unsafe for you."), "Almetia");
                return;
            }
            arguments.Append(" --nodeid=" + nodeId);

            // Keep old limited packages working if the server does not create
            // grouped settings. Current SSO packages pass the full grouped
            // helper shape above and this compatibility switch is unused.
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
                File.WriteAllText(settingsPath, settings, new UTF8Encoding(false));
                ProcessStartInfo meshInfo;
                if (!ManifestBool(AgentManifest, "legacyTemporary"))
                    // Anonymous wrapper for old 281 packages. Its management name is
                    // taken from DeviceName, while the short path keeps its global
                    // helper pipe and generated name under the 260-character service
                    // launch limit. The updater prefix also avoids current binaries.
                    // Current packages skip this CLI fallback below.
                    AddAgentArgument(arguments, "TemporaryScopedSettingsPath",
                        Path.Combine(ProgramDataRoot, "Logs", "AlmetiaPlatformAnonymous-" + currentPid + ".msh"), true);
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
                var info = meshInfo;
                string text = NativeProgram.ReadToEnd(info);
                if (!NativeProgram.ElevationSucceeded(text) || text.IndexOf("MeshID", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    NativeProgram.ShowMessage(this, T("بررسی اولیه نسخه موقت ناموفق بود؛ شناسه یا دسترسی ویندوز تأیید نشد.", "Temporary package did not identify itself safely."), "Almetia");
                    return;
                }
                var serviceInfo = NativeProgram.HelperStartInfo(true, "-fulltempservice " + (File.Exists(settingsPath) ? "\"" + settingsPath + "\" " : "") + arguments);
                if (!NativeProgram.ElevationSucceeded(NativeProgram.ReadToEnd(serviceInfo)))
                {
                    NativeProgram.ShowMessage(this, T("ثبت نسخه موقت ناموفق بود. اجرای دستی به\u200Cعنوان مدیر را بررسی کنید.", "Could not start the temporary package. Check manual administrator execution."), "Almetia");
                    return;
                }
                temporarySessionSettings = settings;
                temporaryAgentProcess = null;
                temporaryAgentLimited = false;
                Task.Run(delegate {
                    for (int retry = 0; retry < 10; retry++)
                    {
                        if (NativeProgram.ReadToEnd(serviceInfo).IndexOf("service-status=running", StringComparison.OrdinalIgnoreCase) >= 0)
                            break;
                        Thread.Sleep(1000);
                    }
                });
                UpdateLocalAgentButtonState();
                Status.Text = T("نسخه موقت با تنظیمات مش فعال شد.", "The temporary package has the selected group settings.");
            }
            catch
            {
                NativeProgram.ShowMessage(this, T("ثبت نسخه کامل موقت ناموفق بود. ممکن است رمز بالای شش حرف باشد یا بسته نسخه قدیمی باشد.", "Could not start the full temporary package. The code may be too long or the package is old."), "Almetia");
            }
        }

        async Task DeployAgent(bool install, bool fullTemporary = false)
        {
            if (!install)
            {
                var message = T("ریموتو روی این دستگاه حذف شود؟ دسترسی از راه دور از سمت پنل هم قطع می\u200Cشود.", "Uninstall Almetia from this device and close all remote-control access?");
                if (!NativeProgram.Ask(this, message, "Almetia", persian)) return;
            }
            string tempDir = null;
            try
            {
                var mesh = groupBox.SelectedItem as MeshClass;
                if (mesh == null)
                {
                    NativeProgram.ShowMessage(this, T("برای دستگاه جدید ابتدا یک گروه انتخاب کنید.", "Select a group before connecting to a new device."), "Almetia", System.Windows.MessageBoxImage.Information, persian);
                    return;
                }
                string settings = DownloadMeshSettings(mesh);
                tempDir = Path.Combine(Path.GetTempPath(), "Almetia-" + Process.GetCurrentProcess().Id);
                Directory.CreateDirectory(tempDir);
                string executable = Path.Combine(tempDir, "AlmetiaAgent.exe");
                string settingsFile = Path.Combine(tempDir, "AlmetiaAgent.msh");
                File.WriteAllText(settingsFile, settings, new UTF8Encoding(false));
                try
                {
                    // Copying an executable can fail while its previous process is
                    // still closing, especially during uninstall/reinstall.
                    // Retry briefly before failing with an actionable message.
                    var lastCopyError = "";
                    for (int copyAttempt = 0; copyAttempt < 10; copyAttempt++)
                    {
                        try
                        {
                            File.Copy(Path.Combine(AppDir, "AlmetiaMeshService.exe"), executable, true);
                            lastCopyError = null;
                            break;
                        }
                        catch (Exception copyException)
                        {
                            lastCopyError = copyException.Message;
                            await Task.Delay(1000);
                        }
                    }
                    if (lastCopyError != null) throw new IOException(lastCopyError);

                    // The limited remote-support build (tag-prefixed DLLs)
                    // ships a lightweight 200 KB service executable, and the
                    // patching step below already unlocked it inside the pack.
                    // A don't-re-copy marker kept natives out of temporary
                    // packages, but natives are now connection-gated rather
                    // than always-on, so every ordinary temporary package
                    // ships them again. Only a pack that still carries the
                    // huge service binary (seen on agents from about a year
                    // ago) or one with an explicit native-core switch keeps
                    // its bundled natives untouched.
                    if (File.Exists(Path.Combine(AppDir, "MeshService.exe")))
                    {
                        string[] natives = { "MeshService.exe", "MeshCore.dll", "MeshCore.runtimeconfig.json" };
                        foreach (string name in natives)
                        {
                            string src = Path.Combine(AppDir, name);
                            if (File.Exists(src)) File.Copy(src, Path.Combine(tempDir, name), true);
                        }
                    }
                }
                catch (Exception copyError)
                {
                    NativeProgram.ShowMessage(this, T("بسته نصب ساخته شد اما کپی موقت ناموفق بود: ", "Package was built but temporary setup failed: ") + copyError.Message, "Almetia", System.Windows.MessageBoxImage.Warning, persian);
                    return;
                }

                // Legacy Windows agent builds store their service links and
                // shortcuts as UTF-16 byte arrays inside the MSH settings.
                // Serializing byte[] to JSON produces huge decimal arrays and
                // old builds then treat the JSON text itself as the embedded
                // install file list. Convert those few binary entries back to
                // their native representation before the MSH crosses helpers.
                string publicServer = null;
                if (File.Exists(Path.Combine(AppDir, "uninstallFiles.json")) || install)
                {
                    publicServer = AgentSetting(settings, "PublicServer");
                    if (string.IsNullOrWhiteSpace(publicServer))
                        publicServer = AgentSetting(settings, "RelayServer");
                    var sharedServerSettings = NormalizeAgentSharedServerSettings(settings, CurrentServerUrl(), publicServer);
                    if (sharedServerSettings != null)
                    {
                        settings = sharedServerSettings;
                        File.WriteAllText(settingsFile, settings, new UTF8Encoding(false));
                    }
                    settings = NormalizeAgentCompatibilitySettings(settings);
                    File.WriteAllText(settingsFile, settings, new UTF8Encoding(false));
                }

                // Old packages were built from the same tag-prefixed source but
                // did not know about this helper. Patch their copied extensions
                // entry in the package used in this attempt so the update
                // helper is included. Old source shape is "new File[] {"; when
                // it differs, keep going and let the selected package decide.
                const string helperPair = "\"AgentUpdateHelper.exe\", \"AgentUpdateHelper.exe.config\", ";
                const string legacyHelper = "\"AgentUpdateHelper.exe\", ";
                string programCs = Path.Combine(AppDir, "Program.cs");
                string programText = File.Exists(programCs) ? NativeProgram.ReadText(programCs) : "";
                if (programText.IndexOf("AgentUpdateHelper.exe") >= 0)
                {
                    string exe = Path.Combine(tempDir, "AlmetiaMeshService.exe");
                    string exeText = File.Exists(exe) ? NativeProgram.ReadText(exe) : "";
                    int files = exeText.LastIndexOf("\"uninstallFiles.json\"");
                    if (files >= 0 && exeText.LastIndexOf(helperPair, files) < 0)
                    {
                        string legacyPair = "\"mesh.ico\", \"mesh.png\", ";
                        int anchor = exeText.LastIndexOf(legacyPair, files);
                        var replacement = Encoding.ASCII.GetBytes(helperPair);
                        if (anchor >= 0 && legacyHelper.Length == replacement.Length)
                        {
                            byte[] exeBytes = File.ReadAllBytes(exe);
                            Array.Copy(replacement, 0, exeBytes, anchor + legacyPair.Length, replacement.Length);
                            File.WriteAllBytes(exe, exeBytes);
                        }
                    }
                }

                string limitedAgentName = File.Exists(Path.Combine(AppDir, "LimitedMeshService.exe")) ? "LimitedMeshService.exe" : "MeshAgent.exe";
                bool temporaryPackage = !install && File.Exists(Path.Combine(AppDir, limitedAgentName));
                string temporaryAgentName = limitedAgentName;
                string temporaryAgentPath = Path.Combine(AppDir, limitedAgentName);
                // Temporary support packages always use the split architecture:
                // limited mesh provider + optional anonymous service helper.
                // The older embedded fullTemporary service was obsolete and
                // forced the big MeshService.exe into every temporary package.
                bool fullTemporaryPackage = temporaryPackage;
                Process process;
                string arguments;
                if (temporaryPackage)
                {
                    // Older limited-selection builds queried CMeshAgent.exe and
                    // replaced the helper. Old split builds refused service
                    // mode. Both produce partial services, so install the full
                    // helper session on Windows in one elevation instead, still
                    // bootstrapping the update helper from the pack. A nonempty
                    // MeshID does not identify modern patched wrappers, so use
                    // Almetia's explicit Windows manifest authority instead.
                    string query = "";
                    try
                    {
                        var helperQuery = NativeProgram.HelperStartInfo(true, "-info -exeinfo \"" + temporaryAgentPath + "\"");
                        query = NativeProgram.ReadToEnd(helperQuery);
                        int firstLine = query.IndexOf("\r\n");
                        if (firstLine > 0) query = query.Substring(firstLine + 2);
                    }
                    catch
                    {
                        // Missing identity evidence means an unknown package; legacy
                        // replacement is reserved for an explicit legacy manifest.
                    }
                    // No pre-elevation watchdog progress window. It showed while the
                    // UAC prompt or the action guard was waiting, and the action shows
                    // its own single styled progress window once it is authorized.
                    arguments = "-deployremototemporary \"" + tempDir + "\" \"" + settingsFile + "\" " + query;
                }
                else
                {
                    bool installPackage = install && File.Exists(Path.Combine(AppDir, limitedAgentName));
                    arguments = (install ? (installPackage ? "-update " : "-fullinstall ") : "-fulluninstall ") + "\"" + executable + "\" \"" + settingsFile + "\"";
                    if (install)
                        arguments += " -" + (installPackage ? "limited" : "install");
                }

                // Patch a single bootstrap executable into the package for the
                // short-lived UAC processes. The unelevated Almetia Connect request
                // never receives this authority; server-driven connect prompts
                // still ask for confirmation before launching the action helper.
                if (temporaryPackage)
                    AddAgentArgument(ref arguments, "TemporaryDirectory", tempDir);
                if (temporaryPackage)
                {
                    // Create a fresh destination each time: a replace during
                    // an update race can then never match an old wrapper.
                    string agentGenerationDir = Path.Combine(tempDir, "generation-" + Guid.NewGuid().ToString("N"));
                    Directory.CreateDirectory(agentGenerationDir);
                    string sourceAgent = temporaryAgentName == "LimitedMeshService.exe"
                        ? Path.Combine(AppDir, "MeshService.exe")
                        : Path.Combine(AppDir, "MeshAgent.exe");
                    // Newer builds keep the complete upstream agent as an opt-in
                    // full package, while LimitedMeshService.exe is already lean.
                    // Old temporary tags only had FullMeshAgent.exe.
                    if (!File.Exists(sourceAgent))
                        sourceAgent = Path.Combine(AppDir, fullTemporaryPackage ? "FullMeshAgent.exe" : "MeshService.exe");
                    string legacySettingsFile = Path.Combine(agentGenerationDir, "MeshAgent.msh");
                    File.WriteAllText(settingsFile, settings, new UTF8Encoding(false));
                    File.WriteAllText(legacySettingsFile, settings, new UTF8Encoding(false));
                    File.Copy(Path.Combine(tempDir, "AlmetiaMeshService.exe"), Path.Combine(agentGenerationDir, "MeshService.exe"), true);
                    File.Copy(Path.Combine(tempDir, temporaryAgentName), Path.Combine(agentGenerationDir, temporaryAgentName), true);
                    // Old full helper knows the MSH filename, but not MESH_SETTINGSFILE.
                    // Keep this compatibility sidecar, verified by its full SHA-256,
                    // next to the helper whose no-CLI mode needs it.
                    if (fullTemporaryPackage)
                    {
                        string digest;
                        using (var hash = SHA256.Create())
                            digest = BitConverter.ToString(hash.ComputeHash(Encoding.UTF8.GetBytes(settings))).Replace("-", "");
                        File.WriteAllText(Path.Combine(agentGenerationDir, "AlmetiaFullTemporarySettings.sha256"), digest, new UTF8Encoding(false));
                    }
                    string[] extras = { "MeshCore.dll", "MeshCore.runtimeconfig.json", "ErrorLogReports.txt", "Inter-VariableFont_slnt,wght.ttf", "AlmetiaMeshService.exe", "mesh.png", "mesh.ico" };
                    foreach (string name in extras)
                    {
                        string sourceExtra = Path.Combine(AppDir, name);
                        if (File.Exists(sourceExtra)) File.Copy(sourceExtra, Path.Combine(agentGenerationDir, name), true);
                    }
                    File.Copy(legacySettingsFile, Path.Combine(agentGenerationDir, "MeshService.msh"), true);
                    string wrapperName = Guid.NewGuid().ToString("N") + (temporaryAgentName == "LimitedMeshService.exe"
                        ? "_Almetia_Support_x86.exe"
                        : (File.Exists(sourceAgent) && (File.GetAttributes(sourceAgent) & FileAttributes.Directory) != 0
                            ? "_Almetia_Agent_x64"
                            : "_Almetia_Agent_x64.exe"));
                    string wrapperPath = Path.Combine(agentGenerationDir, wrapperName);
                    string expectedIdentity;
                    using (var hash = SHA256.Create())
                        expectedIdentity = BitConverter.ToString(hash.ComputeHash(Encoding.UTF8.GetBytes(settings + "|" +
                            (File.Exists(Path.Combine(AppDir, "MeshAgent.exe")) ? "authenticated-local" : "authenticated-cloud")))).Replace("-", "");
                    File.WriteAllText(Path.ChangeExtension(wrapperPath, ".almetiaIdentity"), expectedIdentity, new UTF8Encoding(false));
                    if (!File.Exists(sourceAgent))
                        throw new FileNotFoundException("Selected agent is missing from this server update.", sourceAgent);
                    File.Copy(sourceAgent, wrapperPath);
                    foreach (FileInfo sidecar in new FileInfo(sourceAgent).Directory.GetFiles(Path.GetFileNameWithoutExtension(sourceAgent) + ".*"))
                        File.Copy(sidecar.FullName, Path.Combine(agentGenerationDir, wrapperName + sidecar.Name.Substring(Path.GetFileNameWithoutExtension(sourceAgent).Length)), true);
                    PatchAuthenticodeChecksum(wrapperPath);
                    // One bootstrap file identifies the complete pack to a new
                    // helper. Remove the root manifest before the fresh copy so a
                    // stale verifier cannot accept a newly prepared wrapper.
                    string authorityPath = Path.Combine(tempDir, "AlmetiaSupport.authority");
                    if (File.Exists(authorityPath)) File.Delete(authorityPath);
                    File.WriteAllText(authorityPath, Path.GetFileName(wrapperPath) + "=" + expectedIdentity + "\r\n", new UTF8Encoding(false));
                    process = Process.Start(wrapperPath, arguments);
                    temporaryAgentName = Path.GetFileName(wrapperPath);
                    temporaryAgentPath = wrapperPath;
                    temporaryAgentLimited = temporaryAgentName == "LimitedMeshService.exe";
                }
                else
                {
                    var info = NativeProgram.HelperStartInfo(true, arguments);
                    process = Process.Start(info);
                }
                process.EnableRaisingEvents = true;
                process.Exited += delegate { process.Close(); try { Directory.Delete(tempDir, true); } catch (Exception) {} };
                if (temporaryPackage)
                {
                    // Temporary full packages may briefly need this process to
                    // answer the UAC/watchdog handshake. New full support
                    // sessions are self-ending user-bus services, so keep their
                    // validated process object and only touch a restrictor
                    // already present. This avoids both the old 65-second
                    // startup cap and a fixed post-connect exit.
                    temporaryAgentProcess = process;
                    temporaryAgentLimited = temporaryAgentName == "LimitedMeshService.exe";
                    if (fullTemporaryPackage)
                    {
                        Task.Delay(10).ContinueWith(delegate {
                            if (temporaryAgentProcess == process)
                                RestrictTemporaryProcess(process, temporaryAgentLimited, temporaryAgentPath);
                        });
                    }
                    UpdateLocalAgentButtonState();
                    Status.Text = T("نسخه موقت با تنظیمات مش فعال شد.", "The temporary package has the selected group settings.");
                    return;
                }

                bool installedConnected = await WaitForInstalledAgentConnection(mesh);
                UpdateLocalAgentButtonState();
                Status.Text = install
                    ? (installedConnected ? T("ریموتو نصب و متصل شد. می\u200Cتوانید به دستگاه متصل شوید.", "Almetia is installed and connected. You can now connect to the device.")
                                         : T("نصب تمام شد و در حال اتصال است. چند لحظه دیگر آن را فعال کنید.", "Install complete; wait until the device shows online before connecting."))
                    : T("ریموتو حذف شد و دیگر به این پنل متصل نیست.", "Almetia has been uninstalled and is no longer available through this panel.");
            }
            catch (Exception exception)
            {
                string details = exception.Message;
                if (exception.InnerException != null) details += Environment.NewLine + exception.InnerException.Message;
                string failureLogs = tempDir;
                if (tempDir != null)
                {
                    string pointerPath = Path.Combine(tempDir, "AlmetiaSupport.temporary");
                    var pointer = ReadPropertyFile(pointerPath);
                    string active;
                    if (pointer.TryGetValue("ActiveInstance", out active) && active.Length > 0)
                    {
                        string activeText;
                        if (TryReadTextFile(Path.Combine(active, "AlmetiaSupport.temporary"), out activeText))
                        {
                            string useful = activeText.Contains("Almetia Limited Service")
                                ? "C:\\ProgramData\\Almetia Limited Service\\Logs"
                                : "C:\\ProgramData\\AlmetiaAgentService\\Logs";
                            // Logs/ can itself be stale. Use the package which
                            // contains the remote-service log pair most recent;
                            // this avoids old Limited cleanup traces and old
                            // slow lifecycle names being mislabeled as new.
                            if (!File.Exists(Path.Combine(active, "Logs", "AlmetiaRemoteService.log")) ||
                                (File.Exists(Path.Combine(active, "Logs", "RemoteSession.log")) &&
                                 File.GetLastWriteTimeUtc(Path.Combine(active, "Logs", "RemoteSession.log")) >
                                 File.GetLastWriteTimeUtc(Path.Combine(active, "Logs", "AlmetiaRemoteService.log"))))
                                useful = Path.Combine(active, "Logs");
                            else if (useful.StartsWith("C:\\ProgramData\\", StringComparison.OrdinalIgnoreCase))
                                useful = Path.Combine(active, useful.Substring(3));
                            failureLogs = Directory.Exists(useful) ? useful : Path.Combine(tempDir, "Logs");
                        }
                    }
                    try
                    {
                        var diagnostic = new List<string>();
                        DirectoryInfo contextRoot = new DirectoryInfo(tempDir);
                        for (int context = 0; context < 5 && contextRoot != null; context++, contextRoot = contextRoot.Parent)
                        {
                            string authorityPath = Path.Combine(contextRoot.FullName, "AlmetiaSupport.authority");
                            string text;
                            if (TryReadTextFile(authorityPath, out text))
                                diagnostic.Add("Authority[" + context + "]=" +
                                    (text.Trim().Length > 0 ? text.Trim().Split('\r')[0] : "[]") +
                                    ", accepted=" + Directory.GetFiles(contextRoot.FullName, "AlmetiaMeshService.exe", SearchOption.AllDirectories).Length.ToString(System.Globalization.CultureInfo.InvariantCulture));
                        }
                        try
                        {
                            diagnostic.Add("Tls=" + DescribeHttpsTls(GetHttpBase(), TimeSpan.FromSeconds(5)));
                        }
                        catch (Exception tlsException)
                        {
                            diagnostic.Add("TlsProbe=" + tlsException.GetType().Name + ":" + tlsException.Message);
                        }
                        diagnostic.Add("State=failure");
                        File.WriteAllText(pointerPath, string.Join(Environment.NewLine, diagnostic.ToArray()) + Environment.NewLine, new UTF8Encoding(false));
                    }
                    catch { }
                }
                NativeProgram.ShowMessage(this, T("عملیات ناموفق بود؛ سرویس یا مسیر بارگذاری آزاد نیست. لاگ\u200Cها: ", "Device support task failed; the service is running or its package was not replaced. Logs: ")
                    + failureLogs + Environment.NewLine + details, "Almetia", System.Windows.MessageBoxImage.Error, persian);
            }
        }

        async Task<bool> WaitForInstalledAgentConnection(MeshClass mesh)
        {
            NodeClass requestedNodeOnServer = null;
            string serviceNodeIdBeforePatch = InstalledServiceNodeId(InstalledServiceName());
            for (int attempt = 0; attempt < 15; attempt++)
            {
                // Server-side node records do not disappear when a stale agent
                // reconnects. Keep them out of long-poll startup handling until
                // this local service has actually patched enough secure agentdb
                // material for its ServerIDModeType=10 handshake.
                bool connectingToServer = false;
                if (client != null && client.nodes != null)
                {
                    lock (client.nodes)
                    {
                        foreach (var candidate in client.nodes.Values)
                        {
                            string candidateNodeId = candidate.nodeid.Substring(candidate.nodeid.LastIndexOf('/') + 1);
                            if ((candidate.conn & 1) != 0 && (temporaryAgentLimited || candidate.meshid == mesh.meshid) &&
                                (string.Equals(candidate.name, Environment.MachineName, StringComparison.OrdinalIgnoreCase) ||
                                 (!string.IsNullOrEmpty(serviceNodeIdBeforePatch) &&
                                  string.Equals(candidateNodeId, serviceNodeIdBeforePatch, StringComparison.Ordinal))))
                            {
                                connectingToServer = true;
                                if (requestedNodeOnServer == null) requestedNodeOnServer = candidate;
                                break;
                            }
                        }
                    }
                }
                bool patched = InstalledAgentHasPatchedIdentity();
                var node = FindLocalPanelNode();
                if (connectingToServer && node == null)
                {
                    temporaryAgentProcess = null;
                    while (!InstalledAgentHasPatchedIdentity())
                        await Task.Delay(1000);
                    await PreserveConnectedInstalledAgentAsync();
                    return false;
                }
                if (node != null)
                {
                    if (temporaryAgentLimited) RestrictTemporaryAgent();
                    return true;
                }
                bool connectionPrepared = await LoadAccountAsync(mesh);
                if (connectionPrepared && FindLocalPanelNode() != null)
                {
                    UpdateLocalAgentButtonState();
                    return true;
                }
                bool refreshedConnected = await LoadAccountAsync();
                node = FindLocalPanelNode();
                if (node != null)
                {
                    if (temporaryAgentLimited) RestrictTemporaryAgent();
                    return true;
                }
                if (refreshedConnected && requestedNodeOnServer != null)
                {
                    if (!patched)
                    {
                        temporaryAgentProcess = null;
                        while (!InstalledAgentHasPatchedIdentity())
                            await Task.Delay(1000);
                        await PreserveConnectedInstalledAgentAsync();
                        return false;
                    }
                    if (refreshedConnected) return false;
                }
                temporaryAgentProcess = null;
                await Task.Delay(1000);
            }
            return false;
        }

        async Task<MeshClass> EnsureTemporarySessionGroup()
        {
            if (temporarySessionMesh != null && temporarySessionNode != null) return temporarySessionMesh;
            NodeClass requestedNode = deviceBox.SelectedItem as NodeClass;
            if (requestedNode == null || String.IsNullOrEmpty(requestedNode.meshid) || client == null || client.meshes == null ||
                !client.meshes.TryGetValue(requestedNode.meshid, out MeshClass parentMesh) || parentMesh == null)
            {
                NativeProgram.ShowMessage(this, T("ابتدا یک دستگاه قابل دسترس را در گروه دائمی انتخاب کنید.", "Select an available device in a permanent group first."), "Almetia");
                return null;
            }
            var values = await TemporarySessionRequest(new Dictionary<string, object> { { "action", "beginAlmetiaSessionGroup" }, { "meshId", requestedNode.meshid }, { "nodeId", requestedNode.nodeid }, { "name", "Almetia Support" } });
            string leaseId;
            if (values == null || !values.TryGetValue("meshId", out object meshValue) || meshValue == null ||
                !values.TryGetValue("lease", out object leaseValue) || leaseValue == null ||
                !values.TryGetValue("nodeId", out object nodeValue) || nodeValue == null ||
                !values.TryGetValue("created", out object createdValue) ||
                LimitsAgentDeployment(createdValue) &&
                (!values.TryGetValue("expiresAt", out object expiryValue) || expiryValue == null ||
                !DateTime.TryParse(Convert.ToString(expiryValue), out DateTime expiry) || expiry.ToUniversalTime() <= DateTime.UtcNow) ||
                !client.meshes.TryGetValue(Convert.ToString(meshValue), out MeshClass mesh) || mesh == null ||
                (leaseId = Convert.ToString(leaseValue)).Length != 48 || Convert.ToString(nodeValue) != requestedNode.nodeid)
            {
                NativeProgram.ShowMessage(this, T("پنل نام موقت را در گروه دائمی ذخیره نکرد؛ فقط این دستگاه می\u200Cتواند در گروه موقت جدید ثبت شود.", "The panel did not store this in its permanent group; only this device may be added to a new temporary group."), "Almetia");
                return null;
            }
            temporarySessionMesh = mesh;
            temporarySessionNode = requestedNode;
            temporarySessionLease = leaseId;
            temporarySessionSettings = null;
            agentServerIdentity = null;
            client.nodes[requestedNode.nodeid] = requestedNode;
            NodeClass alreadyConnected;
            lock (client.nodes)
            {
                client.nodes.TryGetValue(requestedNode.nodeid, out alreadyConnected);
            }
            if (alreadyConnected == null)
            {
                await DeployAgent(true, true);
                return temporarySessionMesh == null ? null : temporarySessionMesh;
            }
            if (!await LoadAccountAsync() || !client.meshes.TryGetValue(mesh.meshid, out mesh) || mesh == null)
            {
                ResetTemporarySessionOwnership();
                NativeProgram.ShowMessage(this, T("اتصال به دستگاه برقرار نشد.", "Could not connect to the selected device."), "Almetia");
                return null;
            }
            if (!client.nodes.TryGetValue(requestedNode.nodeid, out NodeClass node) || node == null)
            {
                ResetTemporarySessionOwnership();
                NativeProgram.ShowMessage(this, T("این دستگاه در گروه جدید هنوز در دسترس پنل نیست.", "The selected device is not available to this panel in the new group."), "Almetia");
                return null;
            }
            temporarySessionMesh = mesh;
            temporarySessionNode = node;
            return mesh;
        }

        Task<Dictionary<string, object>> TemporarySessionRequest(Dictionary<string, object> command)
        {
            var completion = new TaskCompletionSource<Dictionary<string, object>>();
            SendServerCommand(command, delegate (Dictionary<string, object> response) { completion.TrySetResult(response); }, false);
            return completion.Task;
        }

        async Task RefreshTemporarySessionAgent()
        {
            if (temporarySessionMesh == null || temporarySessionNode == null || temporarySessionLease == null) return;
            // The server needs a second to store the guarded parent before the
            // session announces itself. Give the mesh agent a small grace period
            // before killing it; then ask the helper to rewrite the immutable
            // server address and its stable ids before a new helper reconnects.
            bool oldSessionIsConnected;
            lock (client.nodes)
            {
                NodeClass oldNode;
                oldSessionIsConnected = client.nodes.TryGetValue(temporarySessionNode.nodeid, out oldNode)
                    && oldNode != null && (oldNode.conn & 1) != 0;
            }
            if (!oldSessionIsConnected) return;
            var nodeResult = await TemporarySessionRequest(new Dictionary<string, object> { { "action", "refreshAlmetiaSessionClient" }, { "nodeId", temporarySessionNode.nodeid }, { "meshId", temporarySessionMesh.meshid }, { "lease", temporarySessionLease } });
            if (nodeResult == null || !nodeResult.ContainsKey("nodeId") || Convert.ToString(nodeResult["nodeId"]) != temporarySessionNode.nodeid)
                throw new InvalidOperationException("The temporary session could not be refreshed.");
            lock (client.nodes)
            {
                NodeClass current;
                client.nodes.TryGetValue(temporarySessionNode.nodeid, out current);
                if (current != null && (current.conn & 1) != 0) return;
            }
            // If the agent failed to consume the new identity, fail closed
            // instead of silently attaching its new node to a shared group.
            await DeployAgent(true, true);
            if (temporarySessionMesh == null) throw new OperationCanceledException();
        }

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
                    var diskSettings = File.ReadAllText(Path.ChangeExtension(executable, ".msh"));
                    if (string.IsNullOrWhiteSpace(id)) id = AgentSetting(diskSettings, "ServerID");
                    if (string.IsNullOrWhiteSpace(url)) url = AgentSetting(diskSettings, "MeshServer");
                }
                catch { }
            }
            string activeId = string.Equals(agentServerIdentityUrl, CurrentServerUrl(), StringComparison.OrdinalIgnoreCase) ? agentServerIdentity : null;
            return SameAgentServer(activeId, id, CurrentServerUrl(), url);
        }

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
            if (!String.IsNullOrEmpty(serviceDiagnosticActivePath)) return serviceDiagnosticActivePath;
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Almetia", "Logs", "service-lifecycle.log");
        }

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
            var viewer = new NativeRemoteWindow(GetHttpBase(), node, cookies, client.loginCookie, client, !useCloudServer && trustInvalidLocalCertificate, persian);
            ShowConnectionWindow(viewer);
        }

        void ShowConnectionWindow(Window viewer)
        {
            viewer.Owner = null;
            if (viewer.WindowStartupLocation == WindowStartupLocation.CenterOwner)
                viewer.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            viewer.ShowInTaskbar = true;
            viewer.Show();
        }

        async Task CheckForUpdates(bool silent)
        {
            try
            {
                string manifestUrl = CurrentServerUrl().TrimEnd('/') + "/AgentManifest.json?client=windows";
                var request = (HttpWebRequest)WebRequest.Create(manifestUrl);
                request.AllowAutoRedirect = true;
                request.Timeout = 15000;
                request.ReadWriteTimeout = 15000;
                ApplyClientHeaders(request);
                ApplyLocalCertificatePolicy(request);
                string json;
                using (var response = (HttpWebResponse)await request.GetResponseAsync())
                using (var stream = response.GetResponseStream())
                using (var reader = new StreamReader(stream, Encoding.UTF8))
                    json = await reader.ReadToEndAsync();

                var serializer = new JavaScriptSerializer { MaxJsonLength = 1048576 };
                var values = serializer.DeserializeObject(json) as Dictionary<string, object>;
                if (values == null)
                {
                    if (!silent) NativeProgram.ShowMessage(this, T("پاسخ به\u200Cروزرسانی سرور معتبر نیست.", "The server update response is invalid."), "Almetia Update", MessageBoxImage.Warning, persian);
                    return;
                }

                string latest = ManifestText(values, "version");
                string downloadUrl = ManifestText(values, "windows-url");
                string sha256 = ManifestText(values, "windows-sha256");
                string releaseNotes = ManifestText(values, "releaseNotes");
                bool mandatory = ManifestBool(values, "mandatory");
                updateRequired = mandatory && CompareVersions(AppVersion, latest) < 0;
                string minimum = ManifestText(values, "windows-min-version");
                bool newenough = minimum.Length == 0 || CompareVersions(AppVersion, minimum) >= 0;

                if (CompareVersions(AppVersion, latest) >= 0 && newenough)
                {
                    updateRequired = false;
                    if (!silent) NativeProgram.ShowMessage(this, T("این نسخه ریموتو به\u200Cروز است.", "Almetia is up to date."), "Almetia Update", MessageBoxImage.Information, persian);
                    return;
                }

                ShowUpdateDialog(newenough ? latest : latest + (persian ? "  (حداقل لازم برای ویندوز: " : "  (Windows requires at least ") + minimum + ")", downloadUrl, sha256, releaseNotes, mandatory || !newenough);
            }
            catch (Exception exception)
            {
                if (!silent) NativeProgram.ShowMessage(this, T("بررسی به\u200Cروزرسانی ناموفق بود: ", "Could not check for updates: ") + exception.Message, "Almetia Update", MessageBoxImage.Warning, persian);
            }
        }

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
                    try { File.Delete(path); if (Directory.Exists(Path.GetDirectoryName(path))) Directory.Delete(Path.GetDirectoryName(path)); } catch { }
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
            return values == null || !values.TryGetValue(key, out value) || value == null ? "" : Convert.ToString(value);
        }

        static bool ManifestBool(Dictionary<string, object> values, string key)
        {
            object value;
            bool parsed;
            return values != null && values.TryGetValue(key, out value) && bool.TryParse(Convert.ToString(value), out parsed) && parsed;
        }

        static int CompareVersions(string left, string right)
        {
            Version a, b;
            if (!Version.TryParse(left, out a)) a = new Version(0, 0);
            if (!Version.TryParse(right, out b)) b = new Version(0, 0);
            return a.CompareTo(b);
        }

        async Task<string> DownloadVerifiedUpdate(string downloadUrl, string expectedSha256)
        {
            Uri uri = new Uri(GetHttpBase(), downloadUrl);
            Uri server = GetHttpBase();
            if (!String.Equals(uri.Scheme, server.Scheme, StringComparison.OrdinalIgnoreCase) || !String.Equals(uri.Host, server.Host, StringComparison.OrdinalIgnoreCase) || uri.Port != server.Port)
                throw new InvalidOperationException("The update URL is outside the trusted server.");

            string directory = Path.Combine(ProgramDataRoot, "PendingUpdate");
            Directory.CreateDirectory(directory);
            string path = Path.Combine(directory, "Almetia-" + AppVersion + "-update.exe");
            var request = WebRequest.CreateHttp(uri);
            request.AllowAutoRedirect = true;
            ApplyClientHeaders(request);
            ApplyLocalCertificatePolicy(request);
            using (var response = (HttpWebResponse)await request.GetResponseAsync())
            using (var input = response.GetResponseStream())
            using (var output = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                byte[] buffer = new byte[81920];
                int read;
                while ((read = await input.ReadAsync(buffer, 0, buffer.Length)) > 0)
                    await output.WriteAsync(buffer, 0, read);
            }

            byte[] file = File.ReadAllBytes(path);
            if (file.Length < 2 || file[0] != (byte)'M' || file[1] != (byte)'Z')
                throw new InvalidOperationException("The downloaded file is not a Windows executable.");
            string actualSha256;
            using (SHA256 hash = SHA256.Create())
                actualSha256 = BitConverter.ToString(hash.ComputeHash(file)).Replace("-", "");
            if (!String.Equals(actualSha256, expectedSha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("The downloaded update's SHA256 signature is invalid.");
            return path;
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
