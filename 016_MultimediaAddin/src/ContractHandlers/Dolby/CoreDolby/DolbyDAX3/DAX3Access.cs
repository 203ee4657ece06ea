/*
 * Gives the DAX3 Dolby interfaces the same singleton, int-code and rebuild-on-failure handling as
 * the DAX2 wrapper: -1 for unavailable or failed, 0 for success or off, and 1 for on.
 * CallBackEvent writes each new active profile to the current user's registry. For profile and
 * enable changes it starts a thread that sets m_hNotify after 100 ms unless a later event
 * superseded it. Getters and setters rebuild the interface through RestructObj when it is null,
 * and on exceptions drop and rebuild it without logging.
 */
using System;
using System.Threading;
using DAX;
using Evritra.VantageService.Utilities;
using Microsoft.Win32;
namespace MultimediaAddin.ContractHandlers.Dolby.CoreDolby.DolbyDAX3
{
    /// <summary>
    /// Registered with the driver's event container at construction; apart from profile and enable
    /// changes every handler is empty, OnAPIStatusChanged included.
    /// </summary>
    class CallBackEvent : IDAXEvent
    {
        public void OnDolbyEnableChanged(bool newValue)
        {
            LogUtil.Logger.Info("Receive DolbyEnabledChange " + newValue.ToString());
            // Each event raises signNum and passes the new value to its thread, so a burst ends in
            // a single Set: with events numbered 3 and 4 arriving within 100 ms, only the thread
            // holding 4 finds it still current.
            if (DAX3Access.Instance.m_hNotify != null)
            {
                Thread t = new Thread(new ParameterizedThreadStart(DAX3Access.Instance.DolbyChange));
                int SignNum = ++DAX3Access.Instance.signNum;
                t.Start(SignNum);
            }
        }

        public void OnActiveProfileChanged(int newValue)
        {
            LogUtil.Logger.Info("Receive DolbyProfileChange: " + newValue.ToString());
            try
            {
                // The key must already exist, since OpenSubKey returns null for a missing key and
                // nothing is then written; errors are swallowed so the notify step still runs.
                RegistryKey rootKey = Registry.CurrentUser.OpenSubKey(@"Software\Evritra\VantageService\AddinData\MultimediaAddin\Dolby", true);
                if (rootKey != null)
                {
                    rootKey.SetValue("ActiveProfile", newValue);
                    rootKey.Close();
                }
            }
            catch
            {
            }
            if (DAX3Access.Instance.m_hNotify != null)
            {
                Thread t = new Thread(new ParameterizedThreadStart(DAX3Access.Instance.DolbyChange));
                int SignNum = ++DAX3Access.Instance.signNum;
                t.Start(SignNum);
            }
        }

        public void OnSurroundVirtualizerEnableChanged(int newValue)
        {
        }

        public void OnDialogEnhancerEnableChanged(int newValue)
        {
        }

        public void OnVolumeLevelerEnableChanged(int newValue)
        {
        }

        public void OnBassEnhancerEnableChanged(int newValue)
        {
        }

        public void OnGEQLevelsChanged(int[] newValue)
        {
        }

        public void OnActiveEndpointChanged(int endpointIndex, bool add)
        {
        }

        public void OnDefaultEndpointChanged(int endpointIndex)
        {
        }

        public void OnDeviceModeChanged(int newValue)
        {
        }        

        public void OnAPIStatusChanged(int newValue)
        {
        }
    }

    public sealed class DAX3Access
    {
        /// <summary>
        /// Sequence counter of change events; DolbyChange compares against it to keep only the
        /// newest.
        /// </summary>
        public int signNum = 0;
        private static DAX3Access _instance = null;
        static readonly object SynObject = new object();
        /// <summary>
        /// Set to 0 after a successful construction or rebuild and -1 otherwise; while it is -1
        /// most public methods return -1 at once.
        /// </summary>
        private int IsAvailable = -1;
        private int MediaIntelligenceEnabled = -1;

        /// <summary>
        /// Two DAX3API objects are created, one for calls and one for callback registration, and
        /// Dolby_Event holds the callback so it stays referenced.
        /// </summary>
        private IDAXManager Dolby_API;
        private IDAXAdvanced Dolby_EventContainer;
        private IDAXEvent Dolby_Event;
        /// <summary>
        /// Nothing in this class assigns it; change events skip the notify thread while it is null.
        /// </summary>
        public EventWaitHandle m_hNotify = null;       

        public static DAX3Access Instance
        {
            get
            {
                // Locks so that concurrent first reads create one instance; the constructor
                // catches its own errors, so a missing driver still yields an instance with
                // IsAvailable at -1.
                lock (SynObject)
                {
                    if (_instance == null)
                    {
                        _instance = new DAX3Access();
                    }
                    return _instance;

                }
            }
        }

        /// <summary>
        /// Runs on a per-event thread with that event's sequence number; after sleeping 100 ms it
        /// sets m_hNotify only if signNum has not moved on. Exceptions are logged, not rethrown.
        /// </summary>
        public void DolbyChange(object num)
        {
            try
            {
                int SignNumTmp = (int)num;
                Thread.Sleep(100);
                if (SignNumTmp == signNum)
                {
                    Instance.m_hNotify.Set();
                    LogUtil.Logger.Info("Notify Set");
                }
            }
            catch (System.Exception e)
            {
                LogUtil.Logger.Error("DolbyChange: " + e.Message);
            }
        }

        /// <summary>
        /// Objects are created, the callback is registered, then Initialize runs with a fixed
        /// identifier string; IsAvailable becomes 0 only after all of these return.
        /// </summary>
        private DAX3Access()
        {
            try
            {
                DAX3API objAPI = new DAX3API();
                Dolby_API = (IDAXManager)objAPI;
                DAX3API objConAPI = new DAX3API();
                Dolby_EventContainer = (IDAXAdvanced)objConAPI;

                Dolby_Event = new CallBackEvent();
                Dolby_EventContainer.RegisterCallback(Dolby_Event);
                Dolby_API.Initialize("{3E9E420C-B11C-4092-9BE2-CAF6BAD7DBD5}");
            }
            catch
            {
                IsAvailable = -1;
                return;
            }
            IsAvailable = 0;
        }

        private void RestructObj()
        {
            try
            {
                DAX3API objAPI = new DAX3API();
                Dolby_API = (IDAXManager)objAPI;
                DAX3API objConAPI = new DAX3API();
                Dolby_EventContainer = (IDAXAdvanced)objConAPI;
                Dolby_Event = new CallBackEvent();
                Dolby_EventContainer.RegisterCallback(Dolby_Event);
                Dolby_API.Initialize("{3E9E420C-B11C-4092-9BE2-CAF6BAD7DBD5}");
            }
            catch
            {
                Dolby_API = null;
                IsAvailable = -1;
                return;
            }
            IsAvailable = 0;
        }

        /// <summary>
        /// Does not rebuild a null interface; it returns -1 while unavailable, and otherwise the
        /// first of the thirteen capability outputs.
        /// </summary>
        public int IsIntelligenceSupport()
        {
            if (IsAvailable == -1)
            {
                return IsAvailable;
            }

            try
            {
                Int16 mediaIntelligence = 0;
                Int16 uMICapabilities = 0;
                Int16 bMSTA = 0;
                Int16 bVolumeMatching = 0;
                Int16 bUserSpec = 0;
                Int16 bCustomizedVI = 0;
                Int16 bCustomizedOpt = 0;
                Int16 bCustomizedME = 0;
                Int16 bCustomizedDA = 0;
                Int16 uMIHWModel = 0;

                Int16 MIHWModel_Legacy = 0;
                Int16 MIHWModel_Waves = 0;
                Int16 MIHWModel_BangOlufsen = 0;

                Dolby_API.GetSystemCapabilities(out mediaIntelligence, out uMICapabilities, out bMSTA, out bVolumeMatching,
                    out bUserSpec, out bCustomizedVI, out bCustomizedOpt, out bCustomizedME, out bCustomizedDA,
                    out uMIHWModel, out MIHWModel_Legacy, out MIHWModel_Waves, out MIHWModel_BangOlufsen);

                MediaIntelligenceEnabled = mediaIntelligence;
            }
            catch
            {
                // After a failed query the cached and returned value is 0, not -1.
                MediaIntelligenceEnabled = 0;
            }

            return MediaIntelligenceEnabled;

        }

        /// <summary>
        /// Write probe: reads the active profile and writes it back, giving 0 if both work and -1
        /// on any exception, with no availability check or rebuild.
        /// </summary>
        public int IsSetAccessable()
        {
            try
            {
                int curMode = Dolby_API.ActiveProfile;
                Dolby_API.ActiveProfile = curMode;
            }
            catch
            {
                return -1;
            }
            return 0;
        }

        public int GetDolbyEnabled()
        {
            try
            {
                if (Dolby_API == null)
                {
                    RestructObj();
                }
                if (IsAvailable == -1)
                {
                    return IsAvailable;
                }
                if (Dolby_API != null)
                {
                    if (Dolby_API.DolbyEnable)
                    {
                        return 1;
                    }
                    else
                    {
                        return 0;
                    }
                }
                else
                {
                    return -1;
                }
            }
            catch
            {
                // Nothing is logged here; the interface is dropped and rebuilt immediately, and
                // this call returns -1.
                Dolby_API = null;
                RestructObj();
                return -1;
            }
        }

        public int SetDolbyEnabled(string setValue)
        {
            try
            {
                if (Dolby_API == null)
                {
                    RestructObj();
                }
                if (IsAvailable == -1)
                {
                    return IsAvailable;
                }
                if (Dolby_API != null)
                {
                    // Only "1" or "0" changes the setting; other strings return 0 without writing.
                    if (setValue == "1")
                    {
                        Dolby_API.DolbyEnable = true;
                    }
                    else if (setValue == "0")
                    {
                        Dolby_API.DolbyEnable = false;
                    }
                    return 0;
                }

                return -1;
            }
            catch
            {
                Dolby_API = null;
                RestructObj();
                return -1;
            }
        }

        public int GetCurrentMode()
        {
            try
            {
                if (Dolby_API == null)
                {
                    RestructObj();
                }
                if (IsAvailable == -1)
                {
                    return IsAvailable;
                }
                if (Dolby_API != null)
                {
                    return Dolby_API.ActiveProfile;
                }
                else
                {
                    return -1;
                }
            }
            catch
            {
                Dolby_API = null;
                RestructObj();
                return -1;
            }
        }

        public int SetCurrentMode(string setValue)
        {
            try
            {
                if (Dolby_API == null)
                {
                    RestructObj();
                }
                if (IsAvailable == -1)
                {
                    return IsAvailable;
                }
                // Parsing runs before the null check inside the try, so a non-numeric value
                // returns -1 and also drops and rebuilds the interface.
                int currMode = Int32.Parse(setValue);
                if (Dolby_API != null)
                {
                    Dolby_API.ActiveProfile = currMode;
                    return 0;
                }

                return -1;

            }
            catch
            {
                Dolby_API = null;
                RestructObj();
                return -1;
            }
        }
    }
}
