/*
 * Replaces the minimap's first-join world map generation with a job that samples biomes, forest
 * masks and heights over many frames. It is used only when the game module passes the
 * compatibility check and reflection binds every private member. A last-priority prefix on
 * Minimap.Update drives one Preparation at a time, held in _pending. While it runs, the native
 * Update is skipped and the map is hidden; once it finishes, the map is flagged generated so later
 * frames run natively. A cache hit, an unsupported texture size or a foreign patch on the map
 * methods leaves generation to the game, and the destroy and forced-regeneration patches drop
 * state that no longer belongs to the live map.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using BepInEx.Logging;
using Beyond.Core;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace Beyond.Plugin.Integration;
using World = global::World;

internal static class JoinMinimapPreparation
{
    private static ManualLogSource? _log;
    private static bool _supported;
    private static Preparation? _pending;
    private static Minimap? _loadedMap;
    private static World? _loadedWorld;
    private static PlayerProfile? _loadedProfile;
    private static AccessTools.FieldRef<Minimap, bool>? _generated;
    private static AccessTools.FieldRef<Minimap, float>? _pause;
    private static AccessTools.FieldRef<Minimap, int>? _hiddenFrames;
    private static AccessTools.FieldRef<Minimap, int>? _shownFrames;
    private static AccessTools.FieldRef<Minimap, Texture2D?>? _forestTexture;
    private static AccessTools.FieldRef<Minimap, Texture2D?>? _heightTexture;
    private static Func<Minimap, int, bool>? _loadCache;
    private static Action<Minimap>? _loadMap;
    private static Action<Minimap>? _generate;
    private static Action<Minimap, float, Player>? _explore;
    private static Func<Minimap, Heightmap.Biome, Color>? _pixel;
    private static Func<Minimap, float, float, float, Heightmap.Biome, Color>? _mask;
    private static Action<Minimap, Color32[], Color32[], float[]>? _saveCache;

    /// <summary>
    /// Binds the private Minimap fields and methods by name. Any failure, including an unaudited
    /// module, leaves _supported false, and each patch class's Prepare then returns false so
    /// Harmony applies none of them.
    /// </summary>
    internal static void Initialize(ManualLogSource log)
    {
        _log = log;
        try
        {
            if (!NativeGameCompatibility.ClientModule(typeof(Minimap).Module.ModuleVersionId))
                throw new NotSupportedException("native minimap module was not audited");
            _generated = AccessTools.FieldRefAccess<Minimap, bool>("m_hasGenerated");
            _pause = AccessTools.FieldRefAccess<Minimap, float>("m_pauseUpdate");
            _hiddenFrames = AccessTools.FieldRefAccess<Minimap, int>("m_hiddenFrames");
            _shownFrames = AccessTools.FieldRefAccess<Minimap, int>("m_shownFrames");
            _forestTexture = AccessTools.FieldRefAccess<Minimap, Texture2D?>("m_forestMaskTexture");
            _heightTexture = AccessTools.FieldRefAccess<Minimap, Texture2D?>("m_heightTexture");
            _loadCache = Bind<Func<Minimap, int, bool>>("TryLoadMinimapTextureData", typeof(int));
            _loadMap = Bind<Action<Minimap>>("LoadMapData");
            _generate = Bind<Action<Minimap>>("GenerateWorldMap");
            _explore = Bind<Action<Minimap, float, Player>>("UpdateExplore", typeof(float), typeof(Player));
            _pixel = Bind<Func<Minimap, Heightmap.Biome, Color>>("GetPixelColor", typeof(Heightmap.Biome));
            _mask = Bind<Func<Minimap, float, float, float, Heightmap.Biome, Color>>(
                "GetMaskColor", typeof(float), typeof(float), typeof(float), typeof(Heightmap.Biome));
            _saveCache = Bind<Action<Minimap, Color32[], Color32[], float[]>>(
                "SaveMapTextureDataToDisk", typeof(Color32[]), typeof(Color32[]), typeof(float[]));
            _supported = true;
        }
        catch (Exception ex)
        {
            _supported = false;
            log.LogInfo($"World map preparation remains native: {ex.Message}");
        }
    }

    /// <summary>
    /// AccessTools.Method resolves by name and exact parameter types; a null result becomes
    /// MissingMethodException so Initialize's catch reports it instead of binding a delegate over a
    /// null method.
    /// </summary>
    private static T Bind<T>(string name, params Type[] arguments) where T : Delegate
    {
        MethodInfo method = AccessTools.Method(typeof(Minimap), name, arguments)
            ?? throw new MissingMethodException(typeof(Minimap).FullName, name);
        return AccessTools.MethodDelegate<T>(method);
    }

    /// <summary>
    /// Reports true when another Harmony owner has a prefix, transpiler, finalizer or postfix on a
    /// method the sliced path bypasses or reimplements; the one exception is a named Update postfix
    /// from a module that NativeGameCompatibility accepts.
    /// </summary>
    private static bool HasOtherMapPatches()
    {
        foreach (string method in new[] { "Update", "GenerateWorldMap", "TryLoadMinimapTextureData",
                                          "LoadMapData", "GetPixelColor", "GetMaskColor",
                                          "SaveMapTextureDataToDisk" })
        {
            Patches? patches = Harmony.GetPatchInfo(AccessTools.Method(typeof(Minimap), method));
            if (patches is null) continue;
            foreach (Patch patch in patches.Prefixes) if (!Own(patch)) return true;
            foreach (Patch patch in patches.Transpilers) if (!Own(patch)) return true;
            foreach (Patch patch in patches.Finalizers) if (!Own(patch)) return true;
            foreach (Patch patch in patches.Postfixes)
                if (!Own(patch) && !(method == "Update"
                        && NativeGameCompatibility.MinimapPostfixModule(patch.PatchMethod.Module.ModuleVersionId)
                        && patch.PatchMethod.DeclaringType?.FullName == "PassiveTree.CraftDungeonMap+Minimap_Update"
                        && patch.PatchMethod.Name == "Postfix")) return true;
        }
        return false;
    }

    /// <summary>
    /// Ordinal comparison against this plugin's Harmony ID, so patches made by this plugin never
    /// count as foreign.
    /// </summary>
    private static bool Own(Patch patch) => string.Equals(patch.owner, "mellarel.beyond", StringComparison.Ordinal);

    /// <summary>
    /// Returns the prefix result: true lets native Update run this frame, false skips it while a
    /// sliced preparation is still in progress.
    /// </summary>
    private static bool InitialUpdate(Minimap map)
    {
        // A preparation built for a different map, world, generator, game, profile, size or
        // texture set is dropped before it can write anything, and a new one starts below if still
        // needed.
        if (_pending != null && !_pending.Matches(map))
        {
            _log?.LogInfo("Cancelled obsolete world map preparation before publication.");
            _pending = null;
        }
        // Once m_hasGenerated is set the map belongs to native code; if a pending preparation for
        // this same map was overtaken, only its hidden map is restored.
        if (_generated!(map))
        {
            if (ReferenceEquals(_pending?.Map, map))
            {
                _pending!.RestoreVisibility();
                _pending = null;
            }
            return true;
        }
        // Any missing global, open virtual keyboard or paused update defers to native Update
        // without creating a preparation, so the sliced path starts only when every dependency
        // Preparation reads is present.
        if (ZInput.VirtualKeyboardOpen || _pause!(map) > 0f || SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null
            || Utils.GetMainCamera() == null || WorldGenerator.instance == null
            || ZNet.World == null || Game.instance == null) return true;
        if (_pending is null)
        {
            // Other post-processing can depend on the native one-frame refresh.
            if (!MinimapPreparationRules.SupportedSize(map.m_textureSize, map.m_pixelSize)
                || HasOtherMapPatches()) return true;
            // The cached textures are keyed by world seed; on a hit, loading explored data and
            // setting m_hasGenerated is all the work needed.
            if (_loadCache!(map, ZNet.World.m_seed))
            {
                LoadMapOnce(map); _generated!(map) = true; return true;
            }
            // Exploration and pins load before slicing starts, so the explore update during
            // preparation works against the saved fog.
            LoadMapOnce(map);
            _pending = new Preparation(map);
            _log?.LogInfo("Preparing world map in main-thread slices; native exploration and pins are loaded.");
        }
        Preparation preparation = _pending;
        try
        {
            if (!preparation.Step())
            {
                // Exploration keeps advancing for the local player during the hidden frames,
                // except while the client is inside Beyond or a rift walk.
                Player? preparationPlayer = Player.m_localPlayer;
                if (preparationPlayer != null && BeyondPlugin.Instance?.Runtime?.Client?.IsInsideBeyond != true
                    && BeyondPlugin.Instance?.RiftWalk?.Inside != true) _explore!(map, Time.deltaTime, preparationPlayer);
                // Hiding happens every frame, so a mode change requested meanwhile is captured
                // into _restoreMode and reapplied at the end.
                preparation.HideMap();
                return false;
            }
            // Order matters: the flag is set and _pending cleared before restoring visibility, so
            // the next Update call takes the generated branch.
            _generated!(map) = true;
            _pending = null;
            preparation.RestoreVisibility();
            _log?.LogInfo($"World map preparation complete [{preparation.ElapsedMilliseconds}ms elapsed, {preparation.Frames} frames, largest sampling slice {preparation.LargestSamplingMilliseconds.ToString("F1", CultureInfo.InvariantCulture)}ms].");
            return true;
        }
        catch (Exception ex)
        {
            // An exception during any step discards the partial arrays and lets the game's own
            // GenerateWorldMap produce the full map in one call.
            _pending = null;
            _log?.LogWarning($"Sliced world map preparation failed; finishing through the native generator: {ex.Message}");
            _generate!(map);
            _generated!(map) = true;
            preparation.RestoreVisibility();
            return true;
        }
    }

    /// <summary>
    /// LoadMapData runs once per combination of map, world and profile references; retries on the
    /// same combination skip the reload, and DestroyMap clears this key.
    /// </summary>
    private static void LoadMapOnce(Minimap map)
    {
        PlayerProfile profile = Game.instance!.GetPlayerProfile();
        if (ReferenceEquals(_loadedMap, map) && ReferenceEquals(_loadedWorld, ZNet.World)
            && ReferenceEquals(_loadedProfile, profile)) return;
        _loadMap!(map); _loadedMap = map;
        _loadedWorld = ZNet.World; _loadedProfile = profile;
    }

    /// <summary>
    /// Holds the buffers and references for one sliced generation; Step advances one stage per call
    /// and returns true only after the cache stage.
    /// </summary>
    private sealed class Preparation
    {
        internal readonly Minimap Map;
        private readonly World _world;
        private readonly WorldGenerator _generator;
        private readonly Game _game;
        private readonly PlayerProfile _profile;
        private readonly Texture2D _mapTexture;
        private readonly Texture2D _maskTexture;
        private readonly Texture2D _heightTexture;
        private readonly int _size;
        private readonly int _total;
        private readonly float _pixelSize;
        /// <summary>
        /// Allocated in stages 0 to 3, one array per frame, so no single frame pays for all four
        /// allocations of _total elements.
        /// </summary>
        private Color32[] _biomes = null!;
        private Color32[] _masks = null!;
        private Color[] _heights = null!;
        private float[] _savedHeights = null!;
        /// <summary>
        /// Index of the next pixel to sample in row-major order: pixel i is at column i % _size and
        /// row i / _size.
        /// </summary>
        private int _next;
        private int _stage;
        private int _progress;
        /// <summary>
        /// Measures wall time from construction for the completion log, while _slice times only the
        /// current sampling slice.
        /// </summary>
        private readonly Stopwatch _elapsed = Stopwatch.StartNew();
        private readonly Stopwatch _slice = new Stopwatch();
        private Minimap.MapMode _restoreMode;
        internal int Frames { get; private set; }
        internal double LargestSamplingMilliseconds { get; private set; }
        internal long ElapsedMilliseconds => _elapsed.ElapsedMilliseconds;

        internal Preparation(Minimap map)
        {
            Map = map;
            _world = ZNet.World!;
            _generator = WorldGenerator.instance!;
            _game = Game.instance!;
            _profile = _game.GetPlayerProfile();
            _mapTexture = map.m_mapTexture;
            _maskTexture = _forestTexture!(map)!;
            _heightTexture = JoinMinimapPreparation._heightTexture!(map)!;
            _size = map.m_textureSize;
            _pixelSize = map.m_pixelSize;
            // checked makes a texture size whose square exceeds int.MaxValue throw here instead of
            // wrapping.
            _total = checked(_size * _size);
            _restoreMode = map.m_mode;
        }

        internal void HideMap()
        {
            // Only a mode other than None is remembered, because None is what HideMap itself sets
            // and must not overwrite the saved mode.
            if (Map.m_mode != Minimap.MapMode.None) _restoreMode = Map.m_mode;
            Map.SetMapMode(Minimap.MapMode.None);
            Map.m_smallRoot!.SetActive(false);
            Map.m_largeRoot!.SetActive(false);
            // Preserve the native two-frame settling sequence discarded by hiding.
            _shownFrames!(Map) = 0;
            // Math.Min keeps the increment from overflowing: at int.MaxValue the counter stays at
            // int.MaxValue.
            _hiddenFrames!(Map) = Math.Min(int.MaxValue - 1, _hiddenFrames!(Map)) + 1;
        }

        internal void RestoreVisibility()
        {
            if (Map.m_mode != Minimap.MapMode.None) _restoreMode = Map.m_mode;
            Map.SetMapMode(_restoreMode);
            // Game.m_noMap keeps both roots inactive even after the mode is restored.
            Map.m_smallRoot!.SetActive(!Game.m_noMap && Map.m_mode == Minimap.MapMode.Small);
            Map.m_largeRoot!.SetActive(!Game.m_noMap && Map.m_mode == Minimap.MapMode.Large);
        }

        /// <summary>
        /// Every captured reference and size must still be current; this is what lets InitialUpdate
        /// and ForceRegen discard a preparation after a world, profile or texture swap.
        /// </summary>
        internal bool Matches(Minimap map) => Map != null && ReferenceEquals(Map, map)
            && ReferenceEquals(ZNet.World, _world) && ReferenceEquals(WorldGenerator.instance, _generator)
            && _game != null && ReferenceEquals(Game.instance, _game)
            && ReferenceEquals(_game.GetPlayerProfile(), _profile) && map.m_textureSize == _size
            && map.m_pixelSize == _pixelSize && _mapTexture != null && _maskTexture != null
            && _heightTexture != null && ReferenceEquals(map.m_mapTexture, _mapTexture)
            && ReferenceEquals(_forestTexture!(map), _maskTexture)
            && ReferenceEquals(JoinMinimapPreparation._heightTexture!(map), _heightTexture);

        /// <summary>
        /// Stage 4 repeats until _next reaches _total, stages 5 to 7 each upload one texture in its
        /// own frame, and stage 8 replaces the disk cache; a run therefore takes four allocation
        /// frames, one or more sampling frames, three upload frames and one save frame.
        /// </summary>
        internal bool Step()
        {
            Frames++;
            switch (_stage)
            {
                case 0: _biomes = new Color32[_total]; _stage++; return false;
                case 1: _masks = new Color32[_total]; _stage++; return false;
                case 2: _heights = new Color[_total]; _stage++; return false;
                case 3: _savedHeights = new float[_total]; _stage++; return false;
                case 4: Sample(); if (_next == _total) _stage++; return false;
                case 5: _maskTexture.SetPixels32(_masks); _maskTexture.Apply(); _stage++; return false;
                case 6: _mapTexture.SetPixels32(_biomes); _mapTexture.Apply(); _stage++; return false;
                case 7: _heightTexture.SetPixels(_heights); _heightTexture.Apply(); _stage++; return false;
                case 8:
                    // The old cache for this world name is deleted even when local storage is not
                    // full and nothing new is saved.
                    Minimap.DeleteMapTextureData(_world.m_name);
                    if (FileHelpers.LocalStorageSupport == LocalStorageSupport.Full)
                        _saveCache!(Map, _masks, _biomes, _savedHeights);
                    _stage++; return true;
                default: return true;
            }
        }

        private void Sample()
        {
            int sliceStart = _next;
            // MinimapPreparationRules sets the slice bound and decides when to yield, so a slice
            // may end early on time or at sliceEnd.
            int sliceEnd = MinimapPreparationRules.EndOfSlice(sliceStart, _total);
            _slice.Restart();
            while (_next < sliceEnd)
            {
                // Example: with _size 2048, _next 4100 gives row 2 and column 4.
                int y = _next / _size;
                float worldX = MinimapPreparationRules.Coordinate(_next % _size, _size, _pixelSize);
                float worldZ = MinimapPreparationRules.Coordinate(y, _size, _pixelSize);
                Heightmap.Biome biome = _generator.GetBiome(worldX, worldZ, 0.02f, false);
                float height = _generator.GetBiomeHeight(biome, worldX, worldZ, out _, false, true);
                _biomes[_next] = _pixel!(Map, biome);
                _masks[_next] = _mask!(Map, worldX, worldZ, height, biome);
                // Height goes into the red channel of the height texture and also into a float
                // array for the disk cache.
                _heights[_next].r = height;
                _savedHeights[_next] = height;
                _next++;
                // Do not call the global clock on every pixel.
                if (((_next - sliceStart) & 127) != 0) continue;
                // The time check runs only when the slice count is a multiple of 128, that is when
                // its low seven bits are zero.
                if (MinimapPreparationRules.TimeToYield(_next - sliceStart, _slice.Elapsed.TotalMilliseconds)) break;
            }
            LargestSamplingMilliseconds = Math.Max(LargestSamplingMilliseconds, _slice.Elapsed.TotalMilliseconds);
            // Progress is counted in quarters from 0 to 4, so a log line appears at most once per
            // 25%; for example, _next at 60% of _total gives 2 and logs 50%.
            int progress = _next * 4 / _total;
            if (progress <= _progress) return;
            _progress = progress;
            _log?.LogInfo($"World map sampling {Math.Min(100, progress * 25)}%.");
        }
    }

    /// <summary>
    /// Priority.Last makes this prefix run after other prefixes on Update.
    /// </summary>
    [HarmonyPatch(typeof(Minimap), nameof(Minimap.Update))]
    private static class InitialMapUpdate
    {
        private static bool Prepare() => _supported;
        [HarmonyPriority(Priority.Last)]
        private static bool Prefix(Minimap __instance) => InitialUpdate(__instance);
    }

    /// <summary>
    /// Clearing on destroy means a recreated Minimap neither inherits a preparation nor skips
    /// LoadMapData.
    /// </summary>
    [HarmonyPatch(typeof(Minimap), nameof(Minimap.OnDestroy))]
    private static class DestroyMap
    {
        private static bool Prepare() => _supported;
        private static void Prefix(Minimap __instance)
        {
            if (ReferenceEquals(_pending?.Map, __instance)) _pending = null;
            if (ReferenceEquals(_loadedMap, __instance))
            {
                _loadedMap = null;
                _loadedWorld = null;
                _loadedProfile = null;
            }
        }
    }

    /// <summary>
    /// After the game's ForceRegen, a matching pending preparation is abandoned and its hidden map
    /// restored; setting the flag makes the next Update take the generated branch.
    /// </summary>
    [HarmonyPatch(typeof(Minimap), nameof(Minimap.ForceRegen))]
    private static class NativeRegeneration
    {
        private static bool Prepare() => _supported;
        private static void Postfix(Minimap __instance)
        {
            if (_pending?.Matches(__instance) != true) return;
            Preparation cancelled = _pending; _pending = null;
            _generated!(__instance) = true;
            cancelled.RestoreVisibility();
        }
    }
}
