/*
 * Keeps one process-wide registry of detection modules keyed by name, loading each either as a
 * managed class found by reflection or as a native DLL through DetectionModuleWrapper.
 * LoadAllModules feeds LoadModule three DLL names under one folder plus one internal module.
 * Callers then fetch a module with GetModule. UnloadModule and UnloadAllModules release native
 * handles before dropping entries. Every access to the dictionary locks the dictionary itself, so
 * loads, lookups and unloads from different threads never interleave.
 */
using System;
using System.Collections.Generic;

namespace VelleDex.IssueManager
{
    internal class DetectModuleManager
    {
        /// <summary>
        /// Marked volatile so that a thread seeing a non-null instance outside the lock also sees
        /// the fully constructed object.
        /// </summary>
        private static volatile DetectModuleManager _instance;
        private static readonly object _lockObject = new object();
        private Dictionary<string, IDetectionModule> _loadedModules = new Dictionary<string, IDetectionModule>();

        private DetectModuleManager()
        {
        }

        public static DetectModuleManager GetInstance()
        {
            // Double-checked locking: the outer test skips the lock once the instance exists, and
            // the inner test stops two threads that both saw null from each creating one.
            if (_instance == null)
            {
                lock (_lockObject)
                {
                    if (_instance == null)
                    {
                        _instance = new DetectModuleManager();
                    }
                }
            }
            return _instance;
        }

        /// <summary>
        /// An empty path means a managed module inside this assembly, named "VelleDex.Module." plus
        /// moduleName. A non-empty path means a native DLL.
        /// </summary>
        public bool LoadModule(string moduleName, string modulePath)
        {
            lock (_loadedModules)
            {
                // Handle internal module
                if (modulePath == string.Empty)
                {
                    // For "ProcessScanModule" the class looked up is
                    // "VelleDex.Module.ProcessScanModule", constructed with the module name as its
                    // one argument. A missing type, a constructor mismatch or a failed cast throws
                    // out of this method instead of returning false.
                    string internalModuleName = "VelleDex.Module." + moduleName;
                    var detectionmodule = ReflectionHelper.CreateInstance<DetectionInternalModule>(
                        internalModuleName, moduleName);
                    
                    // Initialize the internal module
                    try
                    {
                        // A failed initialization is only logged; the module is still registered
                        // and true is returned.
                        detectionmodule.Initialize();
                    }
                    catch (Exception ex)
                    {
                        Evritra.VantageService.Utilities.LogUtil.Logger.Error($"Failed to initialize internal module {moduleName}: {ex.Message}");
                    }
                    
                    // The duplicate check below is not reached on this branch, so loading the same
                    // internal name again replaces the stored instance with a new one.
                    _loadedModules[moduleName] = detectionmodule;                   
                    return true;
                }

                // Prevent duplicate loading modules
                if (_loadedModules.ContainsKey(moduleName))
                {
                    // A repeat load counts as success and leaves the existing wrapper untouched,
                    // so a different modulePath for the same name is not loaded.
                    Evritra.VantageService.Utilities.LogUtil.Logger.Info($"Module {moduleName} is already loaded.");
                    return true;
                }

                // Create a DetectionModuleWrapper and load the module
                DetectionModuleWrapper module = new DetectionModuleWrapper(modulePath, moduleName);
                // Only a DLL whose handle was obtained is initialized and registered. The
                // wrapper's Initialize logs rather than throws when its export is missing or
                // fails.
                if (module.LoadModule())
                {
                    module.Initialize();
                    _loadedModules[moduleName] = module;
                    Evritra.VantageService.Utilities.LogUtil.Logger.Info($"Module {moduleName} loaded and registered.");
                    return true;
                }

                Evritra.VantageService.Utilities.LogUtil.Logger.Error($"Failed to load module {moduleName} from path {modulePath}.");
                return false;
            }
        }

        public void LoadAllModules(string modulesPath)
        {
            // Each path has modulesPath as its prefix, and the wrapper later combines it with the
            // executing assembly's folder, so a rooted modulesPath is used as is. Return values
            // are ignored, so one failed module does not stop the rest.
            LoadModule("AudioModule", modulesPath + "\\AudioModule.dll");
            LoadModule("CameraModule", modulesPath + "\\CameraModule.dll");
            LoadModule("TouchPadModule", modulesPath + "\\TouchPadModule.dll");
            LoadModule("ProcessScanModule", string.Empty);
        }

        public void UnloadModule(string moduleName)
        {
            lock (_loadedModules)
            {
                if (_loadedModules.TryGetValue(moduleName, out var module))
                {
                    // Release the native module before unloading from the dictionary.
                    if (module is DetectionModuleWrapper wrapper)
                    {
                        // The native library is freed before its entry is removed, so no
                        // registered entry points at a freed handle. Internal modules have nothing
                        // to free and are simply removed.
                        wrapper.UnloadModule();
                        Evritra.VantageService.Utilities.LogUtil.Logger.Info($"Unloaded native module resources for {moduleName}");
                    }

                    _loadedModules.Remove(moduleName);
                    Evritra.VantageService.Utilities.LogUtil.Logger.Info($"Module {moduleName} unloaded and unregistered.");
                }
                else
                {
                    Evritra.VantageService.Utilities.LogUtil.Logger.Warn($"Module {moduleName} is not loaded, cannot unload.");
                }
            }
        }

        /// <summary>
        /// Unload all loaded modules to release resources.
        /// </summary>
        public void UnloadAllModules()
        {
            lock (_loadedModules)
            {
                // Each release has its own try, so one throwing module does not stop the others.
                // Clearing after the loop, rather than removing inside it, keeps the enumeration
                // valid.
                foreach (var kv in _loadedModules)
                {
                    try
                    {
                        if (kv.Value is DetectionModuleWrapper wrapper)
                        {
                            wrapper.UnloadModule();
                        }
                    }
                    catch (Exception ex)
                    {
                        Evritra.VantageService.Utilities.LogUtil.Logger.Error($"Exception unloading module {kv.Key}: {ex.Message}");
                    }
                }

                _loadedModules.Clear();
                Evritra.VantageService.Utilities.LogUtil.Logger.Info("All modules have been unloaded.");
            }
        }
        public IDetectionModule GetModule(string moduleName)
        {
            lock (_loadedModules)
            {
                // Returns null for an unknown name, so callers must check before calling detection
                // or repair.
                if (_loadedModules.TryGetValue(moduleName, out var module))
                {
                    return module;
                }

                Evritra.VantageService.Utilities.LogUtil.Logger.Warn($"Module {moduleName} is not loaded.");
                return null;
            }
        }
    }
}
