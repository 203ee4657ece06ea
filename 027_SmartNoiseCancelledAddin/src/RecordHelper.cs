/*
 * Records from the default capture device into a WAV file with NAudio and plays that file back.
 * The constructor deletes any old file at the save path. BeginRecord replaces any previous capture
 * and writer, chooses a wave format by vendor, and streams buffers into the file. StopRecord
 * blocks until the RecordingStopped handler has flushed and disposed the writer, so the file is
 * complete when it returns. PlayWave must run before PlayWaveFromPosition, which reuses its reader
 * and output, and StopPlayWave releases both.
 */
using Evritra.VantageService.Utilities;
using NAudio.Wave;
using System;
using System.Threading;
using System.Timers;
using Timer = System.Threading.Timer;
using Path = System.IO.Path;
using File = System.IO.File;
using NAudio.CoreAudioApi;

namespace SmartNoiseCancelledAddin
{
    public class RecordHelper
    {
        public enum Vendor : int
        {
            Elevoc = 1,
            Forte = 2,
            AISpeech = 3
        }
        private WaveInEvent _capture;
        private WaveFileWriter _writer;
        private WaveFileReader _reader;
        private WaveOut _waveOut;
        private string _savefilepath;
        private ManualResetEvent _manualResetEvent = new ManualResetEvent(false);
        private bool _paused;
        private Vendor _vendor;
        public bool MicrophoneMute { get; private set; }

        public RecordHelper(int vendorId, string savefilepath)
        {
            // The int is cast without a range check. An id outside 1 to 3 is kept as an unnamed
            // Vendor value and takes the 48 kHz branch in BeginRecord.
            _vendor = (Vendor)vendorId;
            _savefilepath = savefilepath;
            InitializeCapture();
            GetMicrophoneMuteStatus();
        }

        public void BeginRecord()
        {
            MicrophoneMute = true;
            if (_capture != null)
            {
                // The handlers reach the capture and writer through fields. Detaching them first
                // stops a late event from the old capture from disposing the new capture and
                // writer created below.
                _capture.DataAvailable -= RecordAudio_DataAvailable;
                _capture.RecordingStopped -= Capture_RecordingStopped;
            }
            _capture?.Dispose();
            _writer?.Dispose();
            _writer = null;
            _capture = new WaveInEvent();
            // The vendor with enum value 3 records 16 kHz mono 16-bit PCM, which is 32,000 bytes
            // per second. Any other value records 48 kHz stereo 32-bit float, which is 8 bytes per
            // frame or 384,000 bytes per second.
            if (_vendor == Vendor.AISpeech)
            {
                _capture.WaveFormat = new WaveFormat(16000, 1);
            }
            else
            {
                _capture.WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(48000, 2);
            }

            // Runs before the writer opens the same path. If deletion fails, the error is only
            // logged and WaveFileWriter then opens the path itself.
            DeleteRecordFile();
            _writer = new WaveFileWriter(_savefilepath, _capture.WaveFormat);
            _capture.DataAvailable += RecordAudio_DataAvailable;
            _capture.RecordingStopped += Capture_RecordingStopped;
            _capture.StartRecording();
            LogUtil.Logger.Error("Aispeech Start Recording, save path:" + _savefilepath);
        }

        /// <summary>
        /// The device keeps capturing while paused, and DataAvailable drops the incoming buffers.
        /// Paused time is therefore absent from the file rather than stored as silence.
        /// </summary>
        public void PauseRecord()
        {
            _paused = true;
        }

        public void RestoreRecord()
        {
            _paused = false;
        }

        public void StopRecord()
        {
            try
            {
                // The event is reset before stopping so that only this stop's handler can release
                // the wait. The wait is skipped when no capture exists, because then no handler
                // would ever signal it. Any exception here is swallowed.
                _manualResetEvent.Reset();
                _capture?.StopRecording();
                if (_capture != null)
                {
                    _manualResetEvent.WaitOne();
                }
            }
            catch
            { }
        }

        /// <summary>
        /// Reads the mute flag of the default capture endpoint for the multimedia role, then
        /// disposes both COM wrappers before returning.
        /// </summary>
        public bool GetMicrophoneMuteStatus()
        {
            MMDeviceEnumerator deviceEnumerator = new MMDeviceEnumerator();
            MMDevice microphoneDevice = deviceEnumerator.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Multimedia);

            bool microphoneMute = microphoneDevice.AudioEndpointVolume.Mute;

            microphoneDevice.Dispose();
            deviceEnumerator.Dispose();

            return microphoneMute;
        }

        public int PlayWave()
        {
            _reader?.Dispose();
            _waveOut?.Dispose();
            _reader = new WaveFileReader(_savefilepath);
            _reader.CurrentTime = new TimeSpan(0, 0, 0, 0, 0);
            _waveOut = new WaveOut();
            _waveOut.Init(_reader);
            _waveOut.Play();
            // Convert.ToInt32 rounds half to even, so a 2.5 s file reports 2 and a 3.5 s file
            // reports 4.
            return Convert.ToInt32(_reader.TotalTime.TotalSeconds);
        }

        /// <summary>
        /// Requires a prior PlayWave, since _waveOut and _reader are used without null checks.
        /// Seeking to whole seconds and re-initialising the output restarts playback at that
        /// offset.
        /// </summary>
        public void PlayWaveFromPosition(int seconds)
        {
            _waveOut.Stop();
            _reader.CurrentTime = new TimeSpan(0, 0, seconds);
            _waveOut.Init(_reader);
            _waveOut.Play();
        }

        public void StopPlayWave()
        {
            _waveOut?.Stop();
            _waveOut?.Dispose();
            _waveOut = null;
            _reader?.Dispose();
            _reader = null;
        }

        private void InitializeCapture()
        {
            DeleteRecordFile();
        }

        private void RecordAudio_DataAvailable(object sender, WaveInEventArgs e)
        {
            if (!_paused)
            {
                _writer?.Write(e.Buffer, 0, e.BytesRecorded);
            }
        }

        /// <summary>
        /// Disposing the writer after Flush finalises the WAV header. Only then is StopRecord's
        /// wait released, so callers see a finished file.
        /// </summary>
        private void Capture_RecordingStopped(object sender, StoppedEventArgs e)
        {
            try
            {
                _capture?.Dispose();
                _capture = null;
                _writer?.Flush();
                _writer?.Dispose();
                _writer = null;
                _manualResetEvent.Set();
            }
            catch(Exception ex)
            {
                LogUtil.Logger.Error(ex.ToString());
            }
        }

        /// <summary>
        /// A missing file is not an error. A failed delete is logged, and the path is left as it
        /// was.
        /// </summary>
        private void DeleteRecordFile()
        {
            if (File.Exists(this._savefilepath))
            {
                try
                {
                    File.Delete(this._savefilepath);
                }
                catch (Exception ex)
                {
                    LogUtil.Logger.Error(ex.ToString());
                }

            }
        }
    }
}
