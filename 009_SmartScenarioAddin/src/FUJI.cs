/*
 * Applies machine-type-specific defaults to the scene_mode registry value and logs device-type
 * detection. WorkAroundForCommercialStatusDefault writes 3 on six listed machine types unless the
 * AutoMode_SettedByUser value exists. WriteScenarioDefault writes 2 only when no mode is stored
 * yet, the caller passes on, and the local MTM matches a supplied code.
 */
using Evritra.VantageService.Utilities.DeviceInformation;
using Evritra.VantageService.Utilities.LogUtil;
using Evritra.VantageService.Utilities.RegistryUtil;
using Microsoft.Win32;

using SmartScenarioAddin;
using SmartScenarioAddin.Tool;

using System.Collections.Generic;
using System.Linq;
public static class FUJI
{ 
    public const string RegistryAutoModeHasBeenSetted = @"AutoMode_SettedByUser";

    public static void WorkAroundForCommercialStatusDefault()
    {
         // if set default value befor, do not set again
        if (Registry.GetValue(Config.RegistryPath, RegistryAutoModeHasBeenSetted, null) != null)
        {
            Logger.Info("The user has already performed the set operation, returned.");
            return;
        }

        // The machine type is upper-cased, so the exact comparisons below match regardless of the
        // case Smbios reports.
        var mt = Device.Smbios.Mt.ToUpper() as string;
        if (mt == "21V7" || mt == "21V8" || mt == "21V9" || mt == "21VA" || mt == "21VV" || mt == "21VW")
        {
            Logger.Info("In whitelist, and user not set before, force set to off");
            // This method never writes the AutoMode_SettedByUser value, so the write repeats on
            // each call until that value exists.
            Registry.SetValue(Config.RegistryPath, Config.RegistryDefaultMode, 3, RegistryValueKind.DWord);
        }
        else
        {
            Logger.Info("User has changed and not in whitelist, do nothing");
        }
    }

    public static void WriteScenarioDefault(List<string> mtCodes, bool on)
    {
        var smbiosInfo = Device.Smbios;
        string localMTCode = smbiosInfo.Mtm.ToUpper();
        RegistryHelper reg = new RegistryHelper();
        string localDefaultMode = reg.QueryValue(Config.RegistryPath, Config.RegistryDefaultMode, resolveKey: true);
        // The match is by substring: a code "21V7" matches a local MTM such as "21V7ABC". The
        // local side is upper-cased but the list is not, so codes with lower-case letters never
        // match.
        string matchedMTCode = mtCodes.FirstOrDefault((p) => localMTCode.Contains(p));
        
        // All three conditions must hold; any stored mode, whatever its value, is left alone, and
        // an empty string counts as unset.
        if ((string.IsNullOrEmpty(localDefaultMode) && !string.IsNullOrEmpty(matchedMTCode)) && on)
        {
            Logger.Info($"WriteScenarioDefault: Set default mode for MTCode {matchedMTCode}");
            reg.WriteValue(Config.RegistryPath, Config.RegistryDefaultMode, 2, resolveKey: true, Evritra.VantageService.Utilities.RegistryUtil.RegistryValueType.REG_DWORD);
            
        }
    }

    public static void FUJITypeDetect()
    {
        // Both results are only logged here.
        bool isReg = Tool.isFUJI_Reg();
        bool isHyp = Tool.isFUJI_Hyp();
        Logger.Info($"isFUJI_Reg={isReg}, isFUJI_Hyp={isHyp}");
    }
}
