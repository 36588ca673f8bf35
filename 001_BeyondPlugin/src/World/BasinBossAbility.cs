/*
 * Runs the ranged attack of a basin encounter creature and draws its warning. Each client reads
 * the attack state from the creature's ZDO: strike and impact times and a mark position. It draws
 * a ring at the mark and, except for slot 0, a line from the body to the mark once the windup
 * ends. Only the ZDO owner writes that state. Gaining ownership cancels any pending strike. At
 * strike time the owner launches a projectile (slot 0) or damages eligible players inside the
 * ring. After the cooldown it targets the nearest visible eligible player and schedules the next
 * strike 1.5 s ahead. Times are stored as ticks and read back by dividing by 1e7.
 */
using System;
using System.Globalization;
using Beyond.Core;
using Beyond.Plugin.Integration;
using UnityEngine;

namespace Beyond.Plugin.World;

internal sealed class BasinBossAbility : MonoBehaviour
{
    private Character _body; private ZNetView _view; private LineRenderer _ring, _flash;
    private Material _fallback;
    private readonly Vector3[] _points = new Vector3[49];
    /// <summary>
    /// Tracks ownership across frames, so the first owned frame after a gain resets the attack
    /// state.
    /// </summary>
    private bool _wasOwner;
    /// <summary>
    /// Limits ShotNotice to three log lines per component.
    /// </summary>
    private int _shotNotices;
    /// <summary>
    /// Target searches run at most every 0.5 s.
    /// </summary>
    private double _nextSearch;
    private const string Key = "mellarel.beyond.basinAttack.";

    private void Start()
    {
        _body = GetComponent<Character>(); _view = GetComponent<ZNetView>();
        // A headless server builds no lines; Update then draws nothing but still runs the owner
        // logic.
        if (ServerPresentation.Headless) return;
        var source = VoidModels.Warning;
        // Without a warning material, a white-textured cyan copy of the first child renderer's
        // material is used; if there is none, the component disables itself entirely, owner logic
        // included.
        if (source == null)
        {
            var vanilla = GetComponentInChildren<Renderer>()?.sharedMaterial;
            if (vanilla == null) { enabled = false; return; }
            _fallback = new Material(vanilla) { name = "Beyond encounter warning", mainTexture = Texture2D.whiteTexture };
            if (_fallback.HasProperty("_Color")) _fallback.SetColor("_Color", new Color(.15f, .9f, 1));
            source = _fallback;
        }
        // Slot 0 gets its own copy, or reuses the fallback copy, recoloured white with a red
        // emission.
        if (_view != null && _view.IsValid() && _view.GetZDO().GetInt("mellarel.beyond.realmSlot", -1) == 0)
        {
            if (_fallback == null) _fallback = new Material(source) { name = "Beyond serpent red warning" };
            source = _fallback;
            if (source.HasProperty("_Color")) source.SetColor("_Color", Color.white);
            if (source.HasProperty("_TintColor")) source.SetColor("_TintColor", Color.white);
            if (source.HasProperty("_EmissionColor"))
            {
                source.EnableKeyword("_EMISSION");
                source.SetColor("_EmissionColor", new Color(1, .025f, .01f) * 2f);
            }
        }
        _ring = Line("Beyond encounter warning", source, 49);
        _flash = Line("Beyond encounter strike", source, 2);
    }

    private LineRenderer Line(string name, Material material, int count)
    {
        var child = new GameObject(name); child.transform.SetParent(transform, false);
        var line = child.AddComponent<LineRenderer>();
        line.sharedMaterial = material; line.useWorldSpace = true; line.positionCount = count;
        // Slot 0 lines are drawn at 0.07 width and all others at 0.16.
        line.widthMultiplier = _view.IsValid() && _view.GetZDO().GetInt("mellarel.beyond.realmSlot", -1) == 0 ? .07f : .16f;
        line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        line.receiveShadows = false; line.enabled = false; return line;
    }

    private void Update()
    {
        if (_view == null || !_view.IsValid() || _body.IsDead()) { Hide(); return; }
        var z = _view.GetZDO();
        var slot = z.GetInt("mellarel.beyond.realmSlot", -1);
        // Only owned creatures in a primary slot with a non-empty run string act; the rest hide
        // their lines.
        if (!SharedRealmCreatures.Owned(z) || !BasinEncounterCatalog.IsPrimary(slot) ||
            z.GetString("mellarel.beyond.run", "").Length == 0)
        { Hide(); return; }
        var now = VoidCreatureAgent.Now;
        var radius = slot == 40 ? 6f : 3.5f;
        var strike = z.GetLong(Key + "strike");
        // For slot 0 the impact time is read separately and defaults to the strike; for other
        // slots impact equals strike. A stored 123,000,000 reads as 12.3 s.
        var strikeAt = strike / 1e7d; var impactAt = slot == 0 ? z.GetLong(Key + "impact", strike) / 1e7d : strikeAt;
        var mark = z.GetVec3(Key + "mark", transform.position);
        // The ring stays visible from scheduling until 0.4 s after impact.
        if (_ring != null && strike > 0 && now < impactAt + .4)
        {
            var charging = now < strikeAt;
            // After impact the ring widens by 90% of the radius per second: radius 3.5 at 0.4 s
            // gives 3.5 × 1.36 = 4.76.
            var power = now < impactAt ? radius : radius * (1f + (float)(now - impactAt) * .9f);
            for (var i = 0; i < _points.Length; i++)
            {
                // 49 points over an angle step of 2π/48 make the last point repeat the first,
                // which closes the circle.
                var angle = i * Mathf.PI * 2f / 48f;
                _points[i] = mark + new Vector3(Mathf.Cos(angle) * power, .18f, Mathf.Sin(angle) * power);
            }
            _ring.SetPositions(_points); _ring.enabled = true;
            var color = slot == 40 ? new Color(1f, .08f, .025f) :
                slot == 0 ? new Color(1f, .035f, .015f) : new Color(1f, .55f, .08f);
            _ring.startColor = _ring.endColor = color;
            _flash.enabled = !charging && slot != 0; _flash.startColor = _flash.endColor = color;
            if (!charging)
            {
                _flash.SetPosition(0, _body.GetCenterPoint());
                _flash.SetPosition(1, mark + Vector3.up);
            }
        }
        else Hide();

        // Non-owners only draw; clearing _wasOwner makes a later gain of ownership reset again.
        if (!_view.IsOwner()) { _wasOwner = false; return; }
        if (!_wasOwner)
        {
            _wasOwner = true;
            // A strike scheduled before this client owned the creature is marked done and cleared,
            // so it never fires here.
            if (strike > 0)
            {
                if (slot == 0 && z.GetLong(Key + "done", 0) != strike)
                    ShotNotice("Pending spit cancelled on ownership/reload.");
                z.Set(Key + "done", strike);
                z.Set(Key + "strike", 0L);
            }
            // The first attack after gaining ownership waits 2 s for slot 0 and 4 s otherwise.
            z.Set(Key + "cooldown", VoidCreatureAgent.Ticks(now + (slot == 0 ? 2 : 4)));
            return;
        }
        // Writing the strike into done before any outcome makes each strike resolve once only.
        if (strike > 0 && z.GetLong(Key + "done", 0) != strike && now >= strikeAt)
        {
            z.Set(Key + "done", strike);
            // A strike more than 0.6 s late or during spawn settling does nothing; only slot 0
            // clears the strike, while other slots leave the ring to fade by time.
            if (now - strikeAt > .6 || FreshSpawnHealth.IsSettling(z))
            {
                if (slot == 0)
                {
                    ShotNotice("Spit cancelled: expired windup or unsettled spawn.");
                    z.Set(Key + "strike", 0L);
                }
                return;
            }
            if (slot == 0)
            {
                try
                {
                    var delay = BasinSerpentProjectile.Launch(_body, mark);
                    // The impact time comes from the launch's returned delay, so clients keep the
                    // ring until the projectile lands.
                    z.Set(Key + "impact", VoidCreatureAgent.Ticks(now + delay));
                    ShotNotice("Gjall spit launched above water; range=" +
                        Vector3.Distance(transform.position, mark).ToString("F1",
                            CultureInfo.InvariantCulture) + "m.");
                }
                catch (Exception error)
                {
                    ShotNotice("Spit launch failed: " + error.Message);
                    z.Set(Key + "strike", 0L);
                }
                return;
            }
            var counter = slot == 40;
            foreach (var player in Player.GetAllPlayers())
            {
                // Players more than 4 m above or below the mark are ignored.
                if (!Eligible(player, z) || Math.Abs(player.transform.position.y - mark.y) > 4f) continue;
                var flat = player.transform.position - mark; flat.y = 0;
                // Players outside the horizontal radius, or cut off from the body by SolidMask
                // geometry, take no damage.
                if (flat.sqrMagnitude > radius * radius || Physics.Linecast(_body.GetCenterPoint(),
                    player.GetCenterPoint(), VoidCreatureAgent.SolidMask,
                    QueryTriggerInteraction.Ignore)) continue;
                var hit = new HitData { m_point = player.GetCenterPoint(),
                    m_dir = (player.transform.position - transform.position).normalized,
                    m_blockable = true, m_dodgeable = true, m_pushForce = 6f,
                    m_hitType = HitData.HitType.EnemyHit };
                // Total damage is 90 for slot 40 and 65 otherwise, times the level factor, split
                // 65% blunt and 35% fire (slot 43) or frost; 65 × 1 gives 42.25 blunt and 22.75
                // frost.
                var total = (counter ? 90f : 65f) * PovAdapter.VoidLevelDamage(_body);
                hit.m_damage.m_blunt = total * .65f;
                if (slot == 43) hit.m_damage.m_fire = total * .35f; else hit.m_damage.m_frost = total * .35f;
                hit.SetAttacker(_body);
                player.Damage(hit);
            }
        }
        if (now < _nextSearch || now < z.GetLong(Key + "cooldown", 0) / 1e7d ||
            FreshSpawnHealth.IsSettling(z)) return;
        _nextSearch = now + .5;
        // Search range starts at 18 m for slot 40 and 85 m otherwise; best shrinks as closer
        // players appear, so the nearest wins.
        Player target = null; var best = slot == 40 ? 18f : 85f;
        foreach (var player in Player.GetAllPlayers())
        {
            if (!Eligible(player, z)) continue;
            var distance = Vector3.Distance(player.transform.position, transform.position);
            // Slot 0 skips players within 5 m and tests line of sight from the projectile origin
            // instead of the body's centre.
            if (distance >= best || (slot == 0 && distance <= 5f) || Physics.Linecast(slot == 0 ?
                BasinSerpentProjectile.Origin(_body) : _body.GetCenterPoint(),
                player.GetCenterPoint(), VoidCreatureAgent.SolidMask,
                QueryTriggerInteraction.Ignore)) continue;
            best = distance; target = player;
        }
        if (target == null) return;
        // Slot 40 marks its own position; the others mark the target's.
        mark = slot == 40 ? transform.position : target.transform.position;
        var local = mark - SharedRealmWorld.PreviewOrigin;
        var ground = FracturedBasinLayout.CollisionHeight(local.x, local.z);
        var water = FracturedBasinLayout.WaterAt(local.x, local.z);
        // The mark sits 0.1 above the higher of ground and finite water height, with both sampled
        // in basin-local coordinates around PreviewOrigin.
        mark.y = SharedRealmWorld.PreviewOrigin.y + Math.Max(ground, float.IsFinite(water) ? water : ground) + .1f;
        z.Set(Key + "mark", mark);
        z.Set(Key + "strike", VoidCreatureAgent.Ticks(now + 1.5));
        if (slot == 0)
            z.Set(Key + "impact", VoidCreatureAgent.Ticks(now + 1.5 +
                BasinSerpentProjectile.FlightSeconds(BasinSerpentProjectile.Origin(_body), mark)));
        // Cooldowns are 10 s for slot 40, 5 s for slot 0 and 8 s otherwise.
        z.Set(Key + "cooldown", VoidCreatureAgent.Ticks(now + (slot == 40 ? 10 : slot == 0 ? 5 : 8)));
        _body.SetLookDir(target.transform.position - transform.position);
    }

    private bool Eligible(Player player, ZDO z)
    {
        // A player qualifies when alive and inside the current basin, at least 48 m from a fixed
        // point offset from PreviewOrigin, and within the encounter range plus 60 m of the
        // creature's stored home.
        if (player == null || player.IsDead() ||
            !SharedRealmWorld.ContainsCurrentBasin(player.transform.position)) return false;
        var safe = SharedRealmWorld.PreviewOrigin + new Vector3(-96, 14, -140);
        var encounter = BasinEncounterCatalog.ForSlot(z.GetInt("mellarel.beyond.realmSlot", 0));
        return Vector3.Distance(player.transform.position, safe) >= 48f &&
            Vector3.Distance(player.transform.position, z.GetVec3("mellarel.beyond.home", transform.position)) < encounter.Range + 60f;
    }
    private void Hide() { if (_ring != null) _ring.enabled = false; if (_flash != null) _flash.enabled = false; }

    private void ShotNotice(string text)
    {
        if (_shotNotices++ < 3) BeyondPlugin.Instance?.LoggerForWorld("Mirrorcoil: " + text);
    }
    /// <summary>
    /// Destroys only the material copy this component created.
    /// </summary>
    private void OnDestroy() { if (_fallback != null) Destroy(_fallback); }
}
