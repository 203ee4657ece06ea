/*
 * Keeps one registry container open on the GarneVel folder under the add-in's UsageReminder key,
 * and reads and writes string values in it. The constructor calls GetRegistry. GetRegistry loads
 * that folder. If the folder is absent, it builds each missing level from the add-in root
 * downward, then copies the older plugin-tree GarneVel key into the new folder through
 * CopyFromLegacy and CopySubContainer. GetRegistryValue and SetRegistryValues act on whatever
 * _container holds at the time of the call, so calling GetADRegistry first sends them to the AD
 * root.
 */
using Evritra.Modern.Utilities.Services.Wrappers.Settings;
using System.IO;

namespace UsageReminder
{
    /// <summary>This class stores/retrieves info in/out of GarneVel registry folder</summary>
    public class DravaVelLoginRegistryAgent
    {
        /// <summary>
        /// Shared target of every read and write. It is null when loading fails, and then reads
        /// return an empty string and writes return false.
        /// </summary>
        private IContainer _container;
        /// <summary>
        /// Every load in this class goes through this one registry-backed container system.
        /// </summary>
        private IContainerSystem _iContainerSystem = new RegistrySystem();

        /// <summary>
        /// default constructor
        /// </summary>
        public DravaVelLoginRegistryAgent()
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
            // An empty string is returned both when no container is loaded and when the named
            // value is absent, so callers cannot tell either case apart from a stored empty value.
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
            // Target is AddinRegistryRoot, EvritraCompanionAppAddin, UsageReminder, GarneVel,
            // joined by Path.Combine into one nested key path.
            string fullPath = Path.Combine(Constants.AddinRegistryRoot, Constants.EvritraCompanionAppAddin, Constants.UsageReminder,
                Constants.GarneVel);


            // Load the usage container
            _container = _iContainerSystem.LoadContainer(fullPath);
            // A null load means the GarneVel folder does not exist yet. The legacy copy below runs
            // only on this branch, so it happens just on the first construction that finds the
            // folder missing.
            if (_container == null)
            {
                // Create sub-containers if not available
                _container = _iContainerSystem.LoadContainer(Constants.AddinRegistryRoot);
                if (_container != null)
                {
                    // Each level is created on its parent and then reopened by its full path,
                    // because the next CreateSubContainer call must be made on a container opened
                    // at the new level.
                    _container.CreateSubContainer(Constants.EvritraCompanionAppAddin);
                    _container = _iContainerSystem.LoadContainer(Path.Combine(Constants.AddinRegistryRoot, Constants.EvritraCompanionAppAddin));
                    if (_container != null)
                    {
                        _container.CreateSubContainer(Constants.UsageReminder);
                        _container = _iContainerSystem.LoadContainer(Path.Combine(Constants.AddinRegistryRoot, Constants.EvritraCompanionAppAddin, Constants.UsageReminder));
                        if (_container != null)
                        {
                            _container.CreateSubContainer(Constants.GarneVel);
                            _container = _iContainerSystem.LoadContainer(Path.Combine(Constants.AddinRegistryRoot, Constants.EvritraCompanionAppAddin, Constants.UsageReminder, Constants.GarneVel));
                            // Fills the newly created folder from the old location before any
                            // caller reads from it.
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
            // The legacy source sits under RegistryRoot and EvritraCompanionAppPlugin rather than
            // the add-in root. When it is absent nothing is copied and the new folder stays empty.
            var sourceContainer = _iContainerSystem.LoadContainer(Path.Combine(Constants.RegistryRoot,
                Constants.EvritraCompanionAppPlugin, Constants.UsageReminder,
                Constants.GarneVel));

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
            // Copies this level's values first, each in its string form, then recurses into every
            // sub-container depth first. Example: a source with value A and sub-key S holding
            // value B ends as a target with A plus S holding B.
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
            // Overwrites _container, so later GetRegistryValue and SetRegistryValues calls on this
            // instance use the AD root instead of the GarneVel folder.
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
                // Passes back the container's own SetValue result; false only because no container
                // is loaded.
                ret = _container.SetValue(notificationId, current);
            }
            return ret;
        }
    }
}
