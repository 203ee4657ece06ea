/*
 * Returns an empty string for any message type and payload, without awaiting anything.
 */
using System.Threading.Tasks;

namespace GarneVel.Plugins
{
    internal class PluginCustomMessageHandler
    {
        public static async Task<string> HandlePluginMessage(string messageType, string payload)
        {
            return string.Empty;
        }
    }
}
