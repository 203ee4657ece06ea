namespace Tvsu.Environment
{
    /// <summary>
    /// The folders the addin keeps its data in.
    /// </summary>
    public interface IEnvironmentManager
    {
        /// <summary>The machine-wide program data folder (ProgramData).</summary>
        string GetAppProgramDataFolder();

        /// <summary>The addin's own data folder (ProgramData\Evritra\Vantage\AddinData\EvritraSystemUpdateAddin\).</summary>
        string GetAddinAppDataFolder();
    }
}
