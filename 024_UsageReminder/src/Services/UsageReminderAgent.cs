/*
 * Decides whether the usage reminder may run on this machine and loads the available app-and-tag
 * data. Running requires the app's local-state folder to exist and the registry key from the
 * registry agent to be absent or to hold no values. The constructor wires the shared
 * InformationStack into a file agent and sets the string culture.
 */
namespace UsageReminder.Services
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using Contracts;
    using Evritra.Modern.CoreTypes.Models.AppTagList;
    using Evritra.Modern.Utilities.Services;
    using Evritra.VantageService.Utilities.LogUtil;
    using UsageReminder.Model;
    using UsageReminder.Strings;

    public class UsageReminderAgent
    {
        private readonly AppStateFileAgent _fileAgent;
        private readonly SemaphoreSlim _usageReminderSemaphore;
        private readonly InformationStack _infoStack;

        public UsageReminderAgent(InformationStack infostack)
        {
            _infoStack = infostack;
            _fileAgent = new AppStateFileAgent(infostack);
            _usageReminderSemaphore = new SemaphoreSlim(1);
            // Called once per instance, before any of the methods below can run.
            StringLoader.SetCulture();
        }

        public bool ShouldRun()
        {
            bool returnValue = false;

            if (Directory.Exists(Constants.AppLocalState))
            {
                var reg = new RegistryAgent();
                var dRegistry = reg.GetADRegistry();

                if (dRegistry != null)
                {
                    // Null and an empty set both allow the run. One or more values of any name
                    // block it and record a message.
                    var values = dRegistry.GetValues(false);
                    if (values == null)
                    {
                        returnValue = true;
                    }
                    else if (values != null && values.Count() == 0)
                    {
                        returnValue = true;
                    }
                    else
                    {
                        Logger.Log(Logger.Level.Verbose, "Recommended Notifications : Policies are set for this machine");
                        _infoStack.Append(@"Policies are set for this machine");
                    }
                }
                else
                {
                    // A missing key also allows the run.
                    returnValue = true;
                }
            }
            else
            {
                Logger.Log(Logger.Level.Verbose, "Recommended Notifications : LocalState folder is not found");
                _infoStack.Append(@"LocalState folder is not found, i.e., Companion is not installed");
            }

            return returnValue;
        }

        internal AppAndTagCollection GetAppTagCollection()
        {
            AppAndTagCollection appAndTagCollection = null;

            // Returns null when the file is missing. A read or deserialization failure is not
            // caught here and reaches the caller.
            if (File.Exists(Constants.AppsAndTags))
            {
                var json = File.ReadAllText(Constants.AppsAndTags);
                appAndTagCollection = Serializer.Deserialize<AppAndTagCollection>(json);
            }

            return appAndTagCollection;
        }
    }
}
