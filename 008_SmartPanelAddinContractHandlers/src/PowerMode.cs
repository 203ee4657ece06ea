namespace SmartPanelAddin.ContractHandlers
{
    /// <summary>
    /// The power source the attention plugin is told about.
    /// </summary>
    public enum PowerMode
    {
        ACmode,
        DCmode,
    }
}
