/*
 * Same shape as the DolbyAudioX2 delegate, but a distinct type that cannot be assigned to it.
 */
namespace MultimediaAddin.ContractHandlers.Dolby.CoreDolby.DolbyDAX3
{
    public delegate void DolbyChangeEvent(string triggerName, int triggerValue);
}
