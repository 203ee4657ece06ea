/*
 * Parameterless callback; it carries no data, so the new mode is not passed with the call.
 */
namespace MultimediaAddin.ContractHandlers.Microphone
{
    public delegate void MicModeUpdateDelegate();
}
