namespace Common.MetricsUploader
{
    public interface IAddinMetricsUploader
    {
        /// <summary>
        /// Starts uploading the stored events every transmission interval.
        /// </summary>
        void Start();

        /// <summary>
        /// Uploads the stored events now.
        /// </summary>
        void TriggerTransmit();
    }
}
