namespace Evritra.VantageService.Utilities.EventHub.Subscription.SubArgs
{
    public enum ScheduleTypes
    {
        Daily,
        Weekly,
        Monthly,
        MonthlyDOW,
        IdleTrigger,
        CustomEvent
    }
}
