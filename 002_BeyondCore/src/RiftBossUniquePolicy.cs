/*
 * Checks Boss chase positions against the walk space of slots 0 to 3. Also derives the repeatable
 * identity for a same-creature chase reward from the run, encounter, actor, user and serial.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Beyond.Core {
    /// <summary>Pure chase-overflow and deterministic same-creature identity policy.</summary>
    public static class RiftBossUniquePolicy {
        public static bool PositionValid(int slot,float x,float y,float z) {
            // The slot range is tested first, so RiftWalkSpace.Contains only ever sees slots 0 to
            // 3.
            return slot>=0&&slot<4&&RiftWalkSpace.Contains(slot,x,y,z);
        }

        public static string Identity(string run,string encounterHash,int actor,long user,uint serial) {
            if(!Guid.TryParseExact(run,"N",out _))throw new ArgumentException("Invalid Rift run.",nameof(run));
            if(encounterHash==null||encounterHash.Length!=64||encounterHash.Any(character=>!Uri.IsHexDigit(character)))throw new ArgumentException("Invalid encounter identity.",nameof(encounterHash));
            if(actor<0||actor>=2000||user==0||serial==0)throw new ArgumentOutOfRangeException(nameof(actor));
            // The "boss-chase" label keeps these ids apart from the Bloodmist and Balrog ids built
            // from the same fields. The run and hash are normalised, so letter case does not
            // matter.
            string material="beyond-rift-boss-chase-v1|"+Guid.ParseExact(run,"N").ToString("N")+"|"+encounterHash.ToLowerInvariant()+"|"+actor.ToString(CultureInfo.InvariantCulture)+"|"+user.ToString(CultureInfo.InvariantCulture)+"|"+serial.ToString(CultureInfo.InvariantCulture);
            using var hash=SHA256.Create(); byte[] bytes=hash.ComputeHash(Encoding.UTF8.GetBytes(material));
            var identity=new byte[16]; Array.Copy(bytes,identity,identity.Length); return new Guid(identity).ToString("N");
        }
    }
}
