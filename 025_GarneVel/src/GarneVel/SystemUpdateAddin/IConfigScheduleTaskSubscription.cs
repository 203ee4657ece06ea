using Evritra.VantageService.Utilities.EventHub.Subscription.SubArgs;

namespace GarneVel.SystemUpdateAddin
{
    /// <summary>
    /// The addin's automatic-update scheduled task (ConfigScheduleTaskSubscription makes it through 051).
    /// </summary>
    public interface IConfigScheduleTaskSubscription
    {
        void EnableAutoUpdateTaskSchedule(bool isEnabled = true);

        /// <summary>Makes the task run on the trigger; changeADTrigger: the trigger comes from group policy (no random
        /// delay); autoRetry: a missed run happens as soon as it can.</summary>
        int CreateAutoUpdateTaskSchedule(ScheduleTrigger scheduleTrigger, bool isEnable, bool changeADTrigger = false, bool autoRetry = true);
    }
}
