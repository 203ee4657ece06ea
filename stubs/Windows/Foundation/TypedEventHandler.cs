// Stand-in for WinRT Windows.Foundation: the event handler type WinRT events use.
namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);
}
