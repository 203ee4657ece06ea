/*
 * Decides whether a compendium article toast may be shown, builds it, and keeps its bookkeeping in
 * the registry through the shared CompendiumNotificationRegistryAgent instance. ShouldRun applies
 * its gates in a fixed order, each running only while the earlier ones passed. The companion
 * LocalState folder must exist, no What's New policy value may be set, no notification may be
 * recorded in the last 30 days, and the locale must be supported. Last, the user's
 * IsTechContentVisible preference, or the preload tag in AppsAndTags when there is no app state
 * file, must allow it. UpdateRegistry writes the date that the 30-day gate reads back, and the
 * toasted-article methods pass article IDs to and from the same registry agent.
 */
using Evritra.Modern.CoreTypes.Models.AppTagList;
using Evritra.Modern.Utilities.Services;
using Evritra.Modern.Utilities.Services.Wrappers.Settings;
using Evritra.VantageService.Utilities.LogUtil;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using UsageReminder.Model;
using UsageReminder.Utilities;
using LogUtil = Evritra.VantageService.Utilities.LogUtil;

namespace UsageReminder.Services
{
    public class CompendiumArticleNotificationAgent
    {
        private readonly InformationStack _infoStack;

        public CompendiumArticleNotificationAgent(InformationStack infostack) => _infoStack = infostack;

        /// <summary>
        /// shouldRun starts false, so a missing LocalState folder makes every later gate skip and
        /// the method return false.
        /// </summary>
        internal bool ShouldRun()
        {
            bool shouldRun = false;

            if (Directory.Exists(Constants.AppLocalState))
            {
                // A policy registry that is not an IContainer, such as a null result, counts as no
                // policy set.
                if (CompendiumNotificationRegistryAgent.GetInstance().GetADRegistry() is IContainer registryContainer)
                {
                    var registryValues = registryContainer.GetValues(false);
                    // A null or empty value list also counts as no policy set.
                    if (registryValues == null || registryValues.Count() == 0)
                    {
                        shouldRun = true;
                    }

                    else if (registryValues != null && registryValues.Any())
                    {
                        // Each value re-sets shouldRun, e.g. values named A then the What's New ID
                        // give true after A and false after the match.
                        foreach (var registryValue in registryValues)
                        {
                            bool notify = false;
                            if (registryValue.GetName() == Constants.WhatsNewFeatureId)
                            {
                                notify = true;
                                LogUtil.Logger.Log(LogUtil.Logger.Level.Always, "Compendium Article Notification: What's New Policy has been set for this machine");
                                this._infoStack.Append("Whats New Policy has been set for this machine");
                            }
                            // The loop stops at the first matching value, so a later
                            // non-matching one cannot undo it.
                            shouldRun = !notify;
                            if (notify)
                            {
                                break;
                            }
                        }
                    }
                }
                else
                {
                    shouldRun = true;
                }

            }
            else
            {
                LogUtil.Logger.Log(LogUtil.Logger.Level.Always, "Compendium Article Notification: LocalState folder is not found, i.e., Companion is not installed");
                _infoStack.Append("LocalState folder is not found, i.e., Companion is not installed");
            }

            if (shouldRun)
            {
                string lastNotifiedDate = CompendiumNotificationRegistryAgent.GetInstance().GetRegistryValue(Constants.CompendiumArticleNotifiedDate);
                if (!string.IsNullOrEmpty(lastNotifiedDate))
                {
                    // Convert.ToDateTime parses, with the current culture, the long date string
                    // that UpdateRegistry stores; 29 days since gives false, while 30 or more lets
                    // the check pass.
                    if ((DateTime.Now - Convert.ToDateTime(lastNotifiedDate)).TotalDays < 30)
                    {
                        shouldRun = false;
                        LogUtil.Logger.Log(LogUtil.Logger.Level.Always, "Compendium Article Notification: Notification has already popped within the last 30 days on " + lastNotifiedDate);
                        _infoStack.Append("Device Refresh Notification has already popped");
                    }
                }
            }

            if (shouldRun)
            {
                // The comparison is exact after lowercasing, so a regional value such as "en-us"
                // fails and turns shouldRun false.
                string notificationLocale = MachineInfoChecker.Locale.ToLowerInvariant();
                if (notificationLocale == "en" || notificationLocale == "fr" || notificationLocale == "de" ||
                    notificationLocale == "ja" || notificationLocale == "ru" || notificationLocale == "zh-hans" ||
                    notificationLocale == "es")
                {
                    shouldRun = true;
                }
                else
                {
                    shouldRun = false;
                    LogUtil.Logger.Log(LogUtil.Logger.Level.Always, "Compendium Article Notification: The locale or country in machineInformation.xml is not English, French, German, Japanese, Russian, Chinese (Simplified) or Spanish");
                    _infoStack.Append("The locale in machineInformation.xml is not English, French, German, Japanese, Russian, Chinese (Simplified) or Spanish");
                }
            }

            if (shouldRun)
            {
                if (File.Exists(Constants.AppState))
                {
                    // The element is looked up directly under the root of the app state XML. A
                    // missing or empty element leaves shouldRun true, while a value that is not a
                    // boolean makes TryParse set it to false.
                    XElement isTechContentVisibleNode = XElement.Parse(File.ReadAllText(Constants.AppState)).Element("IsTechContentVisible");
                    if (isTechContentVisibleNode != null && !string.IsNullOrEmpty(isTechContentVisibleNode.Value))
                    {
                        bool.TryParse(isTechContentVisibleNode.Value, out shouldRun);
                    }

                    if (!shouldRun)
                    {
                        LogUtil.Logger.Log(LogUtil.Logger.Level.Always, "Compendium Article Notification: What's New has been turned off in User Preferences in Companion");
                        _infoStack.Append("What's New has been turned off in User Preferences in Companion");
                    }
                }
                else
                {
                    // Without an app state file the preload tag decides: only a tag found
                    // case-insensitively with a true value blocks, and a missing AppsAndTags file
                    // is logged but leaves shouldRun true. A tag value that is not a boolean
                    // string makes Convert.ToBoolean throw, and nothing in this method catches it.
                    AppAndTagCollection appAndTagCollection = GetAppTagCollection();
                    if (appAndTagCollection != null)
                    {
                        Tag systemPreloadTag = appAndTagCollection.Tags.ToList().Find(t => t.Key.Equals(Constants.SystemPreloadSignatureTag, StringComparison.OrdinalIgnoreCase));
                        if (systemPreloadTag != null && Convert.ToBoolean(systemPreloadTag.Value) == true)
                        {
                            shouldRun = false;
                            LogUtil.Logger.Log(LogUtil.Logger.Level.Always, "Compendium Article Notification: User has never launched Companion! The machine is a signature system");
                            _infoStack.Append("User has never launched Companion! The machine is a signature system");
                        }
                    }
                    else
                    {
                        LogUtil.Logger.Log(LogUtil.Logger.Level.Always, "Compendium Article Notification: AppsAndTags.xml file doesn't exist");
                        _infoStack.Append("AppsAndTags.xml file doesn't exist");
                    }
                }
            }

            return shouldRun;
        }

        /// <summary>
        /// The dictionary maps placeholder keys to their values; %Protocol% becomes a launch URI
        /// with the article ID and this message ID as query values, e.g. article ID 42 gives
        /// ...compendiumArticle=42&amp;notificationId= followed by the message ID.
        /// </summary>
        internal Notification GetNotification(string articleId, string articleTitle)
        {
            Notification notification = new Notification
            {
                Id = Constants.CompendiumArticleMessageId,
                Resources = new Dictionary<string, string>
                {
                    { "%ArticleTitle%", articleTitle },
                    { "%Protocol%", "evritra-metro-discovery:PARAM?compendiumArticle=" + articleId + "&notificationId=" + Constants.CompendiumArticleMessageId }
                }
            };

            return notification;
        }

        internal void UpdateRegistry()
        {
            CompendiumNotificationRegistryAgent registryAgent = CompendiumNotificationRegistryAgent.GetInstance();
            // The stored text is the long date form of the UTC time, so the time of day is dropped
            // and ShouldRun's 30-day window counts from midnight of that date.
            registryAgent.SetRegistryValues(Constants.CompendiumArticleNotifiedDate, DateTime.Now.ToUniversalTime().ToLongDateString());
        }

        internal void AddToastedArticleToRegistry(string articleId, int count)
        {
            CompendiumNotificationRegistryAgent.GetInstance().SetToastedArticle(articleId, count);
        }

        internal List<string> GetToastedArticlesFromRegistry()
        {
            return CompendiumNotificationRegistryAgent.GetInstance().GetToastedArticles();
        }

        /// <summary>
        /// Returns null when the AppsAndTags file is absent, and ShouldRun treats null as a missing
        /// file.
        /// </summary>
        internal AppAndTagCollection GetAppTagCollection()
        {
            AppAndTagCollection appAndTagCollection = null;
            if (File.Exists(Constants.AppsAndTags))
            {
                appAndTagCollection = Serializer.Deserialize<AppAndTagCollection>(File.ReadAllText(Constants.AppsAndTags));
            }
            return appAndTagCollection;
        }
    }
}
