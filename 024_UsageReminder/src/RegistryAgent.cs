/*
 * Works directly on the add-in's UsageReminder registry key, one level above the per-feature
 * folders, and stores per-notification display counts as values there. The constructor calls
 * GetRegistry, which loads the key. If the key is missing, GetRegistry creates the add-in and
 * UsageReminder levels and copies the legacy plugin-tree UsageReminder key, with all its sub-keys,
 * into it. GetDisplayCount reads through GetRegistryValue and SetRegistryValues writes, both
 * through the shared _container. GetADRegistry changes that shared container.
 */
using Evritra.Modern.Utilities.Services.Wrappers.Settings;
using System;
using System.IO;

namespace UsageReminder
{
    /// <summary>This class stores/retrieves info in/out of registry folder</summary>
    public class RegistryAgent
    {
        /// <summary>
        /// Shared container for reads and writes; null when no load succeeded.
        /// </summary>
        private IContainer _container;
        private IContainerSystem _iContainerSystem = new RegistrySystem();

        /// <summary>
        /// default constructor
        /// </summary>
        public RegistryAgent()
        {
            GetRegistry();
        }

        /// <summary>
        /// Returns the registry value
        /// </summary>
        /// <param name="notificationId"></param>
        /// <returns></returns>
        public int GetDisplayCount(string notificationId)
        {
            // Example: a stored "3" gives 3, while a missing value or a missing container gives 0.
            // Convert.ToInt32 throws on text that is not a whole number or falls outside the int
            // range.
            int displayCount = 0;
            var count = GetRegistryValue(notificationId);
            if (!string.IsNullOrEmpty(count))
            {
                displayCount = Convert.ToInt32(count);
            }
            return displayCount;
        }

        /// <summary>
        /// Retrieve Registry value
        /// </summary>
        /// <param name="registryName"></param>
        /// <returns></returns>
        public string GetRegistryValue(string registryName)
        {
            // An empty string covers both a missing container and an absent value; GetDisplayCount
            // turns that case into 0.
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
            // Only two levels below AddinRegistryRoot are needed here: EvritraCompanionAppAddin
            // and UsageReminder.
            string fullPath = Path.Combine(Constants.AddinRegistryRoot, Constants.EvritraCompanionAppAddin, Constants.UsageReminder);
            _container = _iContainerSystem.LoadContainer(fullPath);
            // Creation and the legacy copy happen only when the key cannot be loaded, so the
            // migration runs once, on first use.
            if (_container == null)
            {
                // Create sub-containers if not available
                _container = _iContainerSystem.LoadContainer(Constants.AddinRegistryRoot);
                if (_container != null)
                {
                    // The parent is reloaded by its full path after the child is created so that
                    // UsageReminder is created in the right place.
                    _container.CreateSubContainer(Constants.EvritraCompanionAppAddin);
                    _container = _iContainerSystem.LoadContainer(Path.Combine(Constants.AddinRegistryRoot, Constants.EvritraCompanionAppAddin));
                    if (_container != null)
                    {
                        _container.CreateSubContainer(Constants.UsageReminder);
                        _container = _iContainerSystem.LoadContainer(Path.Combine(Constants.AddinRegistryRoot, Constants.EvritraCompanionAppAddin, Constants.UsageReminder));
                        // Because the source is the whole legacy UsageReminder key, its feature
                        // sub-keys are copied here as well.
                        CopyFromLegacy(_container);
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
            // Source path is RegistryRoot, EvritraCompanionAppPlugin, UsageReminder; if it is
            // absent nothing is copied.
            var sourceContainer = _iContainerSystem.LoadContainer(Path.Combine(Constants.RegistryRoot,
                Constants.EvritraCompanionAppPlugin, Constants.UsageReminder));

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
            // Values at this level go first, as strings, then each sub-container is created on the
            // target and copied by recursion, preserving the tree's shape.
            foreach(var val in source.GetValues())
            {
                target.SetValue(val.GetName(), val.GetValueAsString());
            }
            foreach(var subKey in source.GetSubContainerNames())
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
            // Redirects _container to the AD root, so GetDisplayCount and SetRegistryValues then
            // read and write there instead.
            _container = _iContainerSystem.LoadContainer(Constants.ADRegistryRoot);
            return _container;
        }

        /// <summary>
        /// Set Registry Values
        /// </summary>
        /// <param name="notificationId"></param>
        /// <param name="current"></param>
        /// <returns></returns>
        internal void SetRegistryValues(string notificationId, string current)
        {
            // Unlike the feature agents, this writer reports nothing; a missing container makes it
            // do nothing at all.
            if (_container != null)
            {
                _container.SetValue(notificationId, current);
            }
        }
    }
}
