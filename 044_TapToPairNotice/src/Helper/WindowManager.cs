/*
 * Opens and tracks the program's windows and scales its font-size resources. OpenWindow registers
 * a window once, parks it just past the work area's right edge, shows it, then activates and
 * focuses it through the dispatcher. Registration hooks three events. Loaded sizes the window from
 * its public static DesignWidth/DesignHeight fields, then slides in a MatchingWindow or centers
 * any other window. MouseDown drags the window. Closed shuts the app down once no window from the
 * Views namespace remains. The static constructor applies the system text scale and follows its
 * changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Reflection;
using Evritra.VantageService.Utilities;
using TapToPairNotice.Views;
using System.Threading.Tasks;
using System.Windows.Threading;


namespace TapToPairNotice.Helper
{
    public static class WindowManager
    {
        /// <summary>
        /// Windows whose handlers are already attached; opening the same instance again adds no
        /// duplicate handlers.
        /// </summary>
        private static readonly HashSet<Window> _registered = new HashSet<Window>();
        /// <summary>
        /// First-seen value of each FontSize resource, so scales multiply the original instead of
        /// compounding: 14 at scale 1.5 becomes 21, and a later scale 1.0 restores 14, not 21.
        /// </summary>
        private static readonly Dictionary<string, double> _originalValues = new Dictionary<string, double>();
        private static double Scale;
        /// <summary>
        /// Set once a TapToPair window is dragged more than 10 units on an axis; nothing in this
        /// class clears it.
        /// </summary>
        public static bool windowMoved = false;

        [DllImport("user32.dll")]
        private static extern int GetWindowLong(IntPtr hWnd, int nIndex);

        [DllImport("user32.dll")]
        private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

        static WindowManager()
        {
            // Runs on first use of the class, before the first window opens, so fonts are scaled
            // from the start.
            Scale = ThemeChangeListener.Instance.GetSystemTextScale();
            OnTextScaleChanged(Scale);

            ThemeChangeListener.Instance.TextScaleChanged += OnTextScaleChanged;
        }

        public static void OnTextScaleChanged(double newScale)
        {
            Scale = newScale;
            ApplyFontScale();
        }

        public static void OpenWindow(Window window)
        {
            LogUtil.Logger.Info($"OpenWindow: {window.GetType().FullName}");
            RegisterWindow(window);
            LogUtil.Logger.Info($"RegisterWindow: {window.GetType().FullName}");
            WindowScaler.WindowInitialization(window);
            LogUtil.Logger.Info($"WindowInitialization: {window.GetType().FullName}");
            window.Show();
            LogUtil.Logger.Info($"Show Window: {window.GetType().FullName}");

            // 捕获键盘焦点，确保Alt组合键可用
            window.Dispatcher.BeginInvoke(new Action(() =>
            {
                window.Activate();
                window.Focus();
                Keyboard.Focus(window);
            }));
        }

        public static void SwitchWindow(Window current, Window next)
        {
            // The next window is shown before the current one closes, so the Closed check still
            // finds a Views window and does not shut down.
            OpenWindow(next);
            current.Close();
        }

        private static void RegisterWindow(Window window)
        {
            if (_registered.Contains(window)) return;

            var type = window.GetType();
            // Read by reflection. A type with neither field makes ApplyScaling throw
            // ArgumentException inside the Loaded handler.
            var widthField = type.GetField("DesignWidth", BindingFlags.Public | BindingFlags.Static);
            var heightField = type.GetField("DesignHeight", BindingFlags.Public | BindingFlags.Static);

            double? designWidth = widthField != null ? (double)widthField.GetValue(null) : (double?)null;
            double? designHeight = heightField != null ? (double)heightField.GetValue(null) : (double?)null;

            var typeFullName = type.FullName ?? "";

            // Captured once so every handler below reuses the same checks.
            var isMatchingWindow = window is MatchingWindow;
            var isTapToPairWindow = window is TapToPair;

            window.Loaded += (s, e) =>
            {
                // 在Loaded事件中应用缩放，此时尺寸已经准备好了
                WindowScaler.ApplyScaling(window, designWidth, designHeight);
                
                // 使用渲染完成后的时机进行动画，确保窗口已渲染完成
                window.Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (isMatchingWindow)
                    {
                        // 延迟一帧以确保布局完成
                        window.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            // Queued again at ApplicationIdle, after pending layout and render
                            // work, before sliding in from the right.
                            WindowScaler.SlideInAnimation(window);
                            LogUtil.Logger.Info("------" + typeFullName + "------ Show");
                            
                            // Each later size change snaps the window to the right edge;
                            // RightCenterWindow also stops a slide still running.
                            window.SizeChanged += (send, even) =>
                            {
                                WindowScaler.RightCenterWindow(window);
                            };
                        }), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
                    }
                    else
                    {
                        WindowScaler.CenterWindow(window);

                        LogUtil.Logger.Info("------" + typeFullName + "------ Show");

                        // ✅ 仅在 TapToPair Window 显示完成后通知 RPC
                        if (isTapToPairWindow)
                        {
                            // Runs on a thread-pool thread so the PipeSend call does not block the
                            // UI thread.
                            Task.Run(() => { PipeSend.TapToPairUIShow(); });
                        }
                    }
                }), System.Windows.Threading.DispatcherPriority.Render);
            };

            // Matching windows cannot be dragged. DragMove throws InvalidOperationException unless
            // the left button is down, for example on a right click; that is logged and ends the
            // handler.
            window.MouseDown += (s, e) =>
            {
                if (isMatchingWindow) return;
                var beforeDragPosition = new Point(window.Left, window.Top);
                try
                {
                    window.DragMove();
                }
                catch (InvalidOperationException ex)
                {
                    LogUtil.Logger.Error($"DragMove failed: {ex}");
                    return;
                }
                var afterDragPosition = new Point(window.Left, window.Top);
                if (isTapToPairWindow && !windowMoved)
                {
                    // Example: a drag from (100,100) to (105,112) moves 12 on Y, past the
                    // threshold of 10, so windowMoved becomes true. Moves of 10 or less count as
                    // jitter.
                    if ((Math.Abs(beforeDragPosition.X - afterDragPosition.X) > 10) ||
                    (Math.Abs(beforeDragPosition.Y - afterDragPosition.Y) > 10))
                    {
                        windowMoved = true;
                    }

                }
            };

            window.Closed += (s, e) =>
            {
                _registered.Remove(window);
                // Queued so the check runs after Closed completes. Only windows in the Views
                // namespace keep the app alive.
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (!Application.Current.Windows.OfType<Window>().Any(w => IsRealWindow(w)))
                    {
                        Application.Current.Shutdown();
                    }
                }));
            };

            _registered.Add(window);
        }

        private static void ApplyFontScale()
        {
            foreach (var dict in Application.Current.Resources.MergedDictionaries)
            {
                // Only the merged dictionary loaded from GlobalStyle.xaml is scaled, and within it
                // only string keys starting with FontSize that hold a double.
                if (dict.Source != null && dict.Source.OriginalString.Contains("GlobalStyle.xaml"))
                {
                    // Keys are copied first, because assigning dict[key] while enumerating Keys
                    // would change the collection being iterated.
                    var keys = dict.Keys.Cast<object>().ToList();
                    foreach (var key in keys)
                    {
                        if (key is string resourceKey && resourceKey.StartsWith("FontSize")
                            && dict[key] is double value)
                        {
                            if (!_originalValues.ContainsKey(resourceKey))
                                _originalValues[resourceKey] = value;

                            var scaled = _originalValues[resourceKey] * Scale;

                            // Capped: base 18 at scale 2.0 gives 36, which is stored as 30.
                            if (resourceKey == "FontSize18M30" && scaled > 30.0)
                            {
                                scaled = 30.0;
                            }

                            dict[key] = scaled;
                        }
                    }
                }
            }
        }

        private static bool IsRealWindow(Window window)
        {
            // A null namespace counts as empty and so as not a real window.
            var win_ns = window.GetType().Namespace ?? "";
            if (win_ns.StartsWith("TapToPairNotice.Views"))
            {
                return true;
            }
            return false;
        }
    }
}
