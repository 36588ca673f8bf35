using System;
using Beyond.Core;
using Jotunn.Configs;
using UnityEngine;

namespace Beyond.Plugin.Integration;

internal static class PrivateAnvilAccessPolicy {
  // No legacy grant may be minted when neither PoV grid is known, or when the
  // durable quarantine has already satisfied its bounded native-grid proof.
  internal static bool MissingLegacyAccessNeeded(bool hasBirth, bool quarantined,
    bool nativePresent) => hasBirth || (quarantined && !nativePresent);

  // The committed 32-character nonce remains private; only these bounded
  // fragments are embedded in synchronised search policy.
  internal static bool Identity(string nonce, out long user, out uint id) {
    user = 0;
    id = 0;
    if (!Guid.TryParseExact(nonce, "N", out Guid value) || value == Guid.Empty) return false;
    byte[] raw = value.ToByteArray();
    ulong low = 0;
    for (int i = 0; i < 8; i++) low |= ((ulong)raw[i]) << (8 * i);
    user = (long)low;
    for (int i = 0; i < 4; i++) id |= ((uint)raw[i + 8]) << (8 * i);
    return user != 0 && id != 0;
  }

  /// <summary>
  /// A zero in a stored field means that part is unknown and matches anything. The expected values
  /// must be non-zero, and only schemas 0 and 1 are accepted.
  /// </summary>
  internal static bool PartialAddress(int schema, long world, long user, long id, long expectedWorld,
      long expectedUser, uint expectedId) => expectedWorld != 0 && expectedUser != 0 && expectedId != 0
      && schema is >= 0 and <= 1 && (world == 0 || world == expectedWorld)
      && (user == 0 || user == expectedUser) && (id == 0 || id == (long)expectedId);

  // The item parent forms the same proof boundary: world fails closed, while a
  // native parent alone never claims a private Beyond store or slot lease.
  internal static bool PartialParent(long user, long id, long expectedUser, uint expectedId)
    => expectedUser != 0 && expectedId != 0 && (user == 0 || user == expectedUser)
      && (id == 0 || id == (long)expectedId);

  internal static bool PropertyFree(byte[] items, string stringItems, string book, string slots,
    bool cache, int inUse, long recoverBy, long recoverUntil) => (items == null || items.Length == 0)
    && stringItems.Length == 0 && book.Length == 0 && slots.Length == 0
    && !cache && inUse == 0 && recoverBy == 0 && recoverUntil == 0;

  /// <summary>
  /// Refuses on any out-of-range count or any identity conflict. Without a nonce, any saved,
  /// published or linked state also refuses. An existing candidate resumes, and a new grant is
  /// created only when nothing has been published or linked.
  /// </summary>
  internal static PrivateAnvilAccessBirth Birth(bool complete, int candidates, string nonce,
      long savedUser, long savedId, int published, bool linked) {
    if (!complete) return PrivateAnvilAccessBirth.Wait;
    if (candidates < 0 || candidates > 1 || published is < 0 or > 1
      || (nonce.Length != 0 && (!Identity(nonce, out long user, out uint id)
      || (savedUser != 0 && savedUser != user) || (savedId != 0 && savedId != id)))
      || (nonce.Length == 0 && (candidates != 0 || savedUser != 0 || savedId != 0 || published != 0 || linked)))
      return PrivateAnvilAccessBirth.Refuse;
    if (candidates > 0) return PrivateAnvilAccessBirth.Resume;
    return published == 0 && !linked ? PrivateAnvilAccessBirth.Create : PrivateAnvilAccessBirth.Refuse;
  }
}
