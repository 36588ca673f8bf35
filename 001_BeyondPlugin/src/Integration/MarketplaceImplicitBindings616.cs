using System;
using System.Globalization;
using System.Linq;
using Subject = PassiveTree.Subject;
using TreeStat = PassiveTree.Stat;

namespace Beyond.Plugin.Integration;

/// <summary>
/// The type identities a PoV 6.0.16 implicit delegate may name in a typed marketplace catalogue:
/// types of the pinned PoV module ("module:typedef token"), and the two enum arrays captured by
/// value (TreeStat[] and Subject[]) with their JSON integer payloads.
/// </summary>
internal static class MarketplaceImplicitBindings616
{
    internal const string Module = "1bfce03db55c4ffbab6d81261eefeaa7";
    private const string StatArray = "enum-array:" + Module + ":020002cb";
    private const string SubjectArray = "enum-array:" + Module + ":020002d9";

    internal static bool ArrayType(string type) => type == StatArray || type == SubjectArray;

    /// <summary>
    /// A type of the pinned module: the module id, a colon and an eight-digit TypeDef token
    /// (table 0x02), all lowercase hex.
    /// </summary>
    internal static bool Identity(string type)
    {
        if (type == null || type.Length != Module.Length + 9 || !type.StartsWith(Module + ":02", StringComparison.Ordinal))
            return false;
        return type.Skip(Module.Length + 1).All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f');
    }

    /// <summary>
    /// The payload is exactly what the capture writes: "[n,n,...]" with at most 32 invariant
    /// integers, each a defined member of the array's enum.
    /// </summary>
    internal static bool ArrayValue(string identity, string payload)
    {
        if (!ArrayType(identity) || payload == null || payload.Length < 2 || payload[0] != '[' || payload[payload.Length - 1] != ']')
            return false;
        Type element = identity == StatArray ? typeof(TreeStat) : typeof(Subject);
        string body = payload.Substring(1, payload.Length - 2);
        if (body.Length == 0) return true;
        string[] parts = body.Split(',');
        if (parts.Length > 32) return false;
        foreach (string part in parts)
        {
            if (!int.TryParse(part, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out int value)
                || value.ToString(CultureInfo.InvariantCulture) != part
                || !Enum.IsDefined(element, Enum.ToObject(element, value)))
                return false;
        }
        return true;
    }
}
