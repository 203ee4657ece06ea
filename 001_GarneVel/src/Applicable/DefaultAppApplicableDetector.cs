namespace GarneVel.Applicable
{
    /// <summary>The detector used when no other is set: the app applies everywhere.</summary>
    public class DefaultAppApplicableDetector : IAppApplicableDetector
    {
    }
}
