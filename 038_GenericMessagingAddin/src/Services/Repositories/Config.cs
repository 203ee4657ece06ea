using System.IO;
using System.Threading.Tasks;
using GenericMessagingAddin.Shared;

namespace GenericMessagingAddin.Services.Repositories.Config
{
    public interface IConfigAgent
    {
        Task<AddinConfiguration> GetConfigurationAsync();
    }

    /// <summary>The messaging configuration: config.json of the data folder when the cloud left one there, else the one shipped.</summary>
    public class ConfigAgent : IConfigAgent
    {
        public Task<AddinConfiguration> GetConfigurationAsync()
        {
            var local = Path.Combine(AddinData.Folder, "config.json");
            return Task.FromResult(AddinConfiguration.Load(File.Exists(local) ? local : Path.Combine(AddinData.ShippedFolder, "MessagingConfig.json")));
        }
    }
}
