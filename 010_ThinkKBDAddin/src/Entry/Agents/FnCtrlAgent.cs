/*
 * Reads the Fn key location through a new BaseUtilityAgent, copying it to location only on success
 * so a failed call leaves the caller's value unchanged.
 */
namespace ThinkKBDAddin.Entry.Agents
{
    class FnCtrlAgent
    {
        public bool GetFnKeyLocation(ref bool location)
        {
            bool bResult;

            BaseUtilityAgent baseUtilityAgent = new BaseUtilityAgent();
            bool bfnlocationOut = false;

            bResult = false;
            if (baseUtilityAgent.GetFnKeyLocation(ref bfnlocationOut))
            {
                location = bfnlocationOut;
                bResult = true;
            }
            return bResult;
        }
    }
}
