/*
 * Static helpers shared by the addin's handlers. They cover three areas: keep-alive toggling
 * driven by AppScenarioAgent, cleanup of plugin and feature keys under HKEY_CURRENT_USER, and
 * typed read and write wrappers over HKCU registry values. There is also a cryptographic random
 * number. The read, write and create wrappers catch and log every exception and fall back to a
 * default, so their callers never see registry failures. Bools are stored as DWORD 1 or 0 and read
 * back through the DWORD path. DeletedPluginsRegKey has no try block, so its errors reach the
 * caller.
 */
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Addin;
using Evritra.VantageService.Utilities.Contract;
using Microsoft.Win32;
using MultimediaAddin.ContractHandlers.AppScenario;
using System;
using System.Security.Cryptography;

namespace MultimediaAddin.ContractHandlers
{
    public class CommonRequest
    {
        /// <summary>
        /// Static lock shared by all callers of RequestKeepAlive. It makes the alive check and the
        /// resulting request or cancel run as one step, so two threads can't interleave a request
        /// with a cancel.
        /// </summary>
        private static object _lock = new object();
        private const string ImcReceiveEvents = @"ImController.Privilege.ReceiveEvents";
        

        /// <summary>
        /// 请求Alive
        /// </summary>
        public static void RequestKeepAlive()
        {
            try
            {
                lock (_lock)
                {
                    // Each call re-syncs keep-alive with the current status rather than only
                    // turning it on. RequestKeepAlive is called when AppScenarioAgent reports
                    // alive, and CancelKeepAlive is called otherwise.
                    if (GetAllAliveStatus())
                    {
                        AddinEnvironment.RequestKeepAlive();
                        LogUtil.Logger.Info("Request Keep Alive");
                    }
                    else
                    {
                        AddinEnvironment.CancelKeepAlive();
                        LogUtil.Logger.Info("Cancel Keep Alive");
                    }
                }
               
            }
            catch (Exception ex)
            {
                // Failures from the agent or AddinEnvironment are only logged, and the caller gets
                // no signal.
                LogUtil.Logger.Error("request keep alive: " + ex.Message);
            }
        }

        private static bool GetAllAliveStatus()
        {
            return AppScenarioAgent.GetAliveStatus();
        }


        /// <summary>
        /// 删除IMC下的Reg，以防升级之后没法跑代码
        /// </summary>
        public static void DeletedPluginsRegKey()
        {
            // The false argument makes a missing key a no-op instead of an ArgumentException.
            // Other errors, such as access denied, are not caught here and reach the caller.
            Registry.CurrentUser.DeleteSubKeyTree(@"SOFTWARE\Evritra\ImController\PluginData\DolbyAudioPlugin", false);
            Registry.CurrentUser.DeleteSubKeyTree(@"SOFTWARE\Evritra\ImController\PluginData\EvritraAppScenarioPlugin", false);
            Registry.CurrentUser.DeleteSubKeyTree(@"SOFTWARE\Evritra\ImController\PluginData\EvritraAudioPlugin", false);
            Registry.CurrentUser.DeleteSubKeyTree(@"SOFTWARE\Evritra\ImController\PluginData\EvritraCameraPlugin", false);
        }

        /// <summary>
        /// 系统登陆后清除在Vantage内进行杜比特征操作记录。
        /// </summary>
        public static void RemoveFeatureRegKey()
        {
            try
            {
                // The key is opened writable (second argument true) because values are deleted
                // from it. A null key means the Dolby subkey doesn't exist, and nothing is done.
                using (var rk = Registry.CurrentUser.OpenSubKey(@"Software\Evritra\VantageService\AddinData\MultimediaAddin\Dolby", true))
                {
                    if (rk != null)
                    {
                        // DeleteValue with false ignores a missing value, so running this at every
                        // logon does nothing harmful when the values were never set.
                        rk.DeleteValue("ECourseStatus", false);
                        rk.DeleteValue("VoIPEnabled", false);
                        rk.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("RemoveFeatureRegKey Exception: " + ex.Message);
            }
        }

        /// <summary>
        /// create Reg Key
        /// </summary>
        public static bool CreateRegKey(string path)
        {
            try
            {
                // CreateSubKey opens the key if it already exists, so true means the key is
                // present afterwards, not that it was newly made.
                using (var rkMM = Registry.CurrentUser.CreateSubKey(path))
                {
                    if (rkMM != null)
                    {
                        rkMM.Close();
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("CreateRegKey failed: " + path + ex.Message);
            }

            return false;
        }

        public static int ReadRegDword(string path, string item, int defaultValue = 0)
        {
            int result = defaultValue;
            try
            {
                using (var rk = Registry.CurrentUser.OpenSubKey(path))
                {
                    if (rk != null)
                    {
                        // GetValue returns defaultValue when the value is missing. If the stored
                        // value isn't a DWORD (a string, for example), the int cast throws, the
                        // exception is logged and defaultValue is still returned.
                        result = (int)rk.GetValue(item, defaultValue);
                        rk.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("ReadRegDword failed: " + item + ex.Message);
            }

            return result;
        }

        public static bool ReadRegBool(string path, string item, bool defaultValue = false)
        {
            int deValue = defaultValue ? 1 : 0;
            int iResult = ReadRegDword(path, item, deValue);
            // Only values above zero read as true. A stored 1 gives true and a stored 0 gives
            // false. A missing value takes the default, which was mapped to 1 or 0 above.
            return iResult > 0;
        }

        public static string ReadRegString(string path, string item)
        {
            string result = string.Empty;
            try
            {
                using (var rk = Registry.CurrentUser.OpenSubKey(path))
                {
                    if (rk != null)
                    {
                        // A value of another type makes the cast throw before result is assigned,
                        // so the caller gets an empty string, the same as for a missing key or
                        // value.
                        result = (string)rk.GetValue(item, string.Empty);
                        rk.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("ReadRegString failed: " + ex.Message);
            }

            return result;
        }

        public static void WriteRegDword(string path, string item, int result)
        {
            try
            {
                // CreateSubKey creates any missing keys along path, so a write succeeds on first
                // use without calling CreateRegKey beforehand.
                using (var rk = Registry.CurrentUser.CreateSubKey(path))
                {
                    if (rk != null)
                    {
                        // SetValue with an int stores a REG_DWORD, which is the type ReadRegDword
                        // and ReadRegBool expect to read back.
                        rk.SetValue(item, result);
                        rk.Close();
                        LogUtil.Logger.Info("Update Reg Key: " + item + " to: " + result);
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("WriteRegDword failed: " + ex.Message);
            }
        }

        public static void WriteRegBool(string path, string item, bool value)
        {
            int result = value ? 1 : 0;
            WriteRegDword(path, item, result);
        }

        public static void WriteRegString(string path, string item, string value)
        {
            try
            {
                using (var rk = Registry.CurrentUser.CreateSubKey(path))
                {
                    if (rk != null)
                    {
                        // The value is stored as REG_SZ. A null value makes SetValue throw, and
                        // that exception is caught and logged below.
                        rk.SetValue(item, value);
                        rk.Close();
                        LogUtil.Logger.Info("Update Reg Key: " + item + " to: " + value);
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("WriteRegString failed: " + ex.Message);
            }
        }

        /// <summary>
        /// 获取随机数
        /// </summary>
        /// <param name="nMaxValue">最大值</param>
        public static int GetRandomNumber(int nMaxValue)
        {
            // This fallback is returned only when generation or the modulo throws. For example, an
            // nMaxValue of 0 causes a DivideByZeroException that the empty catch swallows.
            int nNum = 2000;

            try
            {
                using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
                {
                    byte[] randomNumber = new byte[4]; // 32 bits
                    rng.GetBytes(randomNumber);
                    // The 4 random bytes form an unsigned value from 0 to 4294967295, which is
                    // reduced into 0..nMaxValue-1. For example, 4000000123 % 100 gives 23.
                    return (int)(BitConverter.ToUInt32(randomNumber, 0) % nMaxValue);
                }
            }
            catch (Exception)
            {
            }

            return nNum;
        }
    }
}
