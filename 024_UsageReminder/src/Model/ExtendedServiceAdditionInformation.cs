namespace UsageReminder.Model
{
    /// <summary>One "upma" entry (an extended service added to the warranty) of the warranty XML.</summary>
    public class ExtendedServiceAdditionInformation
    {
    }
}
