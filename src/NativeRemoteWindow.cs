// The Almetia viewer (devices page, OpenViewer): a device's remote desktop from the server's web viewer in WebView2, signed in as the account, with the desktop toolbar.
using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading.Tasks;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Web.WebView2.Core;

namespace MeshCentralRouter
{
    internal sealed class NativeRemoteWindow : Window
    {
        // Calls the page's connectDesktop(null,1) once it exists, as the guest page does.
        private const string ConnectScript = "(function(){var t=setInterval(function(){if(typeof window.connectDesktop!=='function')return;clearInterval(t);try{connectDesktop(null,1);}catch(e){}},150);})();";
        /// <summary>
        /// The one browser control for this window. The Closed handler disposes it and ignores any
        /// error from doing so.
        /// </summary>
        private readonly Microsoft.Web.WebView2.Wpf.WebView2 web = new Microsoft.Web.WebView2.Wpf.WebView2();
        private readonly Uri viewerUri;
        private readonly string origin;
        private readonly CookieContainer cookies;
        private readonly MeshCentralServer client;
        private readonly bool trustInvalidCertificate;
        private readonly bool persian;
        /// <summary>
        /// Kept so ToggleFullscreen can switch this button's look between the enter and leave
        /// states through UpdateFullscreenButton.
        /// </summary>
        private Button fullscreenButton;
        private bool fullscreen;
        /// <summary>
        /// This field and the saved style, resize mode, state and topmost fields below are filled
        /// when full screen is entered and read back when it is left. They have meaning only while
        /// fullscreen is true.
        /// </summary>
        private Rect savedBounds;
        private WindowStyle savedStyle;
        private ResizeMode savedResize;
        private WindowState savedState;
        private bool savedTopmost;

        /// <summary>
        /// httpBase must be absolute for the relative "?node=..." form to resolve. The relative
        /// form replaces any query on httpBase and keeps its path. The node id and login cookie are
        /// escaped, so characters such as &amp; or = in them cannot split the query.
        /// </summary>
        public NativeRemoteWindow(Uri httpBase, NodeClass node, CookieContainer cookies, string loginCookie, MeshCentralServer client, bool trustInvalidCertificate, bool persian)
        {
            // The server's viewer page for this device; the login cookie, when the server gave one, signs the page in.
            viewerUri = new Uri(httpBase, "?node=" + Uri.EscapeDataString(node.nodeid) + "&view=desktop"
                + (string.IsNullOrEmpty(loginCookie) ? "" : "&login=" + Uri.EscapeDataString(loginCookie)));
            origin = viewerUri.GetLeftPart(UriPartial.Authority);
            this.cookies = cookies;
            this.client = client;
            this.trustInvalidCertificate = trustInvalidCertificate;
            this.persian = persian;
            Title = T("ریموتو — ", "Almetia — ") + node.name;
            Width = 1120;
            Height = 740;
            MinWidth = 820;
            MinHeight = 560;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ResizeMode = ResizeMode.CanResizeWithGrip;
            Background = NativeGuestWindow.GuestBrush("#020B15");
            FontFamily = NativeProgram.Vazir;
            FlowDirection = persian ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
            // Uses the running assembly's file as the window icon. Any failure is ignored and the
            // default icon stays.
            try { Icon = BitmapFrame.Create(new Uri(Assembly.GetExecutingAssembly().Location)); } catch { }

            // The toolbar is always right-to-left, whatever the language, so the buttons fill from
            // the right edge in the order they are added below.
            var toolbar = new WrapPanel { Background = NativeGuestWindow.GuestBrush("#EAF4FC"), FlowDirection = FlowDirection.RightToLeft, MinHeight = 48 };
            // Tells the page to disconnect with connectDesktop(null,0) before closing. The guard
            // makes the script do nothing when the page has not defined that function.
            var disconnect = Tool(toolbar, "\uE8BB", T("قطع اتصال", "Disconnect"), async b => { await Run("if(window.connectDesktop)connectDesktop(null,0);"); Close(); });
            disconnect.Background = NativeGuestWindow.GuestBrush("#FDE9EC"); disconnect.Foreground = NativeGuestWindow.GuestBrush("#B62840"); disconnect.BorderBrush = NativeGuestWindow.GuestBrush("#F09AAA");
            Tool(toolbar, "\uE8B1", T("صفحه\u200Cکلید", "Keyboard"), b => Run("if(window.showDeskType)showDeskType();"));
            // Uses Require rather than Run, so a false result from the page becomes an error
            // message instead of passing silently.
            Tool(toolbar, "\uE765", "Ctrl+Alt+Del", b => Require("window.__almetiaSendSas()"));
            // SystemKeys is synchronous; a completed task is returned to fit the Func<Button,
            // Task> that Tool expects.
            Tool(toolbar, "\uE782", T("کلیدهای سیستمی", "System keys"), b => { SystemKeys(b); return Task.FromResult(0); });
            // An empty Windows clipboard is reported instead of sent. JavaScriptStringEncode with
            // true adds the surrounding quotes and escapes the text, so it arrives as one
            // JavaScript string literal argument.
            Tool(toolbar, "\uE8C8", T("ارسال کلیپ\u200Cبورد", "Send clipboard"), async b => {
                string text = await NativeClipboardAccess.Read();
                if (text.Length == 0) Error(T("کلیپ\u200Cبورد ویندوز خالی است.", "The Windows clipboard is empty."));
                else await Require("window.__almetiaClipboardTransfer('write'," + HttpUtility.JavaScriptStringEncode(text, true) + ",false)");
            });
            // The host's clipboard does not come back as this script's result. The page posts it
            // later as a "clipboard-text:" web message, which the handler in Initialize writes to
            // the Windows clipboard.
            Tool(toolbar, "\uE896", T("دریافت کلیپ\u200Cبورد", "Receive clipboard"), b => Require("window.__almetiaClipboardTransfer('read','',false)"));
            Tool(toolbar, "\uE7F4", T("انتخاب نمایشگر", "Select display"), b => NativeDesktopToolbar.DisplayMenu(web, b, persian, Error));
            Tool(toolbar, "\uE9D9", T("کیفیت", "Quality"), b => Run("if(window.showDesktopSettings)showDesktopSettings();"));
            var view = Tool(toolbar, "\uE740", T("نوع نمایش — متناسب، کشیده، اندازهٔ واقعی و چرخش", "View mode — fit, stretch, actual size and rotation"), b => NativeDesktopToolbar.ViewMenu(web, b, persian, Error));
            NativeDesktopToolbar.MarkViewMenu(view);
            fullscreenButton = Tool(toolbar, "\uE740", T("تمام\u200Cصفحه", "Full Screen"), b => ToggleFullscreen());

            // Row 0 takes the toolbar's own height; row 1 is the default star row, so the browser
            // gets the rest of the window.
            var page = new Grid();
            page.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            page.RowDefinitions.Add(new RowDefinition());
            page.Children.Add(toolbar);
            Grid.SetRow(web, 1);
            page.Children.Add(web);
            Content = page;
            // Escape is taken only while in full screen, where it leaves full screen. At other
            // times the key is left unhandled.
            PreviewKeyDown += async (s, e) => { if (e.Key == Key.Escape && fullscreen) { e.Handled = true; await ToggleFullscreen(); } };
            new NativeClipboardKeyboard(web, this, Error, persian);
            // All WebView2 setup waits until the window has loaded. Until it finishes,
            // CoreWebView2 is null, so Run does nothing and Require reports the desktop as not
            // connected.
            Loaded += async delegate { await Initialize(); };
            Closed += delegate { try { web.Dispose(); } catch { } };
        }

        private async Task Initialize()
        {
            try
            {
                // If the runtime check fails, the window closes with no message from this method.
                if (!await NativeProgram.EnsureWebView2RuntimeAsync(this)) { Close(); return; }
                // The profile folder sits under the local application data folder and is named
                // with this assembly's version, so each version keeps its own browser data.
                string userData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Almetia-Win", "ViewerWebView-" + typeof(NativeRemoteWindow).Assembly.GetName().Version);
                // A null browser folder lets WebView2 pick the installed runtime.
                await web.EnsureCoreWebView2Async(await CoreWebView2Environment.CreateAsync(null, userData));
                CoreWebView2 core = web.CoreWebView2;
                // These scripts are registered before any navigation, so they run in this order on
                // every document, reloads included. ConnectScript comes last and polls until the
                // page's connectDesktop exists.
                foreach (string script in new[] { NativeDesktopToolbar.ClipboardScript, NativeDesktopToolbar.SasScript, NativeDesktopToolbar.BuildViewScript(), ConnectScript })
                    await core.AddScriptToExecuteOnDocumentCreatedAsync(script);
                core.Settings.AreDevToolsEnabled = false;
                core.Settings.AreDefaultContextMenusEnabled = false;
                core.Settings.IsStatusBarEnabled = false;
                // Every permission the page asks for is denied.
                core.PermissionRequested += (s, e) => { e.State = CoreWebView2PermissionState.Deny; e.Handled = true; };
                // Marking the request handled without supplying a window means no popup ever
                // opens.
                core.NewWindowRequested += (s, e) => { e.Handled = true; };
                // Same rule as the guest window: an invalid certificate is accepted only when allowed, and only for the server's origin.
                core.ServerCertificateErrorDetected += (s, e) => {
                    // Default leaves WebView2's normal certificate handling in place. AlwaysAllow
                    // is chosen only when both the flag is set and the failing address has the
                    // viewer's origin.
                    e.Action = trustInvalidCertificate && SameOrigin(e.RequestUri) ? CoreWebView2ServerCertificateErrorAction.AlwaysAllow : CoreWebView2ServerCertificateErrorAction.Default;
                };
                // The client's identification headers go with every request to the server's origin, as on the control channel.
                core.AddWebResourceRequestedFilter(origin + "/*", CoreWebView2WebResourceContext.All);
                core.WebResourceRequested += (s, e) => {
                    // When the client has no application headers, requests go out unchanged.
                    // SameOrigin is checked again, on top of the filter's pattern.
                    if (client.applicationHeaders != null && SameOrigin(e.Request.Uri))
                        foreach (var header in client.applicationHeaders) e.Request.Headers.SetHeader(header.Key, header.Value);
                };
                // Messages from any other origin are ignored. A message that is not a string makes
                // TryGetWebMessageAsString throw, and it is dropped.
                core.WebMessageReceived += async (s, e) => {
                    string message;
                    if (!SameOrigin(e.Source)) return;
                    try { message = e.TryGetWebMessageAsString(); } catch { return; }
                    // 10 is the length of "sas-error:". The rest of the message is handed to
                    // SasError to build the text shown.
                    if (message.StartsWith("sas-error:")) Error(NativeDesktopToolbar.SasError(message.Substring(10), persian));
                    else if (message == "clipboard-error") Error(T("انتقال کلیپ\u200Cبورد انجام نشد؛ اتصال و مجوز کاربر میزبان را بررسی کنید.", "Clipboard transfer failed; check the connection and host user permissions."));
                    else if (message.StartsWith("clipboard-text:"))
                    {
                        // A failure writing the Windows clipboard is shown with its message
                        // instead of ending the handler.
                        try { await NativeClipboardAccess.Write(message.Substring("clipboard-text:".Length)); }
                        catch (Exception ex) { Error(ex.Message); }
                    }
                };
                // The account's session cookies from sign-in.
                if (cookies != null)
                    foreach (Cookie cookie in cookies.GetCookies(viewerUri))
                        core.CookieManager.AddOrUpdateCookie(core.CookieManager.CreateCookieWithSystemNetCookie(cookie));
                // Navigation is started last, so the scripts, handlers and cookies are all in
                // place for the first request.
                web.Source = viewerUri;
            }
            catch (Exception ex)
            {
                // Any failure in the setup above is reported and closes the window, so no
                // half-built viewer stays open.
                Error(T("صفحه اتصال اجرا نشد: ", "The connection page could not start: ") + ex.Message);
                Close();
            }
        }

        /// <summary>
        /// Builds a uniform toolbar button, appends it to the panel and returns it so the caller
        /// can restyle or keep it. Exceptions from the click action are caught and shown, so they
        /// never leave the async event handler.
        /// </summary>
        private Button Tool(Panel toolbar, string glyph, string tooltip, Func<Button, Task> click)
        {
            var button = new Button { Content = AlmetiaUiAssets.Icon(glyph, 25, true), ToolTip = tooltip, Width = 43, Height = 38, Margin = new Thickness(3, 5, 3, 5),
                Background = Brushes.White, Foreground = NativeGuestWindow.GuestBrush("#185681"), BorderBrush = NativeGuestWindow.GuestBrush("#91BCE0"), BorderThickness = new Thickness(1), Cursor = Cursors.Hand };
            button.Click += async delegate { try { await click(button); } catch (Exception ex) { Error(ex.Message); } };
            toolbar.Children.Add(button);
            return button;
        }

        /// <summary>
        /// Runs a script without checking its result, then moves focus back to the browser so later
        /// keys go to the remote desktop.
        /// </summary>
        private async Task Run(string script)
        {
            if (web.CoreWebView2 != null) await web.ExecuteScriptAsync(script);
            web.Focus();
        }

        // For the page functions that return false when the desktop is not connected or a request is pending.
        private async Task Require(string script)
        {
            // Wrapping the call in !!( ) turns any return value into a boolean. ExecuteScriptAsync
            // returns it as JSON text, so the result is compared with "true". For example, a
            // function returning undefined yields "false" and the error is shown.
            if (web.CoreWebView2 == null || await web.ExecuteScriptAsync("!!(" + script + ")") != "true")
                Error(T("دسکتاپ هنوز متصل نیست یا درخواست قبلی در حال انجام است.", "The desktop is not connected yet, or a previous request is still pending."));
            web.Focus();
        }

        // The combos of __almetiaSendCombo: flags 2 Alt, 16 Windows, 9 Ctrl+Shift.
        private void SystemKeys(Button button)
        {
            // A new menu is built on every click, attached to the button and opened at it.
            var menu = new ContextMenu { FontFamily = NativeProgram.Vazir, FlowDirection = persian ? FlowDirection.RightToLeft : FlowDirection.LeftToRight };
            // Each tuple is a label, the flags value and the key value passed to
            // __almetiaSendCombo.
            foreach (var item in new[] { Tuple.Create("Alt + Tab", 2, 9), Tuple.Create(T("کلید Windows", "Windows key"), 16, 0), Tuple.Create("Ctrl + Shift + Esc", 9, 27) })
            {
                var entry = new MenuItem { Header = item.Item1 };
                entry.Click += async delegate { await Require("window.__almetiaSendCombo(" + item.Item2 + "," + item.Item3 + ")"); };
                menu.Items.Add(entry);
            }
            button.ContextMenu = menu;
            menu.PlacementTarget = button;
            menu.IsOpen = true;
        }

        private async Task ToggleFullscreen()
        {
            if (!fullscreen)
            {
                // Geometry and chrome are saved before anything changes. The state is set to
                // Normal first, because a maximized window does not place itself by Left, Top,
                // Width and Height.
                savedBounds = NativeDesktopToolbar.WindowBounds(this);
                savedStyle = WindowStyle; savedResize = ResizeMode; savedState = WindowState; savedTopmost = Topmost;
                Rect screen = NativeDesktopToolbar.ScreenBounds(this);
                WindowState = WindowState.Normal;
                WindowStyle = WindowStyle.None; ResizeMode = ResizeMode.NoResize;
                Left = screen.Left; Top = screen.Top; Width = screen.Width; Height = screen.Height;
                Topmost = true;
            }
            else
            {
                // The style and bounds are restored before the state. That way a window that was
                // maximized maximizes again over its restored normal bounds.
                Topmost = savedTopmost; WindowStyle = savedStyle; ResizeMode = savedResize;
                Left = savedBounds.Left; Top = savedBounds.Top; Width = savedBounds.Width; Height = savedBounds.Height;
                WindowState = savedState;
            }
            fullscreen = !fullscreen;
            NativeDesktopToolbar.UpdateFullscreenButton(fullscreenButton, fullscreen, persian);
            // After 80 ms the page reapplies its view mode, once the new window size has taken
            // effect.
            await Run("setTimeout(function(){if(window.__almetiaApplyView)__almetiaApplyView();},80);");
        }

        /// <summary>
        /// Returns false for relative or unparsable addresses. Otherwise it compares the address's
        /// scheme, host and port with origin, ignoring case.
        /// </summary>
        private bool SameOrigin(string uri)
        {
            Uri parsed;
            return Uri.TryCreate(uri, UriKind.Absolute, out parsed) && string.Equals(parsed.GetLeftPart(UriPartial.Authority), origin, StringComparison.OrdinalIgnoreCase);
        }

        private string T(string fa, string en) { return persian ? fa : en; }

        /// <summary>
        /// Every message, errors included, is shown as an information box owned by this window.
        /// </summary>
        private void Error(string text) { NativeProgram.SystemMessage(this, text, "Almetia", MessageBoxButton.OK, MessageBoxImage.Information, persian); }

    }
}
