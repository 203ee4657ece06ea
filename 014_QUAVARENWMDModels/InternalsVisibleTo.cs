using System.Runtime.CompilerServices;

// The optimizer service (028) makes its feature settings with the internal constructor.
[assembly: InternalsVisibleTo("QUAVAREN.WMD.SRV")]
