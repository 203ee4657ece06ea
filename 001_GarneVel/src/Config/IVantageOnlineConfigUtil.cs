namespace GarneVel.Config;

/// <summary>Reads the custom-config files for VantageCustomConfig (null when a file cannot be read).</summary>
public interface IVantageOnlineConfigUtil
{
    string ReadFile(string path);
}
