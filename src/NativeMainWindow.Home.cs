// Home page members of the main window: own-device codes, the Connect button's device-access path, home connect cards and the devices row's invitation button.
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;

namespace MeshCentralRouter
{
    sealed partial class NativeMainWindow : Window
    {
        // Read by the unreached OnHomeConnectCodeRedeem handler (NativeMainWindow.HomeActions.cs); no page builds this box.
        private TextBox homeOtherConnectCodeBox;
        // The target of the last home Connect, as "device-token:<device ID>".
        private string currentDeviceTarget;

        // Throws with the expiry line's text when no new code came back.
        private async Task RotateMyAccessCode()
        {
            DateTime previous = homeAccessExpires;
            await RefreshHomeDeviceAccess(true);
            if (homeAccessExpires == previous || homeAccessExpires <= DateTime.Now) throw new InvalidOperationException(homeLocalAccessExpiry.Text);
        }

        private Task RefreshHomeLocalAccess() { return RefreshHomeDeviceAccess(false); }

        /// <summary>
        /// Poll calls this once the groups are in: it asks for the temporary session group the home
        /// codes need, then opens the home page.
        /// </summary>
        private async void PrepareHomeAfterLogin()
        {
            if (preparingHomeAfterLogin) return;
            preparingHomeAfterLogin = true;
            try
            {
                // On failure RefreshHomeDeviceAccess shows that the temporary group is not ready.
                try { await EnsureTemporarySessionGroup(); }
                catch (Exception ex) { WriteServiceDiagnostic("Temporary session group not ready: " + ex.Message); }
                ShowApplication("home");
            }
            finally { preparingHomeAfterLogin = false; }
        }

        // Poll queues this every 5 seconds while a temporary session group exists.
        private async void PollTemporarySession()
        {
            try { await RefreshTemporarySessionAgent(); }
            catch (Exception ex) { WriteServiceDiagnostic("Temporary session poll failed: " + ex.Message); }
        }

        // The home page's "Connect to Another Computer" card, where EnsureHomeConnectMode puts its cards.
        private Panel FindHomeConnectionPanel()
        {
            return currentSection == "home" ? remoteDeviceCodeBox.Parent as Panel : null;
        }

        private UIElement HomeConnectCard(string title, string description, string action, string glyph, System.Windows.Media.Brush background, System.Windows.Media.Brush accent, RoutedEventHandler click)
        {
            var card = Card();
            card.Background = background;
            card.Margin = new Thickness(0, 0, 0, 8);
            var stack = new StackPanel();
            card.Child = stack;
            stack.Children.Add(CardTitle(glyph, title));
            stack.Children.Add(Description(description));
            var button = PrimaryButton(action, accent);
            button.Click += click;
            stack.Children.Add(button);
            return card;
        }

        // "remoteAssistance" is the home page's Connect to Another Computer card.
        private void ShowSection(string section)
        {
            ShowApplication(section == "remoteAssistance" ? "home" : section);
            if (section == "remoteAssistance") remoteAccessCodeBox.Focus();
        }

        // The device's installed Almetia service is reached through the Almetia viewer.
        private void StartAlmetiaServiceControl(NodeClass node) { OpenViewer(node); }

        private static string UserDisplayWithSessionDomain(string user, string domain)
        {
            return string.IsNullOrWhiteSpace(domain) ? user : domain + "\\" + user;
        }

        /// <summary>
        /// The message for a failed device-access redeem: HTTP 429, another HTTP error (a wrong or
        /// used code), a cancelled session choice, or the caller's fallback.
        /// </summary>
        private string HomeApprovalError(Exception e, string fallback)
        {
            var response = (e as WebException)?.Response as HttpWebResponse;
            if (response != null && (int)response.StatusCode == 429) return T("تعداد تلاش‌ها بیش از حد مجاز است. ده دقیقه دیگر دوباره تلاش کنید.", "Too many attempts. Try again in ten minutes.");
            if (response != null) return T("کد دستگاه یا رمز یک‌بارمصرف معتبر نیست یا قبلاً استفاده شده است.", "The device ID or one-time code is invalid or has already been used.");
            if (e is OperationCanceledException) return T("اتصال لغو شد.", "Connection cancelled.");
            return fallback;
        }

        private string ConnectionFailureMessage(Exception e)
        {
            return HomeApprovalError(e, T("اتصال برقرار نشد. کدها و ارتباط با سرور را بررسی کنید.", "Connection failed. Check the codes and server connection."));
        }

        private static bool IsValidRemoteDeviceId(string deviceId) { return deviceId != null && deviceId.Length == 9; }

        /// <summary>
        /// Redeems the codes as ConnectUsingPartnerCode does (with the Windows-session choice when the
        /// device has several) and returns the server's connection reply as JSON text.
        /// </summary>
        private async Task<string> GetRemoteDeviceAccessToken(string deviceId, string accessCode)
        {
            var result = await PostDeviceAccess("api/almetia/device-access/redeem", new Dictionary<string, string> { { "deviceCode", deviceId }, { "accessCode", accessCode }, { "clientId", inviteClientId } });
            if (result.ContainsKey("requiresSessionSelection") && Convert.ToBoolean(result["requiresSessionSelection"]))
            {
                AlmetiaInteractiveSession choice = ShowRemoteSessionSelection(ParseRemoteSessionChoices(result));
                if (choice == null) throw new OperationCanceledException();
                result = await PostDeviceAccess("api/almetia/device-access/session", new Dictionary<string, string> { { "selectionToken", Convert.ToString(result["selectionToken"]) }, { "sessionChoice", choice.ChoiceId }, { "clientId", inviteClientId } });
            }
            return new JavaScriptSerializer().Serialize(result);
        }

        private static RemoteTokenRecord AddRemoteDeviceToken(string deviceId, string ticket, string accessCode)
        {
            return new RemoteTokenRecord { DeviceId = deviceId, Connection = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(ticket) };
        }

        private static void AppendLog(string text) { WriteServiceDiagnostic(text); }

        // Opens the guest window for the redeemed connection (the home Connect button).
        private async void ConnectPanel(int width, string title, RemoteTokenRecord token, bool newWindow, string deviceId)
        {
            try { await OpenDeviceAccessGuest(token.Connection); }
            catch (Exception ex) { homeAccessStatus.Text = ConnectionFailureMessage(ex); }
        }

        // The devices page row's invitation button (online devices only).
        private Button DeviceInviteButton(NodeClass node)
        {
            var button = ConnectionIconButton(false, T("ایجاد کد دعوت", "Create Invitation Code"));
            button.Content = AlmetiaUiAssets.Icon("\uE8FA", 22, false);
            button.Click += delegate { ShowCreateInvite(node); };
            return button;
        }
    }
}
