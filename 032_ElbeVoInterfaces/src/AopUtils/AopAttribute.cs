/*
 * Declares four logging switches, all true by default, that the dispatch proxy reads for an
 * intercepted call, falling back to the implementing class's attribute.
 */
using System;

namespace ElbeVo.Interfaces.AopUtils;

/// <summary>
/// Aop广播
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method | AttributeTargets.Interface)]
public class AopAttribute : Attribute
{
    public bool RequestLogger { get; private set; } = true;
    public bool ResponseLogger { get; private set; } = true;

    public AopAttribute(bool requestLogger=true,bool responseLogger=true,bool requestMethodNameLogger=true,bool responseNameLogger=true)
    {
            this.RequestLogger = requestLogger;
            this.ResponseLogger = responseLogger;
            this.RequestMethodNameLogger = requestMethodNameLogger;
            this.ResponseNameLogger = responseNameLogger;
    }

    /// <summary>
    /// Consulted only when RequestLogger is false, and then it logs the method name without
    /// arguments.
    /// </summary>
    public bool RequestMethodNameLogger { get; private set; }

    public bool ResponseNameLogger { get; private set; }
}
