/*
 * Binds one native detection DLL at run time. LoadModule resolves its path against the executing
 * assembly's folder, registers that folder for dependency lookup and loads the library. After
 * that, Initialize, Handle_Detect_Issues and Handle_Fix_Issues look up an export by name on each
 * call and invoke it through a Cdecl delegate. Native results arrive as BSTR pointers that are
 * copied into strings and freed here. UnloadModule releases the two pieces of state LoadModule
 * creates, the library handle and the search-directory cookie.
 */
using VelleDex.Config;
using System;
using System.Reflection;
using System.Runtime.InteropServices;


namespace VelleDex.IssueManager
{
    /// <summary>
    /// Implementation of detection module wrapper for dynamically loading native detection modules
    /// </summary>
    public class DetectionModuleWrapper : IDetectionModule
    {
        /// <summary>
        /// Export names passed to GetProcAddress; they must match the DLL's exported symbols
        /// exactly.
        /// </summary>
        private const string MODULE_INIT_FUNCTION = "Initialize";
        private const string DETECTION_FUNCTION = "Handle_Detect_Issues";
        private const string REPAIR_FUNCTION = "Handle_Fix_Issues";

        // LOAD_LIBRARY_SEARCH_USER_DIRS | LOAD_LIBRARY_SEARCH_SYSTEM32
        private const uint ModuleLoadFlags = 0x00000400u | 0x00000800u;

        /// <summary>
        /// Zero until LoadLibraryEx succeeds and again after UnloadModule; the detect and repair
        /// calls use it as their loaded test.
        /// </summary>
        private IntPtr _moduleHandle;
        private string _modulePath;
        private string _moduleName;
        /// <summary>
        /// Cookie returned by AddDllDirectory, kept so UnloadModule can remove the same directory
        /// from the search list.
        /// </summary>
        private IntPtr _dllDirectoryCookie = IntPtr.Zero;

        public DetectionModuleWrapper(string modulePath, string moduleName)
        {
            _modulePath = modulePath;
            _moduleName = moduleName;
        }

        public bool LoadModule()
        {
            try
            {
                // Convert relative path to absolute path
                string execDirectory = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly()?.Location) ?? AppDomain.CurrentDomain.BaseDirectory;
                string absolutePath = _modulePath;
                // Path.Combine returns _modulePath unchanged when it is rooted. Otherwise
                // "Modules\\AudioModule.dll" becomes "<exe folder>\\Modules\\AudioModule.dll".
                absolutePath = System.IO.Path.Combine(execDirectory, _modulePath);

                // Add module directory to DLL search path so the loader can resolve dependent DLLs
                string moduleDir = System.IO.Path.GetDirectoryName(absolutePath);
                // A failure to register the folder is only a warning and loading still goes ahead.
                if (!string.IsNullOrEmpty(moduleDir))
                {
                    try
                    {
                        _dllDirectoryCookie = NativeAPIHelper.AddDllDirectory(moduleDir);
                        Evritra.VantageService.Utilities.LogUtil.Logger.Info($"Added DLL directory '{moduleDir}' for module {_moduleName}");
                    }
                    catch (Exception addDirEx)
                    {
                        Evritra.VantageService.Utilities.LogUtil.Logger.Warn($"Failed to add DLL directory '{moduleDir}': {addDirEx.Message}");
                    }
                }

                if (!string.IsNullOrEmpty(absolutePath))
                {
                    // With these flags the DLL's dependencies are searched for only in directories
                    // added through AddDllDirectory and in System32, which is why the module's own
                    // folder was added above.
                    _moduleHandle = NativeAPIHelper.LoadLibraryEx(absolutePath, IntPtr.Zero, ModuleLoadFlags);
                }

                // Reached with a zero handle both when LoadLibraryEx fails and when the path is
                // empty. Any directory cookie added above stays registered until UnloadModule
                // removes it.
                if (_moduleHandle == IntPtr.Zero)
                {
                    Evritra.VantageService.Utilities.LogUtil.Logger.Error($"Failed to load module: {_modulePath}");
                    return false;
                }

                Evritra.VantageService.Utilities.LogUtil.Logger.Info($"Module loaded successfully: {_modulePath}");
                return true;
            }
            catch (Exception ex)
            {
                Evritra.VantageService.Utilities.LogUtil.Logger.Error($"Exception loading module {_modulePath}: {ex.Message}");
                return false;
            }
        }

        public void UnloadModule()
        {
            // Both releases check for zero and reset their field, so calling UnloadModule twice,
            // or on a module that never loaded, does nothing further.
            if (_moduleHandle != IntPtr.Zero)
            {
                NativeAPIHelper.FreeLibrary(_moduleHandle);
                _moduleHandle = IntPtr.Zero;
                Evritra.VantageService.Utilities.LogUtil.Logger.Info($"Module unloaded: {_modulePath}");
            }
            if (_dllDirectoryCookie != IntPtr.Zero)
            {
                try
                {
                    NativeAPIHelper.RemoveDllDirectory(_dllDirectoryCookie);
                    _dllDirectoryCookie = IntPtr.Zero;
                    Evritra.VantageService.Utilities.LogUtil.Logger.Info($"Removed DLL directory for module {_moduleName}");
                }
                catch (Exception rmEx)
                {
                    Evritra.VantageService.Utilities.LogUtil.Logger.Warn($"Failed to remove DLL directory cookie for {_moduleName}: {rmEx.Message}");
                }
            }
        }

        public void Initialize()
        {
            // Logged before the export is resolved, so this line appears even when Initialize is
            // missing or fails.
            Evritra.VantageService.Utilities.LogUtil.Logger.Info($"Module {_moduleName} initialized.");

            try
            {
                // Nothing is returned, so the caller cannot tell a missing export or a failed call
                // from success; both are only logged.
                IntPtr funcPtr = NativeAPIHelper.GetProcAddress(_moduleHandle, MODULE_INIT_FUNCTION);
                if (funcPtr == IntPtr.Zero)
                {
                    Evritra.VantageService.Utilities.LogUtil.Logger.Error($"Function {MODULE_INIT_FUNCTION} not found in {_moduleName}");
                    return;
                }

                InitializeDelegate func = Marshal.GetDelegateForFunctionPointer<InitializeDelegate>(funcPtr);
                func();
                return;
            }
            catch (Exception ex)
            {
                Evritra.VantageService.Utilities.LogUtil.Logger.Error($"Error calling {MODULE_INIT_FUNCTION} from {_moduleName}: {ex.Message}");
            }
        }

        public string Handle_Detect_Issues(IssueTrackHandler trackhander)
        {
            // A module that never loaded or was unloaded yields null, the same value as a missing
            // export, a null result or an error.
            if (_moduleHandle == IntPtr.Zero)
            {
                return null;
            }

            try
            {
                IntPtr funcPtr = NativeAPIHelper.GetProcAddress(_moduleHandle, DETECTION_FUNCTION);
                if (funcPtr == IntPtr.Zero)
                {
                    Evritra.VantageService.Utilities.LogUtil.Logger.Error($"Function {DETECTION_FUNCTION} not found in {_moduleName}");
                    return null;
                }


                DetectIssuesWithCallbackDelegate func = Marshal.GetDelegateForFunctionPointer<DetectIssuesWithCallbackDelegate>(funcPtr);
                // The export receives the request string, a callback for reporting issues and the
                // cancel event handle. The callback delegate is only an argument of this call, so
                // it is kept reachable just until func returns.
                IntPtr resultPtr = func(trackhander.GetIssueDetectRequest(), trackhander.OnDetectedIssue, trackhander.GetCancelEvent());

                if (resultPtr == IntPtr.Zero)
                {
                    Evritra.VantageService.Utilities.LogUtil.Logger.Warn($"Module {_moduleName} returned null from {DETECTION_FUNCTION}");
                    return null;
                }
                
                try
                {
                    // The BSTR belongs to the caller: it is copied into a managed string, freed,
                    // and the pointer cleared so it is not used again.
                    string jsonResult = Marshal.PtrToStringBSTR(resultPtr);
                    Marshal.FreeBSTR(resultPtr);
                    resultPtr = IntPtr.Zero;
                    
                    Evritra.VantageService.Utilities.LogUtil.Logger.Info($"Module {_moduleName} detection completed, got {jsonResult.Length} bytes of JSON");
                    return jsonResult;
                }
                catch (System.Threading.ThreadAbortException tae)
                {
                    Evritra.VantageService.Utilities.LogUtil.Logger.Error($"Thread aborted during Marshal.PtrToStringBSTR: {tae}");
                    return null;
                }
                catch (Exception ex)
                {
                    Evritra.VantageService.Utilities.LogUtil.Logger.Error($"Error during Marshal.PtrToStringBSTR: {ex.Message}");
                    return null;
                }
            }
            catch (Exception ex)
            {
                Evritra.VantageService.Utilities.LogUtil.Logger.Error($"Error calling {DETECTION_FUNCTION} from {_moduleName}: {ex.Message}");
                return null;
            }
        }

        public string Handle_Fix_Issues(string issueJson)
        {           
            if (_moduleHandle == IntPtr.Zero)
            {
                return null;
            }

            Evritra.VantageService.Utilities.LogUtil.Logger.Info($"{REPAIR_FUNCTION} start");
            try
            {
                IntPtr funcPtr = NativeAPIHelper.GetProcAddress(_moduleHandle, REPAIR_FUNCTION);
                if (funcPtr == IntPtr.Zero)
                {
                    Evritra.VantageService.Utilities.LogUtil.Logger.Error($"Function {REPAIR_FUNCTION} not found in {_moduleName}");
                    return null;
                }

                FixIssuesDelegate func = Marshal.GetDelegateForFunctionPointer<FixIssuesDelegate>(funcPtr);
                // issueJson is passed as a UTF-16 pointer that is valid only for the duration of
                // this call.
                IntPtr resultPtr = func(issueJson);

                if (resultPtr == IntPtr.Zero)
                {
                    Evritra.VantageService.Utilities.LogUtil.Logger.Warn($"Module {_moduleName} returned null from {REPAIR_FUNCTION}");
                    return null;
                }

                // Here conversion and freeing share the outer try, so an error in them is logged
                // as a failed repair call.
                string jsonResult = Marshal.PtrToStringBSTR(resultPtr);
                Marshal.FreeBSTR(resultPtr);
                resultPtr = IntPtr.Zero;
                Evritra.VantageService.Utilities.LogUtil.Logger.Info($"Module {_moduleName} repair completed, got {jsonResult.Length} bytes of result JSON");
                return jsonResult;
            }
            catch (Exception ex)
            {
                Evritra.VantageService.Utilities.LogUtil.Logger.Error($"Error calling {REPAIR_FUNCTION} from {_moduleName}: {ex.Message}");
                return null;
            }
        }

        // Export function delegate type
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public delegate void InitializeDelegate();

        // Export function delegate type
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public delegate IntPtr DetectIssuesDelegate([MarshalAs(UnmanagedType.LPWStr)] string EventInfo);

        /// <summary>
        /// Detection export: request text, report callback and cancel event handle in, BSTR pointer
        /// out.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public delegate IntPtr DetectIssuesWithCallbackDelegate([MarshalAs(UnmanagedType.LPWStr)] string eventinfo, IssueReportCallback callback, IntPtr cancel_event);

        /// <summary>
        /// The callback's int result is marshalled as a 32-bit value back to the native caller; its
        /// meaning is set by the handler passed in.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        [return: MarshalAs(UnmanagedType.I4)]
        public delegate int IssueReportCallback([MarshalAs(UnmanagedType.LPWStr)] string detectedIssue);

        /// <summary>
        /// Repair export: issue JSON in as a wide string, BSTR result out, which the caller frees.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public delegate IntPtr FixIssuesDelegate([MarshalAs(UnmanagedType.LPWStr)] string issueJson);
    }
}
