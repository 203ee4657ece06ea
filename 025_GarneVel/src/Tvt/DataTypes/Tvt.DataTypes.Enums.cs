namespace Tvt.DataTypes
{
    /// <summary>
    /// A rule of a package descriptor: true when the machine satisfies it.
    /// </summary>
    public interface IValidationMethod
    {
        bool Validate();
    }

    /// <summary>What an installer's return code means.</summary>
    public enum ReturnCodeType
    {
        Success,
        SuccessReboot,
        Failure,
    }

    /// <summary>How a package location is reached.</summary>
    public enum UrlType
    {
        Http,
        Unc,
        Local,
    }

    /// <summary>In whose context an installer command runs.</summary>
    public enum InstallContext
    {
        System,
        User,
    }
}
