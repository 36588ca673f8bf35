using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Beyond.Plugin.Integration
{
    // Helpers of ContinueExistingFirstBinding (Pov6IslandTransactions.Hallvard.cs): a partial first
    // binding moves each healthy service to a fresh independent native address (user, ID 0).
    internal static partial class Pov6IslandTransactions
    {
        /// <summary>
        /// Draws a fresh nonzero native user for an independent identity. It must differ from the
        /// canonical address and from every live map key; objects the caller reserves (the other
        /// services and anything already carrying the canonical identity) must not carry it as a
        /// native user or as a logical identity tag either.
        /// </summary>
        private static long UnusedActorIdentity(bool completeCensus, long user, uint id, Func<ZDO, bool> reserved)
        {
            // Only a complete census can show that a fresh address is unused.
            if (!completeCensus)
                throw new InvalidDataException(
                    "A fresh independent island identity needs a complete world census; originals retained.");
            IDictionary<ZDOID, ZDO> objects = ZDOMan.instance.m_objectsByID;
            while (true)
            {
                long candidate = BitConverter.ToInt64(Guid.NewGuid().ToByteArray(), 0);
                if (candidate == 0L || candidate == user || objects.Keys.Any(key => key.UserID == candidate)) continue;
                if (objects.Values.Any(other => other != null && reserved(other) &&
                        (other.m_uid.UserID == candidate ||
                         other.GetLong("mellarel.beyond.pov6.island.identity.user", 0L) == candidate)))
                    continue;
                return candidate;
            }
        }

        /// <summary>
        /// After a rekey the actor must be reachable under exactly the new address and no longer
        /// under its native uid.
        /// </summary>
        private static void VerifyIndependentZdoMaps(string step, ZDO actor, long user, uint id)
        {
            IDictionary<ZDOID, ZDO> objects = ZDOMan.instance.m_objectsByID;
            if (!objects.TryGetValue(new ZDOID(user, id), out ZDO mapped) || !ReferenceEquals(mapped, actor) ||
                objects.TryGetValue(actor.m_uid, out ZDO old) && ReferenceEquals(old, actor) ||
                objects.Count(pair => ReferenceEquals(pair.Value, actor)) != 1)
                throw new InvalidDataException(step + " is not the single live address of its island actor.");
        }
    }
}
