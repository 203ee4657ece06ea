/*
 * Declares the host-side RPC operations that plugins call: listening for events, registering
 * custom events, and sending asynchronous add-in requests.
 */
using ElbeVo.Interfaces.Models;
using GarneVel.RpcCommon;

namespace ElbeVo.Interfaces.Interfaces.ShellInterfaces;

public interface IRpcService
{
    /// <summary>
    /// Returns an error code. The callback's boolean result tells the implementation whether to
    /// keep receiving events.
    /// </summary>
    int Listen(Func<string, bool> onEvent);
    int RegisterCustomEvent(EventSubscriptionDto dto);
    /// <summary>
    /// Resolves to null when the request fails. Each callback returns false to stop the exchange.
    /// </summary>
    Task<AddinResponseDto?> AddinRequestAsync(AddinRequestDto dto, Func<string, bool>? progressCallback = null, Func<bool>? heartbeatCallback = null);
}
