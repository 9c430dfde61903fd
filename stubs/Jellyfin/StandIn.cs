// Plain stand-in helper for Jellyfin's large service interfaces: a DispatchProxy that serves the
// members the plugin calls by name from a small target object. A member the target lacks throws
// NotSupportedException naming it, so a new call shows at once.
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace Rosub.Stubs.Jellyfin;

public class StandIn<T> : DispatchProxy
    where T : class
{
    private object _target = null!;

    /// <summary>An instance of interface T whose calls go to the same-named members of target.</summary>
    public static T Over(object target)
    {
        var proxy = Create<T, StandIn<T>>();
        ((StandIn<T>)(object)proxy)._target = target;
        return proxy;
    }

    protected override object? Invoke(MethodInfo? method, object?[]? args)
    {
        var parameters = method!.GetParameters();
        var found = _target.GetType().GetMethods()
            .Where(m => m.Name == method.Name && m.GetParameters().Length == parameters.Length
                && m.IsGenericMethodDefinition == method.IsGenericMethod)
            .OrderByDescending(m => m.GetParameters().Select(p => p.ParameterType)
                .SequenceEqual(parameters.Select(p => p.ParameterType)))
            .FirstOrDefault()
            ?? throw new NotSupportedException($"stand-in {typeof(T).Name}: {method.Name} is not served");
        if (found.IsGenericMethodDefinition)
        {
            found = found.MakeGenericMethod(method.GetGenericArguments());
        }

        try
        {
            return found.Invoke(_target, args);
        }
        catch (TargetInvocationException e) when (e.InnerException is not null)
        {
            ExceptionDispatchInfo.Throw(e.InnerException);
            throw;
        }
    }
}
