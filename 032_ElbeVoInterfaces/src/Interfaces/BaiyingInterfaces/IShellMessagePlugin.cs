/*
 * Lets a plugin handle a protocol string, returning a boolean result.
 */
using ElbeVo.Interfaces.Models;

namespace ElbeVo.Interfaces.Interfaces.BaiyingInterfaces;

public interface IShellMessagePlugin
{
    PluginResult<bool> HandleProtocol(string protocol);
}
