using System;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace Beyond.Plugin.Integration;

/// <summary>Sole bounded controller for acknowledged authoritative-coordinator retirements.</summary>
internal static class CompletedRecordRetirement
{
    private static Player? _owner;
    private static Player? _jobOwner;
    private static long _world;
    private static long _character;
    private static long _jobWorld;
    private static long _jobCharacter;
    private static float _next;
    private static float _warnAt;
    private static float _nextPrune;
    private static int _kind;
    private static int _generation;
    private static int _jobGeneration;
    private static Task<(CompletedRecordRetirementFiles.GiftPlan?, bool)>? _giftTask;
    private static CancellationTokenSource? _cancellation;
    private static CompletedRecordRetirementFiles.GiftPlan? _gift;
    private static bool _preparing;
    private static bool _publish;
    private static bool _pruneDue;

    /// <summary>Cancels and retracts controller-local prepared work for a stale player instance.</summary>
    internal static void CancelPreparation(Player player)
    {
        if (!ReferenceEquals(player, _owner) && !ReferenceEquals(player, _jobOwner))
            return;
        CancelWork();
    }
    /// <summary>Drops all controller state for a role or world ownership boundary.</summary>
    internal static void Dispose()
    {
        CancelWork();
        try
        {
            // A completed task cannot be joined later, and its staging ownership
            // must not survive the role/world boundary that supplied its context.
            PollCompletedJob();
        }
        catch (Exception) { }
        // The job fields are cleared by PollCompletedJob; a still-running task stays referenced
        // and is judged stale when it finishes, because the generation was bumped.
        _owner = null;
        _world = _character = 0;
    }
    private static void CancelWork()
    {
        // An uncommitted staged copy deletes only its one exact child on its
        // worker. Once two-document publication begins, no cancellation is
        // observable (SPEC.md "Attached local coordinator").
        ++_generation;
        _cancellation?.Cancel();
        if (_gift is not null) CompletedRecordRetirementFiles.DiscardGiftStage(_gift);
        _gift = null;
    }
    /// <summary>Retries at most one private coordinator enumeration family per quiet action frame.</summary>
    internal static void Tick()
    {
        Player? player = Player.m_localPlayer;
        ZNet instance = ZNet.instance;
        long world = instance == null || instance.GetWorld() is null ? 0 : instance.GetWorldUID();
        long character = player == null ? 0 : player.GetPlayerID();
        // Any change of player instance, world or character resets the schedule and demands a
        // fresh prune before other retirement work.
        if (!ReferenceEquals(_owner, player) || _world != world || _character != character)
        {
            CancelWork(); _owner = player; _world = world; _character = character;
            _next = _nextPrune = 0;
            _kind = 0;
            _pruneDue = true;
        }
        PerformanceBucket observe = PerformanceBucket.RetirementPending;
        long observed = 0;
        try
        {
            PollCompletedJob();
            // Only one gift worker may exist; every path that starts one (StartGift) relies on
            // this early return, otherwise StartGift throws.
            if (player == null || world == 0 || character == 0 || _giftTask is not null) return;
            if (!ServerCharacterOperations.LocalAuthority(player) && !ServerCharacterOperations.Ready(player)) return;
            // Completion alone is not terminal authority. A copy of the shared
            // RPC may retain an announced exact value after the barriered save
            // has already redeemed it; recovery must therefore follow the same
            // unconditional full save used by first admission and Atlas.
            if (!CharacterSave.Checkpointed || AtlasCharacterSave.CheckpointRequired
                || PrivateBeyondAnvil.Busy || PrivateRunicChest.Busy
                || player.IsDead() || player.IsTeleporting()
                || player.InCutscene() || Game.instance == null)
                return;
            if (_gift is not null)
            {
                // Gift steps run every 0.25 s instead of the 1 s cadence, so a staged plan drains
                // quickly once combat and delivery are idle.
                if (Time.unscaledTime < _next) return;
                // A kinetically gated Voice Accord may report idle well before a
                // delayed hit's apparition, kinetic, presentation, and abandon
                // authorities all retire. Its reserved attachment stays inside
                // the coordinator-backed private payload until those owners and
                // the player save have finished (VALHEIM.md "Retire the exact
                // attachment").
                _next = Time.unscaledTime + 0.25f;
                if (player.InAttack() || !ProphecyService.RetirementCheckpointed(player) || ProphecyGiftDelivery.InFlight) return;
                observe = PerformanceBucket.RetirementGift;
                observed = BeyondPerformance.Begin(observe);
                StepGift();
                return;
            }
            if (Time.unscaledTime < _next) return;
            _next = Time.unscaledTime + 1;
            observed = BeyondPerformance.Begin(observe);
            string root = BeyondDataPaths.Character(character);
            // An explicit cleanup prefix is the cross-file retry authority. It
            // remains ordered ahead of newly arrived completed records and after
            // an application shutdown or a profile save reports no progress.
            if (_pruneDue && Time.unscaledTime >= _nextPrune)
            {
                // The prune-only pass returns no plan; PollCompletedJob then leaves _gift null and
                // only updates the prune schedule.
                StartGift(root, null, true);
                return;
            }
            // A copied coordinator can leave the last open file holding only an
            // exact redeemed version. Always enter its idempotent resume path:
            // deleting the child under an acknowledged empty marker first would
            // create the publish crash state this recovery file prevents
            // (SPEC.md "Attached local coordinator").
            if (CompletedRecordRetirementFiles.Pending(root))
            {
                if (CompletedRecordRetirementFiles.PendingGift(root))
                {
                    // An attack can legitimately remain active after another
                    // independent lifecycle tick has flushed its clear record.
                    // Keep that first overlapping transaction alive so the final
                    // clear transition can request the now-saved retirement
                    // (VALHEIM.md "Keep Voice Accord attached").
                    if (!player.InAttack() && ProphecyService.RetirementCheckpointed(player)
                        && !ProphecyGiftDelivery.InFlight)
                        StartGift(root, null);
                }
                else CompletedRecordRetirementFiles.Resume(root, Authorize);
                return;
            }
            // The counter advances even when the chosen family yields nothing, so each quiet tick
            // tries a different family; kinds 4, 5 and 6 share the supply bucket, so supply-shaped
            // work gets three of every seven slots.
            int kind = _kind++ % 7;
            observe = kind switch
            {
                0 => PerformanceBucket.RetirementAnvil,
                1 => PerformanceBucket.RetirementAtlas,
                2 => PerformanceBucket.RetirementGift,
                3 => PerformanceBucket.RetirementIsland,
                _ => PerformanceBucket.RetirementSupply,
            };
            if (kind == 3)
            {
                Pov6IslandTransactions.TickCompletedRetirement(player);
                return;
            }
            long measured = BeyondPerformance.Begin(PerformanceBucket.RetirementPrepare);
            CompletedRecordRetirementFiles.Candidate? candidate;
            try
            {
                candidate = kind switch
                {
                    0 => PrivateBeyondAnvil.NextCompletedRetirement(player),
                    1 => AtlasRespecIntent.NextCompletedRetirement(player),
                    5 => PrivateRunicChest.NextCompletedRetirement(player),
                    6 => PrivateRunicChestCommerce.NextCompletedRetirement(player),
                    2 => player.InAttack() ? null : ProphecyGiftDelivery.NextCompletedRetirement(player),
                    _ => Pov6ShopPayloads.NextCompletedRetirement(player),
                };
            }
            finally { BeyondPerformance.End(PerformanceBucket.RetirementPrepare, measured); }
            // Authorization is checked before anything is written, and Resume and the gift steps
            // check it again just before each deletion.
            if (candidate is null || !Authorize(candidate)) return;
            if (candidate.Kind == "gift") StartGift(root, candidate);
            else
            {
                CompletedRecordRetirementFiles.Begin(root, candidate);
                CompletedRecordRetirementFiles.Resume(root, Authorize);
            }
        }
        catch (Exception exception)
        {
            if (_gift is not null) CompletedRecordRetirementFiles.DiscardGiftStage(_gift);
            _gift = null;
            // The exact retention record was never rewritten; retry later.
            _next = Time.unscaledTime + 1;
            // Failures back off 1 s per retry, but the warning is limited to one per 30 s so a
            // persistent fault does not flood the log.
            if (Time.unscaledTime >= _warnAt)
            {
                _warnAt = Time.unscaledTime + 30;
                BeyondPlugin.Instance?.LoggerForWorld(
                    "Completed Beyond record retirement is paused; exact records retained: " +
                    exception.GetBaseException().Message);
            }
        }
        finally
        {
            // observed stays 0 on early returns, so only started measurements are ended.
            if (observed != 0) BeyondPerformance.End(observe, observed);
        }
    }
    /// <summary>Revalidates the acknowledged row and its private JSON just before deletion.</summary>
    private static bool Authorize(CompletedRecordRetirementFiles.Candidate candidate)
    {
        Player? player = Player.m_localPlayer;
        // Authorize runs later than the candidate was chosen, so it rechecks that the same player
        // object, character and world still own the controller; any mismatch refuses deletion.
        if (player == null || !ReferenceEquals(player, _owner) ||
            player.GetPlayerID() != _character || ZNet.instance == null ||
            ZNet.instance.GetWorld() is null || ZNet.instance.GetWorldUID() != _world)
            return false;
        long measured = BeyondPerformance.Begin(PerformanceBucket.RetirementPrepare);
        try
        {
        return candidate.Kind switch
        {
            "anvil" => PrivateBeyondAnvil.AuthorizeCompletedRetirement(player, candidate),
            "runic-chest" => PrivateRunicChest.AuthorizeCompletedRetirement(player, candidate),
            "runic-chest-purchase-owner" => PrivateRunicChestCommerce.AuthorizeCompletedRetirement(player, candidate),
            "atlas" => AtlasRespecIntent.AuthorizeCompletedRetirement(player, candidate),
            "gift" => ProphecyGiftDelivery.AuthorizeCompletedRetirement(player, candidate),
            "island-owner" => Pov6IslandTransactions.AuthorizeIslandRetirement(player, candidate, false),
            "island-anvil" => Pov6IslandTransactions.AuthorizeAnvilRetirement(player, candidate),
            "supply" => Pov6ShopPayloads.AuthorizeCompletedRetirement(player, candidate),
            _ => false,
        };
        }
        finally { BeyondPerformance.End(PerformanceBucket.RetirementPrepare, measured); }
    }
    private static void StartGift(string root, CompletedRecordRetirementFiles.Candidate? candidate,
        bool pruneOnly = false)
    {
        if (_giftTask is not null) throw new InvalidOperationException("A gift cleanup worker is already active.");
        // The candidate is copied before the worker starts so the background thread never shares
        // an object the main thread may still hold.
        CompletedRecordRetirementFiles.Candidate? detached = candidate is null
            ? null : CompletedRecordRetirementFiles.Copy(candidate);
        _cancellation = new CancellationTokenSource();
        CancellationToken token = _cancellation.Token;
        // The job context is captured separately from the live context so PollCompletedJob can
        // compare them once the worker finishes.
        _jobOwner = _owner; _jobWorld = _world; _jobCharacter = _character; _jobGeneration = _generation;
        // A plan from PrepareGift must be published first; a plan from LoadGift is stepped through
        // deletions directly.
        _preparing = detached is not null;
        // File discovery and private-JSON decode/verification own I/O, memory,
        // and CPU. Values enter Valheim again only in StepGift or a publish tick.
        _giftTask = Task.Run(() =>
        {
            // The prune runs before loading or preparing, so leftover stages are removed before a
            // new one is created.
            bool pruned = CompletedRecordRetirementFiles.PruneGiftStages(root, token);
            return (pruneOnly ? null : detached is null ? CompletedRecordRetirementFiles.LoadGift(root, token)
                : CompletedRecordRetirementFiles.PrepareGift(root, detached, token), pruned);
        });
    }
    private static void PollCompletedJob()
    {
        if (_giftTask?.IsCompleted != true) return;
        Task<(CompletedRecordRetirementFiles.GiftPlan?, bool)> completed = _giftTask; _giftTask = null;
        // A result is stale if anything changed since StartGift captured its context: a cancel, a
        // bumped generation, another player instance, world or character. A stale plan is
        // discarded rather than adopted, so staged work never crosses that boundary.
        bool stale = _cancellation!.IsCancellationRequested || _jobGeneration != _generation ||
            !ReferenceEquals(_jobOwner, _owner) || _jobWorld != _world ||
            _jobCharacter != _character;
        _cancellation.Dispose(); _cancellation = null;
        try
        {
            (CompletedRecordRetirementFiles.GiftPlan? plan, bool pruned) = completed.GetAwaiter().GetResult();
            if (stale) { if (plan is not null) CompletedRecordRetirementFiles.DiscardGiftStage(plan); }
            else { _gift = plan; _publish = _preparing; _pruneDue = !pruned; _nextPrune = Time.unscaledTime + 30; }
        }
        catch (OperationCanceledException) when (stale) { }
        finally { _jobOwner = null; _jobWorld = _jobCharacter = 0; }
    }
    private static void StepGift()
    {
        CompletedRecordRetirementFiles.GiftPlan plan = _gift!;
        if (_publish)
        {
            long measured = BeyondPerformance.Begin(PerformanceBucket.RetirementCommit);
            bool committed;
            try
            {
                committed = CompletedRecordRetirementFiles.PublishGift(plan, Authorize);
            }
            finally { BeyondPerformance.End(PerformanceBucket.RetirementCommit, measured); }
            _gift = null;
            // After a successful publish a load-only worker is started right away to continue the
            // deletions from the published state.
            if (committed) StartGift(plan.Root, null);
            else { CompletedRecordRetirementFiles.DiscardGiftStage(plan); _next = Time.unscaledTime + 1; }
            return;
        }
        long deleted = BeyondPerformance.Begin(PerformanceBucket.RetirementDelete);
        CompletedRecordRetirementFiles.GiftStep result;
        try
        {
            result = CompletedRecordRetirementFiles.StepGift(plan, Authorize);
        }
        finally { BeyondPerformance.End(PerformanceBucket.RetirementDelete, deleted); }
        // Any result other than Progress ends this plan; the next attempt rediscovers the state
        // from the files.
        if (result != CompletedRecordRetirementFiles.GiftStep.Progress) { _gift = null; _next = Time.unscaledTime + 1; }
    }
}
