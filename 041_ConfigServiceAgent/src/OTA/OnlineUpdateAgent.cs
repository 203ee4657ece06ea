/*
 * Drives one over-the-air update pass for the subscribed add-ins and the service, and broadcasts
 * progress as JSON events. The caller runs UpdateAddins and UpdateService, and each delegates the
 * work to a component updater. For every add-in that was updated, and for the service whenever one
 * is subscribed, the code creates a named manual-reset event and passes its name to the caller's
 * callback. ReportFinalUpdateStatus must run last: if anything was updated it blocks until every
 * one of those events is set and then fires Complete; otherwise it fires Uptodate. The handle list
 * and the two updated flags are the state shared between these calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using GarneVel.ConfigService;
using GarneVel.ConfigService.ConfigService.Algorithm;
using GarneVel.ConfigService.ConfigService.Entity;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Addin;
using Evritra.VantageService.Utilities.EventHub;
using Evritra.VantageService.Utilities.EventHub.EventArgs;
using Evritra.VantageService.Utilities.LogUtil;
using Evritra.VantageService.Utilities.SerializeUtil;
using ConfigServiceAgent.OTA.Updater;

namespace ConfigServiceAgent.OTA {
    public class OnlineUpdateAgent {
        /// <summary>
        /// Source of the add-in manifests and the service component read by GetAddins and
        /// GetService.
        /// </summary>
        private readonly Dictionary<string, AbRollOutComponent> _subscription;
        private readonly string _secondaryServerUrl;
        /// <summary>
        /// Named events for handed-off components, including the service one whether or not it was
        /// updated; ReportFinalUpdateStatus waits on all of them.
        /// </summary>
        private readonly List<WaitHandle> _addinUpdateHandles;
        private bool _addinUpdated = false;
        private bool _serviceUpdated = false;

        public OnlineUpdateAgent(Dictionary<string, AbRollOutComponent> subscription, string secondaryServerUrl)
        {
            _subscription = subscription;
            _secondaryServerUrl = secondaryServerUrl;
            _addinUpdateHandles = new List<WaitHandle>();
            ApplicableAddins = new HashSet<string>();
        }
        /// <summary>
        /// Names of every subscribed add-in seen by UpdateAddins, whether it was updated or not.
        /// </summary>
        public HashSet<string> ApplicableAddins { get; }

        public void UpdateAddins(Action<string> updateAddin)
        {
            var addins = _subscription.GetAddins();
            int addinCurrentCounter = 1;
            // The extra one in the divisor keeps add-in progress below 100, leaving that value to
            // the service step; with three add-ins the reports are 25, 50 and 75.
            var totalCounter = addins.Length + 1;
            foreach (var addin in addins)
            { 
                if (UpdateAddin(addin))
                {
                    // A GUID suffix makes every event name unique, so two handles never open the
                    // same named kernel object.
                    var eventName = $"{addin.Name}-{Guid.NewGuid():N}";
                    // The event is created unsignalled before the callback runs, so whoever opens
                    // it by name can set it when done and the final wait can see it.
                    _addinUpdateHandles.Add(new EventWaitHandle(false, EventResetMode.ManualReset, eventName));
                    updateAddin?.Invoke(eventName);
                    _addinUpdated = true;
                }
                ApplicableAddins.Add(addin.Name);
                ReportUpdateStatus(new UpdateStatus
                {
                    Status = "InProgress",
                    UpdateComponent = addin.Name,
                    Progress = 100 *addinCurrentCounter++/totalCounter
                });
            }
        }

        public void UpdateService(Action<string> updateAction)
        {
            var service = _subscription.GetService();
            // The status is built up front, so a missing service still reports 100 with a null
            // component name.
            var status = new UpdateStatus
            {
                Status = "InProgress",
                UpdateComponent = service?.Name,
                Progress = 100
            };
            if (service != null)
            {
                var eventName = $"{service.Name}-{Guid.NewGuid():N}";
                if (UpdateService(service))
                {
                    // The suffix tells the callback's receiver, through the name alone, that the
                    // service was installed and its installer helper started.
                    eventName += "-TRUE";
                    _serviceUpdated = true;
                }
                // The handle is added even when no update happened, so a final wait also covers
                // the service handoff.
                _addinUpdateHandles.Add(new EventWaitHandle(false, EventResetMode.ManualReset, eventName));
                updateAction?.Invoke(eventName);
            }
            ReportUpdateStatus(status);
        }

        public void ReportFinalUpdateStatus()
        {
            if (_addinUpdated ||
                _serviceUpdated)
            {
                if (_addinUpdateHandles.Any())
                {
                    Logger.Trace("Waiting All Handles activated...");
                    // There is no timeout: this blocks until every registered event has been set
                    // by its receiver.
                    WaitHandle.WaitAll(_addinUpdateHandles.ToArray());
                }

                Logger.Trace("Reporting Complete event...");
                ReportUpdateStatus(new UpdateStatus
                {
                    Status = "Complete",
                    Progress = 100
                });
            }
            else
            {
                Logger.Trace("Reporting Uptodate event...");
                ReportUpdateStatus(new UpdateStatus
                {
                    Status = "Uptodate",
                    Progress = 100
                });
            }
        }

        public virtual void CleanUp()
        {
        }

        protected virtual bool UpdateAddin(AddinManifest addin)
        {
            // Add-ins flagged FromSecondaryServer are fetched under the secondary server's
            // packages path; all others, like the service, use the configured cloud location.
            var baseUrl = addin.FromSecondaryServer ? _secondaryServerUrl + @"/enm/vantage30/packages" : Configurations.CloudLinks.PackagesLocation;
            var addinUpdater = new AddinComponentUpdater(addin, baseUrl);
            if (addinUpdater.NeedUpdate())
            {
                return addinUpdater.DoUpdate();
            }
            
            return false;
        }

        protected virtual bool UpdateService(UpdateComponent service)
        {
            var serviceUpdate = new ServiceComponentUpdater(service, Configurations.CloudLinks.PackagesLocation);
            // The installer helper starts only after a successful download and extraction, and its
            // result decides whether the service counts as updated.
            if (serviceUpdate.NeedUpdate() && serviceUpdate.DoUpdate())
            {
                return serviceUpdate.StartInstallerHelper();
            }

            return false;
        }


        private static void ReportUpdateStatus(UpdateStatus status)
        {
            // Every status goes out as the same named custom event, with the status serialized to
            // JSON.
            EventHelper.FireCustomEvent(new Event
            {
                Name = "VantageService.UpdateStatusEvent",
                EventArgs = status.ToJson()
            });
        }

        private class UpdateStatus : Serialization<UpdateStatus>
        {
            public string Status { get; set; }
            public string UpdateComponent { get; set; }
            public int Progress { get; set; }
        }
    }
}
