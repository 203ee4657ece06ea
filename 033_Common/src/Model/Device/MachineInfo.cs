namespace Common.Model.Device
{
    /// <summary>
    /// The device an upload describes.
    /// </summary>
    public class MachineInfo
    {
        public Biosinfo BiosInfo { get; set; }

        public OSInfo OSInfo { get; set; }

        public string DeviceId { get; set; }
    }
}
