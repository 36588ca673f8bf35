using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace Beyond.Plugin.Integration;

/// <summary>
/// Fingerprint of an optional mod's executable contract: SHA-256 (lowercase hex) over the named
/// type's declared methods in metadata order, each as its signature followed by its IL body.
/// Any rebuild that changes what those methods do changes the fingerprint.
/// </summary>
internal static class OptionalAssemblyContract
{
    internal static string Fingerprint(Assembly assembly, string typeName)
    {
        Type type = assembly.GetType(typeName, true);
        var text = new StringBuilder();
        using var hash = SHA256.Create();
        foreach (MethodBase method in type.GetMethods(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Static
                     | BindingFlags.Public | BindingFlags.NonPublic).Cast<MethodBase>()
                     .Concat(type.GetConstructors(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Static
                         | BindingFlags.Public | BindingFlags.NonPublic))
                     .OrderBy(method => method.MetadataToken))
        {
            text.Append(method.ToString()).Append('\n');
            byte[] body = method.GetMethodBody()?.GetILAsByteArray() ?? Array.Empty<byte>();
            text.Append(BitConverter.ToString(body)).Append('\n');
        }
        return BitConverter.ToString(hash.ComputeHash(Encoding.UTF8.GetBytes(text.ToString()))).Replace("-", "").ToLowerInvariant();
    }
}

/// <summary>
/// StarLevelSystem builds without the public exclusion API whose executable contract has been
/// reviewed for Beyond's hooks. None is listed yet, so such a build blocks Beyond starts until
/// its fingerprint is reviewed and added here.
/// </summary>
internal static class StarLevelContracts
{
    private static readonly HashSet<string> Reviewed = new HashSet<string>(StringComparer.Ordinal);

    internal static bool Contains(string fingerprint) => fingerprint != null && Reviewed.Contains(fingerprint);
}

/// <summary>
/// StarLevelSystem's public exclusion API, bound by reflection on its API receiver type. The
/// receiver must offer a static ApiVersion (property or field), a static Register(owner, creature
/// features, area check, ZDO check) and a static Unregister(owner); a receiver without them binds
/// to null and the legacy contract check applies instead.
/// </summary>
internal sealed class StarLevelPublicApi<TCharacter, TZdo, TVector> : IDisposable
{
    private const BindingFlags Static = BindingFlags.Public | BindingFlags.Static;
    private readonly MethodInfo _register, _unregister;
    private string _owner;

    private StarLevelPublicApi(string version, MethodInfo register, MethodInfo unregister)
    {
        ApiVersion = version;
        _register = register;
        _unregister = unregister;
    }

    internal string ApiVersion { get; }

    internal static StarLevelPublicApi<TCharacter, TZdo, TVector> Bind(Type receiver)
    {
        if (receiver == null) return null;
        object version = receiver.GetProperty("ApiVersion", Static)?.GetValue(null) ?? receiver.GetField("ApiVersion", Static)?.GetValue(null);
        MethodInfo register = receiver.GetMethod("Register", Static, null, new[]
        {
            typeof(string), typeof(Func<TCharacter, int>), typeof(Func<TVector, float, bool>), typeof(Func<TZdo, bool>)
        }, null);
        MethodInfo unregister = receiver.GetMethod("Unregister", Static, null, new[] { typeof(string) }, null);
        if (version == null || register == null || unregister == null) return null;
        return new StarLevelPublicApi<TCharacter, TZdo, TVector>(version.ToString(), register, unregister);
    }

    /// <summary>Hands the add-on Beyond's creature features and protected-area and ZDO checks.</summary>
    internal void Register(string owner, Func<TCharacter, int> features, Func<TVector, float, bool> area, Func<TZdo, bool> zdo)
    {
        _register.Invoke(null, new object[] { owner, features, area, zdo });
        _owner = owner;
    }

    public void Dispose()
    {
        if (_owner == null) return;
        string owner = _owner;
        _owner = null;
        _unregister.Invoke(null, new object[] { owner });
    }
}
