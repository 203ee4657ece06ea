namespace Common.Model.Sql
{
    /// <summary>
    /// The tables of the telemetry database, one per way of uploading (the table is named after its member).
    /// </summary>
    public enum TableType
    {
        NormalEventTable,
        EnforcedEventTable,
        EnforcedFullPackageEventTable,
    }
}
