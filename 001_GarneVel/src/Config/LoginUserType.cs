namespace GarneVel.Config;

/// <summary>The signed-in user's kind, from the number the login data carries (0 to 2).</summary>
public enum LoginUserType
{
    Anonymous,
    EnterpriseUser,
    EnterpriseManager
}
