namespace Evritra.Modern.Contracts.OLED
{
    /// <summary>
    /// One feature of the display by name, with "True" or "False" as its value.
    /// </summary>
    public class Capability
    {
        public string key { get; set; }

        public string value { get; set; }
    }
}
