/*
 * Covers the path from sign-in to the main window: an SMS login with an optional second code,
 * account registration, opening the server connection with an auth value, polling that connection
 * to fill the group and device lists, and building the main screens. SmsLogin and RegisterAccount
 * make their Post calls on a worker thread and return to the UI thread through Dispatcher.Invoke
 * to change authStage or call ConnectCookie. ConnectCookie replaces the client and starts the
 * timer. Poll runs on that timer: it fills groupBox once per connection, then the devices, and
 * reports a failed login when the connection ends with a message. ShowApplication rebuilds the
 * page as a sidebar plus a section chosen by name, and the sidebar buttons call back into it.
 * ShowInstallAndConnectPage builds a separate two-card layout that reuses the shared combo boxes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace MeshCentralRouter
{
    internal sealed partial class NativeMainWindow : Window
    {
        /// <summary>
        /// Works as a state machine on authStage. Stage 0 requests an SMS and moves to 1. Stage 1
        /// checks the SMS code. Any other stage sends the code as a second-step code. authStage is
        /// read on the worker thread but written only on the UI thread through Dispatcher.Invoke.
        /// Exceptions thrown inside Task.Run fault the returned task, so the caller sees them when
        /// it awaits.
        /// </summary>
        private Task SmsLogin(string mobile, string verificationCode)
        {
            return Task.Run(() =>
            {
                if (authStage == 0)
                {
                    // Replaces the shared cookies field each time a new SMS request starts.
                    cookies = new CookieContainer();
                    Post("action=remotosmsrequest&mobile=" + Uri.EscapeDataString(mobile));
                    // Invoke blocks the worker until the stage change and UI refresh are done, so
                    // the task completes only after the form shows the code step.
                    Dispatcher.Invoke(new Action(() =>
                    {
                        authStage = 1;
                        UpdateLoginState();
                    }));
                    return;
                }

                // Only reached after stage 0. An empty code fails before any request is sent.
                if (verificationCode.Length == 0)
                {
                    throw new InvalidOperationException("کد تأیید را وارد کنید.");
                }

                // The stage picks the action and field name together. At stage 1 the body is
                // "action=remotosmsverify&smscode=<code>". At stages 2 and 3 it is
                // "action=remotosmstotpverify&totpcode=<code>".
                string action = authStage == 1 ? "remotosmsverify" : "remotosmstotpverify";
                string field = authStage == 1 ? "smscode" : "totpcode";
                string response = Post("action=" + action + "&" + field + "=" + Uri.EscapeDataString(verificationCode));
                // A response carrying an auth value ends the login at any stage. The connection is
                // then opened on the UI thread.
                string auth = ExtractAuthCookie(response);
                if (auth != null)
                {
                    Dispatcher.Invoke(new Action(() => ConnectCookie(auth)));
                    return;
                }

                // After the SMS step, a login mode of 2 moves to stage 3. tokenBox is cleared so
                // the SMS code is not sent again as the second code. This check runs before the
                // text-marker check below, so stage 3 wins when both would match.
                if (authStage == 1 && ExtractLoginMode(response) == 2)
                {
                    Dispatcher.Invoke(new Action(() =>
                    {
                        tokenBox.Clear();
                        authStage = 3;
                        UpdateLoginState();
                    }));
                    return;
                }

                // Falls back to looking for markers in the response text. Either marker, matched
                // without regard to case, moves the form to stage 2.
                if (authStage == 1 &&
                    (response.IndexOf("remotosmstotpverify", StringComparison.OrdinalIgnoreCase) >= 0 ||
                     response.IndexOf("data-almetia-sms-totp=\"true\"", StringComparison.OrdinalIgnoreCase) >= 0))
                {
                    Dispatcher.Invoke(new Action(() =>
                    {
                        tokenBox.Clear();
                        authStage = 2;
                        UpdateLoginState();
                    }));
                    return;
                }

                // Any other response at stages 1 to 3 faults the task with this message, and
                // authStage stays as it was.
                throw new InvalidOperationException("کد تأیید پذیرفته نشد یا منقضی شده است.");
            });
        }

        /// <summary>
        /// The form values are read on the calling thread before Task.Run, because WPF controls may
        /// only be touched on their owning thread. The checks then run in order: first name, last
        /// name, password, then whether both passwords match. The first failing check is the one
        /// reported.
        /// </summary>
        private Task RegisterAccount()
        {
            string first = firstNameBox.Text.Trim();
            string last = lastNameBox.Text.Trim();
            string pass1 = registrationPasswordBox.Password;
            string pass2 = registrationConfirmBox.Password;
            return Task.Run(() =>
            {
                if (first.Length == 0)
                {
                    throw new InvalidOperationException("نام را وارد کنید.");
                }
                if (last.Length == 0)
                {
                    throw new InvalidOperationException("نام خانوادگی را وارد کنید.");
                }
                if (pass1.Length == 0)
                {
                    throw new InvalidOperationException("رمز عبور را وارد کنید.");
                }
                if (pass1 != pass2)
                {
                    throw new InvalidOperationException("رمز عبور و تکرار آن یکسان نیستند.");
                }

                // The username sent to the server is the first and last name joined by one space,
                // so "A" and "B" give "A B". registeredDisplayName is set before the request, so
                // it keeps this value even when registration fails.
                string displayName = first + " " + last;
                registeredDisplayName = displayName;
                string response = Post("action=createaccount&username=" + Uri.EscapeDataString(displayName) +
                    "&password1=" + Uri.EscapeDataString(pass1) +
                    "&password2=" + Uri.EscapeDataString(pass2));
                // Registration counts as successful only when the response carries an auth value.
                // Without one the task faults, and no connection is attempted.
                string auth = ExtractAuthCookie(response);
                if (auth == null)
                {
                    throw new InvalidOperationException("ثبت\u200Cنام انجام نشد. رمز عبور باید با ضوابط امنیتی سرور سازگار باشد.");
                }
                Dispatcher.Invoke(new Action(() => ConnectCookie(auth)));
            });
        }

        /// <summary>
        /// Must run on the UI thread, because it sets status and starts timer. It clears populated
        /// so Poll fills the group list again for the new connection. Any earlier client is
        /// disconnected before it is replaced.
        /// </summary>
        private void ConnectCookie(string auth)
        {
            ResetTemporarySessionOwnership();
            WriteServiceDiagnostic("Client session started; version=" + AppVersion + "; Windows session=" + Process.GetCurrentProcess().SessionId);
            populated = false;
            if (client != null)
            {
                client.disconnect();
            }

            PrepareServerUri();
            UriBuilder builder = new UriBuilder(controlUri);
            // Setting Query replaces any query string controlUri already had with the escaped auth
            // value.
            builder.Query = "auth=" + Uri.EscapeDataString(auth);
            // Certificate errors are ignored only for a non-cloud server when the
            // local-certificate trust flag is set. Every request carries the client-type and
            // version headers.
            client = new MeshCentralServer
            {
                ignoreCert = !useCloudServer && trustInvalidLocalCertificate,
                applicationHeaders = new Dictionary<string, string>
                {
                    { "X-Almetia-Client", "windows" },
                    { "X-Almetia-Version", AppVersion }
                }
            };
            client.onServerCommand += OnServerCommand;
            // connect is not waited on here. The timer ticks that run Poll watch connectionState
            // to learn the outcome.
            client.connect(builder.Uri, null, null, null, null);
            status.Text = "در حال دریافت فهرست دستگاه\u200Cها…";
            status.Foreground = Brush("#157CA8");
            timer.Start();
        }

        /// <summary>
        /// Timer handler. On each tick it may queue a temporary-session poll and updates the home
        /// countdown. It then takes at most one of three connection branches, in a fixed order:
        /// fill the groups, fill the devices, or report a failed login.
        /// </summary>
        private void Poll(object sender, EventArgs e)
        {
            if (client == null)
            {
                return;
            }

            // Throttles the temporary-session poll to once per 5 seconds, and skips it while one
            // is busy. The timestamp is set before queueing, so ticks within the next 5 seconds
            // skip it even if the queued call has not run yet. BeginInvoke queues the poll instead
            // of running it inside the tick.
            if (temporarySessionMesh != null && !temporarySessionPollBusy &&
                (DateTime.Now - temporarySessionLastPoll).TotalSeconds >= 5)
            {
                temporarySessionLastPoll = DateTime.Now;
                Dispatcher.BeginInvoke(new Action(PollTemporarySession));
            }

            UpdateHomeAccessCountdown();

            // Runs once per connection, guarded by populated. Only meshes of type 2 are kept,
            // sorted by name with the current culture, ignoring case. The early return leaves
            // filling the devices to a later tick.
            if (client.connectionState == 2 && client.meshes != null && !populated)
            {
                populated = true;
                List<MeshClass> groups = new List<MeshClass>();
                foreach (MeshClass mesh in client.meshes.Values)
                {
                    if (mesh.type == 2)
                    {
                        groups.Add(mesh);
                    }
                }
                groups.Sort((left, right) => string.Compare(left.name, right.name, StringComparison.CurrentCultureIgnoreCase));
                groupBox.ItemsSource = groups;
                if (groups.Count > 0)
                {
                    groupBox.SelectedIndex = 0;
                }
                PrepareHomeAfterLogin();
                return;
            }

            // Calls RefreshNodes on every tick while deviceBox is still empty after the groups
            // were filled.
            if (client.connectionState == 2 && populated && client.nodes != null && deviceBox.Items.Count == 0)
            {
                RefreshNodes();
                return;
            }

            // The timer stops only when the state is 0 and a disconnect message exists. A state of
            // 0 without a message keeps polling.
            if (client.connectionState == 0 && client.disconnectMsg != null)
            {
                timer.Stop();
                Error("ورود ناموفق بود. اطلاعات ورود و اتصال به سرور را بررسی کنید.");
            }
        }

        /// <summary>
        /// Opens the home section, not the "devices" section.
        /// </summary>
        private void ShowDevices()
        {
            ShowApplication("home");
        }

        /// <summary>
        /// groupBox, deviceBox, installGroupBox and selectionStatus are reused in this layout. They
        /// are detached from the previous layout first, because a WPF element can have only one
        /// parent.
        /// </summary>
        private void ShowInstallAndConnectPage()
        {
            DetachSharedControls();
            Width = 820;
            Height = 650;
            MinWidth = 760;
            MinHeight = 620;
            Background = Brush("#F4F8FD");
            page.Children.Clear();
            page.RowDefinitions.Clear();

            ScrollViewer scroller = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
            };
            StackPanel content = new StackPanel
            {
                Margin = new Thickness(28, 18, 28, 22),
                FlowDirection = FlowDirection.RightToLeft
            };
            scroller.Content = content;
            page.Children.Add(scroller);

            // The header is forced left-to-right inside right-to-left content. This keeps its
            // three columns in a fixed order: actions on the left, the logo in the middle, the
            // account on the right.
            Grid header = new Grid
            {
                Height = 58,
                FlowDirection = FlowDirection.LeftToRight,
                Margin = new Thickness(0, 0, 0, 12)
            };
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            header.ColumnDefinitions.Add(new ColumnDefinition());
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            StackPanel headerActions = new StackPanel { Orientation = Orientation.Horizontal };
            Button logoutButton = IconButton("\uE7E8", "خروج از حساب کاربری", (s, args) => Logout());
            StyleHeaderButton(logoutButton);
            logoutButton.Foreground = Brush("#D33A52");
            logoutButton.BorderBrush = Brush("#F0B3BC");
            logoutButton.Background = Brush("#FFF7F8");
            headerActions.Children.Add(logoutButton);
            header.Children.Add(headerActions);

            Image logo = new Image
            {
                Source = NativeProgram.Logo(),
                Height = 48,
                Width = 210,
                Stretch = Stretch.Uniform,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            Grid.SetColumn(logo, 1);
            header.Children.Add(logo);

            StackPanel account = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Right
            };
            account.Children.Add(new TextBlock
            {
                Text = LoggedDisplayName(),
                Foreground = Brush("#19334F"),
                FontSize = 14,
                FontWeight = FontWeights.Bold
            });
            account.Children.Add(new TextBlock
            {
                Text = LoggedMobile(),
                Foreground = Brush("#6B8197"),
                FontSize = 11.5,
                FlowDirection = FlowDirection.LeftToRight
            });
            Grid.SetColumn(account, 2);
            header.Children.Add(account);
            content.Children.Add(header);

            Grid navigation = new Grid { Margin = new Thickness(0, 0, 0, 14) };
            navigation.ColumnDefinitions.Add(new ColumnDefinition());
            navigation.ColumnDefinitions.Add(new ColumnDefinition());
            navigation.ColumnDefinitions.Add(new ColumnDefinition());
            // The cloud button is marked active and does nothing, since this page is the cloud
            // view.
            Button cloudButton = NavButton("\uE753", "کنترل ابری", true, (s, args) => { });
            Button directButton = NavButton("\uE8B5", "دسکتاپ مستقیم", false, (s, args) => StartDirectDesktop());
            Button mappingButton = NavButton("\uE968", "نگاشت پورت", false, (s, args) => OpenPortMappings(false));
            Grid.SetColumn(cloudButton, 0);
            Grid.SetColumn(directButton, 1);
            Grid.SetColumn(mappingButton, 2);
            navigation.Children.Add(cloudButton);
            navigation.Children.Add(directButton);
            navigation.Children.Add(mappingButton);
            content.Children.Add(navigation);

            content.Children.Add(new TextBlock
            {
                Text = "کنترل و اتصال به دستگاه\u200Cها",
                Foreground = Brush("#19334F"),
                FontSize = 24,
                FontWeight = FontWeights.Bold,
                Margin = new Thickness(0, 0, 0, 4)
            });
            content.Children.Add(new TextBlock
            {
                Text = "نصب ریموتو روی این دستگاه یا اتصال امن به یکی از دستگاه\u200Cهای حساب کاربری",
                Foreground = Brush("#6E8298"),
                FontSize = 12.5,
                Margin = new Thickness(0, 0, 0, 12)
            });

            Grid cards = new Grid();
            cards.ColumnDefinitions.Add(new ColumnDefinition());
            cards.ColumnDefinitions.Add(new ColumnDefinition());

            Border installCard = Card();
            installCard.Margin = new Thickness(0, 0, 6, 0);
            StackPanel installPanel = new StackPanel();
            installCard.Child = installPanel;
            installPanel.Children.Add(CardTitle("\uE896", "افزودن این دستگاه"));
            installPanel.Children.Add(new TextBlock
            {
                Text = "با نصب سرویس یا اجرای ریموتو این دستگاه به گروه مقصد زیر افزوده خواهد شد.",
                Foreground = Brush("#6E8298"),
                FontSize = 11.5,
                TextWrapping = TextWrapping.Wrap,
                LineHeight = 20,
                Margin = new Thickness(0, 3, 0, 10)
            });
            installPanel.Children.Add(LightLabel("گروه مقصد"));
            StyleLightCombo(installGroupBox);
            installPanel.Children.Add(installGroupBox);

            Grid actions = new Grid { Margin = new Thickness(0, 12, 0, 5) };
            actions.ColumnDefinitions.Add(new ColumnDefinition());
            actions.ColumnDefinitions.Add(new ColumnDefinition());
            // These buttons are stored in fields so UpdateAgentActionButtons can change them
            // later.
            installActionButton = NativeActionButton("\uE896", "نصب سرویس ریموتو");
            runActionButton = NativeActionButton("\uE768", "اجرای ریموتو");
            installActionButton.Click += (s, args) => InstallAgentService();
            runActionButton.Click += (s, args) => RunAgent();
            Grid.SetColumn(installActionButton, 0);
            Grid.SetColumn(runActionButton, 1);
            actions.Children.Add(installActionButton);
            actions.Children.Add(runActionButton);
            installPanel.Children.Add(actions);

            selectionStatus.TextAlignment = TextAlignment.Center;
            selectionStatus.FontWeight = FontWeights.Bold;
            selectionStatus.FontSize = 11.5;
            selectionStatus.Margin = new Thickness(0, 4, 0, 0);
            installPanel.Children.Add(selectionStatus);
            UpdateAgentActionButtons(true);

            Border connectCard = Card();
            connectCard.Margin = new Thickness(6, 0, 0, 0);
            StackPanel connectPanel = new StackPanel();
            connectCard.Child = connectPanel;
            connectPanel.Children.Add(CardTitle("\uE7F4", "اتصال به دستگاه"));
            connectPanel.Children.Add(new TextBlock
            {
                Text = "گروه و دستگاه آنلاین مورد نظر را انتخاب کنید.",
                Foreground = Brush("#6E8298"),
                FontSize = 11.5,
                Margin = new Thickness(0, 3, 0, 10)
            });
            connectPanel.Children.Add(LightLabel("گروه مقصد"));
            StyleLightCombo(groupBox);
            // Removing the handler before adding it keeps one subscription when the page is built
            // more than once.
            groupBox.SelectionChanged -= GroupChanged;
            groupBox.SelectionChanged += GroupChanged;
            connectPanel.Children.Add(groupBox);
            connectPanel.Children.Add(LightLabel("دستگاه مقصد"));
            StyleLightCombo(deviceBox);
            connectPanel.Children.Add(deviceBox);

            Button connectButton = new Button
            {
                Content = "اتصال به دستگاه  ←",
                Height = 48,
                Background = Brush("#169BEA"),
                Foreground = Brushes.White,
                BorderThickness = new Thickness(0),
                FontSize = 15,
                FontWeight = FontWeights.Bold,
                Cursor = Cursors.Hand,
                Margin = new Thickness(0, 14, 0, 0)
            };
            connectButton.Click += (s, args) => OpenViewer();
            connectPanel.Children.Add(connectButton);

            Grid.SetColumn(installCard, 0);
            Grid.SetColumn(connectCard, 1);
            cards.Children.Add(installCard);
            cards.Children.Add(connectCard);
            content.Children.Add(cards);

            // installGroupBox shares the same list object as groupBox. The list is null until Poll
            // has filled the groups, and then no group is selected.
            List<MeshClass> groups = groupBox.ItemsSource as List<MeshClass>;
            installGroupBox.ItemsSource = groups;
            if (groups != null && groups.Count > 0)
            {
                installGroupBox.SelectedIndex = 0;
            }
            RefreshNodes();
        }

        /// <summary>
        /// Rebuilds the whole page for the named section. It sets the UI culture of the current
        /// thread and NodeClass.PersianDisplay from the persian flag. The window stays
        /// left-to-right, while the page and shell follow the language. The layout is a sidebar
        /// column 150 pixels wide and a body with an 18-pixel margin.
        /// </summary>
        private void ShowApplication(string section)
        {
            currentSection = section;
            Thread.CurrentThread.CurrentUICulture = new CultureInfo(persian ? "fa-IR" : "en-US");
            Title = T("ریموتو", "Almetia");
            DetachSharedControls();
            SetFixedWindowSize(800, 592);
            Background = Brush("#F4F8FD");
            NodeClass.PersianDisplay = persian;
            FlowDirection = FlowDirection.LeftToRight;
            page.FlowDirection = persian ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
            page.Children.Clear();
            page.RowDefinitions.Clear();
            page.ColumnDefinitions.Clear();

            Grid shell = new Grid
            {
                Background = Brush("#F4F8FD"),
                FlowDirection = persian ? FlowDirection.RightToLeft : FlowDirection.LeftToRight
            };
            shell.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(150) });
            shell.ColumnDefinitions.Add(new ColumnDefinition());

            Border sidebar = BuildSidebar(section);
            Grid body = new Grid
            {
                Margin = new Thickness(18),
                FlowDirection = shell.FlowDirection
            };
            UIElement sectionContent = BuildSection(section);
            // Only the settings section is wrapped in a vertical scroller. Other sections get the
            // body's full height as it is.
            if (section == "settings")
            {
                body.Children.Add(new ScrollViewer
                {
                    Content = sectionContent,
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                    HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
                });
            }
            else
            {
                body.Children.Add(sectionContent);
            }

            Grid.SetColumn(sidebar, 0);
            Grid.SetColumn(body, 1);
            shell.Children.Add(sidebar);
            shell.Children.Add(body);
            page.Children.Add(shell);

            // The update check runs once per session. It is queued with BeginInvoke, so it runs
            // after the new layout has been set up.
            if (!updateCheckedThisSession)
            {
                updateCheckedThisSession = true;
                Dispatcher.BeginInvoke(new Action(() => CheckForUpdates(true)));
            }
        }

        /// <summary>
        /// The grid rows are logo, account card, menu and footer. Only the menu row stretches,
        /// which keeps the version and logout pinned to the bottom. The logo sets no row, so it
        /// sits in row 0.
        /// </summary>
        private Border BuildSidebar(string active)
        {
            Border sidebar = new Border
            {
                Background = SurfaceBrush(),
                BorderBrush = Brush("#D2E2F0"),
                BorderThickness = new Thickness(0, 0, 1, 0),
                Padding = new Thickness(11, 16, 11, 14)
            };
            Grid layout = new Grid();
            layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            layout.RowDefinitions.Add(new RowDefinition());
            layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            sidebar.Child = layout;

            layout.Children.Add(new Image
            {
                Source = NativeProgram.Logo(),
                Height = 42,
                Stretch = Stretch.Uniform,
                Margin = new Thickness(4, 0, 4, 12)
            });

            Border accountCard = new Border
            {
                Background = Brush("#F7FAFD"),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(9),
                Margin = new Thickness(0, 0, 0, 12)
            };
            Grid.SetRow(accountCard, 1);
            StackPanel accountPanel = new StackPanel();
            accountPanel.Children.Add(new TextBlock
            {
                Text = LoggedDisplayName(),
                FontWeight = FontWeights.Bold,
                Foreground = Brush("#19334F"),
                FontSize = 12.5
            });
            accountPanel.Children.Add(new TextBlock
            {
                Text = DeploymentLabel(),
                Foreground = Brush("#6E8298"),
                FontSize = 10.5
            });
            accountCard.Child = accountPanel;
            layout.Children.Add(accountCard);

            StackPanel menu = new StackPanel();
            Grid.SetRow(menu, 2);
            layout.Children.Add(menu);
            menu.Children.Add(SideButton("\uE80F", T("خانه", "Home"), "home", active));
            menu.Children.Add(SideButton("\uE7F4", T("دستگاه\u200Cها", "Devices"), "devices", active));
            menu.Children.Add(SideButton("\uE71B", T("نگاشت پورت", "Port Mapping"), "mapping", active));
            menu.Children.Add(SideButton("\uE713", T("تنظیمات", "Settings"), "settings", active));
            menu.Children.Add(SideButton("\uE82F", T("راهنما", "Help"), "help", active));
            menu.Children.Add(SideButton("\uE946", T("درباره", "About"), "about", active));

            StackPanel footer = new StackPanel();
            Grid.SetRow(footer, 3);
            layout.Children.Add(footer);
            footer.Children.Add(new TextBlock
            {
                Text = "v" + AppVersion,
                Foreground = Brush("#8799AA"),
                FontSize = 9.5,
                HorizontalAlignment = HorizontalAlignment.Center
            });
            // Passing an empty active name means logout is never highlighted. SideButton adds no
            // navigation handler for "logout", so the handler added here is its only click action.
            Button logoutButton = SideButton("\uE7E8", T("خروج", "Logout"), "logout", "");
            logoutButton.Foreground = Brush("#C7354B");
            logoutButton.Click += (s, args) => Logout();
            footer.Children.Add(logoutButton);
            return sidebar;
        }

        /// <summary>
        /// Builds a navigation button. It is highlighted when target equals active, and target is
        /// stored in Tag. The panel is always left-to-right, so in Persian the label is added
        /// before the icon and aligned right, which puts the icon on the outer right. The accent
        /// border goes on that same side: the right edge in Persian, the left edge in English.
        /// </summary>
        private Button SideButton(string glyph, string text, string target, string active)
        {
            bool isActive = target == active;
            StackPanel content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                FlowDirection = FlowDirection.LeftToRight,
                HorizontalAlignment = persian ? HorizontalAlignment.Right : HorizontalAlignment.Left,
                Margin = new Thickness(5, 0, 5, 0)
            };
            FrameworkElement icon = AlmetiaUiAssets.Icon(glyph, 22, false);
            TextBlock label = new TextBlock
            {
                Text = text,
                FontWeight = isActive ? FontWeights.Bold : FontWeights.Normal,
                FontSize = 12.5,
                VerticalAlignment = VerticalAlignment.Center,
                TextAlignment = persian ? TextAlignment.Right : TextAlignment.Left,
                FlowDirection = persian ? FlowDirection.RightToLeft : FlowDirection.LeftToRight
            };
            if (persian)
            {
                label.Margin = new Thickness(0, 0, 8, 0);
                content.Children.Add(label);
                content.Children.Add(icon);
            }
            else
            {
                icon.Margin = new Thickness(0, 0, 5, 0);
                content.Children.Add(icon);
                content.Children.Add(label);
            }

            Button button = new Button
            {
                Content = content,
                Padding = new Thickness(0),
                Height = 41,
                Margin = new Thickness(0, 2, 0, 2),
                FlowDirection = FlowDirection.LeftToRight,
                HorizontalContentAlignment = persian ? HorizontalAlignment.Right : HorizontalAlignment.Left,
                VerticalContentAlignment = VerticalAlignment.Center,
                Background = isActive ? Brush("#EAF4FC") : Brushes.Transparent,
                Foreground = isActive ? Brush("#0784CC") : Brush("#24496D"),
                BorderBrush = isActive ? Brush("#169BEA") : Brushes.Transparent,
                BorderThickness = isActive
                    ? (persian ? new Thickness(0, 0, 3, 0) : new Thickness(3, 0, 0, 0))
                    : new Thickness(0),
                Cursor = Cursors.Hand,
                Tag = target
            };
            ApplyStableButtonTemplate(button);
            // "mapping" opens the port-mapping view instead of rebuilding the page. Every other
            // target rebuilds the page through ShowApplication.
            if (target != "logout")
            {
                button.Click += (s, args) =>
                {
                    if (target == "mapping")
                    {
                        OpenPortMappings(false);
                        return;
                    }
                    ShowApplication(target);
                };
            }
            return button;
        }

        /// <summary>
        /// Maps a section name to its page builder. Any name not listed, including "home", gives
        /// the home page.
        /// </summary>
        private UIElement BuildSection(string section)
        {
            if (section == "devices")
            {
                return BuildDevicesPage();
            }
            if (section == "settings")
            {
                return BuildSettingsPage();
            }
            if (section == "help")
            {
                return BuildHelpPage();
            }
            if (section == "about")
            {
                return BuildAboutPage();
            }
            if (section == "mapping")
            {
                return BuildMappingPage();
            }
            return BuildHomePage();
        }
    }
}
