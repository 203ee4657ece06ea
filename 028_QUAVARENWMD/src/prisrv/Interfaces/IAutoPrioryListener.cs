/*
 * Callback contract that receives a process and its new priority.
 */
using QUAVAREN.WMD.Models;

namespace QUAVAREN.WMD.prisrv.Interfaces
{
    interface IAutoPrioryListener
    {
        void OnAutoPrioryChanged(ProcessInfo process, int priority);
    }
}
