/*
 * Forwards keystrokes from a WPF WebView2 control into a page-side remote desktop object by
 * running script, and bridges Ctrl+V and Ctrl+C to a page clipboard transfer function. Down and Up
 * pass keys through Forward, which records each key whose down event the page accepted. Up
 * forwards only recorded keys, and Release sends key-ups for any still held when the window
 * deactivates or closes. Failures go to the error callback unless the window is closing.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Web;
using System.Windows;
using System.Windows.Input;
using Microsoft.Web.WebView2.Wpf;

namespace MeshCentralRouter
{
    internal sealed class NativeClipboardKeyboard
    {
        private readonly WebView2 web;
        private readonly Action<string> error;
        private readonly bool persian;
        private bool copying;
        private bool pasting;
        private bool closing;
        /// <summary>
        /// Maps virtual-key codes held down on the remote side to their extended flag; an entry
        /// exists only after the page accepted the down event.
        /// </summary>
        private readonly Dictionary<int, bool> keys = new Dictionary<int, bool>();

        internal NativeClipboardKeyboard(WebView2 web, Window owner, Action<string> error, bool persian)
        {
            this.web = web;
            this.error = error;
            this.persian = persian;
            web.PreviewKeyDown += Down;
            web.PreviewKeyUp += Up;
            // Releasing on deactivation keeps keys from staying stuck down remotely once focus
            // leaves; Closing also sets closing so later failures are not reported.
            owner.Deactivated += async delegate { await Release(); };
            owner.Closing += async delegate { closing = true; await Release(); };
        }

        private async void Down(object sender, KeyEventArgs e)
        {
            Key key = e.Key == Key.System ? e.SystemKey : e.Key;
            bool ctrl = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
            // Unmodified non-modifier keys pass through to the control only while no forwarded key
            // is held; otherwise every key is captured.
            if (Keyboard.Modifiers == ModifierKeys.None && !Modifier(key) && keys.Count == 0) return;
            e.Handled = true;
            try
            {
                if (ctrl && key == Key.V)
                {
                    // Ctrl+V is never forwarded as a keystroke, and the flag drops repeats while a
                    // read or transfer is still running.
                    if (pasting) return; pasting = true;
                    try
                    {
                        string value = await NativeClipboardAccess.Read();
                        if (value.Length == 0) return;
                        // Passing true adds surrounding quotes, making the text a JavaScript
                        // string literal; the script result comes back serialized, so success is
                        // the text "true".
                        string write = await web.ExecuteScriptAsync("window.__almetiaClipboardTransfer('write'," + HttpUtility.JavaScriptStringEncode(value, true) + ",true);");
                        if (write != "true") throw new InvalidOperationException(persian ? "کلیپ‌بورد آماده نیست یا انتقال قبلی هنوز در حال انجام است." : "Clipboard is unavailable or another transfer is pending.");
                    }
                    finally { pasting = false; }
                }
                else
                {
                    // Ctrl+C is forwarded as a keystroke first so the remote side copies its
                    // selection before the page clipboard is read.
                    await Forward(true, key);
                    if (ctrl && key == Key.C && !copying)
                    {
                        copying = true;
                        try
                        {
                            // The delay gives the remote copy time to land; a second Ctrl+C in
                            // this window is forwarded but does not trigger another read.
                            await Task.Delay(450);
                            if (closing) return;
                            string result = await web.ExecuteScriptAsync("window.__almetiaClipboardTransfer('read',null,false);");
                            if (result != "true") throw new InvalidOperationException(persian ? "کلیپ‌بورد آماده نیست یا انتقال قبلی هنوز در حال انجام است." : "Clipboard is unavailable or another transfer is pending.");
                        }
                        finally { copying = false; }
                    }
                }
            }
            catch (Exception ex) { if (!closing) error(ex.Message); }
        }

        private async void Up(object sender, KeyEventArgs e)
        {
            Key key = e.Key == Key.System ? e.SystemKey : e.Key;
            // A key-up whose down was passed through or rejected is left to the control.
            if (!keys.ContainsKey(VirtualKey(key))) return;
            e.Handled = true;
            try { await Forward(false, key); }
            catch (Exception ex) { if (!closing) error(ex.Message); }
        }

        private async Task Forward(bool down, Key key)
        {
            int k = VirtualKey(key);
            if (k == 0 || web.CoreWebView2 == null) return;
            // Prior and Next are Page Up and Page Down, so the navigation cluster, arrows, Windows
            // keys and right Ctrl/Alt are sent as extended.
            bool extended = key == Key.RightCtrl || key == Key.RightAlt || key == Key.LWin || key == Key.RWin ||
                key == Key.Left || key == Key.Right || key == Key.Up || key == Key.Down ||
                key == Key.Insert || key == Key.Delete || key == Key.Home || key == Key.End ||
                key == Key.Prior || key == Key.Next;
            string value = await Send(down, k, extended);
            // A rejected or failed key-down, and every key-up, removes the entry.
            if (down && value == "true") keys[k] = extended;
            else keys.Remove(k);
        }

        private Task<string> Send(bool down, int code, bool extended)
        {
            // The script sends nothing and returns false unless the desktop object is in State 3
            // and exposes m.KeyAction.
            return web.ExecuteScriptAsync("(function(){var d=window.desktop;if(!d||d.State!==3||!d.m||!d.m.KeyAction)return false;d.m.SendKeyMsgKC([[d.m.KeyAction." + (down ? "DOWN" : "UP") + "," + code + "," + (extended ? "true" : "false") + "]]);return true;})();");
        }

        private async Task Release()
        {
            // Copying and clearing before any await keeps key events arriving during release from
            // touching the entries being sent.
            List<KeyValuePair<int, bool>> pending = new List<KeyValuePair<int, bool>>(keys);
            keys.Clear();
            pending.Reverse();
            try
            {
                if (web.CoreWebView2 != null)
                {
                    foreach (KeyValuePair<int, bool> item in pending) await Send(false, item.Key, item.Value);
                }
            }
            catch { }
        }

        private static bool Modifier(Key key)
        {
            return key == Key.LeftCtrl || key == Key.RightCtrl || key == Key.LeftShift ||
                key == Key.RightShift || key == Key.LeftAlt || key == Key.RightAlt ||
                key == Key.LWin || key == Key.RWin;
        }

        private static int VirtualKey(Key key)
        {
            // Left and right modifiers collapse to one code and the side travels in the extended
            // flag, e.g. RightCtrl is sent as 0x11 with extended true; a zero result is skipped by
            // Forward.
            if (key == Key.LeftCtrl || key == Key.RightCtrl) return 0x11;
            if (key == Key.LeftShift || key == Key.RightShift) return 0x10;
            if (key == Key.LeftAlt || key == Key.RightAlt) return 0x12;
            return KeyInterop.VirtualKeyFromKey(key);
        }
    }
}
