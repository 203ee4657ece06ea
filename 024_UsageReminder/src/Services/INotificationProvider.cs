using System.Collections.Generic;
using System.Threading.Tasks;
using UsageReminder.Model;

namespace UsageReminder.Services
{
    /// <summary>One kind of reminder: the toasts it has to show now.</summary>
    public interface INotificationProvider
    {
        Task<IEnumerable<Notification>> GetNotificationsAsync();
    }
}
