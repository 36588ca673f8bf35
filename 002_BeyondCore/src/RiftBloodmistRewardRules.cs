/*
 * Gates and sizes the Bloodmist extra-Rare roll for a kill. CanBegin needs a named or elite kill
 * with death proof, credit and proof, and the kill must not be cheated or already attempted. The
 * chance is given in basis points. Identity gives each kill a stable id from the run, encounter,
 * actor, user and serial.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Beyond.Core {
    /// <summary>Pure Bloodmist extra-Rare policy.</summary>
    public static class RiftBloodmistRewardRules {
        public static bool CanBegin(bool named, bool elite, bool activeDeathProof, bool credited, bool hasProof, bool cheated, bool attempted) {
            return (named || elite) && activeDeathProof && credited && hasProof && !cheated && !attempted;
        }

        public static int ExtraRareChanceBasisPoints(bool named, bool elite) {
            // 10000 basis points means a certain extra Rare, and 2500 means one in four. Named
            // wins when both flags are set.
            if (named) return 10000;
            if (elite) return 2500;
            return 0;
        }

        public static string Identity(string run, string encounterHash, int actor, long user, uint serial) {
            if (!Guid.TryParseExact(run, "N", out _)) throw new ArgumentException("Invalid Rift run.", nameof(run));
            if (encounterHash == null || encounterHash.Length != 64 || encounterHash.Any(c => !Uri.IsHexDigit(c))) throw new ArgumentException("Invalid encounter identity.", nameof(encounterHash));
            if (actor < 0 || actor >= 2000 || user == 0 || serial == 0) throw new ArgumentOutOfRangeException(nameof(actor));
            // The "bloodmist-extra" label makes identical inputs hash to a different id than the
            // Balrog and chase policies do.
            string material = $"beyond-rift-bloodmist-extra-v1|{Guid.ParseExact(run,"N"):N}|{encounterHash.ToLowerInvariant()}|{actor.ToString(CultureInfo.InvariantCulture)}|{user.ToString(CultureInfo.InvariantCulture)}|{serial.ToString(CultureInfo.InvariantCulture)}";
            using var hash=SHA256.Create(); byte[] bytes=hash.ComputeHash(Encoding.UTF8.GetBytes(material));
            byte[] guid=new byte[16]; Array.Copy(bytes,guid,16); return new Guid(guid).ToString("N");
        }
    }
}
