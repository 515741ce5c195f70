// The Windows Forms viewer of a remote device's files over the server's relay: list, open, go up, download, upload, delete, rename, new folder.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace MeshCentralRouter
{
    /// <summary>
    /// Browses a remote device's files over one WebSocket relay whose query carries the node id and
    /// "p=5". Commands go out as JSON with a rising reqid: RequestAsync parks a
    /// TaskCompletionSource in pending, and the background ReceiveAsync loop completes it when a
    /// reply with that reqid arrives. The cancel field marks the current connection, and Drop swaps
    /// it to null atomically, so only one caller closes the socket and fails the waiting requests.
    /// Toolbar handlers start their work through Run, which sends any failure to the status line,
    /// and Ui moves control changes onto the form's thread. Upload, delete, rename and new-folder
    /// read currentPath first and relist that folder afterwards.
    /// </summary>
    internal sealed class FileViewer : Form
    {
        private readonly MeshCentralServer server;
        private readonly NodeClass node;
        private readonly bool persian;
        private readonly Font font;
        private readonly ListView list;
        private readonly ToolStripButton connectButton;
        private readonly ToolStripStatusLabel statusLabel;
        private readonly ToolStripStatusLabel pathLabel;
        /// <summary>
        /// Maps each outstanding reqid to the source its RequestAsync awaits; it is locked because
        /// the receive loop and Drop reach it from other threads.
        /// </summary>
        private readonly Dictionary<int, TaskCompletionSource<Dictionary<string, object>>> pending = new Dictionary<int, TaskCompletionSource<Dictionary<string, object>>>();
        /// <summary>
        /// ClientWebSocket allows only one send at a time, so concurrent requests take turns
        /// through this semaphore.
        /// </summary>
        private readonly SemaphoreSlim sendLock = new SemaphoreSlim(1, 1);
        private CancellationTokenSource cancel;   // set while connecting or connected
        /// <summary>
        /// Read without a lock by RequestAsync and the click handlers; null means no open relay.
        /// </summary>
        private volatile ClientWebSocket socket;
        /// <summary>
        /// Advanced with Interlocked.Increment, so the first request carries reqid 1.
        /// </summary>
        private int nextId;
        /// <summary>
        /// Relative path with no leading slash, segments joined by '/'; "" is the root listing.
        /// </summary>
        private string currentPath = "";

        // In a guest session the guest window connects the viewer and ends it (EndGuestSession), so it has no Connect button.
        public FileViewer(MeshCentralServer server, NodeClass node, bool guest)
        {
            this.server = server;
            this.node = node;
            // Chooses both the translations returned by T and the mirrored right-to-left layout.
            persian = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "fa";
            font = AlmetiaFonts.Create(9f, FontStyle.Regular);
            // libgdiplus (Mono) cannot measure a font of a private collection, so there the form keeps its default font.
            try { font.GetHeight(); Font = font; } catch (ArgumentException) { }
            Text = T("Remote Files") + (string.IsNullOrEmpty(node.name) ? "" : " - " + node.name);
            ClientSize = new Size(640, 420);
            StartPosition = FormStartPosition.CenterScreen;
            if (persian) { RightToLeft = RightToLeft.Yes; RightToLeftLayout = true; }

            // MultiSelect is off, so Selected only ever sees zero or one item.
            list = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false };
            list.Columns.Add(T("Name"), 300);
            list.Columns.Add(T("Size"), 110, HorizontalAlignment.Right);
            list.Columns.Add(T("Date Modified"), 180);
            // Activation (double-click or Enter) lists a folder or offers to download a file.
            list.ItemActivate += delegate { OpenSelected(); };

            var tools = new ToolStrip { GripStyle = ToolStripGripStyle.Hidden };
            connectButton = new ToolStripButton(T("Connect"), null, MenuItemConnect_Click) { Visible = !guest };
            tools.Items.Add(connectButton);
            // ParentPath of "a/b" is "a", of "a" is "" and of "" stays "", so Back stops at the
            // root.
            tools.Items.Add(new ToolStripButton(T("Back"), null, delegate { Run(() => ListAsync(ParentPath(currentPath)), null); }));
            tools.Items.Add(new ToolStripButton(T("R&efresh"), null, delegate { Run(() => ListAsync(currentPath), null); }));
            tools.Items.Add(new ToolStripButton(T("Open..."), null, delegate { OpenSelected(); }));
            tools.Items.Add(new ToolStripButton(T("Add..."), null, delegate { UploadClick(); }));
            tools.Items.Add(new ToolStripButton(T("Create Folder"), null, delegate { CreateFolderClick(); }));
            tools.Items.Add(new ToolStripButton(T("&Rename"), null, delegate { RenameClick(); }));
            tools.Items.Add(new ToolStripButton(T("&Delete"), null, delegate { DeleteClick(); }));

            var status = new StatusStrip();
            statusLabel = new ToolStripStatusLabel(T("Disconnected")) { Spring = true, TextAlign = ContentAlignment.MiddleLeft };
            pathLabel = new ToolStripStatusLabel("/");
            status.Items.Add(statusLabel);
            status.Items.Add(pathLabel);

            Controls.Add(list);
            Controls.Add(tools);
            Controls.Add(status);
            // Drop ignores a null source, so closing the form while disconnected does nothing
            // more.
            FormClosed += delegate { Drop(cancel); };
        }

        // Connects the relay to the device's files, or disconnects it when connected.
        public void MenuItemConnect_Click(object sender, EventArgs e)
        {
            // cancel is already set while connecting, so a click during the attempt abandons it
            // instead of starting a second one.
            if (cancel != null) Drop(cancel);
            else Run(ConnectAsync, null);
        }

        // Ends the relay and closes the form (the guest window does this when its session ends).
        public void EndGuestSession()
        {
            Drop(cancel);
            Close();
        }

        internal async Task ConnectAsync()
        {
            // A fresh source per attempt; it is stored in cancel before any await so a Drop during
            // the connect can cancel it.
            var source = new CancellationTokenSource();
            cancel = source;
            SetStatus(T("Connecting..."));
            Ui(() => connectButton.Text = T("Disconnect"));
            // For example, node id "x/y" gives "nodeid=x%2Fy&p=5"; an empty id sends only "p=5".
            string query = (string.IsNullOrEmpty(node.nodeid) ? "" : "nodeid=" + Uri.EscapeDataString(node.nodeid) + "&") + "p=5";
            ClientWebSocket ws;
            try
            {
                ws = await Task.Run(() => server.OpenWebSocketAsync(server.RelayUri(query), source.Token)).ConfigureAwait(false);
            }
            catch (Exception)
            {
                // Drop returns false when the attempt was already dropped, so a user's disconnect
                // shows no connect error.
                if (Drop(source)) SetStatus(T("Unable to connect"));
                return;
            }
            // If Drop or a newer attempt replaced cancel during the connect, the opened socket is
            // thrown away.
            if (source != cancel) { ws.Abort(); ws.Dispose(); return; }
            socket = ws;
            // The receive loop starts before the first request so the root listing's reply has a
            // reader.
            Task.Run(() => ReceiveAsync(ws, source));
            SetStatus(T("Connected"));
            await ListAsync("").ConfigureAwait(false);
        }

        internal async Task ListAsync(string path)
        {
            // The reply must carry a "dir" array whose entries hold "n", "t", "s" and "d"; a
            // missing key throws, and Run reports it on the status line.
            Dictionary<string, object> reply = await RequestAsync(new Dictionary<string, object> { { "action", "ls" }, { "path", path } }).ConfigureAwait(false);
            var items = new List<ListViewItem>();
            foreach (object entry in (IEnumerable)reply["dir"])
            {
                var values = (Dictionary<string, object>)entry;
                bool folder = Convert.ToString(values["t"]) == "d";
                long size = Convert.ToInt64(values["s"]);
                // RoundtripKind keeps a "Z" or offset in the date so ToLocalTime converts it
                // correctly.
                DateTime date = DateTime.Parse(Convert.ToString(values["d"]), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind).ToLocalTime();
                // Size text follows the current culture, e.g. 1234 becomes "1,234 Bytes" and 1
                // becomes "1 Byte"; folders show no size.
                var item = new ListViewItem(new[] { Convert.ToString(values["n"]), folder ? "" : string.Format(T(size == 1 ? "{0} Byte" : "{0} Bytes"), size.ToString("N0")), date.ToString("g") });
                // The bool Tag marks a folder; the sort below and OpenSelected both read it.
                item.Tag = folder;
                items.Add(item);
            }
            // Folders first, then files, each by name.
            items.Sort((a, b) => a.Tag.Equals(b.Tag) ? string.Compare(a.Text, b.Text, StringComparison.CurrentCultureIgnoreCase) : ((bool)a.Tag ? -1 : 1));
            Ui(() =>
            {
                // currentPath changes only after a listing succeeds, so a failed ls leaves the
                // view on the old folder.
                currentPath = path;
                pathLabel.Text = "/" + path;
                list.BeginUpdate();
                list.Items.Clear();
                list.Items.AddRange(items.ToArray());
                list.EndUpdate();
            });
        }

        internal async Task DownloadAsync(string remotePath, string localPath)
        {
            Dictionary<string, object> reply = await RequestAsync(new Dictionary<string, object> { { "action", "download" }, { "path", remotePath } }).ConfigureAwait(false);
            // The whole file arrives as one base64 string and is held in memory before writing.
            byte[] data = Convert.FromBase64String(Convert.ToString(reply["data"]));
            // Replaces any existing file at localPath.
            File.WriteAllBytes(localPath, data);
            SetStatus(Path.GetFileName(localPath) + ": " + string.Format(T(data.Length == 1 ? "{0} Byte" : "{0} Bytes"), data.Length.ToString("N0")));
        }

        internal async Task UploadAsync(string localPath)
        {
            // Captured before awaiting, so navigating elsewhere meanwhile does not change the
            // target folder.
            string path = currentPath;
            // Reading and encoding run on the thread pool, away from the form's thread.
            string data = await Task.Run(() => Convert.ToBase64String(File.ReadAllBytes(localPath))).ConfigureAwait(false);
            await RequestAsync(new Dictionary<string, object> { { "action", "upload" }, { "path", path }, { "name", Path.GetFileName(localPath) }, { "data", data } }).ConfigureAwait(false);
            await ListAsync(path).ConfigureAwait(false);
        }

        internal async Task DeleteAsync(string name)
        {
            string path = currentPath;
            await RequestAsync(new Dictionary<string, object> { { "action", "rm" }, { "path", path }, { "name", name } }).ConfigureAwait(false);
            await ListAsync(path).ConfigureAwait(false);
        }

        internal async Task RenameAsync(string oldName, string newName)
        {
            string path = currentPath;
            await RequestAsync(new Dictionary<string, object> { { "action", "rename" }, { "path", path }, { "oldname", oldName }, { "newname", newName } }).ConfigureAwait(false);
            await ListAsync(path).ConfigureAwait(false);
        }

        internal async Task CreateFolderAsync(string name)
        {
            string path = currentPath;
            // mkdir takes one full path, e.g. "docs" and "new" become "docs/new", where the other
            // commands send folder and name apart.
            await RequestAsync(new Dictionary<string, object> { { "action", "mkdir" }, { "path", Combine(path, name) } }).ConfigureAwait(false);
            await ListAsync(path).ConfigureAwait(false);
        }

        // Sends one file command and waits for the reply with its reqid; an "error" reply throws with its text.
        private async Task<Dictionary<string, object>> RequestAsync(Dictionary<string, object> command)
        {
            ClientWebSocket ws = socket;
            if (ws == null) throw new InvalidOperationException(T("Disconnected"));
            int id = Interlocked.Increment(ref nextId);
            command["reqid"] = id;
            // Continuations run asynchronously so TrySetResult in the receive loop does not run
            // the requester's code inline and stall reading.
            var reply = new TaskCompletionSource<Dictionary<string, object>>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Registered before sending so even an immediate reply finds its waiter.
            lock (pending) pending[id] = reply;
            try
            {
                byte[] bytes = Encoding.UTF8.GetBytes(Serializer().Serialize(command));
                await sendLock.WaitAsync().ConfigureAwait(false);
                // No token is passed; a Drop aborts the socket, which ends a send in progress.
                try { await Task.Run(() => ws.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None)).ConfigureAwait(false); }
                finally { sendLock.Release(); }
                // There is no timeout: only a matching reply or Drop's failure ends this wait.
                Dictionary<string, object> answer = await reply.Task.ConfigureAwait(false);
                object error;
                // A reply with a non-null "error" becomes an exception whose message is that
                // value.
                if (answer.TryGetValue("error", out error) && error != null) throw new InvalidOperationException(Convert.ToString(error));
                return answer;
            }
            finally
            {
                // Runs on every exit, including a failed send, so pending holds only live
                // requests.
                lock (pending) pending.Remove(id);
            }
        }

        // Runs on a background task: hands each reply to the request waiting for its reqid until the relay closes.
        private async Task ReceiveAsync(ClientWebSocket ws, CancellationTokenSource source)
        {
            // A message may span several 64 KB frames; they accumulate in message until
            // EndOfMessage.
            var buffer = new byte[65536];
            var message = new MemoryStream();
            try
            {
                while (true)
                {
                    WebSocketReceiveResult result = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), source.Token).ConfigureAwait(false);
                    if (result.MessageType == WebSocketMessageType.Close) break;
                    message.Write(buffer, 0, result.Count);
                    if (!result.EndOfMessage) continue;
                    // GetBuffer avoids a copy; Length bounds the read to the bytes actually
                    // written.
                    string text = Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length);
                    message.SetLength(0);
                    var answer = Serializer().Deserialize<Dictionary<string, object>>(text);
                    object id;
                    TaskCompletionSource<Dictionary<string, object>> waiter = null;
                    // A reply without a reqid, or with one nobody awaits, is dropped.
                    if (answer != null && answer.TryGetValue("reqid", out id) && id != null) lock (pending) pending.TryGetValue(Convert.ToInt32(id), out waiter);
                    if (waiter != null) waiter.TrySetResult(answer);
                }
            }
            catch (Exception) { }
            // False when the user already disconnected, which has set the same status.
            if (Drop(source)) SetStatus(T("Disconnected"));
        }

        // Ends the connection that source belongs to, if it is still the current one; false when it was already ended.
        private bool Drop(CancellationTokenSource source)
        {
            // Only the caller that swaps cancel from this source to null goes on; a repeat call or
            // a stale source returns false.
            if (source == null || Interlocked.CompareExchange(ref cancel, null, source) != source) return false;
            ClientWebSocket ws = socket;
            socket = null;
            // Cancelling ends the pending ReceiveAsync on this connection.
            source.Cancel();
            if (ws != null) { ws.Abort(); ws.Dispose(); }
            List<TaskCompletionSource<Dictionary<string, object>>> waiters;
            lock (pending) { waiters = new List<TaskCompletionSource<Dictionary<string, object>>>(pending.Values); pending.Clear(); }
            // Waiters are failed outside the lock, so their continuations cannot run while holding
            // it.
            foreach (var waiter in waiters) waiter.TrySetException(new InvalidOperationException(T("Disconnected")));
            SetStatus(T("Disconnected"));
            Ui(() => { connectButton.Text = T("Connect"); list.Items.Clear(); });
            return true;
        }

        private void OpenSelected()
        {
            ListViewItem item = Selected();
            if (item == null) return;
            // A folder is listed by joining its name to currentPath instead of downloading.
            if ((bool)item.Tag) { Run(() => ListAsync(Combine(currentPath, item.Text)), null); return; }
            using (var dialog = new SaveFileDialog { FileName = item.Text })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                string remote = Combine(currentPath, item.Text), local = dialog.FileName;
                Run(() => DownloadAsync(remote, local), "Error downloading file: {0}");
            }
        }

        private void UploadClick()
        {
            // Rename and delete skip this check; without a socket RequestAsync throws and Run
            // reports "Disconnected".
            if (socket == null) return;
            using (var dialog = new OpenFileDialog())
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                string local = dialog.FileName;
                Run(() => UploadAsync(local), "Error uploading file: {0}");
            }
        }

        private void CreateFolderClick()
        {
            if (socket == null) return;
            string name = Ask(T("Create Folder"), "");
            if (name != null) Run(() => CreateFolderAsync(name), null);
        }

        private void RenameClick()
        {
            ListViewItem item = Selected();
            if (item == null) return;
            string oldName = item.Text, newName = Ask(T("Rename File"), oldName);
            // An unchanged name sends no request.
            if (newName != null && newName != oldName) Run(() => RenameAsync(oldName, newName), null);
        }

        private void DeleteClick()
        {
            ListViewItem item = Selected();
            if (item == null) return;
            // Right alignment and RTL reading make the Persian prompt read correctly.
            MessageBoxOptions options = persian ? MessageBoxOptions.RightAlign | MessageBoxOptions.RtlReading : 0;
            // Button2 (Cancel) is the default, so pressing Enter does not delete.
            if (MessageBox.Show(this, T("Remove 1 item?") + "\r\n" + item.Text, T("Confirm Delete"), MessageBoxButtons.OKCancel, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2, options) != DialogResult.OK) return;
            string name = item.Text;
            Run(() => DeleteAsync(name), null);
        }

        private ListViewItem Selected()
        {
            return list.SelectedItems.Count == 1 ? list.SelectedItems[0] : null;
        }

        // A one-line name prompt with OK and Cancel; null when cancelled or left empty.
        private string Ask(string title, string value)
        {
            using (var dialog = new Form { Text = title, FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent, MinimizeBox = false, MaximizeBox = false, ShowInTaskbar = false, ClientSize = new Size(340, 92), RightToLeft = RightToLeft, RightToLeftLayout = RightToLeftLayout, Font = Font })
            {
                var box = new TextBox { Text = value, Bounds = new Rectangle(12, 14, 316, 24) };
                var ok = new Button { Text = T("OK"), DialogResult = DialogResult.OK, Bounds = new Rectangle(152, 52, 84, 28) };
                var cancelButton = new Button { Text = T("Cancel"), DialogResult = DialogResult.Cancel, Bounds = new Rectangle(244, 52, 84, 28) };
                dialog.Controls.AddRange(new Control[] { box, ok, cancelButton });
                dialog.AcceptButton = ok;
                dialog.CancelButton = cancelButton;
                // The text is trimmed, so a name of only spaces counts as cancelled.
                return dialog.ShowDialog(this) == DialogResult.OK && box.Text.Trim().Length > 0 ? box.Text.Trim() : null;
            }
        }

        // Runs an operation started from the form; a failure goes to the status line, in errorFormat when given.
        private async void Run(Func<Task> operation, string errorFormat)
        {
            // Failures are caught here and shown in the status line instead of escaping the async
            // void method.
            try { await operation(); }
            catch (Exception ex) { SetStatus(errorFormat == null ? ex.Message : string.Format(T(errorFormat), ex.Message)); }
        }

        private void SetStatus(string text)
        {
            Ui(() => statusLabel.Text = text);
        }

        // Runs a change of the form's controls on the form's thread.
        private void Ui(Action action)
        {
            // A change queued after the form is closed is silently skipped.
            if (IsDisposed) return;
            if (!InvokeRequired) { action(); return; }
            // BeginInvoke throws when the handle is gone or not yet created; the change is then
            // dropped.
            try { BeginInvoke(action); } catch (InvalidOperationException) { }
        }

        private string T(string english)
        {
            // Falls back to the English text through PersianTranslations when the culture is
            // Persian.
            return persian ? PersianTranslations.Get(english) : english;
        }

        private static string Combine(string path, string name)
        {
            // Joining to the root "" yields just the name, e.g. "a", never "/a".
            return string.IsNullOrEmpty(path) ? name : path + "/" + name;
        }

        private static string ParentPath(string path)
        {
            int slash = path.LastIndexOf('/');
            return slash < 0 ? "" : path.Substring(0, slash);
        }

        private static JavaScriptSerializer Serializer()
        {
            // The length limit is raised so large base64 downloads and uploads still serialize and
            // parse.
            return new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            // The form created this font and is the only one to dispose of it.
            if (disposing) font.Dispose();
        }
    }
}
