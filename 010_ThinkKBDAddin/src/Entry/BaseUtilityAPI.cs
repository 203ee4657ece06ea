/*
 * Loads a native keyboard utility library whose path comes from a registry value, checks the
 * file's trust status before the first load, and exposes a set of its exported functions as static
 * methods. Each public method that returns BaseUtilErrorCode follows the same steps: it resolves
 * the library path with GetRainbowDllPath, binds a named export to a matching delegate through
 * GetBaseUtilityAPIAddress, invokes it, and turns the native bool into an error code through
 * FreeHandle. The module handle is one static field guarded by one lock. FreeHandle clears that
 * handle after each completed native call, and Dispose unloads whatever handle is still cached.
 * GetBaseUtilityVersion reads a driver version string from an INF file found relative to the
 * library.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.IO;
using System.Text;
using Microsoft.Win32;
using Evritra.VantageService.Utilities.LogUtil;
using Evritra.CertificateValidation;
using System.Text.RegularExpressions;

namespace ThinkKBDAddin.Entry
{
    /// <summary>
    /// Static wrappers over the native library share one cached module handle, and the instance
    /// Dispose acts on that same static state. Disposing any instance therefore affects every
    /// caller in the process.
    /// </summary>
    internal class BaseUtilityAPI : IDisposable
    {
        #region #04. LFP Entry API

        /// <summary>
        /// The cached module handle returned by LoadLibrary. IntPtr.Zero means nothing is cached,
        /// and the next lookup then checks the certificate and loads the library again. It is read
        /// and written only inside lock(_dllLock).
        /// </summary>
        static IntPtr DLL_HANDLE = IntPtr.Zero;
        /// <summary>
        /// Serializes loading, export lookup, handle clearing and unloading, so two threads cannot
        /// both see a zero handle and load the library twice, and Dispose cannot free the handle
        /// while a lookup is using it.
        /// </summary>
        private static readonly object _dllLock = new object();

        /// <summary>
        /// Registry.GetValue needs the full key name, starting with the hive name, so this prefix
        /// is joined with the subkey path below.
        /// </summary>
        private const string REG_LOCAL_MACHINE_ROOT = @"HKEY_LOCAL_MACHINE\";
        private const string REG_BASEUTIL_DLL_PATH_REG = @"SYSTEM\CurrentControlSet\Services\TPHKLOAD\Settings";

        /// <summary>
        /// Export names passed to GetProcAddress. They must match the library's exported symbols
        /// exactly, because a wrong name makes the lookup return zero and the wrapper report
        /// DLL_METHOD_NOT_FOUND.
        /// </summary>
        private const string BASEUTILAPI_GETFNSTATE = "GetFnState";
        private const string BASEUTILAPI_SELECTPRIMARYFUNCTION = "SelectPrimaryFunction";
        private const string BASEUTILAPI_ENABLEFNSTICKKEY = "EnableFnSticky";
        private const string BASEUTILAPI_LOCKFNLOCK = "LockFnLock";
        private const string BASEUTILAPI_RESTARTMACHINE = "RestartMachine";
        private const string BASEUTILAPI_GETKBDLAYOUTOPTIONS = "GetKeyboardLayoutOptions";
        private const string BASEUTILAPI_GETKBDVERSION = "GetKeyboardVersion";
        private const string BASEUTILAPI_GETFNASCTRLSTATE = "GetFnAsCtrlState";
        private const string BASEUTILAPI_SETFNASCTRL = "SetFnAsCtrl";
        private const string BASEUTILAPI_GETFNKEYLOCATION = "GetFnKeyLocation";
        private const string BASEUTILAPI_SETFNKEYLOCATION = "SetFnKeyLocation";
        private const string BASEUTILAPI_ISEXECUTABLE = "IsWindowsExecutable";
        private const string BASEUTILAPI_GETF12CAPABILITY = "GetF12Capability";
        private const string BASEUTILAPI_GETAUDIOCUECAPABILITY = "GetHotkeyAudioCueCapability";
        private const string BASEUTILAPI_GETAUDIOCUEF5F6CAPABILITY = "GetF5F6HotkeyAudioCueCapability";
        private const string BASEUTILAPI_GETSHADOWCONFIG = "GetShadowConfig";
        private const string BASEUTILAPI_ENABLE_PASSWORDPRIVACY = "EnablePasswordPrivacy";
        private const string BASEUTILAPI_SETSHADOWLEVEL = "SetShadowLevel";
        private const string BASEUTILAPI_GETISSUPPORT = "IsSupportQuickClean";
        #endregion

        /// <summary>
        /// Returns a delegate of the given type bound to the export strAPI in strDLL, or null on
        /// any failure, including an exception. The load happens only when no handle is cached, so
        /// the trust check and LoadLibrary run on the first call and again after FreeHandle or
        /// Dispose has cleared the handle. The whole body runs under _dllLock.
        /// </summary>
        private static Delegate GetBaseUtilityAPIAddress(string strDLL, string strAPI, Type type)
        {
            // Holding the lock across check, load and lookup keeps DLL_HANDLE consistent when
            // several wrappers run at once.
            lock (_dllLock)
            {
                try
                {
                    // 优先使用缓存的 DLL 句柄
                    if (DLL_HANDLE == IntPtr.Zero)
                    {
                        // 先验证证书，再加载DLL
                        if (FileValidator.GetTrustStatus(strDLL) != TrustStatus.Trusted)
                        {
                            // Returning before LoadLibrary means that a file whose status is
                            // anything other than Trusted is never mapped into the process.
                            LogUtil.Logger.Error("Certificate validation failed - " + strDLL);
                            return null;
                        }
                        // LoadLibrary returns zero on failure, and the handle stays zero in that
                        // case. The error code is read right after the call so that no later call
                        // can overwrite it.
                        DLL_HANDLE = NativeMethods.LoadLibrary(strDLL);
                        int lastError = Marshal.GetLastWin32Error();
                        LogUtil.Logger.Error("GetBaseUtilityAPIAddress GetLastWin32Error - " + lastError.ToString());
                        if (DLL_HANDLE == IntPtr.Zero)
                        {
                            // The load is tried exactly once more. If both attempts return zero,
                            // the method gives up with null and DLL_HANDLE stays zero, so the next
                            // call starts over with the trust check.
                            DLL_HANDLE = NativeMethods.LoadLibrary(strDLL);  // try again
                            int lastError2 = Marshal.GetLastWin32Error();
                            LogUtil.Logger.Error("GetBaseUtilityAPIAddress GetLastWin32Error - reload" + lastError2.ToString());
                            if (DLL_HANDLE == IntPtr.Zero)
                            {
                                LogUtil.Logger.Error("Failed to load " + strDLL);
                                return null;
                            }
                        }
                    }

                    // The export is looked up by name through the cached handle. If it is not
                    // found, the handle stays cached for later calls and only this lookup fails.
                    IntPtr pProc = NativeMethods.GetProcAddress(DLL_HANDLE, strAPI);
                    if (pProc == IntPtr.Zero)
                    {
                        LogUtil.Logger.Error("Failed to locate method " + DLL_HANDLE.ToString());
                        return null;	// Failed to locate method
                    }

                    LogUtil.Logger.Info("DLL Load successful : " + strDLL);
                    // The function pointer is wrapped in a delegate of the requested type. The
                    // delegate's parameters and return type must match the native export, because
                    // the runtime cannot check them against unmanaged code.
                    return Marshal.GetDelegateForFunctionPointer(pProc, type);
                }
                catch (Exception ex)
                {
                    LogUtil.Logger.Info("GetBaseUtilityAPIAddress ex: " + ex.Message);
                    return null;
                }
            }
        }

        #region Common

        /// <summary>
        /// Reads the library path from the default value of the registry key, expands it to its
        /// long form, and confirms the file exists. It returns SUCCESS with fullPath set, or an
        /// error code: REGISTRY_PATH_NOT_FOUND when the value is missing or empty, and
        /// DLL_NOT_FOUND when the file is absent or any exception occurs. fullPath starts empty, so
        /// callers see an empty string on the early failure paths.
        /// </summary>
        private static BaseUtilErrorCode GetRainbowDllPath(out string fullPath)
        {
            string sLongPath = String.Empty;
            fullPath = sLongPath;

            try
            {
                // This buffer receives the output of GetLongPathName. The capacity passed as the
                // buffer size is 255 characters.
                StringBuilder ShortPath = new StringBuilder(255);

                // Generate full path of TPHKLOAD.dll
                string sPath = (string)Registry.GetValue(REG_LOCAL_MACHINE_ROOT + REG_BASEUTIL_DLL_PATH_REG, (String)null, string.Empty);

                // Registry.GetValue returns null when the key itself is missing and returns the
                // supplied default, string.Empty, when the key exists but has no default value.
                // One IsNullOrEmpty test covers both cases.
                if (String.IsNullOrEmpty(sPath))
                {
                    LogUtil.Logger.Info("BaseUtillity registry path is not found or empty in registry");

                    return BaseUtilErrorCode.REGISTRY_PATH_NOT_FOUND;
                }

                // GetLongPathName returns zero on failure. In that case the raw registry string is
                // copied into the buffer instead, so a path that cannot be expanded is still
                // checked as written.
                if (0 == NativeMethods.GetLongPathName(sPath, ShortPath, ShortPath.Capacity))
                {
                    // Inserting at index 0 of the empty builder makes its contents exactly sPath.
                    ShortPath.Insert(0, sPath);
                }

                sLongPath = ShortPath.ToString();
                fullPath = sLongPath;

                // The File.Exists check is what separates a path that is configured but not
                // installed (DLL_NOT_FOUND) from a path that is not configured at all
                // (REGISTRY_PATH_NOT_FOUND).
                if (!File.Exists(fullPath))
                {
                    LogUtil.Logger.Info("No Base Utility DLL present, Please check Base Utility driver installed.");
                    return BaseUtilErrorCode.DLL_NOT_FOUND;
                }

                return BaseUtilErrorCode.SUCCESS;
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Info("GetRainbowDllPath ex: " + ex.Message);
                return BaseUtilErrorCode.DLL_NOT_FOUND;
            }
        }

        /// <summary>
        /// Writes one log line naming the function and the code, and then returns the code
        /// unchanged. This lets callers log and return in one expression.
        /// </summary>
        private static BaseUtilErrorCode ReturnAndAddLog(BaseUtilErrorCode Error, string funName)
        {
            LogUtil.Logger.Info("BaseUtillityInterface -- " + funName + " Returned Error: " + Error.ToString());

            return Error;
        }

        /// <summary>
        /// Maps a null delegate from GetBaseUtilityAPIAddress to DLL_METHOD_NOT_FOUND. That one
        /// code covers an untrusted file, a failed load, a missing export and an exception during
        /// lookup, because all of these return null.
        /// </summary>
        private static BaseUtilErrorCode BaseAPIIsNull(Object obj)
        {
            if (obj is null)
            {
                return ReturnAndAddLog(BaseUtilErrorCode.DLL_METHOD_NOT_FOUND, "BaseAPIIsNull");
            }
            else
            {
                return BaseUtilErrorCode.SUCCESS;
            }
        }

        /// <summary>
        /// Turns the native function's bool into SUCCESS or FAILED and clears the cached handle
        /// under the lock. Because every wrapper calls this after its native call returns, the next
        /// wrapper call goes through the trust check and LoadLibrary again. funName is not used in
        /// the body.
        /// </summary>
        private static BaseUtilErrorCode FreeHandle(bool bAPIRet, string funName)
        {
            BaseUtilErrorCode Error;
            if (bAPIRet)
            {
                Error = BaseUtilErrorCode.SUCCESS;
            }
            else
            {
                Error = BaseUtilErrorCode.FAILED;
            }

            // The handle is cleared under the same lock as GetBaseUtilityAPIAddress, so the write
            // does not interleave with a lookup in another thread.
            lock (_dllLock)
            {
                DLL_HANDLE = IntPtr.Zero;
            }

            return Error;
        }
        #endregion

        #region Delegation

        /// Delegation for OSD & FnUnlck APIs
        public delegate bool LFPCAPABILTIY(ref uint pCapabiltyBit);

        /// <summary>
        /// These delegate types are the managed signatures for the exports.
        /// Marshal.GetDelegateForFunctionPointer uses the platform default calling convention, and
        /// by default a bool parameter or return marshals as a 4-byte Win32 BOOL. A ref parameter
        /// passes a pointer that the native side writes through.
        /// </summary>
        public delegate bool LFPENABLEFNSTICKKEY(bool bEnable);

        public delegate bool LFPENABLEPASSWORDPRIVACY(bool bWindowsPwd, bool bApplicationPwd);

        public delegate bool LFPGETAUDIOCUECAPABILITY(ref uint pdwCapability);

        public delegate bool LFPGETAUDIOCUEF5F6CAPABILITY(ref uint pdwCapability);

        public delegate bool LFPGETF12CAPABILITY(ref uint pdwF12Capability);

        public delegate bool LFPGETFNASCTRLSTATE(ref uint pState);

        public delegate bool LFPGETFNKEYLOCATION(ref bool bSwapped);

        public delegate bool LFPGETFNSTATE(ref uint pState);

        public delegate bool LFPGETISSUPPROT(ref bool bIsSupport);

        public delegate bool LFPGETKBDLAYOUTOPTIONS(ref uint pOptions);

        public delegate bool LFPGETKBDVERSION(ref uint pVersion);

        public delegate bool LFPGETPRIMARYFUNCTION(ref bool bEnable);

        public delegate bool LFPGETSHADOWCONFIG(ref uint pConfig);

        public delegate bool LFPGEVOIPAPPCOUNT(ref uint pCount);

        /// <summary>
        /// The array is passed by reference, so the native side receives a pointer to the array
        /// reference rather than a plain pointer to its elements.
        /// </summary>
        public delegate bool LFPGEVOIPSUPPORTAPPLIST(ref VoipInfo[] pVOIPSettings);

        public delegate bool LFPGEVOIPVERSION(ref uint pVersion);

        public delegate bool LFPGEVOISELECTEDAPP(ref uint pSelectedApp);

        /// <summary>
        /// The file name is marshaled as a null-terminated UTF-16 string, which matches a
        /// wide-character native parameter.
        /// </summary>
        public delegate bool LFPISEXECUTABLE([MarshalAs(UnmanagedType.LPWStr)] string fileName);

        public delegate bool LFPLOCKFNLOCK(bool bLock);

        public delegate bool LFPRESTARTMACHINE();

        /// <summary>
        /// bReboot is written by the native side, so the caller learns through it whether the
        /// change needs a restart.
        /// </summary>
        public delegate bool LFPSELECTPRIMARYFUNCTION(bool bEnable, ref bool bReboot);

        public delegate bool LFPSETFNASCTRL(uint pValue);

        public delegate bool LFPSETFNKEYLOCATION(bool bSwap, ref bool bReboot);

        public delegate bool LFPSETSHADOWLEVEL(uint level);

        #endregion

        #region BaseUtility API

        /// <summary>
        /// Reads a state value into the caller's variable through the GetFnState export. The
        /// sequence here is the one every wrapper below uses: resolve the path, bind the export,
        /// call it, map the bool through FreeHandle, turn any exception into DLL_EXCEPTION, and log
        /// the final code. If the method fails before the native call, state keeps the value the
        /// caller passed in.
        /// </summary>
        public static BaseUtilErrorCode GetFunctionState(ref uint state)
        {
            BaseUtilErrorCode Error = BaseUtilErrorCode.SUCCESS;
            string Path = string.Empty;
            // Frame 0 of a new StackTrace is the current method, so the log lines carry this
            // method's own name.
            string sMethodName = (new StackTrace()).GetFrame(0).GetMethod().Name;

            try
            {
                LogUtil.Logger.Info("=================================== BaseUtillityInterface --" + sMethodName + " Enter ===================================");

                // A missing registry value or file stops the call here, before any library load is
                // attempted.
                Error = BaseUtilityAPI.GetRainbowDllPath(out Path);
                if (Error != BaseUtilErrorCode.SUCCESS)
                {
                    return ReturnAndAddLog(Error, sMethodName);
                }

                // The cast is needed because GetBaseUtilityAPIAddress returns the base Delegate
                // type. A null result casts to null and is caught by the check that follows.
                LFPGETFNSTATE pFun = (LFPGETFNSTATE)GetBaseUtilityAPIAddress(Path, BASEUTILAPI_GETFNSTATE, typeof(LFPGETFNSTATE));
                Error = BaseAPIIsNull(pFun);
                if (Error != BaseUtilErrorCode.SUCCESS)
                {
                    return ReturnAndAddLog(Error, sMethodName);
                }

                // The native function writes through the ref parameter. The value is logged
                // whether or not the call reports success.
                bool bRet = pFun(ref state);

                LogUtil.Logger.Info(String.Format("BaseUtilityInterface {0} - {1}", sMethodName, state));
                // This is the only place in this method where the cached handle is cleared. On the
                // early returns above, and when an exception is thrown, the handle is left as it
                // was.
                Error = FreeHandle(bRet, sMethodName);
            }
            catch
            {
                // Any exception raised inside the try, including one from the delegate call,
                // becomes DLL_EXCEPTION. The caller's ref value may already have been changed when
                // this happens.
                Error = BaseUtilErrorCode.DLL_EXCEPTION;
            }

            // The final code is logged here, including SUCCESS. The early-return paths log through
            // their own ReturnAndAddLog call and never reach this line.
            return ReturnAndAddLog(Error, sMethodName);
        }

        /// <summary>
        /// Passes fileName to the IsWindowsExecutable export. The result is only a code: SUCCESS
        /// when the export returns true, and FAILED when it returns false.
        /// </summary>
        public static BaseUtilErrorCode IsExecutable(string fileName)
        {
            BaseUtilErrorCode Error = BaseUtilErrorCode.SUCCESS;
            string Path = string.Empty;
            string sMethodName = (new StackTrace()).GetFrame(0).GetMethod().Name;

            try
            {
                LogUtil.Logger.Info("=================================== BaseUtillityInterface --" + sMethodName + " Enter ===================================");

                Error = BaseUtilityAPI.GetRainbowDllPath(out Path);
                if (Error != BaseUtilErrorCode.SUCCESS)
                {
                    return ReturnAndAddLog(Error, sMethodName);
                }

                LFPISEXECUTABLE pFun = (LFPISEXECUTABLE)GetBaseUtilityAPIAddress(Path, BASEUTILAPI_ISEXECUTABLE, typeof(LFPISEXECUTABLE));
                Error = BaseAPIIsNull(pFun);
                if (Error != BaseUtilErrorCode.SUCCESS)
                {
                    return ReturnAndAddLog(Error, sMethodName);
                }

                Error = FreeHandle(pFun(fileName), sMethodName);
            }
            catch
            {
                Error = BaseUtilErrorCode.DLL_EXCEPTION;
            }

            return ReturnAndAddLog(Error, sMethodName);
        }

        /// <summary>
        /// Reads the keyboard layout option bits through GetKeyboardLayoutOptions. It uses the same
        /// sequence as GetFunctionState, but the value it reads is not logged.
        /// </summary>
        public static BaseUtilErrorCode GetKeyboardLayoutOptions(ref uint options)
        {
            BaseUtilErrorCode Error = BaseUtilErrorCode.SUCCESS;
            string Path = string.Empty;
            string sMethodName = (new StackTrace()).GetFrame(0).GetMethod().Name;

            try
            {
                LogUtil.Logger.Info("=================================== BaseUtillityInterface --" + sMethodName + " Enter ===================================");

                Error = BaseUtilityAPI.GetRainbowDllPath(out Path);
                if (Error != BaseUtilErrorCode.SUCCESS)
                {
                    return ReturnAndAddLog(Error, sMethodName);
                }

                LFPGETKBDLAYOUTOPTIONS pFun = (LFPGETKBDLAYOUTOPTIONS)GetBaseUtilityAPIAddress(Path, BASEUTILAPI_GETKBDLAYOUTOPTIONS, typeof(LFPGETKBDLAYOUTOPTIONS));
                Error = BaseAPIIsNull(pFun);
                if (Error != BaseUtilErrorCode.SUCCESS)
                {
                    return ReturnAndAddLog(Error, sMethodName);
                }

                Error = FreeHandle(pFun(ref options), sMethodName);
            }
            catch
            {
                Error = BaseUtilErrorCode.DLL_EXCEPTION;
            }

            return ReturnAndAddLog(Error, sMethodName);
        }

        /// <summary>
        /// Reads the keyboard version through the GetKeyboardVersion export and logs the value
        /// before mapping the result.
        /// </summary>
        public static BaseUtilErrorCode GetKeyboardVersion(ref uint version)
        {
            BaseUtilErrorCode Error = BaseUtilErrorCode.SUCCESS;
            string Path = string.Empty;
            string sMethodName = (new StackTrace()).GetFrame(0).GetMethod().Name;

            try
            {
                LogUtil.Logger.Info("=================================== BaseUtillityInterface --" + sMethodName + " Enter ===================================");

                Error = BaseUtilityAPI.GetRainbowDllPath(out Path);
                if (Error != BaseUtilErrorCode.SUCCESS)
                {
                    return ReturnAndAddLog(Error, sMethodName);
                }

                LFPGETKBDVERSION pFun = (LFPGETKBDVERSION)GetBaseUtilityAPIAddress(Path, BASEUTILAPI_GETKBDVERSION, typeof(LFPGETKBDVERSION));
                Error = BaseAPIIsNull(pFun);
                if (Error != BaseUtilErrorCode.SUCCESS)
                {
                    return ReturnAndAddLog(Error, sMethodName);
                }

                bool bRet = pFun(ref version);
                LogUtil.Logger.Info(String.Format("BaseUtilityInterface {0} - {1}", sMethodName, version));
                Error = FreeHandle(bRet, sMethodName);
            }
            catch
            {
                Error = BaseUtilErrorCode.DLL_EXCEPTION;
            }

            return ReturnAndAddLog(Error, sMethodName);
        }

        /// <summary>
        /// Reads the Fn-as-Ctrl state through GetFnAsCtrlState and logs it. On any path that fails
        /// before the native call, state is left as the caller passed it.
        /// </summary>
        public static BaseUtilErrorCode GetFnAsCtrlState(ref uint state)
        {
            BaseUtilErrorCode Error = BaseUtilErrorCode.SUCCESS;
            string Path = string.Empty;
            string sMethodName = (new StackTrace()).GetFrame(0).GetMethod().Name;

            try
            {
                LogUtil.Logger.Info("=================================== BaseUtillityInterface --" + sMethodName + " Enter ===================================");

                Error = BaseUtilityAPI.GetRainbowDllPath(out Path);
                if (Error != BaseUtilErrorCode.SUCCESS)
                {
                    return ReturnAndAddLog(Error, sMethodName);
                }

                LFPGETFNASCTRLSTATE pFun = (LFPGETFNASCTRLSTATE)GetBaseUtilityAPIAddress(Path, BASEUTILAPI_GETFNASCTRLSTATE, typeof(LFPGETFNASCTRLSTATE));
                Error = BaseAPIIsNull(pFun);
                if (Error != BaseUtilErrorCode.SUCCESS)
                {
                    return ReturnAndAddLog(Error, sMethodName);
                }

                bool bRet = pFun(ref state);
                LogUtil.Logger.Info(String.Format("BaseUtilityInterface {0} - {1}", sMethodName, state));
                Error = FreeHandle(bRet, sMethodName);
            }
            catch
            {
                Error = BaseUtilErrorCode.DLL_EXCEPTION;
            }

            return ReturnAndAddLog(Error, sMethodName);
        }

        /// <summary>
        /// Passes value to the SetFnAsCtrl export. The method does no range check, so the native
        /// side decides which values it accepts.
        /// </summary>
        public static BaseUtilErrorCode SetFnAsCtrl(uint value)
        {
            BaseUtilErrorCode Error = BaseUtilErrorCode.SUCCESS;
            string Path = string.Empty;
            string sMethodName = (new StackTrace()).GetFrame(0).GetMethod().Name;

            try
            {
                LogUtil.Logger.Info("=================================== BaseUtillityInterface --" + sMethodName + " Enter ===================================");

                Error = BaseUtilityAPI.GetRainbowDllPath(out Path);
                if (Error != BaseUtilErrorCode.SUCCESS)
                {
                    return ReturnAndAddLog(Error, sMethodName);
                }

                LFPSETFNASCTRL pFun = (LFPSETFNASCTRL)GetBaseUtilityAPIAddress(Path, BASEUTILAPI_SETFNASCTRL, typeof(LFPSETFNASCTRL));
                Error = BaseAPIIsNull(pFun);
                if (Error != BaseUtilErrorCode.SUCCESS)
                {
                    return ReturnAndAddLog(Error, sMethodName);
                }

                Error = FreeHandle(pFun(value), sMethodName);
            }
            catch
            {
                Error = BaseUtilErrorCode.DLL_EXCEPTION;
            }

            return ReturnAndAddLog(Error, sMethodName);
        }

        /// <summary>
        /// Reads into bLocation the bool that the GetFnKeyLocation export reports for the Fn key
        /// location.
        /// </summary>
        public static BaseUtilErrorCode GetFnKeyLocation(ref bool bLocation)
        {
            BaseUtilErrorCode Error = BaseUtilErrorCode.SUCCESS;
            string Path = string.Empty;
            string sMethodName = (new StackTrace()).GetFrame(0).GetMethod().Name;

            try
            {
                LogUtil.Logger.Info("=================================== BaseUtillityInterface --" + sMethodName + " Enter ===================================");

                Error = BaseUtilityAPI.GetRainbowDllPath(out Path);
                if (Error != BaseUtilErrorCode.SUCCESS)
                {
                    return ReturnAndAddLog(Error, sMethodName);
                }

                LFPGETFNKEYLOCATION pFun = (LFPGETFNKEYLOCATION)GetBaseUtilityAPIAddress(Path, BASEUTILAPI_GETFNKEYLOCATION, typeof(LFPGETFNKEYLOCATION));
                Error = BaseAPIIsNull(pFun);
                if (Error != BaseUtilErrorCode.SUCCESS)
                {
                    return ReturnAndAddLog(Error, sMethodName);
                }

                Error = FreeHandle(pFun(ref bLocation), sMethodName);
            }
            catch
            {
                Error = BaseUtilErrorCode.DLL_EXCEPTION;
            }

            return ReturnAndAddLog(Error, sMethodName);
        }

        /// <summary>
        /// Passes bSwap to SetFnKeyLocation. The export sets bReboot, and that value reaches the
        /// caller only if the native call completes.
        /// </summary>
        public static BaseUtilErrorCode SetFnKeyLocation(bool bSwap, ref bool bReboot)
        {
            BaseUtilErrorCode Error = BaseUtilErrorCode.SUCCESS;
            string Path = string.Empty;
            string sMethodName = (new StackTrace()).GetFrame(0).GetMethod().Name;

            try
            {
                LogUtil.Logger.Info("=================================== BaseUtillityInterface --" + sMethodName + " Enter ===================================");

                Error = BaseUtilityAPI.GetRainbowDllPath(out Path);
                if (Error != BaseUtilErrorCode.SUCCESS)
                {
                    return ReturnAndAddLog(Error, sMethodName);
                }

                LFPSETFNKEYLOCATION pFun = (LFPSETFNKEYLOCATION)GetBaseUtilityAPIAddress(Path, BASEUTILAPI_SETFNKEYLOCATION, typeof(LFPSETFNKEYLOCATION));
                Error = BaseAPIIsNull(pFun);
                if (Error != BaseUtilErrorCode.SUCCESS)
                {
                    return ReturnAndAddLog(Error, sMethodName);
                }

                Error = FreeHandle(pFun(bSwap, ref bReboot), sMethodName);
            }
            catch
            {
                Error = BaseUtilErrorCode.DLL_EXCEPTION;
            }

            return ReturnAndAddLog(Error, sMethodName);
        }

        /// <summary>
        /// Passes bEnable to SelectPrimaryFunction. The export reports through bReboot whether a
        /// restart is needed.
        /// </summary>
        public static BaseUtilErrorCode SelectPrimaryFunction(bool bEnable, ref bool bReboot)
        {
            BaseUtilErrorCode Error = BaseUtilErrorCode.SUCCESS;
            string Path = string.Empty;
            string sMethodName = (new StackTrace()).GetFrame(0).GetMethod().Name;

            try
            {
                LogUtil.Logger.Info("=================================== BaseUtillityInterface --" + sMethodName + " Enter ===================================");

                Error = BaseUtilityAPI.GetRainbowDllPath(out Path);
                if (Error != BaseUtilErrorCode.SUCCESS)
                {
                    return ReturnAndAddLog(Error, sMethodName);
                }

                LFPSELECTPRIMARYFUNCTION pFun = (LFPSELECTPRIMARYFUNCTION)GetBaseUtilityAPIAddress(Path, BASEUTILAPI_SELECTPRIMARYFUNCTION, typeof(LFPSELECTPRIMARYFUNCTION));
                Error = BaseAPIIsNull(pFun);
                if (Error != BaseUtilErrorCode.SUCCESS)
                {
                    return ReturnAndAddLog(Error, sMethodName);
                }

                Error = FreeHandle(pFun(bEnable, ref bReboot), sMethodName);
            }
            catch
            {
                Error = BaseUtilErrorCode.DLL_EXCEPTION;
            }

            return ReturnAndAddLog(Error, sMethodName);
        }

        /// <summary>
        /// Passes bEnable to the EnableFnSticky export and maps its bool result to SUCCESS or
        /// FAILED.
        /// </summary>
        public static BaseUtilErrorCode EnableFnSticky(bool bEnable)
        {
            BaseUtilErrorCode Error = BaseUtilErrorCode.SUCCESS;
            string Path = string.Empty;
            string sMethodName = (new StackTrace()).GetFrame(0).GetMethod().Name;

            try
            {
                LogUtil.Logger.Info("=================================== BaseUtillityInterface --" + sMethodName + " Enter ===================================");

                Error = BaseUtilityAPI.GetRainbowDllPath(out Path);
                if (Error != BaseUtilErrorCode.SUCCESS)
                {
                    return ReturnAndAddLog(Error, sMethodName);
                }

                LFPENABLEFNSTICKKEY pFun = (LFPENABLEFNSTICKKEY)GetBaseUtilityAPIAddress(Path, BASEUTILAPI_ENABLEFNSTICKKEY, typeof(LFPENABLEFNSTICKKEY));
                Error = BaseAPIIsNull(pFun);
                if (Error != BaseUtilErrorCode.SUCCESS)
                {
                    return ReturnAndAddLog(Error, sMethodName);
                }

                Error = FreeHandle(pFun(bEnable), sMethodName);
            }
            catch
            {
                Error = BaseUtilErrorCode.DLL_EXCEPTION;
            }

            return ReturnAndAddLog(Error, sMethodName);
        }

        /// <summary>
        /// Passes bLock to the LockFnLock export. As with the other setters, a false return from
        /// the export becomes FAILED.
        /// </summary>
        public static BaseUtilErrorCode LockFnLock(bool bLock)
        {
            BaseUtilErrorCode Error = BaseUtilErrorCode.SUCCESS;
            string Path = string.Empty;
            string sMethodName = (new StackTrace()).GetFrame(0).GetMethod().Name;

            try
            {
                LogUtil.Logger.Info("=================================== BaseUtillityInterface --" + sMethodName + " Enter ===================================");

                Error = BaseUtilityAPI.GetRainbowDllPath(out Path);
                if (Error != BaseUtilErrorCode.SUCCESS)
                {
                    return ReturnAndAddLog(Error, sMethodName);
                }

                LFPLOCKFNLOCK pFun = (LFPLOCKFNLOCK)GetBaseUtilityAPIAddress(Path, BASEUTILAPI_LOCKFNLOCK, typeof(LFPLOCKFNLOCK));
                Error = BaseAPIIsNull(pFun);
                if (Error != BaseUtilErrorCode.SUCCESS)
                {
                    return ReturnAndAddLog(Error, sMethodName);
                }

                Error = FreeHandle(pFun(bLock), sMethodName);
            }
            catch
            {
                Error = BaseUtilErrorCode.DLL_EXCEPTION;
            }

            return ReturnAndAddLog(Error, sMethodName);
        }

        /// <summary>
        /// Calls the RestartMachine export with no arguments. Whether the machine restarts depends
        /// entirely on the native side, and this method only reports the export's bool result as a
        /// code.
        /// </summary>
        public static BaseUtilErrorCode RestartMachine()
        {
            BaseUtilErrorCode Error = BaseUtilErrorCode.SUCCESS;
            string Path = string.Empty;
            string sMethodName = (new StackTrace()).GetFrame(0).GetMethod().Name;

            try
            {
                LogUtil.Logger.Info("=================================== BaseUtillityInterface --" + sMethodName + " Enter ===================================");

                Error = BaseUtilityAPI.GetRainbowDllPath(out Path);
                if (Error != BaseUtilErrorCode.SUCCESS)
                {
                    return ReturnAndAddLog(Error, sMethodName);
                }

                LFPRESTARTMACHINE pFun = (LFPRESTARTMACHINE)GetBaseUtilityAPIAddress(Path, BASEUTILAPI_RESTARTMACHINE, typeof(LFPRESTARTMACHINE));
                Error = BaseAPIIsNull(pFun);
                if (Error != BaseUtilErrorCode.SUCCESS)
                {
                    return ReturnAndAddLog(Error, sMethodName);
                }

                Error = FreeHandle(pFun(), sMethodName);
            }
            catch
            {
                Error = BaseUtilErrorCode.DLL_EXCEPTION;
            }

            return ReturnAndAddLog(Error, sMethodName);
        }

        /// <summary>
        /// Returns the version field of the DriverVer line in fn.inf, or null on any failure. The
        /// INF is looked up in the parent of the library's directory: for a library at
        /// C:\A\B\x.dll, fileDir is C:\A\B, rootDir is C:\A, and the file read is C:\A\fn.inf. This
        /// method does not load the library and does not touch DLL_HANDLE.
        /// </summary>
        public static string GetBaseUtilityVersion()
        {
            string path;
            if (GetRainbowDllPath(out path) != BaseUtilErrorCode.SUCCESS || string.IsNullOrEmpty(path))
            {
                LogUtil.Logger.Info("Rainbow DLL path not found or error.");
                return null;
            }

            try
            {
                string fileDir = Path.GetDirectoryName(path);
                if (string.IsNullOrEmpty(fileDir))
                    return null;

                // GetParent returns null at a drive root, and the null-conditional operator turns
                // that into a null rootDir, which the next check rejects.
                string rootDir = Directory.GetParent(fileDir)?.FullName;
                if (string.IsNullOrEmpty(rootDir))
                    return null;

                string infPath = Path.Combine(rootDir, "fn.inf");

                if (!File.Exists(infPath))
                    return null;

                string infContent = File.ReadAllText(infPath);

                Match match = Regex.Match(infContent, @"DriverVer\s*=\s*[0-9/]+\s*,\s*([0-9\.]+)", RegexOptions.IgnoreCase);

                // Group 1 holds the captured version. Trim removes any surrounding whitespace
                // before the value is returned.
                if (match.Success && match.Groups.Count > 1)
                {
                    return match.Groups[1].Value.Trim();
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Warn("GetDriverVersionFromInf exception: " + ex.Message);
            }

            return null;
        }

        /// <summary>
        /// Reads a configuration value into config through the GetShadowConfig export, using the
        /// same sequence as GetFunctionState.
        /// </summary>
        public static BaseUtilErrorCode GetShadowConfig(ref uint config)
        {
            BaseUtilErrorCode Error = BaseUtilErrorCode.SUCCESS;
            string Path = string.Empty;
            string sMethodName = (new StackTrace()).GetFrame(0).GetMethod().Name;

            try
            {
                LogUtil.Logger.Info("=================================== BaseUtillityInterface --" + sMethodName + " Enter ===================================");

                Error = BaseUtilityAPI.GetRainbowDllPath(out Path);
                if (Error != BaseUtilErrorCode.SUCCESS)
                {
                    return ReturnAndAddLog(Error, sMethodName);
                }

                LFPGETSHADOWCONFIG pFun = (LFPGETSHADOWCONFIG)GetBaseUtilityAPIAddress(Path, BASEUTILAPI_GETSHADOWCONFIG, typeof(LFPGETSHADOWCONFIG));
                Error = BaseAPIIsNull(pFun);
                if (Error != BaseUtilErrorCode.SUCCESS)
                {
                    return ReturnAndAddLog(Error, sMethodName);
                }

                Error = FreeHandle(pFun(ref config), sMethodName);
            }
            catch
            {
                Error = BaseUtilErrorCode.DLL_EXCEPTION;
            }

            return ReturnAndAddLog(Error, sMethodName);
        }

        /// <summary>
        /// Passes the two flags, in order, to the EnablePasswordPrivacy export and reports its
        /// result as SUCCESS or FAILED.
        /// </summary>
        public static BaseUtilErrorCode EnablePasswordPrivacy(bool bWindowsPwd, bool bApplicationPwd)
        {
            BaseUtilErrorCode Error = BaseUtilErrorCode.SUCCESS;
            string Path = string.Empty;
            string sMethodName = (new StackTrace()).GetFrame(0).GetMethod().Name;

            try
            {
                LogUtil.Logger.Info("=================================== BaseUtillityInterface --" + sMethodName + " Enter ===================================");

                Error = BaseUtilityAPI.GetRainbowDllPath(out Path);
                if (Error != BaseUtilErrorCode.SUCCESS)
                {
                    return ReturnAndAddLog(Error, sMethodName);
                }

                LFPENABLEPASSWORDPRIVACY pFun = (LFPENABLEPASSWORDPRIVACY)GetBaseUtilityAPIAddress(Path, BASEUTILAPI_ENABLE_PASSWORDPRIVACY, typeof(LFPENABLEPASSWORDPRIVACY));
                Error = BaseAPIIsNull(pFun);
                if (Error != BaseUtilErrorCode.SUCCESS)
                {
                    return ReturnAndAddLog(Error, sMethodName);
                }

                Error = FreeHandle(pFun(bWindowsPwd, bApplicationPwd), sMethodName);
            }
            catch
            {
                Error = BaseUtilErrorCode.DLL_EXCEPTION;
            }

            return ReturnAndAddLog(Error, sMethodName);
        }

        /// <summary>
        /// Passes level unchanged to SetShadowLevel. The method does not validate the value.
        /// </summary>
        public static BaseUtilErrorCode SetShadowLevel(uint level)
        {
            BaseUtilErrorCode Error = BaseUtilErrorCode.SUCCESS;
            string Path = string.Empty;
            string sMethodName = (new StackTrace()).GetFrame(0).GetMethod().Name;

            try
            {
                LogUtil.Logger.Info("=================================== BaseUtillityInterface --" + sMethodName + " Enter ===================================");

                Error = BaseUtilityAPI.GetRainbowDllPath(out Path);
                if (Error != BaseUtilErrorCode.SUCCESS)
                {
                    return ReturnAndAddLog(Error, sMethodName);
                }

                LFPSETSHADOWLEVEL pFun = (LFPSETSHADOWLEVEL)GetBaseUtilityAPIAddress(Path, BASEUTILAPI_SETSHADOWLEVEL, typeof(LFPSETSHADOWLEVEL));
                Error = BaseAPIIsNull(pFun);
                if (Error != BaseUtilErrorCode.SUCCESS)
                {
                    return ReturnAndAddLog(Error, sMethodName);
                }

                Error = FreeHandle(pFun(level), sMethodName);
            }
            catch
            {
                Error = BaseUtilErrorCode.DLL_EXCEPTION;
            }

            return ReturnAndAddLog(Error, sMethodName);
        }
        #endregion  //BaseUtility API

        /// <summary>
        /// Returns the same path GetRainbowDllPath resolves, but only when that call reports
        /// SUCCESS. Otherwise it returns an empty string, so callers test for empty rather than for
        /// an error code. It never loads the library.
        /// </summary>
        public static string GetVOIPDllPath()
        {
            string sLongPath = String.Empty;
            string sMethodName = (new StackTrace()).GetFrame(0).GetMethod().Name;

            try
            {
                LogUtil.Logger.Info("=================================== BaseUtillityInterface --" + sMethodName + " Enter ===================================");

                // On a missing registry value or a missing file, control falls out of the try
                // block to the empty-string return below.
                if (BaseUtilityAPI.GetRainbowDllPath(out sLongPath) == BaseUtilErrorCode.SUCCESS)
                {
                    return sLongPath;
                }
            }
            catch
            {
                LogUtil.Logger.Info("VOIP interface valicated false ");
                return String.Empty;
            }
            LogUtil.Logger.Info("VOIP interface valicated false ");
            return String.Empty;
        }
        /// <summary>
        /// Asks the IsSupportQuickClean export for a support flag, using the same sequence as
        /// GetFunctionState.
        /// </summary>
        public static BaseUtilErrorCode GetIsSupportQuickClean(ref bool isSupport)
        {
            // Setting isSupport to false first means that every failure path, including an early
            // return or an exception before the call, leaves the caller with false rather than a
            // stale value.
            isSupport = false;
            BaseUtilErrorCode Error = BaseUtilErrorCode.SUCCESS;
            string Path = string.Empty;
            string sMethodName = (new StackTrace()).GetFrame(0).GetMethod().Name;

            try
            {
                LogUtil.Logger.Info("=================================== BaseUtillityInterface --" + sMethodName + " Enter ===================================");

                Error = BaseUtilityAPI.GetRainbowDllPath(out Path);
                if (Error != BaseUtilErrorCode.SUCCESS)
                {
                    return ReturnAndAddLog(Error, sMethodName);
                }

                LFPGETISSUPPROT pFun = (LFPGETISSUPPROT)GetBaseUtilityAPIAddress(Path, BASEUTILAPI_GETISSUPPORT, typeof(LFPGETISSUPPROT));
                Error = BaseAPIIsNull(pFun);
                if (Error != BaseUtilErrorCode.SUCCESS)
                {
                    return ReturnAndAddLog(Error, sMethodName);
                }

                Error = FreeHandle(pFun(ref isSupport), sMethodName);
            }
            catch
            {
                Error = BaseUtilErrorCode.DLL_EXCEPTION;
            }

            return ReturnAndAddLog(Error, sMethodName);
        }
        /// <summary>
        /// Reads the F12 capability value through GetF12Capability. If the method fails before the
        /// call, the caller's value is unchanged.
        /// </summary>
        public static BaseUtilErrorCode GetF12Capability(ref uint pdwF12Capability)
        {
            BaseUtilErrorCode Error = BaseUtilErrorCode.SUCCESS;
            string Path = string.Empty;
            string sMethodName = (new StackTrace()).GetFrame(0).GetMethod().Name;

            try
            {
                LogUtil.Logger.Info("=================================== BaseUtillityInterface --" + sMethodName + " Enter ===================================");

                Error = BaseUtilityAPI.GetRainbowDllPath(out Path);
                if (Error != BaseUtilErrorCode.SUCCESS)
                {
                    return ReturnAndAddLog(Error, sMethodName);
                }

                LFPGETF12CAPABILITY pFun = (LFPGETF12CAPABILITY)GetBaseUtilityAPIAddress(Path, BASEUTILAPI_GETF12CAPABILITY, typeof(LFPGETF12CAPABILITY));
                Error = BaseAPIIsNull(pFun);
                if (Error != BaseUtilErrorCode.SUCCESS)
                {
                    return ReturnAndAddLog(Error, sMethodName);
                }

                Error = FreeHandle(pFun(ref pdwF12Capability), sMethodName);
            }
            catch
            {
                Error = BaseUtilErrorCode.DLL_EXCEPTION;
            }

            return ReturnAndAddLog(Error, sMethodName);
        }

        /// <summary>
        /// Reads the hotkey audio cue capability through the GetHotkeyAudioCueCapability export,
        /// using the same sequence as GetFunctionState.
        /// </summary>
        public static BaseUtilErrorCode IsSupportAudioCues(ref uint pdwCapability)
        {
            BaseUtilErrorCode Error = BaseUtilErrorCode.SUCCESS;
            string Path = string.Empty;
            string sMethodName = (new StackTrace()).GetFrame(0).GetMethod().Name;

            try
            {
                LogUtil.Logger.Info("=================================== BaseUtillityInterface --" + sMethodName + " Enter ===================================");

                Error = BaseUtilityAPI.GetRainbowDllPath(out Path);
                if (Error != BaseUtilErrorCode.SUCCESS)
                {
                    return ReturnAndAddLog(Error, sMethodName);
                }

                LFPGETAUDIOCUECAPABILITY pFun = (LFPGETAUDIOCUECAPABILITY)GetBaseUtilityAPIAddress(Path, BASEUTILAPI_GETAUDIOCUECAPABILITY, typeof(LFPGETAUDIOCUECAPABILITY));
                Error = BaseAPIIsNull(pFun);
                if (Error != BaseUtilErrorCode.SUCCESS)
                {
                    return ReturnAndAddLog(Error, sMethodName);
                }

                Error = FreeHandle(pFun(ref pdwCapability), sMethodName);
            }
            catch
            {
                Error = BaseUtilErrorCode.DLL_EXCEPTION;
            }

            return ReturnAndAddLog(Error, sMethodName);
        }

        /// <summary>
        /// Reads the audio cue capability for the F5 and F6 hotkeys through its own export. The
        /// steps and result mapping are the same as in IsSupportAudioCues.
        /// </summary>
        public static BaseUtilErrorCode GetF5F6HotkeyAudioCueCapability(ref uint pdwCapability)
        {
            BaseUtilErrorCode Error = BaseUtilErrorCode.SUCCESS;
            string Path = string.Empty;
            string sMethodName = (new StackTrace()).GetFrame(0).GetMethod().Name;

            try
            {
                LogUtil.Logger.Info("=================================== BaseUtillityInterface --" + sMethodName + " Enter ===================================");

                Error = BaseUtilityAPI.GetRainbowDllPath(out Path);
                if (Error != BaseUtilErrorCode.SUCCESS)
                {
                    return ReturnAndAddLog(Error, sMethodName);
                }

                LFPGETAUDIOCUEF5F6CAPABILITY pFun = (LFPGETAUDIOCUEF5F6CAPABILITY)GetBaseUtilityAPIAddress(Path, BASEUTILAPI_GETAUDIOCUEF5F6CAPABILITY, typeof(LFPGETAUDIOCUEF5F6CAPABILITY));
                Error = BaseAPIIsNull(pFun);
                if (Error != BaseUtilErrorCode.SUCCESS)
                {
                    return ReturnAndAddLog(Error, sMethodName);
                }

                Error = FreeHandle(pFun(ref pdwCapability), sMethodName);
            }
            catch
            {
                Error = BaseUtilErrorCode.DLL_EXCEPTION;
            }

            return ReturnAndAddLog(Error, sMethodName);
        }

        /// <summary>
        /// Unloads the cached library, if a handle is held, and resets the static handle, so a
        /// later wrapper call runs the trust check and loads the library again. This works on
        /// shared static state, so disposing any instance affects every caller. Calling it again is
        /// harmless, because a zero handle only produces a debug log line.
        /// </summary>
        public void Dispose()
        {
            LogUtil.Logger.Info("CleanupDLL-entry");
            // The lock is the same one the loader uses, so the library is not freed while another
            // thread is looking up an export through the handle.
            lock (_dllLock)
            {
                LogUtil.Logger.Info("CleanupDLL-entry-_dllLock");
                if (DLL_HANDLE != IntPtr.Zero)
                {
                    try
                    {
                        // FreeLibrary releases this process's reference to the module. Its return
                        // value is not checked, and only an exception is logged.
                        NativeMethods.FreeLibrary(DLL_HANDLE);
                        LogUtil.Logger.Info("Static cleanup: Unloaded BaseUtility DLL");
                    }
                    catch (Exception ex)
                    {
                        LogUtil.Logger.Error("Error during DLL cleanup: " + ex.Message);
                    }
                    finally
                    {
                        // The handle is cleared in finally, so it is reset even if FreeLibrary
                        // throws, and the next lookup does not reuse a handle that may be invalid.
                        DLL_HANDLE = IntPtr.Zero;
                    }
                }
                else
                {
                    LogUtil.Logger.Debug("CleanupDLL called but DLL_HANDLE is already null");
                }
            }
        }

    }
}
