/*
 * Reports whether the setup class NpuClassGuid has at least one present device. It asks SetupAPI
 * for the present devices of that class and tries to read the first entry. An invalid handle, an
 * empty list or an exception gives false.
 */
using System;
using Evritra.VantageService.Utilities;
using Vanara.PInvoke;
using static Vanara.PInvoke.SetupAPI;

namespace GarneVel.CoreAddin.DeviceTags
{
    public class NpuDetector
    {
        private static readonly Guid NpuClassGuid = new Guid("f01a9d53-3ff6-48d2-9f97-c8a7004be10c");

        public static bool HasNpu()
        {
            try
            {
                var deviceInfoSet = SetupDiGetClassDevs(NpuClassGuid, null, HWND.NULL, DIGCF.DIGCF_PRESENT);
                // The destroy call is tied to leaving this using block, which includes the early
                // returns.
                using (new DisposeAction(() => { SetupDiDestroyDeviceInfoList(deviceInfoSet); }))
                {
                    if (deviceInfoSet.IsInvalid || deviceInfoSet.IsNull)
                    {
                        return false;
                    }

                    // SetupAPI requires the cbSize field to be set before enumeration, and
                    // InitWithSize prepares the struct for that call.
                    var deviceInfo = StructHelper.InitWithSize<SP_DEVINFO_DATA>();

                    // Index 0 succeeds only when the list holds at least one device, so reading
                    // one entry is enough.
                    if (SetupDiEnumDeviceInfo(deviceInfoSet, 0, ref deviceInfo))
                    {
                        LogUtil.Logger.Info("Detected at least one NPU device.");
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Warn($"Exception while check HasNPU, error message:{ex.Message}");
            }

            return false;
        }
    }
}
