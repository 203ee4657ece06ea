/*
 * Maps a requested scene-mode code to the matching ScenarioAgent call and blocks until the agent's
 * completion signal is set. Resets go to the auto or the manual reset according to the agent's
 * current mode.
 */
using Evritra.VantageService.Utilities.Addin;
using LogUtil = Evritra.VantageService.Utilities.LogUtil;
using Microsoft.Win32;
using SmartScenarioAddin.Tool;

namespace SmartScenarioAddin.ContractHandlers
{
    public static class SEActionMapping
    {
        public static string SetSceneModeMapping(string payload)
        {
            // Records that the user set the mode, for every payload including unknown ones, before
            // anything else runs.
            Registry.SetValue("HKEY_CURRENT_USER\\SOFTWARE\\Evritra\\SmartEngine\\modules\\F0900", "AutoMode_SettedByUser", 1, RegistryValueKind.DWord);
            // Only the auto code "2" asks the add-in host to keep the add-in alive; any other
            // code, valid or not, cancels that request.
            if (payload == "2")
            {
                AddinEnvironment.RequestKeepAlive();
                LogUtil.Logger.Info("SetSceneModeMapping:  RequestKeepAlive");
            }
            else
            {
                AddinEnvironment.CancelKeepAlive();
                LogUtil.Logger.Info("SetSceneModeMapping:  CancelKeepAlive");
            }

            string retData = string.Empty;
            ScenarioAgent.Instance.SyncFeaturesSettings(false, 0);
            EventCenter.EventCenter.OnAutoManualModeSwitched(payload);
            // Codes 2, 3, 4, 5, 6, 8 and 9 select a mode; "7" and anything else fall to default,
            // and the method returns an empty string.
            switch (payload)
            {
                case "2":
                    retData = ScenarioAgent.Instance.SetModeSmart();
                    break;
                case "3":
                    retData = ScenarioAgent.Instance.SetModeWork();
                    break;
                case "4":
                    retData = ScenarioAgent.Instance.SetModeStudy();
                    break;
                case "5":
                    retData = ScenarioAgent.Instance.SetModeGame();
                    break;
                case "6":
                    retData = ScenarioAgent.Instance.SetModeVideo();
                    break;
                case "8":
                    retData = ScenarioAgent.Instance.SetModeMeeting();
                    break;
                case "9":
                    retData = ScenarioAgent.Instance.SetModeDcc();
                    break;
                default:
                    LogUtil.Logger.Warn("Error set mode payload: " + payload);
                    // Sets the signal here so that the WaitOne below returns; for valid codes, the
                    // signal has to be set elsewhere or the call blocks.
                    ScenarioAgent.Instance.SetSceneModeEventSignal.Set();
                    break;
            }

            ScenarioAgent.Instance.SetSceneModeEventSignal.WaitOne();
            return retData;
        }

        public static string ResetSceneMapping(string payload)
        {
            // The kind of reset follows the agent's SmartMode flag.
            if (ScenarioAgent.Instance.SmartMode)
            {
                return ScenarioAgent.Instance.AutoReset();
            }
            else
            {
                return ScenarioAgent.Instance.ManualReset();
            }
        }
    }
}
