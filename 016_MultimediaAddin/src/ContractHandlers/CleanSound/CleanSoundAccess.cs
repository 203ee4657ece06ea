/*
 * Offers one lazily created shared instance whose methods pass each request and its progress
 * callback straight to CleanSoundAPIControl.Instance and return that Response unchanged. Building
 * the instance touches CleanSoundAPIControl.Instance once and logs the outcome. A failure there is
 * logged and swallowed, so the wrapper still exists, and later calls reach
 * CleanSoundAPIControl.Instance again with no catch here.
 */
using System;
using Evritra.VantageService.Utilities.Contract;

namespace MultimediaAddin.ContractHandlers.CleanSound
{
    public class CleanSoundAccess
    {
        /// <summary>
        /// Lazy&lt;T&gt; with a factory and no mode argument is thread-safe, so the private
        /// constructor runs once, on the first read of Instance or GetInstance, and both return the
        /// same object.
        /// </summary>
        private static readonly Lazy<CleanSoundAccess> _instance = new Lazy<CleanSoundAccess>(() => new CleanSoundAccess());

        public static CleanSoundAccess Instance => _instance.Value;

        public static CleanSoundAccess GetInstance() => _instance.Value;

        private CleanSoundAccess()
        {
            try
            {
                var _ = CleanSoundAPIControl.Instance;
                Evritra.VantageService.Utilities.LogUtil.Logger.Info("CleanSoundAccess: initialized");
            }
            catch (System.Exception e)
            {
                Evritra.VantageService.Utilities.LogUtil.Logger.Error($"CleanSoundAccess: init failed: {e.Message}");
            }
        }

        public Response GetCapability(string payload, Action<Response> reportProgress)
            => CleanSoundAPIControl.Instance.GetCapability(payload, reportProgress);

        public Response GetAudioProfileState(string payload, Action<Response> reportProgress)
            => CleanSoundAPIControl.Instance.GetAudioProfileState(payload, reportProgress);

        public Response GetAudioProfileStateChange(string payload, Action<Response> reportProgress)
            => CleanSoundAPIControl.Instance.GetAudioProfileStateChange(payload, reportProgress);

        public Response SetAudioProfileState(string payload, Action<Response> reportProgress)
            => CleanSoundAPIControl.Instance.SetAudioProfileState(payload, reportProgress);

        public Response GetCleanSoundConnection(string payload, Action<Response> reportProgress)
            => CleanSoundAPIControl.Instance.GetCleanSoundConnection(payload, reportProgress);

        public Response ResetAudioProfile(string payload, Action<Response> reportProgress)
            => CleanSoundAPIControl.Instance.ResetAudioProfile(payload, reportProgress);

        /// <summary>
        /// Uninstall handling maps to restoring the default mode, and nothing is returned.
        /// </summary>
        public void AppUninstall()
            => CleanSoundAPIControl.Instance.RestoreDefaultMode();

        public void SetCleanSoundConnectionFlag(bool isExitUwp) =>
            CleanSoundAPIControl.Instance.SetConnectionFlag(isExitUwp);
    }
}
