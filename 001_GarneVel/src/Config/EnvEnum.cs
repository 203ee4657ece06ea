namespace GarneVel.Config;

/// <summary>The environment named by appsettings.json's BaiyingEnv (handed to the plugin lower-cased).</summary>
public enum EnvEnum
{
    Prod,
    Test,
    Dev
}
