using System;
using System.Threading.Tasks;
using ElbeVo.Interfaces.AopUtils;

namespace ElbeVo.Interfaces;

/// <summary>
/// 插件数据上下文
/// </summary>
public interface IPluginDataContext
{
    /// <summary>
    /// 注册宿主服务（带接口类型和实现类型）
    /// </summary>
    /// <typeparam name="TInterface">服务接口类型及其实现类型均为引用类型约束</typeparam>
    /// <typeparam name="TImplementation">服务实现类型及其实现类型均为引用类型约束</typeparam>
    /// <param name="c">宿主服务的实例</param>
    /// <returns>注册操作是否成功</returns>
    bool RegisterHostService<TInterface, TImplementation>(TImplementation c = null)
        where TInterface : class
        where TImplementation : class, TInterface;
    
    /// <summary>
    /// 注册宿主服务（仅实现类型）
    /// </summary>
    /// <typeparam name="TImplementation">服务实现类型及其实现类型均为引用类型约束</typeparam>
    /// <param name="c">宿主服务的实例</param>
    /// <returns>注册操作是否成功</returns>
    bool RegisterHostService<TImplementation>(TImplementation c = null) where TImplementation : class;

    /// <summary>
    /// 构建服务提供者
    /// </summary>
    public void BuildServiceProvider();

    /// <summary>
    /// 解析服务
    /// </summary>
    TInterface Resolve<TInterface>();

    /// <summary>
    /// Delegate the host sets so a plug-in can send a message type and payload to the host and
    /// await its string reply.
    /// </summary>
    Func<string,string, Task<string>> SendMessageToHostAsync { get; set; }
    Task ReceiveMessageFromHostAsync(string messageType, string payload);

    /// <summary>
    /// Shared context set by the host; AopProxy resolves its logger through it, so it must be
    /// assigned before any proxied call logs.
    /// </summary>
    static IPluginDataContext Instance { get; set; }
}
