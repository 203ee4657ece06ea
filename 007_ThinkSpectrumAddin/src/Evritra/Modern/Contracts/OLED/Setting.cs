namespace Evritra.Modern.Contracts.OLED
{
    /// <summary>
    /// One display setting (or, in a request, one option of the call) by name and value.
    /// </summary>
    public class Setting
    {
        public string key { get; set; }

        public string value { get; set; }
    }
}
