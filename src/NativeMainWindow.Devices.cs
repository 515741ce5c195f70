/*
 * Builds the device parts of the main window: the home page's connection cards, the one-time
 * access countdown and redeem flow, a session picker dialog, and the filterable device list.
 * EnsureHomeConnectMode asks the client for service info and may probe the returned route over
 * TCP. It then fetches interactive sessions and rebuilds the home connection panel on the UI
 * thread. RedeemDeviceAccess posts the typed codes, lets the user pick among several returned
 * sessions through ParseRemoteSessionChoices and ShowRemoteSessionSelection, then opens the guest
 * connection. The devices page copies client.nodes under a lock and rebuilds every row whenever
 * the search text or a filter changes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace MeshCentralRouter {
    internal sealed partial class NativeMainWindow : Window {
        /// <summary>
        /// Builds a button that shows the product icon followed by the localized install label. The
        /// inner panel is forced left-to-right, so the icon stays before the text in the Persian
        /// layout. ApplyStableButtonTemplate runs after Content is set.
        /// </summary>
        private Button AlmetiaInstallButton() {
            var button = new Button { Height = 46, Background = Brush("#F2F8FD"), Foreground = Brush("#185681"), BorderBrush = Brush("#91BCE0"), BorderThickness = new Thickness(1), Cursor = Cursors.Hand, HorizontalContentAlignment = HorizontalAlignment.Center, Tag = "home-almetia-install" };
            var panel = new StackPanel {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Center,
                FlowDirection = FlowDirection.LeftToRight
            };
            panel.Children.Add(new Image { Source = NativeProgram.ProductIcon(), Width = 26, Height = 26, Stretch = Stretch.Uniform, Margin = new Thickness(0, 0, 8, 0) });
            panel.Children.Add(new TextBlock { Text = T("نصب سرویس ریموتو", "Install Almetia Service"), FontWeight = FontWeights.Bold, FontSize = 12.5, VerticalAlignment = VerticalAlignment.Center, FontFamily = NativeProgram.Vazir });
            button.Content = panel;
            ApplyStableButtonTemplate(button);
            return button;
        }
        /// <summary>
        /// Chooses which connection cards the home page offers for client.currentNode and returns
        /// quietly when there is no node. An exception from the first request is not caught here;
        /// it reaches the caller and leaves the panel as it was.
        /// </summary>
        private async System.Threading.Tasks.Task EnsureHomeConnectMode() {
            if (client == null || client.currentNode == null) return;
            // A null OS description becomes empty, so the IndexOf checks below never see null.
            string os = client.currentNode.osdesc ?? "";
            var info = await client.RequestAsync("getremotessinfo", new Dictionary<string, object>(), 8000);
            // A missing key counts as false. Convert.ToBoolean accepts a bool or a "true"/"false"
            // string.
            bool installed = info.ContainsKey("installed") && Convert.ToBoolean(info["installed"]);
            bool online = info.ContainsKey("online") && Convert.ToBoolean(info["online"]);

            // Current AlmetiaSvc services may remain installed but temporarily
            // marked offline while the app talks to an older server. If a
            // device route exists, probe it once before optimistically moving
            // users to the non-elevated route.
            if (installed && !online) {
                try {
                    // The route request gets a longer 12-second timeout than the info request's 8
                    // seconds.
                    var route = await client.RequestAsync("getremotessroute", new Dictionary<string, object>(), 12000);
                    string host = route.ContainsKey("host") ? Convert.ToString(route["host"]) : "";
                    int port = route.ContainsKey("port") ? Convert.ToInt32(route["port"]) : 0;
                    string route64 = route.ContainsKey("route") ? Convert.ToString(route["route"]) : "";
                    // The probe runs only with a host, a port from 1 to 65535 and a route;
                    // otherwise online stays false.
                    if (!string.IsNullOrWhiteSpace(host) && port > 0 && port <= 65535 && !string.IsNullOrWhiteSpace(route64)) {
                        var tcp = new System.Net.Sockets.TcpClient();
                        // WaitOne blocks the current thread for up to 3.5 seconds, which bounds
                        // the connect attempt; a late or failed connect skips the probe.
                        var pending = tcp.BeginConnect(host, port, null, null);
                        if (pending.AsyncWaitHandle.WaitOne(3500, false) && tcp.Connected) {
                            tcp.EndConnect(pending);
                            using (var networkStream = tcp.GetStream()) {
                                // The probe is one JSON object that carries route64, serialized
                                // and ended with a newline so the listener can read it as a single
                                // line.
                                var probe = System.Text.Encoding.UTF8.GetBytes(new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(new Dictionary<string, object> {
                                    { "type", "almetia-connect" },
                                    { "protocol", 1 },
                                    { "route", route64 },
                                    { "client", "native" },
                                    { "service", "native-service-control-probe" },
                                    { "support", "native" }
                                }) + "\n");
                                networkStream.Write(probe, 0, probe.Length);
                                networkStream.Flush();
                                var reply = new List<byte>();
                                // With a 5-second ReadTimeout, a silent listener makes Read throw;
                                // the catch below treats that as the end of the reply.
                                networkStream.ReadTimeout = 5000;
                                var buffer = new byte[512];
                                // The size check runs before each read, so the reply can pass 4096
                                // bytes by less than one buffer: at 4000 bytes, a full 512-byte
                                // read gives 4512 and the loop then stops.
                                while (reply.Count < 4096) {
                                    int count;
                                    try { count = networkStream.Read(buffer, 0, buffer.Length); }
                                    catch { break; }
                                    if (count <= 0) break;
                                    // Reading stops at the first CR or LF, and bytes after it are
                                    // dropped. Setting count to -1 tells the outer loop to stop as
                                    // well.
                                    for (int i = 0; i < count; i++) { if (buffer[i] == 10 || buffer[i] == 13) { count = -1; break; } reply.Add(buffer[i]); }
                                    if (count == -1) break;
                                }
                                // Any reply naming a rejection proves a AlmetiaSvc listener
                                // answered on the route, so the device counts as online even
                                // though the server says it is not. Silence, a timeout or other
                                // text leaves online false.
                                if (System.Text.Encoding.UTF8.GetString(reply.ToArray()).IndexOf("almetia-connect-rejected", StringComparison.OrdinalIgnoreCase) >= 0) {
                                    online = true;
                                }
                            }
                        }
                        // The socket is closed whether or not the connect finished within the
                        // wait.
                        tcp.Close();
                    }
                }
                catch { }
            }
            // The IP card needs embedded-console rights and an OS description containing neither
            // "windows" nor " win", case-insensitively. For example, "Linux" shows it and
            // "Microsoft Windows" hides it.
            bool showIp = client.canUseEmbeddedConsole && os.IndexOf("windows", StringComparison.OrdinalIgnoreCase) < 0 && os.IndexOf(" win", StringComparison.OrdinalIgnoreCase) < 0;
            // Sessions are fetched only for an installed, online service. Otherwise the list is
            // empty, so hasAlmetiaSession is false.
            var sessions = (installed && online) ? await RefreshHomeInteractiveSessions(client.currentNode) : new List<AlmetiaInteractiveSession>();
            bool hasAlmetiaSession = sessions.Exists(s => s.HasAlmetiaAgent);
            // An installed service is offered when a session has the Almetia agent. It is also
            // offered when the device looks offline, so the user can try once.
            bool showAlmetia = installed && (hasAlmetiaSession || !online);
            // The awaits above may finish after the user has left the home section or the node has
            // gone, so both are checked again before the panel is touched.
            Action apply = () => {
                if (client == null || client.currentNode == null || currentSection != "home") return;
                var panel = FindHomeConnectionPanel();
                if (panel == null) return;
                panel.Children.Clear();
                // The no-IP card is always added first, which keeps it at Children[0] for the
                // disable step below.
                panel.Children.Add(HomeConnectCard(
                    T("اتصال بدون IP", "Connect without IP Address"),
                    T("برای دستگاه\u200Cهایی که کنسول سنتی در دسترس نیست.", "For devices that cannot use a legacy console."),
                    T("اتصال بدون IP", "Connect without IP Address"),
                    "\uE8D8", Brush("#EAF6FB"), Brush("#169BEA"),
                    new RoutedEventHandler((_, __) => { remoteDeviceCodeBox.Text = client.currentNode.splitdevid ?? ""; ShowSection("remoteAssistance"); })));
                if (showIp) {
                    panel.Children.Add(HomeConnectCard(
                        T("اتصال سنتی با کنسول", "Legacy Console Connection"),
                        T("برای دستگاه\u200Cهای قدیمی یا سازگاری بیشتر.", "For older devices and broader compatibility."),
                        T("اتصال با IP", "Connect via IP Address"),
                        "\uE968", Brush("#EAF6FB"), Brush("#169BEA"),
                        new RoutedEventHandler((_, __) => OpenViewer(client.currentNode))));
                }
                // The description uses online as it stands after the probe, so a confirmed
                // listener gets the sign-in text and an unconfirmed one gets the try-once text.
                if (showAlmetia) {
                    panel.Children.Add(HomeConnectCard(
                        T("سرویس ریموتو ویندوز", "Almetia Windows Service"),
                        online
                            ? T("برای دسترس بودن حتی پیش از ورود کاربر. بدون فرستادن نام کاربر یا رمز ویندوز به سرور.", "Available before user sign-in. Windows and user credentials stay on the admin device.")
                            : T("سرور این دستگاه را به عنوان روشن گزارش نمی\u200Cکند. اگر سرویس ریموتو نصب است، برای تشخیص یک بار تلاش کنید.", "The server reports this device as offline. If the Almetia service is installed, try once to confirm whether it is reachable."),
                        T("اتصال سرویس ریموتو ویندوز", "Connect to Almetia Windows Service"),
                        "\uE704", Brush("#EAF6FB"), Brush("#169BEA"),
                        new RoutedEventHandler((_, __) => { StartAlmetiaServiceControl(client.currentNode); })));
                }
                panel.Children.Add(HomeConnectCard(
                    T("اتصال موقت با رمز", "Temporary Code Connection"),
                    T("با کد دستگاه و رمز یکبار\u200Cمصرف بدون ثبت بین\u200Cابزاری.", "Using a device ID and one-time code without inter-tool registration."),
                    T("ورود با کد دستگاه", "Enter Device ID"),
                    "\uE72E", Brush("#EAF6FB"), Brush("#169BEA"),
                    new RoutedEventHandler((_, __) => ShowSection("remoteAssistance"))));
                // With neither IP nor service card, the first card is disabled and only the
                // temporary-code card stays usable. A Windows device without the service ends up
                // this way.
                if (!showIp && !showAlmetia) panel.Children[0].IsEnabled = false;
                // The refresh task is discarded, so the panel rebuild does not wait for it.
                _ = RefreshHomeDeviceAccess(false);
            };
            // When called off the UI thread, the rebuild is queued with BeginInvoke rather than
            // run inline.
            if (Dispatcher.CheckAccess()) apply(); else Dispatcher.BeginInvoke(apply);
        }
        /// <summary>
        /// Returns an empty list for a null node or for any failed or timed-out request (5.5
        /// seconds), so callers can use the result without null checks.
        /// </summary>
        private async System.Threading.Tasks.Task<List<AlmetiaInteractiveSession>> RefreshHomeInteractiveSessions(NodeClass node) {
            if (node == null) return new List<AlmetiaInteractiveSession>();
            try {
                var doc = await client.RequestAsync("sessions", new Dictionary<string, object> { { "nodeid", node.nodeid } }, 5500);
                return ParseRemoteSessionChoices(doc);
            }
            catch {
                return new List<AlmetiaInteractiveSession>();
            }
        }
        /// <summary>
        /// Setting the expiry to DateTime.MinValue sends the countdown down its no-code branch.
        /// Each control is null-checked because it may not have been built yet.
        /// </summary>
        private void SetHomeAccessUnavailable(string message) {
            homeAccessExpires = DateTime.MinValue;
            if (homeLocalDeviceCode != null) homeLocalDeviceCode.Text = "—";
            if (homeLocalAccessCode != null) homeLocalAccessCode.Text = "—";
            if (homeLocalAccessExpiry != null) { homeLocalAccessExpiry.Text = message; homeLocalAccessExpiry.Foreground = Brush("#C7354B"); }
        }
        /// <summary>
        /// Does nothing outside the home section. While a code is valid, it shows the remaining
        /// time and checks for pending approval at most once every 5 seconds.
        /// </summary>
        private void UpdateHomeAccessCountdown() {
            if (currentSection != "home" || homeLocalAccessExpiry == null) return;
            if (homeAccessExpires > DateTime.Now) {
                var remaining = homeAccessExpires - DateTime.Now;
                // Whole minutes come from TotalMinutes: 125 seconds left gives "02:05".
                // Ninety-nine minutes or more shows three or more minute digits.
                homeLocalAccessExpiry.Text = T("اعتبار رمز: ", "Code validity: ") + ((int)remaining.TotalMinutes).ToString("00") + ":" + remaining.Seconds.ToString("00");
                homeLocalAccessExpiry.Foreground = Brush("#188D63");
                // homeLastAccessPoll is updated before dispatching, so a later call within 5
                // seconds does not queue a second poll. homeAccessBusy skips polling while a
                // refresh is running.
                if (!homeAccessBusy && (DateTime.Now - homeLastAccessPoll).TotalSeconds >= 5) {
                    homeLastAccessPoll = DateTime.Now;
                    Dispatcher.BeginInvoke(new Action(async () => {
                        try {
                            var status = await PostDeviceAccess("api/almetia/device-access/status", new Dictionary<string, string>());
                            // Only approvalPending set to true triggers a refresh. A failed status
                            // call is swallowed, and the next poll tries again.
                            if (status.ContainsKey("approvalPending") && Convert.ToBoolean(status["approvalPending"])) await RefreshHomeDeviceAccess(false);
                        } catch { }
                    }));
                }
                return;
            }
            // After expiry, polling goes on only if automatic temporary access was not declined,
            // no refresh is busy and a local panel node exists.
            if (!automaticTemporaryAccessDeclined && !homeAccessBusy && FindLocalPanelNode() != null && (DateTime.Now - homeLastAccessPoll).TotalSeconds >= 5) {
                homeLastAccessPoll = DateTime.Now;
                Dispatcher.BeginInvoke(new Action(async () => {
                    try {
                        var status = await PostDeviceAccess("api/almetia/device-access/status", new Dictionary<string, string>());
                        if (status.ContainsKey("approvalPending") && Convert.ToBoolean(status["approvalPending"])) await RefreshHomeDeviceAccess(false);
                    } catch { }
                }));
            }
        }
        /// <summary>
        /// The digit check skips placeholders such as "—" and status text. When digits are found,
        /// the full text is copied with its separators, so "123 456" is copied as "123 456".
        /// </summary>
        private void CopyHomeAccessValue(TextBlock source, string confirmation) {
            if (source == null) return;
            string value = System.Text.RegularExpressions.Regex.Replace(source.Text ?? "", "[^0-9]", "");
            if (string.IsNullOrWhiteSpace(value)) return;
            Clipboard.SetText(source.Text);
            // The confirmation reuses the expiry label. While a code is valid, the next countdown
            // update replaces it with the timer.
            if (homeLocalAccessExpiry != null) { homeLocalAccessExpiry.Text = confirmation; homeLocalAccessExpiry.Foreground = Brush("#188D63"); }
        }
        /// <summary>
        /// Binds the remote-assistance inputs and homeAccessStatus to the shared redeem flow.
        /// </summary>
        private System.Threading.Tasks.Task RedeemDeviceAccess(Button trigger) {
            return RedeemDeviceAccess(trigger, remoteDeviceCodeBox, remoteAccessCodeBox, homeAccessStatus);
        }
        /// <summary>
        /// Posts the device and one-time codes. When rebinding, it may ask the user to choose a
        /// session before opening the guest connection; any failure is shown as text in
        /// resultStatus.
        /// </summary>
        private async System.Threading.Tasks.Task RedeemDeviceAccess(Button trigger, TextBox deviceInput, TextBox accessInput, TextBlock resultStatus) {
            // The trigger is disabled to block a second submit while the request is in flight; the
            // finally block always enables it again.
            if (trigger != null) trigger.IsEnabled = false;
            if (resultStatus != null) {
                resultStatus.Text = T("در حال بررسی رمز و ارسال درخواست تأیید به دستگاه مقابل...", "Checking the code and asking the destination device to approve...");
                resultStatus.Foreground = Brush("#188D63");
            }
            try {
                var fields = new Dictionary<string, string> { { "deviceCode", deviceInput.Text }, { "code", accessInput.Text } };
                // The rebind fields are sent only from the remoteAssistance section, and they read
                // client.currentNode there.
                if (currentSection == "remoteAssistance") { fields["rebind"] = "1"; fields["requesterNodeId"] = client.currentNode.nodeid ?? ""; fields["requesterName"] = client.currentNode.name ?? "AlmetiaApp"; }
                var data = await PostDeviceAccess("redeem", fields);
                // The one-time code is cleared only after redeem succeeds; on failure it stays in
                // the box so the user can retry.
                accessInput.Text = "";
                if (fields.ContainsKey("rebind")) {
                    var available = ParseRemoteSessionChoices(data);
                    // With zero or one session, the redeem response is used as is. With more, a
                    // cancelled picker returns null, and the first session is used; its choiceId
                    // then goes to connectsession with the redeem response's sessionToken.
                    if (available.Count > 1) {
                        var chosen = ShowRemoteSessionSelection(available) ?? available[0];
                        data = await PostDeviceAccess("connectsession", new Dictionary<string, string> { { "sessionToken", Convert.ToString(data["sessionToken"]) }, { "choiceId", chosen.ChoiceId } });
                    }
                }
                await OpenDeviceAccessGuest(data);
                if (resultStatus != null) {
                    resultStatus.Text = T("دستگاه مقابل درخواست را پذیرفت و گشت راه\u200Cدور رمزگذاری شده ایجاد شد.", "The destination device approved and the encrypted remote tunnel has opened.");
                    resultStatus.Foreground = Brush("#188D63");
                }
            } catch (Exception e) {
                if (resultStatus != null) {
                    // HomeApprovalError turns the exception into display text, with "Could not
                    // connect." as the fallback.
                    resultStatus.Text = HomeApprovalError(e, T("ورود انجام نشد.", "Could not connect."));
                    resultStatus.Foreground = Brush("#C7354B");
                }
            } finally {
                if (trigger != null) trigger.IsEnabled = true;
            }
        }
        /// <summary>
        /// Accepts any enumerable under "sessions", skips entries that are not dictionaries or lack
        /// choiceId, and fills missing fields with localized defaults. Without displayOrder,
        /// SessionId is the running count, so two such entries get 0 and 1. A string value is also
        /// enumerable; its characters are all skipped, giving an empty list.
        /// </summary>
        private List<AlmetiaInteractiveSession> ParseRemoteSessionChoices(Dictionary<string, object> data) {
            var result = new List<AlmetiaInteractiveSession>();
            object raw;
            if (!data.TryGetValue("sessions", out raw)) return result;
            var entries = raw as IEnumerable;
            if (entries == null) return result;
            foreach (object entry in entries) {
                var values = entry as Dictionary<string, object>;
                if (values == null || !values.ContainsKey("choiceId")) continue;
                result.Add(new AlmetiaInteractiveSession {
                    ChoiceId = Convert.ToString(values["choiceId"]),
                    Username = values.ContainsKey("username") ? Convert.ToString(values["username"]) : T("کاربر ویندوز", "Windows user"),
                    Domain = values.ContainsKey("domain") ? Convert.ToString(values["domain"]) : "",
                    Station = values.ContainsKey("station") ? Convert.ToString(values["station"]) : "",
                    HasAlmetiaAgent = values.ContainsKey("hasAlmetiaAgent") && Convert.ToBoolean(values["hasAlmetiaAgent"]),
                    State = values.ContainsKey("state") ? Convert.ToString(values["state"]) : T("فعال", "Active"),
                    SessionId = values.ContainsKey("displayOrder") ? Convert.ToInt32(values["displayOrder"]) : result.Count
                });
            }
            return result;
        }
        /// <summary>
        /// Throws on an empty list and returns a single session without a dialog. Otherwise it
        /// shows a modal picker and returns the chosen session, or null on cancel.
        /// </summary>
        private AlmetiaInteractiveSession ShowRemoteSessionSelection(List<AlmetiaInteractiveSession> sessions) {
            if (sessions == null || sessions.Count == 0) throw new InvalidOperationException("NO_REMOTE_SESSION");
            if (sessions.Count == 1) return sessions[0];
            AlmetiaInteractiveSession selected = null;
            var dialog = new Window { Title = T("انتخاب نشست فعال", "Select Active Session"), Width = 570, Height = 470, Owner = this, WindowStartupLocation = WindowStartupLocation.CenterOwner, ResizeMode = ResizeMode.NoResize, Background = Brush("#F4F8FD"), FontFamily = NativeProgram.Vazir, FlowDirection = persian ? FlowDirection.RightToLeft : FlowDirection.LeftToRight, ShowInTaskbar = false };
            var card = Card(); card.Margin = new Thickness(18); card.Padding = new Thickness(22, 18, 22, 18);
            var panel = new StackPanel(); card.Child = panel;
            panel.Children.Add(CardTitle("\uE7F4", T("انتخاب نشست فعال", "Select Active Session")));
            panel.Children.Add(new TextBlock { Text = T("این سیستم چند نشست ویندوز دارد. نشست موردنظر را انتخاب کنید.", "This computer has multiple Windows sessions. Select the destination session."), Foreground = Brush("#6E8298"), FontSize = 11.5, Margin = new Thickness(0, 4, 0, 12), FlowDirection = persian ? FlowDirection.RightToLeft : FlowDirection.LeftToRight, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Left });
            // Each session is listed by its DisplayName, and the first one starts selected.
            var list = new ListBox { ItemsSource = sessions, DisplayMemberPath = "DisplayName", SelectedIndex = 0, Height = 245, BorderBrush = Brush("#B8CFE3"), Background = SurfaceBrush(), FontFamily = NativeProgram.Vazir, FontSize = 13, Padding = new Thickness(6) };
            panel.Children.Add(list);
            panel.Children.Add(new TextBlock { Text = T("فهرست نشست\u200Cها پس از اعتبارسنجی کد دستگاه و رمز دریافت شده است.", "The session list was retrieved only after the device ID and one-time code were validated."), Foreground = Brush("#6E8298"), FontSize = 10, Margin = new Thickness(0, 9, 0, 8) });
            var actions = new Grid();
            actions.ColumnDefinitions.Add(new ColumnDefinition());
            actions.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(105) });
            var connect = PrimaryButton(T("اتصال به نشست انتخاب\u200Cشده", "Connect to Selected Session"), Brush("#169BEA")); connect.Height = 42;
            // Connect closes the dialog only when an item is selected; setting DialogResult ends
            // ShowDialog.
            connect.Click += delegate { selected = list.SelectedItem as AlmetiaInteractiveSession; if (selected != null) dialog.DialogResult = true; };
            actions.Children.Add(connect);
            var cancel = SmallTextButton(T("انصراف", "Cancel")); cancel.Height = 42; cancel.Margin = new Thickness(8, 0, 0, 0);
            cancel.Click += delegate { dialog.DialogResult = false; };
            Grid.SetColumn(cancel, 1); actions.Children.Add(cancel);
            panel.Children.Add(actions);
            dialog.Content = card;
            // Closing through the title bar also makes ShowDialog return false, so the result is
            // null.
            return dialog.ShowDialog() == true ? selected : null;
        }
        /// <summary>
        /// Builds the device list page: a toolbar with search, group, status and sort controls
        /// above a scrolling list that one shared rebuild delegate fills.
        /// </summary>
        private System.Windows.UIElement BuildDevicesPage() {
            var root = PageRoot(T("دستگاه\u200Cهای من", "My Devices"), T("مدیریت دستگاه\u200Cهای متصل به حساب کاربری شما", "Manage devices connected to your account"));
            var tools = new Grid { Margin = new Thickness(0,0,0,11) };
            tools.ColumnDefinitions.Add(new ColumnDefinition());
            tools.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(112) });
            tools.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(122) });
            tools.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(116) });
            tools.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(42) });
            string searchHint = T("جست\u200Cوجوی نام دستگاه...", "Search devices...");
            // The hint is shown as real text in a lighter colour. Focus handlers swap it in and
            // out, and the filter treats that exact text as an empty search.
            var search = new TextBox { Text = searchHint, Height = 34, VerticalContentAlignment = VerticalAlignment.Center, Padding = new Thickness(9,0,9,0), Background = SurfaceBrush(), Foreground = Brush("#6E8298"), BorderBrush = Brush("#BDD2E6"), ToolTip = searchHint };
            search.GotFocus += delegate { if (search.Text == searchHint) { search.Clear(); search.Foreground = Brush("#19334F"); } };
            search.LostFocus += delegate { if (string.IsNullOrWhiteSpace(search.Text)) { search.Text = searchHint; search.Foreground = Brush("#6E8298"); } };
            tools.Children.Add(search);
            var groupFilter = new ComboBox();
            StyleLightCombo(groupFilter);
            groupFilter.Margin = new Thickness(7,0,0,0);
            groupFilter.Items.Add(T("همه گروه\u200Cها", "All groups"));
            // Only meshes with type 2 appear in the group filter, after the "All groups" entry at
            // index 0.
            if (client != null && client.meshes != null) foreach (MeshClass mesh in client.meshes.Values) if (mesh.type==2) groupFilter.Items.Add(mesh.name);
            groupFilter.SelectedIndex = 0; Grid.SetColumn(groupFilter,1); tools.Children.Add(groupFilter);
            var statusFilter = new ComboBox();
            StyleLightCombo(statusFilter);
            statusFilter.Margin = new Thickness(7,0,0,0);
            statusFilter.Items.Add(T("همه وضعیت\u200Cها", "All statuses")); statusFilter.Items.Add(T("آنلاین", "Online")); statusFilter.Items.Add(T("آفلاین", "Offline")); statusFilter.SelectedIndex=0; Grid.SetColumn(statusFilter,2); tools.Children.Add(statusFilter);
            var sortFilter = new ComboBox();
            StyleLightCombo(sortFilter);
            sortFilter.Margin = new Thickness(7,0,0,0);
            sortFilter.Items.Add(T("نام (الف تا ی)", "Name (A–Z)")); sortFilter.Items.Add(T("نام (ی تا الف)", "Name (Z–A)")); sortFilter.Items.Add(T("ابتدا آنلاین\u200Cها", "Online first")); sortFilter.SelectedIndex=0; Grid.SetColumn(sortFilter,3); tools.Children.Add(sortFilter);
            var refresh = IconButton("\uE72C", T("تازه\u200Cسازی فهرست", "Refresh List"), delegate { ShowApplication("devices"); });
            refresh.Padding = new Thickness(0); refresh.HorizontalContentAlignment = HorizontalAlignment.Center; refresh.Width = 35; refresh.Height=34; refresh.HorizontalAlignment = HorizontalAlignment.Right; refresh.Margin = new Thickness(7,0,0,0); refresh.Background=SurfaceBrush(); refresh.BorderBrush=Brush("#91B4D6"); refresh.BorderThickness = new Thickness(1); Grid.SetColumn(refresh,4); tools.Children.Add(refresh);
            root.Children.Add(tools);
            // The list scrolls once its rows reach 520 pixels.
            var list = new StackPanel(); root.Children.Add(new ScrollViewer { Content=list, VerticalScrollBarVisibility=ScrollBarVisibility.Auto, MaxHeight=520 });
            // Clears the list, adds the header row, then adds one row for each node that passes
            // every filter.
            Action rebuild = delegate {
                list.Children.Clear();
                list.Children.Add(DeviceRow(T("نام دستگاه", "Device Name"), T("وضعیت", "Status"), T("گروه", "Group"), T("آدرس", "Address"), true, null));
                var nodes = new List<NodeClass>();
                // The nodes are copied under a lock on client.nodes, so sorting and filtering run
                // outside the lock.
                if (client != null && client.nodes != null) lock(client.nodes) foreach (NodeClass value in client.nodes.Values) nodes.Add(value);
                // Sort index 0 orders by name, 1 reverses it, and 2 puts online nodes (conn bit 0)
                // first and then sorts by name. With index 2, an online "Zed" comes before an
                // offline "Alpha" because ao - bo is -1.
                nodes.Sort(delegate(NodeClass a, NodeClass b) {
                    int result = string.Compare(a.name, b.name, StringComparison.CurrentCultureIgnoreCase);
                    if (sortFilter.SelectedIndex==1) result = -result;
                    if (sortFilter.SelectedIndex==2) {
                        int ao = (a.conn & 1)!=0 ? 0 : 1; int bo = (b.conn & 1)!=0 ? 0 : 1;
                        if (ao!=bo) return ao - bo;
                    }
                    return result;
                });
                foreach (NodeClass node in nodes) {
                    // A node whose mesh is unknown shows "—" as its group.
                    MeshClass mesh = null; if (client.meshes != null) client.meshes.TryGetValue(node.meshid, out mesh);
                    string meshName = mesh == null ? "—" : mesh.name;
                    bool online = (node.conn & 1) != 0;
                    // Groups are matched by name, not by meshid, so every mesh with the selected
                    // name passes.
                    if (groupFilter.SelectedIndex>0 && !string.Equals(meshName, Convert.ToString(groupFilter.SelectedItem), StringComparison.CurrentCultureIgnoreCase)) continue;
                    string typedSearch = search.Text==searchHint ? "" : search.Text.Trim();
                    if (!string.IsNullOrWhiteSpace(typedSearch) && (node.name == null || node.name.IndexOf(typedSearch, StringComparison.CurrentCultureIgnoreCase)<0)) continue;
                    // Status index 1 keeps only online nodes and index 2 keeps only offline ones.
                    if (statusFilter.SelectedIndex == 1 && !online) continue;
                    if (statusFilter.SelectedIndex == 2 && online) continue;
                    list.Children.Add(DeviceRow(node.name, online ? T("● آنلاین", "● Online") : T("● آفلاین", "● Offline"), meshName, string.IsNullOrWhiteSpace(node.host) ? "—" : node.host, false, node));
                }
            };
            // Every change rebuilds the whole list. The focus handlers also change the text, so
            // swapping the hint in or out triggers a rebuild too.
            search.TextChanged += delegate { rebuild(); }; groupFilter.SelectionChanged += delegate { rebuild(); }; statusFilter.SelectionChanged += delegate { rebuild(); }; sortFilter.SelectionChanged += delegate { rebuild(); };
            rebuild();
            return root;
        }
        /// <summary>
        /// Builds one five-column row. A header row gets tinted labels and a "Connection" title; a
        /// data row gets connection buttons for its node.
        /// </summary>
        private Border DeviceRow(string name, string state, string group, string address, bool header, NodeClass node) {
            var row = new Border { Background = header ? Brush("#EAF4FC") : SurfaceBrush(), BorderBrush = Brush("#D2E2F0"), BorderThickness = new Thickness(1), Padding = new Thickness(8, 7, 8, 7), Margin = new Thickness(0,0,0,3), CornerRadius = new CornerRadius(6) };
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.5, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0.8, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.0, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.5, GridUnitType.Star) });
            // The fixed 162-pixel last column lines up the header's connection label with the
            // action buttons in each row.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(162) });
            grid.Children.Add(Cell(name, header));
            // Data rows turn green when the status text contains the English or Persian word for
            // online; any other text is grey.
            var statusCell = Cell(state, header); statusCell.Foreground = header ? Brush("#19334F") : state.Contains("Online") || state.Contains("آنلاین") ? Brush("#188D63") : Brush("#8799AA"); Grid.SetColumn(statusCell,1); grid.Children.Add(statusCell);
            var groupCell = Cell(group, header); Grid.SetColumn(groupCell,2); grid.Children.Add(groupCell);
            // The address is forced left-to-right so host names and addresses read correctly in
            // the Persian layout.
            var addressCell = Cell(address, header); addressCell.FlowDirection = FlowDirection.LeftToRight; Grid.SetColumn(addressCell,3); grid.Children.Add(addressCell);
            if (!header && node != null) {
                var actions = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, FlowDirection = FlowDirection.LeftToRight };
                var ip = ConnectionIconButton(false, T("اتصال با نرم افزار ریموتو", "Connect with Almetia")); ip.Click += delegate { OpenViewer(node); };
                // The remote desktop permission is checked at click time; without it, the upgrade
                // prompt is shown instead.
                var remote = ConnectionIconButton(true, T("اتصال با ریموت دسکتاپ مایکروسافت", "Connect with Microsoft Remote Desktop")); remote.Click += delegate { if (!CanUse("canUseDirectRemoteDesktop")) ShowUpgrade(); else StartDirectDesktop(node); };
                // The actions panel is forced left-to-right, so the buttons are swapped here to
                // give the mirrored order in Persian.
                if (persian) { actions.Children.Add(remote); actions.Children.Add(ip); }
                else { actions.Children.Add(ip); actions.Children.Add(remote); }
                // The invite button is added only when the node is online at the time the row is
                // built.
                if ((node.conn & 1) != 0) actions.Children.Add(DeviceInviteButton(node));
                Grid.SetColumn(actions,4); grid.Children.Add(actions);
            } else {
                // The header row shows its "Connection" title in the column that holds the buttons
                // in data rows.
                var connectionHeader = Cell(T("اتصال", "Connection"), true); Grid.SetColumn(connectionHeader,4); grid.Children.Add(connectionHeader);
            }
            row.Child = grid;
            return row;
        }
    }
}
