/*
 * Inserts a whole item stack into the local player's own inventory at one empty cell by calling a
 * private AddItem overload of Inventory through a cached delegate. Bind finds that overload by
 * reflection. It returns a delegate only after the Inventory module id, the method's IL length and
 * its SHA-256 digest all match MarketplaceInventoryInsertionIdentity. For a non-historical module,
 * the assembly file is hashed first. Ready and AddWholeStack share the cached _insert, so binding
 * is retried until it succeeds once.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using Valheiman.Api;
using static ItemDrop;

namespace Beyond.Plugin.Integration
{
    internal static class MarketplaceInventoryDelivery
    {
        /// <summary>
        /// Assembly whose file already passed the image check, so later binds skip hashing it
        /// again.
        /// </summary>
        private static Assembly _verifiedCurrentAssembly;
        /// <summary>
        /// Assembly whose file check failed; later binds against it throw at once without reading
        /// the file.
        /// </summary>
        private static Assembly _failedCurrentAssembly;
        /// <summary>
        /// Open instance delegate over Inventory.AddItem: its Inventory argument becomes the call
        /// target. Stays null until a bind succeeds.
        /// </summary>
        private static Func<Inventory, ItemData, int, int, int, bool, bool> _insert;

        internal static bool Ready
        {
            get
            {
                // A failed bind leaves _insert null, so each read of Ready retries Bind and
                // returns false while Bind keeps throwing.
                try { _insert ??= Bind(); return true; }
                catch { return false; }
            }
        }

        internal static bool AddWholeStack(
            Inventory inventory, ItemData item, Vector2i cell)
        {
            Player local = Player.m_localPlayer;
            // Returns false for empty, oversized or equipped stacks and for cells outside the
            // grid, at or below the backpack row limit, or at positions Equipment reports. In an
            // 8-wide grid, cell (8,0) fails x >= width. The cell must also be empty, so the stack
            // lands in one slot.
            if (local == null || inventory != local.GetInventory() ||
                item == null || item.m_stack < 1 || item.m_shared == null ||
                item.m_stack > item.m_shared.m_maxStackSize || item.m_equipped ||
                !MarketplaceItems.TransferContextReady || cell.x < 0 ||
                cell.x >= inventory.GetWidth() || cell.y < 0 ||
                cell.y >= inventory.GetHeight() ||
                cell.y >= Equipment.BackpackRows(local) ||
                Equipment.IsCellPosition(local, cell) ||
                inventory.GetItemAt(cell.x, cell.y) != null)
                return false;
            // Unlike Ready, a bind failure here reaches the caller as InvalidOperationException
            // instead of false.
            _insert ??= Bind();
            // The amount passed is the item's full m_stack, together with the checked cell
            // coordinates.
            return _insert(inventory, item, item.m_stack, cell.x, cell.y, false);
        }

        private static Func<Inventory, ItemData, int, int, int, bool, bool> Bind()
        {
            Type type = typeof(Inventory);
            Guid module = type.Module.ModuleVersionId;
            if (!MarketplaceInventoryInsertionIdentity.KnownModule(module))
                throw Unsupported();
            // Only the historical module skips hashing the assembly file.
            if (module != MarketplaceInventoryInsertionIdentity.HistoricalModule)
                RequireCurrentImage(type.Assembly);
            MethodInfo method = type.GetMethod("AddItem",
                BindingFlags.Instance | BindingFlags.NonPublic |
                BindingFlags.DeclaredOnly, null,
                new[] {
                    typeof(ItemData), typeof(int), typeof(int),
                    typeof(int), typeof(bool) }, null);
            // The method must be a private, non-generic instance method returning bool, matching
            // the delegate signature.
            if (method == null || method.IsStatic || !method.IsPrivate ||
                method.ContainsGenericParameters ||
                method.ReturnType != typeof(bool)) throw Unsupported();
            // A method without an IL body gives null here and counts as unsupported.
            byte[] body = method.GetMethodBody()?.GetILAsByteArray();
            if (body == null) throw Unsupported();
            // Length check before hashing the body.
            if (body.Length !=
                MarketplaceInventoryInsertionIdentity.BodyBytes)
                throw Unsupported();
            using var hash = SHA256.Create();
            // Formats the digest as 64 lowercase hex characters without dashes, the same form as
            // the identity constants.
            string digest = BitConverter.ToString(hash.ComputeHash(body))
                .Replace("-", "").ToLowerInvariant();
            // The digest must be the one paired with this exact module, not any known body.
            if (!MarketplaceInventoryInsertionIdentity.MatchesBody(
                    module, digest, body.Length))
                throw Unsupported();
            return (Func<Inventory, ItemData, int, int, int, bool, bool>)
                Delegate.CreateDelegate(typeof(
                    Func<Inventory, ItemData, int, int, int, bool, bool>), method);
        }

        private static void RequireCurrentImage(Assembly assembly)
        {
            if (_failedCurrentAssembly == assembly) throw Unsupported();
            if (_verifiedCurrentAssembly == assembly) return;
            try
            {
                // Opens the file at the assembly's Location; a missing or empty path throws, and
                // the catch below records that as a failure.
                using var stream = new FileStream(assembly.Location,
                    FileMode.Open, FileAccess.Read, FileShare.Read);
                // The file length must equal the expected size before the file is hashed.
                if (stream.Length !=
                    MarketplaceInventoryInsertionIdentity.CurrentAssemblyBytes)
                    throw Unsupported();
                using var hash = SHA256.Create();
                string digest = BitConverter.ToString(hash.ComputeHash(stream))
                    .Replace("-", "").ToLowerInvariant();
                // Checks the manifest module id and file digest against the current native
                // profile.
                if (!MarketplaceInventoryInsertionIdentity.MatchesCurrentImage(
                        assembly.ManifestModule.ModuleVersionId, digest,
                        stream.Length))
                    throw Unsupported();
                _verifiedCurrentAssembly = assembly;
            }
            catch
            {
                // Any exception in the try, including the mismatch throws above, marks this
                // assembly failed, and the caller receives a new Unsupported exception.
                _failedCurrentAssembly = assembly;
                throw Unsupported();
            }
        }

        private static InvalidOperationException Unsupported()
        {
            return new InvalidOperationException(
                "Marketplace inventory insertion requires a fresh native compatibility review.");
        }
    }
}
