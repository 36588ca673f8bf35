namespace Beyond.Core;

using System;

/// <summary>
/// Which references from a listed item to objects outside it may be recorded as dependencies the
/// buyer resolves locally: only objects that are the very instance registered under their own name
/// in a native registry (item, scene prefab or status effect). A donor-owned object has no local
/// counterpart on the buyer's side, so it is refused.
/// </summary>
public static class MarketplaceResidentReferencePolicy
{
    public const string Id = "pov616-resident-dependencies-v1";
    public const string BuyerLocalScope = "buyer_local_dependency";
    public const int MaximumTextLength = 256;

    public static bool Valid(string policy, string scope, string kind, string type, string module,
        string name, string binding, string bindingKey)
    {
        if (policy != Id || scope != BuyerLocalScope || !Text(type) || !Text(name) || !Module(module)) return false;
        // The binding must fit the kind, and its key must be the object's own name.
        return binding switch
        {
            "objectdb-item" or "znetscene-prefab" => kind is "prefab" or "item-component" or "component" && bindingKey == name,
            "objectdb-status" => kind == "status-effect" && bindingKey == name,
            _ => false
        };
    }

    private static bool Text(string value) => !string.IsNullOrEmpty(value) && value.Length <= MaximumTextLength;

    /// <summary>A module version id written as 32 lower-case hex digits.</summary>
    private static bool Module(string value)
    {
        if (value == null || value.Length != 32) return false;
        foreach (char c in value) if (!(c >= '0' && c <= '9' || c >= 'a' && c <= 'f')) return false;
        return true;
    }
}
