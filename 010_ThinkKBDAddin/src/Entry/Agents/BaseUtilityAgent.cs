/*
 * Wraps the static BaseUtilityAPI calls for keyboard and function-key settings, so callers get a
 * bool instead of an error code or an exception. Each method makes one API call and treats only
 * BaseUtilErrorCode.SUCCESS as success; a thrown exception is logged as a warning and turned into
 * false. Values come back through ref parameters, and callers should read them only after a true
 * result. The class holds no state, and FnCtrlAgent and FnStateAgent create a fresh instance for
 * each call. IsSupportAudioCues is the one method that chains calls: it checks the driver version
 * through IsBaseutilityDriverVersionAtLeast before asking the API.
 */
using System;
using System.Collections.Generic;
using Evritra.VantageService.Utilities;


namespace ThinkKBDAddin.Entry.Agents
{
    /// <summary>
    /// Has no fields, so every method stands alone and can be called on any instance in any order.
    /// </summary>
    class BaseUtilityAgent
    {
        public BaseUtilityAgent()
        {
        }



		/// <summary>
		/// Returns true only when the API succeeds and reports a nonzero value. For example, num =
		/// 1 gives true and num = 0 gives false. An error code or an exception also gives false, so
		/// false does not tell the caller which case happened.
		/// </summary>
		public bool GetF12Capability()
		{
			try
			{
				uint num = 0u;
				BaseUtilErrorCode baseUtilErrorCode = BaseUtilityAPI.GetF12Capability(ref num);
				if (baseUtilErrorCode == BaseUtilErrorCode.SUCCESS)
				{
					return num != 0u;
				}
			}
			catch
			{
				LogUtil.Logger.Warn("GetF12Capability thrown exception.");
			}
			return false;
		}

		/// <summary>
		/// options is passed straight to the API, and the result says only whether the call
		/// returned SUCCESS, so read options only when this returns true.
		/// </summary>
		public bool GetKBDLayoutOptions(ref uint options)
        {
            bool result = false;
            try
            {
                BaseUtilErrorCode baseUtilErrorCode = BaseUtilityAPI.GetKeyboardLayoutOptions(ref options);
                if (baseUtilErrorCode == BaseUtilErrorCode.SUCCESS)
                    result = true;
            }
            catch (Exception)
            {
                result = false;
                LogUtil.Logger.Warn("GetKBDLayoutOptions thrown exception.");
            }

            return result;
        }


        /// <summary>
        /// Fills state with the raw function-key word. FnStateAgent decodes both state bits and
        /// capability bits from it, so check the return value before using state.
        /// </summary>
        public bool GetFunctionState(ref uint state)
        {
            bool result = false;
            try
            {
                BaseUtilErrorCode baseUtilErrorCode = BaseUtilityAPI.GetFunctionState(ref state);
                if (baseUtilErrorCode == BaseUtilErrorCode.SUCCESS)
                    result = true;
            }
            catch (Exception)
            {
                result = false;
                LogUtil.Logger.Warn("GetFunctionState thrown exception.");
            }

            return result;
        }

		/// <summary>
		/// Unlike the other getters, this reads into a local and copies to state only on SUCCESS,
		/// so any failure leaves the caller's value untouched. An error code is logged with its
		/// enum name and an exception with its message.
		/// </summary>
		public bool GetKeyboardVersion(ref uint state)
		{
			bool result = false;
			try
			{
				uint version = 0;
				BaseUtilErrorCode baseUtilErrorCode = BaseUtilityAPI.GetKeyboardVersion(ref version);
				if (baseUtilErrorCode == BaseUtilErrorCode.SUCCESS)
				{
					state = version;
					result = true;
				}
				else
				{
					LogUtil.Logger.Warn(String.Format("GetKeyboardVersion returned error: {0}", baseUtilErrorCode));
				}
			}
			catch (Exception e)
			{
				result = false;
				LogUtil.Logger.Error("GetKeyboardVersion thrown exception: " + e.Message);
			}

			return result;
		}

		/// <summary>
		/// A failed check and a file judged not executable both give false, so the caller cannot
		/// tell them apart.
		/// </summary>
		public bool IsExecutable(string fileName)
		{
			bool result = false;
			try
			{
				BaseUtilErrorCode baseUtilErrorCode = BaseUtilityAPI.IsExecutable(fileName);
				if (baseUtilErrorCode == BaseUtilErrorCode.SUCCESS)
					result = true;
			}
			catch (Exception)
			{
				result = false;
				LogUtil.Logger.Warn("IsExecutable thrown exception.");
			}

			return result;
		}

		/// <summary>
		/// bReboot goes to the API by ref, and whatever the API writes is returned to the caller.
		/// The bool result only says whether the call returned SUCCESS.
		/// </summary>
		public bool SelectPrimaryFunction(bool bEnable, ref bool bReboot)
		{
			bool result = false;
			try
			{
				BaseUtilErrorCode baseUtilErrorCode = BaseUtilityAPI.SelectPrimaryFunction(bEnable, ref bReboot);
				if (baseUtilErrorCode == BaseUtilErrorCode.SUCCESS)
					result = true;
			}
			catch (Exception)
			{
				result = false;
				LogUtil.Logger.Warn("SelectPrimaryFunction thrown exception.");
			}

			return result;
		}

        /// <summary>
        /// Follows the same pattern as SelectPrimaryFunction: bLocation is sent and bReboot is
        /// handed back through the ref.
        /// </summary>
        public bool SetFnKeyLocation(bool bLocation, ref bool bReboot)
        {
            bool result = false;
            try
            {
                BaseUtilErrorCode baseUtilErrorCode = BaseUtilityAPI.SetFnKeyLocation(bLocation, ref bReboot);
                if (baseUtilErrorCode == BaseUtilErrorCode.SUCCESS)
                    result = true;
            }
            catch (Exception)
            {
                result = false;
                LogUtil.Logger.Warn("SetFnKeyLocation thrown exception.");
            }

            return result;
        }

        /// <summary>
        /// FnCtrlAgent calls this and copies bLocation onward only on a true result.
        /// </summary>
        public bool GetFnKeyLocation(ref bool bLocation)
        {
            bool result = false;
            try
            {
                BaseUtilErrorCode baseUtilErrorCode = BaseUtilityAPI.GetFnKeyLocation(ref bLocation);
                if (baseUtilErrorCode == BaseUtilErrorCode.SUCCESS)
                    result = true;
            }
            catch (Exception)
            {
                result = false;
                LogUtil.Logger.Warn("GetFnKeyLocation thrown exception.");
            }

            return result;
        }

        /// <summary>
        /// Calls BaseUtilityAPI.GetFnAsCtrlState and passes value back as the raw setting word,
        /// without interpreting it here.
        /// </summary>
        public bool GetFnAsCtrlSetting(ref uint value)
        {
            bool result = false;
            try
            {
                BaseUtilErrorCode baseUtilErrorCode = BaseUtilityAPI.GetFnAsCtrlState(ref value);
                if (baseUtilErrorCode == BaseUtilErrorCode.SUCCESS)
                    result = true;
            }
            catch (Exception)
            {
                result = false;
                LogUtil.Logger.Warn("GetFnAsCtrlSetting thrown exception.");
            }

            return result;
        }

        /// <summary>
        /// value is passed to the API without any range check.
        /// </summary>
        public bool SetFnAsCtrlSetting(uint value)
        {
            bool result = false;
            try
            {
                BaseUtilErrorCode baseUtilErrorCode = BaseUtilityAPI.SetFnAsCtrl(value);
                if (baseUtilErrorCode == BaseUtilErrorCode.SUCCESS)
                    result = true;
            }
            catch (Exception)
            {
                result = false;
                LogUtil.Logger.Warn("SetFnAsCtrlSetting thrown exception.");
            }

            return result;
        }



        public bool EnableFnSticky(bool bEnable)
        {
            bool result = false;
            try
            {
                BaseUtilErrorCode baseUtilErrorCode = BaseUtilityAPI.EnableFnSticky(bEnable);
                if (baseUtilErrorCode == BaseUtilErrorCode.SUCCESS)
                    result = true;
            }
            catch (Exception)
            {
                result = false;
                LogUtil.Logger.Warn("EnableFnSticky thrown exception.");
            }

            return result;
        }

        public bool LockFnLock(bool bLock)
        {
            bool result = false;
            try
            {
                BaseUtilErrorCode baseUtilErrorCode = BaseUtilityAPI.LockFnLock(bLock);
                if (baseUtilErrorCode == BaseUtilErrorCode.SUCCESS)
                    result = true;
            }
            catch (Exception)
            {
                result = false;
                LogUtil.Logger.Warn("LockFnLock thrown exception.");
            }

            return result;
        }

        /// <summary>
        /// True means only that the API returned SUCCESS; an exception is logged and gives false.
        /// </summary>
        public bool RestartMachine()
        {
            bool result = false;

            try
            {
                BaseUtilErrorCode baseUtilErrorCode = BaseUtilityAPI.RestartMachine();
                if (baseUtilErrorCode == BaseUtilErrorCode.SUCCESS)
                    result = true;
            }
            catch (Exception)
            {
                result = false;
                LogUtil.Logger.Warn("RestartMachine thrown exception.");
            }

            return result;
        }

        public bool IsBaseutilityDriverVersionAtLeast(string minVersionStr)
        {
            if (string.IsNullOrEmpty(minVersionStr)) return false;
            string curVersionStr = BaseUtilityAPI.GetBaseUtilityVersion();
            if (string.IsNullOrEmpty(curVersionStr))
            {
                LogUtil.Logger.Info("Current rainbow DLL version not available");
                return false;
            }
            try
            {
                var cur = new Version(curVersionStr);
                var minV = new Version(minVersionStr);
                return cur.CompareTo(minV) >= 0;
            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn("IsBaseutilityDriverVersionAtLeast version parse/compare failed. cur:'" + curVersionStr + "' min:'" + minVersionStr + "' ex:" + e.Message);
                return false;
            }
        }

        public List<int> IsSupportAudioCues()
        {
            List<int> audiocues = new List<int>();
            try
            {
                if (!IsBaseutilityDriverVersionAtLeast("10.16.0.0"))
                    return audiocues;
                // The list is replaced at this point, so an exception from the API call below
                // still returns ids 3 to 9 rather than an empty list.
                audiocues = new List<int>() { 3, 4, 5, 6, 7, 8, 9 };
                uint supportFlag = 0;
                if (BaseUtilityAPI.IsSupportAudioCues(ref supportFlag) == BaseUtilErrorCode.SUCCESS)
                {
                    if (supportFlag == 1)
                    {
                        audiocues.AddRange(new int[] { 0, 1, 2 });
                    }
                }
            }
            catch (Exception)
            {
                LogUtil.Logger.Warn("IsSupportAudioCues thrown exception.");
            }

            return audiocues;
        }

        /// <summary>
        /// Unlike most methods here, this one logs the exception message, which helps tell API
        /// faults apart.
        /// </summary>
        public bool GetShadowConfig(ref uint config)
        {
            bool result = false;

            try
            {
                BaseUtilErrorCode err = BaseUtilityAPI.GetShadowConfig(ref config);
                if (err == BaseUtilErrorCode.SUCCESS)
                {
                    result = true;
                }
            }
            catch (Exception ex)
            {
                result = false;
                LogUtil.Logger.Warn($"GetShadowConfig thrown exception. Ex:{ex.Message}");
            }

            return result;
        }

        /// <summary>
        /// Both password flags go to the API in a single call, so they succeed or fail together.
        /// </summary>
        public bool EnablePasswordPrivacy(bool bWindowsPwd, bool bApplicationPwd)
        {
            bool result = false;

            try
            {
                BaseUtilErrorCode baseUtilErrorCode = BaseUtilityAPI.EnablePasswordPrivacy(bWindowsPwd, bApplicationPwd);
                if (baseUtilErrorCode == BaseUtilErrorCode.SUCCESS)
                    result = true;
            }
            catch (Exception)
            {
                result = false;
                LogUtil.Logger.Warn("EnablePasswordPrivacy thrown exception.");
            }

            return result;
        }

		/// <summary>
		/// level is passed to the API unchecked; only the returned code decides the result.
		/// </summary>
		public bool SetShadowLevel(uint level)
		{
			bool result = false;

			try
			{
				BaseUtilErrorCode baseUtilErrorCode = BaseUtilityAPI.SetShadowLevel(level);
				if (baseUtilErrorCode == BaseUtilErrorCode.SUCCESS)
					result = true;
			}
			catch (Exception)
			{
				result = false;
				LogUtil.Logger.Warn("SetShadowLevel thrown exception.");
			}

			return result;
		}
	}
}
