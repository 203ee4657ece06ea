/*
 * Host RPC service for listening, registering custom events and sending add-in requests with
 * optional progress and heartbeat callbacks.
 */
using System;
using System.Threading.Tasks;
using ElbeVo.Interfaces.AopUtils;
using ElbeVo.Interfaces.Models;

namespace ElbeVo.Interfaces.Interfaces.ShellInterfaces;

[Aop(true,false,true,true)]
public interface IRpcService
{
    /// <summary>
    /// Arguments and return value are both logged; the third switch has no effect because
    /// RequestLogger is true.
    /// </summary>
    [Aop(true,true,false,true)]
    int Listen(Func<string,bool> callback);
    [Aop]
    int RegisterCustomEvent(EventSubscriptionDto dto);

    /// <summary>
    /// 调用插件方法，第二个参数是返回插件执行的进度信息
    /// </summary>
    /// <param name="heartbeatCallback">心跳回调，如果默认回调了第一次，直接返回false，如果回调了第二次，如果仍然返回true表示仍然继续执行</param>
    [Aop(true,true,false,false)]
    Task<AddinResponseDto> AddinRequestAsync(AddinRequestDto dto, Func<string,bool> progressCallback = null,
        Func<bool> heartbeatCallback = null);
}
