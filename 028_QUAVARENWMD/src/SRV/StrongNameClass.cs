using Microsoft.Win32;

namespace QUAVAREN.WMD.SRV
{
}
