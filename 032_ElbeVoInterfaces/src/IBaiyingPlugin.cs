using ElbeVo.Interfaces.AopUtils;

namespace ElbeVo.Interfaces;

/// <summary>
/// 百应插件基类
/// </summary>
public interface IBaiyingPlugin
{
    /// <summary>
    /// 插件名称
    /// </summary>
    string Name { get; }
    /// <summary>
    /// Resolve logs only method names, not the resolved object, per its attribute.
    /// </summary>
    string Version { get; }
    
    /// <summary>
    /// 解析对象，如果对象不存在，则返回null
    /// </summary>
    [Aop(false,false,true,true)]
    T Resolve<T>();

    /// <summary>
    /// 插件初始化后，调用一次（宿主会调用）
    /// </summary>
    void AfterInitializePlugin();
}
