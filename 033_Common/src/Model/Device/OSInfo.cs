namespace Common.Model.Device
{
    public class OSInfo
    {
        public string Locale { get; set; }

        public string Geo { get; set; }

        public string Name { get; set; }

        public string Version { get; set; }
    }
}
