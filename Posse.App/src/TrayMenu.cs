using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using WinForms = System.Windows.Forms;

namespace Posse.App
{
    /// <summary>
    /// The tray icon's right-click menu: a small borderless window beside the mouse pointer that
    /// closes itself after a click or when it loses focus.
    /// </summary>
    public sealed class TrayMenu : Window
    {
        public event Action OpenRequested;
        public event Action OpenLogRequested;
        public event Action CheckUpdateRequested;
        public event Action QuitRequested;

        private bool _closing;

        public TrayMenu()
        {
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;
            Topmost = true;
            SizeToContent = SizeToContent.WidthAndHeight;
            WindowStartupLocation = WindowStartupLocation.Manual;
            Background = new SolidColorBrush(Color.FromRgb(28, 31, 38));

            var panel = new StackPanel { Margin = new Thickness(4), MinWidth = 160 };
            panel.Children.Add(Item("打开 Posse", () => OpenRequested));
            panel.Children.Add(Item("打开日志目录", () => OpenLogRequested));
            panel.Children.Add(Item("检查更新", () => CheckUpdateRequested));
            panel.Children.Add(Item("退出", () => QuitRequested));
            Content = panel;

            Loaded += (s, e) => PlaceAtPointer();
            Deactivated += (s, e) => CloseOnce();
        }

        private Button Item(string text, Func<Action> handler)
        {
            var b = new Button
            {
                Content = text,
                Padding = new Thickness(14, 6, 14, 6),
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Foreground = new SolidColorBrush(Color.FromRgb(230, 233, 238)),
            };
            // The menu closes first, so the action (a dialog, or quitting) runs without it.
            b.Click += (s, e) =>
            {
                CloseOnce();
                handler()?.Invoke();
            };
            return b;
        }

        private void CloseOnce()
        {
            if (_closing) return;
            _closing = true;
            Close();
        }

        private void PlaceAtPointer()
        {
            // The pointer comes in device pixels; the window is placed in device-independent units,
            // above the pointer since the tray sits at the bottom, and kept inside the work area.
            var p = WinForms.Control.MousePosition;
            var pt = PresentationSource.FromVisual(this).CompositionTarget.TransformFromDevice.Transform(new Point(p.X, p.Y));
            var area = SystemParameters.WorkArea;
            Left = Math.Max(area.Left, Math.Min(pt.X, area.Right - ActualWidth));
            Top = Math.Max(area.Top, Math.Min(pt.Y, area.Bottom) - ActualHeight);
        }
    }
}
