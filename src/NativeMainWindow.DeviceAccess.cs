/*
 * Loads this machine's one-time connection codes for the home section and redeems a partner's
 * codes to open a guest window. RefreshHomeDeviceAccess checks its preconditions and lists the
 * Windows sessions seen by the local agent node. It sends them with the session lease over the
 * server command channel, then shows the returned device code, access code and expiry.
 * homeAccessBusy stops refreshes from overlapping, and the rotate button stays disabled while one
 * runs. ConnectUsingPartnerCode checks the entered digits and posts them through PostDeviceAccess,
 * asking the user to pick a remote session when the server requires it. OpenDeviceAccessGuest then
 * minimizes this window and opens the guest window.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Reflection.Emit;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Effects;
using Forms = System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using CoreDrawing = System.Drawing;

namespace MeshCentralRouter
{
    internal sealed partial class NativeMainWindow : Window
    {
        /// <summary>
        /// When rotate is true the server is asked for a new code instead of the current one; the
        /// method returns immediately, without touching the busy flag, while another refresh is
        /// running or the home section is not shown.
        /// </summary>
        private async Task RefreshHomeDeviceAccess(bool rotate)
        {
            if (homeAccessBusy || currentSection != "home") return;
            // Both the group and the lease are required because the lease is sent with the server
            // request below.
            if (temporarySessionMesh == null || string.IsNullOrEmpty(temporarySessionLease))
            {
                SetHomeAccessUnavailable(T("گروه موقت نشست هنوز آماده نیست؛ اتصال و نسخهٔ سرور را بررسی کنید.", "The temporary session group is not ready; check the server connection and version."));
                return;
            }
            // Blocks only when the user declined automatic temporary access and neither the
            // installed service nor a temporary agent is running; either one running lets the
            // refresh continue.
            if (automaticTemporaryAccessDeclined && !IsServiceInstalled() && !TemporaryAgentIsRunning())
            {
                SetHomeAccessUnavailable(T("اجرای موقت لغو شد؛ برای دریافت کد، اجرای ریموتو را تأیید کنید.", "Temporary access was cancelled. Run Almetia and approve the administrator prompt to receive codes."));
                return;
            }
            NodeClass localNode = FindLocalPanelNode();
            UpdateHomeLocalServiceState();
            if (localNode == null)
            {
                // The log line records this process's Windows session id and the limited flag, to
                // help explain why no node was found.
                WriteServiceDiagnostic("Device access unavailable: current-user Agent is not visible online; Windows session=" + Process.GetCurrentProcess().SessionId + "; limited=" + temporaryAgentLimited);
                SetHomeAccessUnavailable(T("برای دریافت کد، عامل نشست شما باید آنلاین باشد.", "Your session's Agent must be online to receive codes."));
                return;
            }
            // The busy flag is set only after every precondition has passed, so the earlier
            // returns never have to clear it.
            homeAccessBusy = true;
            if (homeRotateAccessButton != null) homeRotateAccessButton.IsEnabled = false;
            try
            {
                // The poll time is stamped both before the request and again once the reply
                // arrives.
                homeLastAccessPoll = DateTime.Now;
                if (homeLocalAccessExpiry != null)
                {
                    homeLocalAccessExpiry.Text = rotate ? T("در حال ساخت رمز جدید…", "Generating a new code…") : T("در حال دریافت…", "Loading…");
                    homeLocalAccessExpiry.Foreground = NativeMainWindow.Brush("#157CA8");
                }
                List<AlmetiaInteractiveSession> sessions =
                    await DiscoverAgentSessions(localNode);
                // A null or empty list falls back to a generic message unless session discovery
                // left its own error text in homeSessionLoadError.
                if (sessions == null || sessions.Count == 0)
                {
                    homeAccessBusy = false;
                    if (homeRotateAccessButton != null) homeRotateAccessButton.IsEnabled = true;
                    SetHomeAccessUnavailable(String.IsNullOrWhiteSpace(homeSessionLoadError) ?
                        T("هیچ نشست فعال ویندوز برای دریافت اتصال پیدا نشد.", "No Windows session is available to receive a connection.") :
                        homeSessionLoadError);
                    return;
                }
                // Null domain, station and state are sent as empty strings; id, token and user are
                // passed as they are.
                List<Dictionary<string, object>> sessionRecords =
                    new List<Dictionary<string, object>>();
                foreach (AlmetiaInteractiveSession session in sessions)
                {
                    sessionRecords.Add(new Dictionary<string, object> {
                        { "sessionId", session.SessionId },
                        { "sessionToken", session.Token },
                        { "sessionUser", session.Username },
                        { "sessionDomain", session.Domain ?? "" },
                        { "sessionStation", session.Station ?? "" },
                        { "sessionState", session.State ?? "" }
                    });
                }
                // The callback completes this source, so the await below resumes only when the
                // server reply is delivered; TrySetResult ignores any later call of the callback.
                TaskCompletionSource<Dictionary<string, object>> serverResponse =
                    new TaskCompletionSource<Dictionary<string, object>>();
                SendServerCommand(new Dictionary<string, object> {
                    { "action", rotate ? "rotateAlmetiaDeviceAccess" : "getAlmetiaDeviceAccess" },
                    { "nodeid", localNode.nodeid },
                    { "sessions", sessionRecords },
                    { "sessionLease", temporarySessionLease }
                }, delegate(Dictionary<string, object> value) { serverResponse.TrySetResult(value); }, false);
                Dictionary<string, object> data = await serverResponse.Task;
                homeAccessBusy = false;
                if (homeRotateAccessButton != null) homeRotateAccessButton.IsEnabled = true;
                homeLastAccessPoll = DateTime.Now;
                // If the user left the home section during the wait, no fields are updated; the
                // busy flag has already been cleared.
                if (currentSection != "home") return;
                // A missing reply, a missing result key or any result other than "OK" counts as
                // failure; two known result strings get their own message, and any other sends the
                // user to the diagnostic log.
                if (data == null || !data.ContainsKey("result") ||
                    Convert.ToString(data["result"]) != "OK")
                {
                    string err = (data != null && data.ContainsKey("result")) ?
                        Convert.ToString(data["result"]) : "Invalid response";
                    WriteServiceDiagnostic("Device access code request failed: " + err + "; Windows session=" + Process.GetCurrentProcess().SessionId);
                    SetHomeAccessUnavailable(err == "Guest sharing disabled" ?
                        T("اشتراک‌گذاری موقت در این سرور غیرفعال است.", "Temporary sharing is disabled on this server.") :
                        err == "Access denied" ?
                            T("حساب شما اجازهٔ اشتراک‌گذاری این نشست را ندارد.", "Your account cannot share this session.") :
                            T("کدهای اتصال دریافت نشدند. گزارش: ", "Connection codes could not be loaded. Log: ") + ServiceDiagnosticLogPath());
                    return;
                }
                // Lengths 9 and 6 match the digit counts that ConnectUsingPartnerCode requires
                // from the partner.
                homeLocalDeviceCode.Text = NativeMainWindow.FormatNumericCode(Convert.ToString(data["deviceCode"]), 9);
                homeLocalAccessCode.Text = NativeMainWindow.FormatNumericCode(Convert.ToString(data["accessCode"]), 6);
                // accessExpireTime is Unix time in milliseconds, so a value 300000 larger means
                // five minutes later; it is converted to local time for the countdown.
                homeAccessExpires = DateTimeOffset.FromUnixTimeMilliseconds(
                    Convert.ToInt64(data["accessExpireTime"])).LocalDateTime;
                UpdateHomeAccessCountdown();
            }
            catch (Exception ex)
            {
                // Any exception lands here, including missing reply keys or values that fail to
                // convert, and is logged by type name and message.
                WriteServiceDiagnostic("Device access failed: " + ex.GetType().Name + "; " + ex.Message);
                SetHomeAccessUnavailable(T("دریافت کد ناموفق بود. گزارش: ", "Code retrieval failed. Log: ") + ServiceDiagnosticLogPath());
            }
            finally
            {
                // Runs on every path, including the early returns inside try, so the busy flag and
                // the button are always reset.
                homeAccessBusy = false;
                if (homeRotateAccessButton != null) homeRotateAccessButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Wrapper that always requests rotation; its callers cannot await it.
        /// </summary>
        private async void RotateHomeDeviceAccess()
        {
            await RefreshHomeDeviceAccess(true);
        }

        private async Task ConnectUsingPartnerCode(Button trigger, TextBox deviceInput,
            TextBox accessInput, TextBlock resultStatus)
        {
            // A disabled trigger means an attempt is already running, so repeated clicks are
            // ignored.
            if (!trigger.IsEnabled) return;
            // After NormalizeDigits, every non-digit is removed, so "123 456-789" becomes
            // "123456789".
            string deviceCode = System.Text.RegularExpressions.Regex.Replace(
                NativeMainWindow.NormalizeDigits(deviceInput.Text), "[^0-9]", "");
            string accessCode = System.Text.RegularExpressions.Regex.Replace(
                NativeMainWindow.NormalizeDigits(accessInput.Text), "[^0-9]", "");
            // The lengths must be exact after stripping; for example "12345678" has only 8 digits
            // and is rejected before any request is made.
            if (deviceCode.Length != 9 || accessCode.Length != 6)
            {
                resultStatus.Text = T("کد دستگاه ۹ رقمی و رمز یک‌بارمصرف ۶ رقمی را کامل وارد کنید.", "Enter the complete 9-digit device ID and 6-digit one-time code.");
                resultStatus.Foreground = NativeMainWindow.Brush("#C7354B");
                return;
            }
            // The trigger is disabled only after validation succeeds, and the finally block
            // enables it again on every outcome.
            trigger.IsEnabled = false;
            resultStatus.Text = T("در حال برقراری اتصال امن…", "Establishing a secure connection…");
            resultStatus.Foreground = NativeMainWindow.Brush("#157CA8");
            try
            {
                Dictionary<string, object> result = await PostDeviceAccess(
                    "api/almetia/device-access/redeem",
                    new Dictionary<string, string> {
                        { "deviceCode", deviceCode },
                        { "accessCode", accessCode },
                        { "clientId", inviteClientId }
                    });
                // When the server asks for a session choice, the selectionToken from the first
                // reply and the chosen ChoiceId are posted to the session endpoint, and that
                // second reply replaces the first before the guest window opens.
                if (result.ContainsKey("requiresSessionSelection") &&
                    Convert.ToBoolean(result["requiresSessionSelection"]))
                {
                    List<AlmetiaInteractiveSession> choices = ParseRemoteSessionChoices(result);
                    AlmetiaInteractiveSession choice = ShowRemoteSessionSelection(choices);
                    // A null choice means the user cancelled; the finally block still enables the
                    // trigger again.
                    if (choice == null)
                    {
                        resultStatus.Text = T("اتصال لغو شد.", "Connection cancelled.");
                        resultStatus.Foreground = NativeMainWindow.Brush("#6E8298");
                        return;
                    }
                    resultStatus.Text = T("در حال اتصال به نشست انتخاب‌شده…", "Connecting to the selected session…");
                    result = await PostDeviceAccess(
                        "api/almetia/device-access/session",
                        new Dictionary<string, string> {
                            { "selectionToken", Convert.ToString(result["selectionToken"]) },
                            { "sessionChoice", choice.ChoiceId },
                            { "clientId", inviteClientId }
                        });
                }
                await OpenDeviceAccessGuest(result);
            }
            catch (WebException wex)
            {
                // Status 429 gets the rate-limit message; any other HTTP failure, or a
                // WebException without a response, is reported as invalid or already used codes.
                HttpWebResponse response = wex.Response as HttpWebResponse;
                resultStatus.Text = response != null &&
                    response.StatusCode == (HttpStatusCode)429 ?
                    T("تعداد تلاش‌ها بیش از حد مجاز است. ده دقیقه دیگر دوباره تلاش کنید.", "Too many attempts. Try again in ten minutes.") :
                    T("کد دستگاه یا رمز یک‌بارمصرف معتبر نیست یا قبلاً استفاده شده است.", "The device ID or one-time code is invalid or has already been used.");
                resultStatus.Foreground = NativeMainWindow.Brush("#C7354B");
            }
            catch
            {
                // Catches everything else, such as the exception PostDeviceAccess throws when "ok"
                // is not true, or a failure while opening the guest window.
                resultStatus.Text = T("اتصال برقرار نشد. کدها و ارتباط با سرور را بررسی کنید.", "Connection failed. Check the codes and server connection.");
                resultStatus.Foreground = NativeMainWindow.Brush("#C7354B");
            }
            finally { trigger.IsEnabled = true; }
        }

        private async Task<Dictionary<string, object>> PostDeviceAccess(string path, Dictionary<string, string> fields)
        {
            // The path is resolved against the HTTP base with URI rules, so the base keeps its
            // last segment only if it ends with a slash.
            PrepareServerUri();
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(new Uri(GetHttpBase(), path));
            request.Method = "POST";
            request.ContentType = "application/x-www-form-urlencoded";
            request.Accept = "application/json";
            ApplyClientHeaders(request);
            ApplyLocalCertificatePolicy(request);
            // Keys and values are percent-encoded and a null value is sent as empty; for example,
            // two fields become "deviceCode=123456789&accessCode=012345".
            StringBuilder body = new StringBuilder();
            foreach (KeyValuePair<string, string> item in fields)
            {
                if (body.Length > 0) body.Append('&');
                body.Append(Uri.EscapeDataString(item.Key))
                    .Append('=')
                    .Append(Uri.EscapeDataString(item.Value ?? ""));
            }
            byte[] bytes = Encoding.UTF8.GetBytes(body.ToString());
            // The length is the UTF-8 byte count, not the character count, and it is set before
            // the request stream is opened.
            request.ContentLength = bytes.Length;
            using (Stream stream = await request.GetRequestStreamAsync())
                await stream.WriteAsync(bytes, 0, bytes.Length);
            // A non-success status makes GetResponseAsync throw a WebException, which
            // ConnectUsingPartnerCode checks for 429.
            using (HttpWebResponse response = (HttpWebResponse)await request.GetResponseAsync())
            using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            {
                string text = await reader.ReadToEndAsync();
                Dictionary<string, object> data =
                    new System.Web.Script.Serialization.JavaScriptSerializer()
                        .Deserialize<Dictionary<string, object>>(text);
                // The reply must be a JSON object with a true "ok" field; anything else throws, so
                // callers get only successful replies.
                if (data == null || !data.ContainsKey("ok") || !Convert.ToBoolean(data["ok"]))
                    throw new InvalidOperationException("DEVICE_ACCESS_NOT_AVAILABLE");
                return data;
            }
        }

        private async Task OpenDeviceAccessGuest(Dictionary<string, object> data)
        {
            // nodeId, sessionUser, expireTime and url must be present or the lookup throws;
            // sessionDomain is optional and defaults to empty.
            string nodeId = Convert.ToString(data["nodeId"]);
            string user = Convert.ToString(data["sessionUser"]);
            string domain = data.ContainsKey("sessionDomain") ? Convert.ToString(data["sessionDomain"]) : "";
            string remoteFullName = UserDisplayWithSessionDomain(user, domain);
            DateTime expires = DateTimeOffset.FromUnixTimeMilliseconds(
                Convert.ToInt64(data["expireTime"])).LocalDateTime;
            // The window is minimized first, and the 220 ms delay separates that from creating the
            // guest window.
            await Dispatcher.InvokeAsync(() => { MinimizeToNotificationIcon(); });
            await Task.Delay(220);
            await Dispatcher.InvokeAsync(() =>
            {
                // Invalid certificates are trusted only when the cloud server is not in use and
                // trustInvalidLocalCertificate is set.
                NativeGuestWindow guest = new NativeGuestWindow(
                    new Uri(Convert.ToString(data["url"])), inviteClientId, remoteFullName, expires, persian, !useCloudServer && trustInvalidLocalCertificate, false) { Title =
                    T("دسترسی موقت · ", "Temporary access · ") +
                    T("وقتی تمام شود به این پنجره برمی‌گردید", "you will return here when it finishes"),
                };
                // Closing the guest window passes it to RestoreFromChildWindow, which brings this
                // window back.
                guest.Closed += delegate { RestoreFromChildWindow(guest); };
                guest.Show();
            });
        }
    }
}
