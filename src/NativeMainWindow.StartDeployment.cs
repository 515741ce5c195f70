/*
 * Starts a local remote-access agent in one of three modes: service install, full temporary, or
 * limited temporary. It picks a target group, which is either the group selected in the window or
 * a temporary session group that the server creates and this class caches with its lease. It then
 * runs the deployment on a background thread and polls until the server reports a local node in
 * that group, and it shows the outcome in the status text and dialogs. The agentDeploymentBusy and
 * temporarySessionPollBusy flags keep deployments and session polls from overlapping. A separate
 * routine reads an update manifest, checks its versions and HTTPS download address, and decides
 * whether an update is offered or required.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Web;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using Brush = System.Windows.Media.Brush;
using CollectionViewSource = System.Windows.Data.CollectionViewSource;
using Colors = System.Windows.Media.Colors;
using ComboBox = System.Windows.Controls.ComboBox;
using Control = System.Windows.Controls.Control;
using DataFormats = System.Windows.DataFormats;
using DragDropEffects = System.Windows.DragDropEffects;
using Binding = System.Windows.Data.Binding;
using DependencyProperty = System.Windows.DependencyProperty;
using IDataObject = System.Windows.IDataObject;
using KeyboardNavigation = System.Windows.Input.KeyboardNavigation;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using ListBox = System.Windows.Controls.ListBox;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using MessageBox = System.Windows.MessageBox;
using NotifyCollectionChangedAction = System.Collections.Specialized.NotifyCollectionChangedAction;
using Orientation = System.Windows.Controls.Orientation;
using PixelFormat = System.Drawing.Imaging.PixelFormat;
using Point = System.Windows.Point;
using Size = System.Windows.Size;
using TextBox = System.Windows.Controls.TextBox;
using UserControl = System.Windows.Controls.UserControl;
using Visibility = System.Windows.Visibility;
using Window = System.Windows.Window;
using Microsoft.Web.WebView2.Core;
using Forms = System.Windows.Forms;

namespace MeshCentralRouter {
    internal sealed partial class NativeMainWindow : Window {
        /// <summary>
        /// The install flag selects service mode and fullTemporary selects full temporary mode;
        /// when both are false the limited temporary mode runs against a server-created session
        /// group instead of the group picked in the window.
        /// </summary>
        private async Task StartAgentDeployment(bool install, bool fullTemporary) {
            if (agentDeploymentBusy) {
                ShowAlignedMessage(T("راه\u200Cاندازی در حال انجام است", "Startup in progress"), T("لطفاً تا پایان راه\u200Cاندازی اتصال موقت صبر کنید و سپس دوباره نصب سرویس را انتخاب کنید.", "Please wait for temporary access startup to finish, then select service installation again."), autoClose: false);
                return;
            }
            // A limited request while a temporary agent is already running ends silently, so
            // repeated clicks do not start a second limited agent.
            if (!install && !fullTemporary && TemporaryAgentIsRunning()) {
                return;
            }
            MeshClass mesh = groupBox.SelectedItem as MeshClass;
            // The busy flag is raised before the await so a second click during group creation is
            // rejected by the check above; the outer finally is not yet in force, so the catch
            // must clear the flag itself.
            if (!install && !fullTemporary) {
                agentDeploymentBusy = true;
                try {
                    mesh = await EnsureTemporarySessionGroup();
                }
                catch (Exception ex) {
                    agentDeploymentBusy = false;
                    WriteServiceDiagnostic("Temporary group creation failed: " + ex.Message);
                    selectionStatus.Text = ex.Message;
                    return;
                }
            }
            // This is reached in service or full mode when nothing is selected in groupBox; the
            // flag is cleared by hand for the same reason as the catch above.
            if (mesh == null) {
                agentDeploymentBusy = false;
                selectionStatus.Text = "ابتدا گروه مقصد را انتخاب کنید.";
                selectionStatus.Foreground = Brush("#D64B5D");
                return;
            }
            selectionStatus.Text = (install ? "در حال نصب سرویس ریموتو…" : "در حال اجرای ریموتو…");
            selectionStatus.Foreground = Brush("#157CA8");
            agentDeploymentBusy = true;
            WriteServiceDiagnostic("Version=" + AppVersion + "; deployment=" + ((install ? "service" : (fullTemporary ? "full-temporary" : "limited-temporary"))) + "; selected group=" + mesh.name);
            // For service or full mode, a running limited agent and its work directory are
            // captured and handed to RunAgentDeployment so it can deal with them during the
            // upgrade; in limited mode, or when no limited agent is active, both values stay null.
            var limitedBeforeUpgrade = ((!install && !fullTemporary) ? null : (temporaryAgentLimited ? temporaryAgentProcess : null));
            var limitedWorkBeforeUpgrade = ((limitedBeforeUpgrade == null) ? null : temporaryAgentWorkDirectory);
            try {
                try {
                    // An installed service already covers full access, so no temporary agent is
                    // started; the finally below still clears the busy flag after this early
                    // return.
                    if (!install && fullTemporary && IsServiceInstalled()) {
                        selectionStatus.Text = T("از سرویس نصب\u200Cشدهٔ همین سرور استفاده می\u200Cشود؛ عامل موقت جدید اجرا نشد.", "Using the installed service for this server; no temporary agent was started.");
                        UpdateHomeLocalServiceState();
                        return;
                    }
                    // The deployment work runs on the thread pool so the window stays responsive,
                    // and the code after the await resumes on the UI context, which the control
                    // updates below require.
                    await Task.Run(() => RunAgentDeployment(install, fullTemporary, mesh, limitedBeforeUpgrade, limitedWorkBeforeUpgrade));
                    bool connected = await WaitForInstalledAgentConnection(mesh);
                    // An unconfirmed connection is turned into an exception so that the general
                    // catch logs it and shows the error dialog with the log path.
                    if (!connected) {
                        throw new InvalidOperationException(install ? T("سرویس نصب و اجرا شد، اما اتصال آن به گروه انتخاب\u200Cشده در سرور تأیید نشد.", "The service was installed and started, but its connection to the selected group was not confirmed by the server.") : T("اتصال موقت اجرا شد، اما اتصال آن به گروه انتخاب\u200Cشده در سرور تأیید نشد.", "Temporary access started, but its connection to the selected group was not confirmed by the server."));
                    }
                    selectionStatus.Text = (install ? T("● سرویس ریموتو نصب شد", "● Almetia service installed") : (temporaryAgentLimited ? T("● اتصال موقت محدود فعال است", "● Limited temporary access is active") : T("● اتصال موقت کامل فعال است", "● Full temporary access is active")));
                    selectionStatus.Foreground = Brush("#1BAA68");
                    UpdateAgentActionButtons(false);
                    UpdateHomeLocalServiceState();
                }
                catch (OperationCanceledException ex) {
                    // automaticTemporaryAccessDeclined is set only when no temporary agent
                    // survived the cancellation; if a limited agent is still running, the user is
                    // told that limited access continues instead of seeing the raw exception text.
                    automaticTemporaryAccessDeclined = !TemporaryAgentIsRunning();
                    WriteServiceDiagnostic("Temporary access cancelled by the user.");
                    selectionStatus.Text = ((temporaryAgentLimited && TemporaryAgentIsRunning()) ? T("ارتقای دسترسی لغو شد؛ اتصال محدود ادامه دارد.", "Elevation was cancelled; limited access remains active.") : ex.Message);
                    selectionStatus.Foreground = Brush("#A66A18");
                    if (homeLocalServiceStatus != null) {
                        homeLocalServiceStatus.Text = ex.Message;
                        homeLocalServiceStatus.Foreground = Brush("#A66A18");
                    }
                }
                catch (Win32Exception ex) {
                    // The code treats native error 1223 as the user refusing the elevation prompt
                    // and handles it like a cancellation, with a warning colour, no dialog, and an
                    // early return that still passes through the finally.
                    string message = ((ex.NativeErrorCode == 1223) ? T("اجرای اتصال موقت توسط کاربر لغو شد.", "Temporary access was cancelled by the user.") : ex.Message);
                    if (ex.NativeErrorCode == 1223) {
                        automaticTemporaryAccessDeclined = !TemporaryAgentIsRunning();
                        if (temporaryAgentLimited && TemporaryAgentIsRunning()) {
                            message = T("ارتقای دسترسی لغو شد؛ اتصال محدود ادامه دارد.", "Elevation was cancelled; limited access remains active.");
                        }
                        WriteServiceDiagnostic("Temporary access UAC cancelled by the user.");
                        selectionStatus.Text = message;
                        selectionStatus.Foreground = Brush("#A66A18");
                        if (homeLocalServiceStatus != null) {
                            homeLocalServiceStatus.Text = message;
                            homeLocalServiceStatus.Foreground = Brush("#A66A18");
                        }
                        return;
                    }
                    // Any other Win32 error is logged and shown with the diagnostic log path; the
                    // U+200E left-to-right mark keeps the path readable inside right-to-left text.
                    WriteServiceDiagnostic("Install Win32 error: " + message);
                    selectionStatus.Text = message;
                    selectionStatus.Foreground = Brush("#D64B5D");
                    if (homeLocalServiceStatus != null) {
                        homeLocalServiceStatus.Text = message;
                        homeLocalServiceStatus.Foreground = Brush("#C7354B");
                    }
                    ShowAlignedMessage(T("خطای راه\u200Cاندازی سرویس ریموتو", "Almetia Service Startup Error"), message + "\n\n" + T("مسیر گزارش خطا:\n", "Error log path:\n") + "\u200E" + ServiceDiagnosticLogPath(), autoClose: true);
                }
                catch (Exception ex) {
                    // The log receives the full exception text, including the stack trace from
                    // ToString, while the user sees only the message.
                    WriteServiceDiagnostic("Install error: " + ex);
                    selectionStatus.Text = ex.Message;
                    selectionStatus.Foreground = Brush("#D64B5D");
                    if (homeLocalServiceStatus != null) {
                        homeLocalServiceStatus.Text = ex.Message;
                        homeLocalServiceStatus.Foreground = Brush("#C7354B");
                    }
                    ShowAlignedMessage(T("خطای راه\u200Cاندازی سرویس ریموتو", "Almetia Service Startup Error"), ex.Message + "\n\n" + T("مسیر گزارش خطا:\n", "Error log path:\n") + "\u200E" + ServiceDiagnosticLogPath(), autoClose: true);
                }
            }
            finally {
                // Every path past the outer try, including the early return for an installed
                // service, clears the busy flag and refreshes the home service state here.
                agentDeploymentBusy = false;
                UpdateHomeLocalServiceState();
            }
        }

        /// <summary>
        /// Polls up to 16 times, waiting 500 ms before the first check and 1000 ms before each
        /// later one, about 15.5 seconds of waiting in all. Success means FindLocalPanelNode
        /// returns a node whose meshid equals the target group, and that node id is stored in
        /// localPanelNodeId.
        /// </summary>
        private async Task<bool> WaitForInstalledAgentConnection(MeshClass mesh) {
            for (int attempt = 0; attempt < 16; attempt++) {
                await Task.Delay((attempt == 0) ? 500 : 1000);
                // For the temporary session group, the server is asked about the session agent
                // before nodes are refreshed, so temporarySessionNode is current when the local
                // node is looked up.
                if (temporarySessionMesh != null && (mesh.meshid == temporarySessionMesh.meshid)) {
                    await RefreshTemporarySessionAgent();
                }
                RefreshNodes();
                NodeClass node = FindLocalPanelNode();
                if (node != null && node.meshid == mesh.meshid) {
                    localPanelNodeId = node.nodeid;
                    return true;
                }
            }
            // On timeout, the log records whether the agent was limited, whether its process is
            // running and whether any local node was found, to help tell a dead agent from an
            // unmatched identity.
            WriteServiceDiagnostic("Connection confirmation timed out; limited=" + temporaryAgentLimited + "; process running=" + TemporaryAgentIsRunning() + "; local identity resolved=" + (FindLocalPanelNode() != null));
            return false;
        }

        private async Task<MeshClass> EnsureTemporarySessionGroup() {
            // The cached group is reused only while both the group and its lease are present; if
            // either is missing, a new group is requested.
            if (temporarySessionMesh != null && !string.IsNullOrEmpty(temporarySessionLease)) {
                return temporarySessionMesh;
            }
            Dictionary<string, object> request = new Dictionary<string, object>();
            request.Add("action", "beginAlmetiaSessionGroup");
            request.Add("sessionId", Process.GetCurrentProcess().SessionId);
            request.Add("machine", Environment.MachineName);
            request.Add("windowsUser", Environment.UserName);
            request.Add("language", persian ? "fa" : "en");
            Dictionary<string, object> response = await TemporarySessionRequest(request);
            // Any response that is missing or has a result other than "OK" becomes an exception,
            // which StartAgentDeployment reports in the status text.
            if (response == null || !response.ContainsKey("result") || Convert.ToString(response["result"]) != "OK") {
                throw new InvalidOperationException(T("گروه موقت نشست ساخته نشد؛ نسخهٔ سرور و اجازهٔ اشتراک را بررسی کنید.", "The temporary session group could not be created; check the server version and sharing policy."));
            }
            MeshClass mesh = new MeshClass();
            mesh.meshid = Convert.ToString(response["meshid"]);
            mesh.name = Convert.ToString(response["name"]);
            mesh.type = 2;
            string settings = (response.ContainsKey("msh") ? Convert.ToString(response["msh"]) : null);
            // Settings are validated before anything is cached, so if validation throws, the
            // previous group, lease and settings are left unchanged.
            ValidateMeshSettings(settings, mesh);
            // The lease comes from the response's token field and is later sent back as
            // sessionLease when polling for the agent.
            temporarySessionLease = Convert.ToString(response["token"]);
            temporarySessionMesh = mesh;
            temporarySessionSettings = settings;
            return temporarySessionMesh;
        }

        private async Task RefreshTemporarySessionAgent() {
            // A poll is skipped when there is no session group or another poll is in flight; the
            // finally always lowers the flag so later polls can run.
            if (temporarySessionMesh == null || temporarySessionPollBusy) {
                return;
            }
            temporarySessionPollBusy = true;
            temporarySessionLastPoll = DateTime.Now;
            // The lease and group are captured before the await; if the lease has changed by the
            // time the response arrives, the result belongs to an older session and is discarded.
            string lease = temporarySessionLease;
            MeshClass mesh = temporarySessionMesh;
            try {
                Dictionary<string, object> request = new Dictionary<string, object>();
                request.Add("action", "getAlmetiaSessionAgent");
                request.Add("meshid", mesh.meshid);
                request.Add("sessionLease", lease);
                Dictionary<string, object> response = await TemporarySessionRequest(request);
                if (lease != temporarySessionLease) {
                    return;
                }
                string nodeId = ((response != null && response.ContainsKey("nodeid") && Convert.ToString(response["result"]) == "OK") ? Convert.ToString(response["nodeid"]) : null);
                string limitedNodeId = LimitedAgentNodeId();
                // Only the part of the server node id after its last slash is compared, ordinally,
                // with the limited agent's id; for example, "node//XYZ" matches "XYZ". An empty id
                // on either side never matches.
                bool matches = ((!string.IsNullOrEmpty(nodeId)) && (!string.IsNullOrEmpty(limitedNodeId)) && string.Equals(nodeId.Substring(nodeId.LastIndexOf('/') + 1), limitedNodeId, StringComparison.Ordinal));
                NodeClass node;
                // With no match, temporarySessionNode is cleared, so a stale node from an earlier
                // poll is not kept.
                if (!matches) {
                    node = null;
                }
                else {
                    // The node is built locally from the response and marked with conn 1 and
                    // agentcaps 1, and it is linked to the session group.
                    node = new NodeClass();
                    node.nodeid = nodeId;
                    node.meshid = mesh.meshid;
                    node.name = Convert.ToString(response["name"]);
                    node.conn = 1;
                    node.agentcaps = 1;
                    node.mesh = mesh;
                }
                temporarySessionNode = node;
            }
            finally {
                temporarySessionPollBusy = false;
            }
        }

        /// <summary>
        /// When silent is true, the "already latest" notice and any failure message are suppressed,
        /// and every error is swallowed without a trace.
        /// </summary>
        private async Task CheckForUpdates(bool silent) {
            try {
                string manifestJson;
                using (WebClient client = new WebClient()) {
                    ApplyClientHeaders(client);
                    manifestJson = await client.DownloadStringTaskAsync(UpdateManifestUrl);
                }
                Dictionary<string, object> manifest = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(manifestJson);
                string latestVersion = ManifestText(manifest, "latestVersion");
                string minimumVersion = ManifestText(manifest, "minimumVersion");
                string downloadUrl = ManifestText(manifest, "downloadUrl");
                string sha256 = ManifestText(manifest, "sha256");
                string key = (persian ? "messageFa" : "messageEn");
                string message = ManifestText(manifest, key);
                Version latest;
                Version minimum;
                // Both versions must parse as System.Version before anything else is compared, so
                // a malformed manifest fails as a whole.
                if (!Version.TryParse(latestVersion, out latest) || !Version.TryParse(minimumVersion, out minimum)) {
                    throw new InvalidDataException(T("نسخه\u200Cهای اعلام\u200Cشده در فایل به\u200Cروزرسانی معتبر نیستند.", "The update manifest contains invalid versions."));
                }
                Uri downloadUri;
                // The download address must be absolute and use https; a relative or plain-http
                // address rejects the whole manifest.
                if (!Uri.TryCreate(downloadUrl, UriKind.Absolute, out downloadUri) || downloadUri.Scheme != Uri.UriSchemeHttps) {
                    throw new InvalidDataException(T("آدرس دانلود به\u200Cروزرسانی باید امن (HTTPS) باشد.", "The update download URL must use HTTPS."));
                }
                // The comparisons use CompareVersions on the raw strings rather than the parsed
                // Version values. For example, with AppVersion below latestVersion but not below
                // minimumVersion and mandatory unset, the dialog opens as an optional update.
                bool updateAvailable = CompareVersions(AppVersion, latestVersion) < 0;
                // An update is required when the app is below the minimum version, or when the
                // manifest marks it mandatory and a newer version exists; a mandatory flag alone
                // does not force anything if the app is already current.
                bool required = CompareVersions(AppVersion, minimumVersion) < 0 || (ManifestBool(manifest, "mandatory") && updateAvailable);
                // updateRequired is stored before the dialog opens, so other code can read it
                // while the dialog is shown.
                updateRequired = required;
                if (updateAvailable || required) {
                    ShowUpdateDialog(latestVersion, downloadUrl, sha256, message, required);
                }
                else if (!silent) {
                    ShowAlmetiaNotice(T("به\u200Cروزرسانی نرم\u200Cافزار", "Software Update"), T("شما از آخرین نسخه ریموتو استفاده می\u200Cکنید.", "You are using the latest version of Almetia."), "\ue946");
                }
            }
            catch (Exception innerException) {
                if (!silent) {
                    SystemMessage(this, T("بررسی به\u200Cروزرسانی انجام نشد. اتصال اینترنت یا آدرس سرور را بررسی کنید.\n", "Could not check for updates. Check the Internet connection or server address.\n") + innerException.Message, T("به\u200Cروزرسانی نرم\u200Cافزار", "Software Update"), MessageBoxButton.OK, MessageBoxImage.Exclamation);
                }
            }
        }
    }
}
