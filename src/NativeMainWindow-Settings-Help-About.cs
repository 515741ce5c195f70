/*
 * Builds the main window's Settings, Help and About pages, along with small shared helpers for
 * text, buttons and window sizing. The Settings page starts from the fields useCloudServer,
 * localServerUrl, trustInvalidLocalCertificate, persian and DarkMode, and changes none of them
 * until Save is clicked. Save settles the server mode through ServerConnection.Normalize and
 * pushes it to the environment. It then writes every preference under one HKEY_CURRENT_USER key
 * and finally calls SetLanguage, which asks ShowApplication to show the settings view again. T
 * picks between the Persian and English text of each pair, using the persian field at the moment a
 * page is built.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;

namespace MeshCentralRouter
{
    internal sealed partial class NativeMainWindow : Window
    {
        /// <summary>
        /// Puts a preferences card in row 0 of advancedPanel and an action row in row 1, which
        /// holds the service and update cards. It also stores the status text and uninstall button
        /// in the settingsServiceStatus and settingsUninstallButton fields, so they can still be
        /// reached after the page is returned.
        /// </summary>
        private UIElement BuildSettingsPage()
        {
            StackPanel page = PageRoot(
                T("تنظیمات", "Settings"),
                T("شخصی‌سازی تجربه کاربری و تنظیمات برنامه", "Customize your application experience"));

            // There are two auto-height rows: the preferences card takes row 0 by default, and
            // actionRow is placed in row 1.
            Grid advancedPanel = new Grid { Margin = new Thickness(0, 2, 0, 0) };
            advancedPanel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            advancedPanel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            // These two equal star columns give the service card (column 0) and the update card
            // (column 1) the same width.
            Grid actionRow = new Grid { Margin = new Thickness(0, 10, 0, 0) };
            actionRow.ColumnDefinitions.Add(new ColumnDefinition());
            actionRow.ColumnDefinitions.Add(new ColumnDefinition());
            Grid.SetRow(actionRow, 1);

            Border preferencesCard = Card();
            StackPanel preferences = new StackPanel();
            preferencesCard.Child = preferences;
            preferences.Children.Add(CardTitle("\uE713", T("تنظیمات اتصال و نمایش", "Connection and Display Settings")));
            preferences.Children.Add(LightLabel(T("انتخاب سرور", "Select Server")));
            Grid serverRow = new Grid { Margin = new Thickness(0, 2, 0, 9) };
            serverRow.ColumnDefinitions.Add(new ColumnDefinition());
            serverRow.ColumnDefinitions.Add(new ColumnDefinition());
            // The panel is forced to left-to-right so that the order of its children alone decides
            // where the radio sits. In Persian the label is added first, which puts the radio on
            // the right, and the radio's 6-unit left margin is then the gap between them.
            StackPanel cloudPreference = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Center,
                FlowDirection = FlowDirection.LeftToRight
            };
            RadioButton cloud = new RadioButton
            {
                IsChecked = useCloudServer,
                GroupName = "main-settings-server",
                VerticalAlignment = VerticalAlignment.Center,
                Margin = persian ? new Thickness(6, 0, 0, 0) : new Thickness(0, 0, 6, 0)
            };
            TextBlock cloudLabel = new TextBlock
            {
                Text = T("سرور ابری · c.almetia.example", "Cloud · c.almetia.example"),
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = Brush("#19334F"),
                FontWeight = FontWeights.Bold,
                FlowDirection = persian ? FlowDirection.RightToLeft : FlowDirection.LeftToRight
            };
            // The label is a separate TextBlock, not the radio's Content, so this handler is what
            // lets a click on the text select the radio.
            cloudLabel.MouseLeftButtonDown += delegate { cloud.IsChecked = true; };
            if (persian)
            {
                cloudPreference.Children.Add(cloudLabel);
                cloudPreference.Children.Add(cloud);
            }
            else
            {
                cloudPreference.Children.Add(cloud);
                cloudPreference.Children.Add(cloudLabel);
            }
            StackPanel localPreference = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Center,
                FlowDirection = FlowDirection.LeftToRight
            };
            RadioButton local = new RadioButton
            {
                IsChecked = !useCloudServer,
                GroupName = "main-settings-server",
                VerticalAlignment = VerticalAlignment.Center,
                Margin = persian ? new Thickness(6, 0, 0, 0) : new Thickness(0, 0, 6, 0)
            };
            TextBlock localLabel = new TextBlock
            {
                Text = T("سرور محلی سازمان", "Organization Local Server"),
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = Brush("#19334F"),
                FontWeight = FontWeights.Bold,
                FlowDirection = persian ? FlowDirection.RightToLeft : FlowDirection.LeftToRight
            };

            localLabel.MouseLeftButtonDown += delegate { local.IsChecked = true; };
            if (persian)
            {
                localPreference.Children.Add(localLabel);
                localPreference.Children.Add(local);
            }
            else
            {
                localPreference.Children.Add(local);
                localPreference.Children.Add(localLabel);
            }
            // The local choice goes in column 1, while the cloud choice stays in the default
            // column 0.
            Grid.SetColumn(localPreference, 1);
            serverRow.Children.Add(cloudPreference);
            serverRow.Children.Add(localPreference);
            preferences.Children.Add(serverRow);
            preferences.Children.Add(LightLabel(T("آدرس سرور محلی", "Local Server Address")));
            // The address box is enabled only while the local radio is checked, which at build
            // time means useCloudServer was false.
            TextBox address = new TextBox
            {
                Text = localServerUrl,
                Height = 38,
                FlowDirection = FlowDirection.LeftToRight,
                VerticalContentAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 7),
                IsEnabled = local.IsChecked == true
            };
            StyleInput(address);
            preferences.Children.Add(address);
            CheckBox trustInvalid = new CheckBox
            {
                IsChecked = trustInvalidLocalCertificate,
                IsEnabled = local.IsChecked == true,
                Content = T("اعتماد به گواهی سرور محلی", "Trust the local-server certificate"),
                Foreground = Brush("#A6424E"),
                Margin = new Thickness(1, 0, 1, 3)
            };
            // The helper is called once here at build time, with a new RoutedEventArgs, rather
            // than from an event.
            AlmetiaUiAssets.KeepCheckMarkLeftToRight(trustInvalid, new RoutedEventArgs());
            preferences.Children.Add(trustInvalid);
            preferences.Children.Add(new TextBlock
            {
                Text = T("فقط هنگام استفاده از سرور محلی قبل از دریافت گواهی معتبر استفاده شود.",
                    "Use only with a local server before obtaining a valid certificate."),
                Foreground = Brush("#8B6470"), FontSize = 10.5,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(22, 0, 2, 8)
            });
            // Checked fires only when a radio becomes checked. Each handler therefore clears the
            // other radio and sets the enabled state of the address box and the trust checkbox
            // from the local radio. For example, clicking cloud leaves local false and disables
            // both inputs, but keeps whatever text they hold.
            cloud.Checked += delegate { local.IsChecked = !cloud.IsChecked; address.IsEnabled = local.IsChecked == true; trustInvalid.IsEnabled = local.IsChecked == true; };
            local.Checked += delegate { cloud.IsChecked = !local.IsChecked; address.IsEnabled = local.IsChecked == true; trustInvalid.IsEnabled = local.IsChecked == true; };

            Grid languageGrid = new Grid();
            languageGrid.ColumnDefinitions.Add(new ColumnDefinition());
            languageGrid.ColumnDefinitions.Add(new ColumnDefinition());
            // The third column is fixed at 180 for the Save block, and the language and theme
            // blocks share the remaining width equally.
            languageGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(180) });

            ComboBox language = new ComboBox { Height = 38, Margin = new Thickness(0, 0, 5, 8) };
            StyleLightCombo(language);
            language.Items.Add("فارسی");
            language.Items.Add("English");
            // Index 0 means Persian and index 1 means English; the Save handler reads index 0 as
            // Persian, so the order of the items must stay as it is.
            language.SelectedIndex = persian ? 0 : 1;
            StackPanel languageBlock = new StackPanel();
            languageBlock.Children.Add(LightLabel(T("زبان نرم‌افزار", "Application Language")));
            languageBlock.Children.Add(language);
            languageGrid.Children.Add(languageBlock);

            ComboBox theme = new ComboBox { Height = 38, Margin = new Thickness(5, 0, 0, 8) };
            StyleLightCombo(theme);
            theme.Items.Add(T("روشن", "Light"));
            theme.Items.Add(T("تیره", "Dark"));
            // Index 1 means dark, matching the DarkMode test in the Save handler.
            theme.SelectedIndex = DarkMode ? 1 : 0;
            StackPanel themeBlock = new StackPanel();
            themeBlock.Children.Add(LightLabel(T("نمای نرم‌افزار", "Application Theme")));
            themeBlock.Children.Add(theme);
            Grid.SetColumn(themeBlock, 1);
            languageGrid.Children.Add(themeBlock);

            Button savePreferences = PrimaryButton(T("ذخیره تنظیمات", "Save Settings"), Brush("#169BEA"));
            savePreferences.Height = 38;
            savePreferences.Margin = new Thickness(5, 0, 0, 8);
            savePreferences.HorizontalAlignment = HorizontalAlignment.Stretch;
            savePreferences.Click += delegate
            {
                bool ignoredServerAddress;
                string newUrl = address.Text.Trim().TrimEnd('/');
                useCloudServer = ServerConnection.Normalize(local.IsChecked == true ? ServerConnection.Local : ServerConnection.Cloud, newUrl, out ignoredServerAddress) == ServerConnection.Cloud;
                // As in the sign-in settings dialog, the address and trust flag are kept only for
                // a local server; choosing the cloud keeps the previous local address.
                if (!useCloudServer) { localServerUrl = newUrl; trustInvalidLocalCertificate = trustInvalid.IsChecked == true; }
                // The chosen language stays in a local variable here. As a result,
                // PersistPreferences writes the previous language from the persian field, and
                // SetLanguage then overwrites that value with the new choice.
                bool usePersian = language.SelectedIndex == 0;
                DarkMode = theme.SelectedIndex == 1;
                // The fields are all updated before these calls, so the environment and the
                // registry both see the new server mode, address, trust flag and theme.
                ApplyActiveServerToEnvironment(); PersistPreferences();
                SetLanguage(usePersian);
            };
            StackPanel saveBlock = new StackPanel();
            // An invisible non-breaking-space label reserves the same height as the labels above
            // the two combos, so the Save button lines up with them. Opacity 0 hides it but keeps
            // its space.
            TextBlock spacer = LightLabel("\u00A0");
            spacer.Opacity = 0;
            saveBlock.Children.Add(spacer);
            saveBlock.Children.Add(savePreferences);
            Grid.SetColumn(saveBlock, 2);
            languageGrid.Children.Add(saveBlock);
            preferences.Children.Add(languageGrid);

            advancedPanel.Children.Add(preferencesCard);
            // This runs after all content has been added, so every direct TextBlock child of the
            // preferences stack ends up with a 0,3,0,3 margin. That includes the hint text, whose
            // 22-unit indent set above is replaced.
            foreach (UIElement child in preferences.Children)
            {
                TextBlock block = child as TextBlock;
                if (block != null) block.Margin = new Thickness(0, 3, 0, 3);
            }
            preferencesCard.Padding = new Thickness(18, 8, 18, 8);

            Border serviceCard = Card();
            serviceCard.Margin = new Thickness(0, 0, 5, 0);
            StackPanel serviceStack = new StackPanel();
            serviceCard.Child = serviceStack;
            serviceStack.Children.Add(CardTitle("\uE74D", T("سرویس ریموتو", "Almetia Service")));
            // The status text starts empty and is kept in a field, so it can be changed after the
            // page is built.
            settingsServiceStatus = Description("");
            settingsServiceStatus.Margin = new Thickness(0, 4, 0, 10);

            serviceStack.Children.Add(settingsServiceStatus);
            settingsUninstallButton = NativeActionButton(
                "\uE74D",
                T("حذف نصب سرویس ریموتو", "Uninstall Almetia Service"));
            settingsUninstallButton.HorizontalAlignment = HorizontalAlignment.Stretch;
            // The button is created and then passed back through SetNativeActionButton with the
            // same glyph and text, plus the "danger" key.
            SetNativeActionButton(
                settingsUninstallButton,
                "\uE74D",
                T("حذف نصب سرویس ریموتو", "Uninstall Almetia Service"),
                "danger");
            settingsUninstallButton.Click += async delegate { await UninstallAgentFromSettings(); };
            serviceStack.Children.Add(settingsUninstallButton);
            actionRow.Children.Add(serviceCard);

            Border updateCard = Card();
            updateCard.Margin = new Thickness(5, 0, 0, 0);
            Grid.SetColumn(updateCard, 1);
            StackPanel updateStack = new StackPanel();
            updateCard.Child = updateStack;
            updateStack.Children.Add(CardTitle("\uE895", T("به‌روزرسانی نرم‌افزار", "Software Update")));
            TextBlock currentVersion = Description(T("نسخه فعلی: ", "Current version: ") + AppVersion);
            currentVersion.FlowDirection = FlowDirection.LeftToRight;
            currentVersion.TextAlignment = TextAlignment.Center;
            updateStack.Children.Add(currentVersion);
            Button updateButton = PrimaryButton(
                T("بررسی به‌روزرسانی", "Check for Updates"),
                Brush("#169BEA"));
            updateButton.HorizontalAlignment = HorizontalAlignment.Stretch;
            updateButton.Click += async delegate
            {
                await CheckForUpdates(false);
            };
            updateStack.Children.Add(updateButton);
            // Each card is rebuilt from whatever its stack holds at this moment, so these calls
            // must come after every child has been added.
            AlignSettingsActionCard(serviceCard, serviceStack);
            AlignSettingsActionCard(updateCard, updateStack);
            actionRow.Children.Add(updateCard);

            advancedPanel.Children.Add(actionRow);
            page.Children.Add(advancedPanel);

            // This is called last, once settingsUninstallButton and settingsServiceStatus point at
            // the new page's controls.
            UpdateAgentActionButtons(true);
            return page;
        }

        /// <summary>
        /// Moves a card's stacked children into a fixed three-row grid: 32 for the title, a star
        /// row for the description and 39 for the button. With a fixed card height of 132 and
        /// vertical padding of 8 and 8, about 45 remains for the middle row, before any border
        /// thickness. Any child beyond the third would be clamped by Grid into the last row.
        /// </summary>
        private static void AlignSettingsActionCard(Border card, StackPanel stack)
        {
            card.Height = 132;
            card.Padding = new Thickness(12, 8, 12, 8);
            Grid grid = new Grid();
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(32) });
            grid.RowDefinitions.Add(new RowDefinition());
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(39) });
            // Each child is removed from the stack before it is added to the grid, because a WPF
            // element can have only one parent at a time.
            while (stack.Children.Count > 0)
            {
                UIElement child = stack.Children[0];
                stack.Children.RemoveAt(0);
                // The row is the grid's child count before the add, so the children land in rows
                // 0, 1 and 2 in their original order.
                int row = grid.Children.Count;
                Grid.SetRow(child, row);
                Button button = child as Button;
                if (button != null)
                {
                    // Buttons are sized to fill exactly the 39-unit last row and are pinned to its
                    // bottom, so the buttons in the two cards line up.
                    button.Height = 39;
                    button.Margin = new Thickness(0);
                    button.VerticalAlignment = VerticalAlignment.Bottom;
                }
                grid.Children.Add(child);
            }
            card.Child = grid;
        }

        private UIElement BuildHelpPage()
        {
            StackPanel page = PageRoot(
                T("راهنما", "Help"),
                T("برای مشاهده توضیحات هر بخش، روی عنوان آن کلیک کنید.", "Select a topic to view its instructions."));
            // headings and details are parallel arrays chosen by the persian field, and entry i of
            // one pairs with entry i of the other. Both currently hold five entries.
            string[] headings = persian
                ? new[] { "اتصال به دستگاه", "نصب یا اجرای ریموتو", "مدیریت دستگاه‌ها", "نگاشت پورت", "سؤال‌های متداول" }
                : new[] { "Connect to a Device", "Install or Run Almetia", "Manage Devices", "Port Mapping", "Frequently Asked Questions" };
            string[] details = persian
                ? new[]
                {
                    "در صفحه خانه، ابتدا گروه مقصد و سپس دستگاه آنلاین را انتخاب کنید و دکمه اتصال را بزنید. پس از برقراری ارتباط، تصویر دسکتاپ مقصد و نوار ابزار کنترل نمایش داده می‌شود.",
                    "برای افزودن این رایانه به حساب، گروه مقصد را انتخاب کنید. نصب سرویس برای دسترسی دائمی مناسب است؛ اجرای ریموتو فقط تا زمان بسته‌شدن برنامه فعال می‌ماند.",
                    "در صفحه دستگاه‌ها می‌توانید با جست‌وجو، انتخاب گروه و وضعیت، فهرست را محدود و مرتب کنید. دکمه اتصال کنترل ابری و دکمه ریموت اتصال مستقیم ویندوز را آغاز می‌کند.",
                    "نگاشت پورت ویژه طرح اشتراک ابری است و سرویس‌هایی مانند RDP، SSH، SQL و Web را از طریق یک درگاه محلی امن در دسترس قرار می‌دهد. پس از پایان کار نگاشت فعال را متوقف کنید.",
                    "اگر دستگاه دیده نمی‌شود، آنلاین‌بودن آن و اجرای سرویس ریموتو را بررسی کنید. برای ریموت مستقیم نیز Remote Desktop ویندوز و مجوز ورود کاربر مقصد باید فعال باشد."
                }
                : new[]
                {
                    "On Home, select the destination group and then an online device. Choose Connect to open its desktop and the remote-control toolbar.",
                    "Select a destination group to add this computer. Install the service for persistent access, or run Almetia for temporary access until the application closes.",
                    "Use search, group, status, and sorting controls on Devices to narrow the list. Connect starts cloud control; Remote starts a direct Windows Remote Desktop session.",
                    "Port Mapping is available with a Cloud Subscription. It securely exposes services such as RDP, SSH, SQL, and Web through a local port. Stop an active mapping when it is no longer needed.",
                    "If a device is missing, confirm it is online and the Almetia service is running. Direct Remote Desktop also requires Windows Remote Desktop and login permission for the destination account."
                };
            // The loop is bounded by headings.Length, so details must hold at least as many
            // entries.
            for (int index = 0; index < headings.Length; index++)
            {
                page.Children.Add(HelpTopic(headings[index], details[index]));
            }
            // The ScrollViewer lets the list scroll when the expanded topics grow taller than the
            // window.
            return new ScrollViewer
            {
                Content = page,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalContentAlignment = HorizontalAlignment.Stretch
            };
        }

        /// <summary>
        /// Builds a card whose body starts collapsed. The click handler sits on the Border, so a
        /// click on the title, the arrow or the body bubbles up to it and toggles the card.
        /// </summary>
        private Border HelpTopic(string heading, string details)
        {
            Border card = Card();
            card.Margin = new Thickness(0, 0, 0, 8);
            card.Cursor = Cursors.Hand;
            StackPanel content = new StackPanel();
            Grid header = new Grid();
            header.ColumnDefinitions.Add(new ColumnDefinition());
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(34) });
            TextBlock title = new TextBlock
            {
                Text = heading,
                Foreground = Brush("#19334F"),
                FontWeight = FontWeights.Bold,
                FontSize = 14,
                VerticalAlignment = VerticalAlignment.Center
            };
            TextBlock arrow = new TextBlock
            {
                Text = "\uE70D",
                FontFamily = new FontFamily("Segoe MDL2 Assets"),
                Foreground = Brush("#169BEA"),
                FontSize = 15,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(arrow, 1);
            header.Children.Add(title);
            header.Children.Add(arrow);
            content.Children.Add(header);
            TextBlock body = new TextBlock
            {
                Text = details,
                Visibility = Visibility.Collapsed,
                TextWrapping = TextWrapping.Wrap,
                Foreground = Brush("#526F8B"),
                FontSize = 12.5,
                LineHeight = 22,
                Margin = new Thickness(0, 12, 0, 3),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                TextAlignment = TextAlignment.Left,
                FlowDirection = persian ? FlowDirection.RightToLeft : FlowDirection.LeftToRight
            };
            content.Children.Add(body);
            card.Child = content;
            card.MouseLeftButtonUp += delegate
            {
                // expanded is the new state: it is true when the body was hidden before this
                // click. The arrow glyph is switched to match that state.
                bool expanded = body.Visibility != Visibility.Visible;
                body.Visibility = expanded ? Visibility.Visible : Visibility.Collapsed;
                arrow.Text = expanded ? "\uE70E" : "\uE70D";
            };
            return card;
        }

        /// <summary>
        /// Shows the logo, the version and a link-styled button centered in a single card.
        /// </summary>
        private UIElement BuildAboutPage()
        {
            StackPanel page = PageRoot(T("درباره ریموتو", "About Almetia"), T("راهکار امن کنترل و پشتیبانی از راه دور", "Secure remote control and support"));
            Border card = Card();
            StackPanel content = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
            card.Child = content;
            content.Children.Add(new Image
            {
                Source = NativeProgram.Logo(),
                Width = 230,
                Height = 80,
                Stretch = System.Windows.Media.Stretch.Uniform
            });
            content.Children.Add(new TextBlock
            {
                Text = T("نسخه ", "Version ") + AppVersion,
                Foreground = Brush("#6E8298"),
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 5, 0, 2),
                FlowDirection = FlowDirection.LeftToRight
            });
            Button websiteButton = new Button
            {
                Content = "https://almetia.example",
                FontSize = 13,
                HorizontalAlignment = HorizontalAlignment.Center,
                Padding = new Thickness(8, 4, 8, 4),
                ToolTip = T("بازکردن وب‌سایت ریموتو", "Open the Almetia website")
            };
            StyleLink(websiteButton);
            websiteButton.Click += delegate
            {
                // UseShellExecute makes the URL go to the shell's default handler instead of being
                // started as an executable; on .NET Core and later the default for this flag is
                // false.
                Process.Start(new ProcessStartInfo("https://almetia.example") { UseShellExecute = true });
            };
            content.Children.Add(websiteButton);
            page.Children.Add(card);
            return page;
        }

        /// <summary>
        /// The choice is made when the text is built, so text that already exists does not follow a
        /// later change to persian. Pages have to be built again to switch language.
        /// </summary>
        private string T(string fa, string en)
        {
            return persian ? fa : en;
        }

        /// <summary>
        /// Writes five values under one current-user key; Registry.SetValue creates the key if it
        /// is missing. Strings are stored as REG_SZ, the trust flag as a DWORD of 1 or 0, and a
        /// null address as an empty string. Because all the writes share one try, a failure stops
        /// the writes that come after it, and the error is swallowed.
        /// </summary>
        private void PersistPreferences()
        {
            try
            {
                Registry.SetValue(
                    @"HKEY_CURRENT_USER\SOFTWARE\Almetia\AlmetiaWin",
                    "ServerMode",
                    useCloudServer ? "cloud" : "local");
                Registry.SetValue(
                    @"HKEY_CURRENT_USER\SOFTWARE\Almetia\AlmetiaWin",
                    "ServerAddress",
                    localServerUrl ?? "");
                Registry.SetValue(
                    @"HKEY_CURRENT_USER\SOFTWARE\Almetia\AlmetiaWin",
                    "TrustInvalidLocalCertificate",
                    trustInvalidLocalCertificate ? 1 : 0,
                    RegistryValueKind.DWord);
                Registry.SetValue(
                    @"HKEY_CURRENT_USER\SOFTWARE\Almetia\AlmetiaWin",
                    "Language", persian ? "fa" : "en");
                Registry.SetValue(
                    @"HKEY_CURRENT_USER\SOFTWARE\Almetia\AlmetiaWin",
                    "Theme", DarkMode ? "dark" : "light");
            }
            catch { }
        }

        /// <summary>
        /// Min and Max are relaxed before Width and Height are set, because WPF clamps the size to
        /// them. For example, shrinking from 900 to 600 while MinWidth is still 900 would leave the
        /// window at 900. After resizing, the size is locked and ResizeMode allows only minimizing.
        /// </summary>
        private void SetFixedWindowSize(double width, double height)
        {
            // The position is captured before the resize so that the deferred callback works from
            // where the window was.
            double previousLeft = Left;
            double previousTop = Top;
            MinWidth = 0;
            MinHeight = 0;
            MaxWidth = double.PositiveInfinity;
            MaxHeight = double.PositiveInfinity;
            Width = width;
            Height = height;
            MinWidth = width;
            MaxWidth = width;
            MinHeight = height;
            MaxHeight = height;
            ResizeMode = ResizeMode.CanMinimize;
            // The position is set at Loaded priority so that ActualWidth and ActualHeight already
            // reflect the new size.
            Dispatcher.BeginInvoke(new Action(delegate
            {
                System.Windows.Rect area = SystemParameters.WorkArea;
                // The first time, or when there is no known position, the window is centered in
                // the work area. Math.Max(0, ...) pins it to the top-left of the area when it is
                // larger than the area.
                if (!windowPositionInitialized || double.IsNaN(previousLeft) || double.IsNaN(previousTop))
                {
                    Left = area.Left + Math.Max(0, (area.Width - ActualWidth) / 2);
                    Top = area.Top + Math.Max(0, (area.Height - ActualHeight) / 2);
                    windowPositionInitialized = true;
                    return;
                }
                // Otherwise the previous position is clamped so the window stays inside the work
                // area. For example, with an area from 0 to 1920, a width of 1000 and a previous
                // left of 1500, Left becomes min(1500, 920) = 920. If the window is wider than the
                // area, Left becomes area.Left.
                Left = Math.Min(Math.Max(previousLeft, area.Left), Math.Max(area.Left, area.Right - ActualWidth));
                Top = Math.Min(Math.Max(previousTop, area.Top), Math.Max(area.Top, area.Bottom - ActualHeight));
            }), System.Windows.Threading.DispatcherPriority.Loaded);
        }

        /// <summary>
        /// The language changes in memory even when the registry write fails, and the settings view
        /// is then requested again through ShowApplication.
        /// </summary>
        private void SetLanguage(bool usePersian)
        {
            persian = usePersian;
            try
            {
                Registry.SetValue(
                    @"HKEY_CURRENT_USER\SOFTWARE\Almetia\AlmetiaWin",
                    "Language", persian ? "fa" : "en");
            }
            catch { }
            ShowApplication("settings");
        }

        /// <summary>
        /// Creates wrapped secondary text whose reading direction comes from the persian field at
        /// the time of the call.
        /// </summary>
        private TextBlock Description(string text)
        {
            return new TextBlock
            {
                Text = text,
                Foreground = Brush("#6E8298"),
                FontSize = 11.5,
                TextWrapping = TextWrapping.Wrap,
                LineHeight = 19,
                Margin = new Thickness(0, 4, 0, 6),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                FlowDirection = persian ? FlowDirection.RightToLeft : FlowDirection.LeftToRight,
                TextAlignment = TextAlignment.Left
            };
        }

        /// <summary>
        /// Places an icon of size 19 above a centered, wrapping caption, inside a border with 5
        /// units of padding.
        /// </summary>
        private Border Feature(string glyph, string text)
        {
            Border border = new Border { Padding = new Thickness(5) };
            StackPanel stack = new StackPanel();
            stack.Children.Add(AlmetiaUiAssets.Icon(glyph, 19, false));
            stack.Children.Add(new TextBlock
            {
                Text = text,
                FontSize = 10.5,
                Foreground = Brush("#24496D"),
                TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                HorizontalAlignment = HorizontalAlignment.Center
            });
            border.Child = stack;
            return border;
        }

        /// <summary>
        /// The height of 39 matches the button row in AlignSettingsActionCard. The Save button on
        /// the Settings page lowers it to 38 to line up with the combos.
        /// </summary>
        private Button PrimaryButton(string text, Brush color)
        {
            return new Button
            {
                Content = text,
                Height = 39,
                VerticalContentAlignment = VerticalAlignment.Center,
                Background = color,
                Foreground = Brushes.White,
                BorderThickness = new Thickness(0),
                FontWeight = FontWeights.Bold,
                Cursor = Cursors.Hand
            };
        }

        /// <summary>
        /// The 7-unit right margin spaces buttons placed side by side. The template is applied
        /// after all the properties are set.
        /// </summary>
        private Button SmallTextButton(string text)
        {
            Button button = new Button
            {
                Content = text,
                Height = 32,
                MinWidth = 82,
                Margin = new Thickness(0, 0, 7, 0),
                Padding = new Thickness(8, 0, 8, 1),
                VerticalContentAlignment = VerticalAlignment.Center,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                FlowDirection = persian ? FlowDirection.RightToLeft : FlowDirection.LeftToRight,
                FontFamily = NativeProgram.Vazir,
                FontSize = 11.5,
                Background = SurfaceBrush(),
                Foreground = Brush("#185681"),
                BorderBrush = Brush("#91B4D6"),
                Cursor = Cursors.Hand
            };
            ApplyStableButtonTemplate(button);
            return button;
        }
    }
}
