/*
 * Builds the sign-in side of the main window. It holds a settings dialog for choosing the cloud or
 * a local server, the language and the theme, and a code-entry page that redeems a nine-digit
 * device ID plus a six-digit one-time code for an auth cookie. It also holds a guest-invitation
 * confirmation and the multi-stage account sign-in form. The form is driven by the shared
 * authStage field (0 identifier entry, 1 SMS code, 2 second-factor code, 3 registration) together
 * with smsMode, serverAllowsSms and serverAllowsPersonnel, and UpdateLoginState redraws it from
 * those fields. PrimaryClick and RedeemInvite share the busy flag, run their network posts on the
 * thread pool, and end their successful paths in ConnectCookie.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Net;
using System.Net.WebSockets;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.ServiceProcess;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace MeshCentralRouter {
    internal sealed partial class NativeMainWindow : Window {
        /// <summary>
        /// Shows a modal dialog that edits the server choice, local address, certificate-trust
        /// flag, language and theme. Only Save writes the fields, and it restarts the application
        /// when any of them changed.
        /// </summary>
        private void ShowLoginSettings() {
            var dialog = new Window {
                Title = T("تنظیمات ریموتو", "Almetia Settings"), Width = 590, Height = 650,
                Owner = this, WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ResizeMode = ResizeMode.CanMinimize, Background = Brush("#F4F8FD"),
                FontFamily = NativeProgram.Vazir, FlowDirection = persian ? FlowDirection.RightToLeft : FlowDirection.LeftToRight,
                ShowInTaskbar = false
            };
            var wrap = new Border { Background = SurfaceBrush(), BorderBrush = Brush("#BDD2E6"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(16), Padding = new Thickness(24), Margin = new Thickness(18) };
            var panel = new StackPanel();
            wrap.Child = panel;
            panel.Children.Add(new TextBlock { Text = T("تنظیمات ریموتو", "Almetia Settings"), FontSize = 21, FontWeight = FontWeights.Bold, Foreground = Brush("#19334F"), Margin = new Thickness(0,0,0,16) });
            panel.Children.Add(LightLabel(T("انتخاب سرور", "Select Server")));
            var serverRow = new Grid { Margin = new Thickness(0,2,0,12) };
            serverRow.ColumnDefinitions.Add(new ColumnDefinition());
            serverRow.ColumnDefinitions.Add(new ColumnDefinition());
            // Both radio buttons share the "server" group, so checking one unchecks the other; the
            // initial choice mirrors useCloudServer.
            var cloud = new RadioButton { IsChecked = useCloudServer, GroupName = "server", Content = T("سرور ابری\nاتصال امن به c.almetia.example", "Cloud Server\nSecure connection to c.almetia.example"), Padding = new Thickness(12), Margin = new Thickness(0,0,6,0), Background = Brush("#F1F7FC"), Foreground = Brush("#19334F"), BorderBrush = Brush("#91B4D6"), BorderThickness = new Thickness(1), FontWeight = FontWeights.Bold, VerticalContentAlignment = VerticalAlignment.Center };
            var local = new RadioButton { IsChecked = !useCloudServer, GroupName = "server", Content = T("سرور محلی\nسرور اختصاصی سازمان", "Local Server\nYour organization's private server"), Padding = new Thickness(12), Margin = new Thickness(6,0,0,0), Background = Brush("#F1F7FC"), Foreground = Brush("#19334F"), BorderBrush = Brush("#91B4D6"), BorderThickness = new Thickness(1), FontWeight = FontWeights.Bold, VerticalContentAlignment = VerticalAlignment.Center };
            Grid.SetColumn(local, 1); serverRow.Children.Add(cloud); serverRow.Children.Add(local); panel.Children.Add(serverRow);
            panel.Children.Add(LightLabel(T("آدرس سرور محلی", "Local Server Address")));
            var address = new TextBox { Text = localServerUrl, Height = 42, FlowDirection = FlowDirection.LeftToRight, HorizontalContentAlignment = HorizontalAlignment.Left, VerticalContentAlignment = VerticalAlignment.Center, Margin = new Thickness(0,0,0,10) };
            // The address box starts enabled only when Local is selected; the Checked handlers
            // below keep it in step afterwards.
            StyleInput(address); address.IsEnabled = local.IsChecked == true; panel.Children.Add(address);
            var trustInvalid = new CheckBox { IsChecked = trustInvalidLocalCertificate, Content = T("اعتماد به گواهی سرور محلی", "Trust the local-server certificate"), IsEnabled = local.IsChecked == true, Foreground = Brush("#A6424E"), FontWeight = FontWeights.Bold, Margin = new Thickness(1,0,1,3) };
            AlmetiaUiAssets.KeepCheckMarkLeftToRight(trustInvalid, new RoutedEventArgs()); panel.Children.Add(trustInvalid);
            var trustHint = new TextBlock { Text = T("فقط هنگام استفاده از سرور محلی قبل از دریافت گواهی معتبر استفاده شود.", "Use only with a local server before obtaining a valid certificate."), Foreground = Brush("#8B6470"), FontSize = 10.5, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(22,0,2,13) };
            panel.Children.Add(trustHint);
            // These handlers only toggle IsEnabled. The address text and check state are kept when
            // switching, and Save ignores them while Cloud is chosen.
            cloud.Checked += delegate { address.IsEnabled = false; trustInvalid.IsEnabled = false; };
            local.Checked += delegate { address.IsEnabled = true; trustInvalid.IsEnabled = true; };
            panel.Children.Add(LightLabel(T("زبان نرم‌افزار", "Application Language")));
            var lang = new ComboBox { Height = 38, Margin = new Thickness(0,0,0,12) }; StyleLightCombo(lang);
            // Index 0 is Persian and index 1 is English; Save reads the language back as persian =
            // SelectedIndex == 0.
            lang.Items.Add("فارسی"); lang.Items.Add("English"); lang.SelectedIndex = persian ? 0 : 1; panel.Children.Add(lang);
            panel.Children.Add(LightLabel(T("نمای نرم‌افزار", "Application Theme")));
            var theme = new ComboBox { Height = 38, Margin = new Thickness(0,0,0,18) }; StyleLightCombo(theme);
            // The order is light then dark, matching DarkMode = SelectedIndex == 1 in the Save
            // handler.
            theme.Items.Add(T("روشن", "Light")); theme.Items.Add(T("تیره", "Dark")); theme.SelectedIndex = DarkMode ? 1 : 0; panel.Children.Add(theme);
            var actions = new Grid();
            actions.ColumnDefinitions.Add(new ColumnDefinition()); actions.ColumnDefinitions.Add(new ColumnDefinition());
            // Cancel closes the dialog without touching any field, so nothing typed here is kept.
            var close = SmallTextButton(T("انصراف", "Cancel")); close.Height = 43; close.Margin = new Thickness(0,0,6,0); close.Click += delegate { dialog.Close(); };
            var save = PrimaryButton(T("ذخیره تنظیمات", "Save Settings"), Brush("#169BEA")); save.Height = 43; save.Margin = new Thickness(6,0,0,0);
            // Validates the input, asks for confirmation when needed, decides whether a restart is
            // required, and only then overwrites the fields. Any early return leaves every setting
            // unchanged.
            save.Click += delegate {
                bool newCloud = cloud.IsChecked == true;
                string newUrl = address.Text.Trim().TrimEnd('/');
                if (!newCloud) {
                    if (!newUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase) && !newUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) { MessageBox.Show(T("آدرس سرور محلی باید با http یا https شروع شود.", "Local server address must begin with http or https.")); return; }
                    // The Uri is built only to see whether it throws on a malformed address; the
                    // object itself is discarded.
                    try { new Uri(newUrl); } catch { MessageBox.Show(T("آدرس سرور محلی معتبر نیست.", "Local server address is not valid.")); return; }
                }
                // The warning appears only when trust is being switched on now for a local server.
                // A flag that was already on saves without a prompt, and choosing Cancel aborts
                // the whole save.
                if (!newCloud && !trustInvalidLocalCertificate && trustInvalid.IsChecked == true && System.Windows.MessageBox.Show(T("فقط برای سرور محلی قبل از تهیه گواهی مورد اطمینان، این گزینه را فعال کنید. با این کار بررسی گواهی برای این آدرس غیرفعال می‌شود.", "Enable this option only for a local server before obtaining a trusted certificate. It disables certificate verification for this address."), T("هشدار امنیتی", "Security Warning"), MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK) return;
                // Must be computed before the assignments below overwrite the fields it compares.
                // The URL (compared case-insensitively) and the trust flag only count when Local
                // is chosen, so editing the hidden address while Cloud is selected does not force
                // a restart.
                bool restart = persian != (lang.SelectedIndex == 0) || DarkMode != (theme.SelectedIndex == 1) || useCloudServer != newCloud || (!newCloud && (!string.Equals(localServerUrl, newUrl, StringComparison.OrdinalIgnoreCase) || trustInvalidLocalCertificate != (trustInvalid.IsChecked == true)));
                persian = lang.SelectedIndex == 0; DarkMode = theme.SelectedIndex == 1;
                // With Cloud chosen, the previous localServerUrl and trust flag are kept for a
                // later switch back.
                useCloudServer = newCloud; if (!newCloud) { localServerUrl = newUrl; trustInvalidLocalCertificate = trustInvalid.IsChecked == true; }
                // Runs on both branches, so the new values are applied and persisted before either
                // a restart or a plain close.
                ApplyActiveServerToEnvironment(); PersistPreferences();
                if (restart) {
                    // Starts the same executable through the shell, then shuts down this instance.
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = System.Windows.Forms.Application.ExecutablePath, UseShellExecute = true });
                    Application.Current.Shutdown();
                } else {
                    dialog.Close();
                    // If the page behind the dialog is empty, the sign-in page is built so the
                    // window is not left blank.
                    if (page.Children.Count == 0) ShowLogin();
                }
            };
            // Save takes column 0 and Cancel column 1; in a right-to-left dialog the grid mirrors,
            // so Save then appears on the right.
            Grid.SetColumn(save, 0); Grid.SetColumn(close, 1); actions.Children.Add(save); actions.Children.Add(close);
            panel.Children.Add(actions);
            // ShowDialog blocks until the dialog is closed by Cancel, the Save handler, or the
            // window frame.
            dialog.Content = wrap; dialog.ShowDialog();
        }

        /// <summary>
        /// Asks the server for its version and switches on SMS and personnel sign-in when it is new
        /// enough. Any failure in the request or JSON parsing is swallowed, leaving version null
        /// and both flags untouched. The flags are only ever set to true here, never cleared.
        /// </summary>
        private async Task RefreshLoginCapabilities(bool rebuild) {
            string version = null;
            try {
                string serverInfo = await Http.GetStringAsync(ServerUrl + "/meshserver.ashx?c=serverinfo");
                version = JsonValueText(new JavaScriptSerializer().DeserializeObject(serverInfo), "serverversion");
            } catch { }
            VersionParts parsed;
            // SMS support needs the configured minimum version; personnel sign-in additionally
            // needs AtLeast(10, 0, 1, 0).
            if (version != null && VersionParts.TryParse(version, out parsed) && parsed.AtLeast(AlmetiaMinMajor, AlmetiaMinMinor, AlmetiaMinPatch, AlmetiaMinBuild)) {
                serverAllowsSms = true;
                serverAllowsPersonnel = parsed.AtLeast(10, 0, 1, 0);
            }
            // Rebuilds the sign-in page only when asked to and only if the page already holds
            // content, so new flags show up in the form.
            if (rebuild && page.Children.Count > 0) ShowLogin();
        }

        /// <summary>
        /// Replaces the page with the code-entry card. The two input boxes, status and
        /// inviteDeviceConnect are fields that outlive the page, so the same controls are reused on
        /// every visit.
        /// </summary>
        private void ShowInviteEntry() {
            // The reused status and input boxes are added to new panels below, and WPF will not
            // add an element that still has a parent.
            DetachSharedControls();
            // The window itself stays left-to-right, only the page follows the language, and the
            // header grid is forced left-to-right so the settings button stays at the right edge.
            FlowDirection = FlowDirection.LeftToRight;
            page.FlowDirection = persian ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
            SetFixedWindowSize(590, 585);
            Background = Brush("#F4F8FD"); page.Children.Clear(); page.RowDefinitions.Clear();
            // There are two rows: a fixed 105-pixel header for the logo and settings button, and
            // the rest for the card.
            page.RowDefinitions.Add(new RowDefinition { Height = new GridLength(105) });
            page.RowDefinitions.Add(new RowDefinition());
            var top = new Grid { Margin = new Thickness(24,8,24,3), FlowDirection = FlowDirection.LeftToRight };
            top.Children.Add(new System.Windows.Controls.Image { Source = NativeProgram.Logo(), Width = 205, Stretch = System.Windows.Media.Stretch.Uniform, HorizontalAlignment = HorizontalAlignment.Center });
            var settings = IconButton("\uE713", T("تنظیمات", "Settings"), delegate { ShowLoginSettings(); });
            settings.Width = 42; settings.Height = 42; settings.HorizontalAlignment = HorizontalAlignment.Right; settings.VerticalAlignment = VerticalAlignment.Top; settings.Background = SurfaceBrush(); settings.BorderBrush = Brush("#BDD2E6"); settings.BorderThickness = new Thickness(1);
            top.Children.Add(settings); Grid.SetRow(top, 0); page.Children.Add(top);
            var card = new Border { Width = 470, Background = SurfaceBrush(), BorderBrush = Brush("#BDD2E6"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(18), Padding = new Thickness(34,18,34,18), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0,7,0,20) };
            var panel = new StackPanel(); card.Child = panel;
            panel.Children.Add(AlmetiaUiAssets.Icon("\uE716", 38, false));
            panel.Children.Add(new TextBlock { Text = T("اتصال با کد", "Connect with a Code"), FontSize = 24, FontWeight = FontWeights.Bold, Foreground = Brush("#19334F"), Margin = new Thickness(0,0,0,12) });
            panel.Children.Add(LightLabel(T("کد دستگاه", "Device ID")));
            // The last argument matches the placeholder widths: "851 888 750" is 11 characters
            // (nine digits and two separators), and "482 135" is 7.
            StyleAccessInput(inviteDeviceCodeBox, T("مثال: 851 888 750", "Example: 851 888 750"), 11); inviteDeviceCodeBox.Margin = new Thickness(0,0,0,6); panel.Children.Add(inviteDeviceCodeBox);
            panel.Children.Add(LightLabel(T("رمز یک‌بارمصرف", "One-Time Code")));
            StyleAccessInput(inviteAccessCodeBox, T("مثال: 482 135", "Example: 482 135"), 7); inviteAccessCodeBox.Margin = new Thickness(0,0,0,8); panel.Children.Add(inviteAccessCodeBox);
            var deviceConnect = PrimaryButton(T("اتصال با کد دستگاه", "Connect with Device ID"), Brush("#169BEA")); deviceConnect.Height = 43; deviceConnect.Click += delegate { RedeemInvite(deviceConnect); };
            panel.Children.Add(deviceConnect);
            // Kept in a field so the Enter handlers and PrimaryClick can find this button;
            // PrimaryClick also uses it to tell whether this page is on screen.
            inviteDeviceConnect = deviceConnect;
            // Removing before adding keeps each handler attached once even though the same boxes
            // get here on every visit; removing a handler that is not attached does nothing.
            foreach (var boxObject in new TextBox[] { inviteDeviceCodeBox, inviteAccessCodeBox }) {
                boxObject.TextChanged -= InviteAccessChanged;
                boxObject.TextChanged += InviteAccessChanged;
                boxObject.PreviewKeyDown -= InviteAccessEnter;
                boxObject.PreviewKeyDown += InviteAccessEnter;
            }
            // Called directly with null arguments to reformat any text left in the boxes from an
            // earlier visit; the handler only reads sender.
            InviteAccessChanged(inviteDeviceCodeBox, null);
            InviteAccessChanged(inviteAccessCodeBox, null);
            var back = new Button { Content = T("بازگشت به ورود حساب", "Back to Account Sign In"), Background = System.Windows.Media.Brushes.Transparent, BorderThickness = new Thickness(0), Foreground = Brush("#2B6E9F"), Height = 39, Cursor = System.Windows.Input.Cursors.Hand, Margin = new Thickness(0,9,0,0) };
            back.Click += delegate { ShowLogin(); };
            panel.Children.Add(back);
            // Resets the shared status block, which may still carry text and styling from the
            // sign-in page.
            status.Text = ""; status.TextAlignment = TextAlignment.Center; status.TextWrapping = TextWrapping.Wrap; status.FontSize = 12; status.Foreground = Brush("#C23A4B"); status.Margin = new Thickness(0,7,0,0);
            panel.Children.Add(status);
            Grid.SetRow(card, 1); page.Children.Add(card);
            inviteDeviceCodeBox.Focus();
        }

        /// <summary>
        /// Keeps inviteCodeBox as up to nine digits in groups of three joined by hyphens. The
        /// formattingInviteCode guard stops the Text assignment below from re-entering this
        /// handler.
        /// </summary>
        private void InviteCodeChanged(object sender, TextChangedEventArgs e) {
            if (formattingInviteCode) return;
            formattingInviteCode = true;
                        string digits = NormalizeDigits(inviteCodeBox.Text);
            // Anything other than ASCII 0-9 is dropped, so "12ab34" keeps "1234".
            digits = System.Text.RegularExpressions.Regex.Replace(digits, "[^0-9]", "");
            if (digits.Length > 9) digits = digits.Substring(0, 9);
            var formatted = new System.Text.StringBuilder();
            // A hyphen goes before indexes 3 and 6, so "123456789" becomes "123-456-789" and
            // "1234" becomes "123-4".
            for (int i = 0; i < digits.Length; i++) { if (i > 0 && i % 3 == 0) formatted.Append('-'); formatted.Append(digits[i]); }
            // The caret is moved to the end so typing carries on after the last digit once the
            // text is replaced.
            inviteCodeBox.Text = formatted.ToString(); inviteCodeBox.CaretIndex = inviteCodeBox.Text.Length; formattingInviteCode = false;
        }
        /// <summary>
        /// Reformats whichever invite box changed: the device box is limited to 9 digits and the
        /// access box to 6, picked by reference comparison. The try/finally always clears the
        /// guard, even if formatting throws.
        /// </summary>
        private void InviteAccessChanged(object sender, TextChangedEventArgs e) {
            if (formattingInviteAccess) return; formattingInviteAccess = true;
            try { var box = (TextBox)sender; box.Text = FormatNumericCode(box.Text, ReferenceEquals(box, inviteDeviceCodeBox) ? 9 : 6); box.CaretIndex = box.Text.Length; }
            finally { formattingInviteAccess = false; }
        }
        /// <summary>
        /// Enter submits only while the connect button exists and is enabled; RedeemInvite disables
        /// it during a request, which blocks a second submit.
        /// </summary>
        private async void InviteAccessEnter(object sender, KeyEventArgs e) {
            if (e.Key != Key.Return || inviteDeviceConnect == null || !inviteDeviceConnect.IsEnabled) return;
            e.Handled = true; await RedeemInvite(inviteDeviceConnect);
        }
        /// <summary>
        /// Uses the same guard and action as InviteAccessEnter, redeeming with the device-ID button
        /// on Enter.
        /// </summary>
        private async void InviteSubmitOnEnter(object sender, KeyEventArgs e) {
            if (e.Key != Key.Return || inviteDeviceConnect == null || !inviteDeviceConnect.IsEnabled) return;
            e.Handled = true; await RedeemInvite(inviteDeviceConnect);
        }

        /// <summary>
        /// Checks both codes locally, then posts them and connects with the returned auth cookie. A
        /// wrong length only shows a message and focuses the box, with no request sent.
        /// </summary>
        private async Task RedeemInvite(Button trigger) {
            string code = NormalizeCode(inviteDeviceCodeBox.Text);
            string access = NormalizeCode(inviteAccessCodeBox.Text);
            if (code.Length != 9) { status.Foreground = Brush("#C23A4B"); status.Text = T("کد دستگاه باید ۹ رقم باشد.", "The Device ID must contain 9 digits."); inviteDeviceCodeBox.Focus(); return; }
            if (access.Length != 6) { status.Foreground = Brush("#C23A4B"); status.Text = T("رمز یک‌بارمصرف باید ۶ رقم باشد.", "The one-time code must contain 6 digits."); inviteAccessCodeBox.Focus(); return; }
            // From here the finally block always clears busy and restores the button's text and
            // enabled state.
            busy = true; trigger.IsEnabled = false; status.Foreground = Brush("#2B6E9F");
            trigger.Content = T("در حال بررسی...", "Checking..."); status.Text = T("در حال بررسی دعوت ریموت...", "Verifying the remote invitation...");
            try {
                string auth = await Task.Run(() => {
                    // Both codes are URL-escaped into the form body.
                    string response = Post("action=getinvite&josession=login&sessionid=" + Uri.EscapeDataString(code) + "&accesskey=" + Uri.EscapeDataString(access));
                    // Invite error 2 gets its own message telling the user to sign in with the
                    // owning account; any other failure shows up below as a missing auth cookie.
                    if (ExtractInviteError(response) == 2) throw new InvalidOperationException(T("این دعوت به حساب دیگری تعلق دارد. ابتدا وارد همان حساب شوید.", "This invitation belongs to another account. Sign in with that account first."));
                    string result = ExtractAuthCookie(response);
                    if (result == null) throw new InvalidOperationException(T("این کد دستگاه یا رمز یک‌بارمصرف معتبر نیست، یا دسترسی در حال انقضاست. مدیر دستگاه را برای تولید دعوت جدید مطلع کنید.", "This Device ID or one-time code is not valid, or access is about to expire. Ask the device manager to create a new invitation."));
                    return result;
                });
                // Awaiting resumes on the UI thread, so ConnectCookie runs there; an exception
                // thrown inside Task.Run is rethrown by await and reaches the general catch.
                ConnectCookie(auth);
            } catch (AggregateException ex) { Error((ex.InnerException ?? ex).Message); }
            catch (Exception ex) { Error(ex.Message); }
            finally { busy = false; trigger.IsEnabled = true; trigger.Content = T("اتصال با کد دستگاه", "Connect with Device ID"); }
        }
        /// <summary>
        /// Confirms a guest invitation before connecting. It reads nodeName, url and expireTime
        /// from the data, where expireTime is milliseconds since the Unix epoch turned into local
        /// time. Indexing the dictionary throws if any of the three keys is missing.
        /// </summary>
        private void ShowGuestInviteConfirmation(Dictionary<string, object> data) {
            string nodeName = Convert.ToString(data["nodeName"]), url = Convert.ToString(data["url"]);
            long expiresMs = Convert.ToInt64(data["expireTime"]); DateTime expiresLocal = DateTimeOffset.FromUnixTimeMilliseconds(expiresMs).LocalDateTime;
            var dialog = new Window {
                Title = T("دعوت اتصال ریموتو", "Almetia Connection Invitation"), Width = 500, Height = 410,
                Owner = this, WindowStartupLocation = WindowStartupLocation.CenterOwner, ResizeMode = ResizeMode.CanMinimize,
                Background = Brush("#F4F8FD"), FontFamily = NativeProgram.Vazir,
                FlowDirection = persian ? FlowDirection.RightToLeft : FlowDirection.LeftToRight, ShowInTaskbar = false
            };
            var card = Card(); card.Margin = new Thickness(22);
            var panel = new StackPanel(); card.Child = panel;
            panel.Children.Add(CardTitle("\uE7F4", T("آماده اتصال به ", "Ready to connect to ") + nodeName));
            panel.Children.Add(Description(T("برای اولین اتصال، تأیید کاربر میزبان لازم است.", "The host must approve the first connection.")));
            var info = new Border { Background = Brush("#F7FAFD"), BorderBrush = Brush("#D2E2F0"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10), Padding = new Thickness(14), Margin = new Thickness(0,10,0,14) };
            // Only the hour and minute of the expiry are shown, so an expiry on another day looks
            // the same as one today.
            info.Child = new TextBlock {
                Text = T("اعتبار تا: ", "Valid until: ") + expiresLocal.ToString("HH:mm") + "\n" + T("دسترسی: مشاهده و کنترل صفحه\nانتقال فایل و ترمینال: غیرفعال\nاتصال مجدد: فقط از همین دستگاه", "Access: View and control the screen\nFiles and terminal: Disabled\nReconnect: This device only"),
                LineHeight = 25, Foreground = Brush("#24496D"), TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Left
            };
            panel.Children.Add(info);
            var connect = PrimaryButton(T("ارسال درخواست اتصال", "Request Connection"), Brush("#169BEA")); connect.Height = 45;
            // Fetches a websocket token and hands it to ConnectRelay. The dialog is closed before
            // relaying and on any error, so the disabled button never needs re-enabling.
            connect.Click += async delegate {
                connect.IsEnabled = false;
                try {
                    string auth = await Task.Run(() => Post("action=wstoken" + CloudOptions() + CloudInviteCookies()));
                    // Require takes the wstoken value from the response before the relay starts.
                    string token = Require(auth, "wstoken");
                    dialog.Close(); await ConnectRelay(url, token, nodeName, expiresLocal);
                } catch (Exception ex) { dialog.Close(); Error(ex.Message); }
            };
            panel.Children.Add(connect); dialog.Content = card; dialog.ShowDialog();
        }

        /// <summary>
        /// Styles a label and input pair and appends both to the panel. A PasswordBox is added
        /// inside the wrapper from BuildPasswordField instead of being added directly.
        /// </summary>
        private void AddRegistrationField(Panel panel, TextBlock label, System.Windows.Controls.Control field, string text) {
            label.Text = text; label.Foreground = Brush("#3A5A78"); label.FontSize = 12; label.Margin = new Thickness(0,1,0,4);
            StyleInput(field); field.Height = 37; field.Margin = new Thickness(0,0,0,7);
            panel.Children.Add(label); panel.Children.Add(field is PasswordBox ? BuildPasswordField((PasswordBox)field) : field);
        }

        /// <summary>
        /// Raising ClickEvent sends Enter down exactly the same PrimaryClick path as a mouse click;
        /// nothing happens while the button is disabled.
        /// </summary>
        private void SubmitOnEnter(object sender, KeyEventArgs e) {
            if (e.Key != Key.Return || !primaryButton.IsEnabled) return;
            e.Handled = true; primaryButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        }
        /// <summary>
        /// Maps authStage and smsMode onto the form's texts and visibility. For example, stage 2
        /// without SMS titles the form "Enter the Authentication Code", shows only the token box,
        /// and hides the invite entry.
        /// </summary>
        private void UpdateLoginState() {
            bool registration = authStage == 3;
            bool verification = authStage > 0 && !registration;
            // The header row is shorter during registration to make room for the extra fields; the
            // guard covers a page whose rows are not yet built.
            if (page.RowDefinitions.Count > 0) page.RowDefinitions[0].Height = new GridLength(registration ? 82 : 96);
            if (loginCard != null) loginCard.Margin = new Thickness(0, registration ? 0 : 4, 0, 5);
            title.Text = registration ? T("تکمیل ثبت‌نام", "Complete Registration") : verification ? (authStage == 1 && smsMode ? T("کد پیامکی را وارد نمایید", "Enter the SMS Code") : T("کد احراز هویت را وارد نمایید", "Enter the Authentication Code")) : smsMode ? T("ورود با پیامک", "Sign in with SMS") : T("ورود به ریموتو", "Sign in to Almetia");
            hint.Text = registration ? T("برای ساخت حساب، مشخصات خود را وارد کنید.", "Enter your details to create an account.") : verification ? T("کد دریافتی را وارد کنید.", "Enter the code you received.") : smsMode ? (serverAllowsPersonnel ? T("برای ورود پیامکی شماره همراه را وارد کنید؛ ورود با کد پرسنلی نیز از گزینه پایین در دسترس است.", "Enter your mobile number for SMS sign-in; personnel-code sign-in is also available below.") : T("شماره همراه خود را وارد نمایید.", "Enter your mobile number.")) : (serverAllowsPersonnel ? T("شماره همراه یا کد پرسنلی خود را وارد نمایید.", "Enter your mobile number or personnel code.") : T("شماره همراه خود را وارد نمایید.", "Enter your mobile number."));
            identifierLabel.Text = smsMode ? T("شماره همراه", "Mobile Number") : (serverAllowsPersonnel ? T("شماره همراه یا کد پرسنلی", "Mobile Number or Personnel Code") : T("شماره همراه", "Mobile Number"));
            tokenLabel.Text = authStage == 1 && smsMode ? T("کد پیامکی", "SMS Code") : T("کد احراز هویت", "Authentication Code");
            // Verification hides the identifier box, and the second statement also hides it for
            // registration, since stage 3 is not counted as verification.
            mobileBox.Visibility = verification ? Visibility.Collapsed : Visibility.Visible; if (registration) mobileBox.Visibility = Visibility.Collapsed; identifierLabel.Visibility = mobileBox.Visibility;
            // Stage 3 is not verification either, so this password box stays visible during
            // registration unless smsMode is set.
            passwordBox.Visibility = (!verification && !smsMode) ? Visibility.Visible : Visibility.Collapsed;
            passwordLabel.Visibility = passwordBox.Visibility;
            tokenBox.Visibility = verification ? Visibility.Visible : Visibility.Collapsed;
            tokenLabel.Visibility = tokenBox.Visibility;
            firstNameLabel.Visibility = registration ? Visibility.Visible : Visibility.Collapsed;
            firstNameBox.Visibility = registration ? Visibility.Visible : Visibility.Collapsed;
            lastNameLabel.Visibility = registration ? Visibility.Visible : Visibility.Collapsed;
            lastNameBox.Visibility = registration ? Visibility.Visible : Visibility.Collapsed;
            registrationPasswordLabel.Visibility = registration ? Visibility.Visible : Visibility.Collapsed;
            registrationPasswordBox.Visibility = registration ? Visibility.Visible : Visibility.Collapsed;
            registrationConfirmLabel.Visibility = registration ? Visibility.Visible : Visibility.Collapsed;
            registrationConfirmBox.Visibility = registration ? Visibility.Visible : Visibility.Collapsed;
            primaryButton.Content = registration ? T("ثبت‌نام و ورود", "Register and Sign In") : verification ? T("تأیید و ادامه", "Verify and Continue") : smsMode ? T("ارسال کد تأیید", "Send Verification Code") : T("ورود", "Sign In");
            alternateButton.Content = registration || verification ? T("بازگشت به ورود", "Back to Sign In") : smsMode ? (serverAllowsPersonnel ? T("ورود با شماره همراه یا کد پرسنلی", "Sign in with Mobile or Personnel Code") : T("ورود با رمز عبور", "Sign in with Password")) : T("ورود با پیامک", "Sign in with SMS");
            // Outside stage 0 the button always leads back to sign-in; at stage 0 it only toggles
            // SMS mode, which AlternateClick allows only when serverAllowsSms is set.
            alternateButton.Visibility = registration || verification || serverAllowsSms ? Visibility.Visible : Visibility.Collapsed;
            inviteEntryButton.Visibility = registration || verification ? Visibility.Collapsed : Visibility.Visible;
            if (loginAlternativeSeparator != null) loginAlternativeSeparator.Visibility = inviteEntryButton.Visibility;
            status.Text = "";
            if (registration) firstNameBox.Focus(); else if (verification) tokenBox.Focus(); else mobileBox.Focus();
        }
        /// <summary>
        /// From any later stage it returns to stage 0, dropping the cookies and the typed token
        /// while leaving smsMode as it was. At stage 0 it flips smsMode when SMS is allowed.
        /// </summary>
        private void AlternateClick(object sender, RoutedEventArgs e) {
            if (authStage > 0) { authStage = 0; cookies = null; tokenBox.Clear(); }
            else if (serverAllowsSms) { smsMode = !smsMode; }
            UpdateLoginState();
        }
        private void InviteEntryClick(object sender, RoutedEventArgs e) { ShowInviteEntry(); }
        /// <summary>
        /// Runs the action for the current stage: redeem an invite, finish registration, submit a
        /// code, request an SMS, or sign in with a password. The busy check drops clicks that
        /// arrive while a request is running.
        /// </summary>
        private async void PrimaryClick(object sender, RoutedEventArgs e) {
            if (busy) return;
            // While the code-entry page is shown, the primary action redeems
            // the invite instead of signing in.
            if (inviteDeviceConnect != null && inviteDeviceConnect.IsDescendantOf(page)) {
                // The invite page is on screen when its button is a descendant of page.
                await RedeemInvite(inviteDeviceConnect); return;
            }
            // The identifier is read only at stage 0 and kept in currentIdentifier, since later
            // stages hide the box.
            string identifier = authStage == 0 ? NormalizeIdentifier(mobileBox.Text) : "";
            if (authStage == 0) currentIdentifier = identifier;
            string password = authStage == 0 ? passwordBox.SecurePassword.ToSecureString().PlainText() : "";
            string token = authStage > 0 ? tokenBox.Text.Trim() : "";
            busy = true; primaryButton.IsEnabled = false; status.Foreground = Brush("#2B6E9F");
            if (authStage == 3) status.Text = T("در حال بررسی...", "Checking...");
            else if (authStage == 2) status.Text = T("در حال تأیید...", "Verifying...");
            else status.Text = T("در حال ادامه...", "Continuing...");
            try {
                if (authStage == 3) {
                    string firstName = firstNameBox.Text.Trim(); string lastName = lastNameBox.Text.Trim();
                    // The earlier secure password is disposed before the registration password
                    // replaces it.
                    storedPassword.Dispose(); storedPassword = registrationPasswordBox.SecurePassword.ToSecureString();
                    string confirm = registrationConfirmBox.SecurePassword.PlainText();
                    // The checks run in order (first name, last name, empty password, mismatch),
                    // so only the first failure is reported.
                    if (firstName.Length == 0) throw new InvalidOperationException(T("نام را وارد کنید.", "Enter your first name."));
                    if (lastName.Length == 0) throw new InvalidOperationException(T("نام خانوادگی را وارد کنید.", "Enter your last name."));
                    if (storedPassword.PlainText().Length == 0) throw new InvalidOperationException(T("رمز عبور را وارد کنید.", "Enter your password."));
                    if (storedPassword.PlainText() != confirm) throw new InvalidOperationException(T("رمز عبور و تکرار آن یکسان نیستند.", "The password and confirmation do not match."));
                    await Task.Run(async () => {
                        var userInfo = await JsonAsync("action=userinfo");
                        string username = Require(userInfo, "username", "email", "_id");
                        int isReset = Convert.ToInt32(Require(userInfo, "passwordreset"));
                        // The server minimum defaults to 0, but 8 is always required as well, so
                        // the effective minimum is the larger of the two. For example, min 12 with
                        // a 10-character password fails with the 12-character message.
                        int minLength = userInfo.ContainsKey("passwordrequirements") ? Convert.ToInt32(Unwrap(userInfo["passwordrequirements"])["min"] ?? 0) : 0;
                        if (storedPassword.PlainText().Length < minLength || storedPassword.PlainText().Length < 8 || storedPassword.PlainText().StartsWith("~", StringComparison.Ordinal))
                            throw new InvalidOperationException(minLength > 0 ? T("حداقل طول رمز عبور ", "The minimum password length is ") + minLength + T(" کاراکتر است.", " characters.") : T("رمز عبور باید حداقل هشت کاراکتر و نباید با «~» شروع شود.", "The password must contain at least eight characters and cannot start with «~»."));
                        var accountChange = new Dictionary<string, object>();
                        // oldpass is sent only when the server's passwordreset value is not 1.
                        accountChange["action"] = "accountchange"; if (isReset != 1) accountChange["oldpass"] = ExistingPassword;
                        accountChange["passActual"] = storedPassword.PlainText(); accountChange["passConfirm"] = confirm; accountChange["user"] = username;
                        // The reply goes through Unwrap and is otherwise discarded.
                        Unwrap(await JsonAsync(accountChange));
                    });
                    // After the account change succeeds, ExistingPassword is cleared and
                    // storedPassword is replaced by a secure copy of existingPassword.
                    ExistingPassword = ""; storedPassword.Dispose(); storedPassword = existingPassword.ToSecureString();
                    RememberRegisteredName();
                    ConnectCookie(registrationAuth);
                } else if (authStage > 0) {
                    if (token.Length == 0) throw new InvalidOperationException(T("کد دوعاملی را وارد کنید.", "Enter the two-factor code."));
                    // Only stage 1 (the SMS route) sends the login domain with the token.
                    string auth = await Task.Run(() => Post((authStage == 1 ? "domain=" + Uri.EscapeDataString(LoginDomain) + "&" : "") + "action=tokenlogin&token=" + Uri.EscapeDataString(NormalizeDigits(token))));
                    // When ContinueSmsSignIn takes over the response, this method stops here; the
                    // finally block still clears busy.
                    if (ContinueSmsSignIn(auth)) return;
                    // Error 5 reports too many attempts; error 2 or a missing cookie reports a
                    // bad, expired or blocked code.
                    var error = ExtractLoginError(auth); if (error == 5) throw new InvalidOperationException(T("تعداد تلاش‌های موفق تأیید دوعاملی بیش از حد مجاز است.", "The number of successful two-factor authentication attempts exceeded the limit."));
                    if (error == 2 || ExtractAuthCookie(auth) == null) throw new InvalidOperationException(T("کد احراز هویت نادرست، منقضی یا بلوکه شده است.", "The authentication code is incorrect, expired or blocked."));
                    ConnectCookie(ExtractAuthCookie(auth));
                } else if (smsMode) {
                    // Sends two login requests. The first must return login mode 4 with no cookie
                    // and yields ExistingPassword; the second must return mode 7 for the SMS to
                    // count as sent.
                    await Task.Run(() => {
                        var login = Login("action=login&password2=" + Uri.EscapeDataString(SmsAccountName),
                            "domain=" + Uri.EscapeDataString(LoginDomain), "action=sendsms", "newAccount=0", "userid=" + Uri.EscapeDataString(SmsAccountName), "lop=0", "ip=N/A", "phoneindex=0", "reason=" + Uri.EscapeDataString(identifier));
                        ExistingPassword = ExtractPassword(login); storedPassword = ExistingPassword.ToSecureString();
                        if (ExtractAuthCookie(login) != null || ExtractLoginMode(login) != 4) throw new InvalidOperationException(T("شماره همراه در سرور یافت نشد یا پشتیبانی ورود پیامکی در سرور فعال نیست.", "The mobile number was not found on the server, or SMS sign-in is unavailable."));
                        login = Login("action=login", "domain=" + Uri.EscapeDataString(LoginDomain), "action=authcookie", "username=" + Uri.EscapeDataString(SmsAccountName), "password=" + Uri.EscapeDataString(ExistingPassword), "newAccount=0", "userid=" + Uri.EscapeDataString(SmsAccountName), "lop=0", "ip=N/A", "reason=" + Uri.EscapeDataString(identifier));
                        if (ExtractLoginMode(login) != 7) throw new InvalidOperationException(T("ارسال کد تأیید پیامکی انجام نشد. شماره همراه یا وضعیت حساب را بررسی کنید.", "The SMS verification code could not be sent. Check the mobile number and account status."));
                    });
                    // Moves to SMS-code entry; the button is enabled early because
                    // UpdateLoginState runs before the finally block.
                    authStage = 1; primaryButton.IsEnabled = true; UpdateLoginState();
                } else {
                    await PasswordLogin(identifier, password, token);
                }
                // Runs only on paths that neither threw nor returned; a non-empty ExistingPassword
                // is cleared and storedPassword is set from the typed password.
                if (ExistingPassword?.Length > 0) { ExistingPassword = ""; storedPassword.Dispose(); storedPassword = password.ToSecureString(); }
            } catch (AggregateException ex) { Error((ex.InnerException ?? ex).Message); }
            catch (Exception ex) { Error(ex.Message); }
            finally { busy = false; primaryButton.IsEnabled = true; }
        }
        /// <summary>
        /// Runs entirely on the thread pool and reaches the UI only through Dispatcher.Invoke. At
        /// stage 0 it posts the credentials and either connects with a returned cookie, moves to
        /// stage 2 on login mode 4, or throws. At any other stage it posts the verification code
        /// instead.
        /// </summary>
        private Task PasswordLogin(string identifier, string password, string verificationCode) {
            return Task.Run(delegate {
                if (authStage == 0) {
                                        if (password.Length == 0) throw new InvalidOperationException("رمز عبور را وارد کنید.");
                    // cookies is replaced with an empty container before the login post.
                    cookies = new System.Net.CookieContainer();
                    // Only an 11-digit number starting with 09 counts as a mobile number:
                    // "09123456789" uses mobile-totp, while "12345" uses personnel-totp when
                    // personnel sign-in is allowed. Without it, mobile-totp is always chosen.
                    string authMethod = serverAllowsPersonnel && !System.Text.RegularExpressions.Regex.IsMatch(identifier, "^09[0-9]{9}$") ? "personnel-totp" : "mobile-totp";
                    string auth = Post("action=login&remotoauth=" + authMethod + "&username=" + Uri.EscapeDataString(identifier) + "&password=" + Uri.EscapeDataString(password));
                    string cookie = ExtractAuthCookie(auth);
                    if (cookie != null) {
                        Dispatcher.Invoke(() => ConnectCookie(cookie));
                        return;
                    }
                    if (ExtractLoginMode(auth) != 4) {
                        throw new InvalidOperationException(serverAllowsPersonnel ? "شماره همراه، کد پرسنلی یا رمز عبور صحیح نیست." : "شماره همراه یا رمز عبور صحیح نیست، یا احراز هویت این حساب فعال نشده است.");
                    }
                    // Back on the UI thread, the token box is cleared and the form moves to
                    // second-factor entry.
                    Dispatcher.Invoke(delegate { tokenBox.Clear(); authStage = 2; UpdateLoginState(); });
                    return;
                }
                // This branch posts tokenlogin without the domain prefix and connects on a
                // returned cookie, or throws if none comes back.
                if (verificationCode.Length == 0) throw new InvalidOperationException("کد دوعاملی را وارد کنید.");
                string verified = Post("action=tokenlogin&token=" + Uri.EscapeDataString(verificationCode));
                string finalCookie = ExtractAuthCookie(verified);
                if (finalCookie == null) throw new InvalidOperationException("کد دوعاملی پذیرفته نشد یا منقضی شده است.");
                Dispatcher.Invoke(() => ConnectCookie(finalCookie));
            });
        }
    }
}
