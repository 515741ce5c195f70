/*
 * Builds the main window of a WPF client and its sign-in page. The constructor reads theme,
 * language, server mode, local server address, a certificate-trust flag and a persisted client
 * identifier from the current user's registry. It sets starting sign-in capabilities from the
 * server mode, and wires a 300 ms polling timer, a host-session reader, a tray icon and two
 * window-close handlers. ShowLogin rebuilds the sign-in layout inside the shared page grid each
 * time it runs, reusing the long-lived field controls. CurrentServerUrl and ServerDisplayName
 * choose the cloud or local address and shorten it for the banner.
 */
using System;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Reflection;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Wpf;

namespace MeshCentralRouter
{
    sealed partial class NativeMainWindow : Window
    {
        /// <summary>
        /// Returned unchanged by CurrentServerUrl whenever useCloudServer is true.
        /// </summary>
        private const string CloudServerUrl = "https://cloud.product.example";
        /// <summary>
        /// Written into the startup diagnostic and shown with a "v" prefix in the sign-in header.
        /// </summary>
        private const string AppVersion = "1.2.4.281";
        private const string UpdateManifestUrl = "https://cloud.product.example/almetia-win-update.json";

        /// <summary>
        /// Static so it can be read without a window instance; set in the constructor, true only
        /// when the Theme registry value equals "dark", ignoring case.
        /// </summary>
        internal static bool DarkMode;

        private readonly Grid page = new Grid();
        private readonly TextBox mobileBox = new TextBox();
        private readonly PasswordBox passwordBox = new PasswordBox();
        private readonly TextBox tokenBox = new TextBox();
        private readonly TextBox inviteCodeBox = new TextBox();
        private readonly TextBox inviteDeviceCodeBox = new TextBox();
        private readonly TextBox inviteAccessCodeBox = new TextBox();
        private Button inviteDeviceConnect;
        private bool formattingInviteAccess;
        private readonly TextBox remoteDeviceCodeBox = new TextBox();
        private readonly TextBox remoteAccessCodeBox = new TextBox();
        private readonly TextBox firstNameBox = new TextBox();
        private readonly TextBox lastNameBox = new TextBox();
        private readonly PasswordBox registrationPasswordBox = new PasswordBox();
        private readonly PasswordBox registrationConfirmBox = new PasswordBox();
        private readonly TextBlock firstNameLabel = new TextBlock();
        private readonly TextBlock lastNameLabel = new TextBlock();
        private readonly TextBlock registrationPasswordLabel = new TextBlock();
        private readonly TextBlock registrationConfirmLabel = new TextBlock();
        private readonly ComboBox groupBox = new ComboBox();
        private readonly ComboBox installGroupBox = new ComboBox();
        private readonly ComboBox deviceBox = new ComboBox();
        private readonly TextBlock title = new TextBlock();
        private readonly TextBlock hint = new TextBlock();
        private readonly TextBlock serverSummary = new TextBlock();
        private readonly TextBlock identifierLabel = new TextBlock();
        private readonly TextBlock passwordLabel = new TextBlock();
        private readonly TextBlock tokenLabel = new TextBlock();
        private readonly TextBlock status = new TextBlock();
        private readonly Button primaryButton = new Button();
        private readonly Button alternateButton = new Button();
        private readonly Button inviteEntryButton = new Button();
        private UIElement loginAlternativeSeparator;
        private readonly TextBlock selectionStatus = new TextBlock();
        private Border loginCard;
        private readonly DispatcherTimer timer = new DispatcherTimer();
        private MeshCentralServer client;
        private Uri controlUri;
        private CookieContainer cookies;
        /// <summary>
        /// Starts true; only a ServerMode registry value of "local" (any case) turns it off. It
        /// also seeds serverAllowsSms, serverAllowsPersonnel and smsMode.
        /// </summary>
        private bool useCloudServer = true;
        /// <summary>
        /// Empty until read from the registry; while cloud mode is off and this is blank,
        /// ServerDisplayName shows the not-configured text.
        /// </summary>
        private string localServerUrl = "";
        private bool trustInvalidLocalCertificate;
        private bool smsMode = true;
        private bool serverAllowsSms = true;
        private bool serverAllowsPersonnel;
        private bool formattingInviteCode;
        private bool formattingRemoteDeviceCode;
        private bool formattingRemoteAccessCode;
        /// <summary>
        /// ShowLogin reads this: the value 3 gives a 650-pixel window instead of 585, an 82-pixel
        /// header row instead of 96, and a zero top margin on the card instead of 4.
        /// </summary>
        private int authStage;
        private bool populated;
        private string currentIdentifier = "";
        private string registeredDisplayName = "";
        private Button installActionButton;
        private Button runActionButton;
        private Button settingsUninstallButton;
        private TextBlock settingsServiceStatus;
        private Process temporaryAgentProcess;
        private bool temporaryAgentLimited;
        private bool agentDeploymentBusy;
        private Button fullTemporaryAccessButton;
        private string temporaryAgentWorkDirectory;
        private string localPanelNodeId;
        private MeshClass temporarySessionMesh;
        private NodeClass temporarySessionNode;
        private string temporarySessionLease;
        private string temporarySessionSettings;
        private bool temporarySessionPollBusy;
        private DateTime temporarySessionLastPoll = DateTime.MinValue;
        private string agentServerIdentity;
        private string agentServerIdentityUrl;
        private bool automaticTemporaryAccessDeclined;
        private readonly List<PortMappingSession> activeMappings = new List<PortMappingSession>();
        private System.Windows.Forms.NotifyIcon trayIcon;
        /// <summary>
        /// Starts true; only a Language registry value of "en" (any case) turns it off. ShowLogin
        /// uses it for the page's flow direction and the thread's UI culture.
        /// </summary>
        private bool persian = true;
        private bool updateCheckedThisSession;
        private bool updateRequired;
        private readonly Dictionary<string, Action<Dictionary<string, object>>> pendingServerCommands = new Dictionary<string, Action<Dictionary<string, object>>>();
        private readonly HashSet<string> pendingAgentResponses = new HashSet<string>();
        /// <summary>
        /// Filled from the registry, or generated and stored by the constructor when blank, so
        /// later runs reuse the same value.
        /// </summary>
        private string inviteClientId = "";
        private string activeInviteNodeId;
        private string activeInvitePublicId;
        private string activeInviteCode;
        private DateTime activeInviteExpires;
        private TextBlock homeAccessStatus;
        private TextBlock homeLocalServiceStatus;
        private TextBlock homeLocalDeviceCode;
        private TextBlock homeLocalAccessCode;
        private TextBlock homeLocalAccessExpiry;
        private Button homeRotateAccessButton;
        private DateTime homeAccessExpires;
        private DateTime homeLastAccessPoll;
        private bool homeAccessBusy;
        private bool preparingHomeAfterLogin;
        private bool windowPositionInitialized;
        private string homeSessionLoadError;
        private string currentSection = "";
        private NativeHostSessions hostSessions;

        static string serviceDiagnosticActivePath;

        /// <summary>
        /// Declares the Windows trust-verification entry point from wintrust.dll; the action GUID
        /// is marshalled as a pointer to the struct (LPStruct), and the data block is passed as a
        /// raw pointer.
        /// </summary>
        [DllImport("wintrust.dll", EntryPoint = "WinVerifyTrust", ExactSpelling = true, CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern uint WinVerifyTrust(IntPtr hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid pgActionID, IntPtr pWVTData);

        public NativeMainWindow()
        {
            // The first Closed handler to be subscribed, so it runs before the cleanup handler
            // added at the end of the constructor.
            Closed += delegate
            {
                ResetTemporarySessionOwnership();
            };
            // Logged before any setting is read, so the start is recorded even when every registry
            // read below fails.
            WriteServiceDiagnostic("Application started; version=" + AppVersion + "; Windows session=" + Process.GetCurrentProcess().SessionId);
            // Each registry value has its own try block, so one failing read leaves only that
            // setting at its field default. If the key itself is missing, Registry.GetValue
            // returns null and Convert.ToString turns that into "", which reads as light theme,
            // Persian and cloud mode.
            try
            {
                DarkMode = string.Equals(Convert.ToString(Registry.GetValue("HKEY_CURRENT_USER\\SOFTWARE\\Almetia\\AlmetiaWin", "Theme", "light")), "dark", StringComparison.OrdinalIgnoreCase);
            }
            catch { }
            try
            {
                persian = !string.Equals(Convert.ToString(Registry.GetValue("HKEY_CURRENT_USER\\SOFTWARE\\Almetia\\AlmetiaWin", "Language", "fa")), "en", StringComparison.OrdinalIgnoreCase);
            }
            catch { }
            try
            {
                useCloudServer = !string.Equals(Convert.ToString(Registry.GetValue("HKEY_CURRENT_USER\\SOFTWARE\\Almetia\\AlmetiaWin", "ServerMode", "cloud")), "local", StringComparison.OrdinalIgnoreCase);
            }
            catch { }
            try
            {
                localServerUrl = Convert.ToString(Registry.GetValue("HKEY_CURRENT_USER\\SOFTWARE\\Almetia\\AlmetiaWin", "ServerAddress", ""));
            }
            catch { }
            try
            {
                // Only a value that converts to exactly 1 enables this; a missing key gives
                // Convert.ToInt32(null) = 0, and text such as "yes" throws and is caught, leaving
                // it false.
                trustInvalidLocalCertificate = Convert.ToInt32(Registry.GetValue("HKEY_CURRENT_USER\\SOFTWARE\\Almetia\\AlmetiaWin", "TrustInvalidLocalCertificate", 0)) == 1;
            }
            catch { }
            try
            {
                inviteClientId = Convert.ToString(Registry.GetValue("HKEY_CURRENT_USER\\SOFTWARE\\Almetia\\AlmetiaWin", "InviteClientId", ""));
            }
            catch { }
            // Generates a 32-hex-digit GUID without hyphens ("N" format) and tries to save it; if
            // the write fails, the identifier lasts for this run only.
            if (string.IsNullOrWhiteSpace(inviteClientId))
            {
                inviteClientId = Guid.NewGuid().ToString("N");
                try
                {
                    Registry.SetValue("HKEY_CURRENT_USER\\SOFTWARE\\Almetia\\AlmetiaWin", "InviteClientId", inviteClientId);
                }
                catch { }
            }
            // Starting values from the server mode alone, before the server is asked on Loaded:
            // cloud starts with SMS allowed and personnel off, local mode the reverse, and sign-in
            // opens in SMS mode only when SMS is allowed.
            serverAllowsSms = useCloudServer;
            serverAllowsPersonnel = !useCloudServer;
            smsMode = serverAllowsSms;
            Title = T("torremex", "Almetia");
            Width = 590;
            Height = 680;
            MinWidth = 560;
            MinHeight = 630;
            // Allows minimising but no resizing or maximising; ShowLogin sets its own fixed sizes
            // later.
            ResizeMode = ResizeMode.CanMinimize;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Background = Brush("#F4F8FD");
            FontFamily = NativeProgram.Vazir;
            // The window stays left-to-right, and only the page grid is mirrored for Persian.
            FlowDirection = FlowDirection.LeftToRight;
            page.FlowDirection = persian ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
            try
            {
                // The window icon is the embedded product icon. If that fails, the default icon is
                // kept.
                Icon = NativeProgram.ProductIcon();
            }
            catch { }
            Content = page;
            // Poll is attached here, but the timer is not started in this file.
            timer.Interval = TimeSpan.FromMilliseconds(300);
            timer.Tick += Poll;
            // The sessions connected to this computer are read from the local agent, signed in or not.
            hostSessions = new NativeHostSessions(() => persian);
            // Started before the sign-in page is built, so the local session reader runs whether
            // or not a user signs in.
            hostSessions.Start();
            // Gives the window content before Loaded fires; the Loaded handler may then rebuild
            // it.
            ShowLogin();
            // The server's capabilities (SMS, personnel code) are asked once the window shows; the
            // sign-in page is rebuilt with them only while it is still the page shown.
            Loaded += async delegate { await RefreshLoginCapabilities(false); if (primaryButton.IsDescendantOf(page)) ShowLogin(); };

            // Created hidden. Its icon is the one associated with the executable, and if that
            // extraction fails the tray icon has no image.
            trayIcon = new System.Windows.Forms.NotifyIcon { Text = "torremex", Visible = false };
            try
            {
                trayIcon.Icon = System.Drawing.Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location);
            }
            catch { }
            // Double-clicking restores and activates the window, then hides the tray icon again.
            // The restore is marshalled onto the window's dispatcher with Dispatcher.Invoke.
            trayIcon.DoubleClick += delegate
            {
                Dispatcher.Invoke(new Action(delegate
                {
                    Show();
                    WindowState = WindowState.Normal;
                    Activate();
                    trayIcon.Visible = false;
                }));
            };
            // Close-time cleanup in this order: host sessions are disposed, the timer is stopped
            // so Poll no longer runs, port mappings are stopped before the server client
            // disconnects, and the tray icon is hidden before being disposed. Disposing it
            // prevents the icon from lingering.
            Closed += delegate
            {
                if (hostSessions != null) hostSessions.Dispose();
                timer.Stop();
                StopAllMappings();
                if (client != null) client.disconnect();
                if (trayIcon != null)
                {
                    trayIcon.Visible = false;
                    trayIcon.Dispose();
                }
            };
        }

        /// <summary>
        /// Rebuilds the whole sign-in page on every call. Input boxes, labels and main buttons are
        /// fields, so typed text survives a rebuild. A WPF element can have only one parent, so
        /// shared controls are detached before they are added to new panels.
        /// </summary>
        void ShowLogin()
        {
            DetachSharedControls();
            // Sets the UI culture of the calling thread only, to fa-IR or en-US.
            System.Threading.Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo(persian ? "fa-IR" : "en-US");
            Title = T("torremex", "Almetia");
            FlowDirection = FlowDirection.LeftToRight;
            page.FlowDirection = persian ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
            SetFixedWindowSize(590, authStage == 3 ? 650 : 585);
            Background = Brush("#F4F8FD");
            // Rows and children are cleared first so repeated calls do not stack old layouts in
            // the grid.
            page.Children.Clear();
            page.RowDefinitions.Clear();
            // Two rows: a fixed-height header and a star row that takes the remaining height for
            // the card.
            page.RowDefinitions.Add(new RowDefinition { Height = new GridLength(authStage == 3 ? 82 : 96) });
            page.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            Grid header = new Grid { Margin = new Thickness(24, 8, 24, 3), FlowDirection = FlowDirection.LeftToRight };
            Image logo = new Image
            {
                Source = NativeProgram.Logo(), Width = 205,
                Stretch = Stretch.Uniform, HorizontalAlignment = HorizontalAlignment.Center
            };
            // Opens the sign-in settings view from the header.
            Button settingsButton = IconButton("\uE713", T("تنظیمات", "Settings"), delegate
            {
                ShowLoginSettings();
            });
            settingsButton.Width = 42;
            settingsButton.Height = 42;
            settingsButton.HorizontalAlignment = HorizontalAlignment.Right;
            settingsButton.VerticalAlignment = VerticalAlignment.Top;
            settingsButton.Background = SurfaceBrush();
            settingsButton.BorderBrush = Brush("#BDD2E6");
            settingsButton.BorderThickness = new Thickness(1);
            StackPanel versionPanel = new StackPanel
            {
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 7, 0, 0),
                FlowDirection = FlowDirection.LeftToRight
            };
            versionPanel.Children.Add(new TextBlock
            {
                Text = "v" + AppVersion, Foreground = Brush("#6E8298"),
                FontSize = 11, HorizontalAlignment = HorizontalAlignment.Center,
                FlowDirection = FlowDirection.LeftToRight
            });
            Button websiteButton = new Button
            {
                Content = "product.example", FontSize = 11.5,
                HorizontalAlignment = HorizontalAlignment.Center,
                Padding = new Thickness(5, 1, 5, 1),
                ToolTip = T("بازکردن وب\u200Cسایت torremex", "Open the Almetia website")
            };
            StyleLink(websiteButton);
            websiteButton.Click += delegate
            {
                // Opens the website with shell execution, so the system's default browser handles
                // it.
                Process.Start(new ProcessStartInfo("https://product.example") { UseShellExecute = true });
            };
            versionPanel.Children.Add(websiteButton);
            header.Children.Add(logo);
            header.Children.Add(settingsButton);
            header.Children.Add(versionPanel);
            Grid.SetRow(header, 0);
            page.Children.Add(header);

            Border card = new Border
            {
                Width = 450, Background = SurfaceBrush(), BorderBrush = Brush("#BDD2E6"),
                BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(18),
                Padding = new Thickness(34, 14, 34, 14), HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, authStage == 3 ? 0 : 4, 0, 5)
            };
            // Kept in a field so the current card can be reached after this method returns.
            loginCard = card;
            StackPanel panel = new StackPanel();
            card.Child = panel;

            Border accent = new Border
            {
                Width = 64, Height = 4, CornerRadius = new CornerRadius(2),
                Background = new LinearGradientBrush(Brush("#8E2AA3").Color, Brush("#169BEA").Color, 0),
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 0, 0, 13)
            };
            panel.Children.Add(accent);

            Border serverBanner = new Border
            {
                Background = Brush("#EAF9F3"), CornerRadius = new CornerRadius(14), Padding = new Thickness(10, 5, 10, 5), HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 0, 0, 11)
            };
            serverSummary.Foreground = Brush("#188D63");
            serverSummary.FontSize = 10.5;
            serverSummary.FontWeight = FontWeights.Bold;
            serverSummary.Text = useCloudServer ? T("● متصل به سرور ابری torremex", "● Connected to Almetia Cloud") : T("● سرور محلی · ", "● Local server · ") + ServerDisplayName();
            serverBanner.Child = serverSummary;
            panel.Children.Add(serverBanner);

            title.FontSize = 24; title.FontWeight = FontWeights.Bold;
            title.Foreground = Brush("#19334F"); title.Margin = new Thickness(0, 0, 0, 3);
            panel.Children.Add(title);
            hint.FontSize = 12; hint.Foreground = Brush("#6E8298");
            hint.Margin = new Thickness(0, 0, 0, 8);
            panel.Children.Add(hint);

            identifierLabel.Foreground = Brush("#3A5A78");
            identifierLabel.FontSize = 12;
            identifierLabel.FontWeight = FontWeights.Bold;
            identifierLabel.Margin = new Thickness(0, 0, 2, 5);
            panel.Children.Add(identifierLabel);
            StyleInput(mobileBox); mobileBox.Height = 38; mobileBox.Margin = new Thickness(0, 0, 0, 6);
            panel.Children.Add(mobileBox);
            passwordLabel.Text = T("رمز عبور", "Password");
            passwordLabel.Foreground = Brush("#3A5A78");
            passwordLabel.FontSize = 12;
            passwordLabel.FontWeight = FontWeights.Bold;
            passwordLabel.Margin = new Thickness(0, 0, 2, 5);
            panel.Children.Add(passwordLabel);
            StyleInput(passwordBox); passwordBox.Height = 38; passwordBox.Margin = new Thickness(0, 0, 0, 6);
            panel.Children.Add(BuildPasswordField(passwordBox));
            tokenLabel.Foreground = Brush("#3A5A78");
            tokenLabel.FontSize = 12;
            tokenLabel.FontWeight = FontWeights.Bold;
            tokenLabel.Margin = new Thickness(0, 0, 2, 5);
            panel.Children.Add(tokenLabel);
            StyleInput(tokenBox); tokenBox.Height = 38; tokenBox.Margin = new Thickness(0, 0, 0, 6);
            panel.Children.Add(tokenBox);

            AddRegistrationField(panel, firstNameLabel, firstNameBox, T("نام", "First Name"));
            AddRegistrationField(panel, lastNameLabel, lastNameBox, T("نام خانوادگی", "Last Name"));
            AddRegistrationField(panel, registrationPasswordLabel, registrationPasswordBox, T("رمز عبور", "Password"));
            AddRegistrationField(panel, registrationConfirmLabel, registrationConfirmBox, T("تکرار رمز عبور", "Confirm Password"));

            StylePrimary(primaryButton); primaryButton.Height = 38;
            primaryButton.Margin = new Thickness(0, 3, 0, 5);
            // Remove-then-add because the button outlives each rebuild; without the removal, one
            // click after three calls would run PrimaryClick three times. The same pattern guards
            // the other handlers and the Enter-key hooks below.
            primaryButton.Click -= PrimaryClick; primaryButton.Click += PrimaryClick;
            panel.Children.Add(primaryButton);
            StyleLink(alternateButton);
            alternateButton.Click -= AlternateClick; alternateButton.Click += AlternateClick;
            panel.Children.Add(alternateButton);

            Grid alternativeSeparator = new Grid { Height = 20 };
            // The separator is kept in a field so it can be reached after the page is built.
            loginAlternativeSeparator = alternativeSeparator;
            alternativeSeparator.ColumnDefinitions.Add(new ColumnDefinition());
            alternativeSeparator.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            alternativeSeparator.ColumnDefinitions.Add(new ColumnDefinition());
            Border leftDivider = new Border { Height = 1, Background = Brush("#D2E2F0"), VerticalAlignment = VerticalAlignment.Center };
            Border rightDivider = new Border { Height = 1, Background = Brush("#D2E2F0"), VerticalAlignment = VerticalAlignment.Center };
            TextBlock separatorText = new TextBlock
            {
                Text = T("یا", "or"), Foreground = Brush("#8799AA"), FontSize = 10.5,
                Margin = new Thickness(10, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(separatorText, 1);
            Grid.SetColumn(rightDivider, 2);
            alternativeSeparator.Children.Add(leftDivider);
            alternativeSeparator.Children.Add(separatorText);
            alternativeSeparator.Children.Add(rightDivider);
            panel.Children.Add(alternativeSeparator);

            inviteEntryButton.Content = T("اتصال با کد دعوت", "Connect with Invitation Code");
            inviteEntryButton.Height = 43;
            inviteEntryButton.Background = Brush("#F7FAFD");
            inviteEntryButton.Foreground = Brush("#185681");
            inviteEntryButton.BorderBrush = Brush("#91B4D6");
            inviteEntryButton.BorderThickness = new Thickness(1);
            inviteEntryButton.FontWeight = FontWeights.Bold;
            inviteEntryButton.Cursor = Cursors.Hand;
            inviteEntryButton.Click -= InviteEntryClick;
            inviteEntryButton.Click += InviteEntryClick;
            ApplyStableButtonTemplate(inviteEntryButton);
            panel.Children.Add(inviteEntryButton);

            // The status line starts styled as an error, centred and wrapping, under the card's
            // controls.
            status.TextAlignment = TextAlignment.Center; status.TextWrapping = TextWrapping.Wrap;
            status.FontSize = 12; status.Foreground = Brush("#C23A4B"); status.Margin = new Thickness(0, 12, 0, 0);
            panel.Children.Add(status);
            Grid.SetRow(card, 1);
            page.Children.Add(card);

            // Every input box, including the registration fields, hooks SubmitOnEnter, so Enter
            // acts from any field.
            mobileBox.KeyDown -= SubmitOnEnter; mobileBox.KeyDown += SubmitOnEnter;
            passwordBox.KeyDown -= SubmitOnEnter; passwordBox.KeyDown += SubmitOnEnter;
            tokenBox.KeyDown -= SubmitOnEnter; tokenBox.KeyDown += SubmitOnEnter;
            firstNameBox.KeyDown -= SubmitOnEnter; firstNameBox.KeyDown += SubmitOnEnter;
            lastNameBox.KeyDown -= SubmitOnEnter; lastNameBox.KeyDown += SubmitOnEnter;
            registrationPasswordBox.KeyDown -= SubmitOnEnter;
            registrationPasswordBox.KeyDown += SubmitOnEnter;
            registrationConfirmBox.KeyDown -= SubmitOnEnter;
            registrationConfirmBox.KeyDown += SubmitOnEnter;
            // Called last, once every control is in the new tree.
            UpdateLoginState();
        }

        /// <summary>
        /// In local mode this is the registry value as stored, which may be empty or not a valid
        /// URL.
        /// </summary>
        private string CurrentServerUrl()
        {
            return useCloudServer ? CloudServerUrl : localServerUrl;
        }

        private string ServerDisplayName()
        {
            Uri serverUri;
            return Uri.TryCreate(CurrentServerUrl(), UriKind.Absolute, out serverUri) ?
                serverUri.Authority : (string.IsNullOrWhiteSpace(CurrentServerUrl()) ? T("تنظیم نشده", "Not configured") : CurrentServerUrl());
        }
    }
}
