/*
 * Defines three serializable field containers: TrialState, TrialRequest and TrialOrder. Their only
 * logic is in TrialState's four Local properties. These expose the character-bound boss progress
 * only when the stored character and world belong to the current local player and world. All three
 * classes start with the same version number, and many fields share names across them, such as
 * run, preparation, bankRevision and characterEpoch.
 */
using System;
using Beyond.Plugin.Integration;
using UnityEngine;
using Beyond.Core;

namespace Beyond.Plugin.Runtime {
[Serializable]
internal sealed class TrialState {
/// <summary>
/// Every class here starts at this same value, so raising it in one class without the others breaks
/// that match.
/// </summary>
public int version = 17;
public bool lockFloorsBehindBossProgression = true;
public int serverBossTier;
public int characterBossTier;
public int characterBossMask;
public bool characterYagluth;
public bool balrogQuestDefeated;
/// <summary>
/// With no local player or no ZNet instance, the player ID and world UID passed along become 0.
/// BoundCompletion then decides the result from those zeros.
/// </summary>
internal bool LocalBalrogQuestDefeated { get { return MirrorShopRules.BoundCompletion(balrogQuestDefeated, bossProgressCharacter, Player.m_localPlayer == null ? 0L : Player.m_localPlayer.GetPlayerID(), world, ZNet.instance == null ? 0L : ZNet.instance.GetWorldUID()); } }
/// <summary>
/// Uses the same inputs as LocalBalrogQuestDefeated, with 0 substituted when no player or network
/// instance exists.
/// </summary>
internal int LocalBossTier { get { return NativeBossProgressSnapshot.Tier(characterBossTier, bossProgressCharacter, Player.m_localPlayer == null ? 0L : Player.m_localPlayer.GetPlayerID(), world, ZNet.instance == null ? 0L : ZNet.instance.GetWorldUID()); } }
/// <summary>
/// Returns the stored mask only if TrophyShopRules.ValidMask accepts it, the stored character is
/// nonzero and equals the local player's ID, and world equals the current world UID. Otherwise it
/// returns 0. For example, if characterBossMask was recorded for character 42 and player 43 is
/// local, this yields 0.
/// </summary>
internal int LocalBossMask { get { return TrophyShopRules.ValidMask(characterBossMask) && bossProgressCharacter != 0 && Player.m_localPlayer != null && bossProgressCharacter == Player.m_localPlayer.GetPlayerID() && ZNet.instance != null && world == ZNet.instance.GetWorldUID() ? characterBossMask : 0; } }
/// <summary>
/// Applies the same character and world checks as LocalBossMask, without any mask validation. A
/// zero bossProgressCharacter always yields false.
/// </summary>
internal bool LocalYagluth { get { return characterYagluth && bossProgressCharacter != 0 && Player.m_localPlayer != null && bossProgressCharacter == Player.m_localPlayer.GetPlayerID() && ZNet.instance != null && world == ZNet.instance.GetWorldUID(); } }
public bool onlySellDiscoveredItems;
public int difficulty;
/// <summary>
/// String fields start as empty strings, so a newly constructed instance has no null strings.
/// </summary>
public string hubToken = "";
public string hubPayment = "";
public string trackingSince = "";
public string commerceTransaction = "";
public bool canChangeDifficulty;
public long bossProgressCharacter;
public string run = "";
public string admissionRun = "";
public bool entrancePlaced;
public bool noDurabilityLoss;
public bool sharedHub;
public int shopRiftTier = 1;
public int entryRate;
public bool hubArrived;
public bool hubEntryPending;
public float healthScale = 1f;
public float namedHealthScale = 1f;
public float damageScale = 1f;
public int rewardRate;
public int trialReward;
public int optionalAmmo;
public int sharedRewardRule;
public int clearFee;
public bool clearFeeKnown;
public long deaths;
public long bossKills;
public bool commercePending;
public long world;
public long sequence;
public double hostTime;
/// <summary>
/// Starts at -1, while most other ints here start at 0.
/// </summary>
public int phase = -1;
public int preparingFloor;
public int preparingSlot;
public bool gateOpen;
public bool gateForYou;
public Vector3 gatePosition;
public float gateYaw;
public int slot;
public int membership;
public float entry;
public float remaining;
public float arrival;
public int pressure;
/// <summary>
/// Starts at -1, matching TrialRequest.characterBest.
/// </summary>
public int best = -1;
public int pool;
public int completedFloor;
public string preparation = "";
public string supportToken = "";
public int bankBalance;
public int bankBeforeBalance;
public long bankRevision;
public long dismissedBefore;
public bool characterReady;
public bool bankBlocked;
public int bankAmount;
public bool stoneOwned;
public bool stoneBusy;
public bool paymentPending;
public string bankTransaction = "";
public string bankKind = "";
public string stoneToken = "";
public string paymentTransaction = "";
public Vector3 legacyShop;
public Vector3 stone;
public Vector3 arena;
public Vector3 shop;
/// <summary>
/// This field has no initializer, unlike prices.
/// </summary>
public RiftShrineState entryShrine;
/// <summary>
/// Initialized at construction, so it is non-null on a new instance.
/// </summary>
public ShopPrices prices = new();
public string objective = "";
public string characterEpoch = "";
public string notice = "";
}

[Serializable]
internal sealed class TrialRequest {
public int version = 17;
public string result = "";
public long settingsWorld;
public string trackingSince = "";
public string landscape = "";
public string kind = "";
public int boundaryReturn;
/// <summary>
/// Starts at -1, while TrialState.difficulty starts at 0.
/// </summary>
public int difficulty = -1;
public int characterBossTier;
public int characterBossMask;
public bool characterYagluth;
public bool balrogQuestDefeated;
public long bossProgressWorld;
public long bossProgressCharacter;
public string preparation = "";
public string shrine = "";
public string run = "";
public string transaction = "";
public string anvilOffer = "";
public string knownShopItem = "";
public int odinSite = -1;
public string odinRecall = "";
public Vector3 odinLanding;
public Vector3 viewOrigin;
public Vector3 viewForward;
public float viewFov;
public float viewAspect;
public long deaths;
public long bossKills;
public long killer;
public long targetUser;
public uint targetId;
public int runicChestPurchases;
public int shopDiscovery;
public int anvilPurchases;
public double pressedAt;
public int floor;
public int slot;
public int tab;
public int amount;
public bool characterReady;
public bool bankBlocked;
public bool allowLegacyProgress;
public bool characterFullReset;
public string stoneToken = "";
public string characterEpoch = "";
public int characterBalance;
public int characterBest = -1;
/// <summary>
/// Starts at 1, the same as TrialState.shopRiftTier.
/// </summary>
public int characterRiftTier = 1;
public Vector3 gatePosition;
public float gateYaw;
public bool gateReady;
public long bankRevision;
public long dismissedBefore;
}

[Serializable]
internal sealed class TrialOrder {
public int version = 17;
public string kind = "";
public long boundaryCharacter;
public long boundarySequence;
public int boundarySlot;
public int boundaryMembership;
public string preparation = "";
public long dismissedBefore;
public string run = "";
public string resetEpoch = "";
public long resetRevision;
public bool hasReturnPosition;
public Vector3 returnPosition;
public int odinRecallMode;
public string odinRecall = "";
/// <summary>
/// Starts at -1, the same as TrialRequest.odinSite.
/// </summary>
public int odinSite = -1;
public string transaction = "";
public string bankKind = "";
public string message = "";
public string characterEpoch = "";
/// <summary>
/// Starts at -1 rather than 0.
/// </summary>
public int floor = -1;
public long targetUser;
public uint targetId;
public long world;
/// <summary>
/// Like riftClear, this field has no initializer.
/// </summary>
public CommerceOperation commerce;
public RiftClearGrant riftClear;
public Vector3 position;
public int coins;
public int bankAmount;
public long bankRevision;
}
}
