namespace SelveZo.Bios
{
    /// <summary>
    /// The BIOS assistant's functions, by the index its GetValue/SetValue take.
    /// </summary>
    public enum FunctionID : uint
    {
        GPUMode = 1,
        FnCtrlSwap = 2,
        SuperBoost = 3,
    }
}
