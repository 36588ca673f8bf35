/*
 * Assembles one BeyondLocalState from the local player, saved account, trial client and rift-walk
 * service. Missing pieces fall back to zero, -1 or Unknown values, and readiness takes the first
 * failing condition in a fixed order.
 */
using Beyond.Api;
using Beyond.Core;
using Beyond.Plugin.Runtime;
using BeyondPluginInstance=global::Beyond.Plugin.BeyondPlugin;

namespace Beyond.Plugin.Integration {
    /// <summary>Reader-thread composition of already-authoritative local state.</summary>
    static class BeyondApiReader {
        internal static BeyondLocalState Read() {
            Player player=Player.m_localPlayer;
            // Both ids become zero here and the other snapshots stay default.
            if(ZNet.instance==null||ZNet.instance.GetWorld()==null||ZNetScene.instance==null||player==null||player.GetPlayerID()==0L)
                return new BeyondLocalState(new BeyondStatusSnapshot(0,0,BeyondReadiness.NoLocalPlayer),default,default,default);
            long playerId=player.GetPlayerID();
            long worldId=ZNet.instance.GetWorldUID();
            TrialClient client=BeyondPluginInstance.Instance?.Runtime?.Client;
            bool loaded=CharacterSave.TryGetLoadedAccount(player,out CharacterAccount account);
            // Unavailable accounts report balance 0 and highest floor -1.
            bool available=loaded&&CharacterSave.Checkpointed&&(ServerCharacterOperations.LocalAuthority(player)||ServerCharacterOperations.Ready(player));
            TrialState state=client?.ApiState(player,loaded?account.epoch:"");
            BeyondVisitSnapshot visit=client?.ApiVisit(player,loaded?account.epoch:"")??
                new BeyondVisitSnapshot(playerId,worldId,false,BeyondArea.Unknown,BeyondVisitPhase.Unknown,false,-1,-1,false,0,"");
            if(client!=null) {
                RiftWalkService rift=BeyondPluginInstance.Instance?.RiftWalk;
                // The rift-walk result replaces the client's visit.
                if(rift!=null) visit=rift.ApiVisit(player,visit);
            }
            uint tierMask=0;
            bool combatAuthorized=available&&state!=null&&state.characterReady;
            // Bit n marks floor n (0 to 20) as openable and boss-permitted, e.g. floors 0 to 2
            // give mask 7.
            if(combatAuthorized) for(int floor=0; floor<=20; ++floor)
                if(FloorProgression.CanOpen(floor,account.highest,20)&&
                    ServerBossProgression.AllowsFloor(state.LocalBossTier,floor,state.lockFloorsBehindBossProgression))
                    tierMask |= 1u<<floor;
            AtlasProgress progress=null;
            bool atlasAvailable=available&&AtlasCharacterSave.TryGetLoadedProgress(player,out progress);
            BeyondBankSnapshot bank=new BeyondBankSnapshot(playerId,worldId,available,available?account.balance:0);
            BeyondProgressSnapshot combat=new BeyondProgressSnapshot(playerId,worldId,available,available?account.highest:-1,
                available?account.HighestRiftTier:-1,
                combatAuthorized,tierMask,atlasAvailable,progress?.Earned??0,progress?.Available??0,progress?.RequiresTopologyRebuild??false,progress?.DeveloperGranted??0);
            // Order: unloaded account, server wait, unready trial state, then bank block or
            // recovery phase; Ready only when all pass.
            BeyondReadiness readiness=!loaded?BeyondReadiness.LocalCharacterUnloaded:
                !available||AtlasCharacterSave.PendingCheckpointFor(player)?BeyondReadiness.WaitingOnServer:
                state==null||!state.characterReady?BeyondReadiness.LocalCharacterUnloaded:
                state.bankBlocked||visit.Phase==BeyondVisitPhase.RecoveryRequired?BeyondReadiness.RecoveryRequired:BeyondReadiness.Ready;
            return new BeyondLocalState(new BeyondStatusSnapshot(playerId,worldId,readiness),bank,combat,visit);
        }
    }
}
