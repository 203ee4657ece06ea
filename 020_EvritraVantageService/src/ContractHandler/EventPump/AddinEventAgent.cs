/*
 * Routes event-pump subscriptions and deliveries for a subscriber whose name ends in Addin. It
 * checks each change against the addin's manifest and the allow-lists for undelayed events, and
 * persists the resulting set to one XML file per addin. InitializeEventSubscription clears the
 * in-memory set, reloads the XML file, adds the manifest's subscriptions, applies the manifest's
 * unsubscriptions and saves once at the end. Later RegisterEvent and UnRegisterEvent calls pass
 * through ValidateEvent first and save after every call. Undelayed subscriptions not allowed for
 * this addin are silently filtered out during initialization and rejected with an
 * EventSubscribeException afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GarneVel.ConfigService;
using Evritra.VantageService.Addin;
using Evritra.VantageService.EventPump;
using Evritra.VantageService.Subscription;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Addin;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.EventHub.EventArgs;
using Evritra.VantageService.Utilities.EventHub.Subscription;
using Evritra.VantageService.Utilities.LogUtil;
using Evritra.VantageService.Utilities.SerializeUtil;

namespace Evritra.VantageService.ContractHandler.EventPump
{
    /// <summary>
    /// Carries the numeric code in HResult so callers can read it from the exception; ValidateEvent
    /// always passes 403.
    /// </summary>
    [Serializable]
    internal class EventSubscribeException : Exception
    {
        public EventSubscribeException(int errorCode, string message) : base(message)
        {
            HResult = errorCode;
        }
    }

    internal class AddinEventAgent : EventAgent
    {
        /// <summary>
        /// Shared by every addin agent; each agent writes its own file here, and the folder is
        /// created on the first save if it is missing.
        /// </summary>
        private static readonly string EventPumpFolder = VantageConfigUtil.ServiceConfigRoot + "\\EventPump\\";
        private readonly string _addinName;
        /// <summary>
        /// Full path of this addin's XML store; for an addin named SampleAddin it is the file
        /// SampleAddin.xml inside EventPumpFolder.
        /// </summary>
        private readonly string _subscriptionStorePath;

        /// <summary>
        /// Maps an event name to the addin names allowed to subscribe to it without delay. Because
        /// it is static, one update applies to every addin agent, and an event missing from the map
        /// admits no addin.
        /// </summary>
        private static Dictionary<string, HashSet<string>>
            _undelayedEventsSettings = new Dictionary<string, HashSet<string>>();

        public AddinEventAgent(string addinName) : base(addinName)
        {
            this._addinName = addinName;
            this._subscriptionStorePath = EventPumpFolder + "\\" + this._addinName + ".xml";
        }

        /// <summary>
        /// Replaces the whole map rather than merging into it. A null argument yields an empty map,
        /// which makes every subscription taking the undelayed-policy branch fail the check.
        /// </summary>
        public static void UpdateUndelayedEventSettings(Dictionary<string, HashSet<string>> undelayedEventsSettings)
        {
            try
            {
                _undelayedEventsSettings = undelayedEventsSettings ?? new Dictionary<string, HashSet<string>>();
            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn(e.Message);
            }
        }

        /// <summary>
        /// Calls base.RegisterEvent directly instead of this class's override, so persisted and
        /// manifest entries skip ValidateEvent and the per-call save. The single
        /// SaveLatestEventSubscription at the end writes the combined result.
        /// </summary>
        public override void InitializeEventSubscription(bool simulateLogon)
        {
            try
            {
                //if this addin is registered, read the event configuration from manifest
                var addinManifest = SubscriptionManager.GetAddinByName(this._addinName);
                // With no manifest the agent keeps whatever subscriptions it already holds, since
                // nothing is cleaned or saved on this path.
                if (addinManifest == null)
                {
                    LogUtil.Logger.Warn("No manifest found for " + this._addinName);
                    return;
                }

                //initialize the event pump configuration from manifest
                try
                {
                    // Clearing first makes the file plus the manifest the whole result, so stale
                    // in-memory entries do not survive a re-initialization.
                    CleanSubscription();
                    if (File.Exists(this._subscriptionStorePath))
                    {
                        var fullEventSubscription =
                            Serialization<FullEventSubscrition>.FromXml(
                                this._subscriptionStorePath.ReadCacheContent());
                        if (fullEventSubscription.EventSubscriptions != null)
                        {
                            // Persisted entries pass through the same undelayed filter, so an
                            // addin dropped from an allow-list since the last save loses those
                            // subscriptions on reload.
                            foreach (var eventSubscription in this.IgnoreUndelayedEvent(fullEventSubscription.EventSubscriptions))
                            {
                                base.RegisterEvent(eventSubscription);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A missing or unreadable file is logged only at Info level, and
                    // initialization continues with the manifest alone.
                    LogUtil.Logger.Info(ex.Message ?? "");
                }

                if (addinManifest.EventSubscriptions != null)
                {
                    // Manifest entries are added after the persisted ones, so the manifest's
                    // subscriptions are present even when the file lacked them.
                    foreach (var eventSubscription in this.IgnoreUndelayedEvent(addinManifest.EventSubscriptions))
                    {
                        base.RegisterEvent(eventSubscription);
                    }
                }

                if (addinManifest.EventUnSubscriptions != null)
                {
                    foreach (var eventSubscription in addinManifest.EventUnSubscriptions)
                    {
                        // Goes through the override, so each unsubscription is validated and
                        // triggers a save. An EventSubscribeException here reaches the outer
                        // catch, which ends the loop before the final save.
                        this.UnRegisterEvent(eventSubscription);
                    }
                }

                this.SaveLatestEventSubscription();
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Warn(ex.Message ?? "");
            }
        }

        /// <summary>
        /// Looks the addin up through GetRunningAddin, unlike FireEvent, and drops the event with
        /// an error log when that returns null.
        /// </summary>
        public override void FireRunningOnlyEvent(Event ev)
        {
            //If an event is only configured to notify running addin, skip notification.
            var addinHost = AddinHostManager.GetRunningAddin(this._addinName);
            if (addinHost == null)
            {
                LogUtil.Logger.Error("Forward Running only event to " + this._addinName + " but addin is not running");
            }

            if (addinHost == null)
            {
                return;
            }

            addinHost.SendEvent(ev);
        }

        /// <summary>
        /// Returns 0 whether or not a host was found; a missing host only produces an error log.
        /// </summary>
        public override int FireEvent(Event ev)
        {
            var addinHost = AddinHostManager.GetByAddinName(this._addinName);
            if (addinHost == null)
            {
                LogUtil.Logger.Error("Forward event to " + this._addinName + " but addin is not running");
            }

            if (addinHost != null)
            {
                addinHost.SendEvent(ev);
            }

            return 0;
        }

        public override bool RegisterEvent(EventSubscription eventSubscription)
        {
            // The DisposeAction is handed SaveLatestEventSubscription for the end of the using
            // block, which is left both on return and when ValidateEvent throws. That exception is
            // not caught here, so it reaches the caller with its 403 code.
            using (new DisposeAction(this.SaveLatestEventSubscription))
            {
                this.ValidateEvent(eventSubscription);
                return base.RegisterEvent(eventSubscription);
            }
        }

        public override bool UnRegisterEvent(EventSubscription eventSubscription)
        {
            using (new DisposeAction(this.SaveLatestEventSubscription))
            {
                this.ValidateEvent(eventSubscription);
                return base.UnRegisterEvent(eventSubscription);
            }
        }

        /// <summary>
        /// Returns without any check when the addin has no manifest or the manifest lists no
        /// subscriptions. Otherwise it throws EventSubscribeException with 403 for a disallowed
        /// undelayed request or for a change that touches a manifest-defined entry.
        /// </summary>
        private void ValidateEvent(EventSubscription eventSubscription)
        {
            var addinManifest = SubscriptionManager.GetAddinByName(this._addinName);
            if (addinManifest?.EventSubscriptions == null)
            {
                return;
            }

            // At this place, no need to check registered event is undelayedType, 
            // because the addin is required the same configuration
            if (eventSubscription.Name == "UndelayedSessionChangeEvent")
            {
                // An absent or empty allow-list rejects UndelayedSessionChangeEvent for every
                // addin; a non-empty list admits only the addins it names.
                var allowedAddins = SubscriptionManager.CloudConfig?.EventPumpSettings?.UndelayedSessionChangeSettings
                                                       ?.AllowedAddins;
                if (allowedAddins != null && allowedAddins.Any())
                {
                    if (!allowedAddins.Contains(this._addinName))
                    {
                        throw new EventSubscribeException(403,
                            $"UnDelayedSessionChangeEvent Events is not allow {this._addinName} to register");
                    }
                }
                else
                {
                    throw new EventSubscribeException(403, "UnDelayedSessionChangeEvent Events is not support");
                }
            }
            else if (eventSubscription.AdoptedNotifyPolicy && eventSubscription.NoDelay && eventSubscription.NotifyPolicy != AgentNotifyPolicy.Default)
            {
                // Example: with the settings mapping EventX to {SampleAddin}, SampleAddin passes
                // and OtherAddin is refused; an event absent from the map refuses every addin.
                if (!_undelayedEventsSettings.TryGetValue(eventSubscription.Name, out var subscribers) ||
                    !subscribers.Contains(this._addinName))
                {
                    throw new EventSubscribeException(403,
                        $"UnDelayedEvent:{eventSubscription.Name} is not allow {this._addinName} to register");
                }
            }

            foreach (var eventInManifest in addinManifest.EventSubscriptions)
            {
                // Each manifest entry is asked to remove the requested subscription, and a true
                // second item in the result means the request overlaps that entry, so it is
                // refused. This check also runs after an undelayed request has passed.
                if (eventInManifest.Remove(eventSubscription, out _).Item2)
                {
                    throw new EventSubscribeException(403, "Events Defined in addinManifest is not allowed to Modify");
                }
            }
        }

        /// <summary>
        /// Snapshots the current subscriptions from the base class and writes the XML only when it
        /// differs from the stored content. Any failure, including folder creation, is logged and
        /// swallowed so it never fails the calling operation.
        /// </summary>
        private void SaveLatestEventSubscription()
        {
            try
            {
                var fullEventSubscrition = this.GetFullEventSubscription();
                if (!Directory.Exists(EventPumpFolder))
                {
                    Directory.CreateDirectory(EventPumpFolder);
                }

                fullEventSubscrition.ToXml().WriteIfChanged(this._subscriptionStorePath);
            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn(e.Message ?? "");
            }
        }

        /// <summary>
        /// Applies the same undelayed rules as ValidateEvent but drops failing entries from a
        /// copied list instead of throwing, so one disallowed entry does not block the others.
        /// Iterating the original array while removing from the copy keeps the loop valid. Example:
        /// [UndelayedSessionChangeEvent, EventY] with an empty AllowedAddins list returns [EventY].
        /// </summary>
        private EventSubscription[] IgnoreUndelayedEvent(EventSubscription[] eventSubscriptions)
        {
            var allItems = eventSubscriptions.ToList();
            foreach (var eventSubscription in eventSubscriptions)
            {
                // At this place, no need to check registered event is undelayedType, 
                // because the addin is required the same configuration
                if (eventSubscription.Name == "UndelayedSessionChangeEvent")
                {
                    var allowedAddins = SubscriptionManager.CloudConfig?.EventPumpSettings
                                                           ?.UndelayedSessionChangeSettings?.AllowedAddins;
                    if (allowedAddins != null && allowedAddins.Any())
                    {
                        if (!allowedAddins.Contains(this._addinName))
                        {
                            allItems.Remove(eventSubscription);
                        }
                    }
                    else
                    {
                        allItems.Remove(eventSubscription);
                    }
                }
                else if (eventSubscription.AdoptedNotifyPolicy && eventSubscription.NoDelay && eventSubscription.NotifyPolicy != AgentNotifyPolicy.Default)
                {
                    if (!_undelayedEventsSettings.TryGetValue(eventSubscription.Name, out var subscribers) ||
                        !subscribers.Contains(this._addinName))
                    {
                        allItems.Remove(eventSubscription);
                    }
                }
            }

            return allItems.ToArray();
        }
    }
}
