namespace ElbeVo.Interfaces.Interfaces.ShellInterfaces;

/// <summary>
/// Logging sink that the AOP proxy resolves through IPluginDataContext.Instance.
/// </summary>
public interface ILoggerService
{
    /// <summary>
    /// 设置日志类型
    /// </summary>
    void Setup(string name);
    
    /// <summary>
    /// 通知类型日志
    /// </summary>
    void Info(string message);
    
    /// <summary>
    /// 错误类型的日志
    /// </summary>
    void  Error(string message);
    
    /// <summary>
    /// 警告类型的日志
    /// </summary>
    void Warn(string message);
    
    /// <summary>
    /// debug 类型日志
    /// </summary>
    void Debug(string message);
    
    /// <summary>
    /// 追踪日志
    /// </summary>
    void Trace(string message);
}
