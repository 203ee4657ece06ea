/*
 * Decides whether to show a camera-cover toast and records the outcome in the current user's
 * registry. PopupToast serializes work through a per-instance lock and runs a fixed chain of
 * checks before queuing the message: the daily count and opt-out flag, a remote feature filter,
 * package installation, and quiet time. A successful display raises the stored count.
 * ReceiveToastCallback later handles button presses, persisting the opt-out flag and sending
 * metrics. Both paths share the "count|timestamp" registry value written by SetDisplayInfo.
 */
using Evritra.VantageService.Utilities.LogUtil;
using Evritra.VantageService.Utilities.Messaging;
using Microsoft.Win32;
using SmartInteractAddin.ContractHandlers;
using System;
using System.Threading;
using System.Threading.Tasks;
using Windows.UI.Notifications;

namespace SmartInteractAddin.Toast
{
	public class CameraCoverToast
	{
        /// <summary>
        /// Created lazily under gLockInstance, so concurrent callers of Instance() all receive the
        /// same object.
        /// </summary>
        private static CameraCoverToast gInstance = null;
        private static object gLockInstance = new object();
        /// <summary>
        /// The stored count is read back as a single character, and this cap keeps it one digit:
        /// popups stop once today's count reaches 3.
        /// </summary>
        private const int MAX_TIMES_PER_DAY = 3;
		/// <summary>
		/// Guards the whole check-and-show sequence, so two popups cannot both read the same count
		/// and both display.
		/// </summary>
		private object gLock = new object();

		private CameraCoverToast()
		{
		}

		public static CameraCoverToast Instance()
		{
			lock (gLockInstance)
			{
				if (gInstance == null)
				{
					gInstance = new CameraCoverToast();
				}

				return gInstance;
			}
		}

		public void PopupToast()
		{
            try
            {
                LogUtil.Logger.Info("CCToast: try to show toast");
                // Running on the thread pool and then blocking on Wait keeps the call synchronous
                // for the caller. An exception inside arrives wrapped in an AggregateException and
                // is logged by the catch below.
                Task.Run(() =>
                {
                    lock (this.gLock)
                    {
                        this.OnPopupToast();
                    }
                }).Wait();
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error("CCToast: show toast failed! " + e.Message);
            }

        }

        // Develop option, which will clean record info and related toast will show next time
        public void Reset()
        {
            LogUtil.Logger.Info("CCToast: reset toast info");
            // Writing a count of 0 also writes the opt-out flag as 0, so this clears an earlier
            // "not show again" choice too.
            SetDisplayInfo(0);
        }

        public void ReceiveToastCallback(String strMsgId, String strArguments)
        {
            try
            {
                // Replacing null with the text "null" lets the handler call ToLower safely, and
                // "null" never equals the message id, so such calls stop there.
                OnReceiveToastCallback(strMsgId==null?"null":strMsgId, strArguments==null?"null":strArguments);
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error("Receive message exception: " + e.Message);
            }
        }

        #region internal functions

        /// <summary>
        /// The checks stop at the first failure, so the remote feature-filter request is made only
        /// when the registry still allows a display.
        /// </summary>
        private void OnPopupToast()
        {
            int nDisplayTimes = 0;
            if (!this.IsValidTimeToShowToast(ref nDisplayTimes))
            {
                LogUtil.Logger.Info(string.Format("CCToast: invalid time to show toast. Times={0}", nDisplayTimes));
                return;
            }

            if (!this.IsHypothesisSupport())
            {
                LogUtil.Logger.Info("CCToast: not support in hypothesis");
                return;
            }

            if (!CommonToastFunc.IsVantageInstalled())
            {
                LogUtil.Logger.Info("CCToast: no vantage installed");
                return;
            }

            if (!this.IsQuietTimeFinished())
            {
                LogUtil.Logger.Info("CCToast: do not show toast during OOBE quiet time");
                return;
            }

            if (this.ShowToastMessage())
            {
                // nDisplayTimes has already been reset to 0 if the last display was on another
                // day, so the first popup of a new day stores 1.
                this.SetDisplayInfo(nDisplayTimes + 1);
                this.SendMetricsData(Constants.ToastSendMessageTrigger);
                LogUtil.Logger.Info("CCToast: show toast successful!!!");
                return;
            }

            LogUtil.Logger.Info("CCToast: failed to show toast");
        }

        private bool IsHypothesisSupport()
        {
            return CommonToastFunc.IsHypothesisSupportFeature("{\"var\":\"HypothesisGroups.CameraCoverToastMessage\"}");
        }

        private bool IsQuietTimeFinished()
        {
            return CommonToastFunc.IsQuietTimeFinished(Constants.CameraCoverToastRegKey);
        }

        /// <summary>
        /// Returns false when the user opted out or when today's count has reached
        /// MAX_TIMES_PER_DAY. For example, a stored count of 3 from today blocks the toast, while
        /// the same count dated yesterday is reset to 0 and allows it.
        /// </summary>
        private bool IsValidTimeToShowToast(ref int nTodayDisplayTimes)
        {
            bool bIsNotShowAgain = false;
            GetDisplayInfo(ref bIsNotShowAgain, ref nTodayDisplayTimes);

            if (bIsNotShowAgain)
            {
                LogUtil.Logger.Info("CCToast: the toast will NOT show anymore because of user selection!");
                return false;
            }

            return (nTodayDisplayTimes >= MAX_TIMES_PER_DAY) ? false : true;
        }

        private int GetDisplayInfo(ref bool bIsNotShowAgain, ref int nTodayDisplayTimes)
        {
            try
            {
                // These defaults stand when the key or value is missing: not opted out, and zero
                // displays today.
                bIsNotShowAgain = false;
                nTodayDisplayTimes = 0;
                string strLastDisplayTime = string.Empty;

                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(Constants.CameraCoverToastRegKey))
                {
                    if (key != null)
                    {
                        // The cast requires a DWORD value. Any other kind throws into the catch,
                        // which returns 0 and leaves the ref outputs at whatever was assigned so
                        // far.
                        int nNotShow = (int) key.GetValue(Constants.ToastNotShowAgainButton, 0);
                        bIsNotShowAgain = (nNotShow == 1);
                        if (!bIsNotShowAgain)
                        {
                            string strInfo = (string) key.GetValue(Constants.CameraCoverToastDisplayInfo, "");
                            if (!string.IsNullOrWhiteSpace(strInfo))
                            {
                                LogUtil.Logger.Info("Last display info: " + strInfo);
                                // The value has the form written by SetDisplayInfo, e.g.
                                // "2|<timestamp>": character 0 is the count, character 1 is the
                                // separator, and everything from index 2 onward is the timestamp.
                                if (strInfo.Length > 2)
                                {
                                    nTodayDisplayTimes = Convert.ToInt32(strInfo.Substring(0, 1));
                                    strLastDisplayTime = strInfo.Substring(2, strInfo.Length - 2);
                                    // Double check to make sure last toast-display timestamp is today
                                    if (!this.IsTimeOfToday(strLastDisplayTime))
                                    {
                                        // A count recorded on an earlier day does not apply to
                                        // today.
                                        nTodayDisplayTimes = 0;
                                    }
                                }
                            }
                        }

                        key.Close();
                    }
                }

                return nTodayDisplayTimes;
            }
            catch (Exception)
            {
            }
            return 0;
        }

        private bool SetDisplayInfo(int nDisplayTimes, bool bIsNotShowAgain = false)
        {
            try
            {
                // CreateSubKey opens the key if it already exists, so this path serves both the
                // first display and later updates.
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(Constants.CameraCoverToastRegKey))
                {
                    if (key != null)
                    {
                        // Update last display time in registry
                        string strCurDisplayTime = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss");
                        // A count of 2 yields "2|" followed by the local time, which
                        // GetDisplayInfo reads back by character position.
                        string strInfo = $"{nDisplayTimes}|{strCurDisplayTime}";
                        key.SetValue(Constants.CameraCoverToastDisplayInfo, strInfo);
                        // The opt-out flag is rewritten on every call and defaults to 0, so only
                        // the callback's explicit true sets it.
                        key.SetValue(Constants.ToastNotShowAgainButton, bIsNotShowAgain ? 1 : 0, RegistryValueKind.DWord);
                        key.Close();
                        return true;
                    }
                }
            }
            catch (Exception)
            {
            }
            return false;
        }

        // Assume string format is "yyyy-MM-ddTHH:mm:ss"
        private bool IsTimeOfToday(string strTime)
        {
            // If parsing fails, timestamp stays DateTime.MinValue, whose date is never today, so
            // the result is false; the comparison uses local dates.
            bool bIsToday = false;

            if (!string.IsNullOrWhiteSpace(strTime))
            {
                DateTime.TryParse(strTime, System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None, out DateTime timestamp);
                bIsToday = (DateTime.Now.Date == timestamp.Date);
            }

            return bIsToday;
        }

        private bool ShowToastMessage()
        {
            try
            {
                // Send toast message which will be received by Vantage.
                using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(300)))
                {
                    // The return value of QueueMessage alone decides success, and the caller
                    // raises the count only when it is true.
                    bool bResult = MessagingHelper.QueueMessage(Constants.CameraCoverMessageId, null, "E046963F.EvritraCompanion_k1h2ywk1493x8");
                    LogUtil.Logger.Info($"Show message result = [{bResult}]");
                    return bResult;
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error("ShowToastMessage exception: " + e.Message);
            }
            return false;
        }

        private bool OnReceiveToastCallback(String strMsgId, String strArguments)
        {
            // Change to lower format.
            strArguments = strArguments.ToLower();
            // The id comparison ignores case; a different id returns false and changes nothing.
            LogUtil.Logger.Info($"Receive message info: id = [{strMsgId}], arg = [{strArguments}]");

            // Check MessageId
            if (!CommonToastFunc.IsEquals(strMsgId, Constants.CameraCoverMessageId))
            {
                return false;
            }

            // Dismiss/Highlighted button was triggered
            if (CommonToastFunc.IsContains(strArguments, Constants.ToastNotShowAgainButton))
            {
                // Persists the opt-out with a count of 0, after which IsValidTimeToShowToast
                // blocks every later popup until Reset clears it.
                this.SetDisplayInfo(0, true);
                this.SendMetricsData(Constants.ToastNotShowAgainButton);
            }
            else if (CommonToastFunc.IsContains(strArguments, Constants.ToastDismissButton))
            {
                this.SendMetricsData(Constants.ToastDismissButton);
            }
            else if (CommonToastFunc.IsContains(strArguments, Constants.ToastChoiceContent))
            {
                this.SendMetricsData(Constants.ToastChoiceContent);
            }
            // No other button handling

            return true;
        }

        // Send internal metrics data
        private void SendMetricsData(string strActionParam)
        {
            // Only the fields of this anonymous object are logged, and nothing is logged when
            // EventLogger.Instance is null.
            var eventMetrics = new
            {
                Module = Constants.CameraCoverToastName,
                MessageId = Constants.CameraCoverMessageId,
                Action = strActionParam
            };

            EventLogger.Instance?.Log("ToastMessage", eventMetrics);
        }

        #endregion internal functions

    }
}
