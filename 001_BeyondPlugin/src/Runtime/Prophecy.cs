/*
 * Holds the serializable records that carry prophecy credits, observations, source completions,
 * death proofs and network packets, plus two client-side helpers. ProphecyChoiceHover relays
 * pointer enter, exit and disable events for a choice to ProphecyView.HoverChoice.
 * ProphecyFulfilmentNotice.Show puts a message in the HUD's center text and records who, where and
 * on which label it appeared, along with a five-second deadline. Tick must then run repeatedly to
 * hold that label fully opaque until the deadline passes or any recorded condition changes.
 * Dispose fades the label out and resets the shared static state.
 */
using System;
using Beyond.Plugin.Catalogue;
using Beyond.Plugin.Core;
using Beyond.Plugin.Integration;
using BepInEx.Bootstrap;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Beyond.Plugin.Runtime
{
    internal sealed class ProphecyChoiceHover : UnityEngine.MonoBehaviour,
        UnityEngine.EventSystems.IPointerEnterHandler,
        UnityEngine.EventSystems.IPointerExitHandler
    {
        internal string Heading = "";
        internal string Description = "";
        internal int Slot = -1;

        public void OnPointerEnter(UnityEngine.EventSystems.PointerEventData eventData)
        {
            ProphecyView.HoverChoice(this, true);
        }

        public void OnPointerExit(UnityEngine.EventSystems.PointerEventData eventData)
        {
            ProphecyView.HoverChoice(this, false);
        }

        /// <summary>
        /// Reports the hover as ended on disable, because Unity sends no pointer-exit to an object
        /// that goes inactive under the pointer.
        /// </summary>
        private void OnDisable()
        {
            ProphecyView.HoverChoice(this, false);
        }
    }

    [Serializable]
    internal sealed class ProphecyCredit
    {
        public string EventId = "";
        public long Sequence;
        public string Stream = "";
        public long Character;
        public string Run = "";
        public string Epoch = "";
        public long World;
        public long ActorUser;
        public uint ActorId;
        public double ActualXp;
        public int Floor;
        public int RewardTier;
        public int XpPerFavor;
        public bool Named;
        public bool Boss;
        public bool Clear;
        public bool Shrine;
        public bool EarlyRift;

        /// <summary>
        /// A null Epoch never matches, and a non-empty Epoch must equal the given one exactly. An
        /// empty Epoch matches any epoch unless fullReset is set: with Epoch "", fullReset false
        /// gives true and fullReset true gives false.
        /// </summary>
        internal bool MatchesCharacterEpoch(string epoch, bool fullReset)
        {
            return Epoch != null && (Epoch.Length > 0 ? Epoch == epoch : !fullReset);
        }
    }

    [Serializable]
    internal sealed class ProphecyObservation
    {
        public string EventId = "";
        public string Run = "";
        public long Character;
        public long World;
        public long Source;
        public double ActualXp;
    }

    [Serializable]
    internal sealed class ProphecySourceCompletion
    {
        public string EventId = "";
        public long World;
        public long Source;
        public bool Broadcast;
        public bool LocalDone;
    }

    [Serializable]
    internal sealed class ProphecyDeathProof
    {
        public string EventId = "";
        public string Run = "";
        public long[] Characters = Array.Empty<long>();
        public string[] CharacterEpochs = Array.Empty<string>();
        public long World;
        public long ActorUser;
        public uint ActorId;
        public int Floor;
        public int RewardTier;
        public long[] Sources = Array.Empty<long>();
        public long[] SourceCharacters = Array.Empty<long>();
        public bool Named;
        public bool Boss;
        public bool EarlyRift;
    }

    [Serializable]
    internal sealed class ProphecyPacket
    {
        /// <summary>
        /// Starts at 3 for each packet built in code.
        /// </summary>
        public int Version = 3;
        public string Kind = "";
        public string EventId = "";
        public string Run = "";
        public string Stream = "";
        public long World;
        public long Character;
        public string Epoch = "";
        public long Sequence;
        public long ActorUser;
        public uint ActorId;
        public int Prefab;
        public long Source;
        public long Generation;
        public long DismissedBefore;
        public long AbandonBefore;
        public ProphecyCredit Credit;
        public ProphecyObservation Observation;
        public ProphecySourceCompletion Completion;
        public ProphecyPublication Publication;
    }

    [Serializable]
    internal sealed class ProphecyPublication
    {
        public string Stream = "";
        public string Kind = "";
        public long Sequence;
        public long Character;
        public bool Legacy;
        public ProphecyObservation Observation;
        public ProphecySourceCompletion Completion;
        public ProphecyPacket Death;
    }

    internal static class ProphecyFulfilmentNotice
    {
        internal static void Show(Player player, string message)
        {
            // Dispose runs first, so a previous notice is faded and forgotten before anything new
            // is tracked, even when this call returns early.
            Dispose();
            message = L.Resolve(message);
            var hud = MessageHud.instance;
            var znet = ZNet.instance;
            if (player != Player.m_localPlayer || player.IsDead() ||
                player.IsTeleporting() || player.InCutscene() ||
                hud == null || hud.m_messageCenterText == null ||
                znet == null || Hud.IsUserHidden())
            {
                return;
            }

            player.Message(MessageHud.MessageType.Center, L.Resolve(message));
            // If the center label does not now show exactly this text, nothing is tracked, so Tick
            // never holds up another message's alpha.
            if (hud.m_messageCenterText.text != message)
            {
                return;
            }

            _owner = player;
            _character = player.GetPlayerID();
            _world = znet.GetWorldUID();
            _hud = hud;
            _label = hud.m_messageCenterText;
            _message = message;
            // The deadline uses unscaled time, so a changed time scale neither stretches nor
            // shortens the five seconds.
            _until = Time.unscaledTimeAsDouble + 5d;
        }

        internal static void Tick()
        {
            // An empty _message means no notice is tracked, which is the state Clear leaves
            // behind.
            if (_message.Length == 0) return;
            try
            {
                // The notice ends on any change of local player, player id, world, HUD instance,
                // center label or its text. Death, teleporting, a cutscene, a hidden HUD or a
                // passed deadline also end it.
                if (_owner == null || _owner != Player.m_localPlayer ||
                    _owner.GetPlayerID() != _character || ZNet.instance == null ||
                    ZNet.instance.GetWorldUID() != _world ||
                    _hud == null || MessageHud.instance != _hud ||
                    _label == null || _hud.m_messageCenterText != _label ||
                    _label.text != _message ||
                    _owner.IsDead() || _owner.IsTeleporting() || _owner.InCutscene() ||
                    Hud.IsUserHidden() ||
                    Time.unscaledTimeAsDouble >= _until)
                {
                    Dispose();
                    return;
                }

                // Setting alpha to 1 with zero duration each tick overrides the HUD's own fade,
                // keeping the text opaque until one of the checks above ends it.
                _label.CrossFadeAlpha(1f, 0f, true);
            }
            catch (Exception error)
            {
                // Clear is used here rather than Dispose, so the label that may have just thrown
                // is not touched again.
                Clear();
                ProphecyFeedback.Report(error, "Prophecies need attention. Your saved progress is safe.");
            }
        }

        internal static void Dispose()
        {
            try
            {
                // The label is faded only while it still shows this notice, so a message placed
                // there since is left visible.
                if (_label != null && _label.text == _message)
                    _label.CrossFadeAlpha(0f, 0f, true);
            }
            catch (Exception error)
            {
                ProphecyFeedback.Report(error, "Prophecies need attention. Your saved progress is safe.");
            }
            finally
            {
                // Runs in finally, so tracking is reset even when the fade throws.
                Clear();
            }
        }

        private static void Clear()
        {
            _owner = null;
            _hud = null;
            _label = null;
            _message = "";
            _character = _world = 0L;
            _until = 0d;
        }

        private static Player _owner;
        private static MessageHud _hud;
        private static TMP_Text _label;
        private static string _message = "";
        /// <summary>
        /// These are captured in Show so Tick can detect a switch of character or world.
        /// </summary>
        private static long _character, _world;
        private static double _until;
    }
}
