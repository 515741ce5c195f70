/*
 * Starts the WPF desktop client. Main first hooks assembly resolution so the two WebView2 managed
 * assemblies load from embedded resources, and lets helper commands end the process before any UI
 * exists. It then extracts the per-architecture native loader and fonts to a temp folder, adds
 * that folder to the DLL search path, forces TLS 1.2, registers class-wide Loaded handlers and
 * runs the main window. EnsureWebView2RuntimeAsync checks for the WebView2 runtime and, with the
 * user's consent, runs an installer and polls until the runtime appears. A small session record
 * builds a one-line display label.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Security;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace MeshCentralRouter
{
    internal static partial class NativeProgram
    {
        /// <summary>
        /// Lets the later native load of WebView2Loader.dll find the copy that PrepareRuntime
        /// extracted.
        /// </summary>
        [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool SetDllDirectory(string lpPathName);

        [STAThread]
        private static void Main()
        {
            // Registered before anything touches WebView2 types, since those assemblies exist only
            // as embedded resources.
            AppDomain.CurrentDomain.AssemblyResolve += ResolveAssembly;
            // When the helper handler accepts the arguments, the process exits without extracting
            // files or creating any UI.
            if (RunHelperCommand(Environment.GetCommandLineArgs())) return;
            PrepareRuntime();
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            var app = new Application { ShutdownMode = ShutdownMode.OnMainWindowClose };
            // Class handlers fire for every Window and CheckBox once it is Loaded, so each one
            // gets the same layout fix without per-control wiring.
            EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent, new RoutedEventHandler(AlmetiaUiAssets.KeepChromeLeftToRight));
            EventManager.RegisterClassHandler(typeof(CheckBox), FrameworkElement.LoadedEvent, new RoutedEventHandler(AlmetiaUiAssets.KeepCheckMarkLeftToRight));
            app.Run(new NativeMainWindow());
        }

        /// <summary>
        /// Keyed by simple assembly name, so each embedded assembly is loaded from bytes only once
        /// and later requests return the same instance.
        /// </summary>
        private static readonly Dictionary<string, Assembly> resolvedAssemblies = new Dictionary<string, Assembly>();

        private static Assembly ResolveAssembly(object sender, ResolveEventArgs args)
        {
            var name = new AssemblyName(args.Name).Name;
            // Only these two names are served; any other request returns null and normal
            // resolution failure continues.
            var resource = name == "Microsoft.Web.WebView2.Core" ? "AlmetiaWin.WebView2.Core" :
                name == "Microsoft.Web.WebView2.Wpf" ? "AlmetiaWin.WebView2.Wpf" : null;
            if (resource == null) return null;
            // The lock guards the cache because AssemblyResolve can be raised on more than one
            // thread.
            lock (resolvedAssemblies)
            {
                Assembly assembly;
                if (resolvedAssemblies.TryGetValue(name, out assembly)) return assembly;
                using (var input = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource))
                {
                    if (input == null) return null;
                    var content = new byte[input.Length];
                    input.Read(content, 0, content.Length);
                    assembly = Assembly.Load(content);
                    resolvedAssemblies.Add(name, assembly);
                    return assembly;
                }
            }
        }

        private static void PrepareRuntime()
        {
            var arch = Environment.Is64BitProcess ? "x64" : "x86";
            // If the variable contains ARM64, arm64 replaces the bitness-based choice.
            if ((Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE") ?? "").IndexOf("ARM64", StringComparison.OrdinalIgnoreCase) >= 0) arch = "arm64";
            // For example, %TEMP%\Almetia-Win-Native\x64 in a 64-bit process.
            var root = Path.Combine(Path.GetTempPath(), "Almetia-Win-Native", arch);
            Directory.CreateDirectory(root);
            Extract("AlmetiaWin.WebView2Loader." + arch, Path.Combine(root, "WebView2Loader.dll"));
            Extract("AlmetiaWin.Font.Regular", Path.Combine(root, "Vazirmatn-Regular.ttf"));
            Extract("AlmetiaWin.Font.Bold", Path.Combine(root, "Vazirmatn-Bold.ttf"));
            SetDllDirectory(root);
            // The trailing separator makes the URI name a folder, and "#Vazirmatn" picks the
            // family from the fonts inside it. On failure Vazir keeps its Segoe UI default.
            try { Vazir = new FontFamily(new Uri(root + Path.DirectorySeparatorChar), "./#Vazirmatn"); }
            catch { }
        }

        /// <summary>
        /// Throws InvalidDataException when the resource is missing. The file is rewritten only
        /// when it is absent or its size differs from the resource, so a same-size file is kept as
        /// is.
        /// </summary>
        private static void Extract(string resource, string path)
        {
            using (var input = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource))
            {
                if (input == null) throw new InvalidDataException("منبع داخلی برنامه پیدا نشد: " + resource);
                if (!File.Exists(path) || new FileInfo(path).Length != input.Length)
                {
                    using (var output = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read)) input.CopyTo(output);
                }
            }
        }

        internal static ImageSource Logo()
        {
            return AlmetiaUiAssets.Source("Logo");
        }

        internal static ImageSource ProductIcon()
        {
            return AlmetiaUiAssets.Source("ProductIcon");
        }

        /// <summary>
        /// Default used until PrepareRuntime replaces it with the extracted font.
        /// </summary>
        internal static FontFamily Vazir = new FontFamily("Segoe UI");

        internal static bool HasCompatibleWebView2Runtime()
        {
            // An empty version string or any exception both count as no usable runtime.
            try { return !string.IsNullOrWhiteSpace(CoreWebView2Environment.GetAvailableBrowserVersionString(null, null)); }
            catch { return false; }
        }

        internal static MessageBoxResult SystemMessage(Window owner, string message, string caption, MessageBoxButton buttons, MessageBoxImage image, bool rightToLeft)
        {
            return AlmetiaUiAssets.ShowMessage(owner, message, caption, buttons, image, rightToLeft);
        }

        internal static async Task<bool> EnsureWebView2RuntimeAsync(Window owner)
        {
            if (HasCompatibleWebView2Runtime()) return true;
            // The Persian flag selects the message texts and the right-to-left layout for every
            // dialog below.
            var fa = System.Threading.Thread.CurrentThread.CurrentUICulture.TwoLetterISOLanguageName == "fa";
            var result = AlmetiaUiAssets.ShowMessage(owner, fa ? "برای نمایش صفحه کنترل، مؤلفهٔ Microsoft Edge WebView2 Runtime باید نصب شود. اکنون نصب شود؟" : "Microsoft Edge WebView2 Runtime is required for remote control. Install it now?", fa ? "نصب پیش\u200Cنیاز ریموتو" : "Install Almetia prerequisite", MessageBoxButton.YesNo, MessageBoxImage.Question, fa);
            if (result != MessageBoxResult.Yes) return false;
            try
            {
                // Uses operating system bitness rather than process bitness, so a 32-bit process
                // on 64-bit Windows picks the X64 installer.
                var architecture = Environment.Is64BitOperatingSystem ? "X64" : "X86";
                if ((Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE") ?? "").IndexOf("ARM64", StringComparison.OrdinalIgnoreCase) >= 0) architecture = "ARM64";
                // An offline installer placed beside the executable is preferred, for example
                // MicrosoftEdgeWebView2RuntimeInstallerX64.exe.
                var localInstaller = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MicrosoftEdgeWebView2RuntimeInstaller" + architecture + ".exe");
                var installer = localInstaller;
                if (!File.Exists(installer))
                {
                    var installerRoot = Path.Combine(Path.GetTempPath(), "Almetia-Win-Dependencies");
                    Directory.CreateDirectory(installerRoot);
                    // Without a local installer, the embedded bootstrapper is extracted to temp
                    // and run instead.
                    installer = Path.Combine(installerRoot, "MicrosoftEdgeWebview2Setup.exe");
                    Extract("AlmetiaWin.WebView2Bootstrapper", installer);
                }
                // Shell execution lets Windows handle the installer's own elevation request.
                var startInfo = new ProcessStartInfo(installer, "/silent /install") { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(installer) };
                var child = Process.Start(startInfo);
                if (child == null) throw new InvalidOperationException("نصب\u200Cکننده WebView2 اجرا نشد.");
                // Waiting on a pool thread keeps the UI thread responsive during the install.
                await Task.Run(() => child.WaitForExit());
                // Polls up to 30 times at 500 ms, about 15 seconds, because the runtime may
                // register after the installer exits.
                for (var attempt = 0; attempt < 30 && !HasCompatibleWebView2Runtime(); attempt++) await Task.Delay(500);
                // The error text depends on whether an offline installer existed: one case points
                // to admin rights, the other to the internet connection.
                if (!HasCompatibleWebView2Runtime()) throw new InvalidOperationException(File.Exists(localInstaller) ? "نصب WebView2 کامل نشد. نصب\u200Cکننده آفلاین را با دسترسی مدیر اجرا کنید." : "نصب WebView2 کامل نشد. اتصال اینترنت را بررسی و دوباره تلاش کنید.");
                return true;
            }
            catch (Win32Exception ex)
            {
                // 1223 is the Win32 cancellation code, such as a declined elevation prompt, and it
                // gets its own Persian message.
                var persianMessage = ex.NativeErrorCode == 1223 ? "نصب WebView2 توسط کاربر لغو شد." : "نصب WebView2 اجرا نشد: " + ex.Message;
                AlmetiaUiAssets.ShowMessage(owner, fa ? persianMessage : "Could not install WebView2: " + ex.Message, fa ? "ریموتو" : "Almetia", MessageBoxButton.OK, MessageBoxImage.Error, fa);
                return false;
            }
            catch (Exception ex)
            {
                // Any other failure, including the thrown InvalidOperationExceptions, is shown
                // with its own message and reported as false.
                AlmetiaUiAssets.ShowMessage(owner, ex.Message, fa ? "ریموتو" : "Almetia", MessageBoxButton.OK, MessageBoxImage.Error, fa);
                return false;
            }
        }
    }
    internal sealed class AlmetiaInteractiveSession
    {
        public int SessionId;
        public bool ConsoleLogin;
        public bool HasAlmetiaAgent;
        public string Token;
        public string ChoiceId;
        public string Username;
        public string Domain;
        public string Station;
        public string State;
        public string DisplayName
        {
            get
            {
                var account = string.IsNullOrWhiteSpace(Domain) ? Username : Domain + "\\" + Username;
                var station = string.IsNullOrWhiteSpace(Station) ? "Session " + SessionId : Station;
                return account + "  ·  " + station + "  ·  " + State;
            }
        }
    }
}
