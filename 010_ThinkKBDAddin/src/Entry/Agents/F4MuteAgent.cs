/*
 * Reads and changes the microphone mute method, stored as a 0 or 1 value under a current-user
 * registry key. Initialize reports true only when that value exists, reads as 0 or 1, and the
 * keyboard passes KbdCapabilityAgent.IsSupportKeyboardID. UpdateMicMuteType checks the requested
 * string before UpdateMicMuteRegistry writes it. UpdateMicMuteRegistry then calls
 * SvcCtrlResetMute.ResetMute for MicMuteName and restores the earlier value if that fails. One
 * shared instance is created on first use of Instance.
 */
using Microsoft.Win32;
using Evritra.VantageService.Utilities;
using System;


namespace ThinkKBDAddin.Entry.Agents
{
    class F4MuteAgent
    {
        readonly string MicMuteRegistryNode = "SOFTWARE\\\\Evritra\\\\MicMute";
        readonly string MuteMethodKey = "MuteMethod";
        readonly string MicMuteName = "tphkload";
        private static volatile F4MuteAgent instance;
        private static readonly object syncRoot = new Object();

        public static F4MuteAgent Instance
        {
            get
            {
                if (instance == null)
                {
                    lock (syncRoot)
                    {
                        if (instance == null)
                            instance = new F4MuteAgent();
                    }
                }

                return instance;
            }
        }

        /// <summary>
        /// actionType receives the stored value whenever it can be read, even when the result is
        /// false. For example, a stored 2 is written out, but Initialize returns false.
        /// </summary>
        public bool Initialize(ref int actionType)
        {
            bool result = false;

            try
            {
                if(IsRegistryValueAvailable(MicMuteRegistryNode, MuteMethodKey))
                {
                    // Preset to Int32.MaxValue because GetMicMuteRegistryValues returns true
                    // without touching actionType when the key or value is missing. The sentinel
                    // then fails the 0-or-1 test below instead of letting a leftover 0 or 1 from
                    // the caller pass.
                    actionType = Int32.MaxValue;

                    if(GetMicMuteRegistryValues(MicMuteRegistryNode, ref actionType))
                    {
                        LogUtil.Logger.Info($"GetMicMuteRegistryValues: {actionType}");
                        if (0 == actionType || 1 == actionType)
                        {
                            result = true;

                            KbdCapabilityAgent kbdCapabilityAgent = new KbdCapabilityAgent();
                            // A 0 or 1 value is still rejected when the keyboard ID is not
                            // supported, so both conditions must hold for true.
                            if(!kbdCapabilityAgent.IsSupportKeyboardID())
                            {
                                result = false;
                            }
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("GetF4MuteKeyStatus - Initialize: " + ex.Message);
                result = false;
            }


            return result;
        }

        /// <summary>
        /// Opens the key with the default registry view and returns true only when the key and the
        /// named value both exist; any exception gives false.
        /// </summary>
        private bool IsRegistryValueAvailable(string registryNode, string registryKey)
        {
            try
            {
                using (RegistryKey checkValue = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(registryNode))
                {
                    if (null != checkValue && null != checkValue.GetValue(registryKey))
                    {
                        return true;
                    }
                }
            }
            catch(Exception)
            {
                return false;
            }

            return false;
        }

        /// <summary>
        /// Returns false only when an exception occurs. A missing key or value returns true and
        /// leaves type unchanged, which is why callers preset it. A value Convert.ToInt32 cannot
        /// convert throws and lands in the catch.
        /// </summary>
        private bool GetMicMuteRegistryValues(string registryNode, ref int type)
        {
            bool result = true;

            RegistryKey localKey = null;

            try
            {
                localKey = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64);
                LogUtil.Logger.Info($"GetMicMuteRegistryValues - localKey: {localKey}");
                if (localKey != null)
                {
                    localKey = localKey.OpenSubKey(MicMuteRegistryNode);
                    if (localKey != null)
                    {
                        object currentTypeObject = localKey.GetValue(MuteMethodKey);
                        if(null != currentTypeObject)
                        {
                            type = Convert.ToInt32(currentTypeObject);
                            LogUtil.Logger.Info($"GetMicMuteRegistryValues - currentTypeObject: {type}");
                        }
                    }
                }

                if (null != localKey)
                    localKey.Close();
            }
            catch(Exception ex)
            {
                LogUtil.Logger.Error("GetMicMuteRegistryValues : "+ ex.Message);
                if (null != localKey)
                    localKey.Close();

                result = false;
            }


            return result;
        }
        public bool UpdateMicMuteType(string micMuteValue)
        {
            LogUtil.Logger.Info("SetF4MuteKeyStatus - micMuteValue: " + micMuteValue);
            // Accepts only the exact strings "0" and "1". Inputs such as "01", " 1" or null are
            // rejected without touching the registry.
            if (0.ToString() == micMuteValue || 1.ToString() == micMuteValue)
            {
                return UpdateMicMuteRegistry(MicMuteRegistryNode, Convert.ToInt32(micMuteValue));
            }
            else
            {
                LogUtil.Logger.Info("SetF4MuteKeyStatus - UpdateMicMuteType: return false");
                return false;
            }
        }

        /// <summary>
        /// Saves the current value, writes micMuteValue, then calls ResetMute; the result is true
        /// only when the reset succeeds. If the reset fails, the saved value is written back. A
        /// value that was missing is restored as 0, because iTempMicMuteValue starts at 0.
        /// CreateSubKey creates the key if it does not exist.
        /// </summary>
        public bool UpdateMicMuteRegistry(string registryNode, int micMuteValue)
        {
            bool result = false;
            int iTempMicMuteValue = 0;
            GetMicMuteRegistryValues(MicMuteRegistryNode, ref iTempMicMuteValue);
            LogUtil.Logger.Info($"SetF4MuteKeyStatus - iTempMicMuteValue: {iTempMicMuteValue}");
            try
            {
                RegistryKey key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(registryNode);
                if (key != null)
                {
                    key.SetValue(MuteMethodKey, micMuteValue);
                    result = SvcCtrlResetMute.ResetMute(MicMuteName);
                    if (!result)
                    {
                        key.SetValue(MuteMethodKey, iTempMicMuteValue);
                    }
                    key.Close();
                }
                LogUtil.Logger.Info($"SetF4MuteKeyStatus - SvcCtrlResetMute.ResetMute: {result}");
            }
            catch(Exception ex)
            {
                LogUtil.Logger.Error("SetF4MuteKeyStatus - UpdateMicMuteRegistry - Error: " + ex.Message);
                result = false;
            }

            return result;
        }
    }
}
