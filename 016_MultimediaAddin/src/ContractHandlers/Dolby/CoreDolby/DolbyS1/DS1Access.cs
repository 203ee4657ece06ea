/*
 * Wraps the DS1 Dolby interface in a lock-guarded singleton with int results: -1 for unavailable
 * or failed, otherwise the driver's own value, or 0 for a completed write. Construction
 * initializes the interface and then registers a CallBackEventDS1 for change notifications. Each
 * getter or setter rebuilds the interface through RestructObj when it is null, and drops and
 * rebuilds it after any exception. DolbyChange uses the same 100 ms sequence-number check as the
 * other wrappers to set m_hNotify, but nothing in this class raises signNum.
 */
using System;
using System.Threading;
using DDPASL;
using Evritra.VantageService.Utilities;
namespace MultimediaAddin.ContractHandlers.Dolby.CoreDolby.DolbyS1
{
    public sealed class DS1Access
    {
        /// <summary>
        /// Both fields are public and read by DolbyChange, which sets the handle only when the
        /// number it was passed equals signNum.
        /// </summary>
        public int signNum = 0;
        public EventWaitHandle m_hNotify = null;
        private static DS1Access _instance = null;
        static readonly object SynObject = new object();
        private int IsAvailable = -1;

        private IDolbyDS1PCAPI Dolby_API;
        private IDolbyDS1APICallback _callback;

        public static DS1Access Instance
        {
            get
            {
                lock (SynObject)
                {
                    if (_instance == null)
                    {
                        _instance = new DS1Access();
                    }
                    return _instance;

                }
            }
        }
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
        /// Unlike the DAX wrappers, Initialize runs before the callback is registered, and
        /// IsAvailable becomes 0 only when both return.
        /// </summary>
        private DS1Access()
        {

            try
            {
                DS1API objAPI = new DS1API();
                Dolby_API = (IDolbyDS1PCAPI)objAPI;
                Dolby_API.Initialize();

                _callback = new CallBackEventDS1();
                Dolby_API.RegisterChangeNotifications(_callback);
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
                DS1API objAPI = new DS1API();
                Dolby_API = (IDolbyDS1PCAPI)objAPI;
                Dolby_API.Initialize();

                _callback = new CallBackEventDS1();
                Dolby_API.RegisterChangeNotifications(_callback);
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
        /// Reports the flag without rebuilding, so after a failed rebuild it stays -1 until another
        /// getter or setter retries.
        /// </summary>
        public int GetAvailability()
        {
            return IsAvailable;
        }

        public int GetDolbyEnabled()
        {
            int nState = -1;
            try
            {
                if (Dolby_API == null)
                {
                    RestructObj();
                }
                if (IsAvailable == -1)
                {
                    return nState;
                }

                if (Dolby_API !=null)
                {
                    // The driver writes the state through an out argument, which replaces the -1
                    // default.
                    Dolby_API.GetDolbyEnable(out nState);
                }
                
            }
            catch
            {
                // Any failure returns -1 and drops and rebuilds the interface for the next call.
                nState = -1;
                Dolby_API = null;
                RestructObj();
            }

            return nState;
        }

        public int SetDolbyEnabled(string value)
        {
            try
            {
                if (Dolby_API == null)
                {
                    RestructObj();
                }
                if (IsAvailable == -1)
                {
                    return -1;
                }
                if (Dolby_API != null)
                {
                    // Any integer string is passed through, not only 0 or 1; a non-numeric value
                    // throws, lands in the catch and returns -1 after a rebuild.
                    Dolby_API.SetDolbyEnable(Int32.Parse(value));
                    return 0;
                }
                
            }
            catch
            {
                Dolby_API = null;
                RestructObj();
            }
            return -1;
        }

        public int GetActiveProfile()
        {
            int profileNum = -1;
            try
            {
                if (Dolby_API == null)
                {
                    RestructObj();
                }
                if (IsAvailable == -1)
                {
                    return profileNum;
                }

                if (Dolby_API != null)
                {
                    // The profile number arrives through the out argument and is returned as is.
                    Dolby_API.GetActiveProfile(out profileNum);
                }
                
            }
            catch
            {
                profileNum = -1;
                Dolby_API = null;
                RestructObj();
            }

            return profileNum;
        }

        public int SetActiveProfile(string value)
        {
            try
            {
                if (Dolby_API == null)
                {
                    RestructObj();
                }
                if (IsAvailable == -1)
                {
                    return -1;
                }
                if (Dolby_API != null)
                {
                    // As with SetDolbyEnabled, the string is parsed as any integer, and a bad
                    // value ends in -1 plus a rebuild.
                    Dolby_API.SetActiveProfile(Int32.Parse(value));
                    return 0;
                }
                
            }
            catch
            {
                Dolby_API = null;
                RestructObj();
            }
            return -1;
        }
    }
}
