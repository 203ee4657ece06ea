namespace ValdeRel.PayloadTypes
{
    /// <summary>
    /// Payload of the DataAccessContract commands: a stored value by its key.
    /// </summary>
    public class SettingRequest
    {
        public string Key { get; set; }
        public string Value { get; set; }
    }
}
