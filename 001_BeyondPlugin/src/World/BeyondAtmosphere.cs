/*
 * Drives a custom atmosphere for the local player while they are inside the trial area, a realm or
 * a rift walk, and puts the game's settings back once they leave. On the first frame that a new
 * EnvMan instance is seen, LateUpdate builds a family of EnvSetup clones from one source
 * environment and registers them in that manager's environment list. Every later frame it works
 * out which setup fits the player's floor, position and state. It then tunes the main camera and
 * RenderSettings fog to match and switches the mist, snow and basin sky helpers on or off. The
 * first active frame captures the fog and camera values that Restore and Dispose put back, and
 * Dispose also takes every registered setup out of the manager's list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Beyond.Plugin.Runtime;
using Beyond.Core;

namespace Beyond.Plugin.World
{
    internal sealed class BeyondAtmosphere : IDisposable
    {
        /// <summary>
        /// Environment names registered with EnvMan; EnvironmentOverride hands these names out, so
        /// they must stay unique within the manager's list.
        /// </summary>
        private const string ArenaName = "mellarel.beyond.island";
        private const string CanyonName = "mellarel.beyond.canyon";
        private const string ForestName = "mellarel.beyond.forest";
        private const string SwampName = "mellarel.beyond.swamp";
        private const string MountainName = "mellarel.beyond.mountain";
        private const string SanctumName = "mellarel.beyond.sanctum";
        private const string ShopName = "mellarel.beyond.stars";
        private const string RiftName = "mellarel.beyond.rift.interior";
        /// <summary>
        /// Helper effects owned here: they are updated each active frame, turned off in Restore and
        /// disposed in Dispose.
        /// </summary>
        private readonly BeyondIslandMist _mist = new();
        private readonly BeyondSnow _snow = new();
        private readonly BasinSky _basinSky = new();
        private readonly TrialWorld _world;
        /// <summary>
        /// Setups for floors 7 to 20, keyed by floor and rebuilt whenever the manager changes.
        /// </summary>
        private readonly Dictionary<int, EnvSetup> _later = new();
        /// <summary>
        /// Landscape variants for floors 1 to 20, used only when _numberedActive is set.
        /// </summary>
        private readonly Dictionary<int, EnvSetup> _numbered = new();
        /// <summary>
        /// One rift setup per lighting band, indexed 0 to 8 by band; the bloodmist array below has
        /// matching indices.
        /// </summary>
        private readonly EnvSetup[] _riftEnvironments = new EnvSetup[9];
        private readonly EnvSetup[] _riftBloodmistEnvironments = new EnvSetup[9];
        /// <summary>
        /// Basin setups keyed by 1, 2, 3, 6, 12 and 13. The refined, dark and painted dictionaries
        /// share these keys, and each is cloned from the one before it.
        /// </summary>
        private readonly Dictionary<int, EnvSetup> _basinEnvironments = new();
        private readonly Dictionary<int, EnvSetup> _paintedBasinEnvironments = new();
        private readonly Dictionary<int, EnvSetup> _darkBasinEnvironments = new();
        private readonly Dictionary<int, EnvSetup> _refinedBasinEnvironments = new();
        private bool _numberedActive;
        private bool _riftActive;
        /// <summary>
        /// Current rift setup, either a plain or a bloodmist band entry, stored by
        /// SelectRiftEnvironment.
        /// </summary>
        private EnvSetup _rift;
        private int _riftBand;
        private bool _basinActive;
        private bool _basinUnderground;
        private bool _basinRefined;
        private bool _basinDarker;
        private bool _basinPainted;
        /// <summary>
        /// The EnvMan these setups were built for; a different instance triggers a full rebuild.
        /// </summary>
        private EnvMan _manager;
        private EnvSetup _arena, _canyon, _forest, _swamp, _mountain, _sanctum, _shop;
        /// <summary>
        /// Base choice by floor when neither the numbered nor the basin variant applies: rift
        /// first, then floors 7 to 20 from _later, then the fixed switch. Floor 0 and any other
        /// unlisted floor fall to the arena setup.
        /// </summary>
        private EnvSetup FloorEnvironment
        {
            get
            {
                if (_riftActive) return _rift;
                if (_later.TryGetValue(_floor, out EnvSetup later)) return later;
                return _floor switch
                {
                    1 => _canyon,
                    2 => _forest,
                    3 or 4 => _swamp,
                    5 => _mountain,
                    6 => _sanctum,
                    _ => _arena
                };
            }
        }
        /// <summary>
        /// Priority order: a numbered landscape, then an above-ground basin variant (painted over
        /// dark over refined over plain), then FloorEnvironment. Example: outside the realm on
        /// floor 3, _numbered[3] ("landscape.3", cloned from the swamp) wins. Inside a basin on
        /// floor 5, no basin key matches, so FloorEnvironment picks _mountain.
        /// </summary>
        private EnvSetup SelectedEnvironment => _numberedActive && _numbered.TryGetValue(_floor, out EnvSetup numbered) ? numbered : _basinActive && !_basinUnderground && (_basinPainted ? _paintedBasinEnvironments : _basinDarker ? _darkBasinEnvironments : _basinRefined ? _refinedBasinEnvironments : _basinEnvironments).TryGetValue(_floor, out EnvSetup basin) ? basin : FloorEnvironment;
        /// <summary>
        /// Name of the environment that should be shown, or null while inactive. In a rift this
        /// re-selects the band through NativeRiftEnvironment; in the shop it is the shop name.
        /// </summary>
        public string EnvironmentOverride => _active ? (_riftActive ? NativeRiftEnvironment(EnvMan.instance)?.m_name : _inShop ? ShopName : SelectedEnvironment?.m_name) : null;
        /// <summary>
        /// Values captured from the camera and from RenderSettings before they are changed, so
        /// Restore can put them back.
        /// </summary>
        private Camera _camera;
        private CameraClearFlags _clear;
        private Color _background;
        private float _far;
        private bool _active;
        private bool _inShop;
        private int _floor;
        private bool _fog;
        private FogMode _fogMode;
        private float _fogDensity;
        private Color _fogColor;
        public BeyondAtmosphere(TrialWorld world)
        {
            _world = world;
        }
        public void LateUpdate()
        {
            var player = Player.m_localPlayer;
            bool inRealm = BeyondPlugin.Instance?.Runtime?.Realm?.Inside ?? false;
            bool inRift = BeyondPlugin.Instance?.RiftWalk?.Inside ?? false;
            // The single | operators evaluate all three checks. The player counts as inside only
            // when alive and either in the trial area, in the realm or in a rift.
            bool inTrial = player != null && !player.IsDead() && (_world.IsBeyond(player.transform.position) | inRealm | inRift);
            if (!inTrial) { Restore(); return; }
            if (EnvMan.instance == null) return;

            // Rebuilds everything when EnvMan changes, which also covers the first frame after
            // load. The bloodmist array is cleared first because it is refilled per band below.
            if (_manager != EnvMan.instance)
            {
                Array.Clear(_riftBloodmistEnvironments, 0, _riftBloodmistEnvironments.Length);
                _manager = EnvMan.instance;
                // Source template: the environment whose name contains "mist" with the highest day
                // fog density, or the manager's first environment if none matches.
                EnvSetup source = _manager.m_environments.Where(e => e.m_name.IndexOf("mist", StringComparison.OrdinalIgnoreCase) >= 0).OrderByDescending(e => e.m_fogDensityDay).FirstOrDefault() ?? _manager.m_environments.First();
                _arena = Create(source, ArenaName, false);
                _shop = Create(source, ShopName, true);
                _canyon = CreateCanyon(source);
                _forest = CreateForest(source);
                _swamp = CreateSwamp(source);
                _riftBand = 0;
                // Builds nine rift bands from RiftLightingPolicy palettes. Ambient, fog and sun
                // colours are flattened across all times of day, and the sun-fog colours copy the
                // fog colour. Band 0 gets the plain rift name and band N gets ".exposure"+N.
                for (int band = 0; band < _riftEnvironments.Length; band++)
                {
                    RiftLightPalette palette = RiftLightingPolicy.ForBand(band);
                    EnvSetup rift = Create(source, band == 0 ? RiftName : RiftName + ".exposure" + band, false);
                    Color colour;
                    rift.m_ambColorNight = colour = RiftColour(palette.Ambient);
                    rift.m_ambColorDay = colour;
                    rift.m_fogColorNight = colour = RiftColour(palette.Fog);
                    rift.m_fogColorDay = rift.m_fogColorMorning = rift.m_fogColorEvening = colour;
                    // The chained assignment copies the fog colour just set into all four sun-fog
                    // slots.
                    rift.m_fogColorSunNight = colour = rift.m_fogColorDay;
                    rift.m_fogColorSunDay = rift.m_fogColorSunMorning = rift.m_fogColorSunEvening = colour;
                    float density;
                    rift.m_fogDensityNight = density = palette.FogDensity;
                    rift.m_fogDensityDay = rift.m_fogDensityMorning = rift.m_fogDensityEvening = density;
                    rift.m_sunColorNight = colour = RiftColour(palette.Sun);
                    rift.m_sunColorDay = rift.m_sunColorMorning = rift.m_sunColorEvening = colour;
                    // The density local is reused here to carry the palette's directional light
                    // intensity.
                    rift.m_lightIntensityNight = density = palette.DirectionalIntensity;
                    rift.m_lightIntensityDay = density;
                    _riftEnvironments[band] = rift;
                    _manager.m_environments.Add(rift);
                    // The bloodmist twin is kept only in its array; it is not added to the
                    // manager's list.
                    _riftBloodmistEnvironments[band] = CreateRiftBloodmist(rift);
                }
                _rift = _riftEnvironments[0];
                _manager.m_environments.Add(_arena);
                _manager.m_environments.Add(_shop);
                _manager.m_environments.Add(_canyon);
                _manager.m_environments.Add(_forest);
                _manager.m_environments.Add(_swamp);
                _mountain = CreateMountain(source, false);
                _sanctum = CreateMountain(source, true);
                _manager.m_environments.Add(_mountain);
                _manager.m_environments.Add(_sanctum);
                _later.Clear();
                // Floor mapping: 13 and 14 use a plain mountain with snow and denser fog, 7, 8, 11
                // and 12 use canyon, and 9 and 17 use forest. The rest (10, 15, 16, 18, 19, 20)
                // use the dark sanctum variant. The base name given by the Create helpers is then
                // replaced with a per-floor name.
                for (int floor = 7; floor <= 20; floor++)
                {
                    EnvSetup s = floor is 13 or 14 ? CreateMountain(source, false)
                        : floor is 7 or 8 or 11 or 12 ? CreateCanyon(source)
                        : floor is 9 or 17 ? CreateForest(source) : CreateMountain(source, true);
                    s.m_name = "mellarel.beyond.floor" + floor;
                    if (floor is 13 or 14)
                    {
                        s.m_snowBuildup = 1f;
                        s.m_fogDensityDay = s.m_fogDensityNight = 0.008f;
                    }
                    // Floors 11, 12 and 18 get a reddish ambient on top of their base setup.
                    if (floor is 11 or 12 or 18)
                        s.m_ambColorDay = s.m_ambColorNight = new Color(0.43f, 0.22f, 0.16f);
                    _later.Add(floor, s);
                    _manager.m_environments.Add(s);
                }
                // Basins start from the game's "Clear" environment when one exists; otherwise they
                // start from the matching floor setup. Floors 12 and 13 read from _later, so that
                // loop must run first.
                EnvSetup clear = _manager.m_environments.FirstOrDefault(e => e.m_name == "Clear");
                _basinEnvironments.Clear(); _refinedBasinEnvironments.Clear(); _darkBasinEnvironments.Clear(); _paintedBasinEnvironments.Clear();
                foreach (int number in new[] { 1, 2, 3, 6, 12, 13 })
                {
                    EnvSetup skin = number == 1 ? _canyon
                        : number == 2 ? _forest
                        : number == 3 ? _swamp
                        : number == 6 ? _sanctum
                        : _later[number];
                    EnvSetup basin = (clear ?? skin).Clone();
                    basin.m_name = "mellarel.beyond.basin." + number;
                    basin.m_default = false;
                    basin.m_alwaysDark = false;
                    basin.m_envObject = null;
                    basin.m_psystems = Array.Empty<GameObject>();
                    basin.m_ambientLoop = null;
                    basin.m_ambientList = "";
                    // Strips weather, sound and particle effects so basins behave like open, calm
                    // terrain.
                    basin.m_isWet = basin.m_isCold = basin.m_isColdAtNight = basin.m_isFreezing = basin.m_isFreezingAtNight = false;
                    basin.m_rainCloudAlpha = 0f;
                    basin.m_windMin = basin.m_windMax = 0f;
                    basin.m_snowBuildup = number == 13 ? 1f : 0;
                    basin.m_ambColorDay = new Color(0.62f, 0.67f, 0.71f);
                    basin.m_ambColorNight = new Color(0.34f, 0.42f, 0.53f);
                    // Overrides the default day ambient just set for every key except 6, which
                    // keeps (0.62, 0.67, 0.71).
                    basin.m_ambColorDay = number == 1 ? new Color(0.72f, 0.66f, 0.56f)
                        : number == 2 ? new Color(0.60f, 0.70f, 0.63f)
                        : number == 3 ? new Color(0.62f, 0.68f, 0.57f)
                        : number == 12 ? new Color(0.70f, 0.63f, 0.58f)
                        : number == 13 ? new Color(0.74f, 0.80f, 0.89f) : basin.m_ambColorDay;
                    Color fog = number == 1 ? new Color(0.67f, 0.62f, 0.53f)
                        : number == 2 ? new Color(0.46f, 0.57f, 0.49f)
                        : number == 3 ? new Color(0.52f, 0.58f, 0.46f)
                        : number == 12 ? new Color(0.58f, 0.51f, 0.46f)
                        : number == 13 ? new Color(0.64f, 0.73f, 0.83f)
                        : new Color(0.57f, 0.64f, 0.70f);
                    // Only day, morning and evening fog colours are nudged toward the tint, by 18%
                    // and 12%; the night fog colour stays as cloned.
                    basin.m_fogColorDay = Color.Lerp(basin.m_fogColorDay, fog, 0.18f);
                    basin.m_fogColorMorning = Color.Lerp(basin.m_fogColorMorning, fog, 0.12f);
                    basin.m_fogColorEvening = Color.Lerp(basin.m_fogColorEvening, fog, 0.12f);
                    basin.m_fogDensityDay = basin.m_fogDensityMorning = basin.m_fogDensityEvening = 0.0017f;
                    basin.m_fogDensityNight = 0.002f;
                    // Light intensity is raised to at least 1.05 by day and 0.42 by night, but
                    // never lowered.
                    basin.m_lightIntensityDay = Math.Max(basin.m_lightIntensityDay, 1.05f);
                    basin.m_lightIntensityNight = Math.Max(basin.m_lightIntensityNight, 0.42f);
                    basin.m_sunColorNight = new Color(0.62f, 0.72f, 0.9f);
                    // With a Clear base these cloud and sun-angle values are copied from the same
                    // source, so they change nothing. The block only matters if clear exists, and
                    // then they match Clear.
                    if (clear != null)
                    {
                        basin.m_cloudOpacityDay = clear.m_cloudOpacityDay;
                        basin.m_cloudOpacityNight = clear.m_cloudOpacityNight;
                        basin.m_cloudOpacityMorning = clear.m_cloudOpacityMorning;
                        basin.m_cloudOpacityEvening = clear.m_cloudOpacityEvening;
                        basin.m_sunAngle = clear.m_sunAngle;
                    }
                    _basinEnvironments.Add(number, basin);
                    _manager.m_environments.Add(basin);
                    // The refined, dark and painted variants each clone the previous one, so their
                    // changes stack. For example, painted day light is 0.76 × 0.93 ≈ 0.707.
                    EnvSetup refined = basin.Clone();
                    refined.m_name = basin.m_name + ".detail3";
                    refined.m_ambColorDay = Color.Lerp(basin.m_ambColorDay, new Color(0.63f, 0.65f, 0.64f), 0.35f);
                    refined.m_ambColorNight = Color.Lerp(basin.m_ambColorNight, new Color(0.37f, 0.40f, 0.44f), 0.55f);
                    refined.m_lightIntensityNight = 0.34f; refined.m_lightIntensityDay = 1.0f;
                    refined.m_sunColorNight = new Color(0.7f, 0.75f, 0.82f);
                    _refinedBasinEnvironments.Add(number, refined); _manager.m_environments.Add(refined);
                    EnvSetup dark = refined.Clone();
                    dark.m_name = basin.m_name + ".world4";
                    dark.m_ambColorDay = new Color(0.40f, 0.44f, 0.45f); dark.m_ambColorNight = new Color(0.23f, 0.27f, 0.32f);
                    dark.m_lightIntensityDay = 0.76f; dark.m_lightIntensityNight = 0.23f;
                    dark.m_sunColorDay *= 0.86f; dark.m_sunColorNight *= 0.88f;
                    _darkBasinEnvironments.Add(number, dark); _manager.m_environments.Add(dark);
                    EnvSetup painted = dark.Clone();
                    painted.m_name = basin.m_name + ".paint6";
                    painted.m_ambColorDay *= 0.94f; painted.m_ambColorNight *= 0.95f;
                    painted.m_lightIntensityDay *= 0.93f; painted.m_lightIntensityNight *= 0.95f;
                    _paintedBasinEnvironments.Add(number, painted); _manager.m_environments.Add(painted);
                }
                _numbered.Clear();
                // Numbered landscapes for floors 1 to 20 reuse _later for 7 to 20. Floor 4 maps to
                // swamp, 5 to mountain and 6 to sanctum.
                for (int number = 1; number <= 20; number++)
                {
                    EnvSetup skin = _later.TryGetValue(number, out EnvSetup quest) ? quest
                        : number == 1 ? _canyon
                        : number == 2 ? _forest
                        : number is 3 or 4 ? _swamp
                        : number == 5 ? _mountain : _sanctum;
                    EnvSetup landscape = skin.Clone();
                    landscape.m_name = "mellarel.beyond.landscape." + number;
                    // Pulls ambient 18% toward grey, then darkens it. Example: canyon red 0.68
                    // becomes 0.68 + (0.34 − 0.68) × 0.18 = 0.6188, and 0.6188 × 0.92 ≈ 0.569.
                    landscape.m_ambColorDay = Color.Lerp(skin.m_ambColorDay, new Color(0.34f, 0.37f, 0.39f), 0.18f) * 0.92f;
                    landscape.m_ambColorNight = Color.Lerp(skin.m_ambColorNight, new Color(0.26f, 0.29f, 0.33f), 0.18f) * 0.90f;
                    landscape.m_lightIntensityDay *= 0.94f; landscape.m_lightIntensityNight *= 0.92f;
                    // Fog density drops by 18%; canyon's 0.009 becomes 0.00738.
                    landscape.m_fogDensityDay *= 0.82f; landscape.m_fogDensityNight *= 0.82f;
                    if (NumberedGroundArt.Snow(number)) landscape.m_snowBuildup = 1f;
                    _numbered.Add(number, landscape); _manager.m_environments.Add(landscape);
                }
            }

            // The fog snapshot is taken only on the first active frame, so later frames don't
            // record the values this class wrote itself.
            if (!_active)
            {
                _fog = RenderSettings.fog; _fogMode = RenderSettings.fogMode;
                _fogDensity = RenderSettings.fogDensity; _fogColor = RenderSettings.fogColor;
            }
            _active = true;
            _riftActive = inRift;
            _inShop = !inRealm && !inRift && _world.IsShop(player.transform.position);
            // In a rift the floor is forced to 0, inside the realm the realm chooses it, and
            // elsewhere the world's selected floor is used.
            _floor = inRift ? 0 : inRealm ? BeyondPlugin.Instance.Runtime.Realm.EnvironmentFloor : _world.SelectedFloor;
            // A rift updates the band and _rift every frame, and leaving a rift resets the band to
            // 0.
            if (inRift) SelectRiftEnvironment(player);
            else _riftBand = 0;
            // Numbered landscapes apply only in the normal trial area, on a floor above 0.
            _numberedActive = !inRealm && !inRift && !_inShop && _floor > 0;
            // Basin flags nest: the current basin is painted and also darker; revisions 4 and 5
            // are darker; darker or revision 3 is refined. SelectedEnvironment checks painted
            // first, so the most specific variant wins.
            bool shared = inRealm && SharedRealmWorld.ContainsBasin(player.transform.position);
            _basinPainted = shared && SharedRealmWorld.ContainsCurrentBasin(player.transform.position);
            _basinActive = shared;
            _basinDarker = shared && (SharedRealmWorld.ContainsCurrentBasin(player.transform.position) ||
                SharedRealmWorld.ContainsRevision4Basin(player.transform.position) || SharedRealmWorld.ContainsRevision5Basin(player.transform.position));
            _basinRefined = shared && (SharedRealmWorld.ContainsRevision3Basin(player.transform.position) || _basinDarker);
            // Position relative to the basin origin, handed to whichever layout owns the basin.
            // Any other basin counts as underground more than 10 units below its origin.
            Vector3 local = player.transform.position - SharedRealmWorld.BasinOriginAt(player.transform.position);
            _basinUnderground = shared && (SharedRealmWorld.ContainsCurrentBasin(player.transform.position)
                ? FracturedBasinLayout.IsUnderground(local.x, local.y, local.z)
                : SharedRealmWorld.ContainsRevision5Basin(player.transform.position)
                    ? BasinRevision5Layout.IsUnderground(local.x, local.y, local.z)
                    : SharedRealmWorld.ContainsRevision4Basin(player.transform.position)
                        ? BasinRevision4Layout.IsUnderground(local.x, local.y, local.z)
                        : SharedRealmWorld.ContainsRevision3Basin(player.transform.position)
                            ? BasinRevision3Layout.IsUnderground(local.x, local.y, local.z)
                            : SharedRealmWorld.ContainsRevision2Basin(player.transform.position)
                                ? BasinRevision2Layout.IsUnderground(local.x, local.y, local.z)
                                : local.y < -10f);
            // Mist shows only on floor 0 outside rift and shop; snow shows on floors 13 and 14 or
            // on numbered floor 5.
            _mist.Update(!inRift && !_inShop && _floor == 0, _world.Arena);
            _snow.Update(!inRift && !_inShop && (_floor is 13 or 14 || (_numberedActive && _floor == 5)), player.transform.position);
            EnvSetup targetenv = _inShop ? _shop : SelectedEnvironment;
            // Bloodmist counts only when the chosen rift setup is this band's bloodmist twin and
            // the rift walk reports it visible. In that case the current fog colour is kept as the
            // sky colour.
            bool riftBloodmist = inRift && ReferenceEquals(targetenv, _riftBloodmistEnvironments[_riftBand]) &&
                (BeyondPlugin.Instance?.RiftWalk?.BloodmistVisible == true);
            Color skyColour = riftBloodmist ? RenderSettings.fogColor : targetenv.m_fogColorDay;
            // In the realm's preview strip outside a basin, the z offset picks a 128-unit section
            // (section × 128 − 65 sets the sample point). That section's floor fog colour is then
            // blended in by the layout's transition factor: a factor of 0 gives the preview colour
            // and 1 gives the normal sky.
            if (inRealm && !shared && SharedRealmWorld.ContainsPreview(player.transform.position))
            {
                float az = player.transform.position.z - SharedRealmWorld.LegacyPreviewOrigin.z;
                int section = LandscapePreviewLayout.Section(az);
                if (section > 0)
                {
                    int number = LandscapePreviewLayout.EnvironmentFloor(section * 128 - 65);
                    EnvSetup preview = _later.TryGetValue(number, out EnvSetup quest) ? quest
                        : number == 1 ? _canyon : number == 2 ? _forest : number == 3 ? _swamp : number == 6 ? _sanctum : _mountain;
                    if (preview != null) skyColour = Color.Lerp(preview.m_fogColorDay, skyColour, LandscapePreviewLayout.Transition(az));
                }
            }

            var cam = Camera.main;
            // If the main camera changes, the old camera is restored before the new one's settings
            // are captured, so each camera gets its own values back.
            if (cam != _camera)
            {
                RestoreCamera();
                _camera = cam;
                if (_camera != null) { _clear = _camera.clearFlags; _background = _camera.backgroundColor; _far = _camera.farClipPlane; }
            }
            if (_camera != null)
            {
                _camera.clearFlags = shared ? CameraClearFlags.Skybox : CameraClearFlags.SolidColor;
                // Shop and floor 0 use a fixed near-black violet background; other cases use the
                // computed sky colour.
                _camera.backgroundColor = _riftActive ? skyColour : _inShop || _floor == 0 ? new Color(0.009f, 0.006f, 0.022f) : skyColour;
                // Far clip priority: rift 500, basin 1600, realm 650, shop 90, floor 0 160,
                // otherwise 210.
                _camera.farClipPlane = _riftActive ? 500f : shared ? 1600 : inRealm ? 650 : _inShop ? 90 : _floor == 0 ? 160 : 210;
            }
            _basinSky.Update(shared ? _camera : null);
            RenderSettings.fog = true;
            RenderSettings.fogMode = FogMode.ExponentialSquared;
            // Basins and visible bloodmist leave the fog colour as it is, and bloodmist also
            // leaves the fog density. Other cases use the sky colour and a density of 0.0017 for
            // basins, 0.0025 for the realm, or the target's day value.
            if (!shared && !riftBloodmist) RenderSettings.fogColor = skyColour;
            if (!riftBloodmist) RenderSettings.fogDensity = shared ? 0.0017f : inRealm ? 0.0025f : targetenv.m_fogDensityDay;
        }

        /// <summary>
        /// Converts a palette tuple into a Unity colour.
        /// </summary>
        private static Color RiftColour((float Red, float Green, float Blue) colour)
            => new(colour.Red, colour.Green, colour.Blue);

        /// <summary>
        /// Asks the rift walk for outdoor exposure at the player (0 when no service exists), and
        /// passes the previous band to the policy. It then stores and returns the bloodmist or
        /// plain setup for the new band.
        /// </summary>
        private EnvSetup SelectRiftEnvironment(Player player)
        {
            RiftWalkService riftWalk = BeyondPlugin.Instance?.RiftWalk;
            float exposure = riftWalk?.OutdoorExposureAt(player.transform.position) ?? 0f;
            _riftBand = RiftLightingPolicy.SelectBand(exposure, _riftBand);
            return _rift = riftWalk?.BloodmistVisible == true ? _riftBloodmistEnvironments[_riftBand] : _riftEnvironments[_riftBand];
        }

        /// <summary>
        /// Returns a rift setup only while this instance is active in a rift, for the same manager
        /// it built for, and with a living local player inside a rift walk; otherwise it returns
        /// null. Each call can also move the rift band.
        /// </summary>
        internal EnvSetup NativeRiftEnvironment(EnvMan manager)
        {
            Player player;
            if (_active && _riftActive && manager == _manager && (player = Player.m_localPlayer) != null &&
                !player.IsDead() && (BeyondPlugin.Instance?.RiftWalk?.Inside) == true)
                return SelectRiftEnvironment(player);
            return null;
        }

        /// <summary>
        /// Red bloodmist twin of a rift band, with dense fog, strong red light, no aurora and no
        /// particle systems or environment object.
        /// </summary>
        private static EnvSetup CreateRiftBloodmist(EnvSetup source)
        {
            EnvSetup mist = source.Clone();
            mist.m_ambColorDay = new Color(0.62f, 0.24f, 0.21f);
            mist.m_ambColorNight = new Color(0.58f, 0.20f, 0.18f);
            mist.m_fogColorDay = new Color(0.40f, 0.04f, 0.03f);
            mist.m_fogColorMorning = mist.m_fogColorEvening = new Color(0.42f, 0.07f, 0.05f);
            mist.m_fogColorNight = new Color(0.34f, 0.07f, 0.06f);
            mist.m_fogColorSunDay = new Color(0.88f, 0.14f, 0.06f);
            mist.m_fogColorSunMorning = mist.m_fogColorSunEvening = new Color(0.78f, 0.11f, 0.06f);
            mist.m_fogColorSunNight = new Color(0.40f, 0.05f, 0.04f);
            mist.m_fogDensityDay = 0.030f;
            mist.m_fogDensityMorning = mist.m_fogDensityEvening = 0.028f;
            mist.m_fogDensityNight = 0.022f;
            mist.m_sunColorDay = new Color(1f, 0.30f, 0.24f);
            mist.m_sunColorMorning = mist.m_sunColorEvening = new Color(0.92f, 0.24f, 0.18f);
            mist.m_sunColorNight = new Color(0.95f, 0.30f, 0.25f);
            mist.m_lightIntensityDay = 1.5f;
            mist.m_lightIntensityNight = 1.0f;
            mist.m_ambientOcclusionColor = new Color(0.16f, 0f, 0.02f);
            mist.m_auroraIntensityDay = mist.m_auroraIntensityMorning =
                mist.m_auroraIntensityEvening = mist.m_auroraIntensityNight = 0f;
            mist.m_envObject = null;
            mist.m_psystems = Array.Empty<GameObject>();
            mist.m_psystemsOutsideOnly = false;
            return mist;
        }
        /// <summary>
        /// Warm orange canyon with daylight allowed; fog density 0.009 at every time of day.
        /// </summary>
        private static EnvSetup CreateCanyon(EnvSetup source)
        {
            EnvSetup s = Create(source, CanyonName, false);
            s.m_alwaysDark = false;
            s.m_ambColorDay = s.m_ambColorNight = new Color(0.68f, 0.46f, 0.29f);
            s.m_fogColorDay = s.m_fogColorMorning = s.m_fogColorEvening = s.m_fogColorNight = new Color(0.64f, 0.39f, 0.18f);
            s.m_fogColorSunDay = s.m_fogColorSunMorning = s.m_fogColorSunEvening = s.m_fogColorSunNight = s.m_fogColorDay;
            s.m_fogDensityDay = s.m_fogDensityMorning = s.m_fogDensityEvening = s.m_fogDensityNight = 0.009f;
            s.m_sunColorDay = s.m_sunColorMorning = s.m_sunColorEvening = s.m_sunColorNight = new Color(1f, 0.75f, 0.42f);
            s.m_lightIntensityDay = s.m_lightIntensityNight = 0.75f;
            return s;
        }
        /// <summary>
        /// Dim green forest with daylight allowed; fog density 0.012.
        /// </summary>
        private static EnvSetup CreateForest(EnvSetup source)
        {
            EnvSetup s = Create(source, ForestName, false);
            s.m_alwaysDark = false;
            s.m_ambColorDay = s.m_ambColorNight = new Color(0.34f, 0.42f, 0.32f);
            s.m_fogColorDay = s.m_fogColorMorning = s.m_fogColorEvening = s.m_fogColorNight = new Color(0.08f, 0.14f, 0.12f);
            s.m_fogColorSunDay = s.m_fogColorSunMorning = s.m_fogColorSunEvening = s.m_fogColorSunNight = s.m_fogColorDay;
            s.m_fogDensityDay = s.m_fogDensityMorning = s.m_fogDensityEvening = s.m_fogDensityNight = 0.012f;
            s.m_sunColorDay = s.m_sunColorMorning = s.m_sunColorEvening = s.m_sunColorNight = new Color(0.66f, 0.76f, 0.52f);
            s.m_lightIntensityDay = s.m_lightIntensityNight = 0.6f;
            return s;
        }
        /// <summary>
        /// Murky swamp; it keeps alwaysDark from Create and has the densest fog of these, 0.018.
        /// </summary>
        private static EnvSetup CreateSwamp(EnvSetup source)
        {
            EnvSetup s = Create(source, SwampName, false);
            s.m_ambColorDay = s.m_ambColorNight = new Color(0.25f, 0.31f, 0.16f);
            s.m_fogColorDay = s.m_fogColorMorning = s.m_fogColorEvening = s.m_fogColorNight = new Color(0.06f, 0.1f, 0.045f);
            s.m_fogColorSunDay = s.m_fogColorSunMorning = s.m_fogColorSunEvening = s.m_fogColorSunNight = s.m_fogColorDay;
            s.m_fogDensityDay = s.m_fogDensityMorning = s.m_fogDensityEvening = s.m_fogDensityNight = 0.018f;
            s.m_sunColorDay = s.m_sunColorMorning = s.m_sunColorEvening = s.m_sunColorNight = new Color(0.45f, 0.5f, 0.22f);
            s.m_lightIntensityDay = s.m_lightIntensityNight = 0.38f;
            return s;
        }
        /// <summary>
        /// Blue mountain, or with sanctum set a darker, always-dark setup with denser fog (0.012
        /// against 0.008) and weaker light.
        /// </summary>
        private static EnvSetup CreateMountain(EnvSetup source, bool sanctum)
        {
            EnvSetup s = Create(source, sanctum ? SanctumName : MountainName, false);
            s.m_alwaysDark = sanctum;
            s.m_ambColorDay = s.m_ambColorNight = sanctum ? new Color(0.27f, 0.31f, 0.43f) : new Color(0.57f, 0.65f, 0.78f);
            s.m_fogColorDay = s.m_fogColorMorning = s.m_fogColorEvening = s.m_fogColorNight = sanctum
                ? new Color(0.055f, 0.075f, 0.13f) : new Color(0.31f, 0.41f, 0.55f);
            s.m_fogColorSunDay = s.m_fogColorSunMorning = s.m_fogColorSunEvening = s.m_fogColorSunNight = s.m_fogColorDay;
            s.m_fogDensityDay = s.m_fogDensityMorning = s.m_fogDensityEvening = s.m_fogDensityNight = sanctum ? 0.012f : 0.008f;
            s.m_sunColorDay = s.m_sunColorMorning = s.m_sunColorEvening = s.m_sunColorNight = new Color(0.68f, 0.78f, 1f);
            s.m_lightIntensityDay = s.m_lightIntensityNight = sanctum ? 0.45f : 0.8f;
            return s;
        }
        /// <summary>
        /// Base template for every custom setup: a clone with its name set, weather, effects and
        /// sound stripped, always dark, and a violet palette. Non-shop density is max(0.018, half
        /// the source's day density); a source at 0.05 gives 0.025, and one at 0.02 gives 0.018.
        /// </summary>
        private static EnvSetup Create(EnvSetup source, string name, bool shop)
        {
            EnvSetup s = source.Clone();
            s.m_name = name; s.m_default = false;
            s.m_isWet = s.m_isCold = s.m_isColdAtNight = s.m_isFreezing = s.m_isFreezingAtNight = false;
            s.m_snowBuildup = 0f; s.m_alwaysDark = true;
            s.m_envObject = null; s.m_psystems = Array.Empty<GameObject>(); s.m_ambientLoop = null; s.m_ambientList = "";
            s.m_rainCloudAlpha = 0f; s.m_windMin = s.m_windMax = 0f;
            s.m_ambColorDay = s.m_ambColorNight = shop ? new Color(0.45f, 0.4f, 0.55f) : new Color(0.28f, 0.24f, 0.4f);
            s.m_fogColorDay = s.m_fogColorMorning = s.m_fogColorEvening = s.m_fogColorNight = new Color(0.025f, 0.018f, 0.055f);
            s.m_fogColorSunDay = s.m_fogColorSunMorning = s.m_fogColorSunEvening = s.m_fogColorSunNight = s.m_fogColorDay;
            float density = shop ? 0.002f : Mathf.Max(0.018f, source.m_fogDensityDay * 0.5f);
            s.m_fogDensityDay = s.m_fogDensityMorning = s.m_fogDensityEvening = s.m_fogDensityNight = density;
            s.m_sunColorDay = s.m_sunColorMorning = s.m_sunColorEvening = s.m_sunColorNight = new Color(.3f, .25f, .45f);
            s.m_lightIntensityDay = s.m_lightIntensityNight = shop ? 0.3f : 0.15f;
            return s;
        }
        /// <summary>
        /// Turns off the basin sky, puts the captured settings back on the tracked camera and
        /// forgets it.
        /// </summary>
        private void RestoreCamera()
        {
            _basinSky.Update(null);
            if (_camera != null) { _camera.clearFlags = _clear; _camera.backgroundColor = _background; _camera.farClipPlane = _far; }
            _camera = null;
        }
        /// <summary>
        /// Does nothing unless active, so repeated calls while outside are cheap. It turns off the
        /// effects, puts the camera and fog back and clears the selection flags.
        /// </summary>
        private void Restore()
        {
            if (!_active) return;
            _mist.Update(false, Vector3.zero); _snow.Update(false, Vector3.zero);
            RestoreCamera();
            RenderSettings.fog = _fog; RenderSettings.fogMode = _fogMode;
            RenderSettings.fogDensity = _fogDensity; RenderSettings.fogColor = _fogColor;
            _active = false;
            _riftActive = false; _riftBand = 0;
            _basinActive = _basinUnderground = _basinPainted = _numberedActive = false;
        }
        /// <summary>
        /// Restores first, so the game's fog and camera are back before the helpers are disposed.
        /// It then removes every setup this class added to the manager's list and clears the
        /// collections.
        /// </summary>
        public void Dispose()
        {
            Restore(); _mist.Dispose(); _snow.Dispose(); _basinSky.Dispose();
            if (_manager != null) foreach (EnvSetup exposure in _riftEnvironments) if (exposure != null) _manager.m_environments.Remove(exposure);
            Array.Clear(_riftEnvironments, 0, _riftEnvironments.Length); _rift = null;
            Array.Clear(_riftBloodmistEnvironments, 0, _riftBloodmistEnvironments.Length);
            if (_manager != null) foreach (EnvSetup landscape in _numbered.Values) _manager.m_environments.Remove(landscape);
            _numbered.Clear();
            if (_manager != null) foreach (EnvSetup quest in _later.Values) _manager.m_environments.Remove(quest);
            _later.Clear();
            if (_manager != null) { foreach (EnvSetup basin in _basinEnvironments.Values) _manager.m_environments.Remove(basin); foreach (EnvSetup refined in _refinedBasinEnvironments.Values) _manager.m_environments.Remove(refined); foreach (EnvSetup dark in _darkBasinEnvironments.Values) _manager.m_environments.Remove(dark); foreach (EnvSetup painted in _paintedBasinEnvironments.Values) _manager.m_environments.Remove(painted); }
            _paintedBasinEnvironments.Clear(); _refinedBasinEnvironments.Clear(); _darkBasinEnvironments.Clear();
            _basinEnvironments.Clear();
            if (_manager != null) { if (_arena != null) _manager.m_environments.Remove(_arena); if (_shop != null) _manager.m_environments.Remove(_shop); if (_canyon != null) _manager.m_environments.Remove(_canyon); if (_forest != null) _manager.m_environments.Remove(_forest); if (_swamp != null) _manager.m_environments.Remove(_swamp); }
            if (_manager != null) { if (_mountain != null) _manager.m_environments.Remove(_mountain); if (_sanctum != null) _manager.m_environments.Remove(_sanctum); }
        }
    }
}
