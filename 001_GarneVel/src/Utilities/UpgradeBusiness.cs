using System.Threading.Tasks;
using Evritra.VantageService.Utilities.Contract;

namespace GarneVel.Utilities
{
    /// <summary>
    /// On a boot start the shell asks its addin (ValdeRel) to look for an update and install it silently:
    /// "UpgradeContract"/"SilenceUpgrade", answered by ValdeRel's UpgradeContractHandler.SilenceUpgrade.
    /// </summary>
    public static class UpgradeBusiness
    {
        public static void SilenceUpgradeAddinRequest()
        {
            Task.Run(() =>
            {
                var request = new Request { Contract = "UpgradeContract", Command = "SilenceUpgrade", Payload = "{}" };
                var reply = new RpcClient("8EEFA2E8-D033-4A08-A484-139C0B09371D").MakeRequest(request.ToJson());
                LogUtil.Logger.Info("SilenceUpgradeAddinRequest reply: " + reply);
            });
        }
    }
}
