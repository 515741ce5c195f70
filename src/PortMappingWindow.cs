// The port mapping page: the active mappings, adding a TCP mapping to a device's port and stopping one.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;

namespace MeshCentralRouter
{
    /// <summary>
    /// A page listing the active port mappings from the shared list, with a form that starts a new
    /// TCP mapping to a device's port. Stopping or adding a mapping updates the shared list and
    /// redraws the rows.
    /// </summary>
    internal sealed class PortMappingWindow : UserControl
    {
        private readonly MeshCentralServer client;
        private readonly Uri controlUri;
        /// <summary>
        /// Shared with the main window. Add and the Stop buttons change it directly.
        /// </summary>
        private readonly List<PortMappingSession> mappings;
        private readonly bool autoClose;
        private readonly bool persian;
        /// <summary>
        /// Holds one row per mapping, or a placeholder line. ShowMappings clears and refills it.
        /// </summary>
        private readonly StackPanel rows = new StackPanel();
        /// <summary>
        /// The line under the form where Report shows the outcome of the last Add.
        /// </summary>
        private readonly TextBlock status = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 12, Margin = new Thickness(0, 8, 0, 0) };

        /// <summary>
        /// mappings is the main window's shared list; autoClose is given to the mappings added
        /// here; home returns to the home page.
        /// </summary>
        public PortMappingWindow(MeshCentralServer client, Uri controlUri, List<PortMappingSession> mappings, bool autoClose, Action home, bool persian, bool useCloudServer)
        {
            this.client = client; this.controlUri = controlUri; this.mappings = mappings; this.autoClose = autoClose; this.persian = persian;
            var page = new StackPanel { HorizontalAlignment = HorizontalAlignment.Stretch, FlowDirection = persian ? FlowDirection.RightToLeft : FlowDirection.LeftToRight };
            page.Children.Add(new TextBlock { Text = T("نگاشت پورت", "Port Mapping"), Foreground = NativeMainWindow.Brush("#19334F"), FontSize = 25, FontWeight = FontWeights.Bold, TextAlignment = TextAlignment.Left });
            page.Children.Add(new TextBlock { Text = T("دسترسی به پورت دستگاه\u200Cهای شما از طریق پورتی روی این رایانه", "Reach a port of your devices through a port of this computer"), Foreground = NativeMainWindow.Brush("#6E8298"), FontSize = 12, Margin = new Thickness(0, 2, 0, 15), TextAlignment = TextAlignment.Left });

            Border listCard = NativeMainWindow.Card(); listCard.Margin = new Thickness(0, 0, 0, 12);
            var listStack = new StackPanel(); listCard.Child = listStack;
            listStack.Children.Add(NativeMainWindow.CardTitle("\uE71B", T("نگاشت\u200Cهای فعال", "Active mappings")));
            listStack.Children.Add(Row(FontWeights.Bold, null, T("نام", "Name"), T("پروتکل", "Protocol"), T("پورت محلی", "Local port"), T("دستگاه", "Device"), T("پورت مقصد", "Remote port")));
            listStack.Children.Add(rows);
            page.Children.Add(listCard);

            Border addCard = NativeMainWindow.Card(); addCard.Margin = new Thickness(0, 0, 0, 12);
            var addStack = new StackPanel(); addCard.Child = addStack;
            addStack.Children.Add(NativeMainWindow.CardTitle("\uE710", T("نگاشت TCP جدید", "New TCP mapping")));
            var form = new Grid();
            // Name, device and port share the width in the ratio 1 : 1.4 : 0.7. A fourth column of
            // fixed width 110 holds the Add button.
            foreach (double width in new double[] { 1, 1.4, 0.7 }) form.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(width, GridUnitType.Star) });
            form.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(110) });
            var nameBox = new TextBox { Height = 34, Margin = new Thickness(0, 0, 7, 0) };
            var deviceBox = new ComboBox { Height = 34, Margin = new Thickness(0, 0, 7, 0) };
            // Kept left-to-right so the port number reads normally in the Persian layout.
            var portBox = new TextBox { Height = 34, Margin = new Thickness(0, 0, 7, 0), FlowDirection = FlowDirection.LeftToRight };
            NativeMainWindow.StyleInput(nameBox); NativeMainWindow.StyleLightCombo(deviceBox); NativeMainWindow.StyleInput(portBox);
            var devices = new List<NodeClass>();
            // The node table is locked only while it is copied. The combo box shows this snapshot,
            // and devices added later do not appear until the page is built again.
            if (client != null && client.nodes != null) lock (client.nodes) devices.AddRange(client.nodes.Values);
            // Sorted by each device's display text, ignoring case, in the current culture.
            devices.Sort((a, b) => string.Compare(a.ToString(), b.ToString(), StringComparison.CurrentCultureIgnoreCase));
            deviceBox.ItemsSource = devices;
            var add = new Button { Content = T("افزودن", "Add"), Height = 34, VerticalAlignment = VerticalAlignment.Bottom };
            NativeMainWindow.StylePrimary(add);
            // The three inputs are read when the button is clicked, not when the handler is
            // attached.
            add.Click += delegate { Add(nameBox.Text, deviceBox.SelectedItem as NodeClass, portBox.Text); };
            string[] labels = { T("نام", "Name"), T("دستگاه", "Device"), T("پورت مقصد", "Remote port") };
            Control[] inputs = { nameBox, deviceBox, portBox };
            // labels[i] and inputs[i] go together into column i.
            for (int i = 0; i < inputs.Length; i++)
            {
                var field = new StackPanel();
                field.Children.Add(NativeMainWindow.LightLabel(labels[i]));
                field.Children.Add(inputs[i]);
                Grid.SetColumn(field, i); form.Children.Add(field);
            }
            Grid.SetColumn(add, 3); form.Children.Add(add);
            addStack.Children.Add(form);
            addStack.Children.Add(status);
            page.Children.Add(addCard);

            var back = new Button { Content = T("بازگشت به خانه", "Back to home"), Height = 30, HorizontalAlignment = HorizontalAlignment.Left };
            NativeMainWindow.StyleLink(back);
            back.Click += delegate { home(); };
            page.Children.Add(back);
            Content = page;
            ShowMappings();
        }

        /// <summary>
        /// Creates and starts a TCP mapping from localPort (0 = a free one) of this computer to
        /// remoteAddress:remotePort as seen from node; a failure to start is thrown.
        /// </summary>
        internal static PortMappingSession CreateSession(MeshCentralServer client, Uri controlUri, NodeClass node, string name, int protocol, int remotePort, string remoteAddress, int localPort, bool autoClose)
        {
            // Certificate checking is on unless the client has ignoreCert set. The Persian text
            // choice comes from NodeClass.PersianDisplay, not from this page's persian flag.
            var session = new PortMappingSession(client, node.nodeid, remotePort, localPort, name, !client.ignoreCert, NodeClass.PersianDisplay ? PortMappingSession.PersianTexts : 0, autoClose);
            session.Node = node; session.Protocol = protocol; session.RemoteAddress = remoteAddress;
            // The mapping goes through the server the user signed in to, with that server's certificate policy.
            session.TrustSelectedServer = true;
            // If Start throws, the session is never returned, so Add adds nothing to the list.
            session.Start();
            return session;
        }

        /// <summary>
        /// The device is checked first, then the port; the first failure is reported and nothing is
        /// created.
        /// </summary>
        private void Add(string name, NodeClass node, string portText)
        {
            int port;
            if (node == null) { Report(T("ابتدا یک دستگاه را انتخاب کنید.", "Please select a device first."), true); return; }
            // The text goes through NormalizeDigits and Trim before parsing. NumberStyles.None
            // rejects signs, separators and inner spaces, so "+80" fails, and "0" fails the range
            // check.
            if (!int.TryParse(NativeMainWindow.NormalizeDigits(portText).Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out port) || port < 1 || port > 65535) { Report(T("پورت مقصد باید عددی از 1 تا 65535 باشد.", "The remote port must be a number from 1 to 65535."), true); return; }
            try
            {
                PortMappingSession session = CreateSession(client, controlUri, node, string.IsNullOrWhiteSpace(name) ? node.ToString() + ":" + port : name.Trim(), 1, port, "127.0.0.1", 0, autoClose);
                mappings.Add(session);
                ShowMappings();
                // Shows the local port the session actually holds after starting, which matters
                // when 0 was requested.
                Report(T("نگاشت فعال شد: ", "Mapping active: ") + "127.0.0.1:" + session.LocalPort.ToString(CultureInfo.InvariantCulture), false);
            }
            catch (Exception ex) { Report(ex.Message, true); }
        }

        private void ShowMappings()
        {
            rows.Children.Clear();
            // Loops over a copy, so a Stop handler that removes from mappings and redraws never
            // changes the collection being looped over.
            foreach (PortMappingSession session in mappings.ToArray())
            {
                var stop = new Button { Content = T("توقف", "Stop"), Height = 28 };
                NativeMainWindow.StyleLink(stop); stop.Foreground = NativeMainWindow.Brush("#D64B5D");
                // Stops the session, removes it from the shared list, then rebuilds every row.
                stop.Click += delegate { session.Stop(); mappings.Remove(session); ShowMappings(); };
                // Falls back to the raw node id when the session has no NodeClass attached.
                string device = session.Node != null ? session.Node.ToString() : session.NodeId;
                rows.Children.Add(Row(FontWeights.Normal, stop, session.Name, session.ProtocolName, session.LocalPort.ToString(CultureInfo.InvariantCulture), device, session.RemotePort.ToString(CultureInfo.InvariantCulture)));
            }
            // With no mappings the list shows a placeholder line instead of staying empty.
            if (rows.Children.Count == 0) rows.Children.Add(new TextBlock { Text = T("نگاشت فعالی وجود ندارد.", "There are no active mappings."), Foreground = NativeMainWindow.Brush("#6E8298"), FontSize = 12, Margin = new Thickness(0, 6, 0, 0) });
        }

        /// <summary>
        /// The five star columns match the header row's five labels. The sixth, fixed at 70, holds
        /// the action button, placed in the column just after the last cell; the header passes null
        /// and so has none.
        /// </summary>
        private static Grid Row(FontWeight weight, Button action, params string[] cells)
        {
            var grid = new Grid { Margin = new Thickness(0, 3, 0, 3) };
            foreach (double width in new double[] { 1.2, 0.6, 0.8, 1.4, 0.8 }) grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(width, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(70) });
            for (int i = 0; i < cells.Length; i++)
            {
                // A null cell value is shown as empty text. Long values are cut with an ellipsis
                // instead of widening the column.
                var cell = new TextBlock { Text = cells[i] ?? "", FontWeight = weight, FontSize = 12, Foreground = NativeMainWindow.Brush("#24496D"), TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) };
                Grid.SetColumn(cell, i); grid.Children.Add(cell);
            }
            if (action != null) { Grid.SetColumn(action, cells.Length); grid.Children.Add(action); }
            return grid;
        }

        private void Report(string text, bool error)
        {
            status.Text = text;
            // Errors are shown in one colour and successes in another.
            status.Foreground = NativeMainWindow.Brush(error ? "#D64B5D" : "#1BAA68");
        }

        private string T(string fa, string en) { return persian ? fa : en; }
    }
}
