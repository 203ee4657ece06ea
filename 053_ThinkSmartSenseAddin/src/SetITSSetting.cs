/*
 * Changes thermal and power settings through three channels. These are custom control codes sent
 * to the LITSSvc service through ServiceController, DWORD values written under the current user's
 * registry hive, and commands passed to IntelligentCoolingPipe.ChangeITSsetting. Most methods
 * parse their string argument, pick one command or value, and return an int code whose nonzero
 * meanings differ from method to method. setPowerControllerSetting first asks GetITSSettings which
 * optimizer version is present, then dispatches to the matching private setter.
 */
using System;
using Microsoft.Win32;
using System.Security.AccessControl;
using System.ServiceProcess;
using System.Security.Principal;

namespace ThinkSmartSenseAddin
{
	public class SetITSSetting
	{
		private const string ITS_SERVICE_NAME = "LITSSvc";
		/// <summary>
		/// These are custom control codes passed to ServiceController.ExecuteCommand; Windows
		/// accepts custom codes only in the range 128 to 255.
		/// </summary>
		private const int ITSDRV_CONTROL_CODE_ENABLE_CQL_TIO = 135;
		private const int ITSDRV_CONTROL_CODE_DISBALE_CQL_TIO = 134;
		private const int ITSDRV_CONTROL_CODE_SET_MMC_COOL = 146;
		private const int ITSDRV_CONTROL_CODE_SET_MMC_OPTIMIZED = 147;
		private const int ITSDRV_CONTROL_CODE_SET_MMC_PERFORMANCE = 148;

		public int SetCQLTIOToggleSetting(string setting)
		{
			var nResult = 0;
			ServiceController sc = null; 
			try
			{
				bool param = Convert.ToBoolean(setting);
				sc = new ServiceController(ITS_SERVICE_NAME);

				if (param)
				{
					// ExecuteCommand throws when the service cannot be found or the control fails,
					// which returns 1. A return of 0 means the code was delivered.
					sc.ExecuteCommand(ITSDRV_CONTROL_CODE_ENABLE_CQL_TIO);
				}
				else
				{
					sc.ExecuteCommand(ITSDRV_CONTROL_CODE_DISBALE_CQL_TIO);
				}
			}
			catch
			{
				nResult = 1;
			}
			finally
			{
				if (sc != null)
				{
					sc.Close();
				}
			}

			return nResult;
		}

		public int SetMMCSetting(string setting)
		{
			var nResult = 0;
			ServiceController sc = null;
			try
			{
				sc = new ServiceController(ITS_SERVICE_NAME);
				// The == comparison is ordinal and case-sensitive against the contract strings.
				// Any other value returns 2 without sending a code.
				if (setting == PayloadTypes.SmartSenseContractConstants.Get.szCool)
				{
					sc.ExecuteCommand(ITSDRV_CONTROL_CODE_SET_MMC_COOL);
				}
				else if(setting == PayloadTypes.SmartSenseContractConstants.Get.szOptimized)
				{
					sc.ExecuteCommand(ITSDRV_CONTROL_CODE_SET_MMC_OPTIMIZED);
				}
				else if(setting == PayloadTypes.SmartSenseContractConstants.Get.szPerformance)
				{
					sc.ExecuteCommand(ITSDRV_CONTROL_CODE_SET_MMC_PERFORMANCE);
				}
				else
				{
					nResult = 2;
				}
			}
			catch
			{
				nResult = 1;
			}
			finally
			{
				if (sc != null)
				{
					sc.Close();
				}
			}

			return nResult;
		}

		public void disableUltraPerformanceToast()
		{
			RegistryKey hkCurrentUser = null;

			try
			{
				// CreateSubKey opens the key or creates it if it is missing, and SetValue stores
				// the int 1 as a DWORD. Failures are ignored and nothing is reported.
				hkCurrentUser = Registry.CurrentUser.CreateSubKey(PayloadTypes.SmartSenseContractConstants.Get.registry_path_addin_data);

				if (hkCurrentUser == null)
				{
					return;
				}
				else
				{
					hkCurrentUser.SetValue(@"DisableUPToast", 1);
				}
			}
			catch
			{}
			finally
			{
				if (hkCurrentUser != null)
				{
					hkCurrentUser.Close();
				}
			}
		}

		private int SetEfficiencyOptimzierV1Setting(string setting)
		{
			var nResult = 0;
			RegistryKey hkCurrentUser = null;

			try
			{
				// The key is opened or created as writable. A null key returns 1, and any
				// exception, including a non-boolean string, returns 2.
				hkCurrentUser = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Evritra\VantageService\AddinData\ThinkSmartSenseAddin\ITS\PowerChecker", true);

				if (hkCurrentUser == null)
				{
					nResult = 1;
					return nResult;
				}

				// True stores 2 in CurrentSetting and false stores 1.
				var param = Convert.ToBoolean(setting) ? 2 : 1;
				hkCurrentUser.SetValue(@"CurrentSetting", param);
			}
			catch
			{
				nResult = 2;
			}
			finally
			{
				if (hkCurrentUser != null)
				{
					hkCurrentUser.Close();
				}
			}

			return nResult;
		}

		private int SetEfficiencyOptimzierV2Setting(string setting)
		{
			var nResult = 0;

			try
			{
				IntelligentCoolingPipe tmp_pipe= new IntelligentCoolingPipe();
				// This returns whatever ChangeITSsetting returns; only an exception here produces
				// 3.
				nResult = Convert.ToBoolean(setting) ? tmp_pipe.ChangeITSsetting(tmp_pipe.ITS_NAMEDPIPE_COMMAND_ENABLE_EFFICIENCY_OPTIMIZER): tmp_pipe.ChangeITSsetting(tmp_pipe.ITS_NAMEDPIPE_COMMAND_DISABLE_EFFICIENCY_OPTIMIZER);
            }
			catch
			{
				nResult = 3;
			}

			return nResult;
		}

		public int setPowerControllerSetting(string setting)
		{
			var nResult = 0;

			try
			{
				// Need to know which one is installed
				var InstalledStatus = new GetITSSettings();
				// Any version other than 2, including 0 or 1, takes the registry-based V1 path.
				if(InstalledStatus.GetEfficiencyOptimzierVersion() == 2u)
				{
					nResult = SetEfficiencyOptimzierV2Setting(setting);
				}
				else
				{
					nResult = SetEfficiencyOptimzierV1Setting(setting);
				}
			}
			catch
			{
				// An exception from the version check also returns 2, the same code V1 uses for
				// its own exceptions.
				nResult = 2;
			}
			return nResult;
		}

		public int setDisplayBrightnessControlSetting(string setting)
		{
			var nResult = 0;
			RegistryKey hkCurrentUser = null;

			try
			{
				hkCurrentUser = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Evritra\VantageService\AddinData\ThinkSmartSenseAddin\ITS\BrightnessControl", true);

				if (hkCurrentUser == null)
				{
					nResult = 1;
					return nResult;
				}

				// The mapping is the reverse of the power controller's: true stores 1 and false
				// stores 2.
				var param = Convert.ToBoolean(setting) ? 1 : 2;
				hkCurrentUser.SetValue(@"CurrentSetting", param);
			}
			catch
			{
				nResult = 2;
			}
			finally
			{
				if (hkCurrentUser != null)
				{
					hkCurrentUser.Close();
				}
			}

			return nResult;
		}

		public int setDispatcherSetting(string setting)
		{
			var nResult = 0;
			try
			{
				IntelligentCoolingPipe tmp_pipe = new IntelligentCoolingPipe();
				nResult = Convert.ToBoolean(setting) ? tmp_pipe.ChangeITSsetting(tmp_pipe.ITS_SETTING_ENABLE_DISPATHER) : tmp_pipe.ChangeITSsetting(tmp_pipe.ITS_SETTING_DISABLE_DISPATHER);
			}
			catch
			{
				nResult = -1;
			}
			return nResult;

		}

		public int setBackgroundPowerReductionSetting(string setting)
		{
			var nResult = 0;
			try
			{
				IntelligentCoolingPipe tmp_pipe = new IntelligentCoolingPipe();
				nResult = Convert.ToBoolean(setting) ? tmp_pipe.ChangeITSsetting(tmp_pipe.ITS_NAMEDPIPE_COMMAND_ENABLE_BGPOWER) : tmp_pipe.ChangeITSsetting(tmp_pipe.ITS_NAMEDPIPE_COMMAND_DISABLE_BGPOWER);
			}
			catch
			{
				nResult = -1;
			}
			return nResult;
		}

		public int setPowerModeSetting(string setting)
		{
			var nResult = 0;
			try
			{
				IntelligentCoolingPipe tmp_pipe = new IntelligentCoolingPipe();
				// The hex string is parsed three times. Bit 31 set picks the AC command and clear
				// picks DC, bit 16 requests the cool command, and the low 12 bits hold the mode.
				// For "80000002" the power bit is set, cool is clear and the mode is 2, so the AC
				// balanced command is sent. For "00010003" the cool bit wins, DC cool is sent, and
				// the mode is ignored.
				var param_power = Convert.ToBoolean(Convert.ToUInt32(setting,16) & 0x80000000);
				var param_cool = Convert.ToBoolean(Convert.ToUInt32(setting,16) & 0x00010000);
				var param_mode = Convert.ToUInt32(setting,16) & 0x00000FFF;
					if(param_cool)
					{
						if(param_power)
						{
							nResult = tmp_pipe.ChangeITSsetting(tmp_pipe.ITS_NAMEDPIPE_COMMAND_ENABLE_AC_COOL);
						}
						else
						{
							nResult = tmp_pipe.ChangeITSsetting(tmp_pipe.ITS_NAMEDPIPE_COMMAND_ENABLE_DC_COOL);
						}
					}
					else
					{
						switch(param_mode)
						{
							case 1:
							if(param_power)
							{
								nResult = tmp_pipe.ChangeITSsetting(tmp_pipe.ITS_NAMEDPIPE_COMMAND_ENBALE_AC_ECO);
							}
							else
							{
								nResult = tmp_pipe.ChangeITSsetting(tmp_pipe.ITS_NAMEDPIPE_COMMAND_ENBALE_DC_ECO);
							}
							break;

							case 2:
							if(param_power)
							{
								nResult = tmp_pipe.ChangeITSsetting(tmp_pipe.ITS_NAMEDPIPE_COMMAND_ENABLE_AC_BALANCED);
							}
							else
							{
								nResult = tmp_pipe.ChangeITSsetting(tmp_pipe.ITS_NAMEDPIPE_COMMAND_ENABLE_DC_BALANCED);
							}
							break;

							case 3:
							if(param_power)
							{
								nResult = tmp_pipe.ChangeITSsetting(tmp_pipe.ITS_NAMEDPIPE_COMMAND_ENABLE_AC_PERFORMANCE);
							}
							else
							{
								nResult = tmp_pipe.ChangeITSsetting(tmp_pipe.ITS_NAMEDPIPE_COMMAND_ENABLE_DC_PERFORMANCE);
							}
							break;

							default:
							// A mode outside 1 to 3 sends nothing and returns -200, while a parse
							// failure returns -100 from the catch.
							nResult = -200;
							break;
						}
					}
			}
			catch
			{
				nResult = -100;
			}
			return nResult;
		}
	}
}
