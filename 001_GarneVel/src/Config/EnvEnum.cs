namespace GarneVel.Config;

/// <summary>
/// The environment named by appsettings.json's BaiyingEnv, handed lower-cased to the plugin and to the addin's "env"
/// setting (which tells "uat" and "test" from production).
/// </summary>
public enum EnvEnum
{
    Prod,
    Uat,
    Test,
    Dev
}
