/*
 * Plugin call results: a status code with typed data, plus an intercept flag that defaults to
 * false.
 */
namespace ElbeVo.Interfaces.Models;



/// <summary>
/// 插件返回结果
/// </summary>
public class PluginResult<T>
{
    public StatusCode Status {get;set;}
    public T Data {get;set;}
}

public class InterceptResult<T> : PluginResult<T>
{
    public bool IsIntercept { get; set; } = false;
}

/// <summary>
/// 插件状态返回码
/// </summary>
public enum StatusCode
{
    Success,
    Failed,
    Exception
}
