/*
 * Builds the quest scenery as a lazy sequence of small steps that the caller runs one after
 * another. Heavy preparation happens on background tasks, and while a task runs the sequence
 * yields no-op steps. Shared state lives in one QuestBuild plan that every helper object reads and
 * writes. The stages run in a fixed order: landscape, piece survey, asset loading, model
 * preparation, surfaces, room creation, piece placement, mission scenery, escape barriers, physics
 * sync and validation. Headless runs skip rendering-only work, such as surface uploads, but still
 * build collision.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Beyond.Core;
using UnityEngine;

namespace Beyond.Plugin.World;

internal sealed partial class RiftNativeScene : IDisposable
{
    internal enum RecipeKind : byte { Piece, Support, Detail, Terrace, NaturalSurface, NaturalCollision }

    /// <summary>
    /// Because this is an iterator, the instancing check and every throw happen during enumeration,
    /// not when the method is called.
    /// </summary>
    internal IEnumerable<Action> QuestScenerySteps()
    {
        QuestBuild plan = new QuestBuild();
        plan.scene = this;
        if (!ServerPresentation.Headless && !SystemInfo.supportsInstancing)
        {
            throw new InvalidOperationException("Quest scenery requires GPU instancing support.");
        }
        plan.quest = Plan.Request.QuestPreview;
        plan.headless = ServerPresentation.Headless;
        // Landscape loading runs off the calling thread; polling IsCompleted and yielding no-ops
        // keeps each step short until the task finishes.
        Task<(QuestLandscapeLayout, List<QuestSceneryPiece>)> layoutTask = Task.Run<(QuestLandscapeLayout, List<QuestSceneryPiece>)>(plan.LoadLandscape);
        while (!layoutTask.IsCompleted)
        {
            yield return Lambdas.Instance.NoOp;
        }
        if (layoutTask.IsFaulted)
        {
            // A faulted task is rethrown here with the task's exception attached as the inner
            // exception.
            throw new InvalidOperationException("Quest boundary preparation failed.", layoutTask.Exception);
        }
        (QuestLandscapeLayout Landscape, List<QuestSceneryPiece> Pieces) prepared = layoutTask.GetAwaiter().GetResult();
        plan.landscape = prepared.Landscape;
        plan.pieces = prepared.Pieces;
        _questLandscape = plan.landscape;
        plan.@required = new HashSet<string>(StringComparer.Ordinal);
        plan.models = new HashSet<(string, bool)>();
        plan.plannedTriangles = 0L;
        if (!ServerPresentation.Headless)
        {
            // This asset is required only when rendering; headless runs never load it.
            plan.@required.Add("Rock_4");
        }

        foreach (QuestSceneryPiece piece in plan.pieces)
        {
            QuestPieceBudget survey = new QuestPieceBudget();
            survey.build = plan;
            survey.piece = piece;
            // Each survey step adds to the shared required asset set, the model set and the
            // triangle count. Loading and model preparation below use these results, so the survey
            // must come first.
            yield return survey.PlanPiece;
        }

        List<string> required = new List<string>(plan.@required);
        // Ordinal sorting makes the asset load order deterministic, since the hash set's
        // enumeration order is not.
        required.Sort(StringComparer.Ordinal);
        foreach (Action load in _assets.LoadSteps(required))
        {
            yield return load;
        }

        // The set ensures each model is prepared only once, however many pieces use it.
        foreach ((string, bool) model in plan.models)
        {
            QuestModelPreparation build = new QuestModelPreparation();
            build.build = plan;
            build.source = model;
            yield return build.Prepare;
        }

        if (!ServerPresentation.Headless)
        {
            QuestStoneUpload surfaces = new QuestStoneUpload();
            surfaces.build = plan;
            surfaces.stonePaint = null;
            Task surfaceTask = Task.Run(surfaces.ReadPaint);
            while (!surfaceTask.IsCompleted)
            {
                yield return Lambdas.Instance.SecondNoOp;
            }
            if (surfaceTask.IsFaulted)
            {
                throw new InvalidOperationException("Quest surface preparation failed.", surfaceTask.Exception);
            }
            // Uploading is a separate step from ReadPaint because it runs on the iterator's thread
            // after the background read completes.
            yield return surfaces.Upload;

            string[] families = new string[] { "timber", "iron", "sediment", "soot", "water", "book_leather", "book_paper" };
            foreach (string family in families)
            {
                // A family's material is created only when at least one piece without a native
                // prefab uses that family.
                bool needed = false;
                foreach (QuestSceneryPiece piece in surfaces.build.pieces)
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
                QuestTextureUpload material = new QuestTextureUpload();
                material.stone = surfaces;
                material.surface = family;
                yield return material.Create;
            }
        }

        plan.room = new Room();
        yield return plan.CreateRoom;

        foreach (QuestSceneryPiece piece in plan.pieces)
        {
            QuestPiecePlacement placement = new QuestPiecePlacement();
            placement.build = plan;
            placement.piece = piece;
            placement.shape = null;
            placement.prefab = QuestNativeAssets.PrefabFor(placement.piece);
            // Platform pieces are lowered by their height, so Y is their top. For example, Y = 5
            // with Height = 2 places the piece at 3, while other kinds stay at Y.
            placement.at = new Vector3(placement.piece.X, placement.piece.Y - (placement.piece.Kind != QuestSceneryKind.Platform ? 0f : placement.piece.Height), placement.piece.Z);
            placement.rotation = Quaternion.Euler(0f, placement.piece.Yaw, 0f);
            if (placement.prefab != null)
            {
                QuestModelPlacement native = new QuestModelPlacement();
                native.placement = placement;
                native.flame = null;
                // When headless, a native model is placed only if the piece collides. Torch and
                // brazier fixtures are still added in either mode.
                if (!ServerPresentation.Headless || native.placement.piece.Collision)
                {
                    yield return native.Place;
                }
                if (native.placement.piece.Kind is QuestSceneryKind.Torch or QuestSceneryKind.Brazier)
                {
                    yield return native.AddFixture;
                }
                continue;
            }

            yield return placement.ResolveShape;
            // The cage gate replaces the usual surface, collision and fixture steps with its own
            // build step.
            if (placement.piece.Asset == "iron_cage_gate")
            {
                yield return placement.BuildCageGate;
                continue;
            }
            yield return placement.PlaceSurface;
            if (placement.piece.Collision)
            {
                yield return placement.PlaceCollision;
            }
            if (placement.piece.Kind is QuestSceneryKind.Torch or QuestSceneryKind.Brazier)
            {
                yield return placement.PlaceFixture;
            }
        }

        foreach (Action step in QuestMissionScenerySteps(plan.room, plan.landscape))
        {
            yield return step;
        }

        plan.escapeColliders = new List<BoxCollider>(plan.landscape.EscapeBarriers.Count);
        foreach (QuestBoundaryBarrier barrier in plan.landscape.EscapeBarriers)
        {
            QuestBarrierPlacement escape = new QuestBarrierPlacement();
            escape.build = plan;
            escape.barrier = barrier;
            yield return escape.Place;
        }
        // The collider and route checks run after FinalizeRoom and the physics sync step, so they
        // test the completed room.
        yield return plan.FinalizeRoom;
        yield return Lambdas.Instance.SyncPhysics;

        foreach (BoxCollider collider in plan.escapeColliders)
        {
            QuestBarrierCheck escapeCollider = new QuestBarrierCheck();
            escapeCollider.collider = collider;
            yield return escapeCollider.Validate;
        }

        foreach ((float, float) probe in QuestRouteSupport.Probes(plan.landscape))
        {
            QuestRouteCheck support = new QuestRouteCheck();
            support.build = plan;
            support.p = probe;
            yield return support.Validate;
        }
        yield return plan.MarkFinished;
    }
}
