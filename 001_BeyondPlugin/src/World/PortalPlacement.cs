/*
 * PortalPlacement samples rings of points around a player and picks the first that is grounded,
 * reachable and clear for the arch. PreviewPlantLights keeps up to 64 point lights disabled and,
 * four times a second, enables only the four nearest the local player.
 */
using Beyond.Core;
using UnityEngine;

namespace Beyond.Plugin.World;

internal static class PortalPlacement
{
    private static readonly int Ground = LayerMask.GetMask("terrain", "piece", "static_solid", "Default");
    /// <summary>
    /// Adds character layers so the arch clearance box also rejects points occupied by players or
    /// creatures.
    /// </summary>
    private static readonly int Solid = Ground | LayerMask.GetMask("character", "character_net");
    internal static PortalAnchor Anchor(Vector3 point, float yaw = 0f) => new(point.x, point.y, point.z, yaw);

    /// <summary>Grounded, level dry-land clearance for the arch body.</summary>
    public static bool Clear(Vector3 point, bool quest = false, float yaw = 0) => Anchor(point, yaw).Valid && ZoneSystem.instance != null && point.y > ZoneSystem.instance.m_waterLevel + 0.2f
           && Physics.Raycast(point + Vector3.up * 0.2f, Vector3.down, out var ground, 0.5f, Ground, QueryTriggerInteraction.Ignore)
           && ground.rigidbody == null && !(ground.normal.y < 0.82f) && !(Mathf.Abs(ground.point.y - point.y) > 0.25f)
           && !Physics.CheckBox(point + Vector3.up * 1.85f, new Vector3(quest ? 1.36f : 1.27f, 1.65f, quest ? 0.45f : 0.35f), Quaternion.Euler(0, yaw, 0), Solid, QueryTriggerInteraction.Ignore);
    /// <summary>
    /// Fails at once unless the player stands on ground without a rigidbody within about 2 m below.
    /// </summary>
    public static bool Find(Player player, out Vector3 point, out float yaw, System.Func<Vector3, bool>? allowed = null, bool quest = false)
    {
        point = default; yaw = 0;
        Vector3 o = player.transform.position;
        if (!Anchor(o, 0).Valid || !Physics.Raycast(o + Vector3.up * 0.5f, Vector3.down, out var ground, 2, Ground, QueryTriggerInteraction.Ignore) || ground.rigidbody != null) return false;
        // Rings are tried in this order, so 3.5 m is preferred and 4.5 m is the last resort.
        float[] radii = { 3.5f, 2.5f, 1.75f, 4.5f };
        for (int ring = 0; ring < radii.Length; ring++)
        for (int i = 0; i < 16; i++)
        {
            float distance = radii[ring];
            // Sixteen directions 22.5° apart, starting 90° clockwise from the player's facing.
            // With yaw 0 and i 0 the angle is 90°, giving a candidate 3.5 m along +x.
            float angle = (player.transform.eulerAngles.y + 90 + i * 22.5f) * Mathf.Deg2Rad;
            Vector3 candidate = o + new Vector3(Mathf.Sin(angle), 0, Mathf.Cos(angle)) * distance;
            if (!Physics.Raycast(candidate + Vector3.up * 1.25f, Vector3.down, out var hit, 2.5f, Ground, QueryTriggerInteraction.Ignore)) continue;
            // Snaps the candidate 5 cm above the ground hit.
            candidate.y = hit.point.y + 0.05f;
            // Bearing points from the candidate toward the player, so the arch faces the player
            // and its clearance box is rotated the same way.
            float bearing = Mathf.Atan2(o.x - candidate.x, o.z - candidate.z) * Mathf.Rad2Deg;
            // Rejects a height step over 1.25 m, or a point that Anchor.Near judges outside 6 of
            // the player.
            if (Mathf.Abs(candidate.y - o.y) > 1.25f || !Anchor(candidate, 0).Near(o.x, o.y, o.z, 6)) continue;
            if (allowed is not null && !allowed(candidate)) continue;
            if (Physics.Linecast(o + Vector3.up, candidate + Vector3.up, Ground, QueryTriggerInteraction.Ignore) || !Clear(candidate, quest, bearing)) continue;
            point = candidate; yaw = bearing; return true;
        }
        return false;
    }
}

internal sealed class PreviewPlantLights : MonoBehaviour
{
    private readonly System.Collections.Generic.List<Light> _lights = new();
    /// <summary>
    /// Kept sorted nearest-first; index 0 is the closest light.
    /// </summary>
    private readonly Light?[] _nearest = new Light?[4];
    private readonly float[] _distance = new float[4];
    private float _next;
    public bool Soft { get; set; }

    public void Add(Vector3 position, Color? color = null)
    {
        // Hard cap of 64 lights per component.
        if (_lights.Count >= 64) throw new System.InvalidOperationException("Landscape contextual-light budget exceeded.");
        var pocket = new GameObject("Beyond luminous thistle pocket"); pocket.transform.SetParent(transform, false); pocket.transform.position = position;
        var light = pocket.AddComponent<Light>(); light.type = LightType.Point; light.color = color ?? new Color(.34f, .78f, 1);
        // Soft lights are blended 38% toward their own grayscale.
        if (Soft) light.color = Color.Lerp(light.color, new Color(light.color.grayscale, light.color.grayscale, light.color.grayscale), .38f);
        // Lights start disabled; only Update turns them on.
        light.range = Soft ? 10 : 13; light.intensity = Soft ? .85f : 1.45f; light.shadows = LightShadows.None; light.enabled = false; _lights.Add(light);
    }
    private void Update()
    {
        // Uses unscaled time, so the 0.25 s cadence continues while game time is paused.
        if (Time.unscaledTime < _next) return; _next = Time.unscaledTime + .25f;
        // The distances are squared, so 900 means lights farther than 30 m are never enabled.
        for (int i = 0; i < 4; i++) { _nearest[i] = null; _distance[i] = 900; }
        var player = Player.m_localPlayer;
        foreach (var light in _lights)
        {
            light.enabled = false; if (player == null) continue; float d = (player.transform.position - light.transform.position).sqrMagnitude;
            // Insertion into the sorted four shifts farther entries down. A light at squared
            // distance 50 placed between 20 and 80 pushes 80 to the next slot and drops the last
            // one.
            for (int i = 0; i < 4; i++) if (d < _distance[i]) { for (int j = 4 - 1; j > i; j--) { _distance[j] = _distance[j - 1]; _nearest[j] = _nearest[j - 1]; } _distance[i] = d; _nearest[i] = light; break; }
        }
        for (int i = 0; i < 4; i++) if (_nearest[i] != null) _nearest[i]!.enabled = true;
    }
}
