/*
 * Declares the DolbyChangeEvent delegate here: a trigger name with an integer value.
 */
namespace MultimediaAddin.ContractHandlers.Dolby.CoreDolby.DolbyAudioX2
{
    public delegate void DolbyChangeEvent(string triggerName, int triggerValue);
}
