/*
 * Decides between local and server authority: local only when no remote connection is required and
 * no saved fence exists; an account record fences when its JSON has an integer "schema" of at
 * least 4.
 */
using System;

namespace Beyond.Plugin.Integration;

internal static class ServerCharactersAccountFence
{
    internal static bool UsesLocalAuthority(bool remoteRequired, bool savedServerAuthority)
    {
        return !remoteRequired && !savedServerAuthority;
    }

    internal static bool RequiresAuthority(string account, bool nativeMarker)
    {
        if (nativeMarker) return true;
        if (account is null || account.Length > 16 * 1024) return false;
        try
        {
            var root = Newtonsoft.Json.Linq.JObject.Parse(account);
            // {"schema":4} fences; {"schema":3}, {"schema":"4"}, text over 16 KiB or malformed
            // JSON do not.
            return root["schema"]?.Type == Newtonsoft.Json.Linq.JTokenType.Integer && (long)root["schema"]! >= 4;
        }
        catch (Exception error) when (error is Newtonsoft.Json.JsonException or OverflowException or ArgumentException)
        {
            return false;
        }
    }
}
