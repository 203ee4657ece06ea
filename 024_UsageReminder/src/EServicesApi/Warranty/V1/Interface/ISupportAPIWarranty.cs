using System.Threading.Tasks;
using UsageReminder.EServicesApi.Warranty.V1.Models;

namespace UsageReminder.EServicesApi.Warranty.V1.Interface
{
    public interface ISupportAPIWarranty
    {
        Task<SupportAPIWarrantyStatus> GetWarrantyStatusAsync(string serialNumber);
        Task<BasicSystemWarrantyStatus> GetBasicWarrantyStatusAsync(string serialNumber);
    }
}
