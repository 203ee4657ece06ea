namespace GarneVel.Applicable
{
    /// <summary>Tells whether the app applies to this device; AppConfiguration holds the one in use.</summary>
    public interface IAppApplicableDetector
    {
    }
}
