using System.Linq;
using GarneVel.SystemUpdateAddin.ScheduleUpdate.ScheduleUpdateXML;

namespace Evritra.Modern.Contracts.SystemOptimization.SystemUpdate
{
    /// <summary>
    /// Between Set-UpdateSchedule requests (and UpdateSchedule.xml) and the schedule they describe.
    /// </summary>
    public static class SetScheduleRequestExtension
    {
        public static UpdateScheduleXMLData ToUpdateScheduleXMLData(SetScheduleRequest request)
        {
            return UpdateScheduleXMLData.FromScheduleItems(request?.ScheduleleItem);
        }

        /// <summary>
        /// Fits the schedule items to the client's contract version: a first-version client (MatchForV1) knows only
        /// the package types Critical and CriticalAndRecommended, so a wider one is given to it as CriticalAndRecommended.
        /// </summary>
        public static void ConfigScheduleUpdateFilter(ScheduleItem[] items, ScheduleUpdateFilterType filterType, string scheduleXmlPath)
        {
            if (items == null || filterType != ScheduleUpdateFilterType.MatchForV1)
            {
                return;
            }
            foreach (var item in items.Where(i => i?.name == "PackageType"))
            {
                if (item.value != SchedulePackageType.Critical.ToString() && item.value != SchedulePackageType.CriticalAndRecommended.ToString())
                {
                    item.value = SchedulePackageType.CriticalAndRecommended.ToString();
                }
            }
        }
    }
}
