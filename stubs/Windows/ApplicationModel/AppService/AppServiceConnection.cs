// Stand-in for WinRT Windows.ApplicationModel.AppService: a connection to an app service of an installed package.
// The connection opens when the package is installed (device-state "packages") and a service of that name is
// emulated here (the Dolby Vision app's com.dolby.dvappservice); else AppNotInstalled or AppServiceUnavailable.
using System;
using System.Linq;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Foundation.Collections;

namespace Windows.ApplicationModel.AppService
{
    public enum AppServiceConnectionStatus
    {
        Success,
        AppNotInstalled,
        AppServiceUnavailable,
    }

    public enum AppServiceResponseStatus
    {
        Success,
        Failure,
    }

    public sealed class AppServiceResponse
    {
        internal AppServiceResponse(AppServiceResponseStatus status, ValueSet message)
        {
            Status = status;
            Message = message;
        }

        public AppServiceResponseStatus Status { get; }

        public ValueSet Message { get; }
    }

    public sealed class AppServiceConnection : IDisposable
    {
        private Func<ValueSet, ValueSet> _service;

        public string AppServiceName { get; set; }

        public string PackageFamilyName { get; set; }

        public IAsyncOperation<AppServiceConnectionStatus> OpenAsync()
        {
            var installed = (WinRTDeviceState.Get("packages") ?? new Newtonsoft.Json.Linq.JArray())
                .Any(p => string.Equals((string)p["familyName"], PackageFamilyName, StringComparison.OrdinalIgnoreCase));
            _service = installed ? DolbyVisionAppService.For(AppServiceName, PackageFamilyName) : null;
            var status = !installed ? AppServiceConnectionStatus.AppNotInstalled
                : _service == null ? AppServiceConnectionStatus.AppServiceUnavailable
                : AppServiceConnectionStatus.Success;
            return Task.FromResult(status).AsAsyncOperation();
        }

        public IAsyncOperation<AppServiceResponse> SendMessageAsync(ValueSet message)
        {
            var response = _service == null
                ? new AppServiceResponse(AppServiceResponseStatus.Failure, new ValueSet())
                : new AppServiceResponse(AppServiceResponseStatus.Success, _service(message));
            return Task.FromResult(response).AsAsyncOperation();
        }

        public void Dispose()
        {
            _service = null;
        }
    }
}
