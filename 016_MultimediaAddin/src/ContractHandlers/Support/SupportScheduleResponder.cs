using System;
using Evritra.VantageService.Utilities.Contract;
using MultimediaAddin.ContractHandlers.Battery;
using Newtonsoft.Json;

namespace MultimediaAddin.ContractHandlers.Support
{
    /// <summary>
    /// SystemManagement.SupportSchedule: the health report schedule (set, get, delete), the refresh times of the
    /// support data ("Get-&lt;Name&gt;ScheduleInfo") and the battery information.
    /// </summary>
    public class SupportScheduleResponder
    {
        public static Response HandleCommand(Request request, Action<Response> reportProgress)
        {
            var schedule = SupportSchedule.Instance();
            switch (request.Command)
            {
                case "Set-HealthReportSchedule":
                    return schedule.SetHealthReportSchedule(request.Payload) ? Reply(schedule.GetHealthReportSchedule()) : Error("Set-HealthReportSchedule failed");
                case "Get-HealthReportSchedule":
                    return Reply(schedule.GetHealthReportSchedule());
                case "Delete-HealthReportSchedule":
                    return schedule.DeleteHealthReportSchedule() ? Reply(string.Empty) : Error("no health report schedule");
                case "Get-BatteryInfo":
                    return Reply(JsonConvert.SerializeObject(BatteryInfo.Read()));
                default:
                    var name = request.Command.Substring("Get-".Length, request.Command.Length - "Get-".Length - "ScheduleInfo".Length);
                    return Reply(schedule.GetScheduleInfo(name));
            }
        }

        private static Response Reply(string payload) =>
            new Response { ErrorCode = 0, ErrorDesc = "Succeed", Payload = payload, Type = ResponseType.Final };

        private static Response Error(string description) =>
            new Response { ErrorCode = -1, ErrorDesc = description, Type = ResponseType.Final };
    }
}
