/*
 * Shows a small, always-on-top, click-through badge near the top-right of the work area, coloured
 * green or red by whether the cloud API's base URL answers. Start builds the window once on the UI
 * thread. It then checks every five seconds and on network-availability changes through
 * RefreshAsync, which calls HasInternetAsync and, only when the result changes, has SetState
 * recolour the badge on the dispatcher. The badge hides when the application is deactivated and
 * shows only while one of the app's windows other than the login window is active. All state is
 * static, so a single badge serves the whole process.
 */
using System;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;

namespace VallaTro.Services
{
    public static class ConnectionStatusOverlay
    {
        /// <summary>
        /// Win32 extended-style index plus flags: WS_EX_TRANSPARENT lets mouse input pass through
        /// the window, and WS_EX_NOACTIVATE keeps it from taking focus.
        /// </summary>
        private const int GwlExStyle = -20;
        private const int WsExTransparent = 0x00000020;
        private const int WsExNoActivate = 0x08000000;

        /// <summary>
        /// The short timeout bounds each probe, so a lost connection turns the badge red within
        /// about three seconds of a check starting.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(3)
        };

        private static Window _window;
        private static Border _badge;
        private static TextBlock _icon;
        private static DispatcherTimer _timer;
        /// <summary>
        /// Null until the first check finishes, so the first result is always applied.
        /// </summary>
        private static bool? _lastOnline;
        /// <summary>
        /// A 0/1 flag swapped with Interlocked so overlapping timer ticks and network events never
        /// run two probes at once.
        /// </summary>
        private static int _checking;
        /// <summary>
        /// Makes sure the Activated and Deactivated handlers are attached only once.
        /// </summary>
        private static bool _focusTrackingStarted;

        [DllImport("user32.dll", SetLastError = true)]
        private static extern int GetWindowLong(IntPtr hwnd, int index);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern int SetWindowLong(IntPtr hwnd, int index, int newStyle);

        public static void Start()
        {
            // Invoke runs the setup synchronously on the UI thread, so Start can be called from
            // any thread.
            Application.Current.Dispatcher.Invoke(() =>
            {
                // A repeat call only repositions the badge and re-evaluates visibility, so the
                // timer and the network handler are not attached a second time.
                if (_window != null)
                {
                    PositionWindow();
                    UpdateVisibility();
                    return;
                }

                StartFocusTracking();

                _icon = new TextBlock
                {
                    Text = "\uE701",
                    FontFamily = new FontFamily("Segoe MDL2 Assets"),
                    FontSize = 17,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };

                _badge = new Border
                {
                    Width = 38,
                    Height = 38,
                    CornerRadius = new CornerRadius(14),
                    Background = new SolidColorBrush(Color.FromArgb(178, 18, 18, 18)),
                    BorderBrush = new SolidColorBrush(Color.FromArgb(45, 255, 255, 255)),
                    BorderThickness = new Thickness(1),
                    Child = _icon
                };

                _window = new Window
                {
                    Width = 38,
                    Height = 38,
                    WindowStyle = WindowStyle.None,
                    AllowsTransparency = true,
                    Background = Brushes.Transparent,
                    ResizeMode = ResizeMode.NoResize,
                    ShowInTaskbar = false,
                    ShowActivated = false,
                    Topmost = true,
                    Focusable = false,
                    IsHitTestVisible = false,
                    Content = _badge,
                    Opacity = 0.82
                };

                PositionWindow();
                // The extended style needs the native handle, which exists from SourceInitialized
                // on; the handler is attached before Show creates it.
                _window.SourceInitialized += (s, e) => MakeClickThrough(_window);
                _window.Show();
                // Hides the new badge at once if no qualifying app window is active, such as when
                // only the login window is open.
                UpdateVisibility();

                _timer = new DispatcherTimer
                {
                    Interval = TimeSpan.FromSeconds(5)
                };
                _timer.Tick += async (s, e) => await RefreshAsync();
                _timer.Start();
                // The network event can be raised off the UI thread, which is why RefreshAsync
                // passes the UI update through the dispatcher.
                NetworkChange.NetworkAvailabilityChanged += async (s, e) => await RefreshAsync(); // once, with the window
            });

            // The first check starts right away instead of waiting five seconds for the timer.
            _ = RefreshAsync();
        }

        public static void Hide()
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                _window?.Hide();
            });
        }

        private static void StartFocusTracking()
        {
            if (_focusTrackingStarted)
                return;

            _focusTrackingStarted = true;

            Application.Current.Activated += (s, e) =>
            {
                // Queued at Background priority so the check runs after higher-priority dispatcher
                // work from the activation, when the windows' IsActive values are expected to be
                // current.
                Application.Current.Dispatcher.BeginInvoke(new Action(UpdateVisibility), DispatcherPriority.Background);
            };

            Application.Current.Deactivated += (s, e) =>
            {
                // Hiding on deactivation keeps the topmost badge from floating over other
                // applications.
                _window?.Hide();
            };
        }

        private static void UpdateVisibility()
        {
            if (_window == null)
                return;

            bool isAnyAppWindowActive = false;

            foreach (Window window in Application.Current.Windows)
            {
                if (window == _window)
                    continue;

                if (window.IsActive)
                {
                    // The first active window decides: if its type is named "LoginWindow", the
                    // badge stays hidden.
                    isAnyAppWindowActive = window.GetType().Name != "LoginWindow";
                    break;
                }
            }

            if (isAnyAppWindowActive)
            {
                PositionWindow();
                _window.Show();
                _window.Topmost = true;
            }
            else
            {
                _window.Hide();
            }
        }

        private static void MakeClickThrough(Window window)
        {
            IntPtr hwnd = new WindowInteropHelper(window).Handle;
            int exStyle = GetWindowLong(hwnd, GwlExStyle);
            // OR-ing in the flags keeps the window's existing extended styles.
            SetWindowLong(hwnd, GwlExStyle, exStyle | WsExTransparent | WsExNoActivate);
        }

        private static void PositionWindow()
        {
            Rect workArea = SystemParameters.WorkArea;
            // For a work area whose right edge is 1920, Left = 1920 − 38 − 22 = 1860; the badge
            // sits 18 units below the work area's top.
            _window.Left = workArea.Right - _window.Width - 22;
            _window.Top = workArea.Top + 18;
        }

        private static async Task<bool> HasInternetAsync()
        {
            try
            {
                // Any HTTP response, even 404 or 500, counts as online; only an exception (DNS,
                // connection or the 3-second timeout) counts as offline. Reading headers only
                // avoids waiting for a body.
                using var request = new HttpRequestMessage(HttpMethod.Get, Cloud.CloudApiClient.BaseUrl);
                using var _ = await Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
                return true;
            }
            catch
            {
                return false;
            }
        }

        private static async Task RefreshAsync()
        {
            // Exchange returns the old value; 1 means a probe is already running, so this call
            // returns without checking.
            if (Interlocked.Exchange(ref _checking, 1) == 1)
                return;

            try
            {
                bool online = await HasInternetAsync();

                // An unchanged result needs no UI work.
                if (_lastOnline.HasValue && _lastOnline.Value == online)
                    return;

                _lastOnline = online;

                Application.Current.Dispatcher.Invoke(() =>
                {
                    SetState(online);
                });
            }
            finally
            {
                // Runs on every exit, including the early return and exceptions; if the flag
                // stayed 1, no later check would ever run.
                Interlocked.Exchange(ref _checking, 0);
            }
        }

        private static void SetState(bool online)
        {
            // Guards against a call before Start has built the badge.
            if (_window == null || _icon == null || _badge == null)
                return;

            _window.Topmost = true;
            PositionWindow();

            // Green icon when online, red when offline; the border uses the same colour at alpha
            // 80.
            _icon.Foreground = new SolidColorBrush(
                online
                    ? Color.FromRgb(34, 197, 94)
                    : Color.FromRgb(239, 68, 68));

            _badge.BorderBrush = new SolidColorBrush(
                online
                    ? Color.FromArgb(80, 34, 197, 94)
                    : Color.FromArgb(80, 239, 68, 68));
        }
    }
}
