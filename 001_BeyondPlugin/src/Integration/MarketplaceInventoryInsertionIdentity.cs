/*
 * Stores the module ids, IL body length, body digests and file size that
 * MarketplaceInventoryDelivery checks before it binds the private inventory insert method. Each
 * module id pairs with exactly one body digest, and the whole-image check is looked up through
 * Beyond.Core.MarketplaceCatalogueProfiles.
 */
using System;

namespace Beyond.Plugin.Integration
{
    internal static class MarketplaceInventoryInsertionIdentity
    {
        /// <summary>
        /// IL body length required for all three modules.
        /// </summary>
        internal const int BodyBytes = 312;
        /// <summary>
        /// Expected byte size of the Inventory assembly file, compared in RequireCurrentImage
        /// before hashing.
        /// </summary>
        internal const int CurrentAssemblyBytes = 2538496;
        internal const string HistoricalBody = "cdca553cba73df6907fe296d46621508cc981eee95fcbff4717b821f7cb4d2af";
        internal const string CurrentBody = "348976b778bf398179817bdf5f61827394deae9be33ce480ce81c45326358a3a";
        internal const string UpdatedBody = "67d54e3d21165872ab476ebc5b6cc33525d7848c2fc4fbe948411e36c54195f9";
        internal const string CurrentAssemblyHash = "9b7eeda2705790b33bb66dd0f092d65eb24f73333b061648a186bd687f534ca4";

        internal static readonly Guid HistoricalModule = new Guid("7ac23c58-e834-4776-b9c1-ae8a703440f1");
        internal static readonly Guid CurrentModule = new Guid("a2f76046-af62-4aea-931a-bc5736631f5e");
        internal static readonly Guid UpdatedModule = new Guid("0b95eb42-8fc0-4903-9058-dad694621afb");

        /// <summary>
        /// An unknown module makes Bind throw before any reflection.
        /// </summary>
        internal static bool KnownModule(Guid module) =>
            module == HistoricalModule || module == CurrentModule ||
            module == UpdatedModule;

        /// <summary>
        /// Needs both the shared body length and the digest paired with the given module. For
        /// example, the current module's id with the updated body digest returns false.
        /// </summary>
        internal static bool MatchesBody(Guid module, string digest, int bytes) =>
            bytes == BodyBytes && ((module == HistoricalModule &&
                digest == HistoricalBody) || (module == CurrentModule &&
                digest == CurrentBody) || (module == UpdatedModule &&
                digest == UpdatedBody));

        internal static bool MatchesCurrentImage(
            Guid module, string digest, long bytes)
        {
            // Passes the module id as 32 hex digits without dashes (format N) together with the
            // digest; a null result means no profile matched.
            var identity = Beyond.Core.MarketplaceCatalogueProfiles.CurrentNative(
                module.ToString("N"), digest);
            // The hashed file length must also equal the Bytes value of the returned profile.
            return identity != null && bytes == identity.Bytes;
        }
    }
}
