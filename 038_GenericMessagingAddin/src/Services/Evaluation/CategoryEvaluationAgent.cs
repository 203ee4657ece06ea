/*
 * Decides whether a message may be shown under its category's rules by running checks in a fixed
 * order and returning at the first one that fails. The checks are: the config has categories, the
 * message names a category, that category exists in config, the AD policy doesn't disable it, and
 * the user preference doesn't disable it. After those come the throttles: minimum spacing since
 * the last display and a per-session cap. The helpers parse the config durations, add a
 * synthesized "Services" preference copied from "Marketing", and count scheduled messages for the
 * cap. Every outcome is a CategoryResult, and any exception becomes Fail with ReasonType.Unknown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using GenericMessagingAddin.Model;
using GenericMessagingAddin.PayloadTypes.Messaging;
using GenericMessagingAddin.Services.Cloud;
using GenericMessagingAddin.Services.Notify;
using GenericMessagingAddin.Services.Preferences;
using GenericMessagingAddin.Services.Repositories.Preference;
using GenericMessagingAddin.Services.Repositories.Schedule;
using GenericMessagingAddin.Services.Repositories.Transaction;
using GenericMessagingAddin.Shared;
using GenericMessagingAddin.Utilities;
using Evritra.VantageService.Utilities.LogUtil;
using GenericMessagingAddin.Services.Repositories.Messages;

namespace GenericMessagingAddin.Services.Evaluation
{
    public static class CategoryEvaluationAgent
    {
        /// <summary>
        /// Reasons attached to a Fail result. Unknown is also used on Pass and when an exception is
        /// caught, so a caller must read OverallResult rather than Reason to tell outcomes apart.
        /// </summary>
        public enum ReasonType
        {
            Unknown,
            InvalidConfig,
            InvalidCategory,
            CategoryNotFound,
            CategoryDisabledByAd,
            InvalidCategorySettings,
            CategoryDisableBySettings,
            NotEnoughTimeSinceLastOccurance,            
            ExceedMaxAllowedPerSession,

        }

        /// <summary>
        /// Immutable outcome of one evaluation. A default(CategoryResult) has Reason Unknown and a
        /// null ExtraInfo, because the "" default only applies through the constructor.
        /// </summary>
        public struct CategoryResult
        {
            public CategoryResult(EvaluationResult result, ReasonType reason, string extraInfo = "")
            {
                OverallResult = result;
                Reason = reason;
                ExtraInfo = extraInfo;
            }

            public ReasonType Reason { get; }

            public string ExtraInfo { get; }

            public EvaluationResult OverallResult { get; }
        }

        /// <summary>
        /// Single entry point. The checks run cheapest and most absolute first (config, policy,
        /// preference) so that IgnoreCategoryThrottleControl can skip only the throttling steps,
        /// never the enable/disable steps.
        /// </summary>
        public static async Task<CategoryResult> Evaluate(
            Message message,
            AddinConfiguration config,
            IPolicyAgent policyAgent,
            IMessageTransactionAgent transactionAgent,
            IMessagePreferenceAgent preferenceAgent,
            IMessageRespository messageRepository,
            ICampaignDigestManager campaignDigestManager,
            INoRequestedMessageScheduleAgent noRequestedMessageScheduleAgent
            )
        {
            CategoryResult result;
            try
            {
                // A null config or a null or empty CategoryList fails here, which also guarantees
                // categoryList below is non-null.
                if (config == null || !(config.CategoryList?.Any() ?? false))
                {
                    LogUtil.Logger.Warn($"CategoryEvaluationAgent: Message: {message.Title}-{message.Id} not allowed because invalid config file.");
                    return new CategoryResult(EvaluationResult.Fail, ReasonType.InvalidConfig);
                }

                if (string.IsNullOrEmpty(message.Category))
                {
                    LogUtil.Logger.Warn($"CategoryEvaluationAgent: Message: {message.Title}-{message.Id} not allowed because invalid category.");
                    return new CategoryResult(EvaluationResult.Fail, ReasonType.InvalidCategory);
                }

                var categoryName = message.Category;

                var categoryList = config.CategoryList?.ToList();

                // Category ids match case-insensitively and entries with blank ids are skipped. If
                // config holds duplicate ids, the first one's settings are used.
                var category = categoryList.FirstOrDefault(x => !string.IsNullOrWhiteSpace(x.CategoryId) && x.CategoryId.Equals(categoryName, StringComparison.OrdinalIgnoreCase));
                if (category == null)
                {
                    LogUtil.Logger.Info($"CategoryEvaluationAgent: Message: {message.Title}-{message.Id} not allowed because category: {categoryName} not found in config.");
                    return new CategoryResult(EvaluationResult.Fail, ReasonType.CategoryNotFound, "message category: " + message.Category);
                }

                var policies = await policyAgent.GetAppCategoryPoliciesAsync(message.Association);

                // The first policy in list order wins, and it may be a blank-id policy that
                // applies to every category. Example: with policies [{"", Enabled}, {"Marketing",
                // Disabled}] a Marketing message picks the blank one and passes. A "Marketing"
                // policy also governs "Services" messages.
                var policy = policies.FirstOrDefault(x => string.IsNullOrWhiteSpace(x.CategoryId) ||
                                                     x.CategoryId.Equals(categoryName, StringComparison.OrdinalIgnoreCase) ||
                                                     (("Marketing".Equals(x.CategoryId, StringComparison.OrdinalIgnoreCase)) && "Services".Equals(categoryName, StringComparison.OrdinalIgnoreCase))
                                                     );
                // Only an explicit Disabled blocks; a missing policy or any other value continues.
                if (policy != null && policy.Value == Preference.Disabled)
                {
                    LogUtil.Logger.Info($"CategoryEvaluationAgent: Message: {message.Title}-{message.Id} not allowed because category: {categoryName} was disabled by the AD policy");
                    return new CategoryResult(EvaluationResult.Fail, ReasonType.CategoryDisabledByAd);
                }

                // The ref call below may replace this sequence with one that has an extra
                // "Services" item appended.
                var preferences = preferenceAgent.GetPreferencesByApp(message.Association);

                // Add FLEX Marketing category on to preferences
                AdjustPreferenceItems(config, message.Association, ref preferences);

                // The first matching preference decides, compared case-insensitively. IsEnabled of
                // 0 means disabled, and no matching preference means allowed.
                var preference = preferences.Where(p => p.Type.Equals(categoryName, StringComparison.OrdinalIgnoreCase));

                if (preference.Any() && preference.FirstOrDefault().IsEnabled == 0)
                {
                    LogUtil.Logger.Info($"CategoryEvaluationAgent: Message: {message.Title}-{message.Id} not allowed because category: {categoryName} is disabled from settings");
                    return new CategoryResult(EvaluationResult.Fail, ReasonType.CategoryDisableBySettings, $"category[{categoryName}] is disabled from settings");
                }

                // Reached only after policy and preferences passed, so this bypasses spacing and
                // per-session limits but not disablement.
                if (message.IgnoreCategoryThrottleControl)
                {
                    LogUtil.Logger.Info($"CategoryEvaluationAgent: Message: {message.Title}-{message.Id} ignore Category throttle control and Passed.  Category: {categoryName}");
                    return new CategoryResult(EvaluationResult.Pass, ReasonType.Unknown);
                }

                // Both durations use ParseTimeSpan's "d:h:mm:ss" form. A value that is missing or
                // malformed, or a PerSession that isn't an integer, fails as
                // InvalidCategorySettings.
                var timeSpan = ParseTimeSpan(category.SessionDuration);
                var sessionSpacing = ParseTimeSpan(category.SessionSpacing);

                if (!timeSpan.HasValue || !sessionSpacing.HasValue || !int.TryParse(category.PerSession, out var perSession))
                {
                    LogUtil.Logger.Info($"CategoryEvaluationAgent: Message: {message.Title}-{message.Id} not allowed because category: SessionDuration, SessionSpacing or PerSession for category {categoryName} is not valid");
                    return new CategoryResult(EvaluationResult.Fail, ReasonType.InvalidCategorySettings);
                }

                // Counts Displayed transactions for the config's CategoryId within the session
                // duration, so the result follows config casing rather than the message's.
                var historyForCategory = transactionAgent.GetHistoryForCategory(category.CategoryId, TransactionType.Displayed, timeSpan.Value).ToList();
                var countOfItemsInHistory = historyForCategory.Count();

                LogUtil.Logger.Info($"CategoryEvaluationAgent: Records: {historyForCategory.Count()} for category {categoryName} within timespan.");

                // With no history, MinValue makes the elapsed time below enormous, so the spacing
                // check passes.
                var lastOccurance = DateTime.MinValue;
                if (historyForCategory.Any())
                {
                    var item = historyForCategory.OrderBy(x => x.Occurance).LastOrDefault();
                    lastOccurance = item.Occurance;
                }

                // Marketing messages also consult the UDC history, keeping whichever last-shown
                // time is later.
                if ("Marketing".Equals(message.Category, StringComparison.OrdinalIgnoreCase) &&
                    UdcMessageHistoryReader.Instance.TryGetPromotionalMessagesLastShownTime(out var udcLastOccurance))
                {
                    lastOccurance = (udcLastOccurance > lastOccurance) ? udcLastOccurance : lastOccurance;//More up to date.
                }

                // Local time is used. Example: spacing "0:4:00:00" and a last display 3 hours ago
                // gives 3h < 4h, so the message fails.
                var sinceOccurance = (DateTime.Now - lastOccurance);

                if (sinceOccurance < sessionSpacing.Value)
                {
                    LogUtil.Logger.Info($"CategoryEvaluationAgent: Message: {message.Title}-{message.Id} not allowed because not enough time since last occurance.");
                    return new CategoryResult(EvaluationResult.Fail, ReasonType.NotEnoughTimeSinceLastOccurance);
                }

                // RequestRequired is a string, and only "true" in any casing takes this branch.
                // Queued messages of the same category count toward the cap, excluding this
                // message itself. Example: perSession 3, history 2 and 1 queued gives 3 >= 3, so
                // it fails.
                if ("true".Equals(message.RequestRequired, StringComparison.InvariantCultureIgnoreCase))
                {
                    int countInQueue = QueueAgent.GetInstance().GetCountInQueueAndExcludeId(category.CategoryId,message.Id);
                    LogUtil.Logger.Info($"CategoryEvaluationAgent.GetCountInQueue: Counted {countInQueue} messages in queue for category {category.CategoryId} with requestRequired=true");
                    if (countOfItemsInHistory + countInQueue >= perSession)
                    {                        
                        LogUtil.Logger.Info($"CategoryEvaluationAgent: Message: {message.Title}-{message.Id} not allowed because already exceed limit per sesion, History number is {countOfItemsInHistory}, Number in Queue is {countInQueue}");
                        return new CategoryResult(EvaluationResult.Fail, ReasonType.ExceedMaxAllowedPerSession, $"History number is {countOfItemsInHistory}, Number in Queue is {countInQueue}"); 
                    }
                }
                else
                {
                    // The UDC count applies only to Marketing. It uses whole days of the session
                    // duration, so a duration under one day passes 0.
                    int udcHistoryNum = 0;
                    if ("Marketing".Equals(message.Category, StringComparison.OrdinalIgnoreCase))
                    {
                        var histRdr = UdcMessageHistoryReader.Instance;
                        udcHistoryNum = histRdr.GetPromotionalMessagesInLastDays(timeSpan.Value.Days);
                    }

                    // If this message is itself in the promotion schedule, other scheduled
                    // messages are not added to the count; otherwise they are, via
                    // GetCountInPromotionSchedule.
                    bool isInPromotionSchedule = IsInPromotionSchedule(message.Id, noRequestedMessageScheduleAgent);

                    if (isInPromotionSchedule)
                    {
                        if(countOfItemsInHistory + udcHistoryNum >= perSession)
                        {
                            LogUtil.Logger.Info($"CategoryEvaluationAgent: Message: {message.Title}-{message.Id} not allowed because already exceed limit per sesion, History number is {countOfItemsInHistory}, UDC history number is {udcHistoryNum}, max Allowed PerSession number is {perSession}");
                            return new CategoryResult(EvaluationResult.Fail, ReasonType.ExceedMaxAllowedPerSession, $"History number is {countOfItemsInHistory}, UDC history number is {udcHistoryNum}, max Allowed PerSession number is {perSession}");     
                        }
                    }
                    else
                    {
                        int scheduledNum = await GetCountInPromotionSchedule(message.Id, category.CategoryId, messageRepository, campaignDigestManager, noRequestedMessageScheduleAgent);
                        if (countOfItemsInHistory + udcHistoryNum + scheduledNum >= perSession)
                        {                            
                            LogUtil.Logger.Info($"CategoryEvaluationAgent: Message: {message.Title}-{message.Id} not allowed because already exceed limit per sesion, History number is {countOfItemsInHistory}, UDC history number is {udcHistoryNum}, Number in Promotion Schedule is {scheduledNum}, max Allowed PerSession number is {perSession}");
                            return new CategoryResult(EvaluationResult.Fail, ReasonType.ExceedMaxAllowedPerSession, $"History number is {countOfItemsInHistory}, UDC history number is {udcHistoryNum}, Number in Promotion Schedule is {scheduledNum}, max Allowed PerSession number is {perSession}");
                        }
                    }                                  
                }
                // Pass carries ReasonType.Unknown, the same as the throttle-bypass pass above.
                result = new CategoryResult(EvaluationResult.Pass, ReasonType.Unknown);

                return result;

            }
            catch (Exception ex)
            {
                // Only the exception message is logged, not the stack, and the result is Fail with
                // Unknown so callers treat errors as a denial.
                LogUtil.Logger.Error("Exception while CategoryEvaluationAgent.Evaluate. ErrMsg: " + ex.Message);
                result = new CategoryResult(EvaluationResult.Fail, ReasonType.Unknown);
                return result;
            }
        }

        /// <summary>
        /// Returns true only when some scheduled entry has this exact MessageId. A null or empty
        /// schedule returns false.
        /// </summary>
        private static bool IsInPromotionSchedule(Guid msgId, INoRequestedMessageScheduleAgent noRequestedMessageScheduleAgent)
        {
            var schMsgs = noRequestedMessageScheduleAgent.GetAllScheduled()?.ToList();
            if (schMsgs == null || !schMsgs.Any())
            {
                LogUtil.Logger.Info($"No scheduled message found");
                return false;
            }
            if (schMsgs.Any(m => m.MessageId == msgId))
            {
                LogUtil.Logger.Info($"CMessageId: {msgId} Is In Promotion Schedule");
                return true;
            }
            return false;
        }

        /// <summary>
        /// Resolves each scheduled entry to a full message to learn its category. Entries with no
        /// matching message are skipped, and duplicate schedule entries for one message are each
        /// counted.
        /// </summary>
        private static async Task<int> GetCountInPromotionSchedule(Guid msgId, string categoryId,IMessageRespository messageRepository, ICampaignDigestManager campaignDigestManager, INoRequestedMessageScheduleAgent noRequestedMessageScheduleAgent)
        {
            int countInQueue = 0;
            var scheduledMessages = noRequestedMessageScheduleAgent.GetAllScheduled()?.ToList();

            // With no schedule this returns 0 without loading either message source.
            if (scheduledMessages == null || !scheduledMessages.Any())
            {
                LogUtil.Logger.Info($"CategoryEvaluationAgent.GetCountInQueue: No scheduled message found");
                return countInQueue;
            }

            var localMessages = await messageRepository.GetAllMessagesAsync();
            var dgstMessages = await campaignDigestManager.GetAllMessagesAsync();

            // Local messages go first, so when both sources hold the same Id, FirstOrDefault below
            // resolves to the local copy.
            var messages = new List<Message>();
            messages.AddRange(localMessages);
            messages.AddRange(dgstMessages);

            foreach (var scheduledMessage in scheduledMessages)
            {
                var message = messages.FirstOrDefault(m => m.Id == scheduledMessage.MessageId);
                if(message != null)
                {
                    // Unlike the rest of this class, this category comparison is ordinal and
                    // case-sensitive, and a null category never counts.
                    if (message.Category?.Equals(categoryId)??false)
                    {
                        countInQueue++;
                    }
                }
            }

            LogUtil.Logger.Info($"Counted {countInQueue} messages in Promotion Schedule for category {categoryId}");
            return countInQueue;
        }

        /// <summary>
        /// Gives "Services" the same enabled state as "Marketing" when the user has no separate
        /// setting for it. It acts only if config has a category with id exactly "Services" and the
        /// preferences hold an exact "Marketing" item. Because the new item is appended, an
        /// existing "Services" preference still wins in Evaluate's first-match lookup.
        /// </summary>
        private static void AdjustPreferenceItems(AddinConfiguration config, string appId, ref IEnumerable<PreferenceItem> preferenceItems)
        {
            // Get the FLEX Marketing category
            var flexMarketing = config.CategoryList.FirstOrDefault(x => x.CategoryId == "Services");
            if (flexMarketing == null)
            {
                return;
            }

            // Get the Marketing preference item to check if there is any
            var marketingPreferenceItems = preferenceItems.Where(x => x.Type == "Marketing");
            if (!marketingPreferenceItems.Any())
            {
                return;
            }

            // Add FLEX Marketing preference item based on Marketing category on to PreferenceList
            preferenceItems = preferenceItems.Concat(new[] { new GenericMessagingAddin.Services.Repositories.Preference.PreferenceItem(appId, flexMarketing.CategoryId, marketingPreferenceItems.FirstOrDefault().IsEnabled) });
        }

        /// <summary>
        /// Accepts only the literal-colon form days:hours:minutes:seconds, for example "2:0:30:00"
        /// is two days and thirty minutes. Blank or non-matching text yields null, which Evaluate
        /// treats as invalid settings.
        /// </summary>
        private static TimeSpan? ParseTimeSpan(string text)
        {
            if (!string.IsNullOrWhiteSpace(text))
            {
                if (TimeSpan.TryParseExact(text, "d\\:h\\:mm\\:ss", System.Globalization.CultureInfo.InvariantCulture, out var timeSpan))
                {
                    return timeSpan;
                }
            }

            return null;
        }
    }
}
