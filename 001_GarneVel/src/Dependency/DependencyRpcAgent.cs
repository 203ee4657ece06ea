using Evritra.VantageService.Utilities.Contract;

namespace GarneVel.Dependency
{
    /// <summary>
    /// Sends "Dependency"/"Is-Ready" with the packaged service version to the service and returns its reply JSON
    /// (null when the service does not answer).
    /// </summary>
    internal sealed class DependencyRpcAgent : IDependencyRpcAgent
    {
        public string GetIsDependencyReadyStatus(string appxSvcVersion)
        {
            try
            {
                var request = new Request { Contract = "Dependency", Command = "Is-Ready", Payload = appxSvcVersion };
                return new RpcClient("8EEFA2E8-D033-4A08-A484-139C0B09371D").MakeRequest(request.ToJson());
            }
            catch (System.Exception ex)
            {
                LogUtil.Logger.Warn("DependencyRpcAgent: Is-Ready failed, " + ex.Message);
                return null;
            }
        }
    }
}
