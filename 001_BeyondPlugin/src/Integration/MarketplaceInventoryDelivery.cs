/*
 * Inserts a whole item stack into a chosen empty cell of the local player's inventory by calling
 * Inventory's private five-argument AddItem overload through a delegate. Before binding, Bind
 * checks the Inventory module's version id against a fixed set. For modules other than the
 * historical one it also hashes the assembly file, and it then requires the method's IL body
 * length and SHA-256 digest to match MarketplaceInventoryInsertionIdentity. Any mismatch throws
 * InvalidOperationException: Ready turns that into false, while AddWholeStack lets it propagate.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using Beyond.Core;
using Valheiman.Api;

namespace Beyond.Plugin.Integration
{
    internal static class MarketplaceInventoryDelivery
    {
        /// <summary>
        /// Last assembly whose file passed the image check, so RequireCurrentImage reads and hashes
        /// that file only once.
        /// </summary>
        private static Assembly _verifiedCurrentAssembly;
        /// <summary>
        /// Last assembly that failed the image check; later calls for it throw at once without
        /// reopening the file.
        /// </summary>
        private static Assembly _failedCurrentAssembly;

        /// <summary>
        /// Open-instance delegate whose first argument is the Inventory the private method runs on,
        /// followed by the item, count, x, y and a flag; it stays null until a Bind call succeeds.
        /// </summary>
        private static Func<Inventory, ItemDrop.ItemData, int, int, int, bool, bool> _insert;

        internal static bool Ready
        {
            get
            {
                try
                {
                    // A failed Bind leaves _insert null, so each later read of Ready tries binding
                    // again; only image failures are short-circuited through
                    // _failedCurrentAssembly.
                    _insert ??= Bind();
                    return true;
                }
                catch
                {
                    return false;
                }
            }
        }

        internal static bool AddWholeStack(Inventory inventory, ItemDrop.ItemData item, Vector2i cell)
        {
            Player player = Player.m_localPlayer;
            // Accepts only a stack of 1 up to the item's max stack size that is not equipped,
            // aimed at an empty, in-bounds cell of the local player's own inventory. The cell's
            // row must be below Equipment.BackpackRows, and Equipment.IsCellPosition must not
            // claim it. For example, with BackpackRows 3, cell (2,3) is refused even on a grid
            // four rows high.
            if (player == null
                || !ReferenceEquals(inventory, player.GetInventory())
                || item == null
                || item.m_stack < 1
                || item.m_shared == null
                || item.m_stack > item.m_shared.m_maxStackSize
                || item.m_equipped
                || !MarketplaceItems.TransferContextReady
                || cell.x < 0
                || cell.x >= inventory.GetWidth()
                || cell.y < 0
                || cell.y >= inventory.GetHeight()
                || cell.y >= Equipment.BackpackRows(player)
                || Equipment.IsCellPosition(player, cell)
                || inventory.GetItemAt(cell.x, cell.y) != null
            )
            {
                return false;
            }
            // Binding here is not wrapped in a try, so a Bind failure reaches the caller as
            // InvalidOperationException rather than false; the full stack count is passed as the
            // amount.
            return (_insert ??= Bind())(inventory, item,
                item.m_stack, cell.x, cell.y, false);
        }

        private static Func<Inventory, ItemDrop.ItemData, int, int, int,
            bool, bool> Bind()
        {
            System.Type type = typeof(Inventory);
            Guid module = type.Module.ModuleVersionId;
            if (!MarketplaceInventoryInsertionIdentity.KnownModule(module))
                throw Unsupported();
            // The historical module skips the file-image check and relies on the IL body check
            // alone.
            if (module != MarketplaceInventoryInsertionIdentity.HistoricalModule)
                RequireCurrentImage(type.Assembly);
            // DeclaredOnly with NonPublic limits the search to an overload declared on Inventory
            // itself, matched by exact parameter types.
            MethodInfo method = type.GetMethod("AddItem",
                BindingFlags.DeclaredOnly | BindingFlags.Instance
                | BindingFlags.NonPublic, null,
                new[]
                {
                    typeof(ItemDrop.ItemData), typeof(int), typeof(int),
                    typeof(int), typeof(bool)
                }, null);
            if (method == null || method.IsStatic || !method.IsPrivate
                || method.ContainsGenericParameters
                || method.ReturnType != typeof(bool))
                throw Unsupported();
            // GetMethodBody gives null for a method without an IL body, which counts as
            // unsupported.
            byte[] il = method.GetMethodBody()?.GetILAsByteArray();
            if (il == null)
                throw Unsupported();
            byte[] bytes = il;
            if (bytes.Length != MarketplaceInventoryInsertionIdentity.BodyBytes)
                throw Unsupported();
            using SHA256 sha = SHA256.Create();
            // BitConverter yields uppercase pairs joined by dashes; stripping them and lowercasing
            // gives the form the stored digests use, so bytes AB 01 become "AB-01" and then
            // "ab01".
            string digest = BitConverter.ToString(sha.ComputeHash(bytes))
                .Replace("-", "").ToLowerInvariant();
            if (!MarketplaceInventoryInsertionIdentity.MatchesBody(
                module, digest, bytes.Length))
                throw Unsupported();
            return (Func<Inventory, ItemDrop.ItemData, int, int, int, bool, bool>)
                method.CreateDelegate(typeof(
                    Func<Inventory, ItemDrop.ItemData, int, int, int, bool, bool>));
        }

        /// <summary>
        /// Its catch also captures the Unsupported exceptions thrown inside and any I/O error, so
        /// every failure path marks the assembly as failed before rethrowing.
        /// </summary>
        private static void RequireCurrentImage(Assembly assembly)
        {
            if (ReferenceEquals(_failedCurrentAssembly, assembly))
                throw Unsupported();
            if (ReferenceEquals(_verifiedCurrentAssembly, assembly))
                return;
            try
            {
                using FileStream stream = new(assembly.Location,
                    FileMode.Open, FileAccess.Read, FileShare.Read);
                if (stream.Length !=
                        MarketplaceInventoryInsertionIdentity.CurrentAssemblyBytes)
                    throw Unsupported();
                using SHA256 sha = SHA256.Create();
                string digest = BitConverter.ToString(sha.ComputeHash(stream))
                    .Replace("-", "").ToLowerInvariant();
                // The manifest module's version id and the file digest are looked up as a pair,
                // and the stream length must also match.
                if (!MarketplaceInventoryInsertionIdentity.MatchesCurrentImage(
                        assembly.ManifestModule.ModuleVersionId,
                        digest, stream.Length))
                    throw Unsupported();
                _verifiedCurrentAssembly = assembly;
            }
            catch
            {
                _failedCurrentAssembly = assembly;
                throw Unsupported();
            }
        }

        /// <summary>
        /// Every failure path builds an exception with the same message, so callers cannot tell
        /// which check failed.
        /// </summary>
        private static InvalidOperationException Unsupported()
        {
            return new InvalidOperationException(
                "Marketplace inventory insertion requires a fresh native " +
                "compatibility review.");
        }
    }

    internal static class MarketplaceInventoryInsertionIdentity
    {
        internal static readonly Guid HistoricalModule =
            new("7ac23c58-e834-4776-b9c1-ae8a703440f1");
        internal static readonly Guid CurrentModule =
            new("a2f76046-af62-4aea-931a-bc5736631f5e");
        internal static readonly Guid UpdatedModule =
            new("0b95eb42-8fc0-4903-9058-dad694621afb");
        internal static readonly Guid Native1032Module =
            new("b3cf4adf-0876-4019-8324-77f50fd4f5af");
        internal const int BodyBytes = 312;
        internal const int CurrentAssemblyBytes = 2538496;
        internal const string HistoricalBody =
            "cdca553cba73df6907fe296d46621508cc981eee95fcbff4717b821f7cb4d2af";
        internal const string CurrentBody =
            "348976b778bf398179817bdf5f61827394deae9be33ce480ce81c45326358a3a";
        internal const string UpdatedBody =
            "67d54e3d21165872ab476ebc5b6cc33525d7848c2fc4fbe948411e36c54195f9";
        internal const string Native1032Body = UpdatedBody;
        internal const string CurrentAssemblyHash =
            "9b7eeda2705790b33bb66dd0f092d65eb24f73333b061648a186bd687f534ca4";

        /// <summary>
        /// Checked before any reflection, so an unknown module version id fails immediately.
        /// </summary>
        internal static bool KnownModule(Guid module)
        {
            return module == HistoricalModule || module == CurrentModule ||
                   module == UpdatedModule || module == Native1032Module;
        }

        internal static bool MatchesBody(Guid module, string digest, int bytes)
        {
            // The byte count is checked first, then the nested conditional picks one expected
            // digest per module, with the Native1032 module accepting the updated body digest; any
            // other module yields false.
            return bytes == BodyBytes && (module == HistoricalModule
                ? digest == HistoricalBody
                : module == CurrentModule
                    ? digest == CurrentBody
                    : module == UpdatedModule
                        ? digest == UpdatedBody
                        : module == Native1032Module && digest == UpdatedBody);
        }

        internal static bool MatchesCurrentImage(
            System.Guid module, string digest, long bytes)
        {
            // ToString("N") formats the id as 32 hex digits without hyphens; a null result or a
            // differing size rejects the image.
            MarketplaceCatalogueNativeIdentity identity =
                MarketplaceCatalogueProfiles.CurrentNative(
                    module.ToString("N"), digest);
            return identity != null && bytes == identity.Bytes;
        }
    }
}
