/*
 * Holds one shared root object for COM callers. Its Logger and VantageRpcClient members are
 * created on first read and reused after that.
 */
using MelneTor.InjectionObject.Components;
using System.Runtime.InteropServices;

namespace MelneTor.InjectionObject
{
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    public class VantageAPI
    {
        public static VantageAPI Intance { get; } = new VantageAPI();

        private VantageAPI()
        {

        }

        private LogWrapper _logger;
        public LogWrapper Logger => _logger ?? (_logger = new LogWrapper());

        private Components.RpcClients.VantageRpcClientWrapper _vantageRpcClient;
        /// <summary>
        /// The wrapper's dispatcher wraps whatever WidgetApp.MainWnd is at the first read, and
        /// later reads return that same wrapper.
        /// </summary>
        public Components.RpcClients.VantageRpcClientWrapper VantageRpcClient => _vantageRpcClient
            ?? (_vantageRpcClient = new Components.RpcClients.VantageRpcClientWrapper(new WidgetShared.Utilities.VantageUiDispatcher(WidgetApp.MainWnd)));
    }
}
