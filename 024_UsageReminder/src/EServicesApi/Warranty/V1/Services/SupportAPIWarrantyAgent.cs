/*
 * Fetches a machine's warranty record from a remote support service over HTTP and reduces it to
 * one basic status. Both public methods go through GetWarrantyAsync, which formats the serial
 * number into WarrantyUrl, reads the JSON body and deserializes it. GetBasicWarrantyStatusAsync
 * keeps only machine-category records with usable dates and turns each into a start/end interval
 * tagged as extended or not. It then passes those intervals, plus the raw start and end lists, to
 * GetBasicWarranty, which compares them with the local clock.
 */
namespace UsageReminder.EServicesApi.Warranty.V1.Services
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Threading.Tasks;
    using UsageReminder.EServicesApi.Warranty.V1.Interface;
    using UsageReminder.EServicesApi.Warranty.V1.Models;
    using UsageReminder.Utilities;

    /// <summary>
    /// Get SupportAPI warranty
    /// </summary>
    public sealed class SupportAPIWarrantyAgent : ISupportAPIWarranty
    {
        /// <summary>
        /// Gets Warranty url for SupportAPI
        /// </summary>
        public string WarrantyUrl = string.IsNullOrEmpty(UsageReminder.Services.AddinSettingsAgent.GetSettings("WarrantyApiUrl")) ? "https://supportapi.vendor.example/warranty/{0}?ClientID=YOUR_CLIENT_ID" : UsageReminder.Services.AddinSettingsAgent.GetSettings("WarrantyApiUrl");

        /// <summary>
        /// This API will list all entitled warranties for the system along with their start and end dates
        /// </summary>
        /// <param name="serialNumber">Machine serial number</param>
        /// <returns>Warranty status</returns>
        public async Task<SupportAPIWarrantyStatus> GetWarrantyStatusAsync(string serialNumber)
        {
            SupportAPIWarrantyStatus warrantyStatus = null;

            // Build the service insights URL request
            try
            {
                warrantyStatus = await this.GetWarrantyAsync(serialNumber);
            }
            catch (Exception ex)
            {
                throw ex;
            }

            return warrantyStatus;
        }

        /// <summary>
        /// This API will return a basic value about system warranty
        /// </summary>
        /// <param name="serialNumber">Machine serial number</param>
        /// <returns>BasicSystemWarrantyStatus model</returns>
        public async Task<BasicSystemWarrantyStatus> GetBasicWarrantyStatusAsync(string serialNumber)
        {
            BasicSystemWarrantyStatus warrantyInformation = null;

            // Every accepted record's dates go into these lists, duplicates included.
            // GetBasicWarranty uses them only for the overall earliest start and latest end.
            List<DateTime> startDate = new List<DateTime>();
            List<DateTime> expirationDate = new List<DateTime>();
            // Keyed by the (start, end) pair, so records with identical dates collapse into one
            // interval, and the extended flag of the first such record wins.
            Dictionary<KeyValuePair<DateTime, DateTime>, bool> dicWarranty = new Dictionary<KeyValuePair<DateTime, DateTime>, bool>();

            // Build the service insights URL request
            try
            {
                SupportAPIWarrantyStatus warrantyStatus = await this.GetWarrantyAsync(serialNumber);

                if (warrantyStatus != null && warrantyStatus.warrantyInfo != null && warrantyStatus.warrantyInfo.Any())
                {
                    foreach (SupportAPIWarrantyInformation warrantyInfo in warrantyStatus.warrantyInfo)
                    {
                        // Category and type strings must be keys of the
                        // SupportAPIWarrantyDictionary tables, for example "MACHINE"; any other
                        // value makes the indexer throw and ends the whole call. Only records
                        // whose category maps to "1" pass, and only if both dates are present and
                        // differ.
                        if (SupportAPIWarrantyDictionary.WarrantyCategory[warrantyInfo.category] == "1" && this.IsValidWarrantyRecord(warrantyInfo))
                        {
                            DateTime start = GetWarrantyFormattedDate(warrantyInfo.startDate);
                            DateTime end = GetWarrantyFormattedDate(warrantyInfo.endDate);
                            startDate.Add(start);
                            expirationDate.Add(end);

                            // Extended means the type maps to "2" or "3", that is UPGRADE or
                            // EXTENDED.
                            bool isWarrantyExtended = SupportAPIWarrantyDictionary.WarrantyType[warrantyInfo.type] == "2" || SupportAPIWarrantyDictionary.WarrantyType[warrantyInfo.type] == "3" ? true : false;
                            KeyValuePair<DateTime, DateTime> intervalDate = new KeyValuePair<DateTime, DateTime>(start, end);

                            if (!dicWarranty.ContainsKey(intervalDate))
                            {
                                dicWarranty.Add(intervalDate, isWarrantyExtended);
                            }
                        }
                    }

                    // A null status, an empty warranty list, or no record passing the filter all
                    // return null rather than an empty status.
                    if (startDate.Any() && expirationDate.Any())
                    {
                        warrantyInformation = this.GetBasicWarranty(dicWarranty, startDate, expirationDate);
                    }
                    else
                    {
                        return null;
                    }
                }
                else
                {
                    return null;
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }

            return warrantyInformation;
        }

        /// <summary>
        /// Sends a GET with the current culture as Accept-Language, for example "en-US", and
        /// returns the deserialized body, or null when the body is blank. Connection failures and
        /// error status codes surface as exceptions rather than as null.
        /// </summary>
        private async Task<SupportAPIWarrantyStatus> GetWarrantyAsync(string serialNumber)
        {
            // Creates the web headers collection, then adds the language in which we want the text.
            var warrantyHeaders = new WebHeaderCollection();
            warrantyHeaders["Accept-Language"] = CultureInfo.CurrentCulture.ToString();

            var warrantyRequest = WebRequest.Create(string.Format(this.WarrantyUrl, serialNumber));
            warrantyRequest.ContentType = "application/json;charset=utf-8";
            warrantyRequest.Method = "GET";
            warrantyRequest.Headers = warrantyHeaders;

            WebResponse warrantyResponse = await warrantyRequest.GetResponseAsync();
            StreamReader reader = new StreamReader(warrantyResponse.GetResponseStream());

            string jsonResponse = await reader.ReadToEndAsync();
            reader.Dispose();

            SupportAPIWarrantyStatus warrantyStatus = null;

            try
            {
                // if there is no error response, deserialize the json to SupportAPIWarrantyStatus
                if (!string.IsNullOrWhiteSpace(jsonResponse))
                {
                    warrantyStatus = JSONSerializer.DeSerialize<SupportAPIWarrantyStatus>(jsonResponse);
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }

            return warrantyStatus;
        }

        /// <summary>
        /// Decides the status against DateTime.Now. An interval containing now sets InWarranty with
        /// its own dates. When several contain now, the one ending latest is kept, and a tie goes
        /// to the later one. Until such an interval is found, each other interval rewrites the
        /// result as the span from the earliest start to the latest end.
        /// </summary>
        private BasicSystemWarrantyStatus GetBasicWarranty(Dictionary<KeyValuePair<DateTime, DateTime>, bool> warrantyIntervals, List<DateTime> startDate, List<DateTime> endDate)
        {
            // Get current date time
            DateTime currentDateTime = DateTime.Now;

            var specificWarranty = new BasicSystemWarrantyStatus();
            bool gap = false;
            bool out_of_warranty = false;
            bool find_warranty = false;

            foreach (var warrantyInterval in warrantyIntervals)
            {
                var warranty = warrantyInterval.Key;
                var isExtended = warrantyInterval.Value;

                var startOfWarranty = warranty.Key;
                var endOfWarranty = warranty.Value;

                // gap and out_of_warranty only ever turn on, so they record whether any interval
                // seen so far lies wholly in the future or wholly in the past.
                if (currentDateTime < startOfWarranty)
                {
                    gap = true;
                }
                else if (currentDateTime > endOfWarranty)
                {
                    out_of_warranty = true;
                }

                if (currentDateTime >= startOfWarranty && currentDateTime <= endOfWarranty)
                {
                    var chooseCurrentWarranty = false;

                    if (find_warranty == true)
                    {
                        // An already chosen interval that ends later is kept; this one can still
                        // set the extended flag below.
                        if (endOfWarranty < specificWarranty.ExpirationDate)
                        {
                            chooseCurrentWarranty = true;
                        }
                    }

                    if (!chooseCurrentWarranty)
                    {
                        specificWarranty.StartDate = startOfWarranty;
                        specificWarranty.ExpirationDate = endOfWarranty;
                        // Convert.ToInt32 rounds to nearest, with halves to even: 10.6 days gives
                        // 11, 2.5 gives 2.
                        var daysRemaining = (specificWarranty.ExpirationDate - currentDateTime).TotalDays;
                        specificWarranty.NumberOfDaysRemainingUntilFinalExpirationDate = Convert.ToInt32(daysRemaining);
                        specificWarranty.Status = BasicSystemWarrantyStatus.WarrantyStatus.InWarranty;
                        find_warranty = true;
                    }

                    // Set by any containing interval that is extended, not only by the chosen one,
                    // and never cleared.
                    if (isExtended)
                    {
                        specificWarranty.IsWarrantyExtended = true;
                    }
                }
                else if (find_warranty == false)
                {
                    // With no containing interval, the final status is GapInWarranty when one
                    // interval has ended and another has not started (for example, one ended 10
                    // days ago and one starts in 5), and OutOfWarranty otherwise.
                    if ((gap & out_of_warranty) == true)
                    {
                        specificWarranty.Status = BasicSystemWarrantyStatus.WarrantyStatus.GapInWarranty;
                    }
                    else
                    {
                        specificWarranty.Status = BasicSystemWarrantyStatus.WarrantyStatus.OutOfWarranty;
                    }

                    specificWarranty.StartDate = startDate.Min();
                    specificWarranty.ExpirationDate = endDate.Max();
                    // Measured to the latest end of all records, so it is negative once every
                    // interval has ended but positive in a gap.
                    var daysRemaining = (specificWarranty.ExpirationDate - currentDateTime).TotalDays;
                    specificWarranty.NumberOfDaysRemainingUntilFinalExpirationDate = Convert.ToInt32(daysRemaining);

                    if (isExtended)
                    {
                        specificWarranty.IsWarrantyExtended = true;
                    }
                }
            }

            return specificWarranty;
        }

        /// <summary>
        /// Parses with the invariant culture, writes the value out with
        /// Constants.WarrantyDateFormat, then parses it again with the current culture, so only
        /// what that format keeps remains.
        /// </summary>
        private DateTime GetWarrantyFormattedDate(string date)
        {
            return Convert.ToDateTime(DateTime.Parse(date, CultureInfo.InvariantCulture).ToString(Constants.WarrantyDateFormat));
        }

        /// <summary>
        /// Rejects null records, empty start or end text, and records whose start and end strings
        /// are identical.
        /// </summary>
        private bool IsValidWarrantyRecord(SupportAPIWarrantyInformation WarrantyInfo)
        {
            bool retValue = false;

            if (WarrantyInfo != null && !string.IsNullOrEmpty(WarrantyInfo.startDate) && !string.IsNullOrEmpty(WarrantyInfo.endDate)
                && WarrantyInfo.startDate != WarrantyInfo.endDate)
            {
                retValue = true;
            }

            return retValue;
        }
    }
}
