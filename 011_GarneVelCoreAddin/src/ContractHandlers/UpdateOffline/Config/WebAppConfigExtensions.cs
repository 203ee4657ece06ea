/*
 * Extension methods over WebAppConfig. GetValidSubscription collects the applicable apps of
 * applicable subscriptions, optionally filtered by group, into one stack per app name.
 * ComponentsSelector then picks one component per name from those stacks. GetAllSubscriptions maps
 * every app to its parsed version and ignores applicability.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GarneVel.CoreAddin.ContractHandlers.UpdateOffline.Config.Algorithm;
using GarneVel.CoreAddin.ContractHandlers.UpdateOffline.Config.Entity;
using Evritra.VantageService.Utilities;

namespace GarneVel.CoreAddin.ContractHandlers.UpdateOffline.Config
{
    public static class WebAppConfigExtensions
    {
        public static List<AppComponent> GetValidSubscription(this WebAppConfig config, string clientId, Func<AppGroup, bool> groupFilter)
        {
            // Stacks make later entries come out first: if subscriptions 1 and 2 both list "X",
            // the selector evaluates the entry from subscription 2 first.
            var components = new Dictionary<string, Stack<AppComponent>>();
            try
            {
                // A missing config returns before the selector runs, so the rollout cache is
                // neither read nor written.
                if (config?.Subscriptions == null)
                {
                    return new List<AppComponent>();
                }

                foreach (var subscription in config.Subscriptions)
                {
                    if (!subscription.Applicable()) continue;
                    if (subscription.AppGroup?.Apps == null) continue;
                    if (groupFilter != null && !groupFilter(subscription.AppGroup)) continue;

                    foreach (var app in subscription.AppGroup.Apps.Where(app => app.Applicable()))
                    {
                        if (!components.TryGetValue(app.Name, out _))
                        {
                            components[app.Name] = new Stack<AppComponent>();
                        }

                        components[app.Name].Push(app);
                    }
                }
            }
            catch (Exception ex)
            {
                // After an exception, the names gathered so far are still passed to the selector.
                LogUtil.Logger.Error($"Exception while GetValidSubscription. ErrMsg: {ex.Message}");
            }

            return new ComponentsSelector(clientId).Select(components);
        }

        public static Dictionary<string, Version> GetAllSubscriptions(this WebAppConfig config)
        {
            Dictionary<string, Version> subScriptions = new Dictionary<string, Version>();
            try
            {
                if (config?.Subscriptions == null)
                {
                    // Returns null here, while every other path returns a dictionary, possibly
                    // partial after an exception.
                    return null;
                }

                foreach (var subscription in config.Subscriptions)
                {
                    if (subscription.AppGroup?.Apps == null) continue;

                    foreach (var app in subscription.AppGroup.Apps)
                    {
                        // The key is FileName + "_" + Hash; when two apps share a key, the later
                        // app's version replaces the earlier one.
                        subScriptions[app.FileName + "_" + app.Hash] = AppComponent.ExtractVersionFromString(app.Version);
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error($"Exception while GetValidSubscription. ErrMsg: {ex.Message}");
            }

            return subScriptions;
        }
    }
}
