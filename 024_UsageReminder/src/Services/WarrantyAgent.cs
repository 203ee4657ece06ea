/*
 * Decides whether a warranty-expiry reminder is due and supplies its data, keeping its state in
 * the registry through WarrantyRegistryAgent. The expiration date comes from a registry cache or,
 * failing that, from a warranty service queried by the machine's serial number; a fetched date is
 * written back to the cache. DoesWarrantyExpiresSoon compares the days left with a descending list
 * of day thresholds from cloud settings. It records the threshold that fired and the display date,
 * and sets DaysExpire for GetNotification. Other methods gate running by policy, remember when the
 * service reports the machine unsupported, and count displays.
 */
namespace UsageReminder.Services
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Threading.Tasks;
    using Contracts;
    using EServicesApi.Warranty.V1.Models;
    using EServicesApi.Warranty.V1.Services;
    using Evritra.Modern.Utilities.Services.Wrappers.Settings;
    using Evritra.VantageService.Utilities.Addin;
    using Evritra.VantageService.Utilities.LogUtil;
    using UsageReminder.Model;
    using BasicSystemWarrantyStatus = EServicesApi.Warranty.V1.Models.BasicSystemWarrantyStatus;
    using Net = System.Net;

    public class WarrantyAgent
    {
        private readonly InformationStack _infoStack;

        /// <summary>
        /// Whole days to expiry as text, set by DoesWarrantyExpiresSoon. GetNotification reads it,
        /// so until that method runs the value is null.
        /// </summary>
        public string DaysExpire { get; set; }

        /// <summary>
        /// Holds every registry value this class uses: expiration date, last interval and date,
        /// display count, and the extended and not-supported flags.
        /// </summary>
        private WarrantyRegistryAgent warrantyRegistryAgent = new WarrantyRegistryAgent();

        /// <summary>
        /// Client for the warranty service, called with the machine's serial number.
        /// </summary>
        private SupportAPIWarrantyAgent warrantyAgent = new SupportAPIWarrantyAgent();

        public WarrantyAgent(InformationStack infoStack)
        {
            _infoStack = infoStack;
        }

	    public async Task<DateTime?> GetWarrantyExpirationDateAsync(bool useCacheIfAvaialble)
	    {
		    // With the cache enabled, a cached date wins and the service is queried only when the
		    // cache is empty. With it disabled, the service is always queried.
		    if (useCacheIfAvaialble)
		    {
			    var expirationDate = this.GetWarrantyExpiraitonDateFromCache();
			    if (!expirationDate.HasValue)
			    {
					expirationDate = await ReadWarrantyFromMachineConfig();
		    }
			    else
			    {
				    Logger.Log(Logger.Level.Verbose,"Warranty Information: Retrieved Expiration Date from Cache (Registry)");
					_infoStack.Append("Warranty Information: Retrieved Expiration Date from Cache (Registry)");
			    }
			    return expirationDate;
		    }

		    return await ReadWarrantyFromMachineConfig();
	    }

	    /// <summary>
	    /// Returns null when machine information or the warranty status is missing, or when the
	    /// status date turns into an empty string; otherwise it returns the parsed date.
	    /// </summary>
	    private async Task<DateTime?> ReadWarrantyFromMachineConfig()
	    {
		    DateTime warrantyExpirationDate = new DateTime();
		    var machineInformation = this.warrantyRegistryAgent.GetMachineInformation();

		    if (machineInformation != null)
		    {
				BasicSystemWarrantyStatus warrantyStatus = await this.GetWarrantyInformationAsync(machineInformation.SerialNumber);

			    if (warrantyStatus != null)
			    {
						string expDate = string.Empty;

				    expDate = warrantyStatus.ExpirationDate.ToString();

				    // The flag is written only for extended warranties, and the message is logged
				    // only if the write succeeds; a non-extended status never writes "false".
				    if (warrantyStatus.IsWarrantyExtended && this.SetExtendedWarrantyFlag("true"))
				    {
					    Logger.Log(Logger.Level.Verbose, "Warranty Notification: isWarrantyExtended flag is set to true");
					    _infoStack.Append("isWarrantyExtended flag is set to true");
				    }

				    // A gap is only logged; it does not change the returned date.
				    if (warrantyStatus.Status ==
				        BasicSystemWarrantyStatus.WarrantyStatus.GapInWarranty)
				    {
						Logger.Log(Logger.Level.Verbose, "Warranty Notification: There is a gap in the warraties");
						_infoStack.Append("There is a gap in the warranty");
					}

					if (!string.IsNullOrEmpty(expDate))
					{
						// If the text does not parse, TryParse leaves DateTime.MinValue, and that
						// value is cached and returned.
						DateTime.TryParse(expDate, out warrantyExpirationDate);

						// Written in the fixed invariant format that the cache reader parses back.
						// A failed write still returns the date.
						if (this.SetWarrantyExpirationDateCache(warrantyExpirationDate))
						{
							Logger.Log(Logger.Level.Verbose, "Warranty Notification: Warranty Registry Cache has been set with Expiration Date as " + warrantyExpirationDate.ToString());
							_infoStack.Append("Warranty Registry Cache has been set with Expiration Date as " + warrantyExpirationDate.ToString());
							
						}

						return warrantyExpirationDate;
					}

					Logger.Log(Logger.Level.Verbose, "Warranty Information: Warranty Expiration Date in MachineInformation.xml file is null or empty");
					_infoStack.Append("Warranty Expiration Date in MachineInformation.xml file is null or empty");
				}
			    else
			    {
				    Logger.Log(Logger.Level.Verbose, "Warranty Information: WarrantyStatus object is null");
				    _infoStack.Append("WarrantyStatus object is null");
			    }
		    }

		    return null;
	    }

		internal Notification GetNotification()
        {
			// "%days%" is filled from DaysExpire as left by the most recent
			// DoesWarrantyExpiresSoon call.
			return new Notification()
			{
				Id = Constants.WarrantyMessageId,
				Resources = new Dictionary<string, string> { { "%days%", this.DaysExpire } }
			};
		}

		internal bool DoesWarrantyExpiresSoon(DateTime expDate)
        {
            bool doesWarrantyExpiresSoon = false;
            // Fractional days left, negative once the date has passed. DaysExpire rounds to
            // nearest with halves going to even, so 29.5 gives "30" and 30.5 also gives "30".
            double days = (expDate - DateTime.Now).TotalDays;
            this.DaysExpire = Convert.ToInt32(days).ToString();

			var intervals = GetIntervals();
            // Checks only with configured intervals and a date not yet passed. A past date reaches
            // the "already passed" branch whether or not intervals exist.
            if (intervals != null && days >= 0)
            {
                // Holds the threshold that last fired; when it is empty, this is the first
                // reminder.
                string lastDisplayInterval = warrantyRegistryAgent.GetRegistryValue(Constants.WarrantyLastDisplayInterval);
				if (!string.IsNullOrEmpty(lastDisplayInterval))
                {
                    // Steps one threshold past the last one. With intervals 90, 30, 7 and a stored
                    // 90, current is 30 and next is 7, so the reminder fires for 7 to 30 days
                    // left. A stored 30 gives current 7 and next 0. A stored value missing from
                    // the list yields the first interval, and a non-numeric one makes Convert
                    // throw.
                    int currentDayNotificationInterval = intervals.NextOf(Convert.ToInt32(lastDisplayInterval));
                    int nextDayNotificationInterval = intervals.NextOf(currentDayNotificationInterval);

                    // Zero means the stored threshold was the last in the list, so no further
                    // reminder fires here.
                    if (currentDayNotificationInterval != 0)
                    {
                        if (days <= currentDayNotificationInterval && days >= nextDayNotificationInterval)
                        {
                            doesWarrantyExpiresSoon = true;
                            UpdateRegistry(currentDayNotificationInterval);
							UpdateLastDisplayDate();
                        }
                        else
                        {
                            _infoStack.Append($"DoesWarrantyExpiresSoon() If block: days: {days}, current: {currentDayNotificationInterval}, next: {nextDayNotificationInterval}");
                        }
                    }
                }
                else
                {
                    // Walks the descending list toward the smallest threshold that is still at or
                    // above the rounded days. For 90, 30, 7 and 20 days, the walk ends at current
                    // 30, next 7, and fires. For 5 days it ends at current 7, next 0, and fires.
                    // For 100 days it stays at 90 and does not fire.
                    int currentDayNotificationInterval = intervals.FirstOrDefault();
                    int nextDayNotificationInterval = 0;
                    int convertedDays = Convert.ToInt32(days);
                    // Loops once per interval; each pass moves current at most one step, which is
                    // enough to reach the last element.
                    foreach (int day in intervals)
                    {
                        nextDayNotificationInterval = intervals.NextOf(currentDayNotificationInterval);
                        if (convertedDays <= nextDayNotificationInterval)
                        {
                            currentDayNotificationInterval = nextDayNotificationInterval;
                        }
                    }

                    // This test uses the unrounded days, while the loop above compared the rounded
                    // value.
                    if (days <= currentDayNotificationInterval && days >= nextDayNotificationInterval)
                    {
                        doesWarrantyExpiresSoon = true;
                        UpdateRegistry(currentDayNotificationInterval);
						UpdateLastDisplayDate();
                    }
                    else
                    {
                        _infoStack.Append($"DoesWarrantyExpiresSoon() Else block: days: {days}, current: {currentDayNotificationInterval}, next: {nextDayNotificationInterval}");
                    }
                }
            }
            else if (days < 0)
            {
                Logger.Log(Logger.Level.Verbose, "Warranty Information: WarrantyExpirationDate is already passed");
                _infoStack.Append("WarrantyExpirationDate is already passed");
            }
            else
            {
                Logger.Log(Logger.Level.Verbose, "Warranty Information: Warranty Notification Interval is not defined");
                _infoStack.Append("Warranty Notification Interval is not defined");
            }

            return doesWarrantyExpiresSoon;
        }

        /// <summary>
        /// Reads the count stored under Constants.DisplayCount, adds one and writes it back. A
        /// failed read counts as 0, so the write then stores 1.
        /// </summary>
        public void IncrementDisplayCount()
		{
			var displayCountToDate = this.GetDisplayCount(Constants.DisplayCount);
			displayCountToDate += 1;
			try
			{
				warrantyRegistryAgent.SetRegistryValues(Constants.DisplayCount, displayCountToDate.ToString());
				Logger.Log(Logger.Level.Verbose, "Warranty Information: Set DispalyCount to " + displayCountToDate.ToString());
				_infoStack.Append("Warranty Information: Set DispalyCount to " + displayCountToDate.ToString());
			}
			catch (Exception e)
			{
				Logger.Log(Logger.Level.Error, "Warranty Information: Exception caught while Incrementing DispalyCount, error message: " + e.Message);
				_infoStack.Append(string.Format("Exception caught while Incrementing DispalyCount: {0}", e.Message));
			}
		}

	    /// <summary>
	    /// Reads the registry value named by the argument. A null value converts to 0, and an
	    /// unparsable one is caught, logged and also gives 0.
	    /// </summary>
	    public int GetDisplayCount(string notificationId)
	    {
		    int displayCount = 0;
		    try
		    {
				displayCount = Convert.ToInt32(warrantyRegistryAgent.GetRegistryValue(notificationId));
			}
		    catch (Exception e)
		    {
				Logger.Log(Logger.Level.Error, "Warranty Information : Exception caught while getting DisplayCount read time, error message: " + e.Message);
				_infoStack.Append(string.Format("Exception caught while getting DisplayCount read time: {0}", e));
			}

			return displayCount;
	    }

		/// <summary>
		/// Stores the current local time in the warranty date format; the message is logged only if
		/// the write succeeds.
		/// </summary>
		private void UpdateLastDisplayDate()
        {
            DateTime settingTime = DateTime.Now;
            bool resultValue= warrantyRegistryAgent.SetRegistryValues(Constants.WarrantyLastDisplayDate, settingTime.ToString(Constants.WarrantyDateFormat));
			if(resultValue)
            {
                Logger.Log(Logger.Level.Verbose, $"Warranty Information: WarrantyLastDisplay date {settingTime.ToString(Constants.WarrantyDateFormat)} is set in the Registry");
                _infoStack.Append($"WarrantyLastDisplay date {settingTime.ToString(Constants.WarrantyDateFormat)} is set in the Registry");
            }
        }
        /// <summary>
        /// Remembers the threshold that just fired; the next DoesWarrantyExpiresSoon call reads it
        /// to step to the following one.
        /// </summary>
        private void UpdateRegistry(int current)
        {
            bool resultValue = warrantyRegistryAgent.SetRegistryValues(Constants.WarrantyLastDisplayInterval, current.ToString());
            if (resultValue)
			{
				Logger.Log(Logger.Level.Verbose, $"Warranty Information: Warranty Notification Interval {current} is set in the Registry");
                _infoStack.Append($"Notification Interval {current} is set in the Registry");
            }
		}
		/// <summary>
		/// Parses the comma-separated cloud setting and sorts it from largest to smallest, the
		/// order NextOf stepping relies on; for example, "7,90,30" gives 90, 30, 7. An empty
		/// setting gives null. A non-numeric entry makes int.Parse throw, which is not caught here.
		/// </summary>
		private List<int> GetIntervals()
        {
            string intevalsString = AddinSettingsAgent.GetSettings(Constants.WarrantyIntervalsKey);
            if (string.IsNullOrEmpty(intevalsString))
            {
                return null;
            }

            var intervalInDays = intevalsString.Split(',').Select(int.Parse).ToList();
            intervalInDays.Sort();
            intervalInDays.Reverse();
            return intervalInDays;
        }

        private DateTime? GetWarrantyExpiraitonDateFromCache()
	    {
		    string warrantyExpirationDate = warrantyRegistryAgent.GetRegistryValue(Constants.WarrantyExpirationDate);

		    if (!string.IsNullOrEmpty(warrantyExpirationDate))
		    {
			    // Parsed with the invariant culture to match the format written by
			    // SetWarrantyExpirationDateCache. An unparsable stored value throws instead of
			    // returning null.
			    return DateTime.Parse(warrantyExpirationDate, CultureInfo.InvariantCulture);
		    }

		    return null;
	    }

		internal bool SetWarrantyExpirationDateCache(DateTime expirationDate)
		{
			return warrantyRegistryAgent.SetRegistryValues(Constants.WarrantyExpirationDate, expirationDate.ToString(Constants.WarrantyDateFormat, CultureInfo.InvariantCulture));
		}

		internal bool SetExtendedWarrantyFlag(string isWarrantyExtended)
	    {
		    return warrantyRegistryAgent.SetRegistryValues(Constants.isWarrantyExtended, isWarrantyExtended);
	    }

	    internal bool IsExtendedWarrantySet()
	    {
			string extendedWarrantyRegValue = warrantyRegistryAgent.GetRegistryValue(Constants.isWarrantyExtended);

		    // True only for the exact lowercase "true" written by SetExtendedWarrantyFlag.
		    if (!string.IsNullOrEmpty(extendedWarrantyRegValue) && "true" == extendedWarrantyRegValue)
		    {
			    return true;
		    }

		    return false;
	    }

		internal async System.Threading.Tasks.Task<BasicSystemWarrantyStatus> GetWarrantyInformationAsync(string serialNumber)
        {
            BasicSystemWarrantyStatus warranty = null;
            var notificationSettingsAgent = new NotificationSettingsAgent();

            try
            {
                // ServicePointManager.SecurityProtocol is process-wide, so this also sets the
                // protocol for other requests made later in the process.
                Net.ServicePointManager.SecurityProtocol = Net.SecurityProtocolType.Tls12;

                warranty = await warrantyAgent.GetBasicWarrantyStatusAsync(serialNumber);

                // A null result, or an HTTP 404 below, marks the machine unsupported in the
                // registry, which WarrantyCheckSupported later reads. Other web errors and
                // exceptions are only logged, and null is returned in every failure case.
                if (warranty == null)
                {
                    warrantyRegistryAgent.SetRegistryValues(Constants.WarrantyCheckNotSupported, "true");
                    Logger.Log(Logger.Level.Verbose, "Warranty Information check is not supported.");
                }
            }
            catch (Net.WebException ex)
            {
                if (ex.Response != null)
                {
                    Net.HttpWebResponse response = ex.Response as Net.HttpWebResponse;
                    if (response != null && response.StatusCode == Net.HttpStatusCode.NotFound)
                    {
                        warrantyRegistryAgent.SetRegistryValues(Constants.WarrantyCheckNotSupported, "true");
                        Logger.Log(Logger.Level.Verbose, "Warranty Information check is not supported. Error Message: " + ex.Message);
                    }
                }
                else
                {
                    Logger.Log(Logger.Level.Error, "GetWarrantyInformationAsync WebException: " + ex.Message);
                }
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.Level.Error, "GetWarrantyInformationAsync exception: " + ex.Message);
            }

            return warranty;
        }

	    /// <summary>
	    /// Allowed only when the local-state folder exists and the registry key is absent, empty,
	    /// or has no value named Constants.WarrantyFeatureId.
	    /// </summary>
	    internal bool ShouldRun()
	    {
		    bool returnValue = false;

		    if (Directory.Exists(Constants.AppLocalState))
		    {
			    var warrantyRegistryAgent = new WarrantyRegistryAgent();
			    var dRegistry = warrantyRegistryAgent.GetADRegistry();

			    if (dRegistry != null)
			    {
				    var values = dRegistry.GetValues(false);
				    if (values == null || values.Count() == 0)
				    {
					    returnValue = true;
				    }
				    else if (values != null && values.Any())
				    {
					    foreach (var value in values)
					    {
						    var matched = false;
						    if (value.GetName() == Constants.WarrantyFeatureId)
						    {
							    matched = true;
							    Logger.Log(Logger.Level.Verbose, "Warranty Notification: Warranty Policy has been set for this machine");
							    _infoStack.Append("Warranty Notification: Warranty Policy has been set for this machine");
						    }

						    // The result is set for each value in turn, and the loop stops on a
						    // match. For values X then the feature id, X sets true and the match
						    // then sets false.
						    returnValue = matched == false;
						    if (matched)
						    {
							    break;
						    }
					    }
				    }
			    }
			    else
			    {
				    returnValue = true;
			    }
		    }
		    else
		    {
			    Logger.Log(Logger.Level.Verbose, "Warranty Notification : LocalState folder is not found, i.e., Companion is not installed");
			    _infoStack.Append("LocalState folder is not found, i.e., Companion is not installed");
		    }

		    return returnValue;
	    }

	    /// <summary>
	    /// Returns false only when the not-supported flag written by GetWarrantyInformationAsync is
	    /// exactly "true"; a missing value means the check is supported.
	    /// </summary>
	    internal bool WarrantyCheckSupported()
	    {
		    bool flag = true;
			string warrantyCheckSupportedStatus = warrantyRegistryAgent.GetRegistryValue(Constants.WarrantyCheckNotSupported);

		    if (!string.IsNullOrEmpty(warrantyCheckSupportedStatus) && warrantyCheckSupportedStatus == "true")
		    {
			    flag = false;
				Logger.Log(Logger.Level.Verbose, "Warranty Check is not supported for this machine.");
			}

		    return flag;
	    }
    }
}
