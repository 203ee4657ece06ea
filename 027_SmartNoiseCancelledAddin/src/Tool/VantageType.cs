/*
 * Lists the Vantage variants as an int-backed enum whose explicit values keep each name's number
 * fixed even if members are reordered.
 */
using Microsoft.Win32;
using Evritra.VantageService.Utilities.LogUtil;
using SmartNoiseCancelledAddin.ContractHandlers;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.RegistryUtil;

namespace SmartNoiseCancelledAddin.Tool
{
    public enum VantageType
    {
        Consumer = 0,
        Commercial = 1,
        Baiying = 2,
    }

}
