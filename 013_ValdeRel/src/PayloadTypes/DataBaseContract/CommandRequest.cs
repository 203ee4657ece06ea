namespace ValdeRel.PayloadTypes.DataBaseContract
{
    /// <summary>
    /// Payload of CAUDCommand / SelectCommand: whose database, the SQL to run, and how (SqlType).
    /// </summary>
    public class CommandRequest
    {
        public string UserId { get; set; }
        public string ExeSql { get; set; }
        public string SqlType { get; set; }
    }
}
