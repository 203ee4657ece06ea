/*
 * Callback shapes for device changes, single optimization values, and type-plus-value events.
 */
namespace MultimediaAddin.ContractHandlers.Dolby.DolbyAudio
{
    public delegate void CallbackDelegateDeviceChange();
    public delegate void CallbackDelegateOptimization(int value);
    public delegate void CallbackHandler(int type, int value);
}
