/*
 * Holds the per-run records of the trial host. Session ties a dungeon instance to a new support
 * token and identity, reads creature scaling and shop prices once, and picks an enemy encounter
 * from the floor number. PendingPreparation holds a member's trial request under a freshly
 * generated token. PendingCoinOpening then pairs a key-opening record with the peer, lease, slot,
 * gate and origin copied from such a preparation. EntryShrine groups shrine offer and buff state
 * with a revision counter and a failure flag.
 */
using System;
using BepInEx.Bootstrap;
using Beyond.Core;
using Beyond.Plugin.Integration;
using Beyond.Plugin.World;
using Jotunn.Managers;
using Newtonsoft.Json.Linq;
using UnityEngine;
using VZNet = ZNet;
namespace Beyond.Plugin.Runtime {
    internal sealed partial class TrialHost : IDisposable {
        private sealed partial class Session {
            public FloorAttempt Attempt => Instance.Attempt;
            /// <summary>
            /// The "N" format gives 32 hex digits with no hyphens, the same form that is passed
            /// into SupportIdentity in the constructor.
            /// </summary>
            public string Run => Instance.RunId.ToString("N");
            public int Slot => Instance.Slot;
            public int Floor => Attempt.Rules.Floor;
            public Session(DungeonInstance instance, PovAdapter pov, TrialWorld world, BeyondSettings settings){
                Instance = instance;
                SupportToken = Guid.NewGuid().ToString("N");
                SupportIdentity = new(SupportToken, instance.RunId.ToString("N"), instance.Attempt.Rules.Floor, instance.Slot);
                // Scaling is read once here and kept in Power, and the encounter below receives
                // the same value.
                CreaturePower creature = settings.SnapshotScaling(instance.Attempt.Rules.Floor, instance.Attempt.Rules.BalanceRule);
                Power = creature;
                // Floor 0 gets the trial director on arena floor 0. Any other floor below 7,
                // negatives included, gets a boss encounter. From 7 up, FloorRoute.IsStaged picks
                // the scripted encounter or else the hunt, so floor 9 is scripted only if
                // IsStaged(9) is true.
                Enemies = instance.Attempt.Rules.Floor == 0 ? new TrialEnemyDirector(pov, world.ArenaAt(instance.Slot, 0), creature) :
                    instance.Attempt.Rules.Floor < 7 ? new BossFloorEncounter(pov, world.ArenaAt(instance.Slot, instance.Attempt.Rules.Floor), instance.Attempt.Rules.Floor, creature) :
                    FloorRoute.IsStaged(instance.Attempt.Rules.Floor) ? new ScriptedFloorEncounter(pov, world.ArenaAt(instance.Slot, instance.Attempt.Rules.Floor), instance.Attempt.Rules.Floor, creature) :
                    new HuntFloorEncounter(pov, world.ArenaAt(instance.Slot, instance.Attempt.Rules.Floor), instance.Attempt.Rules.Floor, creature);
                EnemyLimit = settings.EnemyLimit.Value;
                Prices = settings.SnapshotShop(true);
            }
        }
        private sealed class PendingPreparation {
            public readonly LayoutPreparationState State;
            public long Peer => State.Peer;
            public string Character => State.Character;
            public readonly int EntryCost;
            public string Lease => State.Lease;
            public string Transaction => State.Transaction;
            public string Token => State.Identity.Token;
            public int Floor => State.Identity.Floor;
            public int Slot => State.Identity.Slot;
            public readonly PortalAnchor Gate;
            public readonly Vector3 Origin;
            public PendingPreparation(Member member, TrialRequest request, int slot, double now, Vector3 origin){
                // The identity gets a new GUID token, an empty second field, the request's floor
                // and the slot argument rather than a slot taken from the request.
                State = new(new(Guid.NewGuid().ToString("N"), "", request.floor, slot), member.Peer, member.Character, request.stoneToken, request.transaction, now);
                EntryCost=request.amount;
                Gate=PortalPlacement.Anchor(request.gatePosition,request.gateYaw);
                Origin=origin;
            }
        }
        private sealed class EntryShrine {
            internal RiftShrineOfferState Offer;
            internal RiftShrineBuffState Buff;
            internal long Revision;
            internal bool Failed;
            internal readonly RiftShrineConsumption Consumption=new();
        }
        private sealed class PendingCoinOpening {
            internal readonly KeyOpeningRecord Record;
            internal readonly EntryPaymentState State;
            internal readonly PortalAnchor Gate;
            internal readonly Vector3 Origin;
            internal PendingCoinOpening(KeyOpeningRecord record,PendingPreparation preparation,double now){
                Record=record;
                // Peer, lease and slot come from the preparation, while character, transaction and
                // floor come from the record.
                State=new(preparation.Peer,record.character,record.transaction,preparation.Lease,record.floor,preparation.Slot,now);
                Gate=preparation.Gate;Origin=preparation.Origin;
            }
        }
    }
}
