using System;
using System.ComponentModel.Composition;
using System.Threading.Tasks;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Addin;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.EventHub.EventArgs;
using GarneVel.Addin;
using GenericMessagingAddin.Services.Cloud;
using GenericMessagingAddin.Services.Evaluation;
using GenericMessagingAddin.Services.Repositories.Config;
using GenericMessagingAddin.Services.Repositories.Messages;
using GenericMessagingAddin.Services.Repositories.Schedule;
using GenericMessagingAddin.Services.Repositories.Transaction;
using GenericMessagingAddin.Shared;
using GenericMessagingAddin.Shared.Utilities.Patterns.Ioc;
using GenericMessagingAddin.SLRecs;

namespace GenericMessagingAddin.Entry
{
    /// <summary>
    /// The messaging addin as the host loads it: registers its services, hands each request to RequestDispatcher
    /// and starts the message runs on the daily, logon, unlock and power events.
    /// </summary>
    [Export(typeof(IAddin))]
    public class AddinEntry : AddinBase
    {
        static AddinEntry()
        {
            var container = InstanceContainer.GetInstance();
            container.Register<IMessageTransactionAgent>(() => new MessageTransactionAgent());
            container.Register<IMachineInformationAgent>(() => MachineInformationAgent.GetInstance());
            container.Register<IMessageRespository>(() => LocalMessageRespository.GetInstance());
            container.Register<IMessageEvaluationAgent>(() => new MergedEvaluationAgent());
            container.Register<IConfigAgent>(() => new ConfigAgent());
            container.Register<IMessageScheduleAgent>(() => new MessageScheduleAgent());
            container.Register<INoRequestedMessageScheduleAgent>(() => new MessageScheduleAgent());
            container.Register<ICampaignDigestManager>(() => new CampaignDigestManager());
            container.Register<Services.Preferences.IPolicyAgent>(() => new Services.Preferences.PolicyAgent(container.Resolve<IConfigAgent>()));
        }

        public override string Name => AddinData.AddinName;

        public override Response HandleRequest(Request req, Action<Response> progressCallback)
        {
            return RequestDispatcher.HandleRequest(req, progressCallback);
        }

        public override void OnSchedulerEvent(ScheduleEventArgs eventArgs)
        {
            LogUtil.Logger.Info($"Scheduler event {eventArgs?.TaskName}: daily message runs.");
            Run(() => RequestResponder.GetInstance().CollectAndDisplayNoRequestedMessagesAsync(), () => SLRecsRequestResponder.GetInstance().RespondToDailyEventAsync());
        }

        public override void OnSessionChange(SessionChangeEventArgs eventArgs)
        {
            switch (eventArgs?.Trigger)
            {
                case SessionChangeTrigger.SessionLogon:
                    Run(() => RequestResponder.GetInstance().CollectAndDisplayNoRequestedMessagesAsync(), () => SLRecsRequestResponder.GetInstance().RespondToUserLoginEventAsync());
                    break;
                case SessionChangeTrigger.SessionUnlock:
                    Run(() => SLRecsRequestResponder.GetInstance().RespondToSessionChangeEventAsync());
                    break;
            }
        }

        public override void OnPowerEvent(PowerEventArgs eventArgs)
        {
            Run(() => SLRecsRequestResponder.GetInstance().RespondToPowerChangeEventAsync());
        }

        /// <summary>The runs go on in the background; the event is answered at once.</summary>
        private static void Run(params Func<Task>[] runs)
        {
            foreach (var run in runs)
            {
                Task.Run(run);
            }
        }
    }
}
