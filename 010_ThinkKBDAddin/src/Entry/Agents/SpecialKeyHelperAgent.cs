namespace ThinkKBDAddin.Entry.Agents
{
    /// <summary>
    /// Explicit byte-sized values keep the numbers stable if members are reordered.
    /// </summary>
    public enum KeyboardType
    {
        CS16 = 0x00,
        Retro = 0x01,
        Other = 0x02
    }
    /// <summary>
    /// None is 0x03, after the real modes, not zero.
    /// </summary>
    internal enum FNMethod
    {
        FNPrimaryKey = 0x00,
        FNStickKey = 0x01,
        FNLock = 0x02,
        None = 0x03
    }
}
