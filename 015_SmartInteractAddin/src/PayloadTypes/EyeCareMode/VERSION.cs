namespace SmartInteractAddin.PayloadTypes.EyeCareMode
{
    /// <summary>Resource version of the caller's UI (Source "3.X" or "4.X").</summary>
    public enum VERSION
    {
        VERSION3,
        VERSION4,
    }
}
