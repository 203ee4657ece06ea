using System.Threading;
using System.Threading.Tasks;

namespace GarneVel.PowerManagement
{
    /// <summary>One thing PowerManager switches into and out of power saving.</summary>
    internal interface IPowerProfile
    {
        Task EnterPowerSavingAsync(CancellationToken token);
        Task ExitPowerSavingAsync();
    }
}
