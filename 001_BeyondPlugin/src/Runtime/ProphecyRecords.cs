/*
 * Defines the serialized records of prophecy Favor credits, observations, source completions and
 * death proofs, plus the packet and publication envelopes that carry them. ProphecyCredit checks
 * itself against a character epoch and against a death proof before a paid-rift or half-Favor
 * credit counts. ProphecyPaidRiftFlagConverter refuses non-boolean values for those flags on read.
 * ProphecyFulfilmentNotice holds a centered HUD message in static state: Show records owner,
 * world, label and a five-second deadline, repeated Tick calls keep or end it, and Dispose fades
 * it and clears the state.
 */
using System;
using Beyond.Core;
using Newtonsoft.Json;
using TMPro;
using UnityEngine;
using Path = System.IO.Path;

namespace Beyond.Plugin.Runtime;

/// <summary>
/// Valid accepts only the exact Schema and Policy pair that Create writes, so a default-constructed
/// marker fails.
/// </summary>
internal sealed class ProphecyPaidRiftPolicyMarker
{
    internal const string RecordKind = "paid-rift-v1";

    public int Schema;
    public string Policy = "";

    internal static ProphecyPaidRiftPolicyMarker Create()
    { return new() { Schema = 8, Policy = "positive-rift-50-v1" }; }

    internal bool Valid => Schema == 8 &&
        Policy == "positive-rift-50-v1";
}

internal sealed class ProphecyHalfFavorPolicyMarker
{
    internal const string RecordKind = "half-favor-v1";

    public int Schema;
    public string Policy = "";

    internal static ProphecyHalfFavorPolicyMarker Create()
    { return new() { Schema = 9, Policy = "numbered-1250-early-half-v1" }; }

    internal bool Valid => Schema == 9 &&
        Policy == "numbered-1250-early-half-v1";
}

[Serializable]
internal sealed class ProphecyCredit
{
    public string EventId = "", Stream = "", Run = "", Epoch = "";
    public long Sequence;
    public long Character;
    public long World, ActorUser;
    public uint ActorId;
    public double ActualXp;
    public int Floor, RewardTier, XpPerFavor;
    public bool Named, Boss, Clear, Shrine, EarlyRift;
    [JsonConverter(typeof(ProphecyPaidRiftFlagConverter))]
    public bool PaidRift, HalfFavor;

    internal bool MatchesCharacterEpoch(string epoch, bool fullReset)
    {
        // A null epoch never matches. An empty epoch matches only when fullReset is false; any
        // other epoch must equal the given one, e.g. "e2" matches "e2" but not "e3".
        return Epoch != null && (Epoch.Length == 0 ? !fullReset : Epoch == epoch);
    }

    internal bool MatchesPaidRiftProof(bool policy, ProphecyDeathProof proof,
        bool halfPolicy = false)
    {
        // When a proof is given, its flags must agree with the credit's even for an unflagged
        // credit.
        if (proof != null && (proof.PaidRift != PaidRift || proof.HalfFavor != HalfFavor))
            return false;
        // Credits carrying neither flag need no further proof.
        if (!PaidRift && !HalfFavor) return true;
        // A flagged credit needs its own policy switch on and not the other flag, a proof whose
        // death fields all equal its own, no Clear or Shrine, an XpPerFavor that
        // ProphecyFavorConversion accepts, and non-null proof arrays.
        if ((PaidRift && (!policy || HalfFavor)) ||
            (HalfFavor && (!halfPolicy || PaidRift)) ||
            proof == null || proof.EventId != EventId || proof.World != World ||
            proof.Run != Run || proof.ActorUser != ActorUser ||
            proof.ActorId != ActorId || proof.Floor != Floor ||
            proof.RewardTier != RewardTier || proof.Named != Named ||
            proof.Boss != Boss || proof.EarlyRift != EarlyRift || Clear ||
            Shrine || !ProphecyFavorConversion.ValidForSource(
                XpPerFavor, Floor, RewardTier, EarlyRift, PaidRift, HalfFavor) ||
            proof.Characters == null || proof.CharacterEpochs == null)
            return false;
        int i = Array.IndexOf(proof.Characters, Character);
        // A non-empty epoch array must line up with Characters and is read at the same index:
        // Characters [5, 7] with epochs ["a", "b"] accepts character 7 only with epoch "b". An
        // empty epoch array accepts only an empty credit epoch.
        return i >= 0 && (proof.CharacterEpochs.Length != 0
            ? proof.CharacterEpochs.Length == proof.Characters.Length &&
                Epoch == proof.CharacterEpochs[i]
            : Epoch == "");
    }
}

[Serializable]
internal sealed class ProphecyObservation
{
    public string EventId = "", Run = "";
    public long Character, World, Source;
    public double ActualXp;
}

[Serializable]
internal sealed class ProphecySourceCompletion
{
    public string EventId = "";
    public long World, Source;
    public bool Broadcast, LocalDone;
}

[Serializable]
internal sealed class ProphecyDeathProof
{
    public string EventId = "", Run = "";
    public long World, ActorUser;
    public uint ActorId;
    public int Floor, RewardTier;
    public bool Named, Boss, EarlyRift;
    [JsonConverter(typeof(ProphecyPaidRiftFlagConverter))]
    public bool PaidRift, HalfFavor;
    public long[] Characters = Array.Empty<long>();
    public long[] Sources = Array.Empty<long>();
    public long[] SourceCharacters = Array.Empty<long>();
    public string[] CharacterEpochs = Array.Empty<string>();
}

/// <summary>
/// Reads only JSON boolean tokens, so a string, number or null for PaidRift or HalfFavor throws
/// instead of becoming false. CanWrite is false, so writing uses the serializer's default and
/// WriteJson is not called.
/// </summary>
internal sealed class ProphecyPaidRiftFlagConverter : JsonConverter
{
    public override bool CanConvert(Type objectType) { return objectType == typeof(bool); }
    public override bool CanWrite => false;

    public override object ReadJson(JsonReader reader, Type objectType,
        object existingValue, JsonSerializer serializer)
    {
        if (reader.TokenType == JsonToken.Boolean && reader.Value is bool value)
            return value;
        throw new JsonSerializationException(
            "Malformed frozen Favor policy flag.");
    }

    public override void WriteJson(JsonWriter writer, object value,
        JsonSerializer serializer)
    {
        throw new NotSupportedException();
    }
}

[Serializable]
internal sealed class ProphecyPacket
{
    public int Version = 3;
    public string Kind = "", EventId = "", Run = "", Stream = "", Epoch = "";
    public long World, Character, Sequence, ActorUser, Source, Generation;
    public long DismissedBefore, AbandonBefore;
    public uint ActorId;
    public int Prefab;
    public ProphecyCredit Credit;
    public ProphecyObservation Observation;
    public ProphecySourceCompletion Completion;
    public ProphecyPublication Publication;
}

[Serializable]
internal sealed class ProphecyPublication
{
    public string Stream = "", Kind = "";
    public long Sequence, Character;
    public bool Legacy;
    public ProphecyObservation Observation;
    public ProphecySourceCompletion Completion;
    public ProphecyPacket Death;
}

internal static class ProphecyFulfilmentNotice
{
    private static Player _owner;
    private static MessageHud _hud;
    private static TMP_Text _label;
    private static string _message = "";
    private static long _character, _world;
    private static double _until;

    internal static void Show(Player player, string message)
    {
        // Any earlier notice is disposed first, so at most one is tracked.
        Dispose();
        message = L.Resolve(message);
        var hud = MessageHud.instance;
        var znet = ZNet.instance;
        if (player != Player.m_localPlayer || player.IsDead() || player.IsTeleporting() ||
            player.InCutscene() || hud == null || hud.m_messageCenterText == null ||
            znet == null || Hud.IsUserHidden())
            return;
        player.Message(MessageHud.MessageType.Center, L.Resolve(message));
        // Tracking starts only if the HUD's center text now equals the message; otherwise nothing
        // is held.
        if (hud.m_messageCenterText.text != message) return;
        _owner = player;
        _character = player.GetPlayerID();
        _world = znet.GetWorldUID();
        _hud = hud;
        _label = hud.m_messageCenterText;
        _message = message;
        // Unscaled time keeps pausing or time scale changes from stretching the five seconds.
        _until = Time.unscaledTimeAsDouble + 5d;
    }

    internal static void Tick()
    {
        if (_message.Length == 0) return;
        try
        {
            if (_owner == null || _owner != Player.m_localPlayer ||
                _owner.GetPlayerID() != _character || ZNet.instance == null ||
                ZNet.instance.GetWorldUID() != _world)
            { Dispose(); return; }
            // Ends the notice once the label shows other text, the player cannot see it, or the
            // deadline passes; otherwise restores full opacity each tick.
            if (_hud == null || MessageHud.instance != _hud || _label == null ||
                _hud.m_messageCenterText != _label || _label.text != _message ||
                _owner.IsDead() || _owner.IsTeleporting() || _owner.InCutscene() ||
                Hud.IsUserHidden() || Time.unscaledTimeAsDouble >= _until)
                Dispose();
            else _label.CrossFadeAlpha(1f, 0f, true);
        }
        catch (Exception error)
        {
            // On failure the state is dropped without touching the label, then reported.
            Clear();
            Integration.ProphecyFeedback.Report(error,
                "Prophecies need attention. Your saved progress is safe.");
        }
    }

    internal static void Dispose()
    {
        try
        {
            // Fades only while the label still shows this notice's text, so a newer message stays
            // visible.
            if (_label != null && _label.text == _message)
                _label.CrossFadeAlpha(0f, 0f, true);
        }
        catch (Exception error)
        {
            Integration.ProphecyFeedback.Report(error,
                "Prophecies need attention. Your saved progress is safe.");
        }
        finally { Clear(); }
    }

    private static void Clear()
    {
        _owner = null; _hud = null; _label = null; _message = "";
        _character = _world = 0L; _until = 0d;
    }
}
