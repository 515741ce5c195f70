/*
 * Polls every local named pipe whose name ends in "-DAIPC" for the desktop sessions and pending
 * consent requests that its server reports, and shows them in a topmost window with a Stop button
 * per session and a disconnect-all button. A two-second dispatcher timer drives Poll, which reads
 * all pipes on a worker thread through Request and then renders the sessions and consent dialogs
 * on the UI thread. Before each request, the pipe server's process image goes through a publisher
 * check whose result is cached, and every message is JSON framed by a four-byte length. Polling
 * and disconnecting share the busy flag so they never overlap, and polling begins only once Start
 * is called.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO.Pipes;
using System.Text;
using System.Web.Script.Serialization;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
namespace MeshCentralRouter {
internal sealed class NativeHostSessions : IDisposable {
    /// <summary>
    /// persian is read on every text lookup, so rebuilt labels follow the current language; window,
    /// rows, summary and disconnectAllButton stay null until EnsureWindow first runs.
    /// </summary>
    private readonly Func<bool> persian; private Window window; private StackPanel rows; private TextBlock summary;
    /// <summary>
    /// Poll and Disconnect both set busy, and each returns at once while it is set, so a poll and a
    /// disconnect never run together.
    /// </summary>
    private Button disconnectAllButton; private bool busy;private readonly DispatcherTimer timer=new DispatcherTimer{Interval=TimeSpan.FromSeconds(2)};
    /// <summary>
    /// Maps a process id to the image path plus creation time that last passed the publisher check.
    /// </summary>
    private readonly Dictionary<int,string> trustedProcesses=new Dictionary<int,string>();
    private readonly JavaScriptSerializer serializer=new JavaScriptSerializer();
    /// <summary>
    /// Sessions from the latest successful poll; disconnect-all and the window's close guard both
    /// read it.
    /// </summary>
    private List<HostSession> last=new List<HostSession>();
    private sealed class HostConsent{internal string Pipe,Id,Name; internal long Expires;}
    private List<HostConsent> pending=new List<HostConsent>();
    /// <summary>
    /// consentWindows is keyed by pipe name and request id joined by '|'; incomplete records
    /// whether the last read lost any pipe to a failure.
    /// </summary>
    private readonly Dictionary<string,Window> consentWindows=new Dictionary<string,Window>(); private bool disposed; private bool incomplete;
    private sealed class HostSession {
        internal string Pipe,Id,Name; internal bool Guest, ViewOnly; internal DateTime Started;
    }
    [DllImport("kernel32.dll",SetLastError=true)]private static extern bool GetNamedPipeServerProcessId(IntPtr pipe,out uint processId);
    [DllImport("kernel32.dll",SetLastError=true)]private static extern IntPtr OpenProcess(uint access,bool inherit,int processId);
    [DllImport("kernel32.dll",SetLastError=true,CharSet=CharSet.Unicode)]private static extern bool QueryFullProcessImageName(IntPtr process,int flags,StringBuilder name,ref int size);
    [DllImport("kernel32.dll",SetLastError=true)]private static extern bool GetProcessTimes(IntPtr process,out long created,out long exited,out long kernel,out long user);
    [DllImport("kernel32.dll")]private static extern bool CloseHandle(IntPtr handle);
    /// <summary>
    /// Returns the Persian text when the callback returns true, otherwise the English one.
    /// </summary>
    private string T(string fa,string en){ return persian() ? fa : en;}
    /// <summary>
    /// Timer ticks arrive on the dispatcher thread, so the rendering in Poll runs there; the timer
    /// starts only in Start.
    /// </summary>
    internal NativeHostSessions(Func<bool> persian){this.persian=persian; timer.Tick+=async delegate{await Poll();};}
    /// <summary>
    /// Starts the two-second timer, then polls immediately instead of waiting for the first tick.
    /// </summary>
    internal async void Start(){timer.Start();await Poll();}
    private async System.Threading.Tasks.Task Poll(){
        if(!disposed && !busy){
            busy=true;
            try{
                // Pipe I/O runs on the thread pool; the await resumes on the calling context,
                // where results are drawn unless Dispose ran in the meantime.
                List<HostSession> found=await System.Threading.Tasks.Task.Run(ReadSessions);
                if(!disposed){last=found;Render(found);RenderConsent();}
            }catch{
                // A failed read keeps the old rows on screen but replaces the summary and disables
                // every button, since the shown sessions may be stale; the next successful poll
                // rebuilds them.
                if(window!=null && window.IsVisible){
                    summary.Text=T("وضعیت نشست\u200Cها نامشخص است؛ در حال بررسی دوباره…","Session status unavailable; retrying…");
                    disconnectAllButton.IsEnabled=false;
                    foreach(Grid row in rows.Children.OfType<Grid>())foreach(Button b in row.Children.OfType<Button>())b.IsEnabled=false;
                }
            }
            finally{busy=false;}
        }
    }
    private List<HostSession> ReadSessions(){
        List<HostSession> found=new List<HostSession>(); List<HostConsent> waiting=new List<HostConsent>();
        bool incompleteRead=false;
        // Each matching pipe is queried in turn, and a failure on one does not stop the others.
        foreach(string path in System.IO.Directory.GetFiles(@"\\.\pipe\","*-DAIPC")){
            string name=path.Substring(path.LastIndexOf('\\')+1);
            try{var response=Request(name,new Dictionary<string,object>{{"cmd","almetiaHostSessions"}});
                // A reply whose ok is not exactly true, or that has no sessions entry, marks the
                // read incomplete and moves on to the next pipe.
                if(!response.ContainsKey("ok")||!Equals(response["ok"],true)){incompleteRead=true;continue;}
                object sessions;if(!response.TryGetValue("sessions",out sessions)){incompleteRead=true;continue;}
                // A sessions value that is not a list throws into the general catch below, which
                // also marks the read incomplete.
                var list=sessions as System.Collections.IEnumerable;if(list==null)throw new System.IO.InvalidDataException();
                object pendingRequests;
                // Consent requests are optional; entries that are not objects are skipped, while a
                // missing id, name or expires key throws and marks the read incomplete.
                if(response.TryGetValue("pendingConsent",out pendingRequests) && pendingRequests is System.Collections.IEnumerable)
                    foreach(object raw in (System.Collections.IEnumerable)pendingRequests){
                        var request=raw as Dictionary<string,object>; if(request!=null)waiting.Add(new HostConsent{Pipe=name,Id=Convert.ToString(request["id"]),
                            Name=Convert.ToString(request["name"]),Expires=Convert.ToInt64(request["expires"])});
                    }
                foreach(object raw in list){
                    var item=raw as Dictionary<string,object>; if(item==null)throw new System.IO.InvalidDataException();
                    // startedAt is Unix milliseconds, converted to local time for display; any
                    // missing key throws like a malformed entry.
                    found.Add(new HostSession{Pipe=name,Id=Convert.ToString(item["id"]),Name=Convert.ToString(item["name"]),Guest=Convert.ToBoolean(item["guest"]),ViewOnly=Convert.ToBoolean(item["viewOnly"]),Started=System.DateTimeOffset.FromUnixTimeMilliseconds(Convert.ToInt64(item["startedAt"])).LocalDateTime});
                }
            }catch(System.UnauthorizedAccessException){}
            catch{incompleteRead=true;}
        }incomplete=incompleteRead;pending=waiting;
        // incomplete and pending are stored before this check. The whole poll fails only when
        // something went wrong and nothing at all was read, so Poll shows the retry message
        // instead of hiding the window; with no matching pipes, or pipes refused only by the
        // process check, an empty list comes back and the window hides.
        if(incompleteRead && found.Count==0 && waiting.Count==0)throw new System.IO.IOException("Host session query failed.");
        return found;
    }
    private Dictionary<string,object> Request(string name,Dictionary<string,object> command){
        // Waits at most 800 ms for the pipe to accept the connection.
        using(NamedPipeClientStream pipe=new NamedPipeClientStream(".",name,PipeDirection.InOut,PipeOptions.Asynchronous)){pipe.Connect(800);
            // The server's process id is checked before any byte is sent; a failure throws
            // UnauthorizedAccessException, which ReadSessions ignores without marking the read
            // incomplete.
            uint serverPid;if(!GetNamedPipeServerProcessId(pipe.SafePipeHandle.DangerousGetHandle(),out serverPid) || !Trusted((int)serverPid))throw new UnauthorizedAccessException();
            byte[] json=Encoding.UTF8.GetBytes(serializer.Serialize(command)); byte[] outgoing=new byte[json.Length+4];
            // The frame is a four-byte length in machine byte order that counts itself, followed
            // by the UTF-8 JSON: a 20-byte body gets the prefix 24.
            Buffer.BlockCopy(BitConverter.GetBytes(outgoing.Length),0,outgoing,0,4); Buffer.BlockCopy(json,0,outgoing,4,json.Length);
            var write=pipe.WriteAsync(outgoing,0,outgoing.Length);
            // The write gets 1.5 s; GetResult then rethrows any error the write ended with.
            if(!write.Wait(1500))throw new System.IO.IOException("Pipe write timeout.");
            write.GetAwaiter().GetResult();
            // The reply's length also counts its own four bytes, so values 4 to 65536 are accepted
            // and size-4 body bytes are read; a prefix of 4 means an empty body.
            byte[] header=Read(pipe,4); int size=BitConverter.ToInt32(header,0); if(size<4 || size>65536)throw new System.IO.InvalidDataException();
            return serializer.Deserialize<Dictionary<string,object>>(Encoding.UTF8.GetString(Read(pipe,size-4)));
        }
    }
    private static byte[] Read(NamedPipeClientStream pipe,int count){
        // Loops because a pipe read may return fewer bytes than asked; each read gets 1.5 s, and a
        // zero-byte read means the server closed the pipe.
        byte[] data=new byte[count]; int got=0;while(got<count){var read=pipe.ReadAsync(data,got,count-got);if(!read.Wait(1500))throw new System.IO.IOException("Pipe read timeout.");int n=read.GetAwaiter().GetResult();if(n==0)throw new System.IO.EndOfStreamException();got+=n;}return data;
    }
    private bool Trusted(int pid){
        // Every failing step returns false, so ReadSessions and the other callers refuse that
        // pipe.
        IntPtr process=OpenProcess(0x00001000,false,pid); if(process==IntPtr.Zero)return false;
        try{var path=new StringBuilder(32768);int size=path.Capacity;
            if(!QueryFullProcessImageName(process,0,path,ref size))return false;
            long created,exited,kernel,user;
            if(!GetProcessTimes(process,out created,out exited,out kernel,out user))return false;
            // Pairing the path with the creation time means a reused id belonging to a different
            // process misses the cache and is checked again.
            string key=path+"|"+created;string cached;
            // Polls, disconnects and consent answers call this on worker threads at once, so the
            // cache is only read and written under its lock.
            lock(trustedProcesses){if(trustedProcesses.TryGetValue(pid,out cached)&&cached==key)return true;}
            // The publisher check runs outside the locks, so two threads may check the same
            // process at once; both then store the same key.
            if(!NativeMainWindow.VerifyAgentPublisher(path.ToString()))return false;
            lock(trustedProcesses){trustedProcesses[pid]=key;}return true;
        }finally{CloseHandle(process);}
    }
    private void EnsureWindow(){ if(window!=null)return;
        // Built once and reused; it is hidden rather than closed when sessions end.
        window=new Window{Title=T("ریموتو — نشست\u200Cهای فعال میزبان","Almetia — Active host sessions"), Width=420,
            MaxHeight=Math.Max(180,SystemParameters.WorkArea.Height-40),SizeToContent=SizeToContent.Height,
            WindowStyle=WindowStyle.ToolWindow,ResizeMode=ResizeMode.NoResize,Topmost=true,ShowActivated=false,
            ShowInTaskbar=false,FontFamily=NativeProgram.Vazir,Background=Brushes.White,
            FlowDirection=FlowDirection.LeftToRight};
        // Only the content follows the language direction; the window itself stays left-to-right.
        StackPanel root=new StackPanel{Margin=new Thickness(14),FlowDirection=persian()?FlowDirection.RightToLeft:FlowDirection.LeftToRight};
        summary=new TextBlock{FontWeight=FontWeights.Bold,Foreground=Brushes.DarkRed,TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,0,0,10)};
        root.Children.Add(summary); rows=new StackPanel();
        root.Children.Add(new ScrollViewer{Content=rows,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,MaxHeight=Math.Max(80,SystemParameters.WorkArea.Height-200)});
        disconnectAllButton=new Button{Content=T("قطع همهٔ نشست\u200Cهای متصل به من","Disconnect all sessions to me"),Height=34,Margin=new Thickness(0,10,0,0),Background=Brushes.MistyRose};
        // Uses a copy of the sessions listed at the moment of the click.
        disconnectAllButton.Click+=async delegate{await Disconnect(last.ToArray(),true);};
        root.Children.Add(disconnectAllButton); window.Content=root;
        window.Closing+=delegate(object sender,System.ComponentModel.CancelEventArgs e){
            // While sessions are listed the user cannot close the window; Dispose sets disposed
            // first so its own Close goes through.
            if(!disposed && last.Count>0){e.Cancel=true;window.Activate();}
        };
        // Places the window 14 units in from the top-right corner of the work area, but never past
        // its left edge.
        window.Left=Math.Max(SystemParameters.WorkArea.Left,SystemParameters.WorkArea.Right-window.Width-14);
        window.Top=SystemParameters.WorkArea.Top+14;
    }
    private void Render(List<HostSession> sessions){
        // With no sessions the window is only hidden, so later polls reuse it.
        if(sessions.Count==0){if(window!=null)window.Hide();return;}
        EnsureWindow();rows.Children.Clear();
        // The second line is added when some pipe failed during the read, e.g. a count of 2
        // followed by the note on unreported agents.
        summary.Text=T("● اتصال فعال به صفحهٔ شما: ","● Active connections to your desktop: ")+sessions.Count+(incomplete?T("\nوضعیت برخی ایجنت\u200Cها هنوز تأیید نشده است.","\nSome agents have not reported their status."):"");
        disconnectAllButton.IsEnabled=true;
        foreach(HostSession session in sessions){
            Grid row=new Grid{Margin=new Thickness(0,4,0,4)};row.ColumnDefinitions.Add(new ColumnDefinition());row.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(70)});
            // Guest sessions never show their reported name, and a blank name falls back to a
            // generic signed-in label.
            string label=session.Guest?T("مهمان (بدون هویت تأییدشده)","Guest (identity not verified)"):
                (String.IsNullOrWhiteSpace(session.Name)?T("کاربر واردشده","Signed-in user"):session.Name);
            row.Children.Add(new TextBlock{Text=label+"\n"+session.Started.ToString("HH:mm:ss")+"  |  "+(session.ViewOnly?T("فقط مشاهده","View only"):T("کنترل صفحه","Desktop control")),TextWrapping=TextWrapping.Wrap,VerticalAlignment=VerticalAlignment.Center,Margin=new Thickness(0,0,8,0)});
            Button stop=new Button{Content=T("قطع","Stop"),Height=32,VerticalAlignment=VerticalAlignment.Center};
            // Each handler captures its own session, so Stop sends only that session's id to the
            // pipe it came from.
            stop.Click+=async delegate {await Disconnect(new HostSession[]{session},false);}; Grid.SetColumn(stop,1);row.Children.Add(stop);
            rows.Children.Add(row);
        }
        if(!window.IsVisible)window.Show();
    }
    private async System.Threading.Tasks.Task Disconnect(HostSession[] sessions,bool allSessions){
        // Disconnecting is refused while a poll is running; Disconnect then holds busy itself from
        // the confirmation on, so polls are skipped until it finishes.
        if(busy||disposed||sessions.Length==0)return;
        busy=true;
        // Any answer but Yes releases busy and sends nothing.
        if(NativeProgram.SystemMessage(window,T("نشست انتخاب\u200Cشده و انتقال فایل وابسته به آن قطع شود؟","Disconnect the selected session(s) and their file transfers?"),
                "Almetia",MessageBoxButton.YesNo,MessageBoxImage.Question,persian())!=MessageBoxResult.Yes){busy=false;return;}
        // Stays disabled until the next Render re-enables it; the row buttons are left active.
        disconnectAllButton.IsEnabled=false;
        try{await System.Threading.Tasks.Task.Run(delegate{
            // Sessions are disconnected one by one; the first refusal or pipe error skips the rest
            // and shows the warning.
            foreach(HostSession s in sessions){
                Dictionary<string,object> response=Request(s.Pipe,new Dictionary<string,object>{{"cmd","almetiaHostDisconnect"},{"id",s.Id}});
                if(!response.ContainsKey("ok")||!Equals(response["ok"],true))throw new System.IO.IOException("Host disconnect rejected.");
            }});}catch{
            NativeProgram.SystemMessage(window,T("قطع نشست تأیید نشد؛ وضعیت دوباره بررسی می\u200Cشود.","Disconnect was not confirmed; rechecking session state."),
                "Almetia",MessageBoxButton.OK,MessageBoxImage.Warning,persian());
        }finally{busy=false;}
        // Runs after busy is released, so the list is re-read from the hosts whether or not the
        // disconnect worked.
        await Poll();
    }
    private void RenderConsent(){
        // Expiry values are Unix milliseconds and are compared against the current UTC time.
        long now=DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // Close dialogs whose request is gone or expired.
        foreach(string key in consentWindows.Keys.ToList())
            if(!pending.Any(x=>x.Pipe+"|"+x.Id==key && x.Expires>now)){
                Window closing=consentWindows[key];consentWindows.Remove(key);closing.Close();
            }
        foreach(HostConsent request in pending.Where(x=>x.Expires>now)){
            string key=request.Pipe+"|"+request.Id;
            // A key already in the map is not reopened, even after the user closed its dialog,
            // until the host stops reporting that request.
            if(consentWindows.ContainsKey(key))continue;
            // The callback sends the answer on a worker thread; failures are swallowed, and the
            // host's next report decides whether the request stays.
            Window dialog=NativeSessionConsent.Create(request.Name,persian(),async delegate(bool accept){
                try{await System.Threading.Tasks.Task.Run(delegate{
                    Request(request.Pipe,new Dictionary<string,object>{{"cmd","almetiaHostConsent"},{"id",request.Id},{"accept",accept}});
                });}catch{}
            });
            DispatcherTimer expiry=new DispatcherTimer{Interval=TimeSpan.FromSeconds(1)};
            // Checks every second, so a dialog closes within about a second of its expiry even
            // between polls.
            expiry.Tick+=delegate{if(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()>=request.Expires)dialog.Close();};
            dialog.Closed+=delegate{expiry.Stop();};expiry.Start();
            consentWindows[key]=dialog;dialog.Show();
        }
    }
    /// <summary>
    /// disposed is set first so a poll still in flight skips rendering and the window's Closing
    /// guard lets it close.
    /// </summary>
    public void Dispose(){disposed=true;timer.Stop();foreach(Window w in consentWindows.Values.ToList())w.Close();consentWindows.Clear();if(window!=null)window.Close();}}
}
