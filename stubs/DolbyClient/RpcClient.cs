// Stand-in for the vendor's Dolby HSA RPC client (the Dolby audio service is absent here). The enabled state and the
// active profile are kept in a device-state file (DOLBY_CLIENT_STATE, else dolby-client.txt under the temp folder,
// "enabled,profile"); each change is reported to the callback given to Initialize as (type, value): 1 = enabled, 2 = profile.
using System;
using System.IO;
using System.Threading;

namespace DolbyClient
{
    public delegate void DolbyEffectChangeEvent(long type, long value);

    public class RpcClient
    {
        public delegate void DolbyIntermediateResponseHandler(long type, long value);

        private static readonly string StateFile = Environment.GetEnvironmentVariable("DOLBY_CLIENT_STATE")
                                                   ?? Path.Combine(Path.GetTempPath(), "dolby-client.txt");
        private readonly AutoResetEvent _changed = new AutoResetEvent(false);
        private DolbyIntermediateResponseHandler _callback;
        private long _lastType, _lastValue;

        public int Initialize(DolbyIntermediateResponseHandler callback)
        {
            _callback = callback;
            if (!File.Exists(StateFile))
            {
                File.WriteAllText(StateFile, "1,0");
            }
            return 0;
        }

        public bool GetSKU()
        {
            return true;
        }

        public bool GetDolbyEnabled()
        {
            return Read()[0] != 0;
        }

        public bool SetDolbyEnabled(bool enabled)
        {
            return Write(1, enabled ? 1 : 0);
        }

        public int GetActiveProfile()
        {
            return Read()[1];
        }

        public bool SetActiveProfile(int profile)
        {
            return Write(2, profile);
        }

        /// <summary>Blocks until the next change, then hands it to the callback; returns when no callback is set.</summary>
        public void WaitForCallBack()
        {
            while (_callback != null)
            {
                _changed.WaitOne();
                _callback?.Invoke(_lastType, _lastValue);
            }
        }

        private static int[] Read()
        {
            var parts = File.ReadAllText(StateFile).Split(',');
            return new[] { int.Parse(parts[0]), int.Parse(parts[1]) };
        }

        private bool Write(long type, int value)
        {
            var state = Read();
            state[type - 1] = value;
            File.WriteAllText(StateFile, state[0] + "," + state[1]);
            _lastType = type;
            _lastValue = value;
            _changed.Set();
            return true;
        }
    }
}
