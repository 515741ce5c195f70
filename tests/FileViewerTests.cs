// Tests of FileViewer against the stand-in server's file relay, and of PersianTranslations and AlmetiaFonts.
using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace MeshCentralRouter.Tests
{
    /// <summary>
    /// Each test creates its own Viewer, so every test gets a fresh folder, server process and UI
    /// thread.
    /// </summary>
    public class FileViewerTests
    {
        // A viewer running its own message loop on a UI thread, connected to the stand-in relay like the guest window does it.
        private sealed class Viewer : IDisposable
        {
            /// <summary>
            /// Set on the UI thread inside the thread's start delegate; the constructor reads it
            /// only after Shown has fired.
            /// </summary>
            public FileViewer Form;
            /// <summary>
            /// The served folder holds a docs subfolder with note.txt and a 70000-byte data.bin
            /// whose byte i is (i * 7) mod 256, so a download that drops or reorders bytes fails
            /// the comparison.
            /// </summary>
            public readonly string Folder = Path.Combine(Path.GetTempPath(), "almetia-files-" + Guid.NewGuid().ToString("N"));
            private readonly StandInServer server;

            public Viewer()
            {
                Directory.CreateDirectory(Path.Combine(Folder, "docs"));
                File.WriteAllBytes(Path.Combine(Folder, "data.bin"), Enumerable.Range(0, 70000).Select(i => (byte)(i * 7)).ToArray());
                File.WriteAllText(Path.Combine(Folder, "docs", "note.txt"), "hello");
                server = StandInServer.Start(Folder);
                var client = new MeshCentralServer { wsurl = new Uri("ws://127.0.0.1:" + server.Port + "/control.ashx"), authCookie = server.Token };
                var node = new NodeClass { name = "OFFICE-PC1", agentid = 4 };
                var shown = new ManualResetEventSlim();
                Exception failure = null;
                // The form must be created and run on the same STA thread, because WinForms
                // controls belong to the thread that creates them. Any exception is captured and
                // Shown is signalled anyway, so the wait below ends at once and the Null check
                // reports the failure.
                var thread = new Thread(() => { try { Form = new FileViewer(client, node, true); Form.Shown += delegate { shown.Set(); }; Application.Run(Form); } catch (Exception e) { failure = e; shown.Set(); } });
                thread.SetApartmentState(ApartmentState.STA);
                thread.IsBackground = true;
                thread.Start();
                Assert.True(shown.Wait(15000), "viewer not shown");
                Assert.Null(failure);
                // Connecting is started on the UI thread. The constructor then waits for the first
                // listing to arrive, which is the state every test starts from.
                On(() => Form.MenuItemConnect_Click(null, EventArgs.Empty));
                WaitFor(() => Names().Length > 0);
            }

            /// <summary>
            /// Invoke blocks until the action has run on the UI thread and rethrows its exception
            /// in the caller.
            /// </summary>
            public void On(Action action) { Form.Invoke(action); }
            /// <summary>
            /// Starts the async operation on the UI thread and hands back its Task. The test awaits
            /// it off that thread, while the operation's own continuations go back through the
            /// form's message loop. A failed operation surfaces when the task is awaited.
            /// </summary>
            public Task Run(Func<Task> operation) { return (Task)Form.Invoke(operation); }
            /// <summary>
            /// List items are read inside Invoke because the ListView belongs to the UI thread.
            /// List itself touches the control directly and is called here only from such
            /// delegates.
            /// </summary>
            public string[] Names() { return (string[])Form.Invoke(new Func<string[]>(() => List().Items.Cast<ListViewItem>().Select(i => i.Text).ToArray())); }
            /// <summary>
            /// The status text is the first item of the form's single StatusStrip; Single throws if
            /// there is none or more than one.
            /// </summary>
            public string Status() { return (string)Form.Invoke(new Func<string>(() => Form.Controls.OfType<StatusStrip>().Single().Items[0].Text)); }
            public ListView List() { return Form.Controls.OfType<ListView>().Single(); }

            public void Dispose()
            {
                // A test may already have ended the session, which disposes the form, so the
                // session is ended only if the form is still open. The server is stopped before
                // the folder is deleted.
                if (!Form.IsDisposed) On(() => Form.EndGuestSession());
                server.Dispose();
                Directory.Delete(Folder, true);
            }
        }

        private static void WaitFor(Func<bool> condition)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(15);
            // Polls every 20 ms and fails the test after 15 seconds.
            while (!condition()) { Assert.True(DateTime.UtcNow < end, "timed out"); Thread.Sleep(20); }
        }

        [Fact]
        public async Task ListsServedFolderAndDownloadsExactBytes()
        {
            using (var viewer = new Viewer())
            {
                // Folders are listed before files.
                Assert.Equal(new[] { "docs", "data.bin" }, viewer.Names());
                Assert.Equal("Connected", viewer.Status());
                // The download goes beside the served folder, not into it, so it can't change the
                // listing. It is deleted here because Dispose removes only the served folder.
                string local = Path.Combine(viewer.Folder, "..", Path.GetRandomFileName());
                await viewer.Run(() => viewer.Form.DownloadAsync("data.bin", local));
                Assert.Equal(File.ReadAllBytes(Path.Combine(viewer.Folder, "data.bin")), File.ReadAllBytes(local));
                File.Delete(local);
                // ListAsync moves the view into the subfolder, so the listing then shows only that
                // subfolder's file.
                await viewer.Run(() => viewer.Form.ListAsync("docs"));
                Assert.Equal(new[] { "note.txt" }, viewer.Names());
            }
        }

        [Fact]
        public async Task UploadRenameCreateFolderAndDeleteChangeServedFolder()
        {
            using (var viewer = new Viewer())
            {
                string local = Path.GetTempFileName();
                File.WriteAllText(local, "uploaded");
                // The upload lands in the folder being viewed, under the local file's name, and
                // the listing is refreshed to include it.
                await viewer.Run(() => viewer.Form.UploadAsync(local));
                Assert.Equal("uploaded", File.ReadAllText(Path.Combine(viewer.Folder, Path.GetFileName(local))));
                Assert.Contains(Path.GetFileName(local), viewer.Names());
                File.Delete(local);
                await viewer.Run(() => viewer.Form.RenameAsync(Path.GetFileName(local), "renamed.txt"));
                Assert.True(File.Exists(Path.Combine(viewer.Folder, "renamed.txt")));
                await viewer.Run(() => viewer.Form.CreateFolderAsync("made"));
                Assert.True(Directory.Exists(Path.Combine(viewer.Folder, "made")));
                await viewer.Run(() => viewer.Form.DeleteAsync("renamed.txt"));
                Assert.False(File.Exists(Path.Combine(viewer.Folder, "renamed.txt")));
                // After the delete, the new folder sits with the other folder, ahead of the
                // remaining file.
                Assert.Equal(new[] { "docs", "made", "data.bin" }, viewer.Names());
            }
        }

        [Fact]
        public async Task RelayErrorsAndPathsOutsideTheFolderAreRefused()
        {
            using (var viewer = new Viewer())
            {
                // Errors the relay reports come back as InvalidOperationException carrying the
                // relay's own message text.
                var missing = await Assert.ThrowsAsync<InvalidOperationException>(() => viewer.Run(() => viewer.Form.DeleteAsync("nothing.txt")));
                Assert.Equal("Not found", missing.Message);
                // A path that climbs above the served folder is refused rather than listed.
                var outside = await Assert.ThrowsAsync<InvalidOperationException>(() => viewer.Run(() => viewer.Form.ListAsync("..")));
                Assert.Equal("Access denied", outside.Message);
                // Renaming a file onto the name of an existing folder fails and leaves the file
                // where it was.
                await Assert.ThrowsAsync<InvalidOperationException>(() => viewer.Run(() => viewer.Form.RenameAsync("data.bin", "docs")));
                Assert.True(File.Exists(Path.Combine(viewer.Folder, "data.bin")));
            }
        }

        [Fact]
        public void EndGuestSessionClosesTheFormAndAWrongCookieCannotConnectInPersian()
        {
            using (var viewer = new Viewer())
            {
                viewer.On(() => viewer.Form.EndGuestSession());
                // EndGuestSession disposes the form, which also ends its Application.Run loop; the
                // viewer's Dispose then skips ending it again.
                Assert.True(viewer.Form.IsDisposed);
            }
            using (var server = StandInServer.Start())
            {
                var client = new MeshCentralServer { wsurl = new Uri("ws://127.0.0.1:" + server.Port + "/control.ashx"), authCookie = "wrong" };
                CultureInfo culture = Thread.CurrentThread.CurrentUICulture;
                // The UI culture is read while the form is built. Switching to fa-IR only around
                // the constructor is therefore enough to get the right-to-left, translated form,
                // and the thread's culture is restored before any assert can fail.
                Thread.CurrentThread.CurrentUICulture = new CultureInfo("fa-IR");
                var form = new FileViewer(client, new NodeClass { name = "OFFICE-PC1", agentid = 4 }, false);
                Thread.CurrentThread.CurrentUICulture = culture;
                Assert.Equal(RightToLeft.Yes, form.RightToLeft);
                // This form runs no message loop of its own. The wrong cookie makes the connection
                // fail, and the status is polled until it shows the translated failure text.
                form.MenuItemConnect_Click(null, EventArgs.Empty);
                WaitFor(() => form.Controls.OfType<StatusStrip>().Single().Items[0].Text == PersianTranslations.Get("Unable to connect"));
                form.Dispose();
            }
        }

        [Fact]
        public void PersianTranslationsGet()
        {
            Assert.Equal("فایل‌های راه‌دور", PersianTranslations.Get("Remote Files"));
            // Text without a translation is returned unchanged; null and the empty string pass
            // through as they are.
            Assert.Equal("Download", PersianTranslations.Get("Download"));
            Assert.Null(PersianTranslations.Get(null));
            Assert.Equal("", PersianTranslations.Get(""));
        }

        [Fact]
        public void AlmetiaFontsCreateUsesEmbeddedVazirmatn()
        {
            // The family name shows the font is built from the bundled family, with the requested
            // size kept in points and the style applied.
            using (Font font = AlmetiaFonts.Create(9f, FontStyle.Bold))
            {
                Assert.Equal("Vazirmatn", font.FontFamily.Name);
                Assert.Equal(9f, font.SizeInPoints);
                Assert.True(font.Bold);
            }
        }
    }
}
