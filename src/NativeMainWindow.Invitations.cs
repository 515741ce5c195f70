/*
 * Builds the invitation-code dialogs and the port-mapping page of the main window, and holds the
 * request and reply matching they use to talk to the server. ShowCreateInvite takes a validity
 * period and sends a create-invite command through SendServerCommand. On an "OK" reply it passes
 * the response to ShowGeneratedInvite, which stores it in the active-invite fields and shows the
 * formatted code. RevokeActiveInvite reads those fields to remove the share and clears them on
 * success. SendServerCommand registers each callback under a fresh response id, and whichever of
 * OnServerCommand or a 12-second timer removes it first runs it on the dispatcher, so each
 * callback runs at most once.
 */
using System;
using System.Collections.Generic;
using System.ServiceProcess;
using System.Diagnostics;
using System.Drawing;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Web.Script.Serialization;
using MessageBox = System.Windows.MessageBox;
using WinApplication = System.Windows.Application;
using WinButton = System.Windows.Controls.Button;
using WinCursors = System.Windows.Input.Cursors;
using WinKeyEventArgs = System.Windows.Input.KeyEventArgs;
using WinKeyboard = System.Windows.Input.Keyboard;
using WinResizeMode = System.Windows.ResizeMode;
using WinTextBox = System.Windows.Controls.TextBox;
using WinTextOptions = System.Windows.Media.TextOptions;
using WinTextRenderingMode = System.Windows.Media.TextRenderingMode;
using WinTextHintingMode = System.Windows.Media.TextHintingMode;
using WinWindowStartupLocation = System.Windows.WindowStartupLocation;
using WinWindowState = System.Windows.WindowState;

namespace MeshCentralRouter
{
    internal sealed partial class NativeMainWindow : Window
    {
        private void ShowCreateInvite(NodeClass node)
        {
            // Only a node whose conn has bit 0 set may continue. A null node, or a value with that
            // bit clear such as conn = 2, shows the alert and no dialog opens.
            if (node == null || (node.conn & 1) == 0)
            {
                ShowAlignedMessage(T("کد دعوت", "Invitation Code"), T("برای ایجاد دعوت، دستگاه باید آنلاین باشد.", "The device must be online to create an invitation."), true);
                return;
            }
            // The dialog is owned by this window so it centers over it. Its flow direction follows
            // the persian flag, and ShowDialog at the end makes it modal.
            var dialog = new Window
            {
                Title = T("ایجاد کد دعوت", "Create Invitation Code"),
                Width = 620,
                Height = 545,
                Owner = this,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ResizeMode = ResizeMode.CanMinimize,
                Background = Brush("#F4F8FD"),
                FontFamily = NativeProgram.Vazir,
                FlowDirection = persian ? FlowDirection.RightToLeft : FlowDirection.LeftToRight,
                ShowInTaskbar = false
            };
            var card = Card();
            card.Margin = new Thickness(18);
            card.Padding = new Thickness(22, 18, 22, 18);
            var stack = new StackPanel();
            card.Child = stack;
            stack.Children.Add(new TextBlock { Text = T("ایجاد کد دعوت برای ", "Create an invitation for ") + node.name, FontSize = 20, FontWeight = FontWeights.Bold, Foreground = Brush("#19334F"), Margin = new Thickness(0, 0, 0, 15) });
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            var durationPanel = new StackPanel { Margin = new Thickness(0, 0, 6, 0) };
            durationPanel.Children.Add(LightLabel(T("مدت اعتبار", "Validity")));
            // The four items match by index the minute values in the click handler, so their order
            // must stay in step with durationValues; index 1, one hour, is the default.
            var duration = new ComboBox { Height = 39 };
            StyleLightCombo(duration);
            duration.Items.Add(T("۱۵ دقیقه", "15 minutes"));
            duration.Items.Add(T("یک ساعت", "One hour"));
            duration.Items.Add(T("۸ ساعت", "8 hours"));
            duration.Items.Add(T("۲۴ ساعت", "24 hours"));
            duration.SelectedIndex = 1;
            durationPanel.Children.Add(duration);
            var guestPanel = new StackPanel { Margin = new Thickness(6, 0, 0, 0) };
            guestPanel.Children.Add(LightLabel(T("تعداد مهمان", "Guests")));
            // Read-only and display only: the command built on click carries just the node id and
            // the expiry, not a guest count.
            var guests = new TextBox { Text = T("فقط یک دستگاه مهمان", "One guest device only"), Height = 39, IsReadOnly = true, VerticalContentAlignment = VerticalAlignment.Center };
            StyleInput(guests);
            guestPanel.Children.Add(guests);
            Grid.SetColumn(guestPanel, 1);
            grid.Children.Add(durationPanel);
            grid.Children.Add(guestPanel);
            stack.Children.Add(grid);
            stack.Children.Add(new TextBlock { Text = T("مجوزهای اتصال", "Connection Permissions"), FontSize = 13, FontWeight = FontWeights.Bold, Foreground = Brush("#19334F"), Margin = new Thickness(0, 16, 0, 8) });
            var permissions = new Grid();
            permissions.ColumnDefinitions.Add(new ColumnDefinition());
            permissions.ColumnDefinitions.Add(new ColumnDefinition());
            permissions.RowDefinitions.Add(new RowDefinition());
            permissions.RowDefinitions.Add(new RowDefinition());
            // All four checks are built with disabled = true, so the user cannot change them. None
            // of their values is read when the command is built.
            var remoteControlPermission = PermissionCheck(T("مشاهده و کنترل صفحه", "View and control screen"), T("اجازه کار با دسکتاپ مقصد", "Allow use of the remote desktop"), true, true);
            permissions.Children.Add(remoteControlPermission);
            var hostApprovalPermission = PermissionCheck(T("تأیید میزبان", "Host approval"), T("برای اولین اتصال الزامی است", "Required for the first connection"), true, true);
            Grid.SetColumn(hostApprovalPermission, 1);
            permissions.Children.Add(hostApprovalPermission);
            var clipboardPermission = PermissionCheck(T("کلیپ\u200Cبورد", "Clipboard"), T("به\u200Cصورت پیش\u200Cفرض غیرفعال", "Disabled by default"), false, true);
            Grid.SetRow(clipboardPermission, 1);
            permissions.Children.Add(clipboardPermission);
            var filePermission = PermissionCheck(T("انتقال فایل و ترمینال", "Files and terminal"), T("برای این دعوت غیرفعال است", "Disabled for this invitation"), false, true);
            Grid.SetRow(filePermission, 1);
            Grid.SetColumn(filePermission, 1);
            permissions.Children.Add(filePermission);
            stack.Children.Add(permissions);
            stack.Children.Add(Description(T("پس از اولین استفاده، کد به همان دستگاه مهمان مقید می\u200Cشود. اتصال مجدد تا پایان اعتبار فقط از همان دستگاه امکان\u200Cپذیر است.", "After first use, the code is bound to that guest device. Reconnection is allowed from that device until expiry.")));
            // Shows progress and error text for the request; it is added below the buttons, after
            // actionGrid.
            var createStatus = new TextBlock { TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap, FontSize = 11.5, MinHeight = 20, Margin = new Thickness(0, 10, 0, 0) };
            var actionGrid = new Grid { Margin = new Thickness(0, 8, 0, 0) };
            actionGrid.ColumnDefinitions.Add(new ColumnDefinition());
            actionGrid.ColumnDefinitions.Add(new ColumnDefinition());
            var create = PrimaryButton(T("ایجاد کد دعوت امن", "Create Secure Invitation"), Brush("#169BEA")); create.Height = 44; create.Margin = new Thickness(0, 0, 6, 0);
            var cancel = SmallTextButton(T("انصراف", "Cancel")); cancel.Height = 44; cancel.Margin = new Thickness(6, 0, 0, 0); cancel.Click += (s, e) => dialog.Close(); Grid.SetColumn(cancel, 1);
            actionGrid.Children.Add(create); actionGrid.Children.Add(cancel); stack.Children.Add(actionGrid);
            stack.Children.Add(createStatus);
            create.Click += delegate
            {
                // Disabling the button blocks a second request while one is pending; the callback
                // turns it back on whatever the result.
                create.IsEnabled = false;
                createStatus.Foreground = Brush("#157CA8");
                createStatus.Text = T("در حال ایجاد کد دعوت امن…", "Creating a secure invitation code…");
                // Maps the list index to minutes: 0 → 15, 1 → 60, 2 → 480 (8 hours), 3 → 1440 (24
                // hours).
                var durationValues = new int[] { 15, 60, 480, 1440 };
                int selected = duration.SelectedIndex;
                // SelectedIndex is -1 when nothing is selected; this and any out-of-range index
                // fall back to index 1, 60 minutes.
                if (selected < 0 || selected >= durationValues.Length) selected = 1;
                var command = new Dictionary<string, object>();
                command["action"] = "createAlmetiaInvite";
                command["nodeid"] = node.nodeid;
                command["expire"] = durationValues[selected];
                // waitForAgentResponse is false, so the first reply carrying this response id
                // completes the request. The callback runs on the dispatcher for a reply or a
                // timeout, and directly on this thread for "Not connected" or "Send failed".
                SendServerCommand(command, delegate(Dictionary<string, object> response)
                {
                    create.IsEnabled = true;
                    // A reply with no "result" key counts as the failure "Invalid response".
                    string result = response.ContainsKey("result") ? Convert.ToString(response["result"]) : "Invalid response";
                    if (result != "OK")
                    {
                        createStatus.Foreground = Brush("#C7354B");
                        // Four known results get their own localized text; any other, such as
                        // "Send failed" or "Invalid response", is appended after a generic prefix.
                        createStatus.Text = result == "Timeout" ? T("سرور به درخواست پاسخ نداد. سرویس سرور باید به\u200Cروزرسانی و سپس توسط مدیر آن ری\u200Cاستارت شود.", "The server did not respond. Its service must be updated and restarted by its administrator.")
                            : result == "Guest sharing disabled" ? T("اشتراک\u200Cگذاری مهمان در تنظیمات این سرور غیرفعال است.", "Guest sharing is disabled on this server.")
                            : result == "Access denied" ? T("حساب شما مجوز ایجاد دعوت برای این دستگاه را ندارد.", "Your account is not allowed to create an invitation for this device.")
                            : result == "Not connected" ? T("ارتباط برنامه با سرور قطع است. دوباره وارد شوید.", "The application is disconnected from the server. Sign in again.")
                            : T("کد دعوت ساخته نشد: ", "The invitation could not be created: ") + result;
                        return;
                    }
                    // The create dialog is closed before the result dialog opens, so only one
                    // modal dialog is shown at a time.
                    dialog.Close();
                    ShowGeneratedInvite(response);
                }, false);
            };
            dialog.Content = card;
            dialog.ShowDialog();
        }

        /// <summary>
        /// Returns a bordered card with the heading and description in the stretching column and a
        /// check box in the auto-sized column. value sets the initial check state and disabled =
        /// true makes the box non-interactive.
        /// </summary>
        private Border PermissionCheck(string heading, string description, bool value, bool disabled)
        {
            var border = new Border { Background = Brush("#F7FAFD"), BorderBrush = Brush("#D2E2F0"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10), Padding = new Thickness(11), Margin = new Thickness(5) };
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var textStack = new StackPanel();
            textStack.Children.Add(new TextBlock { Text = heading, FontSize = 11.5, FontWeight = FontWeights.Bold, Foreground = Brush("#19334F") });
            textStack.Children.Add(new TextBlock { Text = description, FontSize = 9.5, Foreground = Brush("#6E8298"), Margin = new Thickness(0, 2, 0, 0) });
            grid.Children.Add(textStack);
            var check = new CheckBox { IsChecked = value, IsEnabled = !disabled, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 8, 0) };
            // The handler is called directly with a new RoutedEventArgs, so whatever it applies
            // takes effect at creation rather than waiting for a later event.
            AlmetiaUiAssets.KeepCheckMarkLeftToRight(check, new RoutedEventArgs());
            Grid.SetColumn(check, 1);
            grid.Children.Add(check);
            border.Child = grid;
            return border;
        }

        private void SendServerCommand(Dictionary<string, object> command, Action<Dictionary<string, object>> completed, bool waitForAgentResponse = false)
        {
            // A connectionState other than 2, or no client, completes at once with "Not connected"
            // on the caller's thread; nothing is registered and no timer starts.
            if (client == null || client.connectionState != 2) { completed(new Dictionary<string, object> { { "result", "Not connected" } }); return; }
            // Format "N" gives 32 hex digits with no hyphens; a fresh id per request lets a reply
            // be matched to its callback.
            string responseId = Guid.NewGuid().ToString("N");
            // The id is written into the caller's own dictionary, so the serialized command
            // carries it.
            command["responseid"] = responseId;
            // The callback is registered before sending so a fast reply already finds it.
            // pendingAgentResponses marks requests for which a bare route acknowledgement must not
            // complete the callback.
            lock (pendingServerCommands) { pendingServerCommands[responseId] = completed; if (waitForAgentResponse) pendingAgentResponses.Add(responseId); }
            try { client.sendCommand(new JavaScriptSerializer().Serialize(command)); }
            catch { lock (pendingServerCommands) { pendingServerCommands.Remove(responseId); pendingAgentResponses.Remove(responseId); } completed(new Dictionary<string, object> { { "result", "Send failed" } }); return; }
            // After 12 seconds the continuation runs on a thread-pool thread, which is why the
            // callback is sent through the dispatcher.
            System.Threading.Tasks.Task.Delay(12000).ContinueWith(delegate(System.Threading.Tasks.Task task)
            {
                Action<Dictionary<string, object>> callback;
                // The lookup and removal happen under the same lock that OnServerCommand uses, so
                // only one of the two gets the callback. If a reply already took it, the timeout
                // does nothing.
                lock (pendingServerCommands) { if (!pendingServerCommands.TryGetValue(responseId, out callback)) return; pendingServerCommands.Remove(responseId); pendingAgentResponses.Remove(responseId); }
                this.Dispatcher.BeginInvoke(new Action(delegate { callback(new Dictionary<string, object> { { "result", "Timeout" } }); }));
            });
        }

        private void OnServerCommand(Dictionary<string, object> command)
        {
            // Messages without a non-null responseid are not replies to SendServerCommand and are
            // ignored.
            if (command == null || !command.TryGetValue("responseid", out object responseIdObject) || responseIdObject == null) return;
            // Convert.ToString makes the key textual so it matches the string id stored when the
            // command was sent.
            string responseId = Convert.ToString(responseIdObject);
            Action<Dictionary<string, object>> callback = null;
            lock (pendingServerCommands)
            {
                if (pendingServerCommands.TryGetValue(responseId, out callback))
                {
                    // For requests marked to wait, a successful route acknowledgement leaves the
                    // callback pending for a later reply or the timeout. Any other reply removes
                    // it.
                    if (pendingAgentResponses.Contains(responseId) && IsSuccessfulRouteAcknowledgement(command)) return;
                    pendingServerCommands.Remove(responseId); pendingAgentResponses.Remove(responseId);
                }
            }
            // The callback runs outside the lock through the dispatcher. Replies for ids already
            // removed, for example after a timeout, are dropped.
            if (callback != null) this.Dispatcher.BeginInvoke(new Action(delegate { callback(command); }));
        }

        /// <summary>
        /// True only for action "msg" and result "OK", both matched case-insensitively, with no
        /// "data" key. For example, {action:"MSG", result:"ok"} is true, but adding a "data" key
        /// makes it false.
        /// </summary>
        private static bool IsSuccessfulRouteAcknowledgement(Dictionary<string, object> command)
        {
            object action;
            object result;
            return command != null && command.TryGetValue("action", out action) && string.Equals(Convert.ToString(action), "msg", StringComparison.OrdinalIgnoreCase) && command.TryGetValue("result", out result) && string.Equals(Convert.ToString(result), "OK", StringComparison.OrdinalIgnoreCase) && !command.ContainsKey("data");
        }

        private void ShowGeneratedInvite(Dictionary<string, object> response)
        {
            // The reply must contain nodeid, publicid, inviteCode, expireTime and nodeName; the
            // dictionary indexer throws KeyNotFoundException for a missing key. These fields stay
            // set after this dialog closes and are what RevokeActiveInvite later reads.
            activeInviteNodeId = Convert.ToString(response["nodeid"]);
            activeInvitePublicId = Convert.ToString(response["publicid"]);
            activeInviteCode = FormatInviteCode(Convert.ToString(response["inviteCode"]));
            // expireTime is read as Unix milliseconds and converted to local time, which is later
            // shown as HH:mm.
            activeInviteExpires = DateTimeOffset.FromUnixTimeMilliseconds(Convert.ToInt64(response["expireTime"])).LocalDateTime;
            string nodeName = Convert.ToString(response["nodeName"]);
            var dialog = new Window
            {
                Title = T("کد دعوت ساخته شد", "Invitation Created"),
                Width = 610,
                Height = 470,
                Owner = this,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ResizeMode = ResizeMode.CanMinimize,
                Background = Brush("#F4F8FD"),
                FontFamily = NativeProgram.Vazir,
                FlowDirection = persian ? FlowDirection.RightToLeft : FlowDirection.LeftToRight,
                ShowInTaskbar = false
            };
            var card = Card(); card.Margin = new Thickness(20);
            var stack = new StackPanel(); card.Child = stack;
            stack.Children.Add(new TextBlock { Text = T("کد دعوت با موفقیت ساخته شد", "Invitation code created"), FontSize = 20, FontWeight = FontWeights.Bold, Foreground = Brush("#19334F"), Margin = new Thickness(0, 0, 0, 15) });
            var codeCard = new Border { Background = Brush("#F1F7FC"), BorderBrush = Brush("#91B4D6"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(12), Padding = new Thickness(16) };
            var codeStack = new StackPanel(); codeCard.Child = codeStack;
            codeStack.Children.Add(new TextBlock { Text = T("کد دعوت ", "Invitation code for ") + nodeName, Foreground = Brush("#6E8298"), HorizontalAlignment = HorizontalAlignment.Center, FontSize = 11 });
            // The code is forced left-to-right so its hyphenated digit groups keep their order in
            // the right-to-left layout.
            codeStack.Children.Add(new TextBlock { Text = activeInviteCode, FlowDirection = FlowDirection.LeftToRight, FontSize = 30, FontWeight = FontWeights.Bold, Foreground = Brush("#19334F"), HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 7, 0, 9) });
            // The clipboard gets the formatted code, hyphens included, and the button text changes
            // to confirm the copy.
            var copy = SmallTextButton(T("کپی کد", "Copy Code")); copy.Height = 38; copy.Width = 240; copy.HorizontalAlignment = HorizontalAlignment.Center; copy.Click += (s, e) => { System.Windows.Clipboard.SetText(activeInviteCode); copy.Content = T("کپی شد", "Copied"); }; codeStack.Children.Add(copy);
            stack.Children.Add(codeCard);
            stack.Children.Add(new TextBlock { Text = T("معتبر تا ساعت ", "Valid until ") + activeInviteExpires.ToString("HH:mm") + T(" · یک دستگاه مهمان · تأیید میزبان الزامی", " · one guest device · host approval required"), Foreground = Brush("#188D63"), Background = Brush("#EAF9F3"), Padding = new Thickness(12), Margin = new Thickness(0, 12, 0, 12), TextAlignment = TextAlignment.Center });
            stack.Children.Add(Description(T("پس از اولین استفاده، کد روی همان دستگاه مهمان قابل استفاده است و در دستگاه دیگری پذیرفته نمی\u200Cشود.", "After first use, the code works only on that guest device and is rejected elsewhere.")));
            var actions = new Grid { Margin = new Thickness(0, 10, 0, 0) }; actions.ColumnDefinitions.Add(new ColumnDefinition()); actions.ColumnDefinitions.Add(new ColumnDefinition());
            // Closing keeps the active invite fields and returns to the devices view; only
            // revoking clears them.
            var close = PrimaryButton(T("بستن", "Close"), Brush("#169BEA")); close.Height = 43; close.Margin = new Thickness(0, 0, 6, 0); close.Click += (s, e) => { dialog.Close(); ShowApplication("devices"); };
            // The dialog closes only when revoking succeeds. On failure RevokeActiveInvite shows a
            // message and the dialog stays open.
            var revoke = SmallTextButton(T("لغو دعوت", "Revoke Invitation")); revoke.Height = 43; revoke.Margin = new Thickness(6, 0, 0, 0); revoke.Foreground = Brush("#C7354B"); revoke.BorderBrush = Brush("#E8BBC3"); revoke.Click += (s, e) => RevokeActiveInvite(delegate { dialog.Close(); ShowApplication("devices"); }); Grid.SetColumn(revoke, 1);
            actions.Children.Add(close); actions.Children.Add(revoke); stack.Children.Add(actions);
            dialog.Content = card;
            dialog.ShowDialog();
        }

        private void RevokeActiveInvite(Action completed)
        {
            // With no active invite there is nothing to remove, so completed runs at once without
            // a server call.
            if (string.IsNullOrWhiteSpace(activeInviteNodeId) || string.IsNullOrWhiteSpace(activeInvitePublicId)) { if (completed != null) completed(); return; }
            var command = new Dictionary<string, object>();
            command["action"] = "removeDeviceShare";
            command["nodeid"] = activeInviteNodeId;
            command["publicid"] = activeInvitePublicId;
            // The local state is cleared and completed runs only when the server replies "OK"; a
            // timeout or a failure is shown and the invitation is kept.
            SendServerCommand(command, delegate(Dictionary<string, object> response)
            {
                string result = response.ContainsKey("result") ? Convert.ToString(response["result"]) : "Invalid response";
                if (result != "OK") { ShowAlignedMessage(T("لغو دعوت", "Revoke Invitation"), T("دعوت لغو نشد: ", "The invitation could not be revoked: ") + result, true); return; }
                // Clearing the fields means a later revoke skips the server call through the
                // blank-value check above.
                activeInviteNodeId = activeInvitePublicId = activeInviteCode = null; activeInviteExpires = DateTime.MinValue; if (completed != null) completed();
            }, false);
        }

        private static string FormatInviteCode(string value)
        {
            // After NormalizeDigits, every character other than 0 to 9 is removed, so spaces and
            // hyphens in the input are dropped.
            string digits = System.Text.RegularExpressions.Regex.Replace(NormalizeDigits(value), "[^0-9]", "");
            // At most nine digits are kept; any extra digits are cut off.
            if (digits.Length > 9) digits = digits.Substring(0, 9);
            var builder = new System.Text.StringBuilder();
            // A hyphen is added before every third digit after the first. For example, a
            // normalized "12 34 56 789 0" gives "1234567890", is cut to "123456789" and becomes
            // "123-456-789". "12345" becomes "123-45", and an input with no digits gives an empty
            // string.
            for (int i = 0; i < digits.Length; i++) { if (i > 0 && i % 3 == 0) builder.Append('-'); builder.Append(digits[i]); }
            return builder.ToString();
        }

        private UIElement BuildMappingPage()
        {
            // Without the canUsePortMapping permission, an upgrade card is returned in place of
            // the mapping view.
            if (!CanUse("canUsePortMapping"))
            {
                var page = PageRoot(T("نگاشت پورت", "Port Mapping"), T("دسترسی امن به سرویس\u200Cهای داخلی دستگاه\u200Cهای شما از طریق اینترنت", "Secure access to internal services through the Internet"));
                var card = Card();
                var stack = new StackPanel { HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Center };
                card.Child = stack;
                stack.Children.Add(AlmetiaUiAssets.Icon("\uE72E", 42, false));
                stack.Children.Add(new TextBlock { Text = T("این امکان در نسخه رایگان فعال نیست", "This feature is not available in the free version"), FontSize = 19, FontWeight = FontWeights.Bold, Foreground = Brush("#19334F"), HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 10, 0, 4) });
                stack.Children.Add(Description(T("با ارتقا به طرح اشتراک ابری می\u200Cتوانید RDP، SQL، Web و SSH را به\u200Cصورت امن منتشر و مدیریت کنید.", "Upgrade to securely publish and manage RDP, SQL, Web and SSH services.")));
                var plans = PrimaryButton(T("مشاهده پلن\u200Cهای اشتراک", "View Subscription Plans"), Brush("#7542E8"));
                plans.Width = 280; plans.HorizontalAlignment = HorizontalAlignment.Center; plans.Margin = new Thickness(0, 16, 0, 0);
                plans.Click += (s, e) => Process.Start("https://vendor.example/auth.html");
                stack.Children.Add(plans);
                page.Children.Add(card);
                return page;
            }
            // Otherwise the mapping view is built on the shared client and activeMappings. Its
            // callback returns to the home view, and the final false, persian and useCloudServer
            // are passed through unchanged.
            return new PortMappingWindow(client, controlUri, activeMappings, false, delegate { ShowApplication("home"); }, persian, useCloudServer);
        }
    }
}
