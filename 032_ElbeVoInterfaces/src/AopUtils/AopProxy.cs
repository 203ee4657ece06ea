/*
 * Wraps an object behind its interface T so that calls through the interface are logged and then
 * forwarded to that object. Create builds the proxy and stores the target and its runtime type.
 * Invoke looks for a public method on that type with the same name and parameter types, and reads
 * its Aop attribute. It then checks the class's attribute, and reads the interface method's
 * attribute only when the class has no such method. The attribute decides whether arguments and
 * results are serialized into Info logs or only the method name is written. Exceptions from the
 * target are logged and swallowed, and a default value is returned in their place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using ElbeVo.Interfaces.Interfaces.ShellInterfaces;

namespace ElbeVo.Interfaces.AopUtils;

public class AopProxy<T> : DispatchProxy
{
    /// <summary>
    /// These exact types are written with ToString; any other type, such as bool, goes to the JSON
    /// serializer.
    /// </summary>
    private static readonly List<Type> baseType =
    [
        typeof(string), typeof(int), typeof(long), typeof(double), typeof(float)
    ];

    private T _target;

    private ILoggerService _log;

    /// <summary>
    /// Resolved lazily from the shared plugin context, so a proxy can exist before the logger is
    /// registered; a null result is retried on the next access.
    /// </summary>
    private ILoggerService Log
    {
        get
        {
            if (_log == null)
            {
                _log = IPluginDataContext.Instance.Resolve<ILoggerService>();
            }

            return _log;
        }
    }

    private Type _targetType;

    /// <summary>
    /// This overload must be used, because SetTarget is what fills _target and _targetType.
    /// </summary>
    public static T Create(T target)
    {
        var proxy = Create<T, AopProxy<T>>();
        (proxy as AopProxy<T>).SetTarget(target);
        return (T)proxy;
    }

    private void SetTarget(T target)
    {
        _target = target;
        _targetType = target.GetType();
    }

    /// <summary>
    /// Puts a space before each item, e.g. args {5, null} gives " 5 null".
    /// </summary>
    private string GenericLogStr(object[] args)
    {
        var res = "";
        foreach (var arg in args)
        {
            if (arg == null)
            {
                res += " null";
                continue;
            }

            var type = arg.GetType();
            if (baseType.Contains(type))
            {
                res += $" {arg}";
            }
            else
            {
                try
                {
                    // IgnoreCycles stops self-referencing objects from failing; any other
                    // serializer exception falls back to ToString.
                    var option = new JsonSerializerOptions() {ReferenceHandler = ReferenceHandler.IgnoreCycles};
                    res += $" " + JsonSerializer.Serialize(arg, option);
                }
                catch (Exception e)
                {
                    res += $" {arg}";
                }
            }
        }

        return res;
    }

    protected override object Invoke(MethodInfo targetMethod, object[] args)
    {
        AopAttribute attribute = null;
        try
        {
            var method = _targetType.GetMethod(targetMethod.Name, BindingFlags.Public | BindingFlags.Instance, null,
                CallingConventions.Any,
                targetMethod.GetParameters().Select(p => p.ParameterType).ToArray(), null);
            if (method == null)
            {
                attribute = targetMethod.GetCustomAttribute<AopAttribute>();
            }
            else
            {
                attribute = method.GetCustomAttribute<AopAttribute>();
            }
            if (attribute == null && method != null)
            {
                // Falls back to an attribute on the implementing class itself.
                attribute = method.ReflectedType.GetCustomAttribute<AopAttribute>();
            }

            if (attribute != null)
            {
                if (attribute.RequestLogger)
                {
                    var msg = $"Before invoking {targetMethod.Name}";
                    if (args.Length > 0)
                    {
                        msg += $"\nargs:{GenericLogStr(args)}";
                    }

                    Log?.Info(msg);
                }
                else if (attribute.RequestMethodNameLogger)
                {
                    var msg = $"Before invoking {targetMethod.Name}";
                    Log?.Info(msg);
                }
            }
        }
        catch (Exception e)
        {
            // Failures in attribute lookup or logging are logged but do not stop the call.
            Log?.Error($"Aop proxy invoke method  error,ex:{e}");
        }

        try
        {
            // Reflection wraps the target's exceptions in TargetInvocationException, which is
            // handled below.
            var result = targetMethod!.Invoke(_target, args);
            if (attribute != null)
            {
                if (attribute.ResponseLogger)
                {
                    var msg = $"After invoking {targetMethod.Name}";
                    if (result != null)
                    {
                        msg += $"\nres:{GenericLogStr(new[] { result })}";
                    }

                    Log?.Info(msg);
                }
                else if (attribute.ResponseNameLogger)
                {
                    var msg = $"After invoking {targetMethod.Name}";
                    Log?.Info(msg);
                }
            }

            return result;
        }
        catch (Exception ex)
        {
            // The inner exception holds the target's own message; this is logged at Info level.
            var msg = $"Invoking Exception in {targetMethod.Name}: " + (ex.InnerException ?? ex).Message;
            Log?.Info(msg);
            // Value-type returns get their default (0 for int, false for bool), while void and
            // reference types, including Task, get null.
            return targetMethod.ReturnType.IsValueType && targetMethod.ReturnType != typeof(void)
                ? Activator.CreateInstance(targetMethod.ReturnType) : null;
        }
    }
}
