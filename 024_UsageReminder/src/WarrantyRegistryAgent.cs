/*
 * Reads and writes warranty-notification values in a settings container tree reached through
 * RegistrySystem. The constructor loads the container at the add-in warranty path. If that
 * container is missing, each level below the add-in root is created in turn. Values and
 * sub-containers from the legacy plugin path are then copied into the new container, so migration
 * happens only when the target is first created. All reads and writes go through the single
 * _container field, which GetADRegistry can replace.
 */
using Evritra.Modern.CoreTypes.Contracts.SystemInformation;
using Evritra.Modern.Utilities.Services;
using Evritra.Modern.Utilities.Services.Wrappers.Settings;
using System.IO;

namespace UsageReminder
{
    public class WarrantyRegistryAgent
    {
        /// <summary>
        /// Stays null if the add-in root itself cannot be loaded. In that case reads return an
        /// empty string and writes return false.
        /// </summary>
        private IContainer _container;
        private IContainerSystem _iContainerSystem = new RegistrySystem();

        public WarrantyRegistryAgent()
        {
            GetRegistry();
        }


        public string GetRegistryValue(string registryName)
        {
            var strReg = string.Empty;

            if (_container != null)
            {
                var keyValueReg = _container.GetValue(registryName);
                // A missing value also gives an empty string, so an empty result does not show
                // whether the value is absent or stored empty.
                strReg = (keyValueReg != null) ? keyValueReg.GetValueAsString() : strReg;
            }

            return strReg;
        }

        private void GetRegistry()
        {
            // If the target already exists, it is used as is and no legacy copy is made.
            _container = _iContainerSystem.LoadContainer(Path.Combine(Constants.AddinRegistryRoot, Constants.EvritraCompanionAppAddin, Constants.UsageReminder, Constants.WarrantyNotification));

            if (_container != null)
            {
                return;
            }

            _container = _iContainerSystem.LoadContainer(Constants.AddinRegistryRoot);
            if (_container != null)
            {
                // Each CreateSubContainer is followed by a fresh load of the new path, so
                // _container points at the deepest level loaded so far. A null load at any of the
                // first three steps stops the chain and leaves _container null.
                _container.CreateSubContainer(Constants.EvritraCompanionAppAddin);
                _container = _iContainerSystem.LoadContainer(Path.Combine(Constants.AddinRegistryRoot, Constants.EvritraCompanionAppAddin));
                if (_container != null)
                {
                    _container.CreateSubContainer(Constants.UsageReminder);
                    _container = _iContainerSystem.LoadContainer(Path.Combine(Constants.AddinRegistryRoot, Constants.EvritraCompanionAppAddin, Constants.UsageReminder));
                    if (_container != null)
                    {
                        _container.CreateSubContainer(Constants.WarrantyNotification);
                        _container = _iContainerSystem.LoadContainer(Path.Combine(Constants.AddinRegistryRoot, Constants.EvritraCompanionAppAddin, Constants.UsageReminder, Constants.WarrantyNotification));

                        // Legacy data is copied only on this creation path.
                        CopyFromLegacy(_container);
                    }
                }
            }


        }

        private void CopyFromLegacy(IContainer targetContainer)
        {
            IContainer sourceContainer;

            // The legacy source is under RegistryRoot and the plugin name, not under the add-in
            // root. If that container is absent, nothing is copied.
            sourceContainer = _iContainerSystem.LoadContainer(Path.Combine(Constants.RegistryRoot,Constants.EvritraCompanionAppPlugin,Constants.UsageReminder, Constants.WarrantyNotification));
            if (sourceContainer != null)
            {
                CopySubContainer(sourceContainer, targetContainer);
            }
            
        }

        private void CopySubContainer(IContainer source, IContainer target)
        {
            // Values are copied by name as strings. Each sub-container is then created on the
            // target and copied recursively, so the whole tree below the source is reproduced.
            foreach (var val in source.GetValues(false))
            {
                target.SetValue(val.GetName(), val.GetValueAsString());
            }

            foreach (var container in source.GetSubContainerNames())
            {
                target.CreateSubContainer(container);
                IContainer targetSubContainer = target.GetSubContainer(container);
                IContainer sourceSubContainer = source.GetSubContainer(container);
                CopySubContainer(sourceSubContainer, targetSubContainer);
            }
        }

        public IContainer GetADRegistry()
        {
            // Replaces _container, so afterwards GetRegistryValue and SetRegistryValues act on the
            // AD root instead of the warranty path.
            _container = _iContainerSystem.LoadContainer(Constants.ADRegistryRoot);
            return _container;
        }

        internal bool SetRegistryValues(string notificationId, string current)
        {
            bool bSucceed = false;
            if (_container != null)
            {
                // Returns whatever the container's SetValue reports, or false when there is no
                // container.
                bSucceed = _container.SetValue(notificationId, current);
            }
            return bSucceed;
        }

        internal MachineInformation GetMachineInformation()
        {
            MachineInformation info = null;
            // Returns null when the file is absent. A file that exists is read whole and passed to
            // Serializer.
            if (File.Exists(Constants.MachineInformation))
            {
                info = Serializer.Deserialize<MachineInformation>(File.ReadAllText(Constants.MachineInformation));
            }
            return info;
        }
    }
}
