/*
 * Holds one registry container for the Privacy folder under the add-in's UsageReminder key and
 * reads and writes string values in it. Construction calls GetRegistry, which loads Privacy. If
 * Privacy is missing, GetRegistry creates every level beneath AddinRegistryRoot, reopening each
 * one in turn, and then copies the legacy plugin-tree Privacy key into the new folder recursively.
 * GetRegistryValue and SetRegistryValues use whatever _container holds at call time. GetADRegistry
 * replaces it with the AD root.
 */
using Evritra.Modern.CoreTypes.Contracts.SystemInformation;
using Evritra.Modern.Utilities.Services.Wrappers.Settings;
using System.IO;


namespace UsageReminder
{
    /// <summary>This class stores/retrieves info in/out of privacy registry folder</summary>
    public class PrivacyRegistryAgent
    {
        /// <summary>
        /// Target of all reads and writes. It stays null if no load succeeded, making reads return
        /// an empty string and writes return false.
        /// </summary>
        private IContainer _container;
        /// <summary>
        /// One registry-backed container system serves every load in this class.
        /// </summary>
        private IContainerSystem _iContainerSystem = new RegistrySystem();

        /// <summary>
        /// default constructor
        /// </summary>
        public PrivacyRegistryAgent()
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
            // The empty default doubles as the answer for a missing container or a missing value
            // name.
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
            // Path parts are AddinRegistryRoot, EvritraCompanionAppAddin, UsageReminder and
            // Privacy.
            string fullPath = Path.Combine(Constants.AddinRegistryRoot, Constants.EvritraCompanionAppAddin,
                Constants.UsageReminder, Constants.Privacy);

            // Load the usage container
            _container = _iContainerSystem.LoadContainer(fullPath);
            // Only a failed load leads to creation and migration, so the legacy copy happens just
            // once, when the Privacy folder is first made.
            if (_container == null)
            {
                // Create sub-containers if not available
                _container = _iContainerSystem.LoadContainer(Constants.AddinRegistryRoot);
                if (_container != null)
                {
                    // Each child is created on its loaded parent and then opened by its full path,
                    // giving the next step a container at the right depth.
                    _container.CreateSubContainer(Constants.EvritraCompanionAppAddin);
                    _container = _iContainerSystem.LoadContainer(Path.Combine(Constants.AddinRegistryRoot, Constants.EvritraCompanionAppAddin));
                    if (_container != null)
                    {
                        _container.CreateSubContainer(Constants.UsageReminder);
                        _container = _iContainerSystem.LoadContainer(Path.Combine(Constants.AddinRegistryRoot, Constants.EvritraCompanionAppAddin, Constants.UsageReminder));
                        if (_container != null)
                        {
                            _container.CreateSubContainer(Constants.Privacy);
                            _container = _iContainerSystem.LoadContainer(Path.Combine(Constants.AddinRegistryRoot, Constants.EvritraCompanionAppAddin, Constants.UsageReminder, Constants.Privacy));
                            // Copies the legacy Privacy data into the new folder before any caller
                            // can read from it.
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
            // Legacy location is RegistryRoot, EvritraCompanionAppPlugin, UsageReminder, Privacy.
            // A missing source means nothing is copied.
            var sourceContainer = _iContainerSystem.LoadContainer(Path.Combine(Constants.RegistryRoot,
                Constants.EvritraCompanionAppPlugin, Constants.UsageReminder,
                Constants.Privacy));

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
            // Copies values at this level as strings, then recurses into each sub-container after
            // creating it on the target, so the whole tree is reproduced depth first.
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
            // After this call, _container points at the AD root and later value calls on this
            // instance no longer reach the Privacy folder.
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
                // Returns the container's own write result; false when no container is loaded.
                ret = _container.SetValue(notificationId, current);
            }
            return ret;
        }
    }
}
