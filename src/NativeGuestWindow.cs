/*
 * Runs a guest remote-desktop session in a WPF window. It shows a toolbar above an embedded
 * WebView2 that loads the invitation page and drives that page with injected script. Initialize
 * sets up the browser: it denies permissions and new windows, and it adds the client header only
 * on requests to the invitation's origin. For that origin alone, it can also accept certificate
 * errors. It then injects a status script whose posted messages reach SetGuestConnectionState on
 * the UI thread. That method sets guestConnected, enables or disables the connection-bound buttons
 * and closes the file viewer whenever the state is not connected. The files button reads a cookie
 * and path from the page and opens a FileViewer against the same origin over wss.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Web.WebView2.Core;

namespace MeshCentralRouter
{
    /// <summary>
    /// Guest viewer window. Every page interaction goes through web, and most of them only run once
    /// web.CoreWebView2 exists, which happens after Initialize has finished.
    /// </summary>
    internal sealed class NativeGuestWindow : Window
    {
        /// <summary>
        /// Its authority part (scheme, host and any non-default port) is the origin that every
        /// origin check in this window compares against.
        /// </summary>
        private readonly Uri invitationUri;
        /// <summary>
        /// Sent as the X-Almetia-Invite-Client header on page requests to the invitation origin and
        /// on the file viewer's connection.
        /// </summary>
        private readonly string clientId;
        private readonly Microsoft.Web.WebView2.Wpf.WebView2 web = new Microsoft.Web.WebView2.Wpf.WebView2();
        private readonly TextBlock state = new TextBlock();
        private readonly bool persian;
        /// <summary>
        /// Applies both to page certificate errors on the invitation origin and, through
        /// ignoreCert, to the file viewer's server.
        /// </summary>
        private readonly bool trustInvalidCertificate;
        /// <summary>
        /// Only changes the wording of the waiting and timeout status texts.
        /// </summary>
        private readonly bool requiresApproval;
        private readonly string guestNodeName;
        /// <summary>
        /// At most one file viewer exists at a time. This field is cleared when the viewer closes
        /// or when the connection drops.
        /// </summary>
        private FileViewer guestFiles;
        private Button guestFilesButton;
        /// <summary>
        /// Guards OpenGuestFiles while it is awaiting page script, so a second click cannot start a
        /// second viewer.
        /// </summary>
        private bool openingGuestFiles;
        /// <summary>
        /// True only after the page reports "guest-connected". Every other state message and window
        /// closing set it back to false.
        /// </summary>
        private volatile bool guestConnected;
        /// <summary>
        /// Buttons whose IsEnabled follows guestConnected. SetGuestConnectionState sets all of them
        /// on every state message.
        /// </summary>
        private readonly List<Button> guestConnectionTools = new List<Button>();
        /// <summary>
        /// The saved fields below hold the window's normal geometry and chrome while full screen is
        /// on, so the toggle can restore them.
        /// </summary>
        private bool guestFullscreen;
        private Rect guestSavedBounds;
        private WindowStyle guestSavedStyle;
        private ResizeMode guestSavedResize;
        private WindowState guestSavedState;
        private bool guestSavedTopmost;
        private Button guestFullscreenButton;

        /// <summary>
        /// Forwards to the shared message box helper with this window's language flag.
        /// </summary>
        private MessageBoxResult SystemMessage(
            Window owner,
            string message,
            string caption,
            MessageBoxButton buttons,
            MessageBoxImage image)
        {
            return NativeProgram.SystemMessage(
                owner,
                message,
                caption,
                buttons,
                image,
                persian);
        }

        /// <summary>
        /// Builds the toolbar in display order, then hooks keyboard, loading, resizing and closing.
        /// The browser itself is only prepared later in Initialize.
        /// </summary>
        public NativeGuestWindow(
            Uri invitationUri,
            string clientId,
            string nodeName,
            DateTime expires,
            bool persian,
            bool trustInvalidCertificate,
            bool requiresApproval=true)
        {
            this.invitationUri = invitationUri;
            this.clientId=clientId;
            this.persian=persian;
            this.trustInvalidCertificate=trustInvalidCertificate;
            this.requiresApproval = requiresApproval;
            guestNodeName = nodeName;
            Title = persian ? "ریموتو — اتصال مهمان" : "Almetia — Guest Connection";
            Width = 1120;
            Height = 740;
            MinWidth = 820;
            MinHeight = 560;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ResizeMode = ResizeMode.CanResizeWithGrip;
            Background = GuestBrush("#020B15");
            FontFamily = NativeProgram.Vazir;
            FlowDirection = persian ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
            // The icon is the embedded product icon. A failure leaves the default icon.
            try { Icon = NativeProgram.ProductIcon(); } catch { }

            // Row 0 holds the toolbar at its natural height; row 1 gives the browser all remaining
            // space.
            Grid page = new Grid();
            page.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            page.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            // The toolbar always flows right to left, whatever the language, so the first button
            // added sits at the right edge.
            WrapPanel toolbar = new WrapPanel
            {
                Background = GuestBrush("#EAF4FC"),
                Orientation = Orientation.Horizontal,
                FlowDirection = FlowDirection.RightToLeft,
                MinHeight = 48
            };
            // Asks the page to end the desktop session, then closes the window. The window still
            // closes when the browser is not ready.
            AddGuestTool(toolbar, "\uE8BB", TGuest("قطع اتصال", "Disconnect"), "if(window.connectDesktop)connectDesktop(null,0);", true);
            AddGuestTool(toolbar, "\uE8B1", TGuest("صفحه\u200Cکلید", "Keyboard"), "if(window.showDeskType)showDeskType();");
            // Depends on __almetiaSendSas from SasScript, which Initialize injects. Its failures
            // come back as "sas-error:" messages.
            AddGuestTool(toolbar, "\uE765", "Ctrl+Alt+Del", "if(window.__almetiaSendSas)__almetiaSendSas();");
            AddGuestSystemKeys(toolbar);
            AddGuestClipboard(toolbar, true);
            AddGuestClipboard(toolbar, false);
            // The display menu gets GuestToolError as its error callback, so menu failures appear
            // as an information box.
            Button display = GuestToolbarButton("\uE7F4", TGuest("انتخاب نمایشگر", "Select display"));
            display.Click += async delegate {
                await NativeDesktopToolbar.DisplayMenu(
                    web,
                    display,
                    persian,
                    message => GuestToolError(message));
            };
            toolbar.Children.Add(display);

            guestFilesButton = GuestToolbarButton(
                "\uE838",
                TGuest(
                    "فایل\u200Cها — فقط با دسترسی کاربر میزبان",
                    "Files — host user permissions only"));
            // Starts disabled. Only SetGuestConnectionState enables it, and only while the page
            // reports a live desktop.
            guestFilesButton.IsEnabled = false;
            guestFilesButton.Click += async delegate { await OpenGuestFiles(); };
            toolbar.Children.Add(guestFilesButton);

            AddGuestTool(toolbar, "\uE9D9", TGuest("کیفیت", "Quality"), "if(window.showDesktopSettings)showDesktopSettings();");

            Button view = GuestToolbarButton(
                "\uE740",
                TGuest(
                    "نوع نمایش — متناسب، کشیده، اندازهٔ واقعی و چرخش",
                    "View mode — fit, stretch, actual size and rotation"));
            // This button shares its glyph with the full-screen button, so GuestToolbarButton
            // leaves it out of guestConnectionTools. It is therefore disabled and registered by
            // hand here.
            view.IsEnabled = false;
            guestConnectionTools.Add(view);
            NativeDesktopToolbar.MarkViewMenu(view);
            view.Click += async delegate {
                await NativeDesktopToolbar.ViewMenu(
                    web,
                    view,
                    persian,
                    message => GuestToolError(message));
            };
            toolbar.Children.Add(view);

            guestFullscreenButton = GuestToolbarButton(
                "\uE740",
                TGuest("تمام\u200Cصفحه", "Full Screen"));
            // The full-screen button is never registered as a connection tool, so it stays
            // clickable while disconnected.
            guestFullscreenButton.Click += delegate { ToggleGuestFullscreen(); };
            toolbar.Children.Add(guestFullscreenButton);

            Button actions = GuestToolbarButton("\uE713", TGuest("عملیات نشست", "Session actions"));
            // A new context menu is built on every click and opened at the button.
            actions.Click += delegate
            {
                ContextMenu menu = new ContextMenu {
                    FontFamily = NativeProgram.Vazir,
                    FlowDirection = persian ? FlowDirection.RightToLeft : FlowDirection.LeftToRight
                };
                MenuItem refresh = new MenuItem
                {
                    Header = TGuest("بازخوانی کامل تصویر", "Refresh full desktop")
                };
                // The refresh request is sent only when the page's desktop object is in State 3
                // and has its m member.
                refresh.Click += async delegate {
                    if (web.CoreWebView2 != null)
                        await web.ExecuteScriptAsync(
                            "if(window.desktop&&desktop.State===3&&desktop.m)desktop.m.SendRefresh();");
                };
                menu.Items.Add(refresh);
                actions.ContextMenu = menu;
                menu.PlacementTarget = actions;
                menu.IsOpen = true;
            };
            toolbar.Children.Add(actions);

            // Placeholder text until the first status message arrives from the page.
            state.Text = (persian ? "در حال اتصال به «" : "Connecting to “")
                + nodeName + (persian ? "»…" : "”…");
            state.Foreground = GuestBrush("#188D63");
            state.FontSize = 12;
            state.FontWeight = FontWeights.Bold;
            state.VerticalAlignment = VerticalAlignment.Center;
            state.Margin = new Thickness(12, 0, 12, 0);
            toolbar.Children.Add(state);
            // Only the time of day is shown, in HH:mm form, so an expiry such as 14:30 on another
            // day looks the same.
            TextBlock expiry = new TextBlock
            {
                Text = (persian ? "اعتبار تا " : "Valid until ") + expires.ToString("HH:mm"),
                Foreground = GuestBrush("#55738F"),
                FontSize = 10.5,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 0, 8, 0)
            };
            toolbar.Children.Add(expiry);

            page.Children.Add(toolbar);
            Grid.SetRow(web, 1);
            page.Children.Add(web);
            Content = page;
            // Escape leaves full screen and is marked handled so the page does not also receive
            // it. Outside full screen, Escape passes through untouched.
            PreviewKeyDown += delegate(object sender, KeyEventArgs e) {
                if (e.Key == Key.Escape && guestFullscreen) {
                    ToggleGuestFullscreen();
                    e.Handled = true;
                }
            };
            new NativeClipboardKeyboard(
                web,
                this,
                GuestToolError,
                persian);
            // Initialize runs once the window has loaded, so a missing runtime or a failure can
            // close a window that is already visible.
            Loaded += async delegate { await Initialize(); };
            // Re-runs the page layout on each resize once the browser core exists. Before that,
            // resizes are ignored.
            web.SizeChanged += async delegate {
                if (web.CoreWebView2 != null)
                    await web.ExecuteScriptAsync("if(window.__almetiaGuestLayout)window.__almetiaGuestLayout();");
            };
            // guestConnected is cleared first so late clipboard messages are not written out. The
            // file viewer's session is then ended and the browser disposed.
            Closed += delegate
            {
                guestConnected = false;
                CloseGuestFiles();
                try { web.Dispose(); } catch { }
            };
        }


        /// <summary>
        /// The order matters: the runtime check comes first, then the environment, then the
        /// document-created scripts, settings and handlers. Setting Source comes last, so every
        /// hook is in place before the first request is made. Any exception shows an error box and
        /// closes the window.
        /// </summary>
        private async Task Initialize()
        {
            try
            {
                if (!await NativeProgram.EnsureWebView2RuntimeAsync(this)) { Close(); return; }
                // For an invitation at a path on a host with a custom port, this yields scheme,
                // host and port with no path. Every origin comparison below uses this string.
                var invitationOrigin = invitationUri.GetLeftPart(UriPartial.Authority);
                // The user data folder name includes the assembly version, so each build gets its
                // own browser profile.
                string userData = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Almetia-Win", "InviteWebView-" + typeof(NativeGuestWindow).Assembly.GetName().Version);
                CoreWebView2Environment environment = await CoreWebView2Environment.CreateAsync(null, userData);
                await web.EnsureCoreWebView2Async(environment);
                // Clipboard bridge for the page. Only one read or write can be pending at a time,
                // and its requestId must come back before another starts. If no reply arrives
                // within 5000 ms, 'clipboard-error' is posted. The hook wraps xxOnControlCommand
                // once per desktop object, guarded by __almetiaClipboardHook. It consumes
                // 'almetiaClipboard' replies and passes every other control command to the
                // previous handler. A 250 ms timer registers one 'watch' request per connected
                // desktop object. Host 'changed' pushes are forwarded only while that watch id and
                // desktop are still current. In __almetiaSendCombo, flag bit 1 adds key 16, bit 2
                // adds 18, bit 8 adds 17 and bit 16 adds 91 (extended). Key codes 33–40, 45 and 46
                // are sent as extended. Releases run in reverse order of the presses, so Ctrl+V
                // goes down 17, down 86, up 86, up 17. A write with paste set sends that combo
                // (flags 8, key 86) after the host confirms.
                await web.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(NativeDesktopToolbar.ClipboardScript);
                // Defines __almetiaSendSas, which the Ctrl+Alt+Del button calls.
                await web.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(NativeDesktopToolbar.SasScript);
                await web.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(
                    NativeDesktopToolbar.BuildViewScript());
                // Dev tools, default context menus, the status bar and script dialogs are all
                // switched off, so the page shows only the remote desktop.
                web.CoreWebView2.Settings.AreDevToolsEnabled = false;
                web.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
                web.CoreWebView2.Settings.IsStatusBarEnabled = false;
                web.CoreWebView2.Settings.AreDefaultScriptDialogsEnabled = false;
                // Every permission the page asks for is refused without prompting.
                web.CoreWebView2.PermissionRequested += delegate(
                    object sender,
                    CoreWebView2PermissionRequestedEventArgs e)
                {
                    e.State = CoreWebView2PermissionState.Deny;
                    e.Handled = true;
                };
                // Marking the request handled without supplying a window means pop-ups and
                // new-window links open nothing.
                web.CoreWebView2.NewWindowRequested += delegate(
                    object sender,
                    CoreWebView2NewWindowRequestedEventArgs e)
                {
                    e.Handled = true;
                };
                // A certificate error is accepted only when trustInvalidCertificate is set and the
                // failing request's authority equals the invitation origin. Every other error gets
                // the default handling.
                web.CoreWebView2.ServerCertificateErrorDetected +=
                    delegate(
                        object sender,
                        CoreWebView2ServerCertificateErrorDetectedEventArgs e)
                    {
                        Uri requestUri;
                        if (trustInvalidCertificate
                            && Uri.TryCreate(
                                e.RequestUri,
                                UriKind.Absolute,
                                out requestUri)
                            && string.Equals(
                                requestUri.GetLeftPart(UriPartial.Authority),
                                invitationOrigin,
                                StringComparison.OrdinalIgnoreCase))
                        {
                            e.Action =
                                CoreWebView2ServerCertificateErrorAction.AlwaysAllow;
                            return;
                        }
                        e.Action = CoreWebView2ServerCertificateErrorAction.Default;
                    };
                // Scope the invitation client ID header to the invitation's origin.
                web.CoreWebView2.AddWebResourceRequestedFilter(
                    invitationOrigin + "/*",
                    CoreWebView2WebResourceContext.All);
                // The filter already limits this event to the invitation origin. The handler
                // checks the authority again before adding the client header.
                web.CoreWebView2.WebResourceRequested += delegate(
                    object sender,
                    CoreWebView2WebResourceRequestedEventArgs e)
                {
                    Uri requestUri;
                    if (Uri.TryCreate(
                            e.Request.Uri,
                            UriKind.Absolute,
                            out requestUri)
                        && string.Equals(
                            requestUri.GetLeftPart(UriPartial.Authority),
                            invitationOrigin,
                            StringComparison.OrdinalIgnoreCase))
                    {
                        e.Request.Headers.SetHeader(
                            "X-Almetia-Invite-Client",
                            clientId);
                    }
                };
                // Injected into every document. It silences dialogs and denies notification
                // permission. It also defines __almetiaGuestLayout, which hides notices and side
                // panels and stretches the desktop area. A 150 ms timer calls
                // connectDesktop(null,1) once and posts a status. Status checks run in order:
                // messageId 2 or "denied" gives denied; messageId 4 or "timeout" gives timeout;
                // State 3 with a positive screen size gives connected; State 0 after any State
                // above 0 gives disconnected; anything else is waiting. postStatus drops repeats,
                // so only changes reach the host, and a throwing connectDesktop is retried on the
                // next tick.
                await web.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(@"(function(){window.alert=function(){};window.confirm=function(){return false;};window.prompt=function(){return null;};if(window.Notification){try{window.Notification.requestPermission=function(){return Promise.resolve('denied');};}catch(e){}}window.__almetiaGuestLayout=function(){var s=document.getElementById('almetia-guest-layout');if(!s){s=document.createElement('style');s.id='almetia-guest-layout';s.textContent='#notifiyBox,#notifyBox,#notifyMessage,#notificationCount,.notification,.notify,.toast,.toast-container,.snackbar,[role=alert],[aria-live=assertive],[aria-live=polite],#LeftSideToolBar,#deskarea1,#deskarea4{display:none!important;visibility:hidden!important}html,body{width:100%!important;height:100%!important;margin:0!important;overflow:hidden!important}#p11{left:0!important;top:0!important;right:0!important;bottom:0!important}#deskarea0{display:block!important;width:100%!important;height:100%!important;min-height:0!important}#deskarea3x{display:block!important;width:100%!important;height:100%!important;min-height:0!important;margin:0!important;overflow:hidden!important}#DeskParent{width:100%!important;height:100%!important}';document.head.appendChild(s);}if(typeof deskAdjust==='function'){requestAnimationFrame(function(){deskAdjust();if(window.__almetiaApplyView)window.__almetiaApplyView();});}};var lastStatus='',sessionStarted=false,autoConnectStarted=false;function postStatus(value){if(lastStatus===value)return;lastStatus=value;try{window.chrome.webview.postMessage(value);}catch(e){}}window.__almetiaGuestStatus=function(){var d=window.desktop;if(d){var messageId=Number(d.consoleMessageId||0),message=String(d.consoleMessage||'').toLowerCase();if(messageId===2||message.indexOf('denied')>=0){postStatus('guest-denied');return;}if(messageId===4||message.indexOf('timeout')>=0){postStatus('guest-timeout');return;}if(d.State>0)sessionStarted=true;if(d.State===3&&d.m&&Number(d.m.ScreenWidth)>0&&Number(d.m.ScreenHeight)>0){postStatus('guest-connected');return;}if(d.State===0&&sessionStarted){postStatus('guest-disconnected');return;}}postStatus('guest-waiting');};function ensureConnection(){if(autoConnectStarted||typeof window.connectDesktop!=='function')return;autoConnectStarted=true;try{window.connectDesktop(null,1);}catch(e){autoConnectStarted=false;}}function ready(){window.__almetiaGuestLayout();ensureConnection();window.__almetiaGuestStatus();}if(document.readyState==='loading'){document.addEventListener('DOMContentLoaded',ready);}else{ready();}window.addEventListener('resize',window.__almetiaGuestLayout);window.setInterval(function(){ensureConnection();window.__almetiaGuestStatus();},150);})();");
                // Messages from any origin other than the invitation's are ignored, and non-string
                // messages are dropped. Accepted messages are queued to the dispatcher before they
                // touch the UI.
                web.CoreWebView2.WebMessageReceived += delegate(
                    object sender,
                    CoreWebView2WebMessageReceivedEventArgs e)
                {
                    Uri source;
                    if (!Uri.TryCreate(e.Source, UriKind.Absolute, out source)
                        || !string.Equals(
                            source.GetLeftPart(UriPartial.Authority),
                            invitationOrigin,
                            StringComparison.OrdinalIgnoreCase))
                    {
                        return;
                    }
                    string message;
                    try { message=e.TryGetWebMessageAsString(); }
                    catch { return; }
                    Dispatcher.BeginInvoke(new Action(delegate {
                        SetGuestConnectionState(message);
                    }));
                };
                // A successful load resets the status text to waiting and a failed one shows
                // failed. After a successful load, layout and status run once straight away
                // instead of waiting for the page timer.
                web.NavigationCompleted += async delegate(object sender, CoreWebView2NavigationCompletedEventArgs e) {
                    Dispatcher.BeginInvoke(new Action(delegate {
                        if (e.IsSuccess) SetGuestConnectionState("guest-waiting");
                        else SetGuestConnectionState("guest-failed");
                    }));
                    if (e.IsSuccess)
                        await web.ExecuteScriptAsync(
                            "if(window.__almetiaGuestLayout)window.__almetiaGuestLayout();"
                            + "if(window.__almetiaGuestStatus)window.__almetiaGuestStatus();");
                };
                // Starting navigation is the last step, so the header, certificate and message
                // hooks already apply to the first request.
                web.Source = invitationUri;
            }
            catch (Exception ex)
            {
                SystemMessage(this,
                    (persian ? "صفحه اتصال اجرا نشد: " : "The connection page could not start: ")
                    + ex.Message, "Almetia", MessageBoxButton.OK, MessageBoxImage.Error);
                Close();
            }
        }

        /// <summary>
        /// Opens a single file viewer for the current session. It returns quietly when
        /// disconnected, when an open is already under way, or when the browser is not ready. An
        /// existing viewer is brought forward instead of being replaced.
        /// </summary>
        private async Task OpenGuestFiles()
        {
            if (!guestConnected || openingGuestFiles || web.CoreWebView2 == null)
                return;
            if (guestFiles != null && !guestFiles.IsDisposed)
            {
                guestFiles.Activate();
                return;
            }
            openingGuestFiles = true;
            try
            {
                Uri currentUri;
                // The page currently loaded must be https and on the invitation origin before its
                // cookie is trusted for a file connection.
                if (!Uri.TryCreate(web.CoreWebView2.Source, UriKind.Absolute, out currentUri)
                    || currentUri.Scheme != "https"
                    || !string.Equals(
                        currentUri.GetLeftPart(UriPartial.Authority),
                        invitationUri.GetLeftPart(UriPartial.Authority),
                        StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException(TGuest(
                        "صفحهٔ اتصال معتبر نیست.",
                        "Invalid connection page."));
                }
                JavaScriptSerializer serializer = new JavaScriptSerializer();
                // Returns null unless the desktop is in State 3, authCookie is a string and bit 4
                // of features is set. Otherwise it returns the cookie and the decoded base path as
                // JSON text.
                string sessionJson = await web.ExecuteScriptAsync(@"(function(){
if(!window.desktop||desktop.State!==3||typeof authCookie!=='string'||!(features&4))return null;
return JSON.stringify({cookie:authCookie,path:decodeURIComponent(domainUrl)});
})();");
                // ExecuteScriptAsync returns JSON, so the JSON string arrives encoded twice. This
                // first pass unwraps it to plain JSON text, and a script null becomes a null
                // string. guestConnected is checked again because the await may have crossed a
                // state change.
                string sessionText = serializer.Deserialize<string>(sessionJson);
                if (!guestConnected || string.IsNullOrEmpty(sessionText))
                    throw new InvalidOperationException(TGuest(
                        "فایل\u200Cها برای این نشست فعال نیستند.",
                        "Files are not available for this session."));
                Dictionary<string, object> session = serializer.Deserialize<
                    Dictionary<string, object>>(sessionText);
                string fileCookie = Convert.ToString(session["cookie"]);
                string basePath = Convert.ToString(session["path"]);
                // A base path of "/" trims to empty and gives origin/control.ashx. A base path of
                // "/mesh/" gives origin/mesh/control.ashx.
                Uri fileUri = new Uri(invitationUri.GetLeftPart(UriPartial.Authority)
                    + "/" + basePath.Trim('/') + (basePath.Trim('/').Length == 0 ? "" : "/")
                    + "control.ashx");
                // The built address must still resolve to the invitation's authority, and the
                // cookie must not be empty.
                if (!string.Equals(
                        fileUri.GetLeftPart(UriPartial.Authority),
                        invitationUri.GetLeftPart(UriPartial.Authority),
                        StringComparison.OrdinalIgnoreCase)
                    || string.IsNullOrEmpty(fileCookie))
                {
                    throw new InvalidOperationException(TGuest(
                        "مجوز انتقال فایل معتبر نیست.",
                        "Invalid file transfer authorization."));
                }
                MeshCentralServer server = new MeshCentralServer();
                // The same host, port and path are used with the scheme switched to wss for the
                // websocket connection.
                server.wsurl = new UriBuilder(fileUri) { Scheme = "wss" }.Uri;
                server.authCookie = fileCookie;
                server.ignoreCert = trustInvalidCertificate;
                server.applicationHeaders = new Dictionary<string, string>
                {
                    { "X-Almetia-Invite-Client", clientId }
                };
                NodeClass node = new NodeClass();
                node.name = guestNodeName;
                node.agentid = 4;
                // Changes the calling thread's UI culture so the viewer is created in the window's
                // language. The change is not undone afterwards.
                Thread.CurrentThread.CurrentUICulture = new CultureInfo(persian ? "fa-IR" : "en-US");
                guestFiles = new FileViewer(server, node, true);
                FileViewer viewer = guestFiles;
                // Clears the field only if it still refers to this viewer, so an older viewer
                // closing cannot drop the reference to a newer one.
                viewer.FormClosed += delegate {
                    if (ReferenceEquals(guestFiles, viewer))
                        guestFiles = null;
                };
                viewer.Show();
                // Connects as soon as the viewer is shown, without waiting for the user to ask.
                viewer.MenuItemConnect_Click(null, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                // Every failure, including the localized ones thrown above, appears as a warning.
                // The finally block always releases the guard.
                SystemMessage(this, ex.Message, "Almetia", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally
            {
                openingGuestFiles = false;
            }
        }

        /// <summary>
        /// The field is cleared before the session ends, so the viewer's FormClosed handler no
        /// longer matches and leaves the field alone. Repeat calls do nothing once the field is
        /// null.
        /// </summary>
        private void CloseGuestFiles()
        {
            FileViewer viewer = guestFiles;
            guestFiles = null;
            if (viewer != null && !viewer.IsDisposed)
                viewer.EndGuestSession();
        }

        /// <summary>
        /// Handles every message the page posts. sas-error and clipboard messages are handled and
        /// returned from before any connection state is touched. Any other string, including
        /// unknown ones, is treated as a connection state.
        /// </summary>
        private async void SetGuestConnectionState(string message)
        {
            if (message.StartsWith("sas-error:"))
            {
                // The prefix "sas-error:" is 10 characters long, so only the error code after it
                // is passed on.
                GuestToolError(NativeDesktopToolbar.SasError(
                    message.Substring(10),
                    persian));
                return;
            }
            if (message.StartsWith("clipboard-text:"))
            {
                // Text received from the host is written to the Windows clipboard only while
                // connected. Write errors are shown and not rethrown, since this method is async
                // void.
                if (guestConnected)
                {
                    try
                    {
                        await NativeClipboardAccess.Write(
                            message.Substring("clipboard-text:".Length));
                    }
                    catch (Exception ex) { GuestToolError(ex.Message); }
                }
                return;
            }
            if (message == "clipboard-error")
            {
                GuestToolError(TGuest(
                    "انتقال کلیپ\u200Cبورد انجام نشد؛ اتصال و مجوز کاربر میزبان را بررسی کنید.",
                    "Clipboard transfer failed; check the connection and host user permissions."));
                return;
            }
            // Only "guest-connected" counts as connected. Waiting, failure and unknown messages
            // all disable the tools.
            guestConnected = message == "guest-connected";
            foreach (Button tool in guestConnectionTools)
                tool.IsEnabled = guestConnected;
            guestFilesButton.IsEnabled = guestConnected;
            // Losing the connection in any way also ends the file viewer's session.
            if (!guestConnected) CloseGuestFiles();
            switch (message)
            {
                case "guest-connected":
                    state.Text = persian ? "اتصال با میزبان برقرار است" : "Connected to host";
                    state.Foreground = GuestBrush("#27D89A");
                    break;
                case "guest-denied":
                    state.Text = persian ? "میزبان درخواست اتصال را رد کرد" : "The host denied the connection request";
                    state.Foreground = GuestBrush("#FF8A9B");
                    break;
                case "guest-timeout":
                    state.Text = requiresApproval
                        ? (persian ? "مهلت تأیید میزبان پایان یافت" : "Host approval timed out")
                        : (persian ? "مهلت اتصال پایان یافت" : "Connection timed out");
                    state.Foreground = GuestBrush("#FF8A9B");
                    break;
                case "guest-disconnected":
                    state.Text = persian ? "اتصال با میزبان قطع شد" : "Disconnected from host";
                    state.Foreground = GuestBrush("#FF8A9B");
                    break;
                case "guest-failed":
                    state.Text = persian ? "اتصال برقرار نشد؛ دوباره تلاش کنید" : "Connection failed; try again";
                    state.Foreground = GuestBrush("#FF8A9B");
                    break;
                // Covers "guest-waiting" and any unrecognized message.
                default:
                    state.Text = requiresApproval
                        ? (persian ? "در انتظار تأیید میزبان…" : "Waiting for host approval…")
                        : (persian ? "در حال برقراری اتصال امن…" : "Establishing secure connection…");
                    state.Foreground = GuestBrush("#FFD166");
                    break;
            }
        }

        /// <summary>
        /// Picks the Persian or English text based on the window's language flag.
        /// </summary>
        private string TGuest(string fa, string en)
        {
            return persian ? fa : en;
        }

        /// <summary>
        /// Shown as a modal information box owned by this window.
        /// </summary>
        private void GuestToolError(string text)
        {
            SystemMessage(this, text, "Almetia", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// With send set, the button copies the Windows clipboard to the host. Otherwise it asks
        /// the host for its clipboard, and the reply arrives later as a clipboard-text message.
        /// Only one request may be pending at a time.
        /// </summary>
        private void AddGuestClipboard(Panel panel, bool send)
        {
            Button button = GuestToolbarButton(
                send ? "\uE8C8" : "\uE896",
                send ? TGuest("ارسال کلیپ\u200Cبورد", "Send clipboard") : TGuest("دریافت کلیپ\u200Cبورد", "Receive clipboard"));
            button.Click += async delegate {
                try {
                    if (!guestConnected || web.CoreWebView2 == null) {
                        GuestToolError(TGuest("اتصال هنوز برقرار نشده است.", "The desktop is not connected yet."));
                        return;
                    }
                    // A receive request passes an empty string as its payload. Only send checks
                    // for an empty clipboard.
                    string text = send ? await NativeClipboardAccess.Read() : string.Empty;
                    if (send && text.Length == 0) {
                        GuestToolError(TGuest("کلیپ\u200Cبورد ویندوز خالی است.", "The Windows clipboard is empty."));
                        return;
                    }
                    // Serializing produces a quoted, escaped JavaScript string literal, so any
                    // clipboard text can be embedded in the script.
                    string literal = new JavaScriptSerializer().Serialize(text);
                    // The last argument, false, asks for no paste after the write. The script
                    // returns the JSON text true only when it accepted the request.
                    string result = await web.ExecuteScriptAsync(
                        "window.__almetiaClipboardTransfer('" + (send ? "write" : "read")
                        + "'," + literal + ",false);");
                    if (result != "true")
                        GuestToolError(TGuest(
                            "کلیپ\u200Cبورد آماده نیست یا درخواست قبلی هنوز در حال انجام است.",
                            "The clipboard is not ready or a previous request is still pending."));
                }
                catch (Exception ex) { GuestToolError(ex.Message); }
            };
            panel.Children.Add(button);
        }

        private void AddGuestSystemKeys(Panel panel)
        {
            Button button = GuestToolbarButton("\uE782", TGuest("کلیدهای سیستمی", "System keys"));
            // A fresh menu is built on each click. Following the flag rules above, Alt + Tab
            // (flags 2, key 9) goes down 18, down 9, up 9, up 18.
            button.Click += delegate {
                ContextMenu menu = new ContextMenu {
                    FontFamily = NativeProgram.Vazir,
                    FlowDirection = persian ? FlowDirection.RightToLeft : FlowDirection.LeftToRight
                };
                // Each entry is a header, a flag set and a key code for __almetiaSendCombo. Flags
                // 9 is 8|1 (Ctrl and Shift). Key 0 sends only the modifier, which here is the
                // Windows key.
                foreach (Tuple<string,int,int> item in new []{
                    Tuple.Create("Alt + Tab",2,9),
                    Tuple.Create(TGuest("کلید Windows","Windows key"),16,0),
                    Tuple.Create("Ctrl + Shift + Esc",9,27)})
                {
                    MenuItem menuItem=new MenuItem{
                        Header=item.Item1
                    };
                    // Each handler captures the flags and key of its own entry.
                    int flags=item.Item2,key=item.Item3;
                    menuItem.Click += async delegate {
                        if(web.CoreWebView2!=null)
                            await web.ExecuteScriptAsync(
                                "window.__almetiaSendCombo("+flags+","+key+");");
                        // Focus goes back to the browser so that later typing reaches the remote
                        // desktop.
                        web.Focus();
                    };
                    menu.Items.Add(menuItem);
                }
                button.ContextMenu=menu;menu.PlacementTarget=button;menu.IsOpen=true;
            };
            panel.Children.Add(button);
        }

        /// <summary>
        /// Builds a standard toolbar button. Unless its glyph matches one of the two exempt glyphs,
        /// it is registered as a connection tool and starts with the current connection state,
        /// which is false during construction.
        /// </summary>
        private Button GuestToolbarButton(string glyph, string tooltip)
        {
            Button button = new Button {
                Content = AlmetiaUiAssets.Icon(glyph, 25, true),
                ToolTip = tooltip,
                Width = 43,
                Height = 38,
                Margin = new Thickness(3, 5, 3, 5),
                Background = System.Windows.Media.Brushes.White,
                Foreground = GuestBrush("#185681"),
                BorderBrush = GuestBrush("#91BCE0"),
                BorderThickness = new Thickness(1),
                Cursor = Cursors.Hand
            };
            // Disconnect and full-screen buttons stay usable at all times;
            // every other control follows the desktop connection state.
            if (glyph != "\uE8BB" && glyph != "\uE740") {
                guestConnectionTools.Add(button);
                button.IsEnabled = guestConnected;
            }
            return button;
        }

        /// <summary>
        /// Runs the given page script when the browser is ready. It then either closes the window,
        /// for the close style, or returns focus to the browser.
        /// </summary>
        private void AddGuestTool(Panel panel, string glyph, string tooltip, string script, bool close = false) {
            Button button = GuestToolbarButton(glyph, tooltip);
            if (close) {
                button.Background = GuestBrush("#FDE9EC");
                button.Foreground = GuestBrush("#B62840");
                button.BorderBrush = GuestBrush("#F09AAA");
            }
            button.Click += async delegate {
                if (web.CoreWebView2 != null) await web.ExecuteScriptAsync(script);
                if (close) Close(); else web.Focus();
            };
            panel.Children.Add(button);
        }

        /// <summary>
        /// To enter full screen, it first saves bounds, style, resize mode, state and topmost, then
        /// covers the screen the window is on. WindowState is set to Normal before the bounds are
        /// assigned, so those bounds are not ignored while the window is maximized.
        /// </summary>
        private async void ToggleGuestFullscreen()
        {
            if (!guestFullscreen)
            {
                guestSavedBounds = NativeDesktopToolbar.WindowBounds(this);
                guestSavedStyle = WindowStyle;
                guestSavedResize = ResizeMode;
                guestSavedState = WindowState;
                guestSavedTopmost = Topmost;
                Rect screen = NativeDesktopToolbar.ScreenBounds(this);
                WindowState = WindowState.Normal;
                WindowStyle = WindowStyle.None;
                ResizeMode = ResizeMode.NoResize;
                Left = screen.Left;
                Top = screen.Top;
                Width = screen.Width;
                Height = screen.Height;
                Topmost = true;
                guestFullscreen = true;
            }
            else
            {
                // On exit, the bounds are restored before WindowState, so a window that was
                // maximized keeps its earlier normal size when it is later restored.
                Topmost = guestSavedTopmost;
                WindowStyle = guestSavedStyle;
                ResizeMode = guestSavedResize;
                Left = guestSavedBounds.Left;
                Top = guestSavedBounds.Top;
                Width = guestSavedBounds.Width;
                Height = guestSavedBounds.Height;
                WindowState = guestSavedState;
                guestFullscreen = false;
            }
            NativeDesktopToolbar.UpdateFullscreenButton(
                guestFullscreenButton,
                guestFullscreen,
                persian);
            // The page's layout and view are reapplied 80 ms later, after WPF has finished
            // resizing the browser.
            if (web.CoreWebView2 != null)
                await web.ExecuteScriptAsync(
                    "setTimeout(function(){if(window.__almetiaGuestLayout)"
                    + "__almetiaGuestLayout();if(window.__almetiaApplyView)"
                    + "__almetiaApplyView();},80);");
        }

        /// <summary>
        /// Parses a color string with BrushConverter and returns a new brush on each call. A
        /// malformed string throws.
        /// </summary>
        internal static SolidColorBrush GuestBrush(string hex)
        {
            return (SolidColorBrush)new BrushConverter().ConvertFromString(hex);
        }
    }
}
