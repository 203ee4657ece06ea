/*
 * Implements the host RPC service on top of RpcClient and the event helpers. Listen and
 * AddinRequestAsync build a Request JSON, send it through an RpcClient created with the same
 * identifier, and parse the Response. Plugin callbacks are translated into RpcCallbackResult
 * values: OK continues the exchange, QuitCommunication ends it. Exceptions are logged and turned
 * into -1 or a null result instead of propagating.
 */
using ElbeVo.Interfaces.Models;
using GarneVel;
using GarneVel.RpcCommon;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.EventHub;
using Evritra.VantageService.Utilities.EventHub.Subscription;
using ElbeVo.Interfaces.Interfaces.ShellInterfaces;

namespace GarneVel.Services;

public class RpcService : IRpcService
{
    public int Listen(Func<string, bool> onEvent)
    {
        try
        {
            var eventSubscriptionRequest = new Request
            {
                Contract = "GarneVel.EventHub",
                Command = "Listen"
            };
            var rpcClient = new RpcClient("8EEFA2E8-D033-4A08-A484-139C0B09371D");
            // A null onEvent, or one returning false, yields QuitCommunication. Only an explicit
            // true keeps listening.
            var responseText = rpcClient.MakeRequest(eventSubscriptionRequest.ToJson(), onProgress: eventResponse => onEvent?.Invoke(eventResponse) == true ? RpcCallbackResult.OK : RpcCallbackResult.QuitCommunication);
            var response = Response.FromJson(responseText);
            // The response is parsed only after MakeRequest returns, that is, once the listen
            // exchange has ended.
            return response.ErrorCode;
        }
        catch (Exception ex)
        {
            Evritra.VantageService.Utilities.LogUtil.Logger.Error($"Listen failed, error: {ex.Message}");
            return -1;
        }
    }

    /// <summary>
    /// Only the subscription name is copied from the DTO. Exceptions from EventHelper are not
    /// caught here.
    /// </summary>
    public int RegisterCustomEvent(EventSubscriptionDto dto)
    {
        var subscription = new EventSubscription
        {
            Name = dto.Name
        };

        return EventHelper.RegisterCustomEvent(subscription);
    }

    public Task<AddinResponseDto?> AddinRequestAsync(AddinRequestDto dto, Func<string, bool>? progressCallback = null, Func<bool>? heartbeatCallback = null)
    {
        // The blocking MakeRequest call runs on the thread pool, so the awaiting caller is not
        // blocked.
        return Task.Run(() =>
        {
            try
            {
                var request = new Request
                {
                    Contract = dto.Contract,
                    Command = dto.Command,
                    Payload = dto.Payload
                };
                var rpcClient = new RpcClient("8EEFA2E8-D033-4A08-A484-139C0B09371D");
                var requestText = request.ToJson();
                // These callbacks use != false, so unlike Listen they continue unless the callback
                // explicitly returns false. An absent callback is passed as null rather than
                // wrapped.
                var responseText = rpcClient.MakeRequest(requestText,
                    onProgress: progressCallback != null ? s => progressCallback?.Invoke(s) != false ? RpcCallbackResult.OK : RpcCallbackResult.QuitCommunication : null,
                    onHeartBeat: heartbeatCallback != null ? () => heartbeatCallback?.Invoke() != false ? RpcCallbackResult.OK : RpcCallbackResult.QuitCommunication : null);
                var response = Response.FromJson(responseText);
                // The numeric response type is cast directly to ResponseTypeEnum.
                return new AddinResponseDto
                {
                    ErrorCode = response.ErrorCode,
                    Payload = response.Payload,
                    ErrorDesc = response.ErrorDesc,
                    ResponseType = (ResponseTypeEnum)response.Type
                };
            }
            catch (Exception ex)
            {
                Evritra.VantageService.Utilities.LogUtil.Logger.Error($"AddinRequestAsync failed, error: {ex.Message}");
                return null;
            }
        });
    }
}
