/*
 * Wraps a Windows Geolocator for script: status changes are re-sent through the inherited
 * DispatchEvent as "statuschanged" events carrying JSON with the new status, and
 * RequestAccessAsync reports the access result through a callback.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Windows.Devices.Geolocation;
using Windows.Foundation;

using GarneVel.InjectionObject.Components.Shared;
using GarneVel.Utilities.COM;
using Evritra.VantageService.Utilities.LogUtil;
using Evritra.VantageService.Utilities.SerializeUtil;

namespace GarneVel.InjectionObject.Components
{
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    public class GeoLocatorWrapper : EventListener
    {
        private Geolocator _locator = new Geolocator();

        internal GeoLocatorWrapper()
        {
            // Subscribed once in the constructor, so status events flow for the wrapper's whole
            // lifetime.
            _locator.StatusChanged += OnLocatorOnStatusChanged;
        }

        private void OnLocatorOnStatusChanged(Geolocator sender, StatusChangedEventArgs args)
        {
            DispatchEvent("statuschanged", new { status = args.Status }.ToJson());
        }

        public void RequestAccessAsync(object resultCallback)
        {
            _ = Task.Run(async () =>
            {
                Logger.Trace("RequestAccessAsync start");

                GeolocationAccessStatus ret = await Geolocator.RequestAccessAsync();

                // The access status goes back as its integer enum value, not its name.
                COMHelper.InvokeJsCallBack(resultCallback, (int)ret);

                Logger.Trace("RequestAccessAsync Finish");
            });
        }
    }
}
