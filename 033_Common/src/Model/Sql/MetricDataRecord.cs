namespace Common.Model.Sql
{
    /// <summary>
    /// One stored event, a row of an event table. CreateTime is UTC ("yyyy-MM-ddTHH:mm:ssZ"); Extension holds
    /// the ExtensionSetting as JSON.
    /// </summary>
    public class MetricDataRecord
    {
        public long Id { get; set; }

        public string UserId { get; set; }

        public string UserLId { get; set; }

        public string AppKey { get; set; }

        public string AppName { get; set; }

        public string AppVersion { get; set; }

        public string EventName { get; set; }

        public string EventDate { get; set; }

        public string EventData { get; set; }

        public int FailCount { get; set; }

        public string CreateTime { get; set; }

        public string Extension { get; set; }
    }
}
