namespace GarneVel.Utilities
{
    /// <summary>Durations of a window's slide (Top) and resize (height) animations.</summary>
    public class WindowAnimationOptions
    {
        public WindowAnimationOptions(TimeSpan slideDuration, TimeSpan resizeDuration)
        {
            SlideDuration = slideDuration;
            ResizeDuration = resizeDuration;
        }

        public TimeSpan SlideDuration { get; }
        public TimeSpan ResizeDuration { get; }
    }
}
