/*
 * Derives one reward identity per boss gate of a run, so every Boss at the same gate ordinal
 * shares it. TransactionId passes that identity and a character to ClearRewardPlan.TransactionId.
 */
using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Beyond.Core {
    /// <summary>Boss identity is the boss-gate ordinal, shared by all Bosses in that expedition.</summary>
    public static class RiftBossRewardIdentity {
        public const long FirstBossOrdinal=9;

        public static string For(string run,long bossOrdinal) {
            if(!Guid.TryParseExact(run,"N",out Guid parsed))throw new ArgumentException("Invalid Rift expedition identity.",nameof(run));
            // Ordinals must be 9, 19, 29 and so on, up to a fixed ceiling.
            if(bossOrdinal<FirstBossOrdinal||bossOrdinal>2305843009213693950L||bossOrdinal%10!=9)throw new ArgumentOutOfRangeException(nameof(bossOrdinal));
            // The parsed Guid is reprinted in "N" form, so the letter case of the input run does
            // not change the identity.
            string material="beyond-rift-boss-v1|"+parsed.ToString("N")+"|"+bossOrdinal.ToString(CultureInfo.InvariantCulture);
            using var sha=SHA256.Create();
            byte[] hash=sha.ComputeHash(Encoding.UTF8.GetBytes(material));
            byte[] bytes=new byte[16]; Array.Copy(hash,bytes,bytes.Length); return new Guid(bytes).ToString("N");
        }

        public static string TransactionId(string run,long bossOrdinal,string character) { return ClearRewardPlan.TransactionId(For(run,bossOrdinal),character); }
    }
}
