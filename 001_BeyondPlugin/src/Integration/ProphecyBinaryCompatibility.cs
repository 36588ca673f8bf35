/*
 * Maps the SHA-256 hex digest of a packaged binary to a readable game build label.
 */
namespace Beyond.Plugin.Integration;
/// <summary>
/// Matching is exact and case-sensitive on uppercase hex; any other digest yields an empty string.
/// </summary>
internal static class ProphecyBinaryCompatibility
{
    /// <summary>Human-readable game identity for the packaged binary artifacts.</summary>
    internal static string GameBuild(string sha256) => sha256 switch
    {
        "9F959C0396EC4240D47FCBE5D0D062C428CC627244506DB5EA567F9D77B2B769" => "Valheim 1.0.21 Windows client",
        "648F3F8ED7B44C3D3CD612ACD782743D9E03AF7E60B7FE72D5827523E95505FD" => "Valheim 1.0.21 Windows dedicated server",
        "9B7EEDA2705790B33BB66DD0F092D65EB24F73333B061648A186BD687F534CA4" => "Valheim 1.0.30 Windows client",
        "B885C68E7F4865BB398543D4A36246B68B547DED9A0FCB8D1CEFE5F762EA3BA0" => "Valheim 1.0.31 Windows client",
        _ => "",
    };
}
