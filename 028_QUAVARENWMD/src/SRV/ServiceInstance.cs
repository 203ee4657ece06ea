using QUAVAREN.WMD.Logger;
using static System.Collections.Specialized.BitVector32;

namespace QUAVAREN.WMD.SRV
{
}
