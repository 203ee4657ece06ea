/*
 * Three named client kinds, numbered zero to two by declaration order.
 */
namespace VantageMCPServer.Utils
{
    public enum ClientType
    {
        Consumer,
        Commercial,
        Velvitor,
    }
}
