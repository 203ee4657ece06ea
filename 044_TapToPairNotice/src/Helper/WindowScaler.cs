/*
 * Sizes and places windows against the system work area. ApplyScaling sets a window's logical size
 * from design dimensions, filling a missing one by 16:9, and caps its height to the work area. The
 * other methods place the window at the right edge, in the center, or just past the right edge.
 * SlideInAnimation animates Left from that off-screen spot to the right-edge spot.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace TapToPairNotice.Helper
{
    public static class WindowScaler
    {
        private const double DesignScreenWidth = 1920.0;
        private const double DesignScreenHeight = 1080.0;
        
        public static void ApplyScaling(Window window, double? designWidth, double? designHeight)
        {
            if (window == null)
                throw new ArgumentNullException(nameof(window));

            if (designWidth == null && designHeight == null)
                throw new ArgumentException("At least one value of width or height must be passed in.");

            // Before load, the call re-registers itself on Loaded and returns, so sizing is done
            // on a loaded window.
            if (!window.IsLoaded)
            {
                window.Loaded += (s, e) => ApplyScaling(window, designWidth, designHeight);
                return;
            }

            var workArea = SystemParameters.WorkArea;
            var presentationSource = PresentationSource.FromVisual(window);
            double scaleX = 1.0, scaleY = 1.0;

            if (presentationSource != null)
            {
                scaleX = presentationSource.CompositionTarget.TransformToDevice.M11;
                scaleY = presentationSource.CompositionTarget.TransformToDevice.M22;
            }

            // 应用设计尺寸（逻辑像素）
            if (designWidth.HasValue && designHeight.HasValue)
            {
                window.Width = designWidth.Value;
                window.Height = designHeight.Value;
            }
            else if (designWidth.HasValue)
            {
                // 只有宽度，高度按16:9计算
                window.Width = designWidth.Value;
                // Example: width 800 alone gives height 450; height 450 alone gives width 800.
                window.Height = designWidth.Value * (9.0 / 16.0);
            }
            else if (designHeight.HasValue)
            {
                // 只有高度，宽度按16:9计算
                window.Height = designHeight.Value;
                window.Width = designHeight.Value * (16.0 / 9.0);
            }

            
            // The height is held 20 below the work area even if the design height is larger; width
            // is not capped.
            window.MaxHeight = workArea.Height - 20; // 留一点边距
        }

        public static void RightCenterWindow(Window window, double offsetRight = 10)
        {
            if (window == null) throw new ArgumentNullException(nameof(window));
            // Clearing the animation on Left lets the plain Left assignment below take effect; a
            // running animation would otherwise override it.
            window.BeginAnimation(Window.LeftProperty, null);//停止动画
            // 使用Dispatcher.BeginInvoke确保在渲染完成后再设置位置
            window.Dispatcher.BeginInvoke(new Action(() =>
            {
                var workArea = SystemParameters.WorkArea;
                // Example: work-area right 1920, width 400 and offset 10 give Left 1510.
                window.Left = workArea.Right - window.Width - offsetRight;
                window.Top = workArea.Top + (workArea.Height - window.Height) / 2;

            }), System.Windows.Threading.DispatcherPriority.Loaded);
        }

        public static void CenterWindow(Window window)
        {
            if (window == null) throw new ArgumentNullException(nameof(window));
            window.BeginAnimation(Window.LeftProperty, null);//停止动画
            // 使用Dispatcher.BeginInvoke确保在渲染完成后再设置位置
            window.Dispatcher.BeginInvoke(new Action(() =>
            {
                var workArea = SystemParameters.WorkArea;
                window.Left = workArea.Left + (workArea.Width - window.Width) / 2;
                window.Top = workArea.Top + (workArea.Height - window.Height) / 2;
                
            }), System.Windows.Threading.DispatcherPriority.Loaded);
        }

        public static void SlideInAnimation(Window window)
        {
            WindowInitialization(window);

            var workArea = SystemParameters.WorkArea;
            // The same spot RightCenterWindow picks with its default offset, so a later size
            // change does not make the window jump sideways.
            var slidedInLeft = workArea.Right - window.Width - 10;

            var animation = new DoubleAnimation
            {
                From = workArea.Right,
                To = slidedInLeft,
                Duration = TimeSpan.FromSeconds(0.3),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };

            window.BeginAnimation(Window.LeftProperty, animation);
        }

        public static void WindowInitialization(Window window)
        {
            var workArea = SystemParameters.WorkArea;
            // Left at the work area's right edge puts the window just off-screen, ready to slide
            // in, while Top centers it vertically.
            window.Left = workArea.Right;
            window.Top = (workArea.Height - window.Height)/2 + workArea.Top;
        }
    }
}
