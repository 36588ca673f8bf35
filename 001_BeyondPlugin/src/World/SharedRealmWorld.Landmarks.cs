/*
 * Builds scene content as iterators that yield small Action steps instead of doing the work at
 * once, so a caller can spread generation over many calls. BuildAuricEnclave queues the auric
 * surface build, water trigger tiles, courts, houses, gateways, gardens, shores, route scars,
 * seeded allium scatter, lake-edge lines and a final step of fractures, rings and business setup,
 * all parented under _enclave. BuildLandmarks tries each candidate location per section, audits
 * and steps it, and falls back to LandmarkFallback plus a lid object when none is accepted. Loop
 * conditions read values that earlier actions write (rejection, loaded, more, ok, sectionWork), so
 * each yielded action must be invoked before the iterator is advanced again.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Managers;
using Jotunn.Utils;
using Beyond.Core;
using UnityEngine;

namespace Beyond.Plugin.World
{
    internal sealed partial class SharedRealmWorld : IDisposable
    {
        private IEnumerable<Action> BuildAuricEnclave()
        {
            // Runs first so that later steps, including the Height lookups the iterator itself
            // makes for the lake edge, query a surface that has already been built.
            yield return () => _auricSurface.Build();

            // The grid is 10 columns (x = -544 to -256) by 14 rows (z = -224 to 192), which gives
            // 140 tiles of 32 by 32; for example, tileX = -544 puts the tile centre at x = -528.
            for (int tileX = -544; tileX < -224; tileX += 32)
                for (int tileZ = -224; tileZ < 224; tileZ += 32)
                {
                    // Per-iteration copies: the for-loop counters are single shared variables, so
                    // deferred lambdas that captured them directly would all see the final values.
                    int xx = tileX;
                    int zz = tileZ;
                    yield return () =>
                    {
                        var part = new GameObject("auric_water");
                        part.transform.parent = _enclave.transform;
                        part.transform.localPosition = new Vector3(
                            xx + 16f, 0f, zz + 16f);
                        var r = part.AddComponent<
                            MeshRenderer>();
                        r.sharedMaterial = Material(
                            new Color(0.025f, 0.120f, 0.220f),
                            new Color(0.000f, 0.250f, 0.520f),
                            true);
                        // The collider is a non-solid trigger sized 32 by 1 by 32, which matches
                        // the tile spacing, so neighbouring tiles abut without gaps or overlap.
                        part.AddComponent<BoxCollider>().isTrigger =
                            true;
                        part.GetComponent<BoxCollider>().size =
                            new Vector3(32f, 1f, 32f);
                    };
                }

            foreach (var p in AuricEnclaveLayout.CourtsAndTerraces)
            {
                yield return () => Court(p.X, p.Z, p.R);
            }
            for (int h = 0; h < AuricEnclaveLayout.Shelters.Length; h++)
            {
                var (hx, hz, hr) = AuricEnclaveLayout.Shelters[h];
                // House parts are obtained as the iterator advances; each yielded action only
                // parents one part and assigns the stone material, so every returned part must
                // already carry a MeshRenderer.
                foreach (var part in AuricArchitecture.House(
                    hx, hz, hr, h, _auricSurface.Height))
                {
                    yield return () =>
                    {
                        var pp = part.transform;
                        pp.parent = _enclave.transform;
                        part.GetComponent<MeshRenderer>()
                            .sharedMaterial = Material(
                            StoneMat.ColorV, StoneMat.EmissionV);
                    };
                }
            }
            // Gateways follow the same pattern as houses, with the yaw passed through to the part
            // generator.
            foreach (var (gx, gz, gyaw, gr) in AuricEnclaveLayout.Gateways)
            {
                foreach (var part in AuricArchitecture.Gateway(
                    gx, gz, gyaw, gr, _auricSurface.Height))
                {
                    yield return () =>
                    {
                        var pp = part.transform;
                        pp.parent = _enclave.transform;
                        part.GetComponent<MeshRenderer>()
                            .sharedMaterial = Material(
                            StoneMat.ColorV, StoneMat.EmissionV);
                    };
                }
            }
            for (int g = 0; g < AuricEnclaveLayout.Gardens.Length; g++)
            {
                var (gx, gz, gr) = AuricEnclaveLayout.Gardens[g];
                foreach (var part in AuricArchitecture.Garden(
                    gx, gz, gr, _auricSurface.Height))
                {
                    yield return () =>
                    {
                        var pp = part.transform;
                        pp.parent = _enclave.transform;
                        part.GetComponent<MeshRenderer>()
                            .sharedMaterial = Material(
                            new Color(0.255f, 0.365f, 0.250f),
                            new Color(0.035f, 0.070f, 0.040f));
                    };
                }
                // Only gardens 4, 5 and 6 also get a shrine centred on the garden; shrine parts
                // are reparented but keep whatever material they already have.
                if (g >= 4 && g <= 6)
                    foreach (var part in
                        AuricArchitecture.Shrine(gx, gz,
                        1.6f, _auricSurface.Height))
                    {
                        yield return () =>
                        {
                            var pp = part.transform;
                            pp.parent = _enclave.transform;
                        };
                    }
                // Five berries sit on a circle at 0.55 of the garden radius, stepping 2.4 radians
                // each, so they scatter around it rather than bunching; for example, i = 1 sits at
                // angle 2.4.
                for (int i = 0; i < 5; i++)
                {
                    float a = i * 2.4f;
                    float xx = gx + Mathf.Cos(a) *
                        gr * 0.55f;
                    float zz = gz + Mathf.Sin(a) *
                        gr * 0.55f;
                    int choice = i;
                    yield return () => Berry(xx, zz, choice);
                }
            }
            foreach (var p in new[]
            {
                AuricEnclaveLayout.Sanctuary,
                AuricEnclaveLayout.Guardian,
                AuricEnclaveLayout.Dock
            })
            {
                // Each of the three zones gets two shore patches, at z - 24 and z + 24 from its
                // centre.
                for (int zs = -1; zs <= 1; zs += 2)
                {
                    int sign = zs;
                    yield return () => _auricSurface.AddShore(
                        p.X, p.Z + sign * 24f, 3f);
                }
            }
            // Each route segment is sampled at fractions 1/6, 1/2 and 5/6, and samples east of x =
            // -224 are skipped. A scar goes 7 units along the segment's perpendicular; for
            // example, from (0,0) to (10,0) gives dx = 0, dz = -10, m = 10, so the offset is (0,
            // -7).
            foreach (var route in AuricEnclaveLayout.Routes)
            {
                for (int seg = 1; seg < route.Length; seg++)
                {
                    var from = route[seg - 1];
                    var to = route[seg];
                    for (int seam = 0; seam < 3; seam++)
                    {
                        float f = (seam + 0.5f) / 3f;
                        float x = from.X + (to.X - from.X) *
                            f;
                        float z = from.Z + (to.Z - from.Z) *
                            f;
                        if (x > -224f)
                            continue;
                        float dx = to.Z - from.Z;
                        float dz = from.X - to.X;
                        float m = Mathf.Sqrt(
                            dx * dx + dz * dz);
                        float xx = x + dx / m * 7f;
                        float zz = z + dz / m * 7f;
                        yield return () =>
                            _auricSurface.AddScar(xx, zz, 3f);
                    }
                }
            }
            // The fixed seed makes the allium scatter identical on every build. Scale and yaw are
            // drawn only for accepted points, so changing any rejection rule shifts every later
            // value.
            var rng = new System.Random(47031);
            // 220 attempts across x in [-511, -233) and z in [-140, 140). A point is rejected if
            // it lies off annex ground, within 12 of a route, within 6 of an access point, within
            // 28 of a court, or within a shelter's radius plus 7.
            for (int i = 0; i < 220; i++)
            {
                float xx = -511f + (float)rng.NextDouble() *
                    278f;
                float zz = -140f + (float)rng.NextDouble() *
                    280f;
                if (!AuricEnclaveLayout.AnnexGround(xx, zz) ||
                    AuricEnclaveLayout.RouteDistance(xx, zz,
                        out _) < 12f ||
                    _auricSurface.AccessDistance(xx, zz) < 6f)
                    continue;
                bool inside = false;
                foreach (var p in
                    AuricEnclaveLayout.CourtsAndTerraces)
                    if (new Vector2(xx - p.X, zz - p.Z)
                        .magnitude < 28f) inside = true;
                foreach (var (hx, hz, hr) in
                    AuricEnclaveLayout.Shelters)
                    if (new Vector2(xx - hx, zz - hz)
                        .magnitude < hr + 7f) inside = true;
                if (inside) continue;

                float scale = 1.5f + (float)rng.NextDouble() * 4f;
                float yaw = (float)rng.NextDouble() * 360f;
                // The id is the attempt index, not the count of accepted alliums, so ids have
                // gaps.
                int id = i;
                yield return () =>
                {
                    var allium = new GameObject("big_allium");
                    allium.transform.parent = _enclave.transform;
                    allium.transform.localScale = Vector3.one *
                        scale;
                    allium.transform.localRotation = Quaternion.Euler(
                        0f, yaw, 0f);
                    AuricArchitecture.AddAllium(allium,
                        _auricSurface, xx, zz, id);
                };
            }
            // Walks 80 segments of an ellipse centred at (-365, 5) with half-axes 145 in x and 137
            // in z. A segment is kept only if its start lies at x <= -227 and at least 16 from any
            // route; for example, i = 0 starts at x = -220 and is dropped.
            for (int i = 0; i < 80; i++)
            {
                float a = i * Mathf.PI * 2f / 80f;
                float b = (i + 1) * Mathf.PI * 2f / 80f;
                var from = new Vector3(-365f +
                    Mathf.Cos(a) * 145f, 0f,
                    5f + Mathf.Sin(a) * 137f);
                var to = new Vector3(-365f +
                    Mathf.Cos(b) * 145f, 0f,
                    5f + Mathf.Sin(b) * 137f);
                if (from.x <= -227f &&
                    AuricEnclaveLayout.RouteDistance(
                        from.x, from.z, out _) >= 16f)
                {
                    // Heights are sampled here during enumeration, not inside the action, and both
                    // endpoints are then raised 3.5 above the surface.
                    from.y = _auricSurface.Height(from.x,
                        from.z);
                    to.y = _auricSurface.Height(to.x, to.z);
                    int segment = i;
                    yield return () =>
                    {
                        var edge = new GameObject(
                            "outer_pink_lake_" + segment);
                        edge.transform.parent =
                            _enclave.transform;
                        var line = edge.AddComponent<LineRenderer>();
                        line.positionCount = 2;
                        line.SetPosition(0,
                            from + Vector3.up * 3.5f);
                        line.SetPosition(1,
                            to + Vector3.up * 3.5f);
                        // The points are world coordinates, so moving the _enclave parent does not
                        // move these lines.
                        line.useWorldSpace = true;
                        line.startWidth = line.endWidth = 3.2f;
                        line.material = Material(new Color(0.025f,
                            0.120f, 0.220f), new Color(0f, 0.250f,
                            0.520f), true);
                        line.shadowCastingMode =
                            UnityEngine.Rendering
                            .ShadowCastingMode.Off;
                    };
                }
            }
            // A single final step adds two fractures at x = -241 (z = 17 with 178, and z = 25 with
            // 210), then dented rings of radius 18 and 24 around each zone, and then the business
            // build.
            yield return () =>
            {
                for (int side = 0; side < 2; side++)
                    _auricSurface.AddFracture(
                        -241f, 17f + side * 8f, 178f + side * 32f);
                foreach (var zone in new[]
                {
                    AuricEnclaveLayout.Sanctuary,
                    AuricEnclaveLayout.Guardian,
                    AuricEnclaveLayout.Dock
                })
                {
                    foreach (var ring in new[] { 18f, 24f })
                        AddDentedRing(zone.X,
                            zone.Z, ring, 48, new Color(0.68f,
                            0.66f, 0.17f), new Color(1f, 0.91f,
                            0.18f), 0.16f, 0.115f);
                }
                BuildAuricBusiness();
            };
        }

        private IEnumerable<Action> BuildLandmarks()
        {
            // Only sections 0, 1, 2 and 4 are processed; section 0 uses a fixed position, and the
            // others take theirs from LandscapePreviewLayout.
            foreach (int section in new[] { 0, 1, 2, 4 })
            {
                string[] candidates =
                    section == 0 ?
                    new[] { "MWL_Ruins1", "Ruin1", "Ruin2",
                            "Ruin3" } :
                    section == 1 ?
                    new[] { "SwampRuin2", "SwampRuin1" } :
                    section == 2 ?
                    new[] { "Ruin2", "Ruin3", "Ruin1" } :
                    new[] { "StoneTowerRuins04", "Ruin3" };
                var position = section == 0 ?
                    new Vector3(-23f, 5f, 19f) :
                    new Vector3(
                        LandscapePreviewLayout.LandmarkX(section),
                        LandscapePreviewLayout.LandmarkHeight(
                            section),
                        LandscapePreviewLayout.LandmarkZ(section));
                bool ok = false;
                // Candidates are tried in order until one passes the audit, loads and finishes
                // stepping.
                foreach (var candidate in candidates)
                {
                    // A fresh assembly and an empty rejection for each candidate; the callback
                    // replaces both, and an empty rejection string means the audit accepted it.
                    var location = new NativeLocationAssembly();
                    string rejection = "";
                    yield return () => AddEffectBearingObject(
                        candidate, position,
                        (x, z, loc) =>
                        {
                            location = loc;
                            rejection = AuditLandmark(loc,
                                position);
                        });
                    // Polls Loaded once per step until the location reports it has loaded or the
                    // candidate has been rejected.
                    bool loaded = false;
                    while (rejection.Length == 0 && !loaded)
                        yield return () => loaded = location.Loaded;
                    // Calls Step once per yielded action until it returns false, so a long
                    // location build is spread across many steps.
                    while (rejection.Length == 0)
                    {
                        bool more = false;
                        yield return () => more = location.Step();
                        if (!more)
                            break;
                    }
                    // Stamps composition over the location's bounding box only when the mask is
                    // non-zero. ok is set inside the action, so the check below depends on that
                    // action having already run.
                    if (rejection.Length == 0)
                        yield return () =>
                        {
                            if (location.StampMask > 0)
                                ForceComposition(
                                    location.MinX, location.MinZ,
                                    location.MaxX, location.MaxZ,
                                    location.StampMask);
                            ok = true;
                        };
                    if (ok)
                        break;
                    // Reached only for rejected candidates, because accepted ones break out first.
                    yield return () => Debug.LogWarning(
                        "Landmark " + candidate + " rejected: " +
                        rejection);
                }
                if (!ok)
                {
                    yield return () => Debug.LogWarning(
                        "No landmark accepted for section " + section);
                    // The fallback queue is created by an action, and then each queued action is
                    // handed out as its own step.
                    Queue<Action> sectionWork = null;
                    yield return () => sectionWork =
                        LandmarkFallback(section, position);
                    while (sectionWork.Count > 0)
                        yield return sectionWork.Dequeue();
                    // A lid object is placed at the landmark position, whether that is the section
                    // 0 fixed point or the layout coordinates.
                    yield return () =>
                    {
                        var lid = new GameObject("landmark_lid");
                        lid.transform.parent = _enclave.transform;
                        if (section == 0)
                        {
                            lid.transform.localPosition =
                                new Vector3(-23f, 5f, 19f);
                            lid.transform.localScale =
                                new Vector3(.34f, .10f, .34f);
                            lid.transform.localRotation =
                                Quaternion.Euler(0, 18, 0);
                        }
                        else
                        {
                            lid.transform.localPosition = new Vector3(
                                LandscapePreviewLayout.LandmarkX(section),
                                LandscapePreviewLayout.LandmarkHeight(
                                    section),
                                LandscapePreviewLayout.LandmarkZ(section));
                            // The value in rotX becomes the Y scale: .24 for sections 1 and 2, and
                            // -.34 otherwise (section 4 here). A negative scale mirrors the lid
                            // vertically.
                            float rotX = section == 1 || section == 2 ?
                                .24f : -.34f;
                            lid.transform.localScale = new Vector3(
                                2.15f, rotX, 1.62f);
                        }
                        var lidR = lid.AddComponent<MeshRenderer>();
                        lidR.sharedMaterial = Material(
                            new Color(.30f, .31f, .30f),
                            new Color(.025f, .025f, .022f));
                        lidR.shadowCastingMode = UnityEngine.Rendering
                            .ShadowCastingMode.Off;
                    };
                }
            }
        }
    }
}
