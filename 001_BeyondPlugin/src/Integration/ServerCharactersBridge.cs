using System;
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;

namespace Beyond.Plugin.Integration;

/// <summary>
/// The transport ServerCharacterOperations uses while the ServerCharacters mod owns the
/// character: it admits an operation only while the audited mod is bound, a server character is
/// enforced and no native save, emergency save or template load is running, and it reports an
/// operation durable once the mod has finished its next native save. Recovery evidence is keyed by
/// this installation's server character authority.
/// </summary>
internal sealed class ServerCharactersBridge : ServerCharacterOperations.ITransport
{
    private readonly ManualLogSource _log;
    private readonly List<Action> _durable = new List<Action>();
    private bool _sawSaving;
    private bool _disposed;

    private ServerCharactersBridge(ManualLogSource log) => _log = log;

    /// <summary>
    /// Binds the audited ServerCharacters build; null, with a warning, when it does not match, so
    /// Beyond refuses server character operations instead of guessing.
    /// </summary>
    internal static ServerCharactersBridge Initialize(Harmony harmony, BeyondPlugin plugin, ManualLogSource log)
    {
        try
        {
            ServerCharactersContract.Validate();
            log.LogInfo("ServerCharacters " + ServerCharactersContract.SupportedVersion + " bound; Beyond waits for its saves.");
            return new ServerCharactersBridge(log);
        }
        catch (Exception error) when (error is NotSupportedException or InvalidOperationException
            or MissingMemberException or TypeLoadException or System.IO.IOException)
        {
            log.LogWarning("ServerCharacters support unavailable: " + error.Message);
            return null;
        }
    }

    public bool Ready(Player owner) => !_disposed && Reason(owner).Length == 0;

    public bool CanExecute(Player owner) => Ready(owner);

    public string Reason(Player owner)
    {
        if (_disposed || !ServerCharactersContract.Validated)
            return L.Text("Server character support is not ready. Your items and progress are retained.");
        if (owner == null || !ServerCharactersContract.ServerCharacter || ServerCharactersContract.AcquiringTemplate)
            return L.Text("Wait for your server character to finish loading.");
        if (ServerCharactersContract.NativeSaving || ServerCharactersContract.Emergency)
            return L.Text("Saving your server character. Please wait.");
        return "";
    }

    public string RecoveryKey(long character) => ServerCharactersStore.Authority();

    public void Prepare(Player owner, string domain, Action prepared, Action<Exception> failed)
    {
        string reason = Reason(owner);
        if (reason.Length == 0) prepared();
        else failed(new InvalidOperationException(reason));
    }

    public void Result(Player owner, bool callbackFailed, Action durable, Action<Exception> failed)
    {
        if (_disposed) { failed(new ObjectDisposedException(nameof(ServerCharactersBridge))); return; }
        // A failed callback still waits for the save, so its evidence is as durable as a success.
        Observe(durable);
    }

    /// <summary>Runs the continuation after the mod's next native save has finished.</summary>
    public void Observe(Action durable)
    {
        if (_disposed || durable == null) return;
        if (_durable.Count == 0) _sawSaving = false;
        _durable.Add(durable);
    }

    public void NativeLoaded(Player owner) => _sawSaving = false;

    public void Tick()
    {
        if (_disposed || _durable.Count == 0 || !ServerCharactersContract.Validated) return;
        bool saving = ServerCharactersContract.NativeSaving;
        if (saving) { _sawSaving = true; return; }
        if (!_sawSaving) return;
        var ready = _durable.ToArray();
        _durable.Clear();
        _sawSaving = false;
        foreach (Action continuation in ready)
        {
            try { continuation(); }
            catch (Exception error) { _log.LogError("Server character continuation failed: " + error); }
        }
    }

    public void Dispose()
    {
        _disposed = true;
        _durable.Clear();
    }
}
