/*
 * Gates Beyond actions for a client whose character is handled by the server characters plugin,
 * and lets local characters act directly unless a saved fence marks them as server-owned. Defer
 * starts at most one Operation at a time, held in _current. Transport Prepare leads to Execute,
 * which runs the callback and saves a checkpoint. Transport Result then leads to Complete, which
 * runs the continuations gathered by AfterDurable. Transport callbacks only enqueue work on Main,
 * and Tick drains it together with the idle continuations. Install must supply a transport before
 * any operation can start, and Dispose resets all static state.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using BepInEx.Bootstrap;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Beyond.Plugin.Integration;

internal static class ServerCharacterOperations
{
    internal const string PluginGuid = "org.bepinex.plugins.servercharacters";
    internal const string NativeFenceKey = "mellarel.beyond.sc.fence";
    /// <summary>
    /// Upper bound for both the idle queue and each operation's continuation list.
    /// </summary>
    private const int MaximumContinuations = 256;
    /// <summary>
    /// Transport callbacks only enqueue here; Tick runs at most 16 of these actions per call.
    /// </summary>
    private static readonly ConcurrentQueue<Action> Main = new();
    /// <summary>
    /// The single operation in flight; while it is set, Ready is false and further Defer calls are
    /// refused.
    /// </summary>
    private static volatile Operation? _current;
    private static readonly Queue<IdleContinuation> Idle = new();
    private static ITransport? _transport;
    /// <summary>
    /// Unscaled time before which further notices are dropped.
    /// </summary>
    private static float _nextNotice;

    internal static bool Present => Chainloader.PluginInfos.ContainsKey(PluginGuid);
    /// <summary>
    /// True only on a client of a networked game while the plugin is loaded; on a server or with no
    /// ZNet instance it is false.
    /// </summary>
    internal static bool Required => Present && ZNet.instance != null && !ZNet.instance.IsServer();
    internal static bool Pending => Required && _current is not null;
    internal static bool Executing => _current?.Executing == true;
    internal static bool LocalAuthority(Player owner)
    {
        // Local authority holds only when no remote connection is required and no saved fence is
        // present.
        return ServerCharactersAccountFence.UsesLocalAuthority(
            Required,
            SavedServerFence(owner));
    }

    /// <summary>
    /// Cache of the last fence check, keyed by player object and account text, so the JSON parse
    /// reruns only when either changes.
    /// </summary>
    private static Player? _fenceOwner;
    private static string? _fenceAccount;
    private static bool _fenceValue;
    internal static bool SavedServerFence(Player owner)
    {
        if (owner == null) return false;
        // The native key alone is enough to fence the character. Otherwise the account text
        // decides, and it is left null when missing, which RequiresAuthority treats as unfenced.
        if (owner.m_customData.ContainsKey(NativeFenceKey)) return true;
        owner.m_customData.TryGetValue("mellarel.beyond.character.v1", out string? account);
        if (!ReferenceEquals(_fenceOwner, owner) || !string.Equals(_fenceAccount, account, StringComparison.Ordinal))
        {
            _fenceOwner = owner;
            _fenceAccount = account;
            _fenceValue = ServerCharactersAccountFence.RequiresAuthority(account, false);
        }
        return _fenceValue;
    }

    internal static void Initialize()
    {
        // While remote authority is required, data paths use the transport's recovery key, which
        // throws if none is loaded. Otherwise a fenced local player throws, so local records are
        // not used, and any other character gets null.
        BeyondDataPaths.CharacterAuthority = character => Required
            ? RecoveryKey(character)
            : Player.m_localPlayer?.GetPlayerID() == character && SavedServerFence(Player.m_localPlayer)
            ? throw new InvalidOperationException(
                "This server character needs its compatible authenticated server connection; " +
                "local recovery records were not imported.")
            : null;
    }

    internal static void Install(ITransport transport)
    {
        // Only one transport may be installed; a null transport is refused with the same message.
        if (_transport is not null || transport is null)
            throw new InvalidOperationException("Server character checkpoint transport already selected.");
        _transport = transport;
    }
    internal static bool Ready(Player owner)
    {
        // Remotely, ready means no operation in flight and the transport reports the owner as
        // ready.
        return Required ? _current is null && _transport?.Ready(owner) == true : LocalAuthority(owner);
    }
    internal static bool LocalCheckpointed(Player owner)
    {
        // Remotely, this is true only while the current operation's callback is running for this
        // same owner.
        return Required ? _current is { Executing: true } current && Matches(current, owner) : LocalAuthority(owner);
    }
    internal static string RecoveryKey(long character)
    {
        return _transport?.RecoveryKey(character)
            ?? throw new InvalidOperationException("Server character recovery authority is not loaded.");
    }
    /// <summary>
    /// Returns false when the caller should run its action right away: under local authority, or
    /// when called again from inside the running callback for the same owner. Returns true when the
    /// action was deferred or refused, and a refusal shows a notice.
    /// </summary>
    internal static bool Defer(Player owner, string domain, Action callback)
    {
        if (!Required)
        {
            if (LocalAuthority(owner)) return false;
            Notice(owner, L.Text("This server character needs its compatible server connection before using Beyond."));
            return true;
        }
        if (_current is { Executing: true } active && Matches(active, owner)) return false;
        PlayerProfile? profile = Game.instance?.GetPlayerProfile();
        ZNet? network = ZNet.instance;
        if (owner == null || callback is null || string.IsNullOrEmpty(domain) || domain.Length > 80)
            throw new ArgumentException("Invalid server character operation callback.");
        if (_current is not null || _transport?.Ready(owner) != true)
        {
            Notice(owner, _current is null
                ? _transport?.Reason(owner) ?? L.Text("Server character support is not ready. Your items and progress are retained.")
                : L.Text("Saving your server character. Please wait."));
            return true;
        }
        if (profile is null || !ReferenceEquals(owner, Player.m_localPlayer) ||
            profile.GetPlayerID() != owner.GetPlayerID() || owner.GetPlayerID() == 0 || network?.GetWorld() is null)
        {
            Notice(owner, L.Text("Wait for your server character to finish loading."));
            return true;
        }
        var operation = new Operation
        {
            Owner = owner,
            Profile = profile,
            Character = owner.GetPlayerID(),
            World = network.GetWorldUID(),
            Domain = domain,
            Callback = callback,
        };
        // _current is set before Prepare so that Fail, whether called from the catch below or from
        // a queued callback, recognizes this operation.
        _current = operation;
        try
        {
            _transport.Prepare(owner, domain, () => Main.Enqueue(() => Execute(operation)),
                error => Main.Enqueue(() => Fail(operation, error)));
        }
        catch (Exception error) { Fail(operation, error); }
        return true;
    }

    /// <summary>
    /// Guard before writing a checkpoint. Locally it requires local authority; remotely it requires
    /// the running callback of a matching operation.
    /// </summary>
    internal static void BeforeCheckpoint(Player owner)
    {
        if (!Required)
        {
            if (!LocalAuthority(owner)) throw new InvalidOperationException(
                    "A fenced server character cannot use local-authority Beyond checkpoints.");
            return;
        }
        if (_current is not { Executing: true } || !Matches(_current, owner))
            throw new InvalidOperationException(
                "This server character operation has no durable preparation. Existing property and evidence are retained.");
    }

    internal static void NotifyLocalCheckpoint(Player owner)
    {
        if (!Required) return;
        BeforeCheckpoint(owner);
        // Marks the operation so that Execute skips its own checkpoint save.
        _current!.Checkpointed = true;
    }

    /// <summary>Continue only after the outermost callback's complete generation is durable.</summary>
    internal static void AfterDurable(Action continuation)
    {
        if (continuation is null) throw new ArgumentNullException(nameof(continuation));
        // Under local authority the continuation runs at once; for a fenced local character it is
        // dropped.
        if (!Required)
        {
            if (LocalAuthority(Player.m_localPlayer)) continuation();
            return;
        }
        // With no operation in flight and no player or world, the continuation is dropped. If
        // ready, it runs now; otherwise it waits in Idle with a snapshot of owner, profile and
        // world, which Tick checks before running it.
        if (_current is not { } operation)
        {
            Player? loggedOut = Player.m_localPlayer;
            if (loggedOut == null || ZNet.instance?.GetWorld() is null) return;
            if (Ready(loggedOut))
            { continuation(); return; }
            if (Idle.Count >= MaximumContinuations) throw new InvalidOperationException(
                "Server character response queue is full; pending evidence is retained.");
            Idle.Enqueue(new IdleContinuation
            {
                Owner = loggedOut,
                Profile = Game.instance?.GetPlayerProfile(),
                World = ZNet.instance!.GetWorldUID(),
                Callback = continuation,
            });
            return;
        }
        lock (operation.Outward)
        {
            // Continuations added after completion or failure are dropped. A full list marks the
            // operation failed, so Complete will never run its continuations.
            if (operation.Failed || operation.Completed) return;
            if (operation.Outward.Count >= MaximumContinuations)
            {
                operation.Failed = true;
                throw new InvalidOperationException(
                    "The server character completion queue is full. Recovery evidence is retained.");
            }
            operation.Outward.Add(continuation);
        }
    }

    internal static void ObserveNativeSave(
        bool remoteAuthority,
        bool localAllowed,
        Action continuation)
    {
        // Without remote authority the continuation runs only if allowed; otherwise it runs
        // through Main once the transport reports the native save as durable.
        if (!remoteAuthority) { if (localAllowed) continuation(); return; }
        _transport?.Observe(() => Main.Enqueue(continuation));
    }

    private static void Execute(Operation operation)
    {
        // Ignores a stale, repeated or already failed Execute. Invoked makes the operation's
        // callback run at most once.
        if (!ReferenceEquals(_current, operation) || operation.Invoked || operation.Failed) return;
        if (!Matches(operation, Player.m_localPlayer) || _transport?.CanExecute(operation.Owner) != true)
        { Fail(operation, new InvalidOperationException("The server character changed before its prepared action.")); return; }
        operation.Invoked = true;
        // Executing is true only during the callback, which lets nested Defer calls run inline and
        // lets BeforeCheckpoint pass.
        operation.Executing = true;
        Exception? callbackFailure = null;
        try { operation.Callback(); if (!operation.Checkpointed) BankCharacterCheckpoint.Save(operation.Owner); }
        catch (Exception error) { operation.Failed = true; callbackFailure = error; }
        finally { operation.Executing = false; }

        try
        {
            // The result is reported whether or not the callback failed, with the failure flag. A
            // failed operation is then ignored by Complete, so its continuations never run.
            _transport.Result(operation.Owner, operation.Failed,
                () => Main.Enqueue(() => Complete(operation)), error => Main.Enqueue(() => Fail(operation, error)));
        }
        catch (Exception error) { Fail(operation, error); }
        if (callbackFailure is not null)
            Notice(operation.Owner, L.Text("This server character operation needs recovery. Its actual items and saved evidence are retained."));
    }

    private static bool Matches(Operation operation, Player? owner)
    {
        // An operation matches only the same Player object as both owner and local player, with an
        // unchanged player id, the same profile object, and a loaded world with the same UID.
        return owner != null
            && ReferenceEquals(operation.Owner, owner)
            && ReferenceEquals(Player.m_localPlayer, owner)
            && owner.GetPlayerID() == operation.Character
            && ReferenceEquals(Game.instance?.GetPlayerProfile(), operation.Profile)
            && ZNet.instance?.GetWorld() is not null
            && ZNet.instance.GetWorldUID() == operation.World;
    }

    private static void Complete(Operation operation)
    {
        if (!ReferenceEquals(_current, operation) || operation.Completed || operation.Failed ||
            !Matches(operation, Player.m_localPlayer)) return;
        Action[] continuations;
        // Completion is marked and the list is taken under the lock, so a concurrent AfterDurable
        // call either joins this batch or is dropped.
        lock (operation.Outward) { operation.Completed = true; continuations = operation.Outward.ToArray(); operation.Outward.Clear(); }
        // _current is cleared before the continuations run, so they see Ready again and may start
        // a new operation.
        _current = null;
        // Stops at the first continuation found after the character no longer matches. An
        // exception is logged and the next continuation still runs.
        foreach (Action continuation in continuations) if (!Matches(operation, Player.m_localPlayer)) break;
        else try { continuation(); }
        catch (Exception error) { Debug.LogWarning($"Beyond server character completion retained evidence: {error.GetBaseException().Message}"); }
    }

    private static void Fail(Operation operation, Exception error)
    {
        // Fail does not clear _current; Tick, NativeLoaded or Dispose do that later.
        if (!ReferenceEquals(_current, operation) || operation.Completed) return;
        lock (operation.Outward) { operation.Failed = true; operation.Outward.Clear(); }
        Notice(operation.Owner, L.Text("Your server character save needs recovery. No pending action will be replayed."));
        Debug.LogWarning($"Beyond server character operation retained its prepared/result evidence: {error.GetBaseException().Message}");
    }


    private static void Notice(Player owner, string message)
    {
        // Only the local player is shown a notice, at most one per 3 seconds of unscaled time;
        // notices during the wait are lost.
        if (owner == null || !ReferenceEquals(owner, Player.m_localPlayer) || Time.unscaledTime < _nextNotice) return;
        _nextNotice = Time.unscaledTime + 3f;
        owner.Message(MessageHud.MessageType.TopLeft, message);
    }

    internal static void Tick()
    {
        // Runs at most 16 queued main-thread actions per call; the rest wait for the next tick.
        for (int i = 0; i < 16 && Main.TryDequeue(out Action? action); i++) action();
        _transport?.Tick();
        // Idle continuations run in order: entries for another player, profile or world are
        // discarded, and the first entry that is not ready stops the loop. Discarded entries also
        // count toward the 16.
        for (int i = 0; i < 16 && Idle.Count > 0; i++)
        {
            IdleContinuation item = Idle.Peek();
            if (!ReferenceEquals(item.Owner, Player.m_localPlayer) ||
                !ReferenceEquals(item.Profile, Game.instance?.GetPlayerProfile()) ||
                ZNet.instance?.GetWorld() is null || item.World != ZNet.instance.GetWorldUID())
            { Idle.Dequeue(); continue; }
            if (!Ready(item.Owner)) break;
            Idle.Dequeue();
            try { item.Callback(); }
            catch (Exception error) { Debug.LogWarning($"Beyond server character response was not replayed: {error.GetBaseException().Message}"); }
        }
        // Drops an operation whose character no longer matches, for example after a logout or a
        // world change, together with its pending continuations.
        if (_current is { } current && !Matches(current, Player.m_localPlayer))
        { lock (current.Outward) current.Outward.Clear(); _current = null; }
    }
    internal static void Dispose()
    {
        // The transport field is cleared before anything else is reset, and the transport is
        // disposed last.
        ITransport? transport = _transport;
        _transport = null;
        if (_current is not null) lock (_current.Outward) _current.Outward.Clear();
        _current = null;
        BeyondDataPaths.CharacterAuthority = null;
        _fenceOwner = null; _fenceAccount = null; _fenceValue = false;
        Idle.Clear();
        while (Main.TryDequeue(out _)) { }
        transport?.Dispose();
    }

    internal static void NativeLoaded(Player player)
    {
        _transport?.NativeLoaded(player);
        // A native load for the current operation's owner abandons that operation and its pending
        // continuations.
        if (_current is null || !ReferenceEquals(_current.Owner, player)) return;
        lock (_current.Outward) _current.Outward.Clear(); _current = null;
    }

    /// <summary>
    /// Flags move from Invoked and Executing on to either Completed or Failed; Outward is also the
    /// lock for those last two flags.
    /// </summary>
    private sealed class Operation
    {
        internal Player Owner = null!;
        internal PlayerProfile Profile = null!;
        internal string Domain = "";
        internal long Character, World;
        internal Action Callback = null!;
        internal bool Executing, Invoked, Failed, Completed, Checkpointed;
        internal readonly List<Action> Outward = [];
    }

    private sealed class IdleContinuation
    {
        internal Player Owner = null!;
        internal PlayerProfile? Profile;
        internal long World;
        internal Action Callback = null!;
    }

    /// <summary>
    /// Prepare and Result each report exactly one of their two callbacks, which the operations code
    /// sends on to Main.
    /// </summary>
    internal interface ITransport
    {
        bool Ready(Player owner);
        bool CanExecute(Player owner);
        string Reason(Player owner);
        string RecoveryKey(long character);
        void Prepare(Player owner, string domain, Action prepared, Action<Exception> failed);
        void Result(Player owner, bool callbackFailed, Action durable, Action<Exception> failed);
        void Observe(Action durable);
        void NativeLoaded(Player owner);
        void Tick();
        void Dispose();
    }
}
