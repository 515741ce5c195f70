/*
 * Drives the home section's device-access flow: button handlers for redeeming a connection code,
 * managing this device, creating a code, toggling the installed service and deploying the agent,
 * all awaiting shared helpers. EnsureHomeDeviceAccess runs only while the home section is shown.
 * It starts a temporary agent when none is running and the user has not declined, waits for that
 * agent to connect, then refreshes access. DiscoverAgentSessions asks the server for the agent's
 * Windows sessions. It keeps only token-bearing sessions in this process's own session and records
 * a readable reason in homeSessionLoadError on failure.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Principal;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using WinForms = System.Windows.Forms;
using WinDrawing = System.Drawing;

namespace MeshCentralRouter
{
    internal sealed partial class NativeMainWindow : Window
    {
        private async void OnHomeConnectCodeRedeem(object sender, RoutedEventArgs e)
        {
            string connectCode = homeOtherConnectCodeBox == null ? "" : homeOtherConnectCodeBox.Text.Trim();
            // The length check runs on the trimmed text before any server call; a missing text box
            // yields an empty string, so it fails here with length 0.
            if (connectCode.Length != 32) { MessageBox.Show(T("کد اتصال باید 32 نویسه باشد.", "The connection code must be 32 characters.")); return; }
            // The wait cursor is cleared in the finally block, so it is reset even when
            // RedeemDeviceAccess throws.
            Mouse.OverrideCursor = Cursors.Wait;
            try { await RedeemDeviceAccess(sender as Button); }
            finally { Mouse.OverrideCursor = null; }
        }
        private async void OnManageOwnDeviceClick(object sender, RoutedEventArgs e)
        { await EnsureHomeConnectMode(); }

        private async void OnCreateConnectCodeClick(object sender, RoutedEventArgs e)
        {
            // Passes true here, while the automatic path in EnsureHomeDeviceAccess passes false
            // for the same refresh.
            await RefreshHomeDeviceAccess(true);
        }

        private async void OnHomeServiceToggleClick(object sender, RoutedEventArgs e)
        {
            await ToggleInstalledService();
        }

        private async void OnDeployAgentClick(object sender, RoutedEventArgs e)
        {
            // Uses (false, true), whereas the automatic deployment in EnsureHomeDeviceAccess uses
            // (false, false).
            await DeployAgent(false, true);
        }

        private async Task EnsureHomeDeviceAccess()
        {
            if (currentSection != "home") return;
            // Local service state is read before deciding on deployment and read again afterwards,
            // so the UI reflects any service the deployment started.
            UpdateHomeLocalServiceState();
            if (!TemporaryAgentIsRunning())
            {
                // Once the user has declined temporary access, the method shows the unavailable
                // message instead of deploying again on every visit to the home section.
                if (automaticTemporaryAccessDeclined)
                {
                    SetHomeAccessUnavailable(T("اجرای موقت لغو شد؛ برای دریافت کد، اجرای ریموتو را تأیید کنید.", "Temporary access was cancelled. Run Almetia and approve the administrator prompt to receive codes."));
                    return;
                }
                await DeployAgent(false, false);
                // Waiting happens only if deployment actually left an agent running with a known
                // mesh; otherwise the method goes straight to the refresh.
                if (TemporaryAgentIsRunning() && temporarySessionMesh != null)
                    await WaitForInstalledAgentConnection(temporarySessionMesh);
            }
            UpdateHomeLocalServiceState();
            await RefreshHomeDeviceAccess(false);
        }

        private async Task<List<AlmetiaInteractiveSession>> DiscoverAgentSessions(NodeClass node)
        {
            // The error is reset first, so a null node returns null with no error, while a failed
            // request returns null with an error set.
            homeSessionLoadError = null;
            if (node == null) return null;
            // The command callback is bridged to an awaitable task; TrySetResult ignores any
            // second callback instead of throwing.
            var done = new TaskCompletionSource<Dictionary<string, object>>();
            SendServerCommand(new Dictionary<string, object> { { "action", "msg" }, { "type", "userSessions" }, { "nodeid", node.nodeid }, { "sessionLease", temporarySessionLease } }, delegate(Dictionary<string, object> commandResponse) { done.TrySetResult(commandResponse); }, true);
            Dictionary<string, object> response = await done.Task;
            if (response == null || !response.ContainsKey("data"))
            {
                string result = response != null && response.ContainsKey("result") ? Convert.ToString(response["result"]) : "";
                // Known result codes map to specific messages: "Timeout", "Unable to route", and
                // "Not connected" or "Send failed". Any other result, including a missing one,
                // gets the generic invalid-response message.
                homeSessionLoadError = result == "Timeout" ? T("عامل ریموتو به درخواست نشست\u200Cهای ویندوز پاسخ نداد.", "The Almetia agent did not answer the Windows-session request.") : result == "Unable to route" ? T("سرور نتوانست درخواست را به عامل این دستگاه برساند؛ اتصال عامل و دسترسی به گروه را بررسی کنید.", "The server could not reach this device's agent; check its connection and group access.") : (result == "Not connected" || result == "Send failed") ? T("ارتباط با سرور برقرار نیست؛ دوباره به سرور متصل شوید.", "The server connection is unavailable; reconnect to the server.") : T("پاسخ نشست\u200Cهای ویندوز معتبر نبود.", "The Windows-session response was invalid.");
                NativeMainWindow.WriteServiceDiagnostic("Device access session discovery failed: " + (String.IsNullOrWhiteSpace(result) ? "Invalid response" : result));
                return null;
            }
            var sessions = new List<AlmetiaInteractiveSession>();
            var sessionEntries = response["data"] as Dictionary<string, object>;
            int sessionEntryCount = sessionEntries == null ? 0 : sessionEntries.Count;
            int sessionsWithoutToken = 0;
            if (sessionEntries != null)
            {
                foreach (var value in sessionEntries.Values)
                {
                    var item = value as Dictionary<string, object>;
                    // Entries without SessionId are skipped silently and are not counted as
                    // tokenless, which matters for the outdated-core check below.
                    if (item == null || !item.ContainsKey("SessionId")) continue;
                    if (!item.ContainsKey("AlmetiaSessionToken")) { sessionsWithoutToken++; continue; }
                    string username = item.ContainsKey("Username") ? Convert.ToString(item["Username"]) : "";
                    if (String.IsNullOrWhiteSpace(username)) continue;
                    var session = new AlmetiaInteractiveSession { SessionId = Convert.ToInt32(item["SessionId"]), Token = Convert.ToString(item["AlmetiaSessionToken"]), Username = username, Domain = item.ContainsKey("Domain") ? Convert.ToString(item["Domain"]) : "", Station = item.ContainsKey("StationName") ? Convert.ToString(item["StationName"]) : "", State = item.ContainsKey("State") ? Convert.ToString(item["State"]) : T("متصل", "Connected") };
                    // Only sessions in the same Windows session as this process are returned, and
                    // only if their token is non-blank.
                    if (session.SessionId == Process.GetCurrentProcess().SessionId && !String.IsNullOrWhiteSpace(session.Token)) sessions.Add(session);
                }
            }
            // If every entry was a session without AlmetiaSessionToken, the agent core is treated
            // as outdated. This error replaces the empty result instead of leaving the error
            // unset.
            if (sessionEntryCount > 0 && sessions.Count == 0 && sessionsWithoutToken == sessionEntryCount)
            {
                // For example, 3 entries that all lack the token give 3 == 3 and trigger this
                // message. If one of those 3 entries lacks SessionId instead, the count is 2 of 3
                // and the list comes back empty with no error.
                homeSessionLoadError = T("هسته عامل این سرور هنوز به\u200Cروزرسانی نشده است؛ پس از به\u200Cروزرسانی، سرویس سرور را یک\u200Cبار راه\u200Cاندازی مجدد کنید.", "This server is still using an older agent core; update it, then restart the server service once.");
                NativeMainWindow.WriteServiceDiagnostic("Device access session discovery returned " + sessionEntryCount + " session(s) without AlmetiaSessionToken.");
            }
            // Active sessions sort first, then by ascending SessionId. If b is Active and a is
            // not, states is true.CompareTo(false) = 1, so a is placed after b.
            sessions.Sort(delegate(AlmetiaInteractiveSession a, AlmetiaInteractiveSession b) { int states = String.Equals(b.State, "Active", StringComparison.OrdinalIgnoreCase).CompareTo(String.Equals(a.State, "Active", StringComparison.OrdinalIgnoreCase)); return states == 0 ? a.SessionId.CompareTo(b.SessionId) : states; });
            return sessions;
        }
    }
}
