/*
 * Manages the EvritraSweepstakes folder under the add-in's UsageReminder registry key and reads
 * machine information from a file. GetRegistry is private and runs only from the constructor. It
 * loads the folder, or on first use creates each level from AddinRegistryRoot down and copies the
 * legacy plugin-tree EvritraSweepstakes key into it recursively. Reads and writes share one
 * _container field. GetADRegistry and GetOOBEPlugInRegistry replace that field, so every call made
 * after them works on the container they loaded.
 */
using Evritra.Modern.CoreTypes.Contracts.SystemInformation;
using Evritra.Modern.Utilities.Services.Wrappers.Settings;
using System.IO;

namespace UsageReminder

{
    /// <summary>This class stores/retrieves info in/out of EvritraSweepstakes registry folder</summary>
    public class EvritraSweepstakesRegistryAgent
    {
        /// <summary>
        /// Single container behind every get and set. A null value makes reads return an empty
        /// string and writes return false.
        /// </summary>
        private IContainer _container;
        /// <summary>
        /// All container loads in this class go through this registry-backed system.
        /// </summary>
        private IContainerSystem _iContainerSystem = new RegistrySystem();

        /// <summary>
        /// default constructor
        /// </summary>
        public EvritraSweepstakesRegistryAgent()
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
            // Starts as an empty string, which is also the result when the value name is not
            // found.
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
        private void GetRegistry()
        {
            // Final target path ends in EvritraSweepstakes under AddinRegistryRoot,
            // EvritraCompanionAppAddin and UsageReminder.
            string fullPath = Path.Combine(Constants.AddinRegistryRoot, Constants.EvritraCompanionAppAddin,
                Constants.UsageReminder, Constants.EvritraSweepstakes);

            // Load the usage container
            _container = _iContainerSystem.LoadContainer(fullPath);
            // The folder is built and migrated only when loading it fails. Once it exists, later
            // instances load it directly and never copy again.
            if (_container == null)
            {
                // Create sub-containers if not available
                _container = _iContainerSystem.LoadContainer(Constants.AddinRegistryRoot);
                if (_container != null)
                {
                    // Each parent level is reopened by its full path after its child is created,
                    // so the next creation happens at the correct depth.
                    _container.CreateSubContainer(Constants.EvritraCompanionAppAddin);
                    _container = _iContainerSystem.LoadContainer(Path.Combine(Constants.AddinRegistryRoot, Constants.EvritraCompanionAppAddin));
                    if (_container != null)
                    {
                        _container.CreateSubContainer(Constants.UsageReminder);
                        _container = _iContainerSystem.LoadContainer(Path.Combine(Constants.AddinRegistryRoot, Constants.EvritraCompanionAppAddin, Constants.UsageReminder));
                        if (_container != null)
                        {
                            _container.CreateSubContainer(Constants.EvritraSweepstakes);
                            _container = _iContainerSystem.LoadContainer(Path.Combine(Constants.AddinRegistryRoot, Constants.EvritraCompanionAppAddin, Constants.UsageReminder, Constants.EvritraSweepstakes));
                            // Migration runs right after the folder is created, before any value
                            // is read from it.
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
            // Source lives under RegistryRoot and EvritraCompanionAppPlugin. If it is absent, no
            // copy occurs and the new folder stays empty.
            var sourceContainer = _iContainerSystem.LoadContainer(Path.Combine(Constants.RegistryRoot,
                Constants.EvritraCompanionAppPlugin, Constants.UsageReminder,
                Constants.EvritraSweepstakes));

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
            // Depth-first copy: this level's values in string form first, then every
            // sub-container, each created on the target before recursing into it.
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
            // Swaps the working container to the AD root, so later GetRegistryValue and
            // SetRegistryValues calls no longer touch EvritraSweepstakes.
            _container = _iContainerSystem.LoadContainer(Constants.ADRegistryRoot);
            return _container;
        }

        /// <summary>
        /// Gets the OOBE Plugin Version registry
        /// </summary>
        /// <returns></returns>
        public IContainer GetOOBEPlugInRegistry()
        {
            // Swaps the working container to the OOBE plugin version root. The same effect on
            // later calls applies here as for GetADRegistry.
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
                // SetValue's result is returned directly; false is returned when no container is
                // loaded.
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
            // Null is returned when the machine-information file is absent; otherwise its entire
            // text is deserialized into a MachineInformation.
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
