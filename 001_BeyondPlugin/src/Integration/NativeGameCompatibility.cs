/*
 * Lists the exact game builds and module ids that are accepted, checked by file hash or by module
 * id. The hash checks use ordinal string equality, so a hash must match these uppercase constants
 * character for character.
 */
using System;

namespace Beyond.Plugin.Integration;

/// <summary>Exact upstream artifacts that Beyond intentionally accepts.</summary>
internal static class NativeGameCompatibility
{
    internal const string Client1031Hash =
        "B885C68E7F4865BB398543D4A36246B68B547DED9A0FCB8D1CEFE5F762EA3BA0";
    internal const string Client1030Hash =
        "9B7EEDA2705790B33BB66DD0F092D65EB24F73333B061648A186BD687F534CA4";
    internal const string Client1021Hash =
        "9F959C0396EC4240D47FCBE5D0D062C428CC627244506DB5EA567F9D77B2B769";
    internal const string Server1021Hash =
        "648F3F8ED7B44C3D3CD612ACD782743D9E03AF7E60B7FE72D5827523E95505FD";
    private static readonly Guid Client1030Module = new("a2f76046-af62-4aea-931a-bc5736631f5e");
    private static readonly Guid Client1031Module = new("0b95eb42-8fc0-4903-9058-dad694621afb");
    private static readonly Guid Client1021Module = new("7ac23c58-e834-4776-b9c1-ae8a703440f1");
    private static readonly Guid Pov602Module = new("1813bdf5-e36d-4def-b52f-fa76472eb6c3");
    private static readonly Guid Pov615Module = new("59b26fd6-e80e-4208-bfa1-577a31ae94f8");
    private static readonly Guid Pov616Module = new("1bfce03d-b55c-4ffb-ab6d-81261eefeaa7");

    /// <summary>
    /// True only for the three client module ids; Guid equality compares values.
    /// </summary>
    internal static bool ClientModule(Guid module) =>
        module == Client1021Module || module == Client1030Module || module == Client1031Module;

    /// <summary>
    /// Matches only the three client hashes; the server hash is added only by Resistance.
    /// </summary>
    internal static bool BurnClient(string hash) =>
        hash == Client1021Hash || hash == Client1030Hash || hash == Client1031Hash;

    /// <summary>
    /// Game builds whose resistance code was inspected for the Odin resistance hooks: the
    /// inspected clients and the 0.210.21 dedicated server.
    /// </summary>
    internal static bool Resistance(string hash) => BurnClient(hash) || hash == Server1021Hash;

    /// <summary>
    /// A separate set of three module ids, checked independently of the client ones.
    /// </summary>
    internal static bool MinimapPostfixModule(Guid module) =>
        module == Pov602Module || module == Pov615Module || module == Pov616Module;
}
