namespace ElbeVo.Interfaces.Models;

/// <summary>
/// 插件响应实体类
/// </summary>
public class AddinResponseDto
{
    /// <summary>
    /// 错误代码，0表示没有错误
    /// </summary>
    public int ErrorCode { get; set; }
    
    /// <summary>
    /// 插件返回的响应体
    /// </summary>
    public string Payload { get; set; }
    
    /// <summary>
    /// 插件的响应失败时的错误信息
    /// </summary>
    public string ErrorDesc { get; set; }
    
    /// <summary>
    /// 插件返回的数据类型
    /// </summary>
    public ResponseTypeEnum ResponseType { get; set; }
}

/// <summary>
/// 插件返回类型
/// </summary>
public enum ResponseTypeEnum
{
    /// <summary>
    /// 执行的结果 
    /// </summary>
    Result,
    /// <summary>
    /// 插件进度反馈
    /// </summary>
    Progress
}
