/*
 * Applies human-presence settings by converting each caller-supplied string into the numeric form
 * the sensing pipe expects. Most methods create a throwaway IntelligentSensingPipe, map the input
 * to an int or uint, and return the pipe's reply. CallPipe turns a pipe failure into 0, so -1 here
 * only reflects exceptions raised outside it, such as a string that fails to parse.
 * SetElipticHPDSetting instead writes Enable values straight into the 64-bit HKEY_LOCAL_MACHINE
 * registry view.
 */
using System;
using Microsoft.Win32;
using System.Security.AccessControl;

namespace ThinkSmartSenseAddin
{
	public class SetHPDSetting
	{
		public int SetApproachSetting(string param)
		{
			var _tmp_Pipe = new IntelligentSensingPipe();
			try
			{
				// This uses the string overload, which needs the exact text "True". Unlike the
				// Convert.ToBoolean methods below, "true" here sends 0.
				return _tmp_Pipe.ChangeSetting(_tmp_Pipe.EVRITRA_SETTING_ENABLE_APPROACH, param);
			}
			catch
			{
				return -1;
			}
		}
		public int SetApproachDistanceSetting(string param)
		{
			var _tmp_Pipe = new IntelligentSensingPipe();
			try
			{
				// uint.Parse throws on negative, fractional or empty text, which becomes -1. A
				// valid value is sent as given, so "30" is sent as 30.
				return _tmp_Pipe.ChangeSetting(_tmp_Pipe.EVRITRA_SETTING_SET_APPROACH_DISTANCE, uint.Parse(param));
			}
			catch
			{
				return -1;
			}
		}
		public int SetPresentLeaveSetting(string param)
		{
			var _tmp_Pipe = new IntelligentSensingPipe();
			try
			{
				return _tmp_Pipe.ChangeSetting(_tmp_Pipe.EVRITRA_SETTING_ENABLE_PRESENTLEAVE, param);
			}
			catch
			{
				return -1;
			}
		}
		public int SetLeaveWaitSetting(string param)
		{
			var _tmp_Pipe = new IntelligentSensingPipe();
			try
			{
				return _tmp_Pipe.ChangeSetting(_tmp_Pipe.EVRITRA_SETTING_SET_LEAVE_WAIT, uint.Parse(param));
			}
			catch
			{
				return -1;
			}
		}
		public int SetAutoAdjustDistanceSetting(string param_string)
		{
			try
			{
				var _tmp_Pipe = new IntelligentSensingPipe();
				// Convert.ToBoolean accepts "true" or "false" in any letter case and throws on
				// anything else. True sends 2 and false sends 1, not 1 and 0.
				var param = Convert.ToBoolean(param_string) ? 2 : 1;
				return _tmp_Pipe.ChangeSetting(_tmp_Pipe.EVRITRA_SETTING_ENABLE_AUTOADJUST, param);
			}
			catch
			{
				return -1;
			}
		}
		public int SetVideoPauseSetting(string param_string)
		{
			try
			{
				var _tmp_Pipe = new IntelligentSensingPipe();
				var param = Convert.ToBoolean(param_string) ? 2 : 1;
				return _tmp_Pipe.ChangeSetting(_tmp_Pipe.EVRITRA_SETTING_ENABLE_VIDEOSTOP, param);
			}
			catch
			{
				return -1;
			}
		}
		public int SendHPDResetCommandToSSSvc()
		{
			try
			{
				var _tmp_Pipe = new IntelligentSensingPipe();
				// The reset command always carries the fixed value 1; no caller input is involved.
				return _tmp_Pipe.ChangeSetting(_tmp_Pipe.EVRITRA_SETTING_HPD_RESET_COMMAND, 1);
			}
			catch
			{
				return -1;
			}
		}
		public int SetHPDGlobalSetting(string param)
		{
			try
			{
				var _tmp_Pipe = new IntelligentSensingPipe();
				// This command uses 3 for true and 2 for false, a different pair from the 2/1
				// enable commands above.
				if (Convert.ToBoolean(param))
				{
					return _tmp_Pipe.ChangeSetting(_tmp_Pipe.EVRITRA_SETTING_HPD_SET_GLOBAL, 3);
				}
				else
				{
					return _tmp_Pipe.ChangeSetting(_tmp_Pipe.EVRITRA_SETTING_HPD_SET_GLOBAL, 2);
				}
			}
			catch
			{
				return -1;
			}
		}
		public int SetCameraDetectAssistSetting(string param_string)
		{
			try
			{
				var _tmp_Pipe = new IntelligentSensingPipe();
				var param = Convert.ToBoolean(param_string) ? 2 : 1;
				return _tmp_Pipe.ChangeSetting(_tmp_Pipe.EVRITRA_SETTING_ENABLE_CAMERADETECT, param);
			}
			catch
			{
				return -1;
			}
		}
		public int SetHPDLeaveDistanceSetting(string param)
		{
			var _tmp_Pipe = new IntelligentSensingPipe();
			try
			{
				return _tmp_Pipe.ChangeSetting(_tmp_Pipe.EVRITRA_SETTING_SET_LEAVE_DISTANCE, uint.Parse(param));
			}
			catch
			{
				return -1;
			}
		}
		public int SetHPDCameraAssistSetting(string param_string)
		{
			try
			{
				var _tmp_Pipe = new IntelligentSensingPipe();
				var param = Convert.ToBoolean(param_string) ? 2 : 1;
				return _tmp_Pipe.ChangeSetting(_tmp_Pipe.EVRITRA_SETTING_ENABLE_CAMERAASSIST, param);
			}
			catch
			{
				return -1;
			}
		}
		public int SetHPDOverrideOSTimerSetting(string param_string)
		{
			try
			{
				var _tmp_Pipe = new IntelligentSensingPipe();
				var param = Convert.ToBoolean(param_string) ? 2 : 1;
				return _tmp_Pipe.ChangeSetting(_tmp_Pipe.EVRITRA_SETTING_ENABLE_OVERRIDEOSTIMER, param);
			}
			catch
			{
				return -1;
			}
		}
		public int SetHPDLeaveEnableSetting(string param_string)
		{
			try
			{
				var _tmp_Pipe = new IntelligentSensingPipe();
				// This method and every later boolean method send 1 for true and 0 for false.
				var param = Convert.ToBoolean(param_string) ? 1 : 0;
				return _tmp_Pipe.ChangeSetting(_tmp_Pipe.EVRITRA_SETTING_ENABLE_LEAVE, param);
			}
			catch
			{
				return -1;
			}
		}
		public int SetHPDLeaveTimerSetting(string param)
		{
			var _tmp_Pipe = new IntelligentSensingPipe();
			try
			{
				// Timer values are sent as given, with no unit conversion, unlike
				// ChangeBrowsingTime's multiply by 60.
				return _tmp_Pipe.ChangeSetting(_tmp_Pipe.EVRITRA_SETTING_SET_LEAVE_TIMER, uint.Parse(param));
			}
			catch
			{
				return -1;
			}
		}
		
		public int SetHPDAttentionTrackingSetting(string tmp_pipe)
		{
			try
			{
				var _tmp_Pipe = new IntelligentSensingPipe();
				var param = Convert.ToBoolean(tmp_pipe) ? 1 : 0;
				return _tmp_Pipe.ChangeSetting(_tmp_Pipe.EVRITRA_SETTING_ENABLE_ATTENTION_TRACKING, param);
			}
			catch { return -1; }
		}
		public int SetHPDAttentionTrackingTimerSetting(string param)
		{
			var _tmp_Pipe = new IntelligentSensingPipe();
			try
			{
				return _tmp_Pipe.ChangeSetting(_tmp_Pipe.EVRITRA_SETTING_ENABLE_ATTENTION_TRACKING_TIMER, uint.Parse(param));
			}
			catch
			{
				return -1;
			}
		}
		public int SetHPDAttentionTrackingAcSetting(string param_string)
		{
			try
			{
				var _tmp_Pipe = new IntelligentSensingPipe();
				var param = Convert.ToBoolean(param_string) ? 1 : 0;
				return _tmp_Pipe.ChangeSetting(_tmp_Pipe.EVRITRA_SETTING_ENABLE_ATTENTION_TRACKING_AC, param);
			}
			catch
			{
				return -1;
			}
		}
		public int SetHPDAttentionTrackingDimSetting(string param)
		{
			var _tmp_Pipe = new IntelligentSensingPipe();
			try
			{
				// This command takes a parsed number rather than a boolean, so it needs text like
				// "1"; "true" makes it return -1.
				return _tmp_Pipe.ChangeSetting(_tmp_Pipe.EVRITRA_SETTING_ENABLE_ATTENTION_TRACKING_DIM, uint.Parse(param));
			}
			catch
			{
				return -1;
			}
		}
		public int SetHPDFaceSensingSetting(string param_string)
		{
			try
			{
				var _tmp_Pipe = new IntelligentSensingPipe();
				var param = Convert.ToBoolean(param_string) ? 1 : 0;
				return _tmp_Pipe.ChangeSetting(_tmp_Pipe.EVRITRA_SETTING_ENABLE_FACE_SENSING, param);
			}
			catch
			{
				return -1;
			}
		}
		public int SetHPDApproachWithExternalDisplay(string param_string)
		{
			try
			{
				var _tmp_Pipe = new IntelligentSensingPipe();
				var param = Convert.ToBoolean(param_string) ? 1 : 0;
				return _tmp_Pipe.ChangeSetting(_tmp_Pipe.EVRITRA_SETTING_ENABLE_APPROACH_EXTDISP, param);
			}
			catch
			{
				return -1;
			}
		}
		public int SetHPDLeaveWithExternalDisplay(string param_string)
		{
			try
			{
				var _tmp_Pipe = new IntelligentSensingPipe();
				var param = Convert.ToBoolean(param_string) ? 1 : 0;
				return _tmp_Pipe.ChangeSetting(_tmp_Pipe.EVRITRA_SETTING_ENABLE_LEAVE_EXTDISP, param);
			}
			catch
			{
				return -1;
			}
		}
		public int SetHPDAdaptiveDimmingWithExternalDisplay(string param_string)
		{
			try
			{
				var _tmp_Pipe = new IntelligentSensingPipe();
				var param = Convert.ToBoolean(param_string) ? 1 : 0;
				return _tmp_Pipe.ChangeSetting(_tmp_Pipe.EVRITRA_SETTING_ENABLE_AD_EXTDISP, param);
			}
			catch
			{
				return -1;
			}
		}

		// This routine handles 'Elliptic HPD'
		public int SetElipticHPDSetting(string parameter)
		{
			// Returns 1 when OnBattery is found under neither root and 2 when PluggedIn is
			// missing. Returns 0 on success and -1 when an exception is thrown.
			RegistryKey hkMachine = null;
			// Both subkeys start null so the finally block can close whichever ones were opened,
			// on any exit path.
			RegistryKey hpdConfigKeyOB = null;
			RegistryKey hpdConfigKeyPI = null;
			int retVal = 0;

			try
			{
				// The parameter is converted first, so an invalid string returns -1 before any key
				// is opened.
				int param = Convert.ToBoolean(parameter) ? 1 : 0;

				// The 64-bit view is requested explicitly, so the same keys are reached whether
				// this process runs as 32-bit or 64-bit.
				hkMachine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);

				string path = PayloadTypes.SmartSenseContractConstants.Get.szRegPathEllipticHpdConfigUnderSystemKey;
				// The key is opened with SetValue rights only. OpenSubKey returns null when the
				// key does not exist, which triggers the fallback below.
				hpdConfigKeyOB = hkMachine.OpenSubKey(path + @"\UserSettings\OnBattery", RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.SetValue);

				if (hpdConfigKeyOB == null)
				{
					// This falls back to the software-key path. path keeps whichever root
					// succeeded, so PluggedIn is looked up under the same root.
					path = PayloadTypes.SmartSenseContractConstants.Get.szRegPathEllipticHpdConfigUnderSoftwareKey;
					hpdConfigKeyOB = hkMachine.OpenSubKey(path + @"\UserSettings\OnBattery", RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.SetValue);

					if (hpdConfigKeyOB == null)
					{
						retVal = 1;
						return retVal;
					}
				}

				// OnBattery is written before PluggedIn is checked, so a return of 2 leaves
				// OnBattery already changed.
				hpdConfigKeyOB.SetValue("Enable", param, RegistryValueKind.DWord);

				hpdConfigKeyPI = hkMachine.OpenSubKey(path + @"\UserSettings\PluggedIn", RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.SetValue);

				if (hpdConfigKeyPI != null)
				{
					hpdConfigKeyPI.SetValue("Enable", param, RegistryValueKind.DWord);
				}
				else
				{
					retVal = 2;
					return retVal;
				}

				return retVal;
			}
			catch
			{ retVal = -1; }
			finally
			{
				// This runs on every return, including the early returns of 1 and 2, and closes
				// each key that was opened.
				if (hpdConfigKeyOB != null)
				{
					hpdConfigKeyOB.Close();
				}
		
				if (hpdConfigKeyPI != null)
				{
					hpdConfigKeyPI.Close();
				}

				if (hkMachine != null)
				{
					hkMachine.Close();
				}
			}

			// Control reaches this line only after the catch, so it returns -1.
			return retVal;
		}

	}
}
