/*
 * Runs the window's agent and connection actions: opening a shared-device guest session in a
 * WebView2 window, installing the agent as a service after stopping any temporary agent, removing
 * the service with a Service Control Manager fallback, and starting Remote Desktop through a local
 * port mapping. Blocking work such as killing processes, waiting for uninstallers and probing
 * ports runs inside Task.Run. The activeMappings list and the action buttons are changed back on
 * the UI thread. Uninstall outcomes come back as exceptions, which RequestServiceUninstall shows
 * as a warning.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Animation;
using Microsoft.Web.WebView2.Core;

namespace MeshCentralRouter {
    internal sealed partial class NativeMainWindow : Window {
        // Open the shared-device session in the embedded browser window once WebView2 is available.
        private async Task OpenGuestSession(Dictionary<string, object> data) {
            // A payload without both url and expireTime is rejected before the WebView2 runtime is
            // even checked.
            if (data == null || !data.ContainsKey("url") || !data.ContainsKey("expireTime")) throw new InvalidOperationException("DEVICE_ACCESS_NOT_AVAILABLE");
            // If the runtime is not available the method returns quietly, and the access code box
            // is left as it was.
            if (!await NativeProgram.EnsureWebView2RuntimeAsync(this)) return;
            string nodeName = data.ContainsKey("nodeName") ? Convert.ToString(data["nodeName"]) : T("دستگاه ریموتو", "Almetia device");
            string url = Convert.ToString(data["url"]);
            // expireTime is read as milliseconds since the Unix epoch and converted to local time
            // for display.
            DateTime expires = DateTimeOffset.FromUnixTimeMilliseconds(Convert.ToInt64(data["expireTime"])).LocalDateTime;
            // Invalid local certificates are trusted only when the cloud server is not in use and
            // the local trust flag is set.
            NativeGuestWindow guest = new NativeGuestWindow(new Uri(url), inviteClientId, nodeName, expires, persian, !useCloudServer && trustInvalidLocalCertificate, false);
            ShowConnectionWindow(guest);
            remoteAccessCodeBox.Clear();
        }

        /// <summary>
        /// Exceptions from the install steps propagate to the caller, but the finally block still
        /// re-enables the button and refreshes the action buttons.
        /// </summary>
        private async Task OnInstallAgentClick() {
            if (installActionButton == null) return;
            installActionButton.IsEnabled = false;
            try {
                // When a service is already installed nothing is deployed; only the button refresh
                // in finally runs.
                if (!IsServiceInstalled()) {
                    automaticTemporaryAccessDeclined = false;
                    // The temporary agent is stopped first only when temporaryAgentLimited is
                    // false.
                    if (!temporaryAgentLimited) await StopTemporaryAgentForServiceInstall();
                    await DeployAgent(true, false);
                }
            } finally {
                installActionButton.IsEnabled = true;
                UpdateAgentActionButtons(true);
            }
        }

        // Stop the temporary process and remove its work directory before the service is installed.
        private async Task StopTemporaryAgentForServiceInstall() {
            if (TemporaryAgentIsRunning()) {
                // The fields are copied to locals so the background delegate works on a fixed
                // snapshot.
                Process process = temporaryAgentProcess;
                string work = temporaryAgentWorkDirectory;
                await Task.Run(delegate {
                    if (process != null && !process.HasExited) {
                        process.Kill();
                        // The process gets up to 5000 ms to exit after Kill; on timeout the
                        // exception propagates and both fields keep their values.
                        if (!process.WaitForExit(5000)) throw new InvalidOperationException(T("اجرای موقت ریموتو متوقف نشد.", "The temporary Almetia process did not stop."));
                    }
                    StopTemporarySupportService();
                    if (!string.IsNullOrEmpty(work)) TryDeleteDirectory(work);
                });
                // The fields are cleared only after the background work completed without
                // throwing.
                temporaryAgentProcess = null;
                temporaryAgentWorkDirectory = null;
            }
        }

        /// <summary>
        /// Because this is async void, any failure has to be caught here or it would escape to the
        /// dispatcher.
        /// </summary>
        private async void RequestServiceUninstall() {
            try { await UninstallInstalledService(); }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Warning); }
        }

        private async Task UninstallInstalledService() {
            bool restartRequired = false;
            bool scmDeleteAccepted = false;
            // The delegate reports back through restartRequired and scmDeleteAccepted, which are
            // read after the await.
            await Task.Run(delegate {
                string serviceName = InstalledServiceName();
                // With no installed service the delegate ends without error, and the method still
                // pauses before returning.
                if (serviceName == null) return;
                string executable = InstalledServiceExecutable(serviceName);
                WriteServiceDiagnostic("Uninstall requested. Service=" + serviceName + "; Executable=" + (executable ?? "<missing>"));
                if (!string.IsNullOrEmpty(executable) && File.Exists(executable)) {
                    // The agent's own full uninstall runs elevated through the runas verb, which
                    // needs UseShellExecute. A nonzero exit code is logged but does not stop the
                    // cleanup.
                    ProcessStartInfo info = new ProcessStartInfo(executable, "-fulluninstall --meshServiceName=\"" + serviceName + "\" --verbose=1") {
                        UseShellExecute = true, Verb = "runas", WorkingDirectory = Path.GetDirectoryName(executable)
                    };
                    using (Process process = Process.Start(info)) {
                        process.WaitForExit();
                        WriteServiceDiagnostic("Agent uninstaller exit code=" + process.ExitCode + (process.ExitCode == 0 ? string.Empty : "; continuing with SCM cleanup fallback."));
                    }
                } else {
                    WriteServiceDiagnostic("Installed executable is missing; using Service Control Manager cleanup fallback.");
                }
                // Polls up to 20 times at 500 ms, so it waits at most 10 seconds for the service
                // record to disappear.
                for (int attempt = 0; attempt < 20 && IsServiceInstalled(); attempt++) Thread.Sleep(500);
                if (IsServiceInstalled()) {
                    // If the record is still there, an elevated sc.exe delete is tried, and a
                    // nonzero exit code throws.
                    ProcessStartInfo info = new ProcessStartInfo("sc.exe", "delete \"" + serviceName + "\"") {
                        UseShellExecute = true, Verb = "runas", WorkingDirectory = Environment.SystemDirectory
                    };
                    using (Process process = Process.Start(info)) {
                        process.WaitForExit();
                        WriteServiceDiagnostic("SCM delete fallback exit code=" + process.ExitCode);
                        if (process.ExitCode != 0) throw new InvalidOperationException("حذف رکورد سرویس با کد " + process.ExitCode + " پایان یافت.");
                        scmDeleteAccepted = true;
                    }
                    // After sc.exe delete is accepted, waits up to 30 × 500 ms = 15 seconds.
                    for (int attempt = 0; attempt < 30 && IsServiceInstalled(); attempt++) Thread.Sleep(500);
                }
                if (IsServiceInstalled()) {
                    // A record that remains counts as pending deletion if sc.exe accepted the
                    // delete or the service is marked for deletion. Otherwise the error points to
                    // the diagnostic log.
                    restartRequired = scmDeleteAccepted || IsServiceMarkedForDeletion(serviceName);
                    if (!restartRequired) throw new InvalidOperationException("سرویس ریموتو حذف نشد. گزارش عیب\u200Cیابی را بررسی کنید: " + ServiceDiagnosticLogPath());
                }
            });
            // This is thrown after the background work, so the caller sees it as a restart notice
            // instead of a failed removal.
            if (restartRequired) throw new ApplicationException(T("حذف سرویس تأیید شده و Windows آن را از بین می\u200Cبرد، اما رکورد قدیمی هنوز در Service Manager باقی است و نصب دوباره را مسدود می\u200Cکند. برای تکمیل حذف، یک بار Windows را Restart کنید و سپس دوباره نصب کنید.", "The service was marked for deletion and Windows will remove it. The old record is still held by Service Manager and prevents reinstallation. Restart Windows once to complete the uninstall, then install again."));
            // After a successful removal there is a 1.5 second pause before returning.
            await Task.Delay(1500);
        }

        private async void InstallUpdate() {
            await CheckForUpdates(false);
        }

        private async void OnRemoteDesktopClick(NodeClass requestedNode) {
            // The checks run in order: required update, then plan permission, then resolving a
            // live node.
            if (updateRequired) { ShowRequiredUpdateNotice(); return; }
            if (!CanUse("canUseDirectRemoteDesktop")) { ShowUpgrade(); return; }
            NodeClass node = ResolveLiveNode(requestedNode);
            if (node == null) {
                ShowAlignedMessage(T("انتخاب دستگاه", "Select a device"), T("ابتدا گروه و دستگاه آنلاین مورد نظر را انتخاب کنید.", "Select an online destination group and device first."), false);
                return;
            }
            PortMappingSession session = null;
            try {
                // The mapping targets port 3389 on the node, and its local port is read later from
                // session.LocalPort. It is listed in activeMappings right away so the catch block
                // can find it.
                session = PortMappingWindow.CreateSession(client, controlUri, node, "RDP", 1, 3389, "127.0.0.1", 0, true);
                activeMappings.Add(session);
                // The probe runs off the UI thread so the window stays responsive while it waits.
                bool desktopReady = await Task.Run(() => ProbeRemoteDesktop(session.LocalPort, 7000));
                if (!desktopReady) {
                    // On a failed probe the mapping is stopped and removed before throwing, so
                    // Remove in the catch returns false and the session is not stopped twice.
                    session.Stop();
                    activeMappings.Remove(session);
                    throw new InvalidOperationException(T("پورت اتصال از راه دور دستگاه مقصد پاسخ معتبر نداد.", "The destination Remote Desktop port did not return a valid response."));
                }
                ProcessStartInfo startInfo = new ProcessStartInfo("mstsc.exe", "/v:127.0.0.1:" + session.LocalPort);
                startInfo.UseShellExecute = true;
                Process process = Process.Start(startInfo);
                if (process == null) throw new InvalidOperationException(T("برنامه اتصال از راه دور ویندوز اجرا نشد.", "Microsoft Remote Desktop could not be started."));
                // This background wait is not awaited. When mstsc exits, cleanup is posted back to
                // the dispatcher because activeMappings is only changed on the UI thread.
                Task.Run(delegate {
                    process.WaitForExit();
                    Dispatcher.BeginInvoke((Action)delegate {
                        session.Stop();
                        activeMappings.Remove(session);
                    });
                });
            } catch (Exception ex) {
                // A mapping that is still listed (mstsc did not start) is stopped with the failure.
                if (session != null && activeMappings.Remove(session)) session.Stop();
                // The error text is followed by guidance on enabling Remote Desktop and on account
                // permissions at the destination.
                ShowAlignedMessage(T("عدم برقراری ریموت", "Remote connection failed"), ex.Message + "\n\n" + T("برای برقراری ارتباط ریموت به دستگاه مقصد باید قابلیت Remote Desktop در سیستم مقصد فعال باشد و نام کاربری مورد استفاده، اجازه برقراری نشست از راه دور را داشته باشد.", "Remote Desktop must be enabled on the destination and the user account must have permission to establish a remote session."), true);
            }
        }
    }
}
