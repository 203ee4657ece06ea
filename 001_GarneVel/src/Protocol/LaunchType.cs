namespace GarneVel.Protocol;

/// <summary>How the app was activated, as StartUpInfo.LaunchType reports it to the web UI.</summary>
public enum LaunchType
{
    Launch,
    Protocol,
    Toast
}
