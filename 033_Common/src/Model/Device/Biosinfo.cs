namespace Common.Model.Device
{
    public class Biosinfo
    {
        public string Mtm { get; set; }

        public string Family { get; set; }

        public string Brand { get; set; }

        public string SubBrand { get; set; }

        public string SerialNumber { get; set; }
    }
}
