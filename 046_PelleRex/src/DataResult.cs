namespace PelleRex
{
    /// <summary>
    /// Result body written for the file picker. Success false means Data holds nothing.
    /// </summary>
    public class DataResult<T>
    {
        public bool Success { get; set; }
        public T Data { get; set; }
        public string Message { get; set; }
    }
}
