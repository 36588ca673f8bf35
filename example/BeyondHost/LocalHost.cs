using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace BeyondHost
{
    /// <summary>
    /// Does the host's part: a local host world as the game sets it up, the mod loader's entries and
    /// start of the plug-in, Jotunn's registration events, the console, and the engine's frames.
    /// </summary>
    public sealed class LocalHost : IDisposable
    {
        private readonly List<string> _log = new List<string>();
        private GameObject _plugin;
        private UnitySynchronizationContext _gameThread;
        private readonly System.Runtime.CompilerServices.ConditionalWeakTable<MonoBehaviour, object> _started = new System.Runtime.CompilerServices.ConditionalWeakTable<MonoBehaviour, object>();

        public LocalHost(string folder)
        {
            Directory.CreateDirectory(folder);
            Paths.GameRootPath = Path.Combine(folder, "game");
            Utils.SetSaveDataPath(Path.Combine(folder, "save"));
            Environment.SetEnvironmentVariable("BEYOND_LOCAL_DATA", Path.Combine(folder, "local"));
            BepInEx.Logging.Logger.LineWritten += _log.Add;
            // The game's own world: this machine hosts it, with developer commands on.
            var world = new GameObject("_NetScene");
            world.AddComponent<ZNet>().SetupLocalHost(new World("HostWorld", "HostSeed") { m_uid = WorldId(folder) });
            world.AddComponent<ZNetScene>();
            world.AddComponent<ObjectDB>();
            world.AddComponent<ZoneSystem>().SetLocationIcon("StartTemple", Vector3.zero);
            world.AddComponent<Pathfinding>();
            world.AddComponent<Game>().SetPlayerProfile(new PlayerProfile("Host") { m_playerID = 1001 });
            world.AddComponent<global::Console>();
            world.AddComponent<SteamManager>(); // the game's Steam client, signed in as the local user
            Terminal.m_cheat = true;
            // The local character enters the world from the game's Player prefab, carrying one plain weapon; the game respawns it from the same prefab.
            Game.instance.m_playerPrefab = ZNetScene.instance.GetPrefab("Player");
            var player = UnityEngine.Object.Instantiate(Game.instance.m_playerPrefab, Vector3.zero, Quaternion.identity).GetComponent<Player>();
            player.m_playerID = 1001;
            player.SetLocalPlayer();
            player.EquipItem(player.GetInventory().AddItem("SwordIron", 1, 1, 0, 1001, "Host"));
            // Jotunn's entry and its GUI canvases, as once the game's menu scene is up.
            Chainloader.PluginInfos["com.jotunn.jotunn"] = new PluginInfo { Metadata = new BepInPlugin("com.jotunn.jotunn", "Jotunn", "2.30.2") };
            GUIManager.CreateCustomGUI();
            _gameThread = UnitySynchronizationContext.InitializeSynchronizationContext();
            MakeGround();
        }

        /// <summary>The world's id, kept in its file as the game keeps it, so the records keyed to the world last between runs.</summary>
        private static long WorldId(string folder)
        {
            string file = Path.Combine(folder, "save", "worlds_local", "HostWorld.fwl");
            if (File.Exists(file) && long.TryParse(File.ReadAllText(file), out long id)) return id;
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            id = Utils.GenerateUID();
            File.WriteAllText(file, id.ToString(System.Globalization.CultureInfo.InvariantCulture));
            return id;
        }

        /// <summary>The world's flat ground: a terrain collider whose top stands 2 m above the water, with the local player on it.</summary>
        private static void MakeGround()
        {
            float top = ZoneSystem.instance.m_waterLevel + 2f;
            var ground = new GameObject("Terrain") { layer = LayerMask.NameToLayer("terrain") };
            ground.AddComponent<BoxCollider>().size = new Vector3(20000f, 10f, 20000f);
            ground.transform.position = new Vector3(0f, top - 5f, 0f);
            Player.m_localPlayer.transform.position = new Vector3(0f, top, 0f);
        }

        public IReadOnlyList<string> Log => _log;

        /// <summary>Starts every plug-in class of the assemblies, in order, as the loader would, then raises the game's registration events.</summary>
        public void Start(params Assembly[] assemblies)
        {
            _plugin = new GameObject("BepInEx_Manager");
            _plugin.AddComponent<ThreadingHelper>();
            foreach (Type type in assemblies.SelectMany(a => a.GetTypes()).Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null))
                _plugin.AddComponent(type);
            PrefabManager.InvokeOnVanillaPrefabsAvailable();
            PrefabManager.InvokeOnPrefabsRegistered();
            ItemManager.InvokeOnItemsRegistered();
            ZNet.instance.LoadWorld(); // the world's saved objects, from the save folder the plug-ins set
            // The character enters the world: its profile (its file, when there is one) is read onto the local player.
            Game.instance.GetPlayerProfile().Load();
            Game.instance.GetPlayerProfile().LoadPlayerData(Player.m_localPlayer);
            Tick(3);
        }

        /// <summary>Does a user's action (key, click, type, use, wait, ui) or types the line into the game's console; returns what the console printed and what the action showed.</summary>
        public IReadOnlyList<string> Run(string line)
        {
            Terminal.s_log.Clear();
            string[] words = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            string argument = words.Length > 1 ? words[1].Trim() : "";
            List<string> shown = (words.Length > 0 ? words[0] : "") switch
            {
                "key" => PressKeys(argument),
                "click" => Click(argument),
                "type" => TypeText(argument),
                "use" => Use(argument),
                "wait" => Wait(argument),
                "ui" => Screen(),
                _ => null,
            };
            if (shown == null)
            {
                global::Console.instance.TryRunCommand(line);
                Tick(3);
            }
            return Terminal.s_log.Concat(shown ?? new List<string>()).ToList();
        }

        /// <summary>Presses the keys (joined by +) for one frame, then lets them go.</summary>
        private List<string> PressKeys(string keys)
        {
            var codes = new List<KeyCode>();
            foreach (string name in keys.Split('+'))
            {
                if (!Enum.TryParse(name.Trim(), true, out KeyCode code) || code == KeyCode.None) return new List<string> { "Unknown key: " + name };
                codes.Add(code);
            }
            codes.ForEach(code => Input.SetKey(code, true));
            Tick(1);
            codes.ForEach(code => Input.SetKey(code, false));
            Tick(3);
            return new List<string>();
        }

        /// <summary>Clicks the visible button with that label, else a shown object of that name that takes pointer clicks, as the mouse would; "right" before the label clicks with the right button.</summary>
        private List<string> Click(string label)
        {
            bool right = label.StartsWith("right ", StringComparison.OrdinalIgnoreCase);
            if (right) label = label.Substring(6).Trim();
            Button button = VisibleWindows().SelectMany(w => w.GetComponentsInChildren<Button>())
                .Where(b => Shown(b.transform) && string.Equals(Label(b), label, StringComparison.OrdinalIgnoreCase))
                .OrderBy(b => b.IsInteractable() ? 0 : 1).FirstOrDefault();
            var click = new PointerEventData(EventSystem.current) { button = right ? PointerEventData.InputButton.Right : PointerEventData.InputButton.Left };
            if (button == null)
            {
                GameObject shown = VisibleWindows().SelectMany(w => w.GetComponentsInChildren<Transform>()).Select(t => t.gameObject)
                    .FirstOrDefault(go => go.name == label && Shown(go.transform) && go.GetComponents<IPointerClickHandler>().Length > 0);
                if (shown == null) return new List<string> { "No visible button: " + label };
                foreach (IPointerClickHandler handler in shown.GetComponents<IPointerClickHandler>()) handler.OnPointerClick(click);
                Tick(3);
                return new List<string>();
            }
            if (!button.IsInteractable()) return new List<string> { "The button cannot be pressed now: " + label };
            button.OnPointerClick(click);
            Tick(3);
            return new List<string>();
        }

        /// <summary>Types the text into the focused input field, else the only one shown, a character at a time as a user would.</summary>
        private List<string> TypeText(string text)
        {
            List<InputField> fields = VisibleWindows().SelectMany(w => w.GetComponentsInChildren<InputField>()).Where(f => Shown(f.transform) && f.IsInteractable()).ToList();
            InputField field = fields.FirstOrDefault(f => f.isFocused) ?? (fields.Count == 1 ? fields[0] : null);
            if (field == null) return new List<string> { fields.Count == 0 ? "No visible input field." : "More than one input field is shown and none has focus." };
            field.Select();
            field.ActivateInputField();
            // A field's validator may change or refuse (with '\0') each character.
            foreach (char typed in text)
            {
                char kept = field.onValidateInput?.Invoke(field.text, field.text.Length, typed) ?? typed;
                if (kept != '\0') field.text += kept;
            }
            Tick(3);
            return new List<string>();
        }

        /// <summary>Makes the player use the nearest object of that name, as the game's use key does.</summary>
        private List<string> Use(string name)
        {
            Player player = Player.m_localPlayer;
            GameObject target = player == null ? null : UnityEngine.Object.FindObjectsOfType<Transform>().Select(t => t.gameObject)
                .Where(go => string.Equals(go.name.Replace("(Clone)", ""), name, StringComparison.OrdinalIgnoreCase) && go.GetComponentInParent<Interactable>() != null)
                .OrderBy(go => Vector3.Distance(go.transform.position, player.transform.position)).FirstOrDefault();
            if (target == null) return new List<string> { "Nothing to use here: " + name };
            // The player first walks up to it (to the ground 2 m short of it), as a user would before pressing the use key.
            Vector3 to = target.transform.position, away = player.transform.position - to;
            away.y = 0f;
            if (away.magnitude > 2.5f && Physics.Raycast(to + away.normalized * 2f + Vector3.up * 5f, Vector3.down, out RaycastHit ground, 20f))
                player.transform.position = ground.point;
            Tick(1);
            bool used = player.Interact(target, false, false);
            Tick(3);
            return used ? new List<string>() : new List<string> { "Nothing happens." };
        }

        /// <summary>Runs frames until that many seconds of game time and of real time have passed.</summary>
        private List<string> Wait(string seconds)
        {
            if (!float.TryParse(seconds, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float wait) || wait < 0f)
                return new List<string> { "Wait how many seconds? " + seconds };
            double start = Time.timeAsDouble;
            var clock = System.Diagnostics.Stopwatch.StartNew();
            while (Time.timeAsDouble - start < wait || clock.Elapsed.TotalSeconds < wait)
            {
                Tick(1);
                double ahead = Time.timeAsDouble - start - clock.Elapsed.TotalSeconds;
                if (ahead > 0) Thread.Sleep(TimeSpan.FromSeconds(ahead));
            }
            return new List<string>();
        }

        /// <summary>The text of every visible window: each shown child of a canvas, with its visible texts.</summary>
        private static List<string> Screen()
        {
            var lines = new List<string>();
            foreach (GameObject window in VisibleWindows())
            {
                List<string> texts = window.GetComponentsInChildren<Graphic>().Where(g => Shown(g.transform)).Select(Text)
                    .Where(t => !string.IsNullOrWhiteSpace(t)).ToList();
                if (texts.Count == 0) continue;
                lines.Add("[" + window.name + "]");
                lines.AddRange(texts.Select(t => "  " + t.Replace("\n", "\n  ")));
            }
            return lines.Count > 0 ? lines : new List<string> { "(no window is open)" };
        }

        private static IEnumerable<GameObject> VisibleWindows()
            => UnityEngine.Object.FindObjectsOfType<Canvas>().Where(c => c.rootCanvas == c).SelectMany(c => c.transform.Cast<Transform>())
                .Where(t => Shown(t)).Select(t => t.gameObject);

        // Active, and not faded out by a canvas group on the way up.
        private static bool Shown(Transform t)
        {
            if (!t.gameObject.activeInHierarchy) return false;
            for (; t != null; t = t.parent)
                if (t.GetComponent<CanvasGroup>() is CanvasGroup group && group.alpha <= 0f) return false;
            return true;
        }

        private static string Text(Graphic graphic)
            => Regex.Replace(graphic is Text text ? text.text : graphic is TMPro.TMP_Text tmp ? tmp.text : "", "<[^>]*>", "").Trim();

        private static string Label(Button button)
            => button.GetComponentsInChildren<Graphic>().Select(Text).FirstOrDefault(t => t.Length > 0) ?? "";

        /// <summary>Runs frames as the engine does: Start once before a live behaviour's first Update (one made during a frame waits for the next frame's Start), then Update, LateUpdate and OnGUI of every live behaviour.</summary>
        public void Tick(int frames)
        {
            for (int frame = 0; frame < frames; frame++)
            {
                Time.Advance(0.02f);
                _gameThread.ExecuteTasks();
                foreach (string message in new[] { "Start", "Update", "LateUpdate", "OnGUI" })
                    foreach (MonoBehaviour behaviour in UnityEngine.Object.FindObjectsOfType<MonoBehaviour>())
                        if (behaviour != null && behaviour.isActiveAndEnabled && (message == "Start" ? _started.TryAdd(behaviour, null) : _started.TryGetValue(behaviour, out _)))
                            // As the engine does, a message that throws is logged and the frame goes on.
                            try { behaviour.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)?.Invoke(behaviour, null); }
                            catch (TargetInvocationException error) { Debug.LogException(error.InnerException); }
                Input.EndFrame();
            }
        }

        public void Dispose()
        {
            Game.instance?.SavePlayerProfile(true); // as on logout
            ZNet.instance?.Shutdown(); // the world is saved
            if (_plugin != null) UnityEngine.Object.DestroyImmediate(_plugin);
            BepInEx.Logging.Logger.LineWritten -= _log.Add;
        }
    }
}
