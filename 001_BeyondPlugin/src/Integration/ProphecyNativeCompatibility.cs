using System;
using System.Reflection;

namespace Beyond.Plugin.Integration;

/// <summary>
/// Checked lookup of the native game methods the prophecy XP bridge patches: the method must be
/// declared by the given type, in the given game assembly, with exactly the given parameters and
/// no generic parameters; otherwise the bridge stays disabled.
/// </summary>
internal static class ProphecyNativeCompatibility
{
    internal static MethodInfo Require(Type owner, Assembly assembly, string name, params Type[] parameters)
    {
        if (owner == null || owner.Assembly != assembly)
            throw new InvalidOperationException("Unsupported native prophecy hook owner " + owner?.FullName + ".");
        MethodInfo method = owner.GetMethod(name, BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Static
            | BindingFlags.Public | BindingFlags.NonPublic, null, parameters, null);
        if (method == null || method.IsAbstract || method.ContainsGenericParameters)
            throw new MissingMethodException(owner.FullName, name);
        return method;
    }
}
