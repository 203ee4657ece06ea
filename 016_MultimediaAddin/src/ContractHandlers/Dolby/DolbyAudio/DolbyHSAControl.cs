/*
 * Wraps a DolbyHSAClient behind one shared instance and keeps it usable after the client's wait
 * ends. The constructor starts a background monitor waiting on m_hCrash, initializes the client
 * and, on success, registers a native callback and starts a thread blocked in WaitForCallBack.
 * When that wait returns, support is cleared, the client is dropped and m_hCrash is set; the
 * monitor then pauses three seconds and re-initializes. Every getter and setter except
 * GetVersionNumber checks bHSASupported first, returning -1 or false, or doing nothing, when
 * support is off or a call throws.
 */
using System;
using System.Threading;
using System.Runtime.InteropServices;
using DolbyHSASupport;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.LogUtil;

namespace MultimediaAddin.ContractHandlers.Dolby.DolbyAudio
{
    class DolbyHSAControl
    {
        DolbyHSASupport.DolbyHSAClient _client;
        
        /// <summary>
        /// Written by the constructor, RestructDolbyObj and WaitForCallback on different threads.
        /// Every wrapper call reads it as the gate for using _client.
        /// </summary>
        bool bHSASupported;

        /// <summary>
        /// Held in a field so the delegate stays reachable while native code holds the pointer from
        /// GetFunctionPointerForDelegate.
        /// </summary>
        CallbackDelegate callbackDelegate;
        IntPtr callbackDelegatePointer;
        GCHandle gchcallbackDelegate;

        /// <summary>
        /// Raised with the native callback's type and value, on whichever thread delivered the
        /// callback.
        /// </summary>
        public event CallbackHandler handler;

        public EventWaitHandle m_hNotify = null;
        /// <summary>
        /// AutoReset: each Set releases one WaitAny in WaitToReset and then clears itself, so each
        /// signal starts one restart cycle.
        /// </summary>
        public EventWaitHandle m_hCrash = null;
        delegate void CallbackDelegate(int type, int value);

        public void RaiseHandler(int type, int value)
        {
            if (handler != null)
            {
                handler(type, value);
            }
        }

        public static DolbyHSAControl Instance
        {
            get
            {
                lock (SynObject)
                {
                    return _instance ?? (_instance = new DolbyHSAControl());
                }
            }

        }

        /// <summary>
        /// The monitor starts before Initialize, so it is already waiting when a later loss is
        /// signalled. If the first Initialize returns nonzero, bHSASupported stays false and
        /// nothing sets m_hCrash, so no retry is scheduled; exceptions are ignored the same way.
        /// </summary>
        private DolbyHSAControl()
        {
            try
            {
                m_hCrash = new EventWaitHandle(false, EventResetMode.AutoReset);
                System.Threading.Thread thMonitor = new System.Threading.Thread(WaitToReset);
                thMonitor.IsBackground = true;
                thMonitor.Start();
                _client = new DolbyHSAClient();

                if (_client.Initialize() == 0)
                {
                    bHSASupported = true;

                    RegisterCallback();

                    // start the thread which monitor the callback function.
                    System.Threading.Thread thwait = new System.Threading.Thread(WaitForCallback);
                    thwait.IsBackground = true;
                    thwait.Start();
                }
            }
            catch
            {

            }
        }

        void RestructDolbyObj()
        {
            try
            {
                // _client is null after WaitForCallback drops it, so a fresh client is created
                // here; an existing client is reused.
                if(_client == null)
                    _client = new DolbyHSAClient();

                // Two attempts, one second apart. If both fail, bHSASupported stays false and the
                // crash event is set again, so the monitor retries after its pause.
                int RestructTime = 2;
                while (RestructTime > 0)
                {
                    LogUtil.Logger.Info("RestructDolbyObj");
                    if (_client.Initialize() == 0)
                    {
                        LogUtil.Logger.Info("Restruct Success");
                        bHSASupported = true;

                        RegisterCallback();

                        // start the thread which monitor the callback function.
                        System.Threading.Thread thwait = new System.Threading.Thread(WaitForCallback);
                        thwait.IsBackground = true;
                        thwait.Start();
                        break;
                    }
                    RestructTime--;
                    Thread.Sleep(1000);
                }
            }
            catch
            {

            }
            // Also reached when an exception ends the attempts, so that case is retried as well.
            if (!bHSASupported)
                m_hCrash.Set();
        }

        /// <summary>
        /// The delegate and its pointer are stored in fields before the pointer is handed to the
        /// client.
        /// </summary>
        void RegisterCallback()
        {
            callbackDelegate = new CallbackDelegate(TheCallback);
            callbackDelegatePointer = Marshal.GetFunctionPointerForDelegate(callbackDelegate);
            gchcallbackDelegate = GCHandle.Alloc(callbackDelegatePointer);
            GC.Collect();
            _client.CallbackRegister(callbackDelegatePointer);
        }

        void TheCallback(int type, int value)
        {
            LogUtil.Logger.Info("Recieve Dolby Callback，type " + type.ToString() + " value: " + value.ToString());

            if (handler != null)
            {
                handler(type, value);
            }
        }

        /// <summary>
        /// Runs on its own background thread. Any return from WaitForCallBack, whatever its value,
        /// is treated as loss of the client.
        /// </summary>
        void WaitForCallback()
        {
            long value = _client.WaitForCallBack();
            LogUtil.Logger.Error("WaitCallback returns: " + value.ToString());
            bHSASupported = false;
            _client = null;
            m_hCrash.Set();
        }

        /// <summary>
        /// A background loop that runs for the life of the process. With a single handle, WaitAny
        /// returns 0 on each signal, and the three-second pause comes before each rebuild.
        /// </summary>
        void WaitToReset()
        {
            if (m_hCrash != null)
            {
                WaitHandle[] Handles = new WaitHandle[] { m_hCrash };
                while (true)
                {
                    int CrashIndex = WaitHandle.WaitAny(Handles);
                    if (CrashIndex == 0)
                    {
                        Thread.Sleep(3000);
                        RestructDolbyObj();
                    }
                }
            }
        }

        public bool IsDolbyHSASupport()
        {
            return bHSASupported;
        }

        public string GetVersionNumber()
        {
            int ver, rev, spr, eng;
            ver = rev = spr = eng = 0;

            _client.GetVersionNumber(ref ver, ref rev, ref spr, ref eng);

            return $"{ver}.{rev}.{spr}.{eng}";
        }

        /// <summary>
        /// Returns 1 or 0 from the client, or -1 when support is off or the call throws.
        /// </summary>
        public int GetDolbyEnabled()
        {
            int dolbyState = -1;
            try
            {
                if (bHSASupported)
                    dolbyState = _client.GetDolbyEnabled() ? 1 : 0;
            }
            catch(Exception ex)
            {
                dolbyState = -1;
                LogUtil.Logger.Error("GetDolbyEnabled: " + ex.Message);
            }
            return dolbyState;
        }

        public void SetDolbyEnabled(bool enabled)
        {
            try
            {
                if (bHSASupported)
                    _client.SetDolbyEnabled(enabled);
            }
            catch(Exception ex)
            {
                LogUtil.Logger.Error("SetDolbyEnabled:" + ex.Message);
            }
        }

        /// <summary>
        /// -1 means support is off or the call failed; otherwise the value is the client's profile
        /// number.
        /// </summary>
        public int GetActiveProfile()
        {
            int dp = -1;
            try
            {
                if (bHSASupported)
                    dp = _client.GetActiveProfile();
            }
            catch
            {
                dp =  -1;
            }
            return dp;
        }

        public void SetActiveProfile(int value)
        {
            try
            {
                if (bHSASupported)
                    _client.SetActiveProfile(value);
            }
            catch
            {

            }
        }

        public bool GetCSDEnabled()
        {
            bool b = false;
            try
            {
                if (bHSASupported)
                    b = _client.GetCSDEnabled();
            }
            catch
            {
                
            }
            return b;
        }

        public void SetCSDEnabled(bool value)
        {
            try
            {
                if (bHSASupported)
                    _client.SetCSDEnabled(value);
            }
            catch
            {

            }
        }

        public bool GetECourseSupported()
        {
            bool b = false;
            try
            {
                if (bHSASupported)
                    b = _client.GetECourseSupported();
            }
            catch
            {

            }
            return b;
        }

        /// <summary>
        /// Also false when support is off. DolbyControl.GetCapability uses this value to decide
        /// whether Dynamic is listed.
        /// </summary>
        public bool GetSKU()
        {
            bool b = false;
            try
            {
                if (bHSASupported)
                    b = _client.GetSKU();
            }
            catch
            {

            }
            return b;
        }

        #region Local parameter
        private static DolbyHSAControl _instance = null;
        private static readonly object SynObject = new object();
        #endregion
    }
}
