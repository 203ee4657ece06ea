/*
 * Handles settings requests that take a string payload and return a Response whose payload is a
 * small JSON status object. AutoStartOnBoot adds or removes the ElbeVo value under the current
 * user's Run key, taking the launcher path from a machine-wide install key. GetAutoStartStatus
 * reports whether that value exists, and both methods rely on GetAutoStartValue, which reduces a
 * missing or unreadable value to "0". SwitchNotification keeps an mnotify flag under the current
 * user's Baiying key and reports its stored state. Errors caught by the outer handlers are logged
 * and answered with ErrorResponse.
 */
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.RegistryUtil;
using Microsoft.Win32;
using System;

namespace ValdeRel.ContractHandlers
{
    public class SettingsContractHandler
    {
        /// <summary>
        /// A single shared instance returned by the error paths, so those callers all receive the
        /// same object with code 404.
        /// </summary>
        public static Response ErrorResponse = new Response { ErrorCode = 404, ErrorDesc = "Sorry", Type = ResponseType.Normal };

        /// <summary>
        /// Relative paths that GetAutoStartValue prefixes with HKEY_CURRENT_USER.
        /// </summary>
        private const string RegPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string RegPathWOW6432Node = @"Software\WOW6432Node\Microsoft\Windows\CurrentVersion\Run";

        /// <summary>
        /// Payload "1" enables auto-start; any other value, including null or empty, takes the
        /// removal branch.
        /// </summary>
        public static Response AutoStartOnBoot(string payload, Action<Response> progressCallback = null)
        {
            Response response = new Response();
            try
            {
                LogUtil.Logger.Info($"AutoStartOnBoot receive key: {payload}");
                if (!string.IsNullOrEmpty(payload) && payload == "1")
                {
                    string uninstall = string.Empty;
                    // The launcher path comes from the machine-wide install key; if that key is
                    // absent, uninstall stays empty and the request returns ErrorResponse.
                    RegistryKey registryKey = Registry.LocalMachine.OpenSubKey(@"Software\Evritra\Baiying");
                    if (registryKey != null)
                    {
                        uninstall = registryKey.GetValue("installLauncherLocation").ToString();
                    }
                    if(string.IsNullOrEmpty(uninstall))
                    {
                        LogUtil.Logger.Info($"installed path is empty.");
                        return ErrorResponse;
                    }
                    LogUtil.Logger.Info($"Get the installed path: {uninstall}");
                    RegistryHelper registryhelper = new RegistryHelper();
					// Stores the launcher path as a string value named ElbeVo in the current
					// user's Run key.
					registryhelper.WriteValue(@"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Run", "ElbeVo", uninstall, true, RegistryValueType.REG_SZ);

                    LogUtil.Logger.Info($"Setted auto-start.");
                }
                else
                {
                    try
                    {
                        if (Environment.Is64BitOperatingSystem)
                        {
                            RegistryHelper registryhelper = new RegistryHelper();
                            string path = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Run";
                            // Deletes only when a value is found, because GetAutoStartValue
                            // returns "0" when ElbeVo is absent or unreadable; only the native Run
                            // path is checked here, not the WOW6432Node one.
                            if (GetAutoStartValue(SettingsContractHandler.RegPath) != "0")
                            {
                                LogUtil.Logger.Info("autoboot Delete auto-success");
                                registryhelper.DeleteValue(path, "ElbeVo", true);
                            }
                            LogUtil.Logger.Info("autoboot Delete auto-end");
                        }
                        else
                        {
                            // On a 32-bit system nothing is removed, yet the method still falls
                            // through to the success response.
                            LogUtil.Logger.Info("The current system is not 64, fk!");
                        }
                    }
                    catch (Exception ex)
                    {
                        LogUtil.Logger.Error(ex.ToString());
                    }
                }
                response = new Response()
                {
                    ErrorCode = 0,
                    ErrorDesc = "Succeed",
                    Payload = "",
                    Type = ResponseType.Normal
                };
                return response;
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("Exception message is " + ex.Message);
                return ErrorResponse;
            }
        }

        /// <summary>
        /// The payload is {"status":true} when ElbeVo holds anything other than "0", otherwise
        /// {"status":false}.
        /// </summary>
        public static Response GetAutoStartStatus(string payload, Action<Response> progressCallback = null)
        {
            var response = new Response();

            string curRegPath = RegPath;
            try
            {
                string autoStartValue = "0";

                autoStartValue = GetAutoStartValue(curRegPath);
                // On 64-bit systems a miss on the native path falls back to the WOW6432Node path,
                // so a value in either location counts as enabled.
                if (Environment.Is64BitOperatingSystem && autoStartValue == "0")
                {
                    curRegPath = RegPathWOW6432Node;
                    autoStartValue = GetAutoStartValue(curRegPath);
                }

                // Any stored string, such as the launcher path written by AutoStartOnBoot, gives
                // true; only the "0" sentinel gives false.
                bool vaule = autoStartValue == "0" ? false : true;
                response = new Response()
                {
                    ErrorCode = 0,
                    ErrorDesc = "Succeed",
                    Payload = "{\"status\":" + vaule.ToString().ToLower() + "}",
                    Type = ResponseType.Normal
                };
                return response;
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error("Exception message is " + e.Message);
                return ErrorResponse;
            }
        }

        /// <summary>
        /// Returns the ElbeVo value under HKEY_CURRENT_USER plus the given relative path, or "0"
        /// when the query throws or yields null, so a stored "0" looks the same as no value.
        /// </summary>
        private static string GetAutoStartValue(string curRegPath)
        {
            string autoStartValue = "0";

            try
            {
                var registryhelper = new RegistryHelper();
                string path = @"HKEY_CURRENT_USER\" + curRegPath;
                autoStartValue = registryhelper.QueryValue(path, "ElbeVo", true);
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error(e.Message.ToString());
            }

            if (autoStartValue == null)
            {
                autoStartValue = "0";
            }

            return autoStartValue;
        }


        /// <summary>
        /// Payload "1" or "0" sets the flag; any other payload leaves it unchanged and only reports
        /// the current state.
        /// </summary>
        public static Response SwitchNotification(string payload, Action<Response> progressCallback = null)
        {
            Response response = new Response();
            bool result = false;
            try
            {
                //创建Baiying Key
                RegistryKey registryKey = Registry.CurrentUser.OpenSubKey(@"Software\Evritra\Baiying", RegistryKeyPermissionCheck.ReadWriteSubTree);
                if (registryKey == null)
                {
                    // A newly created key is seeded with mnotify "0", so a first call with an
                    // unrecognised payload reports false.
                    registryKey = Registry.CurrentUser.CreateSubKey(@"Software\Evritra\Baiying", RegistryKeyPermissionCheck.ReadWriteSubTree);
                    if (registryKey != null)
                    {
                        registryKey.SetValue("mnotify", "0");
                    }
                }

                if (!string.IsNullOrEmpty(payload) && payload == "1")
                {
                    if (registryKey != null)
                    {
                        registryKey.SetValue("mnotify", "1");
                        LogUtil.Logger.Info($"Setted mnotify 1");
                    }
                }
                else if (!string.IsNullOrEmpty(payload) && payload == "0")
                {
                    if (registryKey != null)
                    {
                        registryKey.SetValue("mnotify", "0");
                        LogUtil.Logger.Info($"Setted mnotify 0");
                    }
                }
                try
                {
                    // Reads back what is stored rather than echoing the payload; if this read
                    // throws, result stays false and the call still reports success.
                    result = registryKey.GetValue("mnotify").ToString() == "1" ? true : false;
                }
                catch (Exception ex)
                {
                    LogUtil.Logger.Error(ex.ToString());
                }
                response = new Response()
                {
                    ErrorCode = 0,
                    ErrorDesc = "Succeed",
                    Payload = "{\"status\":" + result.ToString().ToLower() + "}",
                    Type = ResponseType.Normal
                };
                return response;
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error("Exception message is " + e.Message);
                return ErrorResponse;
            }
        }
    }
}
