/*
 * A third DolbyChangeEvent type, separate from the X2 and DAX3 ones despite the identical
 * signature.
 */
namespace MultimediaAddin.ContractHandlers.Dolby.CoreDolby.DolbyS1
{

    public delegate void DolbyChangeEvent(string triggerName, int triggerValue);
}
