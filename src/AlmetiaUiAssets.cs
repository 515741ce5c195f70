// AlmetiaUiAssets: the shared WPF icons, embedded images, the Almetia message window and the left-to-right chrome handlers.
using System;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

namespace MeshCentralRouter
{
    internal static class AlmetiaUiAssets
    {
        /// <summary>
        /// Segoe Fluent Icons on Windows 11, Segoe MDL2 Assets (the same code points) on Windows 10.
        /// </summary>
        private static readonly FontFamily IconFont = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets");

        /// <summary>
        /// A glyph of the icon font at the given size, in the foreground of its parent. A toolbar
        /// icon (the guest window's buttons) is a fixed square kept left to right inside the
        /// right-to-left toolbar; any other icon stands beside or above its text with a small gap.
        /// </summary>
        internal static FrameworkElement Icon(string glyph, double size, bool toolbar)
        {
            TextBlock icon = new TextBlock
            {
                Text = glyph,
                FontFamily = IconFont,
                FontSize = size,
                TextAlignment = TextAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            if (toolbar)
            {
                icon.Width = size; icon.Height = size;
                icon.HorizontalAlignment = HorizontalAlignment.Center;
                icon.FlowDirection = FlowDirection.LeftToRight;
            }
            else icon.Margin = new Thickness(size / 4, 0, size / 4, 0);
            return icon;
        }

        /// <summary>
        /// The embedded image "AlmetiaWin." + name, or null when the program carries no such image.
        /// </summary>
        internal static ImageSource Source(string name)
        {
            using (var input = Assembly.GetExecutingAssembly().GetManifestResourceStream("AlmetiaWin." + name))
            {
                if (input == null) return null;
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                // OnLoad reads the whole image before the stream is disposed at the end of the
                // using block; Freeze lets the image be shared across threads.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.StreamSource = input;
                bitmap.EndInit();
                bitmap.Freeze();
                return bitmap;
            }
        }

        /// <summary>
        /// The view-mode button: a fit-page glyph with a small chevron, as it opens a menu, so it
        /// is told apart from the full-screen button beside it.
        /// </summary>
        internal static FrameworkElement DisplayModeIcon()
        {
            StackPanel icon = new StackPanel { Orientation = Orientation.Horizontal, FlowDirection = FlowDirection.LeftToRight, VerticalAlignment = VerticalAlignment.Center };
            icon.Children.Add(Icon("\uE9A6", 22, true));
            FrameworkElement chevron = Icon("\uE70D", 9, true);
            chevron.Margin = new Thickness(1, 9, 0, 0);
            icon.Children.Add(chevron);
            return icon;
        }

        internal static FrameworkElement ExitFullscreenIcon()
        {
            return Icon("\uE73F", 25, true);
        }

        /// <summary>
        /// A modal message window in the program's font, laid out right to left when asked (its
        /// title bar stays left to right). Closing it without a button (or with Escape) gives Cancel,
        /// No for Yes/No, or OK for a plain message.
        /// </summary>
        internal static MessageBoxResult ShowMessage(Window owner, string message, string caption, MessageBoxButton buttons, MessageBoxImage image, bool rightToLeft)
        {
            MessageBoxResult result = buttons == MessageBoxButton.OK ? MessageBoxResult.OK : buttons == MessageBoxButton.YesNo ? MessageBoxResult.No : MessageBoxResult.Cancel;
            Window dialog = new Window
            {
                Title = caption, Width = 460, SizeToContent = SizeToContent.Height, ResizeMode = ResizeMode.NoResize,
                WindowStartupLocation = owner != null && owner.IsLoaded ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen,
                ShowInTaskbar = owner == null || !owner.IsVisible, Background = NativeMainWindow.Brush("#F4F8FD"),
                FontFamily = NativeProgram.Vazir, FlowDirection = FlowDirection.LeftToRight
            };
            // Only a window that has been shown can own another one.
            if (owner != null && owner.IsLoaded) dialog.Owner = owner;
            Grid content = new Grid { Margin = new Thickness(20, 18, 20, 16), FlowDirection = rightToLeft ? FlowDirection.RightToLeft : FlowDirection.LeftToRight };
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            content.ColumnDefinitions.Add(new ColumnDefinition());
            content.RowDefinitions.Add(new RowDefinition());
            content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            string glyph = image == MessageBoxImage.Error ? "\uE783" : image == MessageBoxImage.Warning ? "\uE7BA" : image == MessageBoxImage.Question ? "\uE9CE" : "\uE946";
            string color = image == MessageBoxImage.Error ? "#C23A4B" : image == MessageBoxImage.Warning ? "#A7680B" : "#169BEA";
            if (image != MessageBoxImage.None)
            {
                FrameworkElement icon = Icon(glyph, 30, false);
                icon.VerticalAlignment = VerticalAlignment.Top;
                icon.SetValue(TextBlock.ForegroundProperty, NativeMainWindow.Brush(color));
                content.Children.Add(icon);
            }
            TextBlock text = new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, FontSize = 13, LineHeight = 22, Foreground = NativeMainWindow.Brush("#19334F"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 4, 0, 18) };
            Grid.SetColumn(text, 1);
            content.Children.Add(text);
            StackPanel actions = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            Grid.SetRow(actions, 1); Grid.SetColumnSpan(actions, 2);
            content.Children.Add(actions);
            Action<string, string, MessageBoxResult> add = delegate (string fa, string en, MessageBoxResult value)
            {
                Button button = new Button { Content = rightToLeft ? fa : en, MinWidth = 92, Height = 34, Margin = new Thickness(8, 0, 0, 0), Padding = new Thickness(12, 0, 12, 1), Cursor = System.Windows.Input.Cursors.Hand };
                if (actions.Children.Count == 0)
                {
                    button.IsDefault = true; button.Background = NativeMainWindow.Brush("#169BEA"); button.Foreground = Brushes.White; button.BorderThickness = new Thickness(0); button.FontWeight = FontWeights.Bold;
                }
                else { button.Background = NativeMainWindow.SurfaceBrush(); button.Foreground = NativeMainWindow.Brush("#185681"); button.BorderBrush = NativeMainWindow.Brush("#91B4D6"); }
                NativeMainWindow.ApplyStableButtonTemplate(button);
                button.Click += delegate { result = value; dialog.Close(); };
                actions.Children.Add(button);
            };
            if (buttons == MessageBoxButton.YesNo || buttons == MessageBoxButton.YesNoCancel) { add("بله", "Yes", MessageBoxResult.Yes); add("خیر", "No", MessageBoxResult.No); }
            else add("تأیید", "OK", MessageBoxResult.OK);
            if (buttons == MessageBoxButton.OKCancel || buttons == MessageBoxButton.YesNoCancel) add("انصراف", "Cancel", MessageBoxResult.Cancel);
            // Escape closes the window with the answer it gives when closed without a button.
            dialog.PreviewKeyDown += delegate (object sender, System.Windows.Input.KeyEventArgs e) { if (e.Key == System.Windows.Input.Key.Escape) dialog.Close(); };
            dialog.Content = content;
            dialog.ShowDialog();
            return result;
        }

        /// <summary>
        /// Main registers this for the Loaded event of every Window. A right-to-left window would
        /// also mirror its title bar; the window is turned left to right and its content keeps the
        /// right-to-left layout (unless the content chose its own direction).
        /// </summary>
        internal static void KeepChromeLeftToRight(object sender, RoutedEventArgs e)
        {
            Window window = sender as Window;
            if (window == null || window.FlowDirection != FlowDirection.RightToLeft) return;
            FrameworkElement content = window.Content as FrameworkElement;
            if (content != null && content.ReadLocalValue(FrameworkElement.FlowDirectionProperty) == DependencyProperty.UnsetValue)
                content.FlowDirection = FlowDirection.RightToLeft;
            window.FlowDirection = FlowDirection.LeftToRight;
        }

        /// <summary>
        /// Main registers this for the Loaded event of every CheckBox, and pages call it as they
        /// create one. In a right-to-left layout the box stays on the reading side, but WPF would
        /// draw the check mark mirrored; the shapes of the box's template are kept left to right,
        /// while its content follows the language. Before the template can be applied the call
        /// does nothing, and the Loaded event does it.
        /// </summary>
        internal static void KeepCheckMarkLeftToRight(object sender, RoutedEventArgs e)
        {
            CheckBox box = sender as CheckBox;
            if (box == null) return;
            box.ApplyTemplate();
            KeepShapesLeftToRight(box);
        }

        private static void KeepShapesLeftToRight(DependencyObject parent)
        {
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(parent, i);
                if (child is ContentPresenter) continue;
                Shape shape = child as Shape;
                if (shape != null) shape.FlowDirection = FlowDirection.LeftToRight;
                else KeepShapesLeftToRight(child);
            }
        }
    }
}
