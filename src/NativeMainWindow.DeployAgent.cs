/*
 * Deploys, runs, stops and removes the local mesh agent from the main window in three modes: a
 * permanent service install, a limited agent confined to the current user session, and a full
 * temporary agent that runs as an elevated service. RunAgentActionAsync works as a toggle. When no
 * temporary agent is running it starts a limited deployment; otherwise it stops the agent and
 * cleans up. DeployAgent confirms with the user, joins the first mesh for this device, downloads
 * and validates the mesh settings, and extracts the bundled agent into a fresh temp folder. It
 * then embeds the settings and launches the agent on a pool thread. The methods share the
 * temporaryAgentProcess, temporaryAgentWorkDirectory and temporaryAgentLimited fields and the
 * automatic-access flags. RemoveServiceAsync either stops a running temporary agent or deletes the
 * installed service through the service control manager, then asks the server to drop the device.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Media;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;

namespace MeshCentralRouter {
    internal sealed partial class NativeMainWindow : Window {
        /// <summary>
        /// Toggle behind the run button. It deploys a limited agent when none is running, and
        /// otherwise kills the tracked process, stops the temporary support service and deletes the
        /// staging folder.
        /// </summary>
        private async Task RunAgentActionAsync() {
        // The button may not exist yet; in that case the method does nothing at all.
        if (this.runActionButton == null) {
            return;
        }
        // Disabled while the work is awaited so a second click cannot start or stop twice at once;
        // the finally block always re-enables it.
        this.runActionButton.IsEnabled = false;
        try {
            // Acts as "run". It clears any earlier refusal of automatic access so a new manual run
            // is not blocked, then deploys in limited mode (install false, fullTemporary false).
            if (!this.TemporaryAgentIsRunning()) {
                this.automaticTemporaryAccessDeclined = false;
                await this.DeployAgent(false, false);
                return;
            }
            this.selectionStatus.Text = "در حال توقف ریموتو…";
            this.selectionStatus.Foreground = Brush("#157CA8");
            // Fields are copied into locals before Task.Run so the background delegate works on
            // the values seen at click time.
            Process process = this.temporaryAgentProcess;
            string work = this.temporaryAgentWorkDirectory;
            await Task.Run(delegate {
                if (process != null && !process.HasExited) {
                    process.Kill();
                    // Waits up to 5 seconds. If the process is still alive, the exception goes to
                    // the catch below and the fields are left set, so the button still offers a
                    // stop.
                    if (!process.WaitForExit(5000)) {
                        throw new InvalidOperationException("برنامه ریموتو متوقف نشد.");
                    }
                }
                // Runs even when the tracked process is null or already gone. In full temporary
                // mode the connection lives in a service, not in a tracked process.
                StopTemporarySupportService();
                if (!string.IsNullOrEmpty(work)) {
                    TryDeleteDirectory(work);
                }
            });
            // Cleared only after the background work succeeded; on any exception the fields keep
            // pointing at the old agent.
            this.temporaryAgentProcess = null;
            this.temporaryAgentWorkDirectory = null;
            this.selectionStatus.Text = "●  اجرای ریموتو متوقف شد";
            this.selectionStatus.Foreground = Brush("#1BAA68");
            this.UpdateAgentActionButtons(false);
        } catch (Exception ex) {
            // Any failure, including the 5-second timeout, is shown in red in the status line
            // instead of being rethrown.
            this.selectionStatus.Text = ex.Message;
            this.selectionStatus.Foreground = Brush("#D64B5D");
        } finally {
            this.runActionButton.IsEnabled = true;
        }
        }

        /// <summary>
        /// Mode is chosen by precedence. install true means a permanent service and ignores
        /// fullTemporary. install false with fullTemporary true means an elevated temporary
        /// service. Both false means a limited, non-elevated agent. The file work runs on a pool
        /// thread, and exceptions from any step end in the red status text.
        /// </summary>
        private async Task DeployAgent(bool install, bool fullTemporary = false) {
            // Both action buttons are disabled for the whole deployment and re-enabled in the
            // finally block, including when the user cancels the confirmation.
            if (this.settingsUninstallButton != null) {
                this.settingsUninstallButton.IsEnabled = false;
            }
            if (this.runActionButton != null) {
                this.runActionButton.IsEnabled = false;
            }
            try {
                    // Progress text, title and message all use the same precedence as the mode:
                    // install first, then fullTemporary, then limited.
                    string progressText = install
                        ? "در حال نصب ریموتو به صورت سرویس دائمی…"
                        : fullTemporary
                            ? "در حال آماده\u200Cسازی سرویس موقت ریموتو…"
                            : "در حال اجرای ریموتو با دسترسی محدود…";
                    string title = install
                        ? this.T("نصب ریموتو", "Install Almetia")
                        : fullTemporary
                            ? this.T("اجرای موقت ریموتو", "Run Almetia temporarily")
                            : this.T("اجرای محدود ریموتو", "Run Almetia with limited access");
                    string message = install
                        ? this.T(
                            "عامل با همان برندینگ و پیکربندی فعلی نصب می\u200Cشود. برای نصب سرویس به تأیید مدیر سیستم نیاز دارد.",
                            "This installs the same-branded, configured Agent. Permanent service installation requires administrator approval.")
                        : fullTemporary
                            ? this.T(
                                "اتصال کاربرمحور در همین نشست کاربر فعال\u200Cمی\u200Cشود، سپس ادامه دسترسی نیاز به دسترسی مدیریتی دارد. حذف سرویس نیز به مجوز مدیر سیستم نیاز دارد. برای غیرفعال\u200Cسازی کامل: حذف سرویس، حذف فایل\u200Cهای store در ProgramData\\Almetia و از سمت سرور MeshCentral نیز منبع حذف شود.",
                                "Access starts in this signed-in user session; continuing access and removing the Service require administrator approval. For complete disable: Remove Service, delete ProgramData\\Almetia store files, and remove this source on MeshCentral.")
                            : this.T(
                                "اتصال کاربرمحور فقط در حساب کاربری فعلی اجرا می\u200Cشود و با بستن برنامه پایان می\u200Cیابد؛ این مسیر مجوز Notification Area / UAC سیستم را لازم ندارد.",
                                "A current-user-only connection starts without elevation and ends when the program is closed; this path does not request the system notification area/UAC permission.");
                        // Cancelling the confirmation returns at once; nothing is downloaded or
                        // written.
                        if (!this.ShowAlmetiaConfirmation(title, message, title, this.T("انصراف", "Cancel"))) {
                            return;
                        }
                        // An automatic access response is consumed once: it is read, then set to
                        // null. Example: request active and response false gives the declined flag
                        // and a status-line notice, and no agent starts. A null response changes
                        // nothing.
                        bool mustDeclineLimited = false;
                        bool automaticRequest = this.automaticTemporaryAccessRequestActive;
                        if (automaticRequest && this.automaticTemporaryAccessResponseAllowed != null) {
                            bool allowAutomaticAccess = this.automaticTemporaryAccessResponseAllowed.Value;
                            this.automaticTemporaryAccessResponseAllowed = null;
                            if (!allowAutomaticAccess) {
                                mustDeclineLimited = true;
                                this.automaticTemporaryAccessDeclined = true;
                            }
                        }
                        // The pending automatic request is cleared on every path past the
                        // confirmation, whether access goes ahead or is refused.
                        this.automaticTemporaryAccessRequestActive = false;
                        if (mustDeclineLimited) {
                            this.accessStatusLine.Text = this.T(
                                "دسترسی موقت مجاز نشد؛ ریموتو آماده است.",
                                "Temporary access was not approved; Almetia is ready.");
                            return;
                        }
                        this.selectionStatus.Text = progressText;
                        this.selectionStatus.Foreground = Brush("#157CA8");
                        // The mesh is joined on the UI thread before any background work; a
                        // failure here skips all file and process steps.
                        MeshClass mesh = await this.JoinFirstMeshForLocalDeviceAsync();
                        // Only an upgrade (install or full temporary) while a temporary agent runs
                        // remembers that agent's folder. Example: limited agent running in folder
                        // X and fullTemporary true gives X; a second limited run gives null, so
                        // nothing is replaced.
                        string limitedWorkBeforeUpgrade = install || fullTemporary ? (this.TemporaryAgentIsRunning() ? this.temporaryAgentWorkDirectory : null) : null;
                        // The token flow counts as active only for the "auto-reconnect-view" share
                        // token when access was not declined, and when at least one of three
                        // signals holds: a recorded connection mode, a pending completion task, or
                        // a visible but disabled token button.
                        bool tokenFlowActive = this.shareToken == "auto-reconnect-view" && !this.automaticTemporaryAccessDeclined && (
                            !string.IsNullOrEmpty(this.automaticTokenConnectionMode) ||
                            this.automaticTokenCompletionTask != null ||
                            this.tokenModeButton.Visibility == Visibility.Visible && !this.tokenModeButton.IsEnabled);
                        if (tokenFlowActive) {
                            // Records which mode the token flow should treat as requested, and
                            // clears any earlier auto-start refusal.
                            this.automaticTokenConnectionMode = fullTemporary ? "full" : "limited";
                            this.automaticTokenAutoStartDeclined = false;
                        }
                        Process limitedBeforeUpgrade = limitedWorkBeforeUpgrade == null ? null : this.temporaryAgentProcess;
                        await Task.Run(delegate {
                            // Settings are validated against the joined mesh before any folder or
                            // file is created, so invalid settings leave nothing on disk.
                            string settings = this.DownloadMeshSettings(mesh);
                            ValidateMeshSettings(settings, mesh);
                            // A GUID in "N" format (32 hex digits, no hyphens) gives each
                            // deployment its own staging folder, so repeated runs never overwrite
                            // each other's files.
                            string work = Path.Combine(Path.GetTempPath(), "Almetia-Win-" + Guid.NewGuid().ToString("N"));
                            Directory.CreateDirectory(work);
                            // Final executable name. The bundled agent is extracted under a
                            // separate base name and the settings are embedded into this copy.
                            string embedded = Path.Combine(work, "AlmetiaAgent.exe");
                            if (install) {
                                settings = SetInstallServiceIdentity(settings);
                                string sourceAgent = Path.Combine(work, "AlmetiaAgent.base.exe");
                                // Full install that resets the node id on install, so the service
                                // registers as its own device.
                                string arguments = "-fullinstall --resetnodeid-on-install=1";
                                ExtractAgent(sourceAgent);
                                try {
                                    EmbedMeshSettings(sourceAgent, embedded, settings);
                                } catch (InvalidDataException ex) {
                                    // Release builds are Authenticode-signed. In development/test builds the unsigned
                                    // base can be used beside an Agent-supported MSH sidecar instead.
                                    if (ex.Message != AgentPackage.UnsignedBaseMessage ||
                                        HasPeCertificateTable(Assembly.GetExecutingAssembly().Location)) {
                                        throw;
                                    }

                                    // The unsigned base is copied unchanged and its settings go
                                    // into a .msh file beside it.
                                    File.Copy(sourceAgent, embedded, true);
                                    // UTF-8 without a byte order mark, so the settings file starts
                                    // directly with its first key.
                                    File.WriteAllText(Path.ChangeExtension(embedded, ".msh"), settings, new UTF8Encoding(false));
                                    // Tells the installer to take the sidecar .msh along with the
                                    // executable.
                                    arguments += " --copy-msh=1";
                                    WriteServiceDiagnostic("Unsigned test build detected; installing Agent configuration from the sidecar MSH file.");
                                } finally {
                                    // The base file is deleted whether embedding succeeded, fell
                                    // back to the sidecar, or threw.
                                    if (File.Exists(sourceAgent)) {
                                        File.Delete(sourceAgent);
                                    }
                                }
                                // The "runas" verb needs UseShellExecute true and raises the
                                // Windows elevation prompt. A declined prompt throws a
                                // Win32Exception that reaches the outer catch.
                                ProcessStartInfo info = new ProcessStartInfo(embedded, arguments) {
                                    UseShellExecute = true,
                                    Verb = "runas",
                                    WorkingDirectory = work
                                };
                                WriteServiceDiagnostic("Installing Almetia Agent service from " + embedded);
                                // Blocks the pool thread until the installer exits, with no
                                // timeout; only exit code 0 counts as success.
                                using (Process process = Process.Start(info)) {
                                    process.WaitForExit();
                                    WriteServiceDiagnostic("Agent installer exit code=" + process.ExitCode);
                                    if (process.ExitCode != 0) {
                                        throw new InvalidOperationException("نصب عامل با کد " + process.ExitCode + " پایان یافت.");
                                    }
                                }
                                // Install is reported only once the named service is confirmed
                                // running, not just from the installer's exit code.
                                VerifyInstalledService("Almetia Mesh Agent");
                                WriteServiceDiagnostic("Almetia Agent service is running after installation.");
                                // The service owns its own copied files after installation. Clean our extraction folder
                                // so ProgramData and this staging folder do not both contain confusingly similar EXEs.
                                TryDeleteDirectory(work);
                                // The old limited agent is stopped only after the service is
                                // verified, so the device is not left without a connection during
                                // the upgrade.
                                if (limitedBeforeUpgrade != null && !limitedBeforeUpgrade.HasExited) {
                                    limitedBeforeUpgrade.Kill();
                                    limitedBeforeUpgrade.WaitForExit(5000);
                                }
                                // Limited-agent state is cleared even if that process had already
                                // exited on its own.
                                if (limitedBeforeUpgrade != null) {
                                    this.temporaryAgentProcess = null;
                                    this.temporaryAgentLimited = false;
                                    this.temporaryAgentWorkDirectory = null;
                                    this.localPanelNodeId = null;
                                    if (!string.IsNullOrEmpty(limitedWorkBeforeUpgrade)) {
                                        TryDeleteDirectory(limitedWorkBeforeUpgrade);
                                    }
                                }
                            } else {
                                // Non-install path: the agent is either signed, which allows
                                // embedded settings, or an unsigned test build using a sidecar
                                // file.
                                Process process = null;
                                string agentFile = Path.Combine(work, "AlmetiaAgent.base.exe");
                                ExtractAgent(agentFile);
                                bool signed = HasPeCertificateTable(agentFile);
                                if (signed) {
                                    if (!fullTemporary) {
                                        // Scans the binary as ASCII for the literal option text.
                                        // An agent without user-session-only support is refused
                                        // before any process starts or any elevation is asked for.
                                        string agentText = Encoding.ASCII.GetString(File.ReadAllBytes(agentFile));
                                        if (!agentText.Contains("--userSessionOnly=1")) {
                                            throw new InvalidOperationException(this.T("عامل این معماری هنوز از اتصال بدون ادمین پشتیبانی نمی\u200Cکند؛ درخواست ارتقای دسترسی اجرا نشد.", "This architecture's Agent does not support limited access yet; no elevation was requested."));
                                        }

                                        // The case-insensitive, multiline pattern removes every
                                        // existing meshServiceName line, including its line break.
                                        // A name ending in this process ID (for example 4312) is
                                        // then appended, so copies started by different processes
                                        // get different names.
                                        settings = Regex.Replace(settings, @"(?im)^meshServiceName=.*\r?\n?", "");
                                        settings = settings + "\r\nmeshServiceName=Almetia Limited " + Process.GetCurrentProcess().Id + "\r\n";
                                    }
                                    EmbedMeshSettings(agentFile, embedded, settings);
                                    // The base file is no longer needed once the embedded copy
                                    // exists.
                                    File.Delete(agentFile);
                                    if (!fullTemporary) {
                                        // --exitPID ties the agent's lifetime to this process, and
                                        // --userSessionOnly keeps it inside the current user
                                        // session.
                                        string arguments = "connect --disableUpdate=1 --hideConsole=1 --userSessionOnly=1 --exitPID=" + Process.GetCurrentProcess().Id;
                                        WriteServiceDiagnostic("Starting signed limited temporary Agent without elevation; current user session only.");
                                        // Started directly without a shell and without "runas", so
                                        // no elevation prompt appears and no console window is
                                        // shown.
                                        process = Process.Start(new ProcessStartInfo(embedded, arguments) {
                                            UseShellExecute = false,
                                            CreateNoWindow = true,
                                            WindowStyle = ProcessWindowStyle.Hidden,
                                            WorkingDirectory = work
                                        });
                                        if (process == null) {
                                            throw new InvalidOperationException(this.T("عامل محدود اجرا نشد.", "The limited Agent did not start."));
                                        }
                                        // Tracking fields are set before the startup check so the
                                        // stop action can reach the process from this point on.
                                        this.temporaryAgentProcess = process;
                                        this.temporaryAgentWorkDirectory = work;
                                        this.temporaryAgentLimited = true;
                                        // Some MeshCentral builds require elevation for any connection. Catch that before
                                        // presenting the mode as active by confirming the process survives startup.
                                        System.Threading.Thread.Sleep(700);
                                        if (process.HasExited) {
                                            throw new InvalidOperationException(this.T("عامل محدود متوقف شد. کد خطا: ", "The limited Agent exited. Code: ") + process.ExitCode);
                                        }
                                        // Required for the Exited event to fire at all.
                                        process.EnableRaisingEvents = true;
                                        // Exited runs on a pool thread, so the state change is
                                        // posted to the dispatcher. The identity check keeps a
                                        // late exit of an older agent from clearing a newer one.
                                        process.Exited += delegate(object sender, EventArgs args) {
                                            WriteServiceDiagnostic("Limited Agent exited. Code=" + process.ExitCode);
                                            this.Dispatcher.BeginInvoke(new Action(delegate {
                                                if (this.temporaryAgentProcess == process) {
                                                    this.temporaryAgentProcess = null;
                                                    this.temporaryAgentLimited = false;
                                                    this.UpdateHomeLocalServiceState();
                                                }
                                            }));
                                        };
                                        // Returns from the Task.Run delegate only; DeployAgent
                                        // then continues to its finally block and re-enables the
                                        // buttons.
                                        return;
                                    }
                                    // Same as the limited arguments but without --userSessionOnly;
                                    // the launcher is elevated and creates a service.
                                    string fullArguments = "connect --disableUpdate=1 --hideConsole=1 --exitPID=" + Process.GetCurrentProcess().Id;
                                    WriteServiceDiagnostic("Starting signed temporary Almetia Agent with embedded settings and parent-process lifetime binding.");
                                    // A refused elevation prompt marks the request as declined
                                    // before the exception propagates.
                                    process = this.StartElevatedTemporaryAgent(new ProcessStartInfo(embedded, fullArguments) {
                                        UseShellExecute = true,
                                        Verb = "runas",
                                        WindowStyle = ProcessWindowStyle.Hidden,
                                        WorkingDirectory = work
                                    });
                                    if (process == null) {
                                        throw new InvalidOperationException("اجرای ریموتو آغاز نشد.");
                                    }
                                    // The MeshCentral Agent intentionally waits for its Control Channel after
                                    // connect.exe creates the temporary service. Treating that foreground loop as
                                    // startup would time out a healthy connection and leave the service running.
                                    // Instead wait only for the short-lived launcher, then verify the actual
                                    // LocalSystem service independently before reporting Connected.
                                    if (!process.WaitForExit(20000)) {
                                        throw new InvalidOperationException(this.T("راه\u200Cانداز اتصال موقت در زمان مورد انتظار پایان نیافت.", "The temporary connection launcher did not finish in time."));
                                    }
                                    WriteServiceDiagnostic("Temporary Almetia Agent launcher exit code=" + process.ExitCode);
                                    // Exit code 1223 is treated as the user cancelling: the
                                    // declined flag is set and the cancellation message reaches
                                    // the status line.
                                    if (process.ExitCode == 1223) {
                                        this.automaticTemporaryAccessDeclined = true;
                                        throw new OperationCanceledException(this.T("اجرای اتصال موقت توسط کاربر لغو شد.", "Temporary access was cancelled by the user."));
                                    }
                                    if (process.ExitCode != 0) {
                                        throw new InvalidOperationException(this.T("راه\u200Cاندازی اتصال موقت با خطا پایان یافت. کد خطا: ", "Temporary connection startup failed. Exit code: ") + process.ExitCode);
                                    }
                                    // Polls every 300 ms for up to 20 seconds, which is about 67
                                    // checks at most. A final check after the loop decides
                                    // success.
                                    DateTime deadline = DateTime.UtcNow.AddSeconds(20);
                                    while (DateTime.UtcNow < deadline && !TemporarySupportServiceIsRunning()) {
                                        System.Threading.Thread.Sleep(300);
                                    }
                                    if (!TemporarySupportServiceIsRunning()) {
                                        throw new InvalidOperationException(this.T("سرویس موقت ریموتو پس از اجرای راه\u200Cانداز شروع نشد. جزئیات راه\u200Cاندازی و امضای عامل را در گزارش خطا بررسی کنید.", "The temporary Almetia service did not start after the launcher exited. Check the startup and agent signature details in the error log."));
                                    }
                                    WriteServiceDiagnostic("Temporary Almetia support service is running.");
                                    // The earlier limited agent is stopped only once the temporary
                                    // service is confirmed running.
                                    if (limitedBeforeUpgrade != null && !limitedBeforeUpgrade.HasExited) {
                                        limitedBeforeUpgrade.Kill();
                                        limitedBeforeUpgrade.WaitForExit(5000);
                                    }
                                    // No process is tracked because the connection lives in the
                                    // service. The folder is kept so a later stop can delete it.
                                    this.temporaryAgentProcess = null;
                                    this.temporaryAgentLimited = false;
                                    this.temporaryAgentWorkDirectory = work;
                                    this.localPanelNodeId = null;
                                    if (!string.IsNullOrEmpty(limitedWorkBeforeUpgrade)) {
                                        TryDeleteDirectory(limitedWorkBeforeUpgrade);
                                    }
                                } else {
                                    // A signed program refuses to run an unsigned bundled agent;
                                    // only unsigned test builds continue on this path.
                                    if (HasPeCertificateTable(Assembly.GetExecutingAssembly().Location)) {
                                        throw new InvalidDataException(this.T("عامل داخلی نسخه انتشار امضای معتبر ندارد.", "The embedded release agent is not properly signed."));
                                    }
                                    // The base file is renamed rather than embedded, and its
                                    // settings go into a .msh file beside it.
                                    File.Move(agentFile, embedded);
                                    File.WriteAllText(Path.ChangeExtension(embedded, ".msh"), settings, new UTF8Encoding(false));
                                    WriteServiceDiagnostic("Unsigned test build detected; starting an elevated temporary console Agent with sidecar settings and no persistent service.");
                                    // No --exitPID here, so the agent's lifetime is not tied to
                                    // this process; stopping it depends on the tracked process.
                                    process = this.StartElevatedTemporaryAgent(new ProcessStartInfo(embedded, "connect --disableUpdate=1 --hideConsole=1") {
                                        UseShellExecute = true,
                                        Verb = "runas",
                                        WindowStyle = ProcessWindowStyle.Hidden,
                                        WorkingDirectory = work
                                    });
                                    if (process == null) {
                                        throw new InvalidOperationException("اجرای ریموتو آغاز نشد.");
                                    }
                                    // Tracking fields are set before the startup check, as in the
                                    // limited path.
                                    this.temporaryAgentProcess = process;
                                    this.temporaryAgentWorkDirectory = work;
                                    // Waits 1200 ms, then treats an already exited process as a
                                    // failed start and logs its exit code.
                                    System.Threading.Thread.Sleep(1200);
                                    if (process.HasExited) {
                                        WriteServiceDiagnostic("Temporary console Agent exit code=" + process.ExitCode);
                                        throw new InvalidOperationException(this.T("عامل موقت بلافاصله متوقف شد. کد خطا: ", "The temporary Agent stopped immediately. Exit code: ") + process.ExitCode);
                                    }
                                    process.EnableRaisingEvents = true;
                                    process.Exited += delegate(object sender, EventArgs args) {
                                        WriteServiceDiagnostic("Temporary console Agent exit code=" + process.ExitCode);
                                        this.Dispatcher.BeginInvoke(new Action(delegate {
                                            if (this.temporaryAgentProcess == process) {
                                                // A console Agent can legitimately end because its web session
                                                // was revoked or superseded. Keep the visible app state in sync
                                                // so support users see the current local state immediately.
                                                this.temporaryAgentProcess = null;
                                                // The folder path is taken and cleared on the UI
                                                // thread. The deletion then runs on a pool thread so
                                                // the dispatcher is not held up by file I/O.
                                                string oldWork = this.temporaryAgentWorkDirectory;
                                                this.temporaryAgentWorkDirectory = null;
                                                if (!string.IsNullOrEmpty(oldWork)) {
                                                    Task.Run(delegate { TryDeleteDirectory(oldWork); });
                                                }
                                                // Refreshes the action buttons to reflect that the
                                                // agent has stopped.
                                                this.UpdateAgentActionButtons(true);
                                            }
                                        }));
                                    };
                                }
                            }
                        });
                } catch (Exception ex) {
                    // Every failure, including a refused elevation prompt or a cancelled launch,
                    // ends here as red status text.
                    this.selectionStatus.Text = ex.Message;
                    this.selectionStatus.Foreground = Brush("#D64B5D");
                } finally {
                    if (this.settingsUninstallButton != null) {
                        this.settingsUninstallButton.IsEnabled = true;
                    }
                    if (this.runActionButton != null) {
                        this.runActionButton.IsEnabled = true;
                    }
                }
        }

        /// <summary>
        /// Starts an elevated temporary agent or its launcher. A declined elevation prompt throws
        /// before any exit code exists; it counts as declining temporary access, as exit code 1223
        /// does.
        /// </summary>
        private Process StartElevatedTemporaryAgent(ProcessStartInfo info) {
            try {
                return Process.Start(info);
            } catch (Win32Exception ex) when (ex.NativeErrorCode == 1223) {
                this.automaticTemporaryAccessDeclined = true;
                throw;
            }
        }

        /// <summary>
        /// Removes the installed service through the service control manager. If a temporary agent
        /// is running, it stops that agent instead and leaves the service in place. Afterwards it
        /// asks the server to remove this device, shows the outcome, and logs every error together
        /// with the log path.
        /// </summary>
        private async Task RemoveServiceAsync() {
        // When no service is installed it only refreshes the buttons, without asking the user
        // anything.
        if (!this.IsServiceInstalled()) {
            this.UpdateAgentActionButtons(true);
        } else {
            if (this.settingsUninstallButton != null) {
                this.settingsUninstallButton.IsEnabled = false;
            }
            bool restartRequired = false;
            bool scmDeleteAccepted = false;
            bool temporaryAgentStopped = false;
            try {
                if (!this.ShowAlmetiaConfirmation(this.T("حذف نصب ریموتو", "Uninstall Almetia"), this.T("آیا سرویس ریموتو از این رایانه حذف شود؟", "Remove the Almetia service from this computer?"), this.T("حذف سرویس", "Uninstall Service"), this.T("انصراف", "Cancel"))) {
                    return;
                }
                // The local node is looked up before any removal work so its node id is at hand
                // for the server command afterwards.
                NodeClass localNode = this.FindLocalPanelNode();
                this.selectionStatus.Text = "در حال حذف سرویس ریموتو…";
                this.selectionStatus.Foreground = Brush("#157CA8");
                if (this.settingsServiceStatus != null) {
                    this.settingsServiceStatus.Text = this.T("در حال حذف سرویس ریموتو…", "Uninstalling the Almetia service…");
                }
                await Task.Run(delegate {
                    // Takeover is entered before any stop or delete and left when the work ends,
                    // whether the delete succeeded or failed.
                    TemporarySupportServiceTakeover(true);
                    try {
                        // A running temporary agent is stopped and cleaned up instead of deleting the
                        // installed service. The work returns without touching the service, and the
                        // status then says that only the temporary connection was stopped.
                        if (this.TemporaryAgentIsRunning()) {
                            Process process = this.temporaryAgentProcess;
                            string work = this.temporaryAgentWorkDirectory;
                            if (process != null && !process.HasExited) {
                                process.Kill();
                                // A process still alive after 5 seconds throws, and the service is
                                // not touched.
                                if (!process.WaitForExit(5000)) {
                                    throw new InvalidOperationException("برنامه ریموتو متوقف نشد.");
                                }
                            }
                            StopTemporarySupportService();
                            this.temporaryAgentProcess = null;
                            if (!string.IsNullOrEmpty(work)) {
                                TryDeleteDirectory(work);
                            }
                            this.temporaryAgentWorkDirectory = null;
                            temporaryAgentStopped = true;
                            // Returns from the delegate before WaitForInstalledServiceStopped,
                            // since no installed service was touched.
                            return;
                        }

                        // Under .NET 4.x, synchronous service control can occasionally block
                        // the WPF dispatcher here. Use SCM directly and wait asynchronously.
                        // OpenService retains the service handle across the delete/close below
                        // and acquires its own stop permission; ServiceController can deadlock here.
                        IntPtr scm = OpenSCManager(null, null, SC_MANAGER_ALL_ACCESS);
                        if (scm == IntPtr.Zero) {
                            throw new Win32Exception(Marshal.GetLastWin32Error());
                        }
                        try {
                            IntPtr serviceHandle = OpenService(scm, InstalledServiceName(), SERVICE_ALL_ACCESS);
                            if (serviceHandle == IntPtr.Zero) {
                                throw new Win32Exception(Marshal.GetLastWin32Error());
                            }
                            try {
                                // The service is stopped before DeleteService. Deletion only marks
                                // the service, and the service control manager removes it once it
                                // has stopped and all handles are closed.
                                StopServiceProcessBeforeDelete(serviceHandle);
                                if (!DeleteService(serviceHandle)) {
                                    throw new Win32Exception(Marshal.GetLastWin32Error());
                                }
                                scmDeleteAccepted = true;
                            } finally {
                                // The service handle is closed before the manager handle, each in
                                // its own finally block, so neither leaks when a step throws.
                                CloseServiceHandle(serviceHandle);
                            }
                        } finally {
                            CloseServiceHandle(scm);
                        }
                    } finally {
                        TemporarySupportServiceTakeover(false);
                    }
                    // Reached only on the delete path; it waits for the installed service to stop
                    // after the takeover has been left.
                    this.WaitForInstalledServiceStopped();
                });
                // The server is asked to remove the device only when the service was actually
                // deleted, the local node was found, and a client connection exists.
                if (!restartRequired && !temporaryAgentStopped && localNode != null && this.client != null) {
                    // Produces JSON of the form {"action":"removedevices","nodeids":["<node
                    // id>"]}.
                    string message = new JavaScriptSerializer().Serialize(new { action = "removedevices", nodeids = new string[] { localNode.nodeid } });
                    this.client.sendCommand(message);
                }
                // Message precedence: temporary stop first, then a pending restart, then a plain
                // success.
                string completionMessage = temporaryAgentStopped
                    ? this.T("اتصال موقت ریموتو متوقف شد؛ سرویس نصب\u200Cشده حذف نشد.", "The temporary Almetia connection was stopped; the installed service was not removed.")
                    : restartRequired
                    ? this.T("حذف سرویس ثبت شد؛ برای تکمیل، ویندوز را راه\u200Cاندازی مجدد کنید.", "Service removal is pending; restart Windows to complete it.")
                    : this.T("سرویس ریموتو با موفقیت حذف شد.", "The Almetia service was removed successfully.");
                // Success messages get a bullet prefix and green text; the restart-pending message
                // stays without the bullet and uses amber text.
                this.selectionStatus.Text = restartRequired ? completionMessage : "●  " + completionMessage;
                this.selectionStatus.Foreground = restartRequired ? Brush("#A7680B") : Brush("#1BAA68");
                if (this.settingsServiceStatus != null) {
                    this.settingsServiceStatus.Text = completionMessage;
                }
                WriteServiceDiagnostic(temporaryAgentStopped ? "Temporary agent stopped; the installed service was left in place." : restartRequired ? "Uninstall is pending a Windows restart." : "Uninstall completed successfully.");
                if (restartRequired) {
                    this.SystemMessage(this, completionMessage, this.T("حذف نصب ریموتو", "Uninstall Almetia"), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                }
                this.UpdateAgentActionButtons(false);
            } catch (Win32Exception ex) {
                // Code 1223 becomes a user-cancelled message; any other Win32 error shows its own
                // text.
                string message = ex.NativeErrorCode == 1223
                    ? this.T("حذف نصب توسط کاربر لغو شد.", "Uninstall was cancelled by the user.")
                    : ex.Message;
                WriteServiceDiagnostic("Uninstall Win32 error: " + message);
                this.selectionStatus.Text = message;
                this.selectionStatus.Foreground = Brush("#D64B5D");
                if (this.settingsServiceStatus != null) {
                    this.settingsServiceStatus.Text = message;
                }
                // The error dialog appends the diagnostic log path so the failure can be traced.
                this.SystemMessage(this, message + "\n\n" + this.T("گزارش: ", "Log: ") + ServiceDiagnosticLogPath(), this.T("خطای حذف نصب", "Uninstall Error"), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            } catch (Exception ex) {
                WriteServiceDiagnostic("Uninstall error: " + ex);
                this.selectionStatus.Text = ex.Message;
                this.selectionStatus.Foreground = Brush("#D64B5D");
                if (this.settingsServiceStatus != null) {
                    this.settingsServiceStatus.Text = ex.Message;
                }
                this.SystemMessage(this, ex.Message + "\n\n" + this.T("گزارش: ", "Log: ") + ServiceDiagnosticLogPath(), this.T("خطای حذف نصب", "Uninstall Error"), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            } finally {
                // The uninstall button is re-enabled and the action buttons refreshed on every
                // outcome, including when the user cancels the confirmation.
                if (this.settingsUninstallButton != null) {
                    this.settingsUninstallButton.IsEnabled = true;
                }
                this.UpdateAgentActionButtons(false);
            }
        }
        }
    }
}
