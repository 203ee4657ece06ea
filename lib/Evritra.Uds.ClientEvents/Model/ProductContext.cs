namespace Evritra.Uds.ClientEvents.Model
{
    public class ProductContext
    {
        public string ProductId { get; set; }
        public string ProductVersion { get; set; }
    }
}
