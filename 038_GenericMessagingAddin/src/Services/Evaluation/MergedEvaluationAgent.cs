/*
 * Decides whether a message is applicable by running a chain of checks in a fixed order. Each
 * check is gated by its own bit in actionType, and the chain stops at the first check that does
 * not pass. That check's reason is then wrapped in a MergedEvalResult. Collaborators are resolved
 * once from the instance container when the agent is built and are shared by every call. The
 * configuration is fetched once per evaluation, after the request and format checks, and is passed
 * to the revoked and category checks. The public entry turns any exception into an Unknown/Error
 * result.
 */
using Evritra.VantageService.Utilities;
using GenericMessagingAddin.Model;
using GenericMessagingAddin.Services.Cloud;
using GenericMessagingAddin.Services.Preferences;
using GenericMessagingAddin.Services.Repositories.Config;
using GenericMessagingAddin.Services.Repositories.Messages;
using GenericMessagingAddin.Services.Repositories.Transaction;
using GenericMessagingAddin.Shared;
using GenericMessagingAddin.Shared.CoreTypes.Contracts.SystemInformation.MachineInformation;
using GenericMessagingAddin.Shared.Telemetry;
using GenericMessagingAddin.Services.Repositories.Preference;
using GenericMessagingAddin.Services.Repositories.Schedule;
using GenericMessagingAddin.Shared.Utilities.Patterns.Ioc;
using System.Threading.Tasks;

namespace GenericMessagingAddin.Services.Evaluation
{
    public class MergedEvaluationAgent : IMessageEvaluationAgent
    {
        /// <summary>
        /// The fields are readonly and assigned only in the constructor. Each agent keeps the
        /// collaborators it resolved at creation and never sees registrations made later.
        /// </summary>
        private readonly IConfigAgent _configAgent = null;
        private readonly IMessageTransactionAgent _transactionAgent = null;
        private readonly IPolicyAgent _policyAgent = null;
        private readonly IMessagePreferenceAgent _preferenceAgent = null;
        private readonly IMachineInformationAgent _machineInformationAgent = null;
        private readonly IMessageRespository _messageRepository = null;
        private readonly ICampaignDigestManager _campaignDigestManager = null;
        private readonly INoRequestedMessageScheduleAgent _noRequestedMessageScheduleAgent = null;
        public MergedEvaluationAgent()
        {
            var instanceService = InstanceContainer.GetInstance();
            _configAgent = instanceService.Resolve<IConfigAgent>();
            _transactionAgent = instanceService.Resolve<IMessageTransactionAgent>();
            _policyAgent = instanceService.Resolve<IPolicyAgent>();
            _machineInformationAgent = instanceService.Resolve<IMachineInformationAgent>();
            _messageRepository = instanceService.Resolve<IMessageRespository>();
            _campaignDigestManager = instanceService.Resolve<ICampaignDigestManager>();
            _noRequestedMessageScheduleAgent = instanceService.Resolve<INoRequestedMessageScheduleAgent>();
            // The preference agent is constructed directly as a new repository per evaluator, not
            // resolved from the container like the others.
            _preferenceAgent = new MessagePreferenceRepository();
        }
        
        /// <summary>
        /// isRequestRequired is used only by the request-required check. Anything thrown inside the
        /// chain, including from the awaited config and category calls, becomes Unknown/Error. The
        /// caller then gets no exception, and the log line is the only trace of which step failed.
        /// </summary>
        public async Task<MergedEvalResult> EvaluateMessageAsync(Message message, bool isRequestRequired, EvaluteActionType actionType = EvaluteActionType.All)
        {
            try
            {
                return await EvaluateMessage(message, isRequestRequired, actionType);
            }
            catch (System.Exception e)
            {
                LogUtil.Logger.Error($"MessageEvalAgent: Exception while evaluating message {message.Title}-{message.Id}. ErrMsg:{e.Message}");
                return new MergedEvalResult(EvaluationResult.Unknown, ReasonType.Error);
            }
        }

        /// <summary>
        /// Any sub-check result other than Pass, including a sub-check's own Unknown, is reported
        /// as Fail. The merged Unknown is produced only for missing config, missing machine
        /// information, or an exception. Reordering the blocks changes which reason a message with
        /// several problems is reported under.
        /// </summary>
        private async Task<MergedEvalResult> EvaluateMessage(Message message, bool isRequestRequired, EvaluteActionType actionType)
        {
            //EvaluteActionType.RequestRequired
            if ((actionType & EvaluteActionType.RequestRequired) != 0)
            {
                LogUtil.Logger.Info("MergedEvalAgent: check RequestRequired");
                var requestRequiredResult = RequestRequiredAgent.Evaluate(message.RequestRequired, isRequestRequired);
                if (requestRequiredResult.OverallResult != EvaluationResult.Pass)
                {
                    LogUtil.Logger.Info($"MergedEvalAgent: RequestRequired: Message {message.Title} is NOT applicable. Result: {requestRequiredResult.OverallResult}. Reason: {requestRequiredResult.Reason}");
                    // The sub-check's enum name becomes the description, so the caller sees the
                    // category and the specific reason separately.
                    return new MergedEvalResult(EvaluationResult.Fail, ReasonType.RequestRequired, requestRequiredResult.Reason.ToString());
                }
            }

            //EvaluteActionType.FormatVersion
            if ((actionType & EvaluteActionType.FormatVersion) != 0)
            {
                LogUtil.Logger.Info("MergedEvalAgent: check FormatVersion");
                var formatVersionAgentResult = FormatVersionAgent.Evaluate(message.FormatVersion);
                if (formatVersionAgentResult.OverallResult != EvaluationResult.Pass)
                {
                    LogUtil.Logger.Info($"MergedEvalAgent: FormatVersion: Message {message.Title} is NOT applicable. Result: {formatVersionAgentResult.OverallResult}. Reason: {formatVersionAgentResult.Reason}, Description: {formatVersionAgentResult.ExtraInfo}");
                    // The format check's text is forwarded. For a message at 1.3 it reads "message
                    // format: 1.3, support format: 1.2.1".
                    return new MergedEvalResult(EvaluationResult.Fail, ReasonType.IncompatibleFormatVersion, formatVersionAgentResult.Reason.ToString(), formatVersionAgentResult.ExtraInfo);
                }
            }

            // The config is fetched even when neither the revoked nor the category bit is set.
            // With actionType RequestRequired | FormatVersion and both checks passing, a null
            // config still returns Unknown/MissingData instead of Pass.
            var config = await _configAgent.GetConfigurationAsync();
            if (config == null)
            {
                LogUtil.Logger.Error($"MergedEvalAgent: Unable to evaluate {message.Title} because invalid  config");
                return new MergedEvalResult(EvaluationResult.Unknown, ReasonType.MissingData, "invalid  config");
            }
            //EvaluteActionType.Revoked
            if ((actionType & EvaluteActionType.Revoked) != 0)
            {
                LogUtil.Logger.Info("MergedEvalAgent: check Revoked");
                // The revoked check looks up the message Id in the configuration's revoked item
                // list.
                var revokedResult = RevokedAgent.Evaluate(message.Id, config.RevokedItemList);
                if (revokedResult.OverallResult != EvaluationResult.Pass)
                {
                    LogUtil.Logger.Info($"MergedEvalAgent: Revoked: Message {message.Title} is NOT applicable. Result: {revokedResult.OverallResult}. Reason: {revokedResult.Reason}");
                    return new MergedEvalResult(EvaluationResult.Fail, ReasonType.Revoked, revokedResult.Reason.ToString());
                }
            }

            //EvaluteActionType.OOBEQuietPeriod
            if ((actionType & EvaluteActionType.OOBEQuietPeriod) != 0)
            {
                LogUtil.Logger.Info("MergedEvalAgent: check OOBEQuietPeriod");
                // The quiet-period check goes through a shared singleton instance and receives the
                // whole message.
                var oOBEQuietPeriodResult = OOBEQuietPeriodAgent.GetInstance().Evaluate(message);
                if (oOBEQuietPeriodResult.OverallResult != EvaluationResult.Pass)
                {
                    LogUtil.Logger.Info($"MergedEvalAgent: OOBEQuietPeriod: Message {message.Title} is NOT applicable. Result: {oOBEQuietPeriodResult.OverallResult}. Reason: {oOBEQuietPeriodResult.Reason}");
                    return new MergedEvalResult(EvaluationResult.Fail, ReasonType.OOBEQuietPeriod, oOBEQuietPeriodResult.Reason.ToString());
                }
            }

            //EvaluteActionType.AssociatedAppEvaluation
            if ((actionType & EvaluteActionType.AssociatedAppEvaluation) != 0)
            {
                LogUtil.Logger.Info("MergedEvalAgent: check AssociatedAppEvaluation");
                var associatedAppResult = AssociatedAppEvaluationAgent.Evaluate(message);
                if (associatedAppResult.OverallResult != EvaluationResult.Pass)
                {
                    LogUtil.Logger.Info($"MergedEvalAgent: AssociatedApp: Message {message.Title} is NOT applicable. Result: {associatedAppResult.OverallResult}. Reason: {associatedAppResult.Reason}");
                    return new MergedEvalResult(EvaluationResult.Fail, ReasonType.AssociatedApp, associatedAppResult.Reason.ToString());
                }
            }

            //EvaluteActionType.DisplayDateEvaluation
            if ((actionType & EvaluteActionType.DisplayDateEvaluation) != 0)
            {
                LogUtil.Logger.Info("MergedEvalAgent: check DisplayDateEvaluation");
                // Date problems arrive with their own reasons: an unparsable date shows up as
                // description "Unknown", and an out-of-window date as "TimeNotInDisplayRange" with
                // the current time in ExtraInfo.
                var displayDateResult = DisplayDateEvaluationAgent.Evaluate(message.DisplayStartDate, message.DisplayEndDate);
                if (displayDateResult.OverallResult != EvaluationResult.Pass)
                {
                    LogUtil.Logger.Info($"MergedEvalAgent: DisplayDate: Message {message.Title} is NOT applicable. Result: {displayDateResult.OverallResult}. Reason: {displayDateResult.Reason}, Description: {displayDateResult.ExtraInfo}");
                    return new MergedEvalResult(EvaluationResult.Fail, ReasonType.DisplayDate, displayDateResult.Reason.ToString(), displayDateResult.ExtraInfo);
                }
            }

            //EvaluteActionType.RulesEvaluation
            if ((actionType & EvaluteActionType.RulesEvaluation) != 0)
            {
                LogUtil.Logger.Info("MergedEvalAgent: check RulesEvaluation");
                // Machine information is read only when the rules bit is set. A null value ends
                // evaluation as Unknown, because the rules cannot be judged without it.
                MachineInformation machineInformation = _machineInformationAgent.GetSystemInformation();
                if (machineInformation == null)
                {
                    LogUtil.Logger.Error($"MergedEvalAgent: Unable to evaluate {message.Title} because invalid machine info");
                    return new MergedEvalResult(EvaluationResult.Unknown, ReasonType.MissingData, "invalid machine info");
                }

                // The transaction agent is passed in so that rules can consult recorded message
                // transactions alongside the machine data.
                var rulesResult = RulesEvaluationAgent.Evaluate(message, machineInformation, _transactionAgent);
                if (rulesResult.OverallResult != EvaluationResult.Pass)
                {
                    LogUtil.Logger.Info($"MergedEvalAgent: Rules: Message {message.Title} is NOT applicable. Result: {rulesResult.OverallResult}. Reason: {rulesResult.Reason}, Description: {rulesResult.ExtraInfo}");
                    return new MergedEvalResult(EvaluationResult.Fail, ReasonType.Rules, rulesResult.Reason.ToString(), rulesResult.ExtraInfo);
                }
            }

            //EvaluteActionType.CategoryEvaluation
            if ((actionType & EvaluteActionType.CategoryEvaluation) != 0)
            {
                LogUtil.Logger.Info("MergedEvalAgent: check CategoryEvaluation");
                // This is the only awaited sub-check. It receives the configuration fetched above
                // and every injected collaborator, so it is the step most affected by their state.
                CategoryEvaluationAgent.CategoryResult categoryInfo = await CategoryEvaluationAgent.Evaluate(message, config, _policyAgent, _transactionAgent, _preferenceAgent, _messageRepository, _campaignDigestManager, _noRequestedMessageScheduleAgent);
                if (categoryInfo.OverallResult != EvaluationResult.Pass)
                {
                    LogUtil.Logger.Info($"MergedEvalAgent: Category: Message {message.Title} is NOT applicable. Result: {categoryInfo.OverallResult}. Reason: {categoryInfo.Reason}, Description: {categoryInfo.ExtraInfo}");
                    return new MergedEvalResult(EvaluationResult.Fail, ReasonType.Category, categoryInfo.Reason.ToString(), categoryInfo.ExtraInfo);
                }
            }

            //EvaluteActionType.AudienceTest
            if ((actionType & EvaluteActionType.AudienceTest) != 0)
            {
                LogUtil.Logger.Info("MergedEvalAgent: check AudienceTest");
                // An audience-test message is rejected only when this bit is set. Callers that
                // clear it let such messages through.
                if (message.AudienceTest)
                {
                    LogUtil.Logger.Info($"MergedEvalAgent: Message {message.Title} is NOT applicable cause it is AudienceTest message");
                    var interactionRelatedEvent = EventFactory.CreateMessageActionEvent(
                        message.Association, message.Id.ToString(), message.Title, message.SourceType.ToString(), message.SessionId,
                        EventFactory.Constants.ActionType.AudienceTest);
                    // A telemetry action event is logged before returning, so the rejection is
                    // recorded outside the log as well.
                    EventLogger.GetInstance().Log(interactionRelatedEvent);
                    return new MergedEvalResult(EvaluationResult.Fail, ReasonType.AudienceTest, "AudienceTest is true");
                }
            }

            // Pass means every selected check passed and the configuration was present. With no
            // bits set, only the config fetch stands between the caller and Pass.
            return new MergedEvalResult(EvaluationResult.Pass, ReasonType.Pass);
        }
    }
}
