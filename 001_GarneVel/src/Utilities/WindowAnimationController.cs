using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Animation;

namespace GarneVel.Utilities
{
    /// <summary>
    /// Slides a window up or down (animating Top) and resizes an element with it. Each slide gets a new version; its
    /// completion callback learns whether it is still the current one, so an interrupted slide never wins.
    /// </summary>
    public class WindowAnimationController
    {
        public enum AnimationState
        {
            None,
            Showing,
            Hiding
        }

        private readonly Window _window;
        private readonly WindowAnimationOptions _options;

        public WindowAnimationController(Window window, WindowAnimationOptions options)
        {
            _window = window;
            _options = options;
        }

        public int Version { get; private set; }
        public AnimationState State { get; private set; } = AnimationState.None;
        public bool IsShowing => State == AnimationState.Showing;
        public bool IsHiding => State == AnimationState.Hiding;
        public bool IsAnimating => State != AnimationState.None;
        public bool IsSizeAnimating { get; private set; }

        public int StartSlide(AnimationState state, double targetTop, IEasingFunction easing, Action<bool> completed)
        {
            var version = ++Version;
            State = state;
            var animation = new DoubleAnimation(targetTop, new Duration(_options.SlideDuration)) { EasingFunction = easing };
            animation.Completed += (_, _) => completed?.Invoke(version == Version);
            _window.BeginAnimation(Window.TopProperty, animation);
            return version;
        }

        /// <summary>Ends the slide: the animation is removed and Top stays at its final value.</summary>
        public void Complete(double finalTop)
        {
            _window.BeginAnimation(Window.TopProperty, null);
            _window.Top = finalTop;
            State = AnimationState.None;
        }

        public Task AnimateHeightAndTopAsync(FrameworkElement element, double newHeight, double newTop, Action completed)
        {
            var done = new TaskCompletionSource<bool>();
            IsSizeAnimating = true;
            var duration = new Duration(_options.ResizeDuration);
            var height = new DoubleAnimation(newHeight, duration);
            height.Completed += (_, _) =>
            {
                element.BeginAnimation(FrameworkElement.HeightProperty, null);
                element.Height = newHeight;
                _window.BeginAnimation(Window.TopProperty, null);
                _window.Top = newTop;
                IsSizeAnimating = false;
                completed?.Invoke();
                done.TrySetResult(true);
            };
            _window.BeginAnimation(Window.TopProperty, new DoubleAnimation(newTop, duration));
            element.BeginAnimation(FrameworkElement.HeightProperty, height);
            return done.Task;
        }
    }
}
