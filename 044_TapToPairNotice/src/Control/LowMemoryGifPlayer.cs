/*
 * Plays an animated GIF by decoding every frame up front into Pbgra32 byte arrays and compositing
 * them, one per timer tick, into a single WriteableBitmap shown by the template's PART_Image.
 * Setting SourcePath calls ReloadGif, which clears earlier state and, once the control is loaded,
 * queues LoadGif at Background priority. LoadGif reads a pack URI or a file, sizes the canvas,
 * caches frames and delays, draws frame 0 and queues Start when AutoStart is set. OnFrameTick
 * advances the shared frame and repeat counters, calls RenderFrame and retimes itself, while
 * visibility changes start or stop playback.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;

namespace TapToPairNotice.Control
{
    public class LowMemoryGifPlayer : System.Windows.Controls.Control, IDisposable
    {
        /// <summary>
        /// This is null until OnApplyTemplate finds PART_Image; without it, loading and ticking
        /// still run but nothing is displayed.
        /// </summary>
        private Image? _image;

        public static readonly DependencyProperty SourcePathProperty =
            DependencyProperty.Register(
                nameof(SourcePath),
                typeof(string),
                typeof(LowMemoryGifPlayer),
                new PropertyMetadata(null, OnSourceChanged));

        /// <summary>
        /// The default is true, and it is read when a load finishes and each time the control
        /// becomes visible.
        /// </summary>
        public static readonly DependencyProperty AutoStartProperty =
            DependencyProperty.Register(
                nameof(AutoStart),
                typeof(bool),
                typeof(LowMemoryGifPlayer),
                new PropertyMetadata(true));

        /// <summary>
        /// With 0 (the default) or a negative value playback loops forever; a positive value stops
        /// after that many full passes.
        /// </summary>
        public static readonly DependencyProperty RepeatCountProperty =
            DependencyProperty.Register(
                nameof(RepeatCount),
                typeof(int),
                typeof(LowMemoryGifPlayer),
                new PropertyMetadata(0));

        /// <summary>
        /// NaN (the default) means no explicit size, so ApplyImageSize clears the image's Width
        /// instead of setting it.
        /// </summary>
        public static readonly DependencyProperty GifWidthProperty =
            DependencyProperty.Register(
                nameof(GifWidth),
                typeof(double),
                typeof(LowMemoryGifPlayer),
                new PropertyMetadata(double.NaN, OnSizeChanged));

        public static readonly DependencyProperty GifHeightProperty =
            DependencyProperty.Register(
                nameof(GifHeight),
                typeof(double),
                typeof(LowMemoryGifPlayer),
                new PropertyMetadata(double.NaN, OnSizeChanged));

        /// <summary>
        /// Created on the first successful load at Background priority and then reused, so its Tick
        /// handler is attached only once.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer? _timer;
        private GifBitmapDecoder? _decoder;
        private int _currentFrame;
        /// <summary>
        /// Counts completed passes for comparison with RepeatCount.
        /// </summary>
        private int _currentRepeat;

        /// <summary>
        /// Pbgra32 canvas sized from the logical screen (at least the first frame); every frame is
        /// drawn into it at its own offset.
        /// </summary>
        private WriteableBitmap? _composedFrame;
        /// <summary>
        /// Holds the per-frame delay in milliseconds, indexed like the decoder's frames.
        /// </summary>
        private int[]? _frameDelays;

        /// <summary>
        /// All-zero buffer covering the whole canvas, written over the area of a frame whose
        /// disposal method is 2 before the next frame is drawn.
        /// </summary>
        private byte[]? _clearBuffer;
        /// <summary>
        /// Marks the area of the previous frame to clear before the next frame is drawn, or null
        /// when nothing needs clearing.
        /// </summary>
        private Int32Rect? _disposeRect;
        private FormatConvertedBitmap[]? _convertedFrames;

        /// <summary>
        /// Set when a reload is requested before the control is loaded; the Loaded handler then
        /// performs it.
        /// </summary>
        private bool _pendingLoad;

        static LowMemoryGifPlayer()
        {
            // Makes WPF look up a default style keyed by this type, which supplies the template
            // that holds PART_Image.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(LowMemoryGifPlayer), new FrameworkPropertyMetadata(typeof(LowMemoryGifPlayer)));
        }

        public LowMemoryGifPlayer()
        {
            // Focusable and a tab stop, so keyboard focus can reach the animation.
            Focusable = true;
            IsTabStop = true;
            IsVisibleChanged += OnIsVisibleChanged;
            // A source set before loading only records _pendingLoad in ReloadGif, and this handler
            // finishes that load.
            Loaded += (_, _) =>
            {
                if (_pendingLoad)
                {
                    ReloadGif();
                }
            };
        }

        protected override System.Windows.Automation.Peers.AutomationPeer OnCreateAutomationPeer()
        {
            return new LowMemoryGifPlayerAutomationPeer(this);
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            // A template without an Image named PART_Image leaves _image null.
            _image = GetTemplateChild("PART_Image") as Image;

            if (_image != null)
            {
                // Uniform keeps the GIF's aspect ratio within whatever size ApplyImageSize gives
                // the image.
                _image.Stretch = Stretch.Uniform;
                _image.HorizontalAlignment = HorizontalAlignment.Center;
                _image.VerticalAlignment = VerticalAlignment.Center;
            }

            // GifWidth and GifHeight may have been set before the template existed, when
            // ApplyImageSize returned early.
            ApplyImageSize();

            // A load that ran before the template existed had no image to show its canvas, so a
            // non-empty source is loaded again here.
            if (!string.IsNullOrEmpty(SourcePath))
            {
                ReloadGif();
            }
        }

        public string? SourcePath
        {
            get => (string?)GetValue(SourcePathProperty);
            set => SetValue(SourcePathProperty, value);
        }

        public bool AutoStart
        {
            get => (bool)GetValue(AutoStartProperty);
            set => SetValue(AutoStartProperty, value);
        }

        public int RepeatCount
        {
            get => (int)GetValue(RepeatCountProperty);
            set => SetValue(RepeatCountProperty, value);
        }

        public double GifWidth
        {
            get => (double)GetValue(GifWidthProperty);
            set => SetValue(GifWidthProperty, value);
        }

        public double GifHeight
        {
            get => (double)GetValue(GifHeightProperty);
            set => SetValue(GifHeightProperty, value);
        }

        private static void OnSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var player = (LowMemoryGifPlayer)d;
            player.ReloadGif();
        }

        private static void OnSizeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var player = (LowMemoryGifPlayer)d;
            player.ApplyImageSize();
        }

        private void ApplyImageSize()
        {
            if (_image == null) return;

            if (!double.IsNaN(GifWidth))
                _image.Width = GifWidth;
            else
                _image.ClearValue(FrameworkElement.WidthProperty);

            if (!double.IsNaN(GifHeight))
                _image.Height = GifHeight;
            else
                _image.ClearValue(FrameworkElement.HeightProperty);
        }

        private void ReloadGif()
        {
            // Property changes can arrive before the visual tree is ready, so the load is deferred
            // to the Loaded handler.
            if (!IsLoaded)
            {
                _pendingLoad = true;
                return;
            }

            _pendingLoad = false;
            // The timer is stopped first so that no tick renders from the buffers cleared below.
            Stop();

            _decoder = null;
            _convertedFrames = null;
            _framePixelBuffers = null;
            _frameDelays = null;
            _composedFrame = null;

            // The image is blanked at once, even if the new source then fails to load.
            if (_image != null)
                _image.Source = null;

            if (string.IsNullOrEmpty(SourcePath))
                return;

            // Background priority lets higher-priority dispatcher work, such as layout and
            // rendering, run before the decode.
            Dispatcher.BeginInvoke(
                new Action(LoadGif),
                System.Windows.Threading.DispatcherPriority.Background);
        }

        private void LoadGif()
        {
            try
            {
                // This stops the timer again and resets the counters in case playback was started
                // after ReloadGif queued this call.
                Stop();

                if (SourcePath.StartsWith("pack://", StringComparison.OrdinalIgnoreCase))
                {
                    var streamInfo = Application.GetResourceStream(new Uri(SourcePath));
                    if (streamInfo == null) return;

                    using var stream = streamInfo.Stream;
                    // OnLoad decodes all frames now, so the stream can be disposed when this block
                    // ends.
                    _decoder = new GifBitmapDecoder(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
                }
                else
                {
                    // A relative path resolves against the application base directory, so
                    // "Assets\pair.gif" is looked up under that directory.
                    string fullPath = System.IO.Path.IsPathRooted(SourcePath)
                                        ? SourcePath
                                        : System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, SourcePath);

                    // A missing file ends the load silently and nothing is shown.
                    if (!System.IO.File.Exists(fullPath)) return;

                    using var stream = new System.IO.FileStream(fullPath, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read);
                    _decoder = new GifBitmapDecoder(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
                }

                if (_decoder.Frames.Count == 0)
                    return;

                var firstFrame = _decoder.Frames[0];
                // The canvas takes the larger of the first frame and the GIF's logical screen in
                // each direction; an 80×60 first frame and a 100×50 logical screen give a 100×60
                // canvas.
                int canvasWidth = firstFrame.PixelWidth, canvasHeight = firstFrame.PixelHeight;
                if (_decoder.Metadata is BitmapMetadata gifMetadata)
                {
                    if (gifMetadata.ContainsQuery("/logscrdesc/Width"))
                        canvasWidth = Math.Max(canvasWidth, (ushort)gifMetadata.GetQuery("/logscrdesc/Width"));
                    if (gifMetadata.ContainsQuery("/logscrdesc/Height"))
                        canvasHeight = Math.Max(canvasHeight, (ushort)gifMetadata.GetQuery("/logscrdesc/Height"));
                }
                _composedFrame = new WriteableBitmap(canvasWidth, canvasHeight, 96, 96, PixelFormats.Pbgra32, null);
                _disposeRect = null;

                int stride = _composedFrame.PixelWidth * 4;
                // Zero bytes are fully transparent in Pbgra32, and the buffer spans the whole
                // canvas so any frame area fits; a 100×60 canvas gives a stride of 400 and 24000
                // bytes.
                _clearBuffer = new byte[stride * _composedFrame.PixelHeight];

                _frameDelays = ParseFrameDelays(_decoder);

                int frameCount = _decoder.Frames.Count;
                _convertedFrames = new FormatConvertedBitmap[frameCount];
                _framePixelBuffers = new byte[frameCount][];
                for (int i = 0; i < frameCount; i++)
                {
                    // Each frame is converted to Pbgra32 so RenderFrame can copy bytes straight
                    // into the canvas. Frames may be smaller than the canvas, so each buffer uses
                    // its own width for the stride.
                    var converted = new FormatConvertedBitmap(_decoder.Frames[i], PixelFormats.Pbgra32, null, 0);
                    converted.Freeze();
                    _convertedFrames[i] = converted;

                    int bufStride = converted.PixelWidth * 4;
                    var pixels = new byte[bufStride * converted.PixelHeight];
                    converted.CopyPixels(pixels, bufStride, 0);
                    _framePixelBuffers[i] = pixels;
                }

                _currentFrame = 0;
                _currentRepeat = 0;

                // Frame 0 is drawn right away so the first image appears before any tick.
                RenderFrame(0);

                // Assigned on every load; later frames write into the same bitmap, which is
                // already the source.
                if (_image != null)
                    _image.Source = _composedFrame;

                if (_timer == null)
                {
                    _timer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Background);
                    _timer.Tick += OnFrameTick;
                }

                // The first frame's delay, at least 10 ms, sets the time until the first tick.
                _timer.Interval = TimeSpan.FromMilliseconds(Math.Max(10, _frameDelays[0]));

                ApplyImageSize();

                // Start is queued at ApplicationIdle, so playback begins once pending UI work is
                // done.
                if (AutoStart)
                {
                    Dispatcher.BeginInvoke(
                        new Action(Start),
                        System.Windows.Threading.DispatcherPriority.ApplicationIdle);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Composites one frame onto the shared canvas at its GIF offset. It first clears any area
        /// left by a previous frame with disposal 2, then records this frame's area if it needs
        /// clearing next time.
        /// </summary>
        private void RenderFrame(int frameIndex)
        {
            var pixels = _framePixelBuffers![frameIndex];
            // A missing or empty buffer skips the frame and leaves the canvas as it was.
            if (pixels == null || pixels.Length == 0) return;

            if (_decoder == null || _composedFrame == null)
                return;

            var frameMetadata = _decoder.Frames[frameIndex].Metadata as BitmapMetadata;

            // Frames without offset metadata are placed at the canvas origin.
            int left = 0, top = 0;
            if (frameMetadata != null)
            {
                if (frameMetadata.ContainsQuery("/imgdesc/Left"))
                    left = (ushort)frameMetadata.GetQuery("/imgdesc/Left");
                if (frameMetadata.ContainsQuery("/imgdesc/Top"))
                    top = (ushort)frameMetadata.GetQuery("/imgdesc/Top");
            }

            // Only disposal value 2 clears the frame's own area, after it was shown and before the
            // next frame; otherwise the next frame is drawn over what is already there.
            bool disposeToBackground = frameMetadata != null && frameMetadata.ContainsQuery("/grctlext/Disposal") &&
                (byte)frameMetadata.GetQuery("/grctlext/Disposal") == 2;
            if (_disposeRect is Int32Rect area)
            {
                // Only the first area.Width×area.Height×4 bytes of the zero buffer are read, at
                // the area's own stride.
                _composedFrame.WritePixels(area, _clearBuffer!, area.Width * 4, 0);
                _disposeRect = null;
            }

            var converted = _convertedFrames![frameIndex];
            int frameStride = converted.PixelWidth * 4;
            var rect = new Int32Rect(left, top, converted.PixelWidth, converted.PixelHeight);

            // This starts from the canvas pixels under the frame's rectangle and copies in only
            // frame pixels whose alpha is non-zero, so transparent frame pixels keep what earlier
            // frames drew.
            var blended = new byte[pixels.Length];
            _composedFrame.CopyPixels(rect, blended, frameStride, 0);
            // Each pixel is 4 bytes B,G,R,A, so i+3 is alpha; a pixel with alpha 0 keeps the
            // canvas value and one with alpha 255 takes the frame's value.
            for (int i = 0; i + 3 < pixels.Length; i += 4)
            {
                if (pixels[i + 3] != 0)
                    Array.Copy(pixels, i, blended, i, 4);
            }

            _composedFrame.Lock();
            _composedFrame.WritePixels(rect, blended, frameStride, 0);
            _composedFrame.AddDirtyRect(rect);
            _composedFrame.Unlock();

            // For example, a 30×40 frame at (10,20) with disposal 2 has that area cleared at the
            // start of the next call.
            _disposeRect = disposeToBackground ? rect : null;
        }

        private int[] ParseFrameDelays(GifBitmapDecoder decoder)
        {
            int count = decoder.Frames.Count;
            var delays = new int[count];

            for (int i = 0; i < count; i++)
            {
                // This default is used when a frame has no delay or reading it throws.
                int delayMs = 100;
                try
                {
                    if (decoder.Frames[i].Metadata is BitmapMetadata metadata &&
                        metadata.ContainsQuery("/grctlext/Delay"))
                    {
                        ushort raw = (ushort)metadata.GetQuery("/grctlext/Delay");
                        // GIF delays are in hundredths of a second, so raw 5 gives 50 ms and raw 0
                        // is raised to 10 ms.
                        delayMs = Math.Max(10, raw * 10);
                    }
                }
                catch { }
                delays[i] = delayMs;
            }

            return delays;
        }

        private void OnFrameTick(object? sender, EventArgs e)
        {
            // Ticks that arrive after a reload cleared the decoder do nothing.
            if (_decoder == null || _decoder.Frames.Count == 0)
                return;

            _currentFrame++;
            // Wrapping past the last frame counts one finished pass. With 3 frames and RepeatCount
            // 2, the player shows 0,1,2,0,1,2 and stops at the second wrap, leaving frame 2 on
            // screen.
            if (_currentFrame >= _decoder.Frames.Count)
            {
                _currentRepeat++;

                if (RepeatCount > 0 && _currentRepeat >= RepeatCount)
                {
                    Stop();
                    return;
                }

                _currentFrame = 0;
            }

            RenderFrame(_currentFrame);

            // The next interval is the delay of the frame just drawn, falling back to 100 ms.
            int delay = (_frameDelays != null && _currentFrame < _frameDelays.Length)
                        ? _frameDelays[_currentFrame]
                        : 100;

            _timer!.Interval = TimeSpan.FromMilliseconds(Math.Max(10, delay));
        }

        /// <summary>
        /// This needs a completed load, since the timer must exist, and it does not redraw.
        /// </summary>
        public void Start()
        {
            if (_timer != null && !_timer.IsEnabled)
                _timer.Start();
        }

        /// <summary>
        /// Both counters are reset but the canvas is left as is, so a later Start draws frame 1
        /// over the last drawn frame.
        /// </summary>
        public void Stop()
        {
            if (_timer != null && _timer.IsEnabled)
                _timer.Stop();

            _currentFrame = 0;
            _currentRepeat = 0;
        }

        /// <summary>
        /// Drops the timer and all decoded data, and a later load creates a new timer.
        /// </summary>
        public void Dispose()
        {
            Stop();
            _timer = null;
            _decoder = null;
            _convertedFrames = null;
            _framePixelBuffers = null;
            _composedFrame = null;
        }

        /// <summary>
        /// Hiding stops playback and resets the counters; showing again restarts playback only when
        /// AutoStart is true.
        /// </summary>
        private void OnIsVisibleChanged(object? sender, DependencyPropertyChangedEventArgs e)
        {
            if ((bool)e.NewValue)
            {
                if (AutoStart)
                    Start();
            }
            else
            {
                Stop();
            }
        }

        /// <summary>
        /// Holds one Pbgra32 byte array per frame, each sized to its own frame and indexed like
        /// _convertedFrames.
        /// </summary>
        private byte[][]? _framePixelBuffers;
    }

    /// <summary>
    /// Presents the player to UI Automation as an Image named by its AutomationProperties.Name or,
    /// failing that, by the source file name.
    /// </summary>
    public class LowMemoryGifPlayerAutomationPeer : System.Windows.Automation.Peers.FrameworkElementAutomationPeer
    {
        public LowMemoryGifPlayerAutomationPeer(LowMemoryGifPlayer owner) : base(owner) { }

        protected override string GetClassNameCore() => "LowMemoryGifPlayer";

        protected override System.Windows.Automation.Peers.AutomationControlType GetAutomationControlTypeCore()
            => System.Windows.Automation.Peers.AutomationControlType.Image;

        protected override string GetNameCore()
        {
            var owner = (LowMemoryGifPlayer)Owner;
            var name = System.Windows.Automation.AutomationProperties.GetName(owner);
            if (string.IsNullOrEmpty(name))
                name = System.IO.Path.GetFileNameWithoutExtension(owner.SourcePath) ?? "";
            return name;
        }
    }
}
