using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Evritra.VantageService.Utilities.Contract;
using GarneVel;
using GarneVel.RpcCommon;
using WidgetShared.Utilities;

namespace MelneTor.InjectionObject.Components.RpcClients
{
    /// <summary>
    /// The web page's vantageRpcClient: sends a request JSON to the service (e.g. Vantage.MachineFixSystem /
    /// Issue-Fix-Request when the user asks for a fix) and calls back the page with each progress report, then with
    /// the reply (success) or the error.
    /// </summary>
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ComVisible(true)]
    public class VantageRpcClientWrapper
    {
        private const string ServiceEndpoint = "8EEFA2E8-D033-4A08-A484-139C0B09371D";

        private readonly COMHelper _callbacks;

        public VantageRpcClientWrapper(VantageUiDispatcher dispatcher)
        {
            _callbacks = new COMHelper(dispatcher);
        }

        public void MakeRequestAsync(string request, object successCallback, object errorCallback, object progressCallback)
        {
            Task.Run(() =>
            {
                var reply = new RpcClient(ServiceEndpoint).MakeRequest(request, progress =>
                {
                    _callbacks.InvokeJsCallBack(progressCallback, progress);
                    return RpcCallbackResult.Success;
                });
                _callbacks.InvokeJsCallBack(reply == null ? errorCallback : successCallback, reply ?? "NoResponse");
            });
        }
    }
}
