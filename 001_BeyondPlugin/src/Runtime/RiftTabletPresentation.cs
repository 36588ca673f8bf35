/*
 * Declares serialisable data holders for the rift walk packet and the state it carries: bloodmist
 * offers, stream traders, boss choices, quest guard markers and quest journey progress.
 * RiftWalkPacket gathers these with RiftShrineState and other state types. Every one of its string
 * and array fields defaults to an empty value, while nested objects such as plan and shrines start
 * null. Only RiftBossChoiceState and QuestJourneyState add behaviour: conversion to and from the
 * core boss-choice record, and a validity check and reward test on journey progress.
 */
using System;
using System.Collections.Concurrent;
using Beyond.Core;
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Valheiman.Api;

namespace Beyond.Plugin.Runtime;

[Serializable]
internal sealed class RiftBloodmistOfferState
{
    public long checkpoint; public long room; public long epoch;
    public string id = ""; public Vector3 position; public float yaw;
}

[Serializable]
internal sealed class RiftBloodmistState
{
    public long revision;
    public bool active;
    public RiftBloodmistOfferState[] offers = Array.Empty<RiftBloodmistOfferState>();
}

[Serializable]
internal sealed class RiftStreamTraderState
{
    public long boss;
    public long room;
    public Vector3 position;
}

[Serializable]
internal sealed class RiftBossChoiceState
{
    public long checkpoint;
    public long room;
    public long epoch;
    public bool cleared;
    /// <summary>
    /// Copies field for field, so ToCore and FromCore round-trip all four values.
    /// </summary>
    internal EndlessBossChoice ToCore() => new(checkpoint, room, epoch, cleared);
    internal static RiftBossChoiceState FromCore(EndlessBossChoice choice) => new()
    {
        checkpoint = choice.Checkpoint, room = choice.RoomId,
        epoch = choice.Epoch, cleared = choice.Cleared
    };
}

[Serializable]
internal sealed class QuestGuardMapPoint
{
    public int actor;
    public Vector3 position;
}

[Serializable]
internal sealed class QuestGuardMapState
{
    public long sequence;
    public string encounter = "";
    public int remaining;
    public QuestGuardMapPoint[] guards = Array.Empty<QuestGuardMapPoint>();
}

[Serializable]
internal sealed class RiftWalkPacket
{
    /// <summary>
    /// Only version gets 2; slot and participant start at 0.
    /// </summary>
    public int version = 2, slot, participant;
    public string kind = "", run = "", token = "", hash = "";
    public string text = "";
    public RiftOptionalRosterData optionalSupport;
    public string tierEvent = "", characterEpoch = "";
    public long dismissedBefore;
    public long world, character, chapter;
    public string pointEvent = "";
    public long rewardSequence;
    public string rewardGeneration = "";
    public bool rewardRecoveryCheckpoint;
    public int rewardRule, rewardTier;
    public string tabletPhase = "";
    public EmpoweredTabletHazardState[] tabletHazards = Array.Empty<EmpoweredTabletHazardState>();
    public string bloodmistAdmission = "";
    public string bloodmistAtlas = "";
    public EmpoweredRiftSnapshotData tablet;
    public long tabletSequence;
    public Vector3 origin;
    public float yaw, remaining;
    public RiftWalkPlanData plan;
    public int rank, focus, actor;
    public int questPreview;
    public long user, credit;
    public uint serial;
    public bool paid, blocked;
    public bool endless;
    public int gateProofVersion;
    public long gateChallenge, gateSequence;
    public bool gateClear;
    public bool lootProof, lootCheated;
    public bool questNativeDeath, questBalrogShielded;
    public bool questRescueFreed, questRescueArrived, questBossDefeated;
    public bool questRecovery, questInteractionUsed, questRescueFinishing;
    public bool bloodmistDeath;
    public Vector3 lootPosition;
    public long streamGeneration;
    public long streamWalkGeneration;
    public long streamFirst, streamLast;
    public long streamFront, streamBack;
    /// <summary>
    /// streamDrop and streamBoss default to −1, whereas streamDropGeneration and streamBossEpoch
    /// default to 0.
    /// </summary>
    public long streamDrop = -1;
    public long streamDropGeneration;
    public long streamBoss = -1, streamBossEpoch;
    public string streamHash = "";
    public long[] streamParty = Array.Empty<long>();
    public RiftBossChoiceState[] streamChoices = Array.Empty<RiftBossChoiceState>();
    public RiftStreamTraderState[] streamTraders = Array.Empty<RiftStreamTraderState>();
    public RiftPlayState riftState;
    public RiftBloodmistState bloodmist;
    public RiftShrineState shrines;
    public QuestJourneyState questJourney;
    public QuestGuardMapState questGuards;
    public int questMirrorWeapon, questVictoryXp;
    public string questAttempt = "", questMirrorNonce = "";
    public float[] questMirrorDamage = Array.Empty<float>();
    public float[] questMirrorBuild = Array.Empty<float>();
    public string[] nodes = Array.Empty<string>();
    public QuestRetainedState[] questRetained = Array.Empty<QuestRetainedState>();
}

[Serializable]
internal sealed class QuestJourneyState
{
    /// <summary>
    /// Only next defaults to 1; quest and objectives start at 0.
    /// </summary>
    public int next = 1, quest, objectives;
    public string run = "", attempt = "";
    public bool claiming, used;
    public long revision;
    /// <summary>
    /// True only once quest and objectives both equal 3 and used is still false.
    /// </summary>
    internal bool RewardReady => quest == 3 && objectives == 3 && !used;
    /// <summary>
    /// A null state passes; otherwise next must be 1–3, quest 0–3, objectives 0–7 and revision
    /// non-negative, and run and attempt must be non-null and either empty or a 32-hex-digit GUID
    /// without hyphens ("N" format).
    /// </summary>
    internal static bool Valid(QuestJourneyState value) => value == null ||
        value.next is >= 1 and <= 3 &&
        value.quest is >= 0 and <= 3 && value.objectives is >= 0 and <= 7 &&
        value.revision >= 0 && value.run != null &&
        (value.run.Length == 0 || Guid.TryParseExact(value.run, "N", out _)) &&
        value.attempt != null &&
        (value.attempt.Length == 0 || Guid.TryParseExact(value.attempt, "N", out _));
}
