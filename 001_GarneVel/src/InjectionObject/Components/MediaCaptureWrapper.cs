/*
 * Exposes a Windows MediaCapture object to script through COM. Callers initialise it from a JSON
 * settings string, then read or change audio and video stream properties and query camera
 * controls. The asynchronous methods return at once and do their work on the thread pool. They
 * report the outcome through the callback objects passed in, not through a return value. The _init
 * flag gates both device controller properties, so queries return null or a failed result until
 * initialisation succeeds, and again after Close. Capture failures and camera stream state changes
 * are forwarded as named events through DispatchEvent.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using GarneVel.InjectionObject.Components.Shared;
using GarneVel.Utilities.COM;
using Windows.Foundation;
using Windows.Media.Capture;
using Windows.Media.MediaProperties;
using Evritra.VantageService.Utilities.SerializeUtil;
using Evritra.VantageService.Utilities.LogUtil;
using Newtonsoft.Json;

namespace GarneVel.InjectionObject.Components
{
    [System.Runtime.InteropServices.ComVisible(true)]
    [System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.None)]
    public sealed class MediaCaptureWrapper : EventListener
    {
        /// <summary>
        /// Created with the wrapper so the constructor can attach event handlers before
        /// initialisation; Close disposes it and then sets it to null.
        /// </summary>
        private MediaCapture _mediaCapture = new MediaCapture();
        /// <summary>
        /// Set only after InitializeAsync completes without throwing, and cleared by Close; while
        /// it is false, both controller properties return null.
        /// </summary>
        private bool _init;
        public Windows.Media.Devices.AudioDeviceController AudioDeviceController
        {
            get { return _init ? _mediaCapture.AudioDeviceController : null; }
        }
        public Windows.Media.Devices.VideoDeviceController VideoDeviceController
        {
            get { return _init ? _mediaCapture.VideoDeviceController : null; }
        }

        internal MediaCaptureWrapper()
        {
            // Handlers attached here are detached in Close before disposal, so these events stop
            // reaching DispatchEvent once the wrapper is closed.
            _mediaCapture.Failed += MediaCapture_Failed;
            _mediaCapture.CameraStreamStateChanged += MediaCapture_CameraStreamStateChanged;
        }

        /// <summary>
        /// Returns immediately; the background body deserialises the settings JSON, initialises
        /// capture and then invokes callback with a single null argument. Any exception from
        /// parsing or initialisation is caught and sent to exceptionCallback as JSON with message
        /// and hresult, so nothing is thrown to the caller.
        /// </summary>
        public void InitializeAsync(string settingStr, object callback, object exceptionCallback)
        {
            Task.Run(async () =>
            {
                try
                {
                    LogUtil.Logger.Trace("InitializeAsync start: " + settingStr);
                    var setting = JsonConvert.DeserializeObject<MediaCaptureInitializationSettings>(settingStr);
                    await _mediaCapture.InitializeAsync(setting);
                    // Set before the success callback runs, so script reacting to that callback
                    // already sees non-null device controllers.
                    _init = true;
                    COMHelper.InvokeJsCallBack(callback, new object[] { null });
                    LogUtil.Logger.Trace("InitializeAsync finish: " + settingStr);
                }
                catch (Exception e)
                {
                    COMHelper.InvokeJsCallBack(exceptionCallback, new { message = e.Message, hresult = e.HResult }.ToJson());
                    LogUtil.Logger.Trace("InitializeAsync Error: " + settingStr + ", \n" + e.Message);
                }
            });
        }

        public void SetEncodingPropertiesAsync(int mediaStreamType, string mediaEncodingProperties, string propertySet, object callback, object exceptionCallback)
        {
            Task.Run(() =>
            {
                COMHelper.InvokeJsCallBack(exceptionCallback, "API not support");
            });
        }

        public void SetVideoStreamPropertiesAsync(int mediaStreamType, string mediaEncodingProperties, object callback)
        {
            Task.Run(async () =>
            {
                try
                {
                    // Takes the first entry the controller lists for the stream type; if the list
                    // is empty or the wrapper is not initialised, the exception is only logged and
                    // callback is not invoked.
                    var videoEncodingProperties = VideoDeviceController
                        .GetAvailableMediaStreamProperties((MediaStreamType)mediaStreamType).First();
                    await VideoDeviceController.SetMediaStreamPropertiesAsync((MediaStreamType)mediaStreamType, videoEncodingProperties);
                    COMHelper.InvokeJsCallBack(callback, null);
                }
                catch (Exception e)
                {
                    LogUtil.Logger.Error(e.Message);
                }
            });
        }

        public string GetAvailableVideoStreamProperties(int mediaStreamType)
        {
            // The null-conditional stops before ToJson, so an uninitialised wrapper returns null
            // rather than an empty JSON list.
            return VideoDeviceController?.GetAvailableMediaStreamProperties((MediaStreamType)mediaStreamType).ToJson();
        }

        public string GetVideoStreamProperties(int mediaStreamType)
        {
            return VideoDeviceController?.GetMediaStreamProperties((MediaStreamType)mediaStreamType).ToJson();
        }
        public void SetAudioStreamPropertiesAsync(int mediaStreamType, string encodingProperties, object callback)
        {
            Task.Run(async () =>
            {
                try
                {
                    // The JSON is read as audio encoding properties. On any failure, including a
                    // null controller before initialisation, the error is only logged and callback
                    // is never called.
                    var setting = JsonConvert.DeserializeObject<AudioEncodingProperties>(encodingProperties);
                    await AudioDeviceController.SetMediaStreamPropertiesAsync((MediaStreamType)mediaStreamType, setting);
                    COMHelper.InvokeJsCallBack(callback, null);
                }
                catch (Exception e)
                {
                    LogUtil.Logger.Error(e.Message);
                }
            });
        }

        public string GetAvailableAudioStreamProperties(int mediaStreamType)
        {
            // Returns null before initialisation, for the same reason as the video query.
            return AudioDeviceController?.GetAvailableMediaStreamProperties((MediaStreamType)mediaStreamType).ToJson();
        }

        public string GetAudioStreamProperties(int mediaStreamType)
        {
            return AudioDeviceController?.GetMediaStreamProperties((MediaStreamType)mediaStreamType).ToJson();
        }

        /// <summary>
        /// Maps a property name to the matching video control and reports its current value as JSON
        /// with ok and value fields. Matching is case-sensitive: "Brightness" or "zoom" falls
        /// through the switch, giving ok false and value 0, as does an uninitialised wrapper.
        /// </summary>
        public string TryGetVideoValue(string propertyType)
        {
            var success = false;
            var value = 0d;
            if (VideoDeviceController != null)
            {
                switch (propertyType)
                {
                    case "brightness":
                        success = VideoDeviceController.Brightness.TryGetValue(out value);
                        break;
                    case "contrast":
                        success = VideoDeviceController.Contrast.TryGetValue(out value);
                        break;
                    case "focus":
                        success = VideoDeviceController.Focus.TryGetValue(out value);
                        break;
                    case "exposure":
                        success = VideoDeviceController.Exposure.TryGetValue(out value);
                        break;
                }
            }

            return new { ok = success, value }.ToJson();
        }

        /// <summary>
        /// Uses the same name lookup as TryGetVideoValue but reads whether the control is in
        /// automatic mode; unmatched names leave both ok and value false.
        /// </summary>
        public string TryGetVideoAuto(string propertyType)
        {
            var success = false;
            var value = false;
            if (VideoDeviceController != null)
            {
                switch (propertyType)
                {
                    case "brightness":
                        success = VideoDeviceController.Brightness.TryGetAuto(out value);
                        break;
                    case "contrast":
                        success = VideoDeviceController.Contrast.TryGetAuto(out value);
                        break;
                    case "focus":
                        success = VideoDeviceController.Focus.TryGetAuto(out value);
                        break;
                    case "exposure":
                        success = VideoDeviceController.Exposure.TryGetAuto(out value);
                        break;
                }
            }
            return new { ok = success, value }.ToJson();
        }

        /// <summary>
        /// Handlers are detached before Dispose, and _init is cleared so both controller properties
        /// read as null afterwards.
        /// </summary>
        public void Close()
        {
            _mediaCapture.Failed -= MediaCapture_Failed;
            _mediaCapture.CameraStreamStateChanged -= MediaCapture_CameraStreamStateChanged;

            _mediaCapture.Dispose();
            _init = false;
            _mediaCapture = null;
        }

        private void MediaCapture_Failed(MediaCapture sender, MediaCaptureFailedEventArgs arg)
        {
            // Only the message and error code are forwarded, serialised to JSON, not the event
            // args object itself.
            DispatchEvent("Failed", new { message = arg.Message, code = arg.Code }.ToJson());
        }

        private void MediaCapture_CameraStreamStateChanged(MediaCapture sender, object args)
        {
            // The args object is passed through unchanged, unlike Failed, which serialises its
            // payload.
            DispatchEvent("CameraStreamStateChanged", args);
        }
    }
}
