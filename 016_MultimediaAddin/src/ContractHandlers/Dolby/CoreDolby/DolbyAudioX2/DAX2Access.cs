/*
 * Wraps the DAX2 Dolby interfaces in a lock-guarded singleton whose methods return plain int
 * codes: -1 for unavailable or failed, 0 for success or off, and 1 for on. CallBackEvent is
 * registered with the driver at construction. On a profile change it stores the new profile in the
 * current user's registry, and on profile or enable changes it starts a short-lived thread that
 * sets m_hNotify after 100 ms if no later event arrived. Each getter and setter rebuilds the
 * interface through RestructObj when it is null, and on any exception drops and rebuilds it before
 * returning -1.
 */
using System;
using System.Threading;
using DolbyDAX;
using Evritra.VantageService.Utilities;
using Microsoft.Win32;

namespace MultimediaAddin.ContractHandlers.Dolby.CoreDolby.DolbyAudioX2
{
    /// <summary>
    /// Only profile and enable changes do anything; the other driver events are accepted and
    /// ignored.
    /// </summary>
    class CallBackEvent : IDolbyDAXEvent
    {
        public void OnActiveEndpointChanged(int endpointIndex, bool add)
        {
        }

        public void OnActiveProfileChanged(int newValue)
        {
            LogUtil.Logger.Info("Receive DolbyProfileChange " + newValue.ToString());
            try
            {
                // OpenSubKey does not create the key, so if it is missing nothing is stored;
                // registry errors are swallowed so the notification below still runs.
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
            // Debounce: each event bumps signNum and hands the new value to its thread, and
            // DolbyChange signals only if that value is still current. Two events 30 ms apart get
            // 5 and 6; the first thread wakes to find 6 and skips, so m_hNotify is set once.
            if (Dax2Access.Instance.m_hNotify != null)
            {
                Thread t = new Thread(new ParameterizedThreadStart(Dax2Access.Instance.DolbyChange));
                int SignNum = ++Dax2Access.Instance.signNum;
                t.Start(SignNum);
            }
        }

        public void OnBassEnhancerEnableChanged(int newValue)
        {
        }

        public void OnDefaultEndpointChanged(int endpointIndex)
        {
        }

        public void OnDeviceModeChanged(int newValue)
        {
        }

        public void OnDialogEnhancerEnableChanged(int newValue)
        {
        }

        public void OnDolbyEnableChanged(bool newValue)
        {
            LogUtil.Logger.Info("Receive DolbyEnabledChange " + newValue.ToString());
            // While m_hNotify is null no thread is started and signNum is left as it was.
            if (Dax2Access.Instance.m_hNotify != null)
            {
                Thread t = new Thread(new ParameterizedThreadStart(Dax2Access.Instance.DolbyChange));
                int SignNum = ++Dax2Access.Instance.signNum;
                t.Start(SignNum);
            }
        }

        public void OnGEQLevelsChanged(int[] newValue)
        {
        }

        public void OnSurroundVirtualizerEnableChanged(int newValue)
        {
        }

        public void OnVolumeLevelerEnableChanged(int newValue)
        {
        }
    }

    public sealed class Dax2Access
    {
        /// <summary>
        /// Sequence number of the latest change event, compared by DolbyChange to drop all but the
        /// newest.
        /// </summary>
        public int signNum = 0;
        private static Dax2Access _instance = null;
        static readonly object SynObject = new object();
        /// <summary>
        /// Set to 0 once construction or RestructObj completes and -1 otherwise; most public
        /// methods return -1 straight away while it is -1.
        /// </summary>
        private int IsAvailable = -1;
        /// <summary>
        /// Last result of IsIntelligenceSupport, -1 until a query yields a value.
        /// </summary>
        private int MediaIntelligenceEnabled = -1;

        /// <summary>
        /// Two separate DAX2API objects are made: Dolby_API for reads and writes, and
        /// Dolby_EventContainer only to register the callback, which Dolby_Event keeps referenced.
        /// </summary>
        private IDolbyDAXManager Dolby_API;
        private IDolbyDAXAdvanced Dolby_EventContainer;
        private IDolbyDAXEvent Dolby_Event;
        /// <summary>
        /// Public and null at start; change events signal it only once something has assigned it.
        /// </summary>
        public EventWaitHandle m_hNotify = null;

        public static Dax2Access Instance
        {
            get
            {
                // The lock makes concurrent first reads create a single instance; the constructor
                // catches its own errors, so a failed driver still yields an instance with
                // IsAvailable at -1.
                lock (SynObject)
                {
                    if (_instance == null)
                    {
                        _instance = new Dax2Access();
                    }
                    return _instance;

                }
            }
        }

        /// <summary>
        /// Runs on the thread started by a change event, and num is the boxed sequence number taken
        /// at that event. The 100 ms sleep gives later events time to raise signNum, and the handle
        /// is set only if none did.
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
        /// Creates both objects, registers the callback, then calls Initialize with a fixed
        /// identifier string; IsAvailable turns 0 only if every step returns. A failure keeps any
        /// fields already assigned and just marks IsAvailable -1.
        /// </summary>
        private Dax2Access()
        {
            try
            {
                DAX2API objAPI = new DAX2API();
                Dolby_API = (IDolbyDAXManager)objAPI;
                DAX2API objConAPI = new DAX2API();
                Dolby_EventContainer = (IDolbyDAXAdvanced)objConAPI;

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

        /// <summary>
        /// Like the constructor, success sets IsAvailable back to 0; a failure drops the interface
        /// object, so the next getter or setter rebuilds it again.
        /// </summary>
        private void RestructObj()
        {
            try
            {
                DAX2API objAPI = new DAX2API();
                Dolby_API = (IDolbyDAXManager)objAPI;
                DAX2API objConAPI = new DAX2API();
                Dolby_EventContainer = (IDolbyDAXAdvanced)objConAPI;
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
        /// Returns -1 without querying while the driver is unavailable, and unlike the getters
        /// below it does not try to rebuild.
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

                // Of the thirteen outputs only the first is kept, as the cached media intelligence
                // value.
                Dolby_API.GetSystemCapabilities(out mediaIntelligence, out uMICapabilities, out bMSTA, out bVolumeMatching,
                    out bUserSpec, out bCustomizedVI, out bCustomizedOpt, out bCustomizedME, out bCustomizedDA,
                    out uMIHWModel, out MIHWModel_Legacy, out MIHWModel_Waves, out MIHWModel_BangOlufsen);

                MediaIntelligenceEnabled = mediaIntelligence;
            }
            catch
            {
                // "2.0.1" maps to 0 and "2.1.1" to 1. Any other version, or one that can't be read,
                // leaves the previous value, which is -1 if this is the first query.
                try
                {
                    if (Dolby_API.DAPVersion == "2.0.1")
                    {
                        MediaIntelligenceEnabled = 0;
                    }
                    else if (Dolby_API.DAPVersion == "2.1.1")
                    {
                        MediaIntelligenceEnabled = 1;
                    }
                }
                catch
                {
                }
            }

            return MediaIntelligenceEnabled;

        }

        /// <summary>
        /// Probes write access by reading the active profile and writing the same value back: 0 if
        /// both succeed, and -1 on any exception, including a null Dolby_API, with no rebuild or
        /// availability check.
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
                // A null interface means an earlier failure dropped it, so it is rebuilt before
                // the availability check below reads the outcome.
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
            catch (Exception e)
            {
                LogUtil.Logger.Error("GetDolbyEnabled " + e.Message);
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
                    // Only "1" and "0" change the setting; any other string, null included, writes
                    // nothing and still returns 0.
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
            catch (Exception e)
            {
                LogUtil.Logger.Error("SetDolbyEnabled " + e.Message);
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
            catch (Exception e)
            {
                LogUtil.Logger.Error("GetCurrentMode " + e.Message);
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
                // Parsing happens before the null check and inside the try, so a non-numeric or
                // null value ends in the catch: -1 is returned and the interface is dropped and
                // rebuilt, e.g. "abc" yields -1 plus a rebuild.
                int currMode = Int32.Parse(setValue);
                if (Dolby_API != null)
                {
                    Dolby_API.ActiveProfile = currMode;
                    return 0;
                }

                return -1;

            }
            catch (Exception e)
            {
                LogUtil.Logger.Error("SetCurrentMode " + e.Message);
                Dolby_API = null;
                RestructObj();
                return -1;
            }
        }
    }
}
