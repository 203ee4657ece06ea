/*
 * Enumerates three app list acquisition modes, numbered 0 to 2 in order.
 */
using QUAVAREN.WMD.Logger;
using Microsoft.Win32;
using System.Security.Principal;
using static System.Net.Mime.MediaTypeNames;

namespace QUAVAREN.WMD.prisrv
{
    public enum GetAppListMode
    {
        Onetime,
        StepAcquisition,
        BackupUpdate,

    }
}
