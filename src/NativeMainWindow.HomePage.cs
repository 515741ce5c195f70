/*
 * Builds the home page of the main window and keeps it in step with the local remote-access
 * service. The page has a header, two cards side by side and a service card along the bottom. The
 * left card shows this machine's device ID and one-time code, with buttons to copy the code or
 * make a new one. The right card takes a remote ID and code, asks for a ticket and opens a
 * connection. Key controls are kept in fields so that UpdateHomeLocalServiceState and the click
 * handlers can change their text, visibility and enabled state later. Once the page has been
 * returned, a queued dispatcher call checks or sets up the local agent.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Globalization;
using System.IO;
using System.Windows.Input;
using System.Windows.Data;
using System.Threading;

namespace MeshCentralRouter
{ 
    sealed partial class NativeMainWindow : Window
    {
        /// <summary>
        /// Returns a vertical stack holding a bold title and a smaller grey description, both
        /// mirrored when persian is set. Callers can add more content below; BuildHomePage places
        /// it alone in the first Auto row of its layout grid.
        /// </summary>
        StackPanel PageRoot(string titleText, string description)
        {
            var root = new StackPanel
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                FlowDirection = persian ? FlowDirection.RightToLeft : FlowDirection.LeftToRight
            };
            root.Children.Add(new TextBlock
            {
                Text = titleText,
                Foreground = Brush("#19334F"),
                FontSize = 25,
                FontWeight = FontWeights.Bold,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                TextAlignment = TextAlignment.Left,
                FlowDirection = persian ? FlowDirection.RightToLeft : FlowDirection.LeftToRight
            });
            root.Children.Add(new TextBlock
            {
                Text = description,
                Foreground = Brush("#6E8298"),
                FontSize = 12,
                Margin = new Thickness(0, 2, 0, 15),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                TextAlignment = TextAlignment.Left,
                FlowDirection = persian ? FlowDirection.RightToLeft : FlowDirection.LeftToRight
            });
            return root;
        }

        UIElement BuildHomePage()
        {
            // The header stack holds only the title and description. The cards and the service
            // card are siblings in the layout grid, not children of this stack.
            var page = PageRoot(T("به ریموتو خوش آمدید", "Welcome to Almetia"),
                T("به دستگاه\u200Cهای خود متصل شوید یا با استفاده از کد دستگاه و رمز یک\u200Cبارمصرف به سیستم دیگری دسترسی پیدا کنید.", "Connect to your devices or access another computer using its device ID and one-time code."));

            // There are three rows: an Auto row for the header, a star row that gives the two
            // cards all remaining height, and an Auto row that keeps the service card at the
            // bottom.
            var layout = new Grid();
            layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            layout.RowDefinitions.Add(new RowDefinition());
            layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            layout.Children.Add(page);

            var cards = new Grid
            {
                Margin = new Thickness(0, 0, 0, 12),
                // The card order stays the same in both languages. The text
                // inside each card still follows the selected language.
                FlowDirection = FlowDirection.LeftToRight
            };
            // The width follows the layout's rendered width, so the two star columns always split
            // the full page width between them.
            cards.SetBinding(FrameworkElement.WidthProperty, new Binding("ActualWidth") { Source = layout });
            cards.ColumnDefinitions.Add(new ColumnDefinition()); // connect to my device, main white area
            // This fixed 14-pixel gutter sits between the cards, which go in columns 0 and 2. The
            // two star columns share the rest of the width equally.
            cards.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(14) });
            cards.ColumnDefinitions.Add(new ColumnDefinition()); // connect to another computer, main white area

            var access = Card();
            // The outer cards grid is forced to left-to-right, so each card sets its own direction
            // back to match the language.
            access.FlowDirection = persian ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
            access.Margin = new Thickness(0);
            access.ClipToBounds = true;
            access.Padding = new Thickness(20, 12, 20, 12);
            var local = new StackPanel();
            access.Child = local;

            var localTitle = CardTitle("\uE7F4", T("اتصال به دستگاه من", "Connect to My Device"));
            // Both cards use the same minimum heights for title and hint (50/58 in English, 32/42
            // in Persian). This keeps their input rows starting at the same height even when one
            // hint wraps to more lines.
            localTitle.MinHeight = persian ? 32 : 50;
            local.Children.Add(localTitle);
            var localHint = Description(T("این دو کد را فقط در اختیار فرد مورد اعتماد قرار دهید. ریموتو به\u200Cصورت خودکار آماده دریافت اتصال است.",
                "Share these codes only with someone you trust. Almetia is automatically ready to receive a connection."));
            localHint.MinHeight = persian ? 42 : 58;
            local.Children.Add(localHint);

            // Through the out parameter, the value TextBlock becomes the homeLocalDeviceCode
            // field. It shows a dash until some other code writes a real ID into it.
            var deviceCodePanel = AccessValuePanel(T("کد دستگاه", "Device ID"), out homeLocalDeviceCode);
            var copyDeviceCode = AccessIconButton("\uE8C8", T("کپی کد دستگاه", "Copy Device ID"));
            // The handler reads the field when clicked, so it copies whatever ID is on screen at
            // that moment.
            copyDeviceCode.Click += delegate
            {
                CopyHomeAccessValue(homeLocalDeviceCode, T("کد دستگاه کپی شد", "Device ID copied"));
            };
            // AddAccessButton finds the panel's button strip by following the Tag links set up in
            // AccessValuePanel.
            AddAccessButton(deviceCodePanel, copyDeviceCode);
            local.Children.Add(deviceCodePanel);

            var accessCodePanel = AccessValuePanel(T("رمز یک\u200Cبارمصرف", "One-Time Code"), out homeLocalAccessCode);
            accessCodePanel.Margin = new Thickness(0, 9, 0, 0);
            var copyAccessCode = AccessIconButton("\uE8C8", T("کپی رمز", "Copy Code"));
            copyAccessCode.Click += delegate
            {
                CopyHomeAccessValue(homeLocalAccessCode, T("رمز یک\u200Cبارمصرف کپی شد", "One-time code copied"));
            };
            AddAccessButton(accessCodePanel, copyAccessCode);
            // The rotate button is kept in a field rather than a local, so it stays reachable
            // after the page is built.
            homeRotateAccessButton = AccessIconButton("\uE72C", T("ساخت رمز جدید", "Generate New Code"));
            // This is an async void handler, so every exception is caught here. Both the success
            // path and the failure path call RefreshHomeLocalAccess, so the displayed codes match
            // whatever state the rotation left behind.
            homeRotateAccessButton.Click += async delegate
            {
                try
                {
                    await RotateMyAccessCode();
                    // homeAccessStatus is only assigned further down in this method. This handler
                    // can only run on a click after the method has finished, so the field is set
                    // by then.
                    homeAccessStatus.Text = T("رمز یک\u200Cبارمصرف جدید ساخته شد.", "A new one-time code was generated.");
                    RefreshHomeLocalAccess();
                }
                catch (Exception ex)
                {
                    homeAccessStatus.Text = T("ساخت رمز جدید انجام نشد: ", "Could not generate a new code: ") + ex.Message;
                    RefreshHomeLocalAccess();
                }
            };
            AddAccessButton(accessCodePanel, homeRotateAccessButton);
            local.Children.Add(accessCodePanel);
            // The text starts as a preparing placeholder. MinHeight and MaxHeight bound this line
            // so the card does not jump in height as the text changes.
            homeLocalAccessExpiry = new TextBlock
            {
                Text = T("در حال آماده\u200Cسازی اتصال…", "Preparing connection…"),
                Foreground = Brush("#6E8298"),
                FontSize = 10.5,
                Margin = new Thickness(0, 7, 0, 0),
                TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                MinHeight = 18,
                MaxHeight = 36
            };
            local.Children.Add(homeLocalAccessExpiry);

            // Outgoing connection
            var send = Card();
            send.FlowDirection = persian ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
            send.Margin = new Thickness(0);
            send.ClipToBounds = true;
            send.Padding = new Thickness(20, 12, 20, 12);
            var sendStack = new StackPanel();
            send.Child = sendStack;
            var sendTitle = CardTitle("\uE8A7", T("اتصال به سیستم دیگر", "Connect to Another Computer"));
            sendTitle.MinHeight = persian ? 32 : 50;
            sendStack.Children.Add(sendTitle);
            var sendHint = Description(T("کد دستگاه و رمز یک\u200Cبارمصرف سیستم مقصد را وارد کنید.",
                "Enter the destination device ID and one-time code."));
            sendHint.MinHeight = persian ? 42 : 58;
            sendStack.Children.Add(sendHint);

            sendStack.Children.Add(LightLabel(T("کد دستگاه", "Device ID")));
            // The limit of 11 characters allows 9 digits plus the two grouping spaces, as in "851
            // 888 750". The access code box below uses 7, which is 6 digits plus one space.
            StyleAccessInput(remoteDeviceCodeBox, T("مثال: 851 888 750", "Example: 851 888 750"), 11);
            remoteDeviceCodeBox.HorizontalAlignment = HorizontalAlignment.Stretch;
            // The box is a field that outlives any single page build. Removing the handler before
            // adding it keeps a rebuilt page from formatting each keystroke twice.
            remoteDeviceCodeBox.TextChanged -= RemoteDeviceCodeChanged;
            remoteDeviceCodeBox.TextChanged += RemoteDeviceCodeChanged;
            sendStack.Children.Add(remoteDeviceCodeBox);

            sendStack.Children.Add(LightLabel(T("رمز یک\u200Cبارمصرف", "One-Time Code")));
            StyleAccessInput(remoteAccessCodeBox, T("مثال: 482 135", "Example: 482 135"), 7);
            remoteAccessCodeBox.HorizontalAlignment = HorizontalAlignment.Stretch;
            remoteAccessCodeBox.TextChanged -= RemoteAccessCodeChanged;
            remoteAccessCodeBox.TextChanged += RemoteAccessCodeChanged;
            sendStack.Children.Add(remoteAccessCodeBox);

            var otherConnect = PrimaryButton(T("اتصال", "Connect"), Brush("#169BEA"));
            otherConnect.Height = 44;
            otherConnect.HorizontalAlignment = HorizontalAlignment.Stretch;
            otherConnect.Margin = new Thickness(0, 9, 0, 0);
            otherConnect.Click += async delegate
            {
                // The boxes show spaced groups. Validation and the ticket request use the
                // normalized forms, not the displayed text.
                string deviceId = RemoteAccessDeviceId.SafeNormalize(remoteDeviceCodeBox.Text);
                string accessCode = RemoteAccessDeviceId.SafeNormalizedAccessCode(remoteAccessCodeBox.Text);
                // The input is checked before any network call. A bad device ID, or an access code
                // that is not exactly 6 characters, stops here with a message.
                if (!IsValidRemoteDeviceId(deviceId) || accessCode.Length != 6)
                {
                    homeAccessStatus.Text = T("کد دستگاه ۹ رقمی و رمز یک\u200Cبارمصرف ۶ رقمی را وارد کنید.", "Enter the 9-digit device ID and the 6-digit one-time code.");
                    return;
                }

                try
                {
                    // A null or empty ticket counts as a rejected ID or code pair, not as an
                    // exception.
                    string ticket = await GetRemoteDeviceAccessToken(deviceId, accessCode);
                    if (string.IsNullOrEmpty(ticket))
                    {
                        homeAccessStatus.Text = T("کد دستگاه و رمز یک\u200Cبارمصرف باید هر دو معتبر باشند.", "Both the device ID and the one-time code must be valid.");
                        return;
                    }

                    // The ticket is recorded as a token for this device. The current target is set
                    // to "device-token:" plus the ID before the panel is opened with that token.
                    RemoteTokenRecord token = AddRemoteDeviceToken(deviceId, ticket, accessCode);
                    currentDeviceTarget = "device-token:" + deviceId;
                    AppendLog(T("اتصال با کد دستگاه و رمز یک\u200Cبارمصرف ایجاد شد: ", "Connection created with a device ID and one-time code: ") + deviceId);
                    // The status line is cleared only on success. Validation and rejection
                    // messages stay visible until the next attempt.
                    homeAccessStatus.Text = "";
                    ConnectPanel(280, "*connect*", token, true, deviceId);
                }
                catch (Exception ex)
                {
                    // Any exception from the ticket request, token storage or panel opening ends
                    // up here as a message from ConnectionFailureMessage.
                    homeAccessStatus.Text = ConnectionFailureMessage(ex);
                }
            };
            sendStack.Children.Add(otherConnect);
            homeAccessStatus = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Center,
                Foreground = Brush("#6E8298"),
                FontSize = 10.5,
                MinHeight = 18,
                Margin = new Thickness(0, 6, 0, 0)
            };
            sendStack.Children.Add(homeAccessStatus);

            // Column 1 is the gutter, so the cards go in columns 0 and 2.
            Grid.SetColumn(access, 0);
            Grid.SetColumn(send, 2);
            cards.Children.Add(access);
            cards.Children.Add(send);
            Grid.SetRow(cards, 1);
            layout.Children.Add(cards);

            var serviceCard = Card();
            serviceCard.Padding = new Thickness(16, 10, 16, 10);
            var serviceLayout = new Grid
            {
                // The menu/status direction is mirrored independently from
                // the individual text baseline. Do not set TextBlock alignment
                // to Right, because the later SetColumn(1) already positions
                // the status column at the far edge; combining both makes a
                // normal Right alignment appear as Left on the visual screen.
                FlowDirection = persian ? FlowDirection.RightToLeft : FlowDirection.LeftToRight
            };
            // The button column is fixed at 210 pixels, and the status text takes the rest of the
            // width.
            serviceLayout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(210) });
            serviceLayout.ColumnDefinitions.Add(new ColumnDefinition());
            serviceCard.Child = serviceLayout;
            installActionButton = AlmetiaInstallButton();
            // The button is disabled and agentDeploymentBusy is set before the first status
            // refresh. This way the full-access button is also disabled for the whole install. The
            // finally block clears both even when the install fails.
            installActionButton.Click += async delegate
            {
                installActionButton.IsEnabled = false;
                // Clearing temporaryAgentLimited hides the full-access button, whose visibility
                // needs this flag. It stays hidden unless other code sets the flag again.
                temporaryAgentLimited = false;
                agentDeploymentBusy = true;
                UpdateHomeLocalServiceState();
                homeAccessStatus.Text = T("در حال نصب یا اتصال سرویس Almetia...", "Installing or connecting the Almetia service...");
                try
                {
                    await EnsureAlmetiaAgentRuntime();
                    homeAccessStatus.Text = T("سرویس Almetia با موفقیت آماده و متصل شد.", "Almetia service is ready and connected.");
                    // The access codes are refreshed only after a successful install. On failure
                    // the old values and the error message stay on screen.
                    RefreshHomeLocalAccess();
                }
                catch (Exception ex)
                {
                    homeAccessStatus.Text = T("راه\u200Cاندازی سرویس انجام نشد: ", "Could not start the service: ") + ex.Message;
                }
                finally
                {
                    agentDeploymentBusy = false;
                    installActionButton.IsEnabled = true;
                    UpdateHomeLocalServiceState();
                }
            };
            var installColumn = new StackPanel();
            installColumn.Children.Add(installActionButton);
            fullTemporaryAccessButton = SmallTextButton(T("فعال\u200Cسازی دسترسی کامل", "Enable Full Access"));
            fullTemporaryAccessButton.Margin = new Thickness(0, 6, 0, 0);
            fullTemporaryAccessButton.HorizontalAlignment = HorizontalAlignment.Stretch;
            fullTemporaryAccessButton.ToolTip = T("با تأیید مدیر ویندوز، دسترسی به صفحهٔ ورود و UAC فعال می\u200Cشود.",
                "Requires Windows administrator approval for the sign-in and UAC screens.");
            // The button is disabled directly, but the finally block never re-enables it itself.
            // After agentDeploymentBusy is cleared, UpdateHomeLocalServiceState sets IsEnabled
            // back to true, or hides the button if it no longer applies.
            fullTemporaryAccessButton.Click += async delegate
            {
                fullTemporaryAccessButton.IsEnabled = false;
                agentDeploymentBusy = true;
                UpdateHomeLocalServiceState();
                homeAccessStatus.Text = T("در هر دو مسیر apply و مجوز فقط یک لایهٔ رمزگذاری شده ارسال می\u200Cشود...", "Only one encrypted layer is sent on both the apply and authorization paths...");
                try
                {
                    await EnableFullTemporaryRemoteAccess("settings");
                    homeAccessStatus.Text = T("سرور و ایجنت موقت فعال شدند. در صورت نیاز این عمل را روی سیستم مقصد نیز تکرار کنید.", "The server and temporary agent are active. Repeat this on the destination system if needed.");
                    RefreshHomeLocalAccess();
                }
                catch (Exception ex)
                {
                    // Failures are shown through HumanInstallError rather than the raw exception
                    // message that the install button shows.
                    homeAccessStatus.Text = HumanInstallError(ex);
                }
                finally
                {
                    agentDeploymentBusy = false;
                    UpdateHomeLocalServiceState();
                }
            };
            installColumn.Children.Add(fullTemporaryAccessButton);
            // Stops a temporary agent or starts and stops the installed service (ToggleInstalledService).
            var serviceToggleButton = SmallTextButton(T("توقف یا اجرای ریموتو", "Stop or Start Almetia"));
            serviceToggleButton.Margin = new Thickness(0, 6, 0, 0);
            serviceToggleButton.HorizontalAlignment = HorizontalAlignment.Stretch;
            // A named method handles this button, unlike the inline delegates on the other two.
            serviceToggleButton.Click += OnHomeServiceToggleClick;
            installColumn.Children.Add(serviceToggleButton);
            Grid.SetColumn(installColumn, 0);
            serviceLayout.Children.Add(installColumn);

            // The status text sits in column 1 with Left alignment. As the comment above explains,
            // the mirrored grid then puts it on the correct visual side.
            homeLocalServiceStatus = new TextBlock
            {
                FontSize = 11.5,
                FontWeight = FontWeights.Bold,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(12, 0, 12, 0),
                FlowDirection = persian ? FlowDirection.RightToLeft : FlowDirection.LeftToRight,
                TextAlignment = TextAlignment.Left
            };
            Grid.SetColumn(homeLocalServiceStatus, 1);
            serviceLayout.Children.Add(homeLocalServiceStatus);

            Grid.SetRow(serviceCard, 2);
            layout.Children.Add(serviceCard);
            // The status is refreshed once now that all the fields it reads have been created.
            UpdateHomeLocalServiceState();
            // BeginInvoke queues this work behind the current dispatcher work. That lets the
            // returned layout be shown before the slower service checks start.
            Dispatcher.BeginInvoke(new Action(async delegate
            {
                // Let Home become visible first and let the app-owned helper
                // settle through the same elevation path before configuration.
                homeAccessStatus.Text = T("در حال بررسی سرویس و ایجاد دسترسی موقت…",
                    "Checking the service and creating temporary access...");
                // Recovery is tried first. ConfigureAndInstallLocalAgent(false) runs only when
                // recovery reports it did nothing.
                bool recovered = await RecoverDisabledServiceOnce();
                if (!recovered)
                {
                    await ConfigureAndInstallLocalAgent(false);
                }
                // Show the result that matches the final service/agent
                // state instead of leaving the startup placeholder visible.
                homeAccessStatus.Text = IsServiceInstalled()
                    ? T("سرویس ریموتو نصب و متصل است. نشست کاربر فعلی نیز فعال شد.", "The Almetia service is installed and connected. Current-session access is also active.")
                    : T("دسترسی امن ریموتو فعال است. کاربر فعلی می\u200Cتواند متصل شود.", "Secure Almetia access is active. The current user can connect now.");
                RefreshHomeLocalAccess();
            }), new object[0]);
            return layout;
        }

        /// <summary>
        /// Wraps the given PasswordBox with a plain TextBox laid over it for showing the password,
        /// an eye button that toggles between them, and a line showing the input language and Caps
        /// Lock state. The PasswordBox itself always stays the source of the value.
        /// </summary>
        UIElement BuildPasswordField(PasswordBox password)
        {
            var wrapper = new StackPanel();
            // Binding to the PasswordBox's visibility means that hiding the password box hides the
            // whole field, including the keyboard line.
            wrapper.SetBinding(UIElement.VisibilityProperty, new Binding("Visibility") { Source = password });
            // The password box, the reveal box and the eye button share one grid cell. The eye is
            // right-aligned on top of the text.
            var grid = new Grid { Height = 38, FlowDirection = FlowDirection.LeftToRight };
            password.Margin = new Thickness(0);
            // The right padding of 44 keeps typed text out from under the 36-pixel-wide eye
            // button.
            password.Padding = new Thickness(10, 6, 44, 6);
            password.FlowDirection = FlowDirection.LeftToRight;
            var revealed = new TextBox
            {
                Visibility = Visibility.Collapsed,
                Height = 38,
                VerticalContentAlignment = VerticalAlignment.Center,
                FlowDirection = FlowDirection.LeftToRight
            };
            StyleInput(revealed);
            // Copying the padding keeps the text in the same place when switching between the
            // masked and revealed views.
            revealed.Padding = password.Padding;
            var eye = new Button
            {
                Width = 36,
                Height = 34,
                HorizontalAlignment = HorizontalAlignment.Right,
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Cursor = Cursors.Hand,
                ToolTip = T("نمایش رمز عبور", "Show password")
            };
            eye.Content = new System.Windows.Shapes.Path
            {
                Data = Geometry.Parse("M 1,8 Q 10,-3 19,8 Q 10,19 1,8 M 13,8 A 3,3 0 1 1 7,8 A 3,3 0 1 1 13,8"),
                Stroke = Brush("#185681"),
                StrokeThickness = 1.5,
                Width = 21,
                Height = 18,
                Stretch = Stretch.Uniform
            };

            var keyboardState = new TextBlock
            {
                FontSize = 10.5,
                Foreground = Brush("#6E8298"),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 3, 0, 5),
                TextAlignment = persian ? TextAlignment.Right : TextAlignment.Left
            };

            // Writing one box from the other's change handler raises the other box's change event,
            // which would write back again. This flag makes the nested call do nothing.
            bool syncing = false;
            // Masking also clears the reveal box, so the plain text does not stay in a hidden
            // TextBox.
            Action mask = delegate
            {
                revealed.Visibility = Visibility.Collapsed;
                revealed.Clear();
                password.Opacity = 1;
                password.IsHitTestVisible = true;
                eye.ToolTip = T("نمایش رمز عبور", "Show password");
            };
            // Changes are copied only while the reveal box is visible. When masked, the reveal box
            // is cleared and left alone.
            RoutedEventHandler changed = delegate
            {
                if (!syncing && revealed.Visibility == Visibility.Visible)
                {
                    syncing = true;
                    revealed.Text = password.Password;
                    syncing = false;
                }
            };
            TextChangedEventHandler textChanged = delegate
            {
                if (!syncing && revealed.Visibility == Visibility.Visible)
                {
                    syncing = true;
                    password.Password = revealed.Text;
                    syncing = false;
                }
            };
            // The input language and Caps Lock state are polled every 250 ms to refresh the line.
            System.Windows.Threading.DispatcherTimer keyboardTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
            Action refreshKeyboard = delegate
            {
                // Shows the active Windows input language, since Persian Yeh/Keh entry would
                // otherwise look identical to Arabic Yeh/Keh entry.
                CultureInfo lang = InputLanguageManager.Current.CurrentInputLanguage;
                bool capsLock = Keyboard.IsKeyToggled(Key.Capital);
                // Persian and English are named in the UI language, and any other input language
                // uses its NativeName. For example, a French layout shows "Keyboard: français ·
                // Caps Lock: Off".
                keyboardState.Text = T("صفحه\u200Cکلید: ", "Keyboard: ")
                    + (lang.TwoLetterISOLanguageName == "fa" ? T("فارسی", "Persian") :
                       lang.TwoLetterISOLanguageName == "en" ? T("انگلیسی", "English") : lang.NativeName)
                    + " · " + T("کپس\u200Cلاک: ", "Caps Lock: ")
                    + (capsLock ? T("روشن", "On") : T("خاموش", "Off"));
                // The line turns red while Caps Lock is on.
                keyboardState.Foreground = capsLock ? Brush("#C7354B") : Brush("#6E8298");
            };
            keyboardTimer.Tick += delegate { refreshKeyboard(); };
            // When the window loses activation, a revealed password is masked again.
            EventHandler deactivate = delegate { mask(); };
            // Loaded and Unloaded are paired, so each load attaches the handlers and starts the
            // timer, and each unload undoes all of it. A control that is loaded again therefore
            // never has the handlers attached twice.
            wrapper.Loaded += delegate
            {
                password.PasswordChanged += changed;
                revealed.TextChanged += textChanged;
                Deactivated += deactivate;
                refreshKeyboard();
                keyboardTimer.Start();
            };
            // Becoming invisible also masks the field, so the password is hidden again when it
            // comes back.
            wrapper.IsVisibleChanged += delegate { if (!wrapper.IsVisible) { mask(); } };
            wrapper.Unloaded += delegate
            { keyboardTimer.Stop(); password.PasswordChanged -= changed; revealed.TextChanged -= textChanged; Deactivated -= deactivate; mask(); };
            eye.Click += delegate
            {
                // A second click masks the field and gives focus back to the password box.
                if (revealed.Visibility == Visibility.Visible)
                {
                    mask();
                    password.Focus();
                    return;
                }

                // The current password is copied in before the reveal box is shown. The
                // PasswordBox is made transparent and click-through rather than collapsed, so it
                // keeps its value and layout under the TextBox.
                revealed.Text = password.Password;
                revealed.Visibility = Visibility.Visible;
                password.Opacity = 0;
                password.IsHitTestVisible = false;
                eye.ToolTip = T("پنهان\u200Cکردن رمز عبور", "Hide password");
                revealed.Focus();
                // The caret goes to the end so typing continues where the password ends.
                revealed.CaretIndex = revealed.Text.Length;
            };
            revealed.KeyDown += SubmitOnEnter;
            grid.Children.Add(password);
            grid.Children.Add(revealed);
            grid.Children.Add(eye);
            wrapper.Children.Add(grid);
            wrapper.Children.Add(keyboardState);
            return wrapper;
        }

        /// <summary>
        /// Returns a small icon-only button. When microsoft is true it tries to use the icon of
        /// mstsc.exe from the system directory, and otherwise it uses the product icon. If
        /// extraction fails for any reason, it falls back to a bundled asset.
        /// </summary>
        Button ConnectionIconButton(bool microsoft, string tooltip)
        {
            ImageSource source = NativeProgram.ProductIcon();
            if (microsoft)
            {
                try
                {
                    using (System.Drawing.Icon icon = System.Drawing.Icon.ExtractAssociatedIcon(Path.Combine(Environment.SystemDirectory, "mstsc.exe")))
                    using (MemoryStream ms = new MemoryStream())
                    {
                        // The icon is drawn to a bitmap and saved as PNG into memory so that WPF's
                        // BitmapImage can decode it.
                        using (System.Drawing.Bitmap bitmap = icon.ToBitmap()) { bitmap.Save(ms, System.Drawing.Imaging.ImageFormat.Png); }
                        ms.Position = 0;
                        BitmapImage image = new BitmapImage();
                        image.BeginInit();
                        // OnLoad makes EndInit read the whole stream right away. The stream can
                        // then be disposed when the using block ends.
                        image.CacheOption = BitmapCacheOption.OnLoad;
                        image.StreamSource = ms;
                        image.EndInit();
                        // Freezing makes the image read-only, so it can be shared across threads.
                        image.Freeze();
                        source = image;
                    }
                }
                catch { source = AlmetiaUiAssets.Source("connect_to_another_computer"); }
            }

            Button button = SmallTextButton("");
            button.Width = 44;
            button.MinWidth = 0;
            button.Height = 32;
            button.Padding = new Thickness(3);
            button.Margin = new Thickness(3, 0, 3, 0);
            button.ToolTip = tooltip;
            button.Content = new Image { Source = source, Width = 25, Height = 25, Stretch = Stretch.Uniform };
            return button;
        }

        /// <summary>
        /// Applies the base input style, then the larger centred look used by the code boxes.
        /// maxLength must allow for the grouping spaces that FormatNumericCode inserts.
        /// </summary>
        void StyleAccessInput(TextBox box, string hintText, int maxLength)
        {
            StyleInput(box);
            box.Height = 40;
            box.MaxLength = maxLength;
            box.FontSize = 17;
            box.FontWeight = FontWeights.SemiBold;
            box.TextAlignment = TextAlignment.Center;
            box.FlowDirection = FlowDirection.LeftToRight; // ظاهر شماره در هر دو زبان قابل نوشتن می‌ماند.
            box.ToolTip = hintText;
            box.Margin = new Thickness(0, 0, 0, 8);
        }

        /// <summary>
        /// Builds a heading above a 40-pixel row. The row holds a bordered value box and a strip
        /// for buttons, and the value TextBlock is handed back through the out parameter. The
        /// panel's Tag points to the row and the row's Tag points to the button strip;
        /// AddAccessButton depends on these links.
        /// </summary>
        Border AccessValuePanel(string heading, out TextBlock value)
        {
            Border panel = new Border
            {
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Padding = new Thickness(0)
            };
            StackPanel stack = new StackPanel();
            panel.Child = stack;

            // The heading and copy button must stay in the same overall
            // right-to-left direction as the rest of the card. The value box
            // keeps its own left-to-right direction for digits/codes.
            stack.Children.Add(LightLabel(heading));
            // In this right-to-left grid, the Auto column 0 holding the buttons sits at the visual
            // right, and the value box fills the rest to its left.
            Grid row = new Grid { Height = 40, FlowDirection = FlowDirection.RightToLeft };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition());
            Border box = new Border
            {
                Background = SurfaceBrush(),
                BorderBrush = Brush("#91B4D6"),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(10, 0, 10, 0)
            };
            Grid.SetColumn(box, 1);
            value = new TextBlock
            {
                Text = "—",
                Foreground = Brush("#19334F"),
                FontSize = 17,
                FontWeight = FontWeights.SemiBold,
                TextAlignment = TextAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                FlowDirection = FlowDirection.LeftToRight
            };
            box.Child = value;
            // Because the row is mirrored, the right margin of 6 shows up on the strip's visual
            // left, between the buttons and the value box.
            StackPanel actions = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) };
            row.Children.Add(actions);
            row.Children.Add(box);
            row.Tag = actions;
            stack.Children.Add(row);
            panel.Tag = row;
            return panel;
        }

        /// <summary>
        /// Returns the heading and row stack of a panel built by AccessValuePanel, or null if the
        /// panel's child is something else.
        /// </summary>
        static StackPanel GetAccessPanelStack(Border panel)
        {
            return panel.Child as StackPanel;
        }

        /// <summary>
        /// Follows panel.Tag to the row and row.Tag to the button strip. If either link is missing,
        /// the button is left out without any error.
        /// </summary>
        static void AddAccessButton(Border panel, Button button)
        {
            Grid row = panel.Tag as Grid;
            StackPanel actions = row == null ? null : row.Tag as StackPanel;
            if (actions != null) { actions.Children.Add(button); }
        }

        /// <summary>
        /// Returns a 38-pixel square icon button. Its 4-pixel left margin spaces out buttons placed
        /// next to each other in an access panel's strip.
        /// </summary>
        Button AccessIconButton(string glyph, string tooltip)
        {
            Button button = new Button
            {
                Content = AlmetiaUiAssets.Icon(glyph, 22, false),
                ToolTip = tooltip,
                Width = 38,
                Height = 38,
                Margin = new Thickness(4, 0, 0, 0),
                Background = SurfaceBrush(),
                Foreground = Brush("#157CA8"),
                BorderBrush = Brush("#B8CFE3"),
                BorderThickness = new Thickness(1),
                Cursor = Cursors.Hand
            };
            ApplyStableButtonTemplate(button);
            return button;
        }

        /// <summary>
        /// Setting Text inside TextChanged raises TextChanged again, and the flag makes that nested
        /// call return at once. Moving the caret to the end means an edit in the middle of the code
        /// jumps the caret to the end.
        /// </summary>
        void RemoteDeviceCodeChanged(object sender, TextChangedEventArgs e)
        {
            if (formattingRemoteDeviceCode) { return; }
            formattingRemoteDeviceCode = true;
            remoteDeviceCodeBox.Text = FormatNumericCode(remoteDeviceCodeBox.Text, 9);
            remoteDeviceCodeBox.CaretIndex = remoteDeviceCodeBox.Text.Length;
            formattingRemoteDeviceCode = false;
        }

        void RemoteAccessCodeChanged(object sender, TextChangedEventArgs e)
        {
            if (formattingRemoteAccessCode) { return; }
            formattingRemoteAccessCode = true;
            remoteAccessCodeBox.Text = FormatNumericCode(remoteAccessCodeBox.Text, 6);
            remoteAccessCodeBox.CaretIndex = remoteAccessCodeBox.Text.Length;
            formattingRemoteAccessCode = false;
        }

        /// <summary>
        /// The digits pass through NormalizeDigits first. Then every character other than ASCII 0-9
        /// is removed, the result is cut to maxDigits, and a space is put before every third digit.
        /// For example, "85188875012" with 9 gives "851888750" and then "851 888 750", and "482135"
        /// with 6 gives "482 135". Empty input gives an empty string.
        /// </summary>
        static string FormatNumericCode(string value, int maxDigits)
        {
            // Keep the access codes deliberately easy to read when copying by
            // hand or voice: 851 888 750 and 482 135.
            string digits = System.Text.RegularExpressions.Regex.Replace(NormalizeDigits(value), "[^0-9]", "");
            if (digits.Length > maxDigits) { digits = digits.Substring(0, maxDigits); }
            var result = new System.Text.StringBuilder();
            for (int index = 0; index < digits.Length; index++)
            {
                // A space goes before index 3 and index 6, never at the start, and never at the
                // end because only existing digits are appended.
                if (index > 0 && index % 3 == 0) { result.Append(' '); }
                result.Append(digits[index]);
            }
            return result.ToString();
        }

        /// <summary>
        /// Picks the status text and colour from whether the service is installed, whether a
        /// temporary agent is running and whether a local node was found. It also shows or hides
        /// the install and full-access buttons. It returns early if the home page has not been
        /// built yet.
        /// </summary>
        void UpdateHomeLocalServiceState()
        {
            if (homeLocalServiceStatus == null) { return; }
            bool installed = IsServiceInstalled();
            bool temporary = TemporaryAgentIsRunning();
            NodeClass local = FindLocalPanelNode();
            bool connected = local != null;
            // A limited, connected temporary agent is checked first, so this message wins even
            // when the service is also installed.
            if (temporary && temporaryAgentLimited && connected)
            {
                homeLocalServiceStatus.Text = T("●  اشتراک فقط برای نشست شما فعال است؛ صفحهٔ امن قابل کنترل نیست.",
                    "●  Sharing is active for your session only; secure screens cannot be controlled.");
                homeLocalServiceStatus.Foreground = Brush("#1BAA68");
            }
            else if (installed && connected)
            {
                homeLocalServiceStatus.Text = T("●  سرویس ریموتو نصب و متصل است", "●  Almetia service is installed and connected");
                homeLocalServiceStatus.Foreground = Brush("#1BAA68");
            }
            else if (installed)
            {
                homeLocalServiceStatus.Text = T("○  سرویس ریموتو نصب است اما به سرور متصل نیست", "○  Almetia service is installed but is not connected");
                homeLocalServiceStatus.Foreground = Brush("#C7354B");
            }
            else if (temporary && connected)
            {
                homeLocalServiceStatus.Text = temporaryAgentLimited
                    ? T("●  اتصال موقت با دسترسی محدود — فقط نشست کاربر فعلی؛ صفحهٔ ورود و UAC قابل کنترل نیست.",
                        "●  Limited temporary access — current user session only; sign-in and UAC screens cannot be controlled.")
                    : T("●  اتصال موقت با دسترسی کامل فعال است؛ سرویس دائمی نصب نیست",
                        "●  Full temporary access is active; the permanent service is not installed");
                homeLocalServiceStatus.Foreground = Brush("#1BAA68");
            }
            else if (temporary)
            {
                homeLocalServiceStatus.Text = T("○  اتصال موقت در حال راه\u200Cاندازی است", "○  Temporary access is starting");
                homeLocalServiceStatus.Foreground = Brush("#157CA8");
            }
            else
            {
                homeLocalServiceStatus.Text = T("○  سرویس ریموتو نصب نیست", "○  Almetia service is not installed");
                homeLocalServiceStatus.Foreground = Brush("#C7354B");
            }

            if (installActionButton != null)
            {
                // The install button is shown only while the service is not installed.
                installActionButton.Visibility = installed ? Visibility.Collapsed : Visibility.Visible;
            }
            if (fullTemporaryAccessButton != null)
            {
                // After a limited temporary deployment, expose an explicit
                // path to the Windows administrator approval workflow.
                fullTemporaryAccessButton.Visibility = (!installed && temporary && temporaryAgentLimited) ?
                    Visibility.Visible : Visibility.Collapsed;
                fullTemporaryAccessButton.IsEnabled = !agentDeploymentBusy;
            }
        }
    }
}
