/*
 * Builds the desktop toolbar pieces that sit around a WebView2 page: JavaScript strings injected
 * into the page, and WPF context menus that call into them through ExecuteScriptAsync. ViewScript
 * keeps the remote desktop canvas sized to one of three view modes. BuildViewScript seeds that
 * script with the mode saved in the registry, and ViewMenu changes the mode and saves each
 * successful choice. DisplayMenu lists and switches remote displays through DisplayScript.
 * SasScript, ClipboardScript and ControlAvailabilityScript wrap or poll the page's desktop object
 * and report back as chrome.webview.postMessage strings, and SasError turns a reported code into
 * text. The remaining helpers measure window and screen rectangles.
 */
using System;
using System.IO.Compression;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Windows.Automation.Peers;
using System.Windows.Media.Effects;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Security.AccessControl;
using Microsoft.Win32;
using System.Media;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Web.Script.Serialization;
using System.Xml.Serialization;


namespace MeshCentralRouter
{
    /// <summary>
    /// Holds no state of its own; all state these helpers share lives in window globals inside the
    /// page, so the scripts must be injected before the menus call into them.
    /// </summary>
    internal static class NativeDesktopToolbar
    {
        /// <summary>
        /// Default registry location under the current-user hive; ReadViewMode and SaveViewMode
        /// both accept another key path.
        /// </summary>
        private const string ViewPreferenceKey = @"HKEY_CURRENT_USER\SOFTWARE\Almetia\AlmetiaWin";
        /// <summary>
        /// Defaults to 'stretch' unless the injected initial mode is one of the three known words.
        /// The css helper writes a property only when its value or its important priority differs,
        /// so the 250 ms reapply timer does not rewrite unchanged styles. In stretch mode the
        /// canvas takes the window size. In fit mode it is scaled by the smaller ratio and floored,
        /// with a minimum of 1 px: a 960x600 window and a 1920x1080 canvas give scale min(0.5,
        /// 0.556) = 0.5, so the canvas is 960x540, centred by flex. In actual mode it keeps its
        /// pixel size and the parent scrolls. Rotation returns false unless desktop.State is 3 and
        /// setRotation exists.
        /// </summary>
        internal const string ViewScript = @"(function(){
window.__almetiaViewMode=['fit','stretch','actual'].indexOf(window.__almetiaInitialViewMode)>=0?window.__almetiaInitialViewMode:'stretch';
function css(element,name,value){if(element.style.getPropertyValue(name)!==value||element.style.getPropertyPriority(name)!=='important')element.style.setProperty(name,value,'important');}
window.__almetiaApplyView=function(){
 var parent=document.getElementById('DeskParent'),canvas=document.getElementById('Desk');
 if(!parent||!canvas||!canvas.width||!canvas.height||!document.head)return;
 if(!document.getElementById('__almetiaViewStyles')){
  var style=document.createElement('style');style.id='__almetiaViewStyles';
  style.textContent='html,body{width:100%!important;height:100%!important;margin:0!important;padding:0!important;overflow:hidden!important}#p11,#deskarea0,#deskarea3x{position:fixed!important;inset:0!important;width:100%!important;height:100%!important;min-height:0!important;max-width:none!important;max-height:none!important;margin:0!important;padding:0!important;box-sizing:border-box!important;overflow:hidden!important}#DeskParent{position:fixed!important;inset:0!important;z-index:20!important;width:100%!important;height:100%!important;min-height:0!important;max-width:none!important;max-height:none!important;margin:0!important;padding:0!important;box-sizing:border-box!important;background:#000!important}#Desk{display:block!important;max-width:none!important;max-height:none!important;flex:none!important}';
  document.head.appendChild(style);
 }
 var w=Math.max(1,window.innerWidth),h=Math.max(1,window.innerHeight),mode=window.__almetiaViewMode;
 css(parent,'width',w+'px');css(parent,'height',h+'px');
 css(parent,'display',mode==='fit'?'flex':'block');css(parent,'align-items','center');css(parent,'justify-content','center');css(parent,'overflow',mode==='actual'?'auto':'hidden');
 var scale=Math.min(w/canvas.width,h/canvas.height),cw=canvas.width,ch=canvas.height;
 if(mode==='stretch'){cw=w;ch=h;}else if(mode==='fit'){cw=Math.max(1,Math.floor(cw*scale));ch=Math.max(1,Math.floor(ch*scale));}
 css(canvas,'width',cw+'px');css(canvas,'height',ch+'px');css(canvas,'margin','0');
};
window.__almetiaSetViewMode=function(mode){if(['fit','stretch','actual'].indexOf(mode)<0)return false;window.__almetiaViewMode=mode;window.deskAspectRatio=mode==='stretch'?2:mode==='actual'?1:0;window.__almetiaApplyView();var parent=document.getElementById('DeskParent');if(parent){parent.scrollLeft=0;parent.scrollTop=0;}return true;};
window.__almetiaRotateView=function(direction){var d=window.desktop;if(!d||d.State!==3||!d.m||!d.m.setRotation)return false;d.m.setRotation(d.m.rotation+direction);window.__almetiaApplyView();return true;};
window.addEventListener('resize',function(){requestAnimationFrame(window.__almetiaApplyView);});
window.setInterval(window.__almetiaApplyView,250);
})();";
        /// <summary>
        /// Returns null unless the desktop is connected. When no display list has arrived but the
        /// screen size is known, it builds one: zero or one ScreenInfo entry gives only key 1, and
        /// three entries give 65535 ('All Displays') plus keys 1 to 3. The result is a JSON string,
        /// so it reaches C# double-encoded.
        /// </summary>
        internal const string DisplayScript = @"(function(){var d=window.desktop;if(!d||d.State!==3||!d.m)return null;var m=d.m,list=m.displays||{};if(Object.keys(list).length===0&&m.ScreenWidth>0&&m.ScreenHeight>0){var screens=m.ScreenInfo||{},count=Object.keys(screens).length;list={};if(count<=1)list[1]='Display 1';else{list[65535]='All Displays';for(var i=1;i<=count;i++)list[i]='Display '+i;}}return JSON.stringify({displays:list,selected:m.selectedDisplay||0});})();";
        /// <summary>
        /// Allows one request at a time, and returns false while one is pending. The
        /// control-command hook is installed once per desktop object. It consumes every almetiaSas
        /// reply instead of passing it on, and clears the pending request only when the requestId
        /// matches. A result other than 1 posts 'sas-error:' plus that result, and no reply within
        /// 5 s posts 'sas-error:timeout'.
        /// </summary>
        internal const string SasScript = @"(function(){var pending=null;window.__almetiaSendSas=function(){var d=window.desktop;if(!d||d.State!==3||!d.sendCtrlMsg||pending)return false;if(!d.__almetiaSasHook){d.__almetiaSasHook=true;var previous=d.xxOnControlCommand;d.xxOnControlCommand=function(raw){var m;try{m=JSON.parse(raw);}catch(e){}if(m&&m.type==='almetiaSas'){if(pending===m.requestId){pending=null;if(m.result!==1)window.chrome.webview.postMessage('sas-error:'+m.result);}return;}return previous.call(d,raw);};}var id='sas-'+Date.now().toString(36)+'-'+Math.random().toString(36).slice(2);pending=id;d.sendCtrlMsg(JSON.stringify({ctrlChannel:'102938',type:'almetiaSas',requestId:id}));setTimeout(function(){if(pending===id){pending=null;window.chrome.webview.postMessage('sas-error:timeout');}},5000);return true;};})();";
        /// <summary>
        /// Polls every 200 ms and posts only when readiness changes. The first tick always posts,
        /// because last starts as null. Ready requires a connected desktop whose nodeid matches the
        /// current node, and a file-binding token string of at least 16 characters.
        /// </summary>
        internal const string ControlAvailabilityScript = @"(function(){var last=null;setInterval(function(){var d=window.desktop,b=window.__almetiaFileBinding,n=window.currentNode;var ready=!!(d&&d.State===3&&b&&n&&d.nodeid===n._id&&typeof b.token==='string'&&b.token.length>=16);if(last===ready)return;last=ready;if(window.chrome&&chrome.webview)chrome.webview.postMessage(ready?'desktop-control-ready':'desktop-control-not-ready');},200);})();";
        /// <summary>
        /// Transfers allow one pending read or write at a time. A failed reply or 5 s without a
        /// reply posts 'clipboard-error'. A successful write with paste true then sends combo flags
        /// 8 with key 86. Every 250 ms the watcher subscribes once per connected desktop object,
        /// and it resets when the desktop disconnects so that a reconnect subscribes again.
        /// 'changed' pushes are forwarded only for the current watchId on that same connected
        /// desktop. SendCombo presses the modifiers in a fixed order, then the key, and releases in
        /// reverse, so the key goes up first.
        /// </summary>
        internal const string ClipboardScript = @"(function(){var pending=null,watchId=null,watchDesktop=null;function post(value){try{window.chrome.webview.postMessage(value);}catch(e){}}function installHook(d){if(!d.__almetiaClipboardHook){d.__almetiaClipboardHook=true;var previous=d.xxOnControlCommand;d.xxOnControlCommand=function(raw){var message;try{message=JSON.parse(raw);}catch(e){}if(message&&message.type==='almetiaClipboard'){if(message.action==='changed'){if(message.requestId===watchId&&watchDesktop===d&&d.State===3&&message.ok&&typeof message.text==='string')post('clipboard-text:'+message.text);return;}if(!pending||message.requestId!==pending.id)return;var operation=pending;pending=null;if(!message.ok){post('clipboard-error');return;}if(message.action==='read'&&typeof message.text==='string')post('clipboard-text:'+message.text);if(message.action==='write'&&operation.paste&&window.__almetiaSendCombo)window.__almetiaSendCombo(8,86);return;}return previous.call(d,raw);};}}window.__almetiaClipboardTransfer=function(action,text,paste){var d=window.desktop;if(!d||d.State!==3||!d.sendCtrlMsg||pending)return false;var id=Date.now().toString(36)+'-'+Math.random().toString(36).slice(2);pending={id:id,paste:paste===true};installHook(d);d.sendCtrlMsg(JSON.stringify({ctrlChannel:'102938',type:'almetiaClipboard',action:action,text:text,requestId:id}));setTimeout(function(){if(pending&&pending.id===id){pending=null;post('clipboard-error');}},5000);return true;};window.__almetiaSendCombo=function(flags,key){var d=window.desktop;if(!d||d.State!==3||!d.m||!d.m.SendKeyMsgKC||!d.m.KeyAction)return false;var a=[],b=[],k=d.m.KeyAction;if(flags&1){a.push([k.DOWN,16,false]);b.push([k.UP,16,false]);}if(flags&2){a.push([k.DOWN,18,false]);b.push([k.UP,18,false]);}if(flags&8){a.push([k.DOWN,17,false]);b.push([k.UP,17,false]);}if(flags&16){a.push([k.DOWN,91,true]);b.push([k.UP,91,true]);}if(key){var ex=(key>=33&&key<=40)||key===45||key===46;a.push([k.DOWN,key,ex]);b.push([k.UP,key,ex]);}b.reverse();d.m.SendKeyMsgKC(a.concat(b));return true;};if(typeof setInterval==='function')setInterval(function(){var d=window.desktop;if(!d||d.State!==3||!d.sendCtrlMsg){watchId=null;watchDesktop=null;return;}if(watchDesktop===d)return;if(pending)return;/* Baseline is kept by the host watcher; never fetch old private text. */installHook(d);watchDesktop=d;watchId='watch-'+Date.now().toString(36)+'-'+Math.random().toString(36).slice(2);d.sendCtrlMsg(JSON.stringify({ctrlChannel:'102938',type:'almetiaClipboard',action:'watch',requestId:watchId}));},250);})();";

        private static bool ValidViewMode(string mode)
        {
            return mode == "stretch" || mode == "fit" || mode == "actual";
        }

        /// <summary>
        /// Falls back to "stretch" when the value is missing, unreadable or unknown. A missing key
        /// makes GetValue return null, which Convert.ToString turns into an empty string that fails
        /// validation.
        /// </summary>
        internal static string ReadViewMode(string preferenceKey = ViewPreferenceKey)
        {
            try
            {
                string mode = Convert.ToString(Registry.GetValue(preferenceKey, "DesktopViewMode", "stretch"));
                return ValidViewMode(mode) ? mode : "stretch";
            }
            catch { return "stretch"; }
        }

        /// <summary>
        /// Rejects unknown modes before writing, so ReadViewMode never has to clean up bad data
        /// written here. Registry errors propagate to the caller.
        /// </summary>
        internal static void SaveViewMode(string mode, string preferenceKey = ViewPreferenceKey)
        {
            if (!ValidViewMode(mode)) throw new ArgumentException("Invalid desktop view mode", "mode");
            Registry.SetValue(preferenceKey, "DesktopViewMode", mode, RegistryValueKind.String);
        }

        /// <summary>
        /// ReadViewMode returns only one of three fixed words, so the quoted JavaScript literal
        /// holds exactly that word. The prefix must come before ViewScript, because the script
        /// reads it at start-up.
        /// </summary>
        internal static string BuildViewScript()
        {
            return "window.__almetiaInitialViewMode='" + ReadViewMode() + "';" + ViewScript;
        }

        /// <summary>
        /// Rebuilds the menu on every call, so the check marks reflect the mode the page currently
        /// reports. A page that has not loaded yet (a null CoreWebView2) makes the call do nothing.
        /// </summary>
        internal static async Task ViewMenu(Microsoft.Web.WebView2.Wpf.WebView2 web, Button button, bool persian, Action<string> error)
        {
            if (web.CoreWebView2 == null) return;
            try
            {
                JavaScriptSerializer serializer = new JavaScriptSerializer();
                // ExecuteScriptAsync returns JSON, so the JavaScript string comes back quoted;
                // deserializing it as a string yields the bare mode word.
                string current = serializer.Deserialize<string>(await web.ExecuteScriptAsync("window.__almetiaViewMode||'stretch';"));
                ContextMenu menu = new ContextMenu();
                menu.FontFamily = NativeProgram.Vazir;
                menu.FlowDirection = persian ? System.Windows.FlowDirection.RightToLeft : System.Windows.FlowDirection.LeftToRight;
                foreach (var choice in new[] {
                    new { Id = "fit", Title = persian ? "جا دادن در پنجره — حفظ نسبت تصویر" : "Fit to window — preserve aspect ratio" },
                    new { Id = "stretch", Title = persian ? "کشیدن تصویر — پر کردن کل پنجره" : "Stretch — fill the entire window" },
                    new { Id = "actual", Title = persian ? "اندازهٔ واقعی — ۱:۱" : "Actual size — 1:1" }
                })
                {
                    MenuItem item = new MenuItem();
                    item.Header = choice.Title;
                    item.IsCheckable = true;
                    item.IsChecked = current == choice.Id;
                    item.Click += async (sender, args) =>
                    {
                        try
                        {
                            // The JSON result "true" means the page accepted the mode. An unknown
                            // mode or a page without the view script gives another result, which
                            // is reported through the catch below.
                            string result = await web.ExecuteScriptAsync("window.__almetiaSetViewMode('" + choice.Id + "');");
                            if (result != "true") throw new InvalidOperationException(persian ? "حالت نمایش اعمال نشد." : "The view mode was not applied.");
                            // A save failure is reported on its own: the mode stays applied for
                            // this session but will not be restored next time.
                            try { SaveViewMode(choice.Id); }
                            catch (Exception ex) { error((persian ? "حالت نمایش تغییر کرد، اما ذخیرهٔ آن برای اتصال‌های بعدی انجام نشد: " : "The view mode changed, but could not be saved for future connections: ") + ex.Message); }
                            // Returns keyboard focus to the browser so input goes to the remote
                            // desktop again after the menu closes.
                            web.Focus();
                        }
                        catch (Exception ex) { error((persian ? "تغییر نوع نمایش انجام نشد: " : "Could not change the view mode: ") + ex.Message); }
                    };
                    menu.Items.Add(item);
                }
                menu.Items.Add(new Separator());
                // Each step is added to the current rotation by __almetiaRotateView; its false
                // result when the desktop is not ready is ignored.
                foreach (int step in new[] { -1, 1 })
                {
                    MenuItem rotation = new MenuItem();
                    rotation.Header = step < 0 ? (persian ? "چرخش به چپ" : "Rotate left") : (persian ? "چرخش به راست" : "Rotate right");
                    rotation.Click += async (sender, args) =>
                    {
                        await web.ExecuteScriptAsync("window.__almetiaRotateView(" + step + ");");
                        web.Focus();
                    };
                    menu.Items.Add(rotation);
                }
                // Attaching the menu and its placement target before opening it positions the menu
                // against the button.
                button.ContextMenu = menu;
                menu.PlacementTarget = button;
                menu.IsOpen = true;
            }
            catch (Exception ex) { error((persian ? "تغییر نوع نمایش انجام نشد: " : "Could not change the view mode: ") + ex.Message); }
        }

        internal static void MarkViewMenu(Button button)
        {
            button.Content = AlmetiaUiAssets.DisplayModeIcon();
        }

        /// <summary>
        /// The tooltip mentions Esc only in full-screen mode, where it is the way out.
        /// </summary>
        internal static void UpdateFullscreenButton(Button button, bool fullscreen, bool persian)
        {
            button.Content = fullscreen ? AlmetiaUiAssets.ExitFullscreenIcon() : AlmetiaUiAssets.Icon("\uE740", 25, true);
            button.ToolTip = fullscreen ? (persian ? "خروج از تمام‌صفحه (Esc)" : "Exit full screen (Esc)") : (persian ? "تمام‌صفحه" : "Full screen");
        }

        /// <summary>
        /// Gives the window's normal-state rectangle, for saving or restoring it around full
        /// screen.
        /// </summary>
        internal static Rect WindowBounds(Window window)
        {
            // When maximized or minimized, the live size is not the normal one, so RestoreBounds
            // is used unless it is empty.
            if (window.WindowState != WindowState.Normal && !window.RestoreBounds.IsEmpty)
                return window.RestoreBounds;
            // Before layout ActualWidth is 0, so the requested Width stands in; unset Left and Top
            // are NaN and become 0.
            double width = window.ActualWidth > 0 ? window.ActualWidth : window.Width;
            double height = window.ActualHeight > 0 ? window.ActualHeight : window.Height;
            return new Rect(double.IsNaN(window.Left) ? 0 : window.Left, double.IsNaN(window.Top) ? 0 : window.Top, width, height);
        }

        /// <summary>
        /// Screen.FromHandle reports device pixels. The composition target's TransformFromDevice
        /// converts them to WPF units: at 150% scaling a 2880x1620 screen becomes 1920x1080.
        /// Without a presentation source the raw pixels are returned.
        /// </summary>
        internal static Rect ScreenBounds(Window window)
        {
            System.Windows.Forms.Screen screen = System.Windows.Forms.Screen.FromHandle(new WindowInteropHelper(window).Handle);
            Rect bounds = new Rect(screen.Bounds.Left, screen.Bounds.Top, screen.Bounds.Width, screen.Bounds.Height);
            PresentationSource source = PresentationSource.FromVisual(window);
            if (source != null && source.CompositionTarget != null)
                return new MatrixTransform(source.CompositionTarget.TransformFromDevice).TransformBounds(bounds);
            return bounds;
        }

        /// <summary>
        /// Codes -1, -2 and -6 each get a specific message. Any other code, including 'timeout'
        /// posted by SasScript, gets the generic one.
        /// </summary>
        internal static string SasError(string code, bool persian)
        {
            if (code == "-1") return persian
                ? "این اتصال از عامل موقتِ نشست کاربر استفاده می‌کند و Ctrl+Alt+Del ندارد. برای اتصال مدیریتی، دستگاه مربوط به ایجنت دائمی را از بخش دستگاه‌ها انتخاب کنید."
                : "This connection uses the user's temporary session Agent and cannot send Ctrl+Alt+Del. For administrative access, select the permanent service Agent in Devices.";
            if (code == "-2") return persian
                ? "سیاست امنیتی ویندوزِ میزبان اجازهٔ ارسال Ctrl+Alt+Del توسط سرویس را نمی‌دهد. سیاست سازمان به‌صورت خودکار تغییر داده نمی‌شود."
                : "The host Windows policy does not allow service-generated Ctrl+Alt+Del. Your organization's policy is not automatically overridden.";
            if (code == "-6") return persian
                ? "موتور سرویس torremex روی میزبان باید به‌روزرسانی شود؛ تغییر برنامهٔ این رایانه به‌تنهایی کافی نیست."
                : "Update the Almetia host service engine; updating only this client is not enough.";
            return persian
                ? "Ctrl+Alt+Del ارسال نشد. اتصال، نشست انتخاب‌شده و وضعیت سرویس میزبان را بررسی کنید."
                : "Ctrl+Alt+Del could not be sent. Check the connection, selected session and host service.";
        }

        internal static async Task DisplayMenu(Microsoft.Web.WebView2.Wpf.WebView2 web, Button button, bool persian, Action<string> error)
        {
            if (web.CoreWebView2 == null) { error(persian ? "اتصال هنوز برقرار نشده است." : "The desktop is not connected yet."); return; }
            try
            {
                // Asks the page to refresh its display numbers before they are read.
                await web.ExecuteScriptAsync("if(window.desktop&&desktop.State===3&&desktop.m&&desktop.m.GetDisplayNumbers)desktop.m.GetDisplayNumbers();");
                // A fixed wait for the reply. A slower reply leaves the previous or fallback list
                // in place for this menu.
                await Task.Delay(150);
                JavaScriptSerializer serializer = new JavaScriptSerializer();
                string json = serializer.Deserialize<string>(await web.ExecuteScriptAsync(DisplayScript));
                // The second deserialization decodes the JSON text produced inside the page. A
                // null script result arrives as "null", becomes a null string and leaves state
                // null.
                Dictionary<string, object> state = string.IsNullOrEmpty(json) ? null : serializer.Deserialize<Dictionary<string, object>>(json);
                Dictionary<string, object> displays = state == null ? null : state["displays"] as Dictionary<string, object>;
                if (displays == null || displays.Count == 0)
                {
                    error(persian ? "اطلاعات نمایشگر هنوز دریافت نشده است؛ ابتدا منتظر تصویر بمانید." : "Display information is not available yet; wait for the desktop image.");
                    return;
                }
                ContextMenu menu = new ContextMenu();
                menu.FontFamily = NativeProgram.Vazir;
                menu.FlowDirection = persian ? System.Windows.FlowDirection.RightToLeft : System.Windows.FlowDirection.LeftToRight;
                foreach (KeyValuePair<string, object> displayPair in displays)
                {
                    int number;
                    // Skips keys outside 0..65535 and any that are not integers, so only numbers
                    // that can be passed to SetDisplay become items.
                    if (!int.TryParse(displayPair.Key, out number) || number < 0 || number > 65535) continue;
                    int selected = Convert.ToInt32(state["selected"]);
                    string title = number == 65535 ? (persian ? "همهٔ نمایشگرها" : "All displays") : (persian ? "نمایشگر " : "Display ") + number;
                    MenuItem item = new MenuItem();
                    item.Header = title;
                    item.IsCheckable = true;
                    // A single listed display is always shown as checked, even when the reported
                    // selection is 0.
                    item.IsChecked = selected == number || displays.Count == 1;
                    item.Click += async (sender, args) =>
                    {
                        // The number is an integer parsed above, so it is inserted into the script
                        // as a plain numeric literal.
                        await web.ExecuteScriptAsync("if(window.desktop&&desktop.State===3&&desktop.m&&desktop.m.SetDisplay)desktop.m.SetDisplay(" + number + ");");
                        web.Focus();
                    };
                    menu.Items.Add(item);
                }
                button.ContextMenu = menu;
                menu.PlacementTarget = button;
                menu.IsOpen = true;
            }
            catch (Exception ex) { error((persian ? "انتخاب نمایشگر انجام نشد: " : "Could not select a display: ") + ex.Message); }
        }
    }
}
