namespace SmartInteractAddin.ContractHandlers.EyeCareMode.Utils
{
    /// <summary>Time-change notification of TimeChangedMonitor.dll.</summary>
    public delegate void CallbackDelegate();

    /// <summary>Display-device-change notification of TimeChangedMonitor.dll.</summary>
    public delegate void CallbackDelegate2();
}
