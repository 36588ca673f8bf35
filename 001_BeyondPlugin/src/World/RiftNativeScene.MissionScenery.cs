using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Beyond.Core;
using UnityEngine;

namespace Beyond.Plugin.World;

internal sealed partial class RiftNativeScene : IDisposable
{
    /// <summary>
    /// Tags what a build recipe produces, stored in one byte.
    /// </summary>
    internal enum RecipeKind : byte { Piece, Support, Detail, Terrace, NaturalSurface, NaturalCollision }

    /// <summary>
    /// Each yielded action is one frame's slice of work, so the caller must run them in order; the
    /// background tasks only prepare data, and all scene objects are created on the calling thread.
    /// </summary>
    internal IEnumerable<Action> QuestScenerySteps()
    {
        ast plan = new ast();
        plan.jpw = this;
        // Fails early on a rendering client without instancing; headless servers skip this because
        // they draw nothing.
        if (!ServerPresentation.Headless && !SystemInfo.supportsInstancing)
        {
            throw new InvalidOperationException("Quest scenery requires GPU instancing support.");
        }
        plan.quest = Plan.Request.QuestPreview;
        plan.headless = ServerPresentation.Headless;
        Task<(QuestLandscapeLayout, List<QuestSceneryPiece>)> layoutTask = Task.Run<(QuestLandscapeLayout, List<QuestSceneryPiece>)>(plan.jpx);
        while (!layoutTask.IsCompleted)
        {
            // Keeps yielding until the layout task ends, so the frame never blocks on it.
            yield return asq.jnt.jpk;
        }
        if (layoutTask.IsFaulted)
        {
            // The task's exception is wrapped as the inner exception, so the real cause stays
            // visible.
            throw new InvalidOperationException("Quest boundary preparation failed.", layoutTask.Exception);
        }
        (QuestLandscapeLayout Landscape, List<QuestSceneryPiece> Pieces) prepared = layoutTask.GetAwaiter().GetResult();
        plan.landscape = prepared.Landscape;
        plan.pieces = prepared.Pieces;
        // Stored on the scene as well as the plan so later code can read the layout after this
        // sequence ends.
        _questLandscape = plan.landscape;
        // Ordinal comparison gives culture-free matching of asset names, and the set drops
        // duplicate requests from pieces.
        plan.@required = new HashSet<string>(StringComparer.Ordinal);
        plan.models = new HashSet<(string, bool)>();
        plan.plannedTriangles = 0L;
        if (!ServerPresentation.Headless)
        {
            // Only a rendering client asks for this asset up front; a headless server never loads
            // it.
            plan.@required.Add("Rock_4");
        }

        foreach (QuestSceneryPiece piece in plan.pieces)
        {
            asu survey = new asu();
            survey.jqb = plan;
            survey.piece = piece;
            yield return survey.jqc;
        }

        List<string> required = new List<string>(plan.@required);
        // Sorting makes the load order the same on every run, whatever order the set returns.
        required.Sort(StringComparer.Ordinal);
        foreach (Action load in _assets.LoadSteps(required))
        {
            yield return load;
        }

        foreach ((string, bool) model in plan.models)
        {
            asv build = new asv();
            build.jqd = plan;
            build.source = model;
            yield return build.jqe;
        }

        // Surfaces and materials are visual only, so the whole block is skipped on a headless
        // server.
        if (!ServerPresentation.Headless)
        {
            asw surfaces = new asw();
            surfaces.jqf = plan;
            surfaces.stonePaint = null;
            Task surfaceTask = Task.Run(surfaces.jqg);
            while (!surfaceTask.IsCompleted)
            {
                yield return asq.jnt.jpl;
            }
            if (surfaceTask.IsFaulted)
            {
                throw new InvalidOperationException("Quest surface preparation failed.", surfaceTask.Exception);
            }
            yield return surfaces.jqh;

            // A family's material is built only when some piece without a native prefab uses it,
            // so unused families cost nothing.
            string[] families = new string[] { "timber", "iron", "sediment", "soot", "water", "book_leather", "book_paper" };
            foreach (string family in families)
            {
                bool needed = false;
                foreach (QuestSceneryPiece piece in surfaces.jqf.pieces)
                {
                    if (QuestNativeAssets.PrefabFor(piece) == null && QuestSceneryMesh.MaterialFamily(piece) == family)
                    {
                        needed = true;
                        break;
                    }
                }
                if (!needed)
                {
                    continue;
                }
                asx material = new asx();
                material.jqi = surfaces;
                material.surface = family;
                yield return material.jqj;
            }
        }

        plan.room = new Room();
        yield return plan.jpy;

        foreach (QuestSceneryPiece piece in plan.pieces)
        {
            asy placement = new asy();
            placement.jqk = plan;
            placement.piece = piece;
            placement.shape = null;
            placement.prefab = QuestNativeAssets.PrefabFor(placement.piece);
            // Platforms are lowered by their height, so a platform's Y marks its top; other kinds
            // keep Y as their base.
            placement.at = new Vector3(placement.piece.X, placement.piece.Y - (placement.piece.Kind != QuestSceneryKind.Platform ? 0f : placement.piece.Height), placement.piece.Z);
            placement.rotation = Quaternion.Euler(0f, placement.piece.Yaw, 0f);
            if (placement.prefab != null)
            {
                asz native = new asz();
                native.jqq = placement;
                native.flame = null;
                // A headless server builds a native piece only when it has collision, since
                // nothing is drawn there.
                if (!ServerPresentation.Headless || native.jqq.piece.Collision)
                {
                    yield return native.jqr;
                }
                if (native.jqq.piece.Kind is QuestSceneryKind.Torch or QuestSceneryKind.Brazier)
                {
                    yield return native.jqs;
                }
                continue;
            }

            yield return placement.jql;
            // The cage gate takes its own step in place of the usual mesh and collision steps.
            if (placement.piece.Asset == "iron_cage_gate")
            {
                yield return placement.jqm;
                continue;
            }
            yield return placement.jqn;
            if (placement.piece.Collision)
            {
                yield return placement.jqo;
            }
            if (placement.piece.Kind is QuestSceneryKind.Torch or QuestSceneryKind.Brazier)
            {
                yield return placement.jqp;
            }
        }

        foreach (Action step in QuestMissionScenerySteps(plan.room, plan.landscape))
        {
            yield return step;
        }

        // Sized to the barrier count so the list never grows while barriers are added.
        plan.escapeColliders = new List<BoxCollider>(plan.landscape.EscapeBarriers.Count);
        foreach (QuestBoundaryBarrier barrier in plan.landscape.EscapeBarriers)
        {
            ata escape = new ata();
            escape.jqt = plan;
            escape.barrier = barrier;
            yield return escape.jqu;
        }
        yield return plan.jpz;
        yield return asq.jnt.jpm;

        // These colliders are handled only after the two steps above, which run once every barrier
        // exists.
        foreach (BoxCollider collider in plan.escapeColliders)
        {
            atb escapeCollider = new atb();
            escapeCollider.collider = collider;
            yield return escapeCollider.jqv;
        }

        foreach ((float, float) probe in QuestRouteSupport.Probes(plan.landscape))
        {
            atc support = new atc();
            support.jqw = plan;
            support.p = probe;
            yield return support.jqx;
        }
        yield return plan.jqa;
    }
}
