// NativeMainWindow.Ui: the shared colours, control styles, status line, Almetia dialogs, tray hiding and the agent publisher check.
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace MeshCentralRouter
{
    sealed partial class NativeMainWindow : Window
    {
        /// <summary>
        /// How long a message shown with ShowAlignedMessage(..., autoClose: true) stays open.
        /// </summary>
        private static readonly TimeSpan AlignedMessageAutoClose = TimeSpan.FromSeconds(15);

        private static ControlTemplate stableButtonTemplate;

        /// <summary>
        /// The colour of the light design. In the dark theme (DarkMode when the brush is made) the
        /// light surfaces turn dark and the dark texts light, keeping hue and saturation; the mid
        /// tones, the accents, keep their colour. Pages rebuilt after a theme change pick it up.
        /// </summary>
        internal static SolidColorBrush Brush(string hex)
        {
            Color color = (Color)ColorConverter.ConvertFromString(hex);
            if (DarkMode)
            {
                double max = Math.Max(color.R, Math.Max(color.G, color.B)) / 255.0, min = Math.Min(color.R, Math.Min(color.G, color.B)) / 255.0;
                double lightness = (max + min) / 2;
                if (lightness < 0.4 || lightness > 0.6)
                {
                    // In HSL each channel is the lightness plus a hue-fixed share of the chroma, and
                    // the chroma at a fixed saturation is proportional to 1 - |2L - 1|.
                    double target = 0.08 + (1 - lightness) * 0.84;
                    double scale = (1 - Math.Abs(2 * target - 1)) / Math.Max(1e-6, 1 - Math.Abs(2 * lightness - 1));
                    Func<byte, byte> map = c => (byte)Math.Round(255 * Math.Min(1, Math.Max(0, target + (c / 255.0 - lightness) * scale)));
                    color = Color.FromArgb(color.A, map(color.R), map(color.G), map(color.B));
                }
            }
            return Frozen(color);
        }

        private static SolidColorBrush Frozen(Color color)
        {
            SolidColorBrush brush = new SolidColorBrush(color);
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// The background of cards and inputs: white, or in the dark theme a navy a little lighter
        /// than the dark page background.
        /// </summary>
        internal static SolidColorBrush SurfaceBrush()
        {
            return DarkMode ? Frozen(Color.FromRgb(0x17, 0x29, 0x3C)) : Frozen(Colors.White);
        }

        internal static void StyleInput(Control input)
        {
            input.Background = SurfaceBrush();
            input.Foreground = Brush("#19334F");
            input.BorderBrush = Brush("#BDD2E6");
            input.BorderThickness = new Thickness(1);
            input.Padding = new Thickness(9, 0, 9, 0);
            input.FontSize = 13;
            input.VerticalContentAlignment = VerticalAlignment.Center;
        }

        /// <summary>
        /// Light in both themes: the Windows combo box draws its own light face whatever its
        /// Background, so its text stays dark.
        /// </summary>
        internal static void StyleLightCombo(ComboBox combo)
        {
            combo.Background = Frozen(Colors.White);
            combo.Foreground = Frozen(Color.FromRgb(0x19, 0x33, 0x4F));
            combo.BorderBrush = Frozen(Color.FromRgb(0x91, 0xB4, 0xD6));
            combo.MinHeight = 34;
            combo.Padding = new Thickness(9, 5, 9, 5);
            combo.FontSize = 12.5;
            combo.VerticalContentAlignment = VerticalAlignment.Center;
            combo.Cursor = Cursors.Hand;
        }

        /// <summary>
        /// A text button without a frame; size, padding and alignment stay as the caller set them.
        /// </summary>
        internal static void StyleLink(Button button)
        {
            button.Background = Brushes.Transparent;
            button.BorderThickness = new Thickness(0);
            button.Foreground = Brush("#157CA8");
            button.FontWeight = FontWeights.SemiBold;
            button.Cursor = Cursors.Hand;
            ApplyStableButtonTemplate(button);
        }

        internal static void StylePrimary(Button button)
        {
            button.Background = Brush("#169BEA");
            button.Foreground = Brushes.White;
            button.BorderThickness = new Thickness(0);
            button.FontWeight = FontWeights.Bold;
            button.Cursor = Cursors.Hand;
            ApplyStableButtonTemplate(button);
        }

        internal static TextBlock LightLabel(string text)
        {
            return new TextBlock { Text = text, Foreground = Brush("#3A5A78"), FontSize = 12, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 2, 5) };
        }

        internal static Button IconButton(string glyph, string tooltip, RoutedEventHandler click)
        {
            Button button = new Button
            {
                Content = AlmetiaUiAssets.Icon(glyph, 18, false), ToolTip = tooltip, Width = 40, Height = 40,
                Padding = new Thickness(0), HorizontalContentAlignment = HorizontalAlignment.Center, VerticalContentAlignment = VerticalAlignment.Center,
                Background = SurfaceBrush(), Foreground = Brush("#185681"), BorderBrush = Brush("#C2D7EA"), BorderThickness = new Thickness(1), Cursor = Cursors.Hand
            };
            ApplyStableButtonTemplate(button);
            button.Click += click;
            return button;
        }

        /// <summary>
        /// A rounded frame with the button's own Background, BorderBrush, BorderThickness and
        /// Padding, and no hover or press colours of the Windows theme, so the button keeps the
        /// colours its page gave it. A disabled button is drawn faded.
        /// </summary>
        internal static void ApplyStableButtonTemplate(Button button)
        {
            if (stableButtonTemplate == null)
            {
                FrameworkElementFactory border = new FrameworkElementFactory(typeof(Border));
                border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
                border.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
                border.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Control.BorderThicknessProperty));
                border.SetValue(Border.CornerRadiusProperty, new CornerRadius(8));
                border.SetValue(UIElement.SnapsToDevicePixelsProperty, true);
                FrameworkElementFactory presenter = new FrameworkElementFactory(typeof(ContentPresenter));
                presenter.SetValue(FrameworkElement.HorizontalAlignmentProperty, new TemplateBindingExtension(Control.HorizontalContentAlignmentProperty));
                presenter.SetValue(FrameworkElement.VerticalAlignmentProperty, new TemplateBindingExtension(Control.VerticalContentAlignmentProperty));
                presenter.SetValue(FrameworkElement.MarginProperty, new TemplateBindingExtension(Control.PaddingProperty));
                presenter.SetValue(ContentPresenter.RecognizesAccessKeyProperty, true);
                border.AppendChild(presenter);
                ControlTemplate template = new ControlTemplate(typeof(Button)) { VisualTree = border };
                Trigger disabled = new Trigger { Property = UIElement.IsEnabledProperty, Value = false };
                disabled.Setters.Add(new Setter(UIElement.OpacityProperty, 0.55));
                template.Triggers.Add(disabled);
                template.Seal();
                stableButtonTemplate = template;
            }
            button.Template = stableButtonTemplate;
        }

        /// <summary>
        /// The status line of the current page: the install-and-connect page's line while that page
        /// is shown, otherwise the sign-in page's.
        /// </summary>
        private TextBlock Status
        {
            get { return selectionStatus.Parent != null ? selectionStatus : status; }
        }

        private void Error(string message)
        {
            status.Foreground = Brush("#C23A4B");
            status.Text = message;
        }

        private bool ShowAlmetiaConfirmation(string caption, string message, string confirmText, string cancelText)
        {
            return ShowAlmetiaDialog(caption, message, "\uE9CE", confirmText, cancelText);
        }

        private void ShowAlmetiaNotice(string caption, string message, string glyph)
        {
            ShowAlmetiaDialog(caption, message, glyph, T("تأیید", "OK"), null);
        }

        /// <summary>
        /// The card dialog of CreateAlignedMessage with a confirm button and, when cancelText is
        /// given, a cancel button (also Escape). True only when the confirm button was pressed.
        /// </summary>
        private bool ShowAlmetiaDialog(string caption, string message, string glyph, string confirmText, string cancelText)
        {
            Window dialog = new Window { Title = caption, Width = 510, SizeToContent = SizeToContent.Height, MinHeight = 200, WindowStartupLocation = IsLoaded ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen, ResizeMode = ResizeMode.NoResize, Background = Brush("#F4F8FD"), FontFamily = NativeProgram.Vazir, FlowDirection = persian ? FlowDirection.RightToLeft : FlowDirection.LeftToRight, ShowInTaskbar = !IsVisible };
            if (IsLoaded) dialog.Owner = this;
            Border frame = Card(); frame.Margin = new Thickness(22);
            StackPanel stack = new StackPanel(); frame.Child = stack;
            StackPanel heading = new StackPanel { Orientation = Orientation.Horizontal };
            heading.Children.Add(AlmetiaUiAssets.Icon(glyph, 27, false));
            heading.Children.Add(new TextBlock { Text = caption, FontSize = 18, FontWeight = FontWeights.Bold, Foreground = Brush("#19334F"), VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap });
            stack.Children.Add(heading);
            stack.Children.Add(new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, Foreground = Brush("#3A5A78"), FontSize = 12.5, LineHeight = 22, Margin = new Thickness(0, 14, 0, 17) });
            StackPanel actions = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            Button confirm = PrimaryButton(confirmText, Brush("#169BEA"));
            confirm.MinWidth = 110; confirm.Padding = new Thickness(14, 0, 14, 0); confirm.IsDefault = true;
            confirm.Click += delegate { dialog.DialogResult = true; };
            actions.Children.Add(confirm);
            if (cancelText != null)
            {
                // IsCancel closes the dialog with DialogResult false, on a click or on Escape.
                Button cancel = SmallTextButton(cancelText);
                cancel.Height = 39; cancel.Margin = new Thickness(8, 0, 0, 0); cancel.IsCancel = true;
                actions.Children.Add(cancel);
            }
            stack.Children.Add(actions);
            dialog.Content = frame;
            return dialog.ShowDialog() == true;
        }

        /// <summary>
        /// Closes a dialog after the delay unless it was closed before.
        /// </summary>
        private static void CloseAfter(Window dialog, TimeSpan delay)
        {
            DispatcherTimer timer = new DispatcherTimer { Interval = delay };
            timer.Tick += delegate { timer.Stop(); dialog.Close(); };
            dialog.Closed += delegate { timer.Stop(); };
            timer.Start();
        }

        /// <summary>
        /// Hides the main window while a child window (the guest window) is open; the tray icon
        /// shows and its double-click brings the window back.
        /// </summary>
        private void MinimizeToNotificationIcon()
        {
            if (trayIcon != null) trayIcon.Visible = true;
            Hide();
        }

        /// <summary>
        /// Brings the main window back when the child window it was hidden for closes, unless the
        /// main window itself has closed in the meantime (the program is ending).
        /// </summary>
        private void RestoreFromChildWindow(Window child)
        {
            if (PresentationSource.FromVisual(this) == null) return;
            Show();
            WindowState = WindowState.Normal;
            Activate();
            if (trayIcon != null) trayIcon.Visible = false;
        }

        /// <summary>
        /// True only for a file with a valid, trusted Authenticode signature whose signer is the
        /// Almetia publisher, the rule DownloadVerifiedUpdate applies to an update. Runs on the
        /// host-session poll thread; any failure means not trusted.
        /// </summary>
        internal static bool VerifyAgentPublisher(string path)
        {
            try
            {
                if (!File.Exists(path) || !VerifyAuthenticode(path)) return false;
                X509Certificate2 signer = new X509Certificate2(X509Certificate.CreateFromSignedFile(path));
                return signer.Subject.IndexOf("Almetia", StringComparison.OrdinalIgnoreCase) >= 0;
            }
            catch { return false; }
        }
    }
}
