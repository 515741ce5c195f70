/*
 * Builds the main window's reusable controls, such as dropdown buttons, cards, navigation and
 * action buttons and message dialogs, and holds the account and action logic behind them.
 * Capability checks read flags from client.userinfo and fall back to subscription state; direct
 * desktop and the service actions are gated by them. Direct desktop creates a PortMappingSession
 * to port 3389 of a node. It reuses a loopback mapping only when a probe gets a reply, and records
 * new sessions in activeMappings, which Logout empties through StopAllMappings. Service toggling
 * checks updateRequired first, then takes one of its three paths and refreshes the action buttons
 * afterwards.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace MeshCentralRouter
{
    internal sealed partial class NativeMainWindow : Window
    {
        /// <summary>
        /// Builds a button styled as a dropdown that shows current and a chevron; clicking it opens
        /// a menu of options, and picking entry i calls selected(i). The button's own text is not
        /// changed by a pick, so the caller has to rebuild or update it.
        /// </summary>
        private Button DropDownSetting(string current, string[] options, Action<int> selected)
        {
            // The grid stays left-to-right, so the order is set by columns instead: in Persian
            // layout the chevron takes the left 28-pixel column and the text the right one,
            // otherwise the reverse.
            Grid content = new Grid { FlowDirection = FlowDirection.LeftToRight };
            TextBlock value = new TextBlock { Text = current, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = persian ? HorizontalAlignment.Right : HorizontalAlignment.Left, TextAlignment = persian ? TextAlignment.Right : TextAlignment.Left, FlowDirection = persian ? FlowDirection.RightToLeft : FlowDirection.LeftToRight };
            TextBlock chevron = new TextBlock { Text = "\uE70D", FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = 12, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
            if (persian)
            {
                content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(28) });
                content.ColumnDefinitions.Add(new ColumnDefinition());
                Grid.SetColumn(chevron, 0); Grid.SetColumn(value, 1);
                value.Margin = new Thickness(0, 0, 6, 0);
            }
            else
            {
                content.ColumnDefinitions.Add(new ColumnDefinition());
                content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(28) });
                Grid.SetColumn(value, 0); Grid.SetColumn(chevron, 1);
                value.Margin = new Thickness(6, 0, 0, 0);
            }
            content.Children.Add(value);
            content.Children.Add(chevron);
            Button button = new Button
            {
                Content = content, Width = 270, Height = 35, FlowDirection = FlowDirection.LeftToRight,
                HorizontalAlignment = HorizontalAlignment.Left,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                VerticalContentAlignment = VerticalAlignment.Center,
                Padding = new Thickness(5, 0, 5, 0), Background = SurfaceBrush(), Foreground = Brush("#19334F"), BorderBrush = Brush("#91B4D6"), Cursor = Cursors.Hand,
            };
            ApplyStableButtonTemplate(button);
            ContextMenu menu = new ContextMenu { FlowDirection = persian ? FlowDirection.RightToLeft : FlowDirection.LeftToRight, MinWidth = 270, FontFamily = NativeProgram.Vazir };
            for (int i = 0; i < options.Length; i++)
            {
                // A C# for loop shares one variable across iterations, so each handler captures
                // this copy; without it every item would report the final value of i.
                int index = i;
                MenuItem item = new MenuItem { Header = options[i], Height = 29 };
                // A null selected leaves the items clickable but doing nothing.
                item.Click += delegate { if (selected != null) selected(index); };
                menu.Items.Add(item);
            }
            button.ContextMenu = menu;
            // Left click opens the same menu under the button; because it is also the ContextMenu,
            // right click opens it too.
            button.Click += delegate { menu.PlacementTarget = button; menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom; menu.IsOpen = true; };
            return button;
        }

        /// <summary>
        /// Reuses SmallTextButton's styling, then replaces its empty text with a horizontal
        /// icon-plus-text stack.
        /// </summary>
        private Button IconTextButton(string glyph, string text)
        {
            StackPanel stack = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
            stack.Children.Add(AlmetiaUiAssets.Icon(glyph, 16, false)); stack.Children.Add(new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center });
            Button button = SmallTextButton("");
            button.Content = stack;
            return button;
        }

        /// <summary>
        /// Header cells are bold, stretched and centred; body cells are left aligned; both cut long
        /// text with an ellipsis.
        /// </summary>
        private TextBlock Cell(string text, bool header)
        {
            return new TextBlock { Text = text, Foreground = Brush("#19334F"), FontWeight = header ? FontWeights.Bold : FontWeights.Normal, FontSize = 11.5, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = header ? HorizontalAlignment.Stretch : HorizontalAlignment.Left, TextAlignment = header ? TextAlignment.Center : TextAlignment.Left, TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(5, 0, 5, 0) };
        }

        /// <summary>
        /// Selects the node's group first when its meshid is a known mesh, then refreshes the
        /// device list so the node is present before being selected. A null node is ignored; an
        /// unknown meshid leaves the group selection unchanged.
        /// </summary>
        private void SelectNode(NodeClass node)
        {
            if (node == null) return;
            MeshClass mesh;
            if (client != null && client.meshes != null && client.meshes.TryGetValue(node.meshid, out mesh)) groupBox.SelectedItem = mesh;
            RefreshNodes(); deviceBox.SelectedItem = node;
        }

        internal static Border Card()
        { return new Border { Background = SurfaceBrush(), BorderBrush = Brush("#BDD2E6"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(14), Padding = new Thickness(18, 12, 18, 12) }; }

        internal static Grid CardTitle(string glyph, string text)
        {
            // Two columns: a fixed 34-pixel icon column and a label column that takes the rest and
            // wraps.
            Grid grid = new Grid { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 0, 6) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(34) });
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.Children.Add(AlmetiaUiAssets.Icon(glyph, 25, false));
            TextBlock label = new TextBlock { Text = text, Foreground = Brush("#19334F"), FontSize = 18, FontWeight = FontWeights.Bold, VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(7, 0, 0, 0) };
            Grid.SetColumn(label, 1); grid.Children.Add(label);
            return grid;
        }

        private static void StyleHeaderButton(Button button)
        {
            button.Width = 44; button.Height = 44; button.Margin = new Thickness(0, 0, 8, 0); button.BorderThickness = new Thickness(1);
            button.BorderBrush = Brush("#C2D7EA"); button.Background = SurfaceBrush();
        }

        private Button NavButton(string glyph, string text, bool active, RoutedEventHandler click)
        {
            // The active flag switches the border, background and text colours; the layout stays
            // the same.
            Button button = new Button { Height = 58, Margin = new Thickness(5), Cursor = Cursors.Hand, BorderThickness = new Thickness(1), BorderBrush = active ? Brush("#7542B8") : Brush("#C2D7EA"), Background = active ? Brush("#F7F3FF") : SurfaceBrush(), Foreground = active ? Brush("#6332A9") : Brush("#24496D") };
            ApplyStableButtonTemplate(button);
            StackPanel stack = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
            stack.Children.Add(AlmetiaUiAssets.Icon(glyph, 18, false)); stack.Children.Add(new TextBlock { Text = text, FontWeight = FontWeights.Bold, FontSize = 13 });
            button.Content = stack; button.Click += click;
            return button;
        }

        private Button ThemeButton(RoutedEventHandler click)
        {
            // The glyph and label follow the current DarkMode value, so the button must be rebuilt
            // after ToggleTheme to show the other choice.
            Button button = IconButton(DarkMode ? "\uE706" : "\uE708", DarkMode ? T("فعال\u200Cکردن حالت روشن", "Use Light Theme") : T("فعال\u200Cکردن حالت تیره", "Use Dark Theme"), click);
            button.Width = 40; button.Height = 40; button.Background = SurfaceBrush(); button.BorderBrush = Brush("#C2D7EA"); button.BorderThickness = new Thickness(1);
            return button;
        }

        /// <summary>
        /// Flips DarkMode and stores it in the current user's registry as "dark" or "light". A
        /// failed write is ignored, so the theme still changes for this run but is not remembered;
        /// rebuild then redraws the UI with the new brushes.
        /// </summary>
        private void ToggleTheme(Action rebuild)
        {
            DarkMode = !DarkMode;
            try { Microsoft.Win32.Registry.SetValue(@"HKEY_CURRENT_USER\SOFTWARE\Almetia\AlmetiaWin", "Theme", DarkMode ? "dark" : "light"); } catch { }
            Background = Brush("#F4F8FD");
            if (rebuild != null) rebuild();
        }

        private void DetachSharedControls()
        {
            // These controls outlive any one screen; a WPF element can have only one logical
            // parent, so each is taken out of its old layout before being placed in a new one.
            UIElement[] controls = new UIElement[] { mobileBox, passwordBox, tokenBox, inviteCodeBox, inviteDeviceCodeBox, inviteAccessCodeBox, firstNameBox, lastNameBox, registrationPasswordBox, registrationConfirmBox, firstNameLabel, lastNameLabel, registrationPasswordLabel, registrationConfirmLabel, title, hint, serverSummary, identifierLabel, passwordLabel, tokenLabel, status, primaryButton, alternateButton, inviteEntryButton, groupBox, installGroupBox, deviceBox, selectionStatus, remoteDeviceCodeBox, remoteAccessCodeBox };
            foreach (UIElement control in controls) Detach(control);
        }

        /// <summary>
        /// Handles three parent kinds: a Panel drops the child, a Decorator clears Child and a
        /// ContentControl clears Content, the last two only when they hold this exact control. A
        /// null control, no parent or any other parent type changes nothing.
        /// </summary>
        private static void Detach(UIElement control)
        {
            if (control == null) return;
            DependencyObject parent = LogicalTreeHelper.GetParent(control);
            Panel panel = parent as Panel; if (panel != null) { panel.Children.Remove(control); return; }
            Decorator decorator = parent as Decorator; if (decorator != null && decorator.Child == control) { decorator.Child = null; return; }
            ContentControl content = parent as ContentControl; if (content != null && content.Content == control) content.Content = null;
        }

        /// <summary>
        /// A null install selection leaves groupBox as it is.
        /// </summary>
        private void SelectInstallMesh() { if (installGroupBox.SelectedItem != null) groupBox.SelectedItem = installGroupBox.SelectedItem; }

        private bool HasCloudSubscription()
        {
            if (client == null || client.userinfo == null) return false;
            object siteAdmin;
            // A siteadmin value equal to 0xFFFFFFFF counts as subscribed before any subscription
            // flag is looked at.
            if (client.userinfo.TryGetValue("siteadmin", out siteAdmin) && Convert.ToUInt64(siteAdmin) == 0xFFFFFFFFUL) return true;
            object value;
            // When almetiaSubscriptionCanShare is present it decides the result, even if false,
            // and subscriptionActive is not consulted.
            if (client.userinfo.TryGetValue("almetiaSubscriptionCanShare", out value)) return Convert.ToBoolean(value);
            return client.userinfo.TryGetValue("subscriptionActive", out value) && Convert.ToBoolean(value);
        }

        private string DeploymentLabel()
        {
            // Any non-cloud setup gets the on-premises label; cloud users get one of two labels by
            // HasCloudSubscription.
            if (!useCloudServer) return T("کاربر سرور اختصاصی", "On-Premises User");
            return HasCloudSubscription() ? T("کاربر طرح اشتراک ابری", "Cloud Subscriber") : T("کاربر رایگان", "Free User");
        }

        /// <summary>
        /// Outside cloud mode every capability is allowed. In cloud mode, a userinfo entry named
        /// capability whose text parses as a bool decides the result, so "False" denies even a
        /// subscriber. A missing, null or unparsable entry falls back to HasCloudSubscription.
        /// </summary>
        private bool CanUse(string capability)
        {
            if (!useCloudServer) return true;
            object value; bool allowed;
            if (client != null && client.userinfo != null && client.userinfo.TryGetValue(capability, out value) && value != null && bool.TryParse(Convert.ToString(value), out allowed)) return allowed;
            return HasCloudSubscription();
        }

        /// <summary>
        /// Returns true only for a subscriptionExpired entry that parses to true; no client, a
        /// missing or null entry or an unparsable value all give false.
        /// </summary>
        private bool SubscriptionExpired()
        {
            if (client == null || client.userinfo == null) return false;
            object value; bool expired;
            if (client.userinfo.TryGetValue("subscriptionExpired", out value) && value != null && bool.TryParse(Convert.ToString(value), out expired)) return expired;
            return false;
        }

        private void OpenPortMappings(bool directDesktop)
        {
            // A required update blocks both paths before anything is opened.
            if (updateRequired) { ShowRequiredUpdateNotice(); return; }
            if (directDesktop) StartDirectDesktop();
            else ShowApplication("mapping");
        }

        /// <summary>
        /// A selection that is not a NodeClass becomes null, which the overload reports as no
        /// device chosen.
        /// </summary>
        private void StartDirectDesktop() { StartDirectDesktop(deviceBox.SelectedItem as NodeClass); }

        /// <summary>
        /// Order: capability check, update check, node check, scan of existing mappings, start and
        /// wait, record the session, then show the address. Each failing check shows a message and
        /// returns without touching activeMappings.
        /// </summary>
        private async void StartDirectDesktop(NodeClass requestedNode)
        {
            if (!CanUse("almetiaDirectDesktop"))
            { MessageBox.Show(this, T("ریموت مستقیم فقط برای کاربران طرح اشتراک ابری در دسترس است.", "Direct remote access is available for Cloud Subscription users."), Title, MessageBoxButton.OK, MessageBoxImage.Warning); return; }
            if (updateRequired) { ShowRequiredUpdateNotice(); return; }
            NodeClass node = requestedNode;
            if (node == null || (string.IsNullOrEmpty(node.rname) && string.IsNullOrEmpty(node.name))) { ShowAlignedMessage(Title, T("ابتدا یک دستگاه را انتخاب کنید.", "Please select a device first."), false); return; }
            // Cloud routes get 14000 ms and on-premises ones 5000 ms, used both to probe existing
            // mappings and, split in two, to wait for a new one.
            int timeout = useCloudServer ? 14000 : 5000;
            // Built before the scan so its RemoteHost can be compared; when a running mapping is
            // reused, this session is never started.
            PortMappingSession session = new PortMappingSession(client, node.nodeid, 3389, 3389, currentIdentifier, verifyingServerCertificate, GetGuidanceFlags(), true);
            PortMappingSession alreadyRunning = null;
            // A match needs the same node, remote host and port. A loopback match that answers the
            // probe is reused; one that does not is stopped and removed, and i-- keeps the entry
            // shifted into this index from being skipped. A match bound elsewhere ends the call
            // and stays running.
            for (int i = 0; i < activeMappings.Count; i++)
            {
                PortMappingSession existing = activeMappings[i];
                if (existing.NodeId == node.nodeid && existing.RemoteHost == session.RemoteHost && existing.RemotePort == session.RemotePort)
                {
                    if (IPAddress.IsLoopback(existing.BindAddress))
                    {
                        if (ProbeRemoteDesktop(existing.LocalPort, timeout)) { alreadyRunning = existing; break; }
                        existing.Stop();
                        activeMappings.RemoveAt(i--);
                        continue;
                    }
                    ShowAlignedMessage(Title, T("این دستگاه قبلاً از طریق نگاشت عمومی در دسترس قرار گرفته است. همان نگاشت فعال حفظ شد.", "This device is already available through an existing public mapping. The active mapping was preserved."), false);
                    return;
                }
            }
            if (alreadyRunning != null)
            {
                // Only the on-premises message repeats the local address; the cloud one just
                // points to the active route.
                if (!useCloudServer) { ShowAlignedMessage(Title, T("ریموت مستقیم قبلاً فعال و مسیر اتصال برقرار است. برای اتصال از طریق آدرس زیر استفاده کنید:\n127.0.0.1:" + alreadyRunning.LocalPort.ToString(CultureInfo.InvariantCulture), "Direct remote access is already active and the route is available. Use the following address:\n127.0.0.1:" + alreadyRunning.LocalPort.ToString(CultureInfo.InvariantCulture)), false); }
                else ShowAlignedMessage(Title, T("ریموت مستقیم قبلاً فعال و مسیر اتصال برقرار است. از همان تنظیمات فعال استفاده کنید و تا قطع شدن نشست، تغییری اعمال نشود.", "Direct remote access is already active and connected. Use the active route; disconnect later to change its settings."), false);
                return;
            }
            try
            {
                // On-premises sessions are marked PrepareOnly; cloud sessions are not. Both trust
                // the selected server.
                if (!useCloudServer) session.PrepareOnly = true;
                session.TrustSelectedServer = true;
                session.Start();
                // Worked example: cloud timeout 14000 probes for up to 3000 ms, then waits up to
                // 11000 ms; on-premises 5000 probes 3000 and waits 2000. Math.Max keeps the wait
                // at least 1000 ms.
                if (!ProbeRemoteDesktop(session.LocalPort, Math.Min(timeout, 3000))) await session.WaitForConnectionAsync(Math.Max(1000, timeout - 3000));
            }
            catch (Exception ex)
            {
                // A failure in Start or in the wait stops the session and never adds it; a blank
                // RouterFailureMessage falls back to the generic text.
                session.Stop();
                string detail = RouterFailureMessage(ex);
                ShowAlignedMessage(Title, string.IsNullOrWhiteSpace(detail) ? T("اتصال ریموت مستقیم برقرار نشد. اگر مدت زمان رمز منقضی شده باشد، دوباره تلاش کنید تا رمز جدید دریافت شود. اگر دستگاه آفلاین است، ابتدا آن را روشن کنید و سپس دوباره تلاش کنید.", "Direct remote access could not be established. If the temporary code has expired, try again to obtain a new one. If the device is offline, turn it on and try again.") : detail, false); return;
            }
            if (session != null) activeMappings.Add(session);
            string address = "127.0.0.1:" + session.LocalPort.ToString(CultureInfo.InvariantCulture);
            ShowAlignedMessage(T("ریموت مستقیم فعال شد", "Direct desktop is active"), T("از اپلیکیشن Microsoft Remote Desktop استفاده کنید:\n", "Use the Microsoft Remote Desktop client:\n") + address + T("\n\nنام کاربری و رمز ویندوز باید از خود دستگاه طبق سیاست امنیتی همان دستگاه استفاده شود. این مسیر شامل سطح Relay بدون دستکاری داده به گواهی سرور است.", "\n\nUse the Windows username and password on the device itself according to that device's security policy. This route includes a Relay level that must not decrypt data with the server's certificate."), false);
            // The mapping is already recorded and announced, so a failing status update is
            // ignored.
            try { UpdateStatus(T("ریموت مستقیم فعال شد؛ اتصال RDP را از روی ", "Direct desktop active; RDP can connect on ") + address); } catch { }
        }

        /// <summary>
        /// CloseAfter is scheduled before ShowDialog because ShowDialog blocks until the dialog
        /// closes.
        /// </summary>
        private void ShowAlignedMessage(string caption, string message, bool warning = true, bool autoClose = false) { Window dialog = CreateAlignedMessage(caption, message, warning); if (autoClose) CloseAfter(dialog, AlignedMessageAutoClose); dialog.ShowDialog(); }
        private Window CreateAlignedMessage(string caption, string message, bool warning)
        {
            // Until this window is loaded the dialog has no owner and centres on the screen;
            // afterwards it is owned and centred on this window. Width is fixed at 510, and the
            // height fits the content with a minimum of 230.
            Window dialog = new Window { Title = caption, Width = 510, SizeToContent = SizeToContent.Height, MinHeight = 230, WindowStartupLocation = IsLoaded ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen, ResizeMode = ResizeMode.NoResize, Background = Brush("#F4F8FD"), FontFamily = NativeProgram.Vazir, FlowDirection = persian ? FlowDirection.RightToLeft : FlowDirection.LeftToRight };
            if (IsLoaded) dialog.Owner = this;
            Border frame = Card(); frame.Margin = new Thickness(22);
            StackPanel stack = new StackPanel(); frame.Child = stack;
            StackPanel heading = new StackPanel { Orientation = Orientation.Horizontal };
            heading.Children.Add(AlmetiaUiAssets.Icon(warning ? "\uE7BA" : "\uE946", 27, false));
            heading.Children.Add(new TextBlock { Text = caption, FontSize = 18, FontWeight = FontWeights.Bold, Foreground = Brush("#19334F"), VerticalAlignment = VerticalAlignment.Center });
            stack.Children.Add(heading);
            stack.Children.Add(new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Left, FlowDirection = persian ? FlowDirection.RightToLeft : FlowDirection.LeftToRight, Foreground = Brush("#3A5A78"), FontSize = 12.5, LineHeight = 22, Margin = new Thickness(0, 14, 0, 17) });
            // The OK button sits on the far edge for the reading direction: left in Persian
            // layout, right otherwise.
            Button close = PrimaryButton(T("تأیید", "OK"), Brush("#169BEA"));
            close.Width = 110; close.HorizontalAlignment = persian ? HorizontalAlignment.Left : HorizontalAlignment.Right;
            close.Click += delegate { dialog.Close(); };
            stack.Children.Add(close);
            dialog.Content = frame; return dialog;
        }

        /// <summary>
        /// Returns true only when a loopback connection to localPort completes within timeout, the
        /// fixed request is written, and one Read returns exactly four bytes starting with 3 then
        /// 0. Any exception, such as a refused connection or a read timeout, gives false. It blocks
        /// the calling thread for up to timeout at the connect and again at the read.
        /// </summary>
        private static bool ProbeRemoteDesktop(int localPort, int timeout)
        {
            try
            {
                using (TcpClient probe = new TcpClient())
                {
                    IAsyncResult result = probe.BeginConnect(IPAddress.Loopback, localPort, null, null);
                    // WaitOne is false when connecting took too long; Connected is false when the
                    // attempt finished but failed.
                    if (!result.AsyncWaitHandle.WaitOne(timeout) || !probe.Connected) return false;
                    probe.EndConnect(result); probe.ReceiveTimeout = timeout; probe.SendTimeout = timeout;
                    // The request is sent as is; only the first two bytes of the reply are
                    // checked.
                    byte[] packet = { 3, 0, 0, 19, 14, 224, 0, 0, 0, 0, 0, 1, 0, 8, 0, 3, 0, 0, 0 };
                    NetworkStream stream = probe.GetStream();
                    stream.Write(packet, 0, packet.Length);
                    byte[] response = new byte[4];
                    int read = stream.Read(response, 0, response.Length);
                    return read == 4 && response[0] == 3 && response[1] == 0;
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// The title, text and button label depend on SubscriptionExpired; the single button opens
        /// a fixed web page through the shell, and the dialog is modal.
        /// </summary>
        private void ShowUpgrade()
        {
            bool expired = SubscriptionExpired();
            Window dialog = new Window
            {
                Title = T("طرح اشتراک ابری", "Cloud Subscription"), Width = 500, Height = 350, Owner = this,
                WindowStartupLocation = WindowStartupLocation.CenterOwner, ResizeMode = ResizeMode.NoResize,
                Background = Brush("#F4F8FD"), FontFamily = NativeProgram.Vazir, FlowDirection = persian ? FlowDirection.RightToLeft : FlowDirection.LeftToRight
            };
            Border frame = Card(); frame.Margin = new Thickness(28);
            StackPanel stack = new StackPanel { VerticalAlignment = VerticalAlignment.Center }; frame.Child = stack;
            stack.Children.Add(AlmetiaUiAssets.Icon("\uE72E", 42, false));
            stack.Children.Add(new TextBlock { Text = expired ? T("اشتراک ابری شما منقضی شده است", "Your Cloud Subscription Has Expired") : T("ویژه کاربران طرح اشتراک ابری", "Available with Cloud Subscription"), Foreground = Brush("#19334F"), FontSize = 21, FontWeight = FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Center });
            stack.Children.Add(new TextBlock { Text = expired ? T("گروه\u200Cها و اطلاعات شما حفظ شده\u200Cاند، اما تا زمان تمدید امکان ایجاد اتصال یا مدیریت اشتراک وجود ندارد.", "Your groups and data are preserved, but connections and subscription management remain disabled until renewal.") : T("ریموت مستقیم و نگاشت امن پورت با فعال\u200Cسازی طرح اشتراک ابری در دسترس قرار می\u200Cگیرد.", "Direct remote access and secure port mapping are available with a Cloud Subscription."), Foreground = Brush("#6E8298"), FontSize = 12.5, TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(10, 8, 10, 18) });
            Button open = new Button { Content = expired ? T("تمدید اشتراک", "Renew Subscription") : T("مشاهده و ارتقای اشتراک", "View Subscription Plans"), Height = 41, VerticalContentAlignment = VerticalAlignment.Center, Background = Brush("#169BEA"), Foreground = Brushes.White, BorderThickness = new Thickness(0), FontWeight = FontWeights.Bold, Cursor = Cursors.Hand };
            open.Click += delegate { System.Diagnostics.Process.Start("https://portal.example/auth.html"); };
            stack.Children.Add(open);
            dialog.Content = frame; dialog.ShowDialog();
        }

        /// <summary>
        /// Tries realname, displayName, then displayname from userinfo, taking the first non-blank
        /// one trimmed; then registeredDisplayName, then client.username, then a fixed default.
        /// </summary>
        private string LoggedDisplayName()
        {
            if (client != null && client.userinfo != null) foreach (string key in new string[] { "realname", "displayName", "displayname" })
                {
                    object value;
                    if (client.userinfo.TryGetValue(key, out value) && value != null && !string.IsNullOrWhiteSpace(Convert.ToString(value))) { return Convert.ToString(value).Trim(); }
                }
            if (!string.IsNullOrWhiteSpace(registeredDisplayName)) return registeredDisplayName.Trim();
            if (client != null && !string.IsNullOrWhiteSpace(client.username)) return client.username.Trim();
            return T("کاربر ریموتو", "Almetia User");
        }

        /// <summary>
        /// Tries phone then mobile, returned untrimmed; then currentIdentifier; then fixed text
        /// saying no identifier is available.
        /// </summary>
        private string LoggedMobile()
        {
            if (client != null && client.userinfo != null) foreach (string key in new string[] { "phone", "mobile" })
                {
                    object value;
                    if (client.userinfo.TryGetValue(key, out value) && value != null && !string.IsNullOrWhiteSpace(Convert.ToString(value))) { return Convert.ToString(value); }
                }
            if (!string.IsNullOrWhiteSpace(currentIdentifier)) return currentIdentifier;
            return T("شناسه ورود ثبت نشده", "Login identifier not available");
        }

        private void Logout()
        {
            // Stops the timer and all mappings before disconnecting and clearing client, so
            // sessions are stopped while the client they were created with still exists; a failing
            // disconnect is ignored.
            ResetTemporarySessionOwnership();
            timer.Stop();
            StopAllMappings();
            if (client != null) { try { client.disconnect(); } catch { } }
            // smsMode goes back to serverAllowsSms and authStage to 0, so the next login starts
            // from the first step.
            client = null; cookies = null; populated = false; authStage = 0; smsMode = serverAllowsSms; currentIdentifier = string.Empty;
            registeredDisplayName = string.Empty;
            groupBox.ItemsSource = null; deviceBox.ItemsSource = null;
            mobileBox.Clear(); passwordBox.Clear(); tokenBox.Clear();
            firstNameBox.Clear(); lastNameBox.Clear(); registrationPasswordBox.Clear(); registrationConfirmBox.Clear();
            ShowLogin();
        }

        /// <summary>
        /// Iterates over a copy so each Stop cannot disturb the list being enumerated; a Stop that
        /// throws is skipped, and the list is cleared anyway.
        /// </summary>
        private void StopAllMappings()
        { foreach (PortMappingSession session in activeMappings.ToArray()) { try { session.Stop(); } catch { } } activeMappings.Clear(); }

        private bool TemporaryAgentIsRunning()
        {
            // A tracked process still running counts at once; if HasExited throws, the error is
            // ignored and the service check decides.
            try { if (temporaryAgentProcess != null && !temporaryAgentProcess.HasExited) return true; }
            catch { }
            return TemporarySupportServiceIsRunning();
        }

        /// <summary>
        /// Running and StartPending both count as running. A missing service
        /// (InvalidOperationException) or a Win32Exception from the query both report false.
        /// </summary>
        private static bool TemporarySupportServiceIsRunning()
        {
            try
            {
                using (System.ServiceProcess.ServiceController controller = new System.ServiceProcess.ServiceController("Almetia Temporary Support"))
                {
                    System.ServiceProcess.ServiceControllerStatus status = controller.Status;
                    return status == System.ServiceProcess.ServiceControllerStatus.Running || status == System.ServiceProcess.ServiceControllerStatus.StartPending;
                }
            }
            catch (InvalidOperationException) { return false; }
            catch (System.ComponentModel.Win32Exception) { return false; }
        }

        /// <summary>
        /// updateStatus false refreshes only the buttons and leaves the status texts as they are.
        /// The install button is hidden once the service is installed; the uninstall button is
        /// always visible but enabled only when installed.
        /// </summary>
        private void UpdateAgentActionButtons(bool updateStatus = true)
        {
            bool serviceInstalled = IsServiceInstalled();
            bool running = TemporaryAgentIsRunning();
            if (installActionButton != null)
            {
                installActionButton.Visibility = serviceInstalled ? Visibility.Collapsed : Visibility.Visible;
                // A button carrying the home install tag keeps its own content; any other install
                // button is redrawn with the standard look.
                if (!string.Equals(Convert.ToString(installActionButton.Tag), "home-almetia-install", StringComparison.Ordinal))
                    SetNativeActionButton(installActionButton, "\uE896", T("نصب سرویس ریموتو", "Install Almetia Service"), "normal");
            }
            // While the agent runs, the run button offers stopping in the warning style; otherwise
            // it offers running in the normal style.
            if (runActionButton != null) SetNativeActionButton(runActionButton, running ? "\uE71A" : "\uE768", running ? T("توقف ریموتو", "Stop Almetia") : T("اجرای ریموتو", "Run Almetia"), running ? "warning" : "normal");
            if (settingsUninstallButton != null) { settingsUninstallButton.Visibility = Visibility.Visible; settingsUninstallButton.IsEnabled = serviceInstalled; }
            if (!updateStatus) return;
            if (settingsServiceStatus != null) settingsServiceStatus.Text = serviceInstalled ? T("سرویس ریموتو روی این سیستم نصب است.", "The Almetia service is installed on this computer.") : T("سرویس ریموتو روی این سیستم نصب نیست.", "The Almetia service is not installed on this computer.");
            // Four cases: installed and running, installed only and running only all show green;
            // neither shows red.
            if (serviceInstalled && running) { selectionStatus.Text = T("●  سرویس ریموتو نصب است و برنامه در حال اجراست", "●  Almetia Service is installed and the app is running"); selectionStatus.Foreground = Brush("#1BAA68"); }
            else if (serviceInstalled) { selectionStatus.Text = T("●  سرویس ریموتو نصب است", "●  Almetia Service is installed"); selectionStatus.Foreground = Brush("#1BAA68"); }
            else if (running) { selectionStatus.Text = T("●  برنامه ریموتو در حال اجراست", "●  Almetia is running"); selectionStatus.Foreground = Brush("#1BAA68"); }
            else { selectionStatus.Text = T("●  سرویس ریموتو نصب نیست", "●  Almetia Service is not installed"); selectionStatus.Foreground = Brush("#D64B5D"); }
        }

        /// <summary>
        /// "danger" and "warning" each pick their own colour set; any other mode, including
        /// "normal", gets the blue default.
        /// </summary>
        private static void SetNativeActionButton(Button button, string glyph, string text, string mode)
        {
            StackPanel panel = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
            panel.Children.Add(AlmetiaUiAssets.Icon(glyph, 17, false));
            panel.Children.Add(new TextBlock { Text = text });
            button.Content = panel;
            if (mode == "danger") { button.Background = Brush("#FFF7F8"); button.Foreground = Brush("#C7354B"); button.BorderBrush = Brush("#E6A8B2"); }
            else if (mode == "warning") { button.Background = Brush("#FFFBF2"); button.Foreground = Brush("#A7680B"); button.BorderBrush = Brush("#EBC67D"); }
            else { button.Background = Brush("#F2F8FD"); button.Foreground = Brush("#185681"); button.BorderBrush = Brush("#91BCE0"); }
        }

        /// <summary>
        /// Has three paths. A running temporary agent (its process and the temporary support service)
        /// is stopped. A missing service is installed after a subscription check. An installed
        /// service is stopped only after authorization and a yes from the user.
        /// </summary>
        private async System.Threading.Tasks.Task ToggleInstalledService()
        {
            // A required update blocks all three paths.
            if (updateRequired) { ShowRequiredUpdateNotice(); return; }
            if (TemporaryAgentIsRunning())
            {
                try { await StopTemporaryAgentForServiceInstall(); }
                catch (Exception ex) { MessageBox.Show(this, ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Warning); }
                // Passes false so the buttons are refreshed while the status texts are left
                // unchanged.
                UpdateAgentActionButtons(false);
                UpdateHomeLocalServiceState();
                return;
            }
            if (!IsServiceInstalled())
            {
                // The explanation is shown before the subscription check, so the user sees it even
                // when that check then stops the install.
                ShowAlignedMessage(T("نصب سرویس ریموتو", "Install Almetia Service"), T("اگر سرویس ریموتو نصب نباشد، یک فرایند نصب پایدار و کاملاً خودکار آغاز می‌شود تا اتصال‌های دور این دستگاه و مسیرهای ریموتو مدیریت‌شده از این حساب فعال شوند. وقتی سرویس نصب باشد، لازم نیست این برنامه دائماً در پیش‌زمینه باز بماند.", "If the Almetia service is not installed, a fully automatic persistent installation will start so that remote access to this computer and managed Almetia connections from this account can become available. After installation, this application does not need to remain permanently in the foreground."), false);
                if (!await EnsureSubscriptionForLifecycle(true)) return;
                try { await InstallService(); }
                catch (Exception ex) { MessageBox.Show(this, ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Warning); }
                UpdateAgentActionButtons();
                UpdateHomeLocalServiceState();
                // When signed in, the sessionid cookie for GetHttpBase replaces
                // client.sessionCookie, and the old value is kept if none is found;
                // automaticServiceHostUpdated is cleared before PresetDevice runs.
                if (client != null && cookies != null) { client.sessionCookie = cookies.GetCookies(GetHttpBase())["sessionid"]?.Value ?? client.sessionCookie; automaticServiceHostUpdated = false; PresetDevice(); }
                return;
            }
            if (!await EnsureSubscriptionForLifecycle(true)) return;
            // The progress text is shown before authorization; if authorization fails,
            // UpdateAgentActionButtons rewrites the status text.
            selectionStatus.Text = T("در حال مجوزدهی و تأیید اشتراک اصل همین کاربر...", "Authorizing and confirming the subscription identity of this account..."); selectionStatus.Foreground = Brush("#169BEA");
            try { await ConfirmLocalModifierAuthorizationForSensitiveAction(); }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Warning); UpdateAgentActionButtons(); return; }
            UpdateAgentActionButtons();
            // Only an explicit Yes goes on; No or closing the box leaves the service as it is.
            if (MessageBox.Show(this, T("اتصال ریموتو متوقف شود؟", "Stop the Almetia connection?"), Title, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            // wasServiceRunning is cleared only when StartStopInstalledService returns without
            // throwing.
            try { StartStopInstalledService(); wasServiceRunning = false; }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Warning); }
            UpdateAgentActionButtons();
            UpdateHomeLocalServiceState();
        }

        private static void StopTemporarySupportService()
        {
            // Returns at once when the service is not running or starting, so no elevation prompt
            // is shown.
            if (!TemporarySupportServiceIsRunning()) return;
            // sc.exe is run through the shell with the runas verb, which raises an elevation
            // prompt; the call then blocks until sc.exe exits.
            System.Diagnostics.ProcessStartInfo info = new System.Diagnostics.ProcessStartInfo("sc.exe", "stop \"Almetia Temporary Support\"") { UseShellExecute = true, Verb = "runas", WorkingDirectory = Environment.SystemDirectory, WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden };
            using (System.Diagnostics.Process process = System.Diagnostics.Process.Start(info))
            {
                // A null process from Process.Start is treated as a failure to start.
                if (process == null) throw new InvalidOperationException("فرایند توقف اتصال موقت آغاز نشد.");
                process.WaitForExit();
                WriteServiceDiagnostic("Temporary support stop exit code=" + process.ExitCode);
                // A non-zero exit code counts as failure only if the service is still running
                // afterwards.
                if (process.ExitCode != 0 && TemporarySupportServiceIsRunning()) throw new InvalidOperationException("اتصال موقت ریموتو متوقف نشد.");
            }
            // Polls every 300 ms for up to 12 seconds for the service to leave Running or
            // StartPending; reaching the deadline returns without an error.
            DateTime deadline = DateTime.UtcNow.AddSeconds(12);
            while (DateTime.UtcNow < deadline && TemporarySupportServiceIsRunning()) System.Threading.Thread.Sleep(300);
        }

    }
}
