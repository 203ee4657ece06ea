/*
 * Calls GetAbility on the shared ScenarioAgent first, then SetModeWork.
 */
using SmartScenarioAddin;

using SmartScenarioAddin.ContractHandlers;

class Program
{
    static void Main()
    {
        ScenarioAgent.Instance.GetAbility();
        ScenarioAgent.Instance.SetModeWork();
    }
}
