/*
 * Keeps a registry container for the SystemUpdate folder under the add-in's UsageReminder key and
 * exposes string reads and writes on it. The constructor runs GetRegistry, which loads
 * SystemUpdate. On first use, GetRegistry creates each missing level from AddinRegistryRoot down,
 * reloading after every step, and seeds the folder with a recursive copy of the legacy plugin-tree
 * SystemUpdate key. Value access goes through the single _container field, which GetADRegistry can
 * redirect to the AD root.
 */
using Evritra.Modern.CoreTypes.Contracts.SystemInformation;
using Evritra.Modern.Utilities.Services.Wrappers.Settings;
using System.IO;

namespace UsageReminder
{
    /// <summary>This class stores/retrieves info in/out of SystemUpdate registry folder</summary>
    public class SystemUpdateRegistryAgent
    {
        /// <summary>
        /// Working container for every get and set. When it is null, reads return an empty string
        /// and writes return false.
        /// </summary>
        private IContainer _container;
        /// <summary>
        /// Every container load in this class goes through this registry-backed system.
        /// </summary>
        private IContainerSystem _iContainerSystem = new RegistrySystem();

        /// <summary>
        /// default constructor
        /// </summary>
        public SystemUpdateRegistryAgent()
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
            // Returns an empty string when the container is null or the named value is absent; no
            // distinction is made between the two.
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
            // Target folder path is AddinRegistryRoot, EvritraCompanionAppAddin, UsageReminder,
            // SystemUpdate.
            string fullPath = Path.Combine(Constants.AddinRegistryRoot, Constants.EvritraCompanionAppAddin,
                Constants.UsageReminder, Constants.SystemUpdate);

            // Load the usage container
            _container = _iContainerSystem.LoadContainer(fullPath);
            // Null means the SystemUpdate folder has not been created yet. Building it and copying
            // legacy data happen only here, so the copy runs once.
            if (_container == null)
            {
                // Create sub-containers if not available
                _container = _iContainerSystem.LoadContainer(Constants.AddinRegistryRoot);
                if (_container != null)
                {
                    // One level is created per step, and the parent is reopened by full path so
                    // that each new child lands beneath the level just created.
                    _container.CreateSubContainer(Constants.EvritraCompanionAppAddin);
                    _container = _iContainerSystem.LoadContainer(Path.Combine(Constants.AddinRegistryRoot, Constants.EvritraCompanionAppAddin));
                    if (_container != null)
                    {
                        _container.CreateSubContainer(Constants.UsageReminder);
                        _container = _iContainerSystem.LoadContainer(Path.Combine(Constants.AddinRegistryRoot, Constants.EvritraCompanionAppAddin, Constants.UsageReminder));
                        if (_container != null)
                        {
                            _container.CreateSubContainer(Constants.SystemUpdate);
                            _container = _iContainerSystem.LoadContainer(Path.Combine(Constants.AddinRegistryRoot, Constants.EvritraCompanionAppAddin, Constants.UsageReminder, Constants.SystemUpdate));
                            // The legacy data is copied into the new folder immediately after it
                            // is made.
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
            // Reads from RegistryRoot, EvritraCompanionAppPlugin, UsageReminder, SystemUpdate;
            // when that key is absent the new folder stays empty.
            var sourceContainer = _iContainerSystem.LoadContainer(Path.Combine(Constants.RegistryRoot,
                Constants.EvritraCompanionAppPlugin, Constants.UsageReminder,
                Constants.SystemUpdate));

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
            // Depth-first copy: values of this level are written as strings, then each
            // sub-container is created on the target and filled recursively.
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
            // Overwrites _container with the AD root, so subsequent value reads and writes on this
            // instance leave SystemUpdate.
            _container = _iContainerSystem.LoadContainer(Constants.ADRegistryRoot);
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
                // Returns the result reported by SetValue; false when no container is loaded.
                ret = _container.SetValue(notificationId, current);
            }
            return ret;
        }
    }
}
