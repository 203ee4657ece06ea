// Stand-in for the vendor's Dolby Fusion RPC callback interface: the client calls it back with a JSON
// object naming what changed.
namespace Dolby.Fusion
{
    public interface IFusionEvent
    {
        void OnPropertyChanged(string payload);
    }
}
