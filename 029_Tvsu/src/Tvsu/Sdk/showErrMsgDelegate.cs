namespace Tvsu.Sdk
{
    /// <summary>Told the error that stopped a task.</summary>
    public delegate void showErrMsgDelegate(string message);
}
