/*
 * Wraps the DravaVel folder under the add-in's UsageReminder registry key, and also reads a
 * machine-information file from disk. The constructor runs GetRegistry, which opens the folder. If
 * the folder is missing, GetRegistry creates each level below AddinRegistryRoot, reopens each one,
 * and seeds the result with a recursive copy of the legacy plugin-tree DravaVel key. All reads and
 * writes go through the single _container field. GetADRegistry and GetOOBEPlugInRegistry replace
 * that field, so values are read from or written to whichever container was loaded last.
 */
using Evritra.Modern.CoreTypes.Contracts.SystemInformation;
using Evritra.Modern.Utilities.Services.Wrappers.Settings;
using System.IO;

namespace UsageReminder
{
    /// <summary>This class stores/retrieves info in/out of DravaVel registry folder</summary>
    public class DravaVelRegistryAgent
    {
        /// <summary>
        /// Current working container, shared by the getters and SetRegistryValues. It is null when
        /// no load succeeded.
        /// </summary>
        private IContainer _container;
        private IContainerSystem _iContainerSystem = new RegistrySystem();

        /// <summary>
        /// default constructor
        /// </summary>
        public DravaVelRegistryAgent()
        {
            GetRegistry();
        }

        /// <summary>
        /// Retrieve Registry value
        /// </summary>
        /// <param name="registryName"></param>
        /// <returns></returns>
        public string GetRegistryValue(string registryName)
        {
            // Missing container and missing value both yield an empty string rather than null.
            string registryValue = string.Empty;
            if (_container != null)
            {
                IContainerValue container = _container.GetValue(registryName);
                registryValue = container != null ? container.GetValueAsString() : registryValue;
            }
            return registryValue;
        }


        /// <summary>
        /// Gets the registry
        /// </summary>
        public void GetRegistry()
        {
            // Full target is AddinRegistryRoot, then EvritraCompanionAppAddin, then UsageReminder,
            // then DravaVel.
            string fullPath = Path.Combine(Constants.AddinRegistryRoot, Constants.EvritraCompanionAppAddin, 
                Constants.UsageReminder, Constants.DravaVel);

            // Load the usage container
            _container = _iContainerSystem.LoadContainer(fullPath);
            // Null here means first use on this machine. Only this branch builds the path and
            // migrates the legacy data; later constructions load the folder directly and skip the
            // copy.
            if (_container == null)
            {
                // Create sub-containers if not available
                _container = _iContainerSystem.LoadContainer(Constants.AddinRegistryRoot);
                if (_container != null)
                {
                    // Creation is done one level at a time, reloading by full path after each
                    // step, so that the next child is created inside the level just made.
                    _container.CreateSubContainer(Constants.EvritraCompanionAppAddin);
                    _container = _iContainerSystem.LoadContainer(Path.Combine(Constants.AddinRegistryRoot, Constants.EvritraCompanionAppAddin));
                    if (_container != null)
                    {
                        _container.CreateSubContainer(Constants.UsageReminder);
                        _container = _iContainerSystem.LoadContainer(Path.Combine(Constants.AddinRegistryRoot, Constants.EvritraCompanionAppAddin, Constants.UsageReminder));
                        if (_container != null)
                        {
                            _container.CreateSubContainer(Constants.DravaVel);
                            _container = _iContainerSystem.LoadContainer(Path.Combine(Constants.AddinRegistryRoot, Constants.EvritraCompanionAppAddin, Constants.UsageReminder, Constants.DravaVel));
                            // Seeds the new DravaVel folder from the legacy key so earlier stored
                            // values carry over.
                            CopyFromLegacy(_container);
                        }

                    }
                }

            }

        }

        /// <summary>
        /// Copies from the legacy storage
        /// </summary>
        /// <param name="targetContainer"></param>
        private void CopyFromLegacy(IContainer targetContainer)
        {
            // Legacy key path: RegistryRoot, EvritraCompanionAppPlugin, UsageReminder, DravaVel.
            // If it is not found the migration is skipped silently.
            var sourceContainer = _iContainerSystem.LoadContainer(Path.Combine(Constants.RegistryRoot,
                Constants.EvritraCompanionAppPlugin, Constants.UsageReminder,
                Constants.DravaVel));

            if (sourceContainer != null)
            {
                CopySubContainer(sourceContainer, targetContainer);
            }
        }

        /// <summary>
        /// Copies the registry recursively to a sub-container
        /// </summary>
        /// <param name="source"></param>
        /// <param name="target"></param>
        private void CopySubContainer(IContainer source, IContainer target)
        {
            // Values at this level are written first, as strings; then each named sub-container is
            // created on the target and filled by recursing. A source tree two levels deep
            // therefore yields a target tree of the same shape.
            foreach (var val in source.GetValues())
            {
                target.SetValue(val.GetName(), val.GetValueAsString());
            }
            foreach (var subKey in source.GetSubContainerNames())
            {
                target.CreateSubContainer(subKey);
                var targetSubContainer = target.GetSubContainer(subKey);
                var sourceSubContainer = source.GetSubContainer(subKey);
                CopySubContainer(sourceSubContainer, targetSubContainer);
            }
        }

        /// <summary>
        /// Retrieves AD Registry as base container
        /// </summary>
        /// <returns></returns>
        public IContainer GetADRegistry()
        {
            // Replaces _container; subsequent value reads and writes on this object then target
            // the AD root.
            _container = _iContainerSystem.LoadContainer(Constants.ADRegistryRoot);
            return _container;
        }

        /// <summary>
        /// Gets the OOBE Plugin Version registry
        /// </summary>
        /// <returns></returns>
        public IContainer GetOOBEPlugInRegistry()
        {
            // Same redirection as GetADRegistry, but to the OOBE plugin version root. The DravaVel
            // folder is no longer used by this instance afterward.
            _container = _iContainerSystem.LoadContainer(Constants.OOBEPlugInVersionRoot);
            return _container;
        }

        /// <summary>
        /// Set Registry Values
        /// </summary>
        /// <param name="notificationId"></param>
        /// <param name="current"></param>
        /// <returns></returns>
        internal bool SetRegistryValues(string notificationId, string current)
        {
            bool ret = false;
            if (_container != null)
            {
                // Returns whatever SetValue reports; false when there is no container.
                ret = _container.SetValue(notificationId, current);
            }
            return ret;
        }

        /// <summary>
        /// Deserialize machine information into text string
        /// </summary>
        /// <returns></returns>
        internal MachineInformation GetMachineInformation()
        {
            MachineInformation machineInformation = null;
            // Returns null when the file is absent. When the file exists, its whole text is handed
            // to the Serializer to build a MachineInformation.
            if (File.Exists(Constants.MachineInformation))
            {
                machineInformation =
                    Evritra.Modern.Utilities.Services.Serializer.Deserialize<MachineInformation>(
                        File.ReadAllText(Constants.MachineInformation));
            }
            return machineInformation;
        }
    }
}
