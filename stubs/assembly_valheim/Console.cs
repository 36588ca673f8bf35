// Plain stand-in for the game (assembly_valheim), written from this project's calls: the console, its registered commands and cheat state.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ConsoleEventArgs
{
    public string[] Args;
    public string FullLine;
    public Terminal Context;

    public ConsoleEventArgs(string line, Terminal context)
    {
        Context = context;
        FullLine = line;
        Args = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
    }

    public int Length => Args.Length;
    public string this[int i] => Args[i];

    public bool HasArgumentAnywhere(string value, int firstIndexToCheck = 0, bool toLower = true)
    {
        for (int i = firstIndexToCheck; i < Args.Length; i++) if ((toLower ? Args[i].ToLowerInvariant() : Args[i]) == value) return true;
        return false;
    }
    public int TryParameterInt(int parameterIndex, int defaultValue = 1) => Args.Length > parameterIndex && int.TryParse(Args[parameterIndex], out int v) ? v : defaultValue;
    public bool TryParameterInt(int parameterIndex, out int value) { value = 0; return Args.Length > parameterIndex && int.TryParse(Args[parameterIndex], out value); }
    public float TryParameterFloat(int parameterIndex, float defaultValue = 1f) => Args.Length > parameterIndex && float.TryParse(Args[parameterIndex], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float v) ? v : defaultValue;
    public bool TryParameterFloat(int parameterIndex, out float value) { value = 0f; return Args.Length > parameterIndex && float.TryParse(Args[parameterIndex], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out value); }
}

// Runs typed lines through the registered commands and keeps every line of output.
public class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);
    public delegate object ConsoleEventFailable(ConsoleEventArgs args);
    public delegate List<string> ConsoleOptionsFetcher();

    public class ConsoleCommand
    {
        public string Command;
        public string Description;
        public bool IsCheat;
        public bool IsNetwork;
        public bool OnlyServer;
        public bool IsSecret;
        public bool AllowInDevBuild;
        public bool RemoteCommand;
        public bool OnlyAdmin;
        public ConsoleEvent action;
        public ConsoleEventFailable actionFailable;
        public ConsoleOptionsFetcher m_tabOptionsFetcher;
        public List<string> m_tabOptions;

        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false, bool isNetwork = false, bool onlyServer = false, bool isSecret = false, bool allowInDevBuild = false, ConsoleOptionsFetcher optionsFetcher = null, bool alwaysRefreshTabOptions = false, bool remoteCommand = false, bool onlyAdmin = false)
        {
            Command = command.ToLowerInvariant(); Description = description; this.action = action;
            IsCheat = isCheat; IsNetwork = isNetwork; OnlyServer = onlyServer; IsSecret = isSecret; AllowInDevBuild = allowInDevBuild;
            m_tabOptionsFetcher = optionsFetcher; RemoteCommand = remoteCommand; OnlyAdmin = onlyAdmin;
            commands[Command] = this;
        }

        public ConsoleCommand(string command, string description, ConsoleEventFailable action, bool isCheat = false, bool isNetwork = false, bool onlyServer = false, bool isSecret = false, bool allowInDevBuild = false, ConsoleOptionsFetcher optionsFetcher = null, bool alwaysRefreshTabOptions = false, bool remoteCommand = false, bool onlyAdmin = false)
        {
            Command = command.ToLowerInvariant(); Description = description; actionFailable = action;
            IsCheat = isCheat; IsNetwork = isNetwork; OnlyServer = onlyServer; IsSecret = isSecret; AllowInDevBuild = allowInDevBuild;
            m_tabOptionsFetcher = optionsFetcher; RemoteCommand = remoteCommand; OnlyAdmin = onlyAdmin;
            commands[Command] = this;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public List<string> GetTabOptions()
        {
            if (m_tabOptions == null && m_tabOptionsFetcher != null) m_tabOptions = m_tabOptionsFetcher();
            return m_tabOptions;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RunAction(ConsoleEventArgs args)
        {
            if (args.Length >= 2) { List<string> opts = GetTabOptions(); if (opts != null) foreach (string o in opts) if (string.Equals(args[1], o, StringComparison.OrdinalIgnoreCase)) { args.Args[1] = o; break; } }
            // A cheat command marks the playing character's profile, as the game does.
            if (IsCheat && Game.instance?.GetPlayerProfile() is PlayerProfile profile) profile.m_usedCheats = true;
            if (action != null) { action(args); return; }
            object r = actionFailable?.Invoke(args);
            if (r is string s && s.Length > 0) args.Context.AddString("<color=#8B0000>Error executing command. " + s + "</color>");
            else if (r is bool b && !b) args.Context.AddString("<color=#8B0000>Error executing command.</color>");
        }

        public bool IsValid(Terminal context, bool skipAllowedCheck = false)
        {
            if (IsCheat && !context.IsCheatsEnabled()) return false;
            if (OnlyServer && ZNet.instance != null && !ZNet.instance.IsServer()) return false;
            return true;
        }

        public bool ShowCommand(Terminal context) => !IsSecret && IsValid(context);
    }

    public static Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();

    // The game's own developer commands: killall kills the non-player characters near the local player, killenemies those
    // of them not on the players' side (not tamed, not player-spawned).
    static Terminal()
    {
        void Kill(ConsoleEventArgs args, bool enemies)
        {
            var near = new List<Character>();
            if (Player.m_localPlayer != null) Character.GetCharactersInRange(Player.m_localPlayer.transform.position, 100f, near);
            int killed = 0;
            foreach (Character c in near.ToArray())
            {
                if (c.IsPlayer() || c.IsDead() || enemies && (c.IsTamed() || c.GetFaction() == Character.Faction.PlayerSpawned)) continue;
                var hit = new HitData();
                hit.m_damage.m_damage = 1E+10f;
                c.Damage(hit);
                killed++;
            }
            args.Context.AddString("Killed " + killed + " creatures.");
        }
        new ConsoleCommand("killall", "kills nearby creatures", args => Kill(args, false), isCheat: true);
        new ConsoleCommand("killenemies", "kills nearby enemies", args => Kill(args, true), isCheat: true);
        new ConsoleCommand("goto", "[x] [z] [y] moves the player to the ground there (the ground below height y, when given)", args =>
        {
            if (args.Length < 3 || Player.m_localPlayer == null || !float.TryParse(args[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float x)
                || !float.TryParse(args[2], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float z)) { args.Context.AddString("goto [x] [z] [y]"); return; }
            Transform player = Player.m_localPlayer.transform;
            float top = args.Length > 3 && float.TryParse(args[3], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float y) ? y : player.position.y + 100f;
            if (Physics.Raycast(new Vector3(x, top, z), Vector3.down, out RaycastHit ground, 1000f)) player.position = ground.point;
            args.Context.AddString("Player at " + player.position);
        }, isCheat: true);
        new ConsoleCommand("spawn", "[name] [amount] spawns in front of the player", args =>
        {
            GameObject prefab = args.Length > 1 && ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(args[1]) : null;
            if (prefab == null || Player.m_localPlayer == null) { args.Context.AddString("Missing object " + (args.Length > 1 ? args[1] : "")); return; }
            int amount = args.Length > 2 && int.TryParse(args[2], out int n) ? n : 1;
            Transform at = Player.m_localPlayer.transform;
            for (int i = 0; i < amount; i++) UnityEngine.Object.Instantiate(prefab, at.position + at.forward * 2f + Vector3.up, Quaternion.identity);
            args.Context.AddString("Spawning object " + args[1]);
        }, isCheat: true);
    }
    // Developer commands ("devcommands"); a host sets this as on a local host with devcommands enabled.
    public static bool m_cheat;
    public static bool m_showTests;
    public List<string> m_chatBuffer = new List<string>();
    public List<string> m_history = new List<string>();
    public string m_lastEntry = "";
    public GameObject m_chatWindow;
    public TMPro.TMP_Text m_output;
    public GuiInputField m_input;

    public virtual void Awake() { }

    public virtual bool IsCheatsEnabled() => m_cheat && (ZNet.instance == null || ZNet.instance.IsServer());

    /// <summary>
    /// Only buffers and logs the line, and nothing is written to m_output, whereas the game's
    /// Terminal redraws its chat text whenever a line is added.
    /// </summary>
    public virtual void AddString(string text)
    {
        m_chatBuffer.Add(text);
        while (m_chatBuffer.Count > 300) m_chatBuffer.RemoveAt(0);
        s_log.Add(text);
    }

    public void AddString(string user, string text, Talker.Type type, bool timestamp = false) => AddString(user + ": " + text);

    // Every line any terminal printed, in order (the host prints and clears it).
    public static readonly List<string> s_log = new List<string>();

    public void TryRunCommand(string text, bool silentFail = false, bool skipAllowedCheck = false)
    {
        string line = text.Trim();
        if (line.Length == 0) return;
        m_history.Add(line);
        var args = new ConsoleEventArgs(line, this);
        if (args.Length == 0) return;
        if (!commands.TryGetValue(args[0].ToLowerInvariant(), out ConsoleCommand cmd))
        {
            if (!silentFail) AddString("Unknown command: " + args[0]);
            return;
        }
        if (!cmd.IsValid(this, skipAllowedCheck))
        {
            if (!silentFail) AddString("'" + cmd.Command + "' is not allowed here.");
            return;
        }
        cmd.RunAction(args);
    }

    public void TryRunCommand(ConsoleEventArgs args, bool silentFail = false, bool skipAllowedCheck = false) => TryRunCommand(args.FullLine, silentFail, skipAllowedCheck);

    public static void Log(object obj) => s_log.Add(obj?.ToString() ?? "");
    public static void LogWarning(object obj) => s_log.Add(obj?.ToString() ?? "");
    public static void LogError(object obj) => s_log.Add(obj?.ToString() ?? "");
}

/// <summary>
/// Holds only a text string here, while the game's GuiInputField is a full TextMesh Pro input
/// field.
/// </summary>
public class GuiInputField : MonoBehaviour { public string text = ""; }

public class Console : Terminal
{
    public static Console instance;
    // Whether the console window may be opened (the game's -console switch).
    public static bool m_consoleEnabled = true;
    public bool m_visible;

    public override void Awake() { base.Awake(); instance = this; }
    public virtual void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsVisible() => instance != null && instance.m_visible;
    public void SetVisible(bool visible) => m_visible = visible;
    public bool IsConsoleEnabled() => m_consoleEnabled;
    public void Print(string text) => AddString(text);
}

// Whether this world or profile ever used cheats; a host sets it, and devcommands on a local host count.
public static class Achievements
{
    public static bool s_cheatedAtAll;
    public static bool IsCheatedAtAll() => s_cheatedAtAll || Terminal.m_cheat;
}
