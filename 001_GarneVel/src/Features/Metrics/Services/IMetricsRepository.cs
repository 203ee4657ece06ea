
namespace GarneVel.Features.Metrics.Services
{
    /// <summary>A store of metric events waiting to be sent (MetricsRepository).</summary>
    public interface IMetricsRepository
    {
        StoredEvent GetTopItem();
        StoredEvent PopTopItem();
        bool AddItem(string item);
        bool UpdateItem(string key, string content);
        bool RemoveItem(string id);
    }
}
