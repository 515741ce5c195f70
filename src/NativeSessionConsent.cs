// NativeSessionConsent: the prompt NativeHostSessions opens when a connection to this computer waits for the local user's consent.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace MeshCentralRouter
{
    internal static class NativeSessionConsent
    {
        /// <summary>
        /// A topmost window asking whether the named user may connect. answer gets true for
        /// Allow and false for Deny, once; closing the window without a choice (by the user, or by
        /// the caller when the request expires or disappears) also answers false. The caller
        /// shows the window and closes it.
        /// </summary>
        internal static Window Create(string name, bool persian, Action<bool> answer)
        {
            Func<string, string, string> T = (fa, en) => persian ? fa : en;
            bool answered = false;
            Window window = new Window
            {
                Title = T("ریموتو — درخواست اتصال", "Almetia — Connection request"), Width = 400, SizeToContent = SizeToContent.Height,
                WindowStyle = WindowStyle.ToolWindow, ResizeMode = ResizeMode.NoResize, Topmost = true, ShowInTaskbar = true,
                WindowStartupLocation = WindowStartupLocation.CenterScreen, FontFamily = NativeProgram.Vazir, Background = Brushes.White,
                FlowDirection = FlowDirection.LeftToRight
            };
            // As in the host sessions window, only the content flips for Persian.
            StackPanel root = new StackPanel { Margin = new Thickness(16), FlowDirection = persian ? FlowDirection.RightToLeft : FlowDirection.LeftToRight };
            string who = string.IsNullOrWhiteSpace(name) ? T("کاربری", "A user") : name;
            root.Children.Add(new TextBlock { Text = who + T(" می\u200Cخواهد به صفحهٔ این رایانه متصل شود.", " wants to connect to this computer's desktop."), FontWeight = FontWeights.Bold, TextWrapping = TextWrapping.Wrap });
            root.Children.Add(new TextBlock { Text = T("فقط اگر این اتصال را می\u200Cشناسید اجازه دهید.", "Allow it only if you know who is connecting."), Foreground = Brushes.DimGray, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 14) });
            Grid actions = new Grid();
            actions.ColumnDefinitions.Add(new ColumnDefinition());
            actions.ColumnDefinitions.Add(new ColumnDefinition());
            Button allow = new Button { Content = T("اجازه", "Allow"), Height = 34, Margin = new Thickness(0, 0, 5, 0), Background = Brushes.Honeydew };
            Button deny = new Button { Content = T("رد", "Deny"), Height = 34, Margin = new Thickness(5, 0, 0, 0), Background = Brushes.MistyRose, IsDefault = true };
            Action<bool> choose = delegate (bool accept)
            {
                if (answered) return;
                answered = true;
                answer(accept);
            };
            allow.Click += delegate { choose(true); window.Close(); };
            deny.Click += delegate { choose(false); window.Close(); };
            window.Closed += delegate { choose(false); };
            Grid.SetColumn(deny, 1);
            actions.Children.Add(allow);
            actions.Children.Add(deny);
            root.Children.Add(actions);
            window.Content = root;
            return window;
        }
    }
}
