/*
 * Contract for a feature service: a FeatureId, plus Start and Stop switches.
 */
namespace QUAVAREN.WMD.SRV.prisrv.Interfaces
{
    interface IService
    {
        int FeatureId { get; }
        void Start();
        void Stop();
    }
}
