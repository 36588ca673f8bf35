/*
 * Runs the in-game marketplace for one character, world and Steam account, pinned with its thread
 * at construction. Begin starts a thread-pool load (RunAsync) whose results come back only through
 * Post, as completions tagged with the operation epoch and view generation; Tick drains them on
 * the game thread and drops any that a later CancelOperation or view change made stale. The Sell
 * tab is built locally: ShowSell binds backpack items to cards, PumpBackpackFingerprints computes
 * their fingerprints in batches off-thread, and ProcessSellScan prices one item per tick before
 * PublishBackpack republishes the grid. Detail views are throttled through ProcessInspection.
 * Trading calls share one in-flight slot and a reply queue drained by TickFinancialTransport, and
 * RecoverPending refreshes capabilities while the view is closed.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Beyond.Plugin.Integration;
using Beyond.Plugin.Localization;
using Newtonsoft.Json;
using Steamworks;
using UnityEngine;
using Valheiman.Api;

namespace Beyond.Plugin.Runtime;

internal sealed partial class MarketplaceSession :
    IMarketplaceAccountTransport, IDisposable, IMarketplaceTradingTransport
{
    /// <summary>
    /// Queued UI work, tagged with the operation epoch and the view generation it was built for, so
    /// Tick can drop stale results.
    /// </summary>
    private sealed class Completion
    {
        /// <summary>
        /// The _epoch value when Post queued this work; Tick runs it only while _epoch still equals
        /// it.
        /// </summary>
        internal readonly long Epoch;
        /// <summary>
        /// MarketplaceView.Generation of the request this work belongs to, checked again in Tick
        /// before the action runs.
        /// </summary>
        internal readonly long Generation;
        /// <summary>
        /// Always invoked on the game thread from Tick, so it may touch the view and game objects.
        /// </summary>
        internal readonly Action Action;

        internal Completion(long epoch, long generation, Action action)
        {
            Epoch = epoch;
            Generation = generation;
            Action = action;
        }
    }

    /// <summary>
    /// Checks backpack items one per tick against the catalogue, for one view generation. Index is
    /// the next item to check.
    /// </summary>
    private sealed class SellScan
    {
        /// <summary>
        /// View generation the scan was built for; ProcessSellScan drops the scan once the view's
        /// generation moves on.
        /// </summary>
        internal readonly long Generation;
        /// <summary>
        /// Only the bindings whose CanCheck was set when ShowSell built the scan, in
        /// row-then-column order.
        /// </summary>
        internal readonly LocalBackpackBinding[] Items;
        /// <summary>
        /// Moves on by one for each item checked or skipped; the scan is cleared when it reaches
        /// Items.Length.
        /// </summary>
        internal int Index;
        /// <summary>
        /// Keeps the slow-check warning to at most one per scan.
        /// </summary>
        internal bool SlowReported;

        internal SellScan(long generation, LocalBackpackBinding[] items)
        {
            Generation = generation;
            Items = items;
        }
    }

    /// <summary>
    /// Links one backpack item to the card shown for it. References to the item, its shared data
    /// and prefab, plus its cell, are captured so any later change is detected as a different item.
    /// </summary>
    private sealed class LocalBackpackBinding
    {
        /// <summary>
        /// Random GUID in "N" form, made in ShowSell; the same string keys _sellItems,
        /// _backpackItems, the card and the detail cache.
        /// </summary>
        internal readonly string Id;
        /// <summary>
        /// MarketplaceItems.LocalReviewIdentity when the binding was made; a changed identity
        /// prevents reuse and discards fingerprint results.
        /// </summary>
        internal readonly string Catalogue;
        /// <summary>
        /// The live inventory object; TryLocalBackpack compares it by reference with the current
        /// _sellItems entry.
        /// </summary>
        internal readonly ItemDrop.ItemData Source;
        /// <summary>
        /// Captured so a swapped shared-data object counts as a different item, compared by
        /// reference only.
        /// </summary>
        internal readonly object Shared;
        /// <summary>
        /// Captured drop prefab, compared by reference like Shared; may be null.
        /// </summary>
        internal readonly object? Prefab;
        /// <summary>
        /// Grid column at binding time; with Y it must still be an owned cell for the binding to
        /// stay valid.
        /// </summary>
        internal readonly int X;
        internal readonly int Y;
        /// <summary>
        /// The preview shown on the card; ShowSell compares it field by field through SameSummary
        /// before reusing an unstamped binding.
        /// </summary>
        internal readonly MarketplaceItemsLocalPreview.Summary Preview;
        /// <summary>
        /// Null when BackpackStamp lacked the item's prefab, shared data or custom data; such an
        /// item is never fingerprinted or scanned.
        /// </summary>
        internal readonly Beyond.Core.MarketplaceBackpackFingerprint.Snapshot? Stamp;
        /// <summary>
        /// Null both before computation and when computation found the item too large;
        /// FingerprintPending tells the two apart.
        /// </summary>
        internal string? Fingerprint;
        /// <summary>
        /// While true, ProcessSellScan stops at this item and waits instead of skipping it.
        /// </summary>
        internal bool FingerprintPending;
        /// <summary>
        /// MarketplaceItems.Available when the binding was made; a change makes ShowSell build a
        /// new binding.
        /// </summary>
        internal readonly bool ReviewAvailable;
        /// <summary>
        /// L.Revision when the binding was made, so a language change rebuilds the text on the
        /// card.
        /// </summary>
        internal readonly int Language;
        /// <summary>
        /// True until the scan has checked the item or it was blocked; only such bindings enter a
        /// new SellScan.
        /// </summary>
        internal bool CanCheck;
        /// <summary>
        /// Text shown on the cell; the scan replaces it with the export or pricing message, trimmed
        /// to 240 characters.
        /// </summary>
        internal string BlockedReason;
        /// <summary>
        /// Set only by a successful scan check; it decides whether the card offers ListForSale.
        /// </summary>
        internal bool Eligible;
        internal bool Dimmed;
        /// <summary>
        /// Minimum total price from the last scan; TrySelectedSale refuses a sale when a fresh
        /// calculation differs from it.
        /// </summary>
        internal int Minimum;
        internal int RequiredRift;

        /// <summary>
        /// final marks the reason as settled: CanCheck starts as its negation, so final bindings
        /// are never scanned.
        /// </summary>
        internal LocalBackpackBinding(
            string id, ItemDrop.ItemData source,
            MarketplaceItemsLocalPreview.Summary preview,
            Beyond.Core.MarketplaceBackpackFingerprint.Snapshot? stamp,
            string catalogue, string reason, bool final, bool dimmed,
            bool reviewAvailable, int language)
        {
            Id = id;
            Source = source;
            Shared = source.m_shared;
            Prefab = source.m_dropPrefab;
            X = source.m_gridPos.x;
            Y = source.m_gridPos.y;
            Preview = preview;
            Stamp = stamp;
            // Items without a stamp never get a fingerprint. They stay dimmed as too large to
            // list.
            FingerprintPending = stamp != null;
            Catalogue = catalogue;
            BlockedReason = reason;
            CanCheck = !final;
            Dimmed = dimmed;
            ReviewAvailable = reviewAvailable;
            Language = language;
        }

        /// <summary>
        /// Price is 0 because a local item has no listing price yet; the action follows Eligible.
        /// </summary>
        internal MarketplaceCard Card() =>
            new(
                Id, Preview.Name, Preview.Description, 0,
                Eligible ? MarketplaceCardAction.ListForSale : MarketplaceCardAction.Unavailable,
                Preview.Rarity, Preview.ItemType, Preview.Quality, Preview.Level, Preview.Stack);
    }

    /// <summary>
    /// Static, so the flag is shared by every session instance in the process rather than reset by
    /// a new session.
    /// </summary>
    private static bool _captureAttempted;
    private bool _bundledCatalogueAttempted;
    private bool _bundledCatalogueReady;
    private MarketplaceItems.BundledCatalogueLoad? _bundledCatalogueLoad;
    private MarketplaceItems.CaptureSession? _catalogueCapture;
    /// <summary>
    /// Dispose drops this reference without waiting for the write to finish.
    /// </summary>
    private Task<CaptureOutcome>? _catalogueWrite;
    private int _captureProgressRows;
    private bool _captureRecorded;
    private bool _captureFailed;

    /// <summary>
    /// Immutable result of a catalogue write: a success flag and the message to report.
    /// </summary>
    private sealed class CaptureOutcome
    {
        internal bool Success { get; }
        internal string Message { get; }
        internal CaptureOutcome(bool success, string message)
        {
            Success = success;
            Message = message;
        }
    }

    /// <summary>
    /// Prefix of every request URL; SendAsync appends the route path to it.
    /// </summary>
    private readonly string _origin;
    /// <summary>
    /// Character, world and Steam ID fixed at construction; Current compares the live game state
    /// with them on every tick.
    /// </summary>
    private readonly long _character;
    private readonly long _world;
    private readonly ulong _steam;
    private readonly Player _owner;
    /// <summary>
    /// Managed thread ID of the constructing thread; MainThread throws on any other thread.
    /// </summary>
    private readonly int _thread;
    private readonly HttpClient _http;
    /// <summary>
    /// Filled by worker threads through Post and emptied by Tick or CancelOperation; _queued counts
    /// its entries.
    /// </summary>
    private readonly ConcurrentQueue<Completion> _completions = new();
    /// <summary>
    /// Cancels the running server load; Begin replaces it and CancelOperation cancels and disposes
    /// it.
    /// </summary>
    private CancellationTokenSource? _operation;
    /// <summary>
    /// Bumped by CancelOperation; read with Interlocked because worker threads compare it in Post.
    /// </summary>
    private long _epoch;
    /// <summary>
    /// Count of queued completions, kept at 16 or fewer by Post.
    /// </summary>
    private int _queued;
    /// <summary>
    /// Open state seen by the previous Tick, so the open-to-closed change cancels the load once.
    /// </summary>
    private bool _wasOpen;
    /// <summary>
    /// Volatile because worker threads read it in Post and FinancialRequest without a lock.
    /// </summary>
    private volatile bool _disposed;
    /// <summary>
    /// Bearer token; an empty string means signed out and sends no Authorization header.
    /// </summary>
    private string _token = "";
    private DateTimeOffset _tokenExpires;
    /// <summary>
    /// Most recent request; ShowSell reruns, inspections and TryLocalBackpack all read its tab,
    /// query and limit.
    /// </summary>
    private MarketplaceRequest _lastRequest;
    /// <summary>
    /// Id to live item; rebuilt together with _backpackItems so both always hold the same keys.
    /// </summary>
    private readonly Dictionary<string, ItemDrop.ItemData> _sellItems = new(StringComparer.Ordinal);
    private readonly Dictionary<string, LocalBackpackBinding> _backpackItems = new(StringComparer.Ordinal);
    /// <summary>
    /// Last published grid; its Generation and Revision tag backpack detail replies.
    /// </summary>
    private MarketplaceBackpackSnapshot? _backpackSnapshot;
    /// <summary>
    /// Rises by one per publish; checked arithmetic throws instead of wrapping.
    /// </summary>
    private long _backpackRevision;
    /// <summary>
    /// ShowSell rereads the inventory once this time passes, every 500 ms while the Sell tab is
    /// open.
    /// </summary>
    private DateTime _nextBackpackPoll;
    /// <summary>
    /// Minimums as last published, so a changed minimum alone triggers a republish even when cells
    /// look the same.
    /// </summary>
    private readonly Dictionary<string, int> _publishedMinimums = new(StringComparer.Ordinal);
    private CancellationTokenSource? _inspection;
    /// <summary>
    /// Generation the detail cache belongs to; zero after CancelOperation, so the next Inspect
    /// starts a fresh cache.
    /// </summary>
    private long _detailsGeneration;
    /// <summary>
    /// Detail text and damage per card ID, capped at 512 local entries and 20 remote ones.
    /// </summary>
    private readonly Dictionary<string, (string Text, MarketplaceDamageProjection.Result? Damage)> _details =
        new(StringComparer.Ordinal);
    /// <summary>
    /// ID waiting for a detail fetch; an empty string means nothing is waiting.
    /// </summary>
    private string _wantedInspection = "";
    /// <summary>
    /// Earliest time the next detail fetch may start.
    /// </summary>
    private DateTime _nextInspection;
    private MarketplaceTab _inspectionTab;
    /// <summary>
    /// Current eligibility scan, or null when none is running.
    /// </summary>
    private SellScan? _sellScan;
    /// <summary>
    /// At most one fingerprint batch is in flight; a new batch starts only after this one is
    /// collected.
    /// </summary>
    private Task<string[]>? _backpackFingerprints;
    /// <summary>
    /// Bindings of the running batch in stamp order, so result i belongs to binding i.
    /// </summary>
    private LocalBackpackBinding[] _fingerprintBindings =
        Array.Empty<LocalBackpackBinding>();
    /// <summary>
    /// View generation and epoch at batch start; results apply only if both are unchanged.
    /// </summary>
    private long _fingerprintGeneration;
    private long _fingerprintEpoch;

    /// <summary>
    /// Must be built on the game thread with the local player loaded, the given character and world
    /// current, and Steam logged on. That thread becomes the only one allowed into game-thread
    /// members.
    /// </summary>
    internal MarketplaceSession(string trustedOrigin, long character, long world)
    {
        _origin = MarketplaceWire.TrustedOrigin(trustedOrigin);
        // Recorded before the identity checks, so the thread is fixed as soon as construction
        // succeeds.
        _thread = Thread.CurrentThread.ManagedThreadId;
        _owner = Player.m_localPlayer ??
            throw new InvalidOperationException("A loaded character is required for marketplace login.");
        // A zero character ID is refused outright, as is a player or world that differs from the
        // arguments.
        if (character == 0 || _owner.GetPlayerID() != character || ZNet.instance == null ||
            world != ZNet.instance.GetWorldUID())
        {
            throw new InvalidOperationException(
                "Marketplace identity does not match the current character and world.");
        }
        // The assignment inside the condition runs only after Steam is initialized and logged on,
        // thanks to short-circuit evaluation; an ID of 0 also fails.
        if (!SteamManager.Initialized || !SteamUser.BLoggedOn() ||
            (_steam = SteamUser.GetSteamID().m_SteamID) == 0)
        {
            throw new InvalidOperationException("Marketplace login requires the game's current Steam account.");
        }
        _character = character;
        _world = world;
        // No redirects, cookies or automatic decompression. Together with the Content-Encoding
        // check, the client only sees uncompressed replies from the configured origin.
        _http = new HttpClient(new HttpClientHandler
        {
            AllowAutoRedirect = false,
            AutomaticDecompression = DecompressionMethods.None,
            UseCookies = false
        })
        {
            // Same 8-second limit as the per-request deadline in SendAsync.
            Timeout = TimeSpan.FromSeconds(8)
        };
    }

    /// <summary>
    /// False after disposal, so a caller holding a disposed session sees a mismatch.
    /// </summary>
    internal bool Matches(long character, long world) =>
        !_disposed && _character == character && _world == world;

    /// <summary>
    /// Loads the requested view. The first refresh while signed out also starts sign-in once per
    /// session.
    /// </summary>
    internal void Refresh(MarketplaceRequest request)
    {
        MainThread();
        _lastRequest = request;
        Begin(request);
        // The flag is set before StartAuthentication runs, so a throw from it still counts as the
        // attempt.
        if (!_automaticSignInAttempted && !SignedIn)
        {
            _automaticSignInAttempted = true;
            StartAuthentication(request);
        }
    }

    /// <summary>
    /// Explicit sign-in, without the once-per-session guard used by Refresh.
    /// </summary>
    internal void SignIn(MarketplaceRequest request) => StartAuthentication(request);

    /// <summary>
    /// Starts a fresh load. It cancels the previous operation through CancelOperation, which bumps
    /// the epoch, and sends an expired token as signed out.
    /// </summary>
    private void Begin(MarketplaceRequest request)
    {
        MainThread();
        _lastRequest = request;
        // Stale or foreign requests are ignored silently: wrong generation, closed view, lost
        // identity or a disposed session.
        if (_disposed || !Current() || !MarketplaceView.IsOpen ||
            request.Generation != MarketplaceView.Generation)
        {
            return;
        }
        // SetStatus returning false is treated as the request no longer belonging to the view, and
        // nothing is started.
        if (!MarketplaceView.SetStatus(request.Generation, L.Text("Loading marketplace…")))
        {
            return;
        }
        // Must run before the new token source and epoch read, so workers of the previous load can
        // no longer post into the new view.
        CancelOperation();
        // Marks the view as open, so Tick cancels this load when it sees the view close.
        _wasOpen = true;
        if (request.Tab == MarketplaceTab.Sell)
        {
            // The Sell tab shows the local backpack at once; the server load still runs for status
            // and capabilities.
            ShowSell(request);
        }
        _operation = new CancellationTokenSource();
        // Read after CancelOperation's increment, so this worker's posts carry the current epoch.
        var epoch = Interlocked.Read(ref _epoch);
        // An expired token is sent as empty and also cleared here, so the view and the worker
        // agree on being signed out.
        var token = _tokenExpires > DateTimeOffset.UtcNow ? _token : "";
        if (token.Length == 0)
        {
            _token = "";
            _tokenExpires = default;
        }
        var cancellation = _operation.Token;
        // Fire-and-forget; RunAsync reaches the view only through Post, never directly.
        _ = Task.Run(() => RunAsync(request, epoch, token, cancellation));
    }

    /// <summary>
    /// Game-thread heartbeat. Losing the player, world or Steam identity disposes the session.
    /// Otherwise it advances catalogue, financial and auth queues, then up to 16 view completions.
    /// </summary>
    internal void Tick()
    {
        MainThread();
        if (_disposed) return;
        // Any identity change ends the session at once; a new session has to be built for the new
        // identity.
        if (!Current())
        {
            Dispose();
            MarketplaceView.Close();
            return;
        }
        // Queues advance before completions run, so replies from the previous frame are applied
        // first.
        TickCatalogueCapture();
        TickFinancialTransport();
        TickAuthentication();
        // The view is closed while the player is dead, teleporting or in a cutscene.
        if (MarketplaceView.IsOpen &&
            (_owner!.IsDead() || _owner.IsTeleporting() || _owner.InCutscene()))
        {
            MarketplaceView.Close();
        }
        var open = MarketplaceView.IsOpen;
        // Closing the view cancels the running load and drops its queued completions.
        if (_wasOpen && !open) CancelOperation();
        _wasOpen = open;
        // Up to 16 completions per frame, the same bound Post keeps on the queue.
        for (var drained = 0; drained < 16 && _completions.TryDequeue(out var completion);
            drained++)
        {
            // Decremented before the checks, so discarded completions also free queue space.
            Interlocked.Decrement(ref _queued);
            // A completion runs only if its epoch and generation still match the open view;
            // otherwise it is discarded.
            if (!_disposed && open &&
                completion.Epoch == Interlocked.Read(ref _epoch) &&
                completion.Generation == MarketplaceView.Generation)
            {
                try
                {
                    completion.Action();
                }
                catch
                {
                    // A throwing completion cancels the operation and closes the view, without
                    // processing the rest of this tick.
                    CancelOperation();
                    MarketplaceView.Close();
                    return;
                }
            }
        }
        // Runs after completions, so a detail request queued by a completion can start in the same
        // frame.
        ProcessInspection();
        // ShowSell throws on inventories beyond its limits or overlapping items; that ends the
        // scan and reports a failed check.
        try { ProcessSellScan(); }
        catch
        {
            _sellScan = null;
            MarketplaceView.SetStatus(
                MarketplaceView.Generation,
                L.Text("Your inventory could not be checked. Refresh to try again."));
        }
        PublishAuthenticationState();
    }

    /// <summary>
    /// True only while the same player, character, world and Steam account as at construction are
    /// all still present.
    /// </summary>
    private bool Current()
    {
        // The player is compared by reference, so a reloaded player object counts as a different
        // identity even with the same ID.
        return Player.m_localPlayer == _owner && _owner != null &&
               _owner.GetPlayerID() == _character && ZNet.instance != null &&
               ZNet.instance.GetWorldUID() == _world && SteamManager.Initialized &&
               SteamUser.BLoggedOn() && SteamUser.GetSteamID().m_SteamID == _steam;
    }

    /// <summary>
    /// Server load on a worker. It reads public capabilities, then account capabilities, then the
    /// tab's page. With a missing or expired token it stops after reporting "connected".
    /// </summary>
    private async Task RunAsync(
        MarketplaceRequest request, long epoch, string token, CancellationToken cancellation)
    {
        // Records whether capabilities were read, so a later failure still reports the connection.
        var connected = false;
        try
        {
            // Empty token: public capabilities are read without authorization.
            var bytes = await SendAsync(HttpMethod.Get, "/v1/capabilities", "", null,
                    cancellation).ConfigureAwait(false);
            var capabilities = MarketplaceWire.Capabilities(bytes);
            var accountCapabilities = await ReadAccountCapabilitiesAsync(token, cancellation)
                .ConfigureAwait(false);
            // Account routes are used only when the account generation equals the public store
            // generation. The account's catalogue flag then replaces the public one.
            var accountView = accountCapabilities != null &&
                accountCapabilities.Generation == capabilities.StoreGeneration;
            if (accountView) capabilities.CatalogueReady = accountCapabilities!.CatalogueReady;
            connected = true;
            // Capability state belongs to the game thread, so it is applied inside a completion,
            // never on the worker.
            Post(request, epoch,
                () =>
                {
                    ObserveFinancialCapabilities(capabilities);
                    ObserveAccountCapabilities(accountCapabilities);
                });
            // Signed out: only the connection status is shown, with no rows.
            if (token.Length == 0)
            {
                Snapshot(request, epoch, capabilities, false,
                    "Connected. Sign in with Steam to browse the marketplace.");
                return;
            }
            // The queue is first-in first-out, so ShowSell runs after the snapshot has replaced
            // the view contents.
            if (request.Tab == MarketplaceTab.Sell)
            {
                Snapshot(request, epoch, capabilities, true, capabilities.CatalogueReady
                    ? "Choose a backpack item and set its total stack price."
                    : "Steam connected. Trading needs an approved catalogue update.");
                Post(request, epoch, () => ShowSell(request));
                return;
            }

            MarketplaceWire.DisplayPage page;
            if (request.Tab == MarketplaceTab.Buy)
            {
                // The page size asked of the server is capped: for example, a limit of 50 with a
                // maximum page size of 20 requests 20.
                var path = MarketplaceWire.BrowsePath(
                    request.Query, request.Cursor,
                    Math.Min(request.Limit, capabilities.MaximumPageSize));
                var active = await SendAsync(
                        HttpMethod.Get, path, token, null, cancellation)
                    .ConfigureAwait(false);
                page = MarketplaceWire.Page(active, request.Limit);
            }
            else
            {
                // Account route when account capabilities matched, otherwise the character route
                // built from the character ID.
                var overviewPath = accountView ? "/v2/account/overview" :
                    "/v1/characters/" + _character.ToString(
                        System.Globalization.CultureInfo.InvariantCulture) + "/overview";
                var saved = await SendAsync(
                        HttpMethod.Get, overviewPath, token, null, cancellation)
                    .ConfigureAwait(false);
                page = accountView
                    ? MarketplaceAccountWire.ReadOverview(
                        saved, request.Tab, request.Cursor, request.Query, request.Limit)
                    : MarketplaceWire.Overview(saved, request.Tab, request.Cursor,
                        request.Query, request.Limit);
            }
            // Rows reach the view only through Snapshot, which hides them until the catalogue is
            // ready.
            Snapshot(request, epoch, capabilities, true,
                capabilities.CatalogueReady
                    ? "Choose an item to buy, list or collect."
                    : "Steam connected. Trading needs an approved catalogue update.", page);
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
        }
        catch (Exception failure) when (
            failure is HttpRequestException or IOException or InvalidDataException or
            JsonException or ArgumentException or InvalidOperationException or OverflowException or
            OperationCanceledException)
        {
            // Only an HTTP failure carries a status; other failures show the generic unavailable
            // message.
            var failed = failure as MarketplaceHttpFailure;
            // A 401 clears the stored token on the game thread, so the next load runs signed out.
            var expired = failed is { Status: 401 };
            Post(request, epoch, () =>
            {
                if (expired)
                {
                    _token = "";
                    _tokenExpires = default;
                }
                // After a 401 the view shows signed out, even if a token was sent.
                MarketplaceView.SetSnapshot(new MarketplaceSnapshot(
                    request.Generation, connected, !expired && token.Length > 0, false,
                    L.Text(expired
                        ? "Your Steam session expired. Sign in again."
                        : "The marketplace is unavailable. Try again shortly."),
                    null, "", null, null));
            });
        }
    }

    /// <summary>
    /// Builds and posts the snapshot. Balances are read on the game thread when it runs. Rows and
    /// the cursor are hidden until the catalogue is ready.
    /// </summary>
    private void Snapshot(
        MarketplaceRequest request, long epoch,
        MarketplaceWire.CapabilityState capabilities, bool signedIn,
        string status, MarketplaceWire.DisplayPage? page = null)
    {
        Post(request, epoch, () =>
        {
            // Null when the bank balance cannot be read; the view then shows no bank figure.
            long? coins = CharacterSave.TryGetLocalBankBalance(out var recordedCoins)
                ? recordedCoins : default(long?);
            // Coins carried are counted on the game thread when the completion runs, not when the
            // reply arrived.
            var carried = CoinInventory.Count(_owner!);
            // When signed in without a ready catalogue, the catalogue status replaces the given
            // text.
            MarketplaceView.SetSnapshot(new MarketplaceSnapshot(
                request.Generation, true, signedIn, capabilities.CatalogueReady,
                signedIn && !capabilities.CatalogueReady
                    ? CatalogueNotReadyStatus()
                    : L.Text(status),
                capabilities.CatalogueReady && page != null
                    ? page.Rows.Select(row => Card(row, request.Tab)).ToArray()
                    : Array.Empty<MarketplaceCard>(),
                capabilities.CatalogueReady && page != null ? page.Cursor : "",
                coins, carried));
        });
    }

    private static MarketplaceCard Card(
        MarketplaceWire.DisplayRow row, MarketplaceTab tab)
    {
        // Coin-only rows stand for sale proceeds and have no item name or stats.
        var title = row.CoinsOnly
            ? L.Text("Coin proceeds")
            : L.Text(row.DisplayName);
        var description = row.CoinsOnly
            ? L.Text("Coins earned from a completed sale.")
            : L.Format(
                "Quality {0}\nItem level {1}\nAffixes {2}",
                row.Quality, row.ItemLevel, row.AffixCount);
        // State text is appended on its own line below the stats.
        if (row.State.Length > 0)
        {
            description += "\n" + StateLabel(row.State);
        }
        // Active listings can be cancelled, reservations withdrawn; other states show no action.
        var action = tab switch
        {
            MarketplaceTab.Deliveries => MarketplaceCardAction.Collect,
            MarketplaceTab.Buy => MarketplaceCardAction.Buy,
            _ => row.Reservation
                ? MarketplaceCardAction.Withdraw
                : row.State == "Active"
                    ? MarketplaceCardAction.Cancel
                    : MarketplaceCardAction.Unavailable
        };
        // Remote cards carry the server price, unlike local backpack cards, which always show 0.
        return new MarketplaceCard(
            row.Id, title, description, row.Price, action,
            row.Rarity, row.ItemType, row.Quality, row.ItemLevel, row.Stack);
    }

    /// <summary>
    /// Unknown states give an empty label.
    /// </summary>
    private static string StateLabel(string state) => state switch
    {
        "DepositPending" => L.Text("Escrow deposit is pending."),
        "Active" => L.Text("Listed for sale."),
        "Reserved" => L.Text("Reserved by a buyer."),
        "Sold" => L.Text("Sold."),
        "Cancelled" => L.Text("Listing cancelled."),
        "BuyerItem" => L.Text("Purchased item delivery."),
        "SellerReturn" => L.Text("Returned listing."),
        "SellerCoins" => L.Text("Sale proceeds."),
        _ => ""
    };

    /// <summary>
    /// Public and character transport. Unlike the account transport, any 2xx status is accepted,
    /// and with allowConflict a 409 body is parsed as a reply. The size and content checks match
    /// SendAccountAsync.
    /// </summary>
    private async Task<byte[]> SendAsync(
        HttpMethod method, string path, string token, string? json,
        CancellationToken cancellation,
        int maximumBytes = 65536, bool allowConflict = false)
    {
        // Only two bounds are accepted: 65536 bytes for most replies and 81920 for listing and
        // claim details.
        if (maximumBytes is not 65536 and not 81920)
        {
            throw new ArgumentOutOfRangeException(nameof(maximumBytes));
        }
        // Each request gets its own 8-second deadline linked to the caller's cancellation.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        deadline.CancelAfter(TimeSpan.FromSeconds(8));
        using var message = new HttpRequestMessage(method, _origin + path);
        message.Headers.Accept.Add(
            new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
        // An empty token sends no Authorization header, which is how capabilities are read
        // anonymously.
        if (token.Length > 0)
        {
            message.Headers.Authorization =
                new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
        }
        if (json != null)
        {
            message.Content = new StringContent(json, Encoding.UTF8, "application/json");
        }
        // ResponseHeadersRead returns before the body is read, so the header checks below run
        // before any body bytes are taken.
        using var response = await _http.SendAsync(
                message, HttpCompletionOption.ResponseHeadersRead, deadline.Token)
            .ConfigureAwait(false);
        // Non-2xx statuses throw a MarketplaceHttpFailure carrying the status; 409 passes only
        // when allowConflict is set.
        if (!response.IsSuccessStatusCode &&
            (!allowConflict || response.StatusCode != HttpStatusCode.Conflict))
        {
            throw new MarketplaceHttpFailure((int)response.StatusCode);
        }
        // A missing Content-Length passes here; the bound is then enforced while reading.
        if (response.Content.Headers.ContentLength is { } observed &&
            observed > maximumBytes ||
            response.Content.Headers.ContentEncoding.Count != 0 ||
            !string.Equals(
                response.Content.Headers.ContentType?.MediaType,
                "application/json", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("Unsupported marketplace response.");
        }
        // The stream is raced against the deadline, because obtaining it may not honour the token.
        var streamTask = response.Content.ReadAsStreamAsync();
        if (!streamTask.IsCompleted &&
            await Task.WhenAny(streamTask, Task.Delay(Timeout.Infinite, deadline.Token))
                .ConfigureAwait(false) != streamTask)
        {
            // A stream arriving after the deadline is disposed, and a late failure is observed so
            // it is not left unobserved.
            _ = streamTask.ContinueWith(late =>
            {
                if (late.Status == TaskStatus.RanToCompletion) late.Result.Dispose();
                else GC.KeepAlive(late.Exception);
            }, CancellationToken.None,
                TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
            // Throws when the deadline fired; the next line covers the case where the delay ended
            // without cancellation.
            deadline.Token.ThrowIfCancellationRequested();
            throw new OperationCanceledException(deadline.Token);
        }
        using var body = await streamTask.ConfigureAwait(false);
        // One byte larger than the bound, so overflow shows: with 65536, reading 65537 bytes means
        // the reply is too large.
        var buffer = new byte[maximumBytes + 1];
        var length = 0;
        while (length < buffer.Length)
        {
            var count = await body.ReadAsync(
                buffer, length, buffer.Length - length, deadline.Token).ConfigureAwait(false);
            if (count == 0) break;
            length += count;
        }
        // Fewer than 2 bytes is refused; the shortest JSON object, {}, is 2 bytes.
        if (length < 2 || length > maximumBytes)
        {
            throw new InvalidDataException("Marketplace response exceeds its supported bound.");
        }
        // Trimmed to the bytes read, so parsers see no trailing zeros.
        if (length != buffer.Length) Array.Resize(ref buffer, length);
        return buffer;
    }

    /// <summary>
    /// Queues view work for one operation epoch. Work from superseded epochs is dropped, and more
    /// than 16 waiting items are discarded.
    /// </summary>
    private void Post(MarketplaceRequest request, long epoch, Action action)
    {
        // Work from a cancelled operation is dropped before it reaches the queue.
        if (_disposed || epoch != Interlocked.Read(ref _epoch))
        {
            return;
        }
        // The increment reserves a slot; when over 16 it is given back and the work is discarded.
        if (Interlocked.Increment(ref _queued) > 16)
        {
            Interlocked.Decrement(ref _queued);
            return;
        }
        _completions.Enqueue(new Completion(epoch, request.Generation, action));
    }

    /// <summary>
    /// Ends the current load and inspection. Bumping the epoch makes running workers' Post calls
    /// no-ops before the queue is drained.
    /// </summary>
    private void CancelOperation()
    {
        // Detail work and the cache belong to the operation, so they are cleared with it.
        CancelInspection();
        _details.Clear();
        _detailsGeneration = 0; _sellScan = null;
        // Incremented before the token is cancelled, so a worker finishing in between already
        // fails Post's epoch check.
        Interlocked.Increment(ref _epoch);
        var previous = _operation;
        _operation = null;
        previous?.Cancel();
        previous?.Dispose();
        // Completions already queued for the old epoch are dropped, keeping _queued in step.
        while (_completions.TryDequeue(out _))
        {
            Interlocked.Decrement(ref _queued);
        }
    }

    private void MainThread()
    {
        // Every view and game access goes through this check.
        if (Thread.CurrentThread.ManagedThreadId != _thread)
        {
            throw new InvalidOperationException("Marketplace session requires the game thread.");
        }
    }

    /// <summary>
    /// Auth is cancelled before _disposed is set, because CancelAuthentication calls MainThread and
    /// leaves state valid for reuse. The HTTP client is disposed last, after every token source is
    /// cancelled.
    /// </summary>
    public void Dispose()
    {
        MainThread();
        // A second call does nothing.
        if (_disposed) return;
        _bundledCatalogueLoad?.Dispose();
        _bundledCatalogueLoad = null;
        _catalogueCapture?.Dispose();
        _catalogueCapture = null;
        _catalogueWrite = null;
        CancelAuthentication();
        _disposed = true;
        // Runs after _disposed is set, so workers woken by the cancellation cannot post.
        CancelOperation();
        DisposeFinancialTransport();
        _token = "";
        _tokenExpires = default;
        // Last, so no cancelled request is still starting on a disposed client.
        _http.Dispose();
    }

    /// <summary>
    /// Shows details for one card. Cached text is reused per view generation. Sell items are
    /// verified against the live backpack and re-scanned if their fingerprint changed.
    /// </summary>
    internal void Inspect(
        long generation, MarketplaceTab tab, string id)
    {
        MainThread();
        // Signed-out users may inspect only their own backpack on the Sell tab.
        if (!MarketplaceView.IsOpen || generation != MarketplaceView.Generation ||
            tab is not MarketplaceTab.Sell && !SignedIn)
        {
            return;
        }
        // The ID passes through MarketplaceWire.GuidId before it is used as a cache key or in a
        // URL.
        MarketplaceWire.GuidId(id);
        // A new view generation starts a fresh cache and cancels the previous request.
        if (_detailsGeneration != generation)
        {
            CancelInspection();
            _details.Clear();
            _detailsGeneration = generation;
        }
        if (tab == MarketplaceTab.Sell)
        {
            // A binding that no longer matches the live item is ignored.
            if (!TryLocalBackpack(id, out var binding, false)) return;
            // The item changed since its fingerprint was taken, so the grid is rebuilt rather than
            // showing old details.
            if (binding.Fingerprint != null && MarketplaceItemsLocalPreview.Fingerprint(
                    binding.Source) != binding.Fingerprint)
            {
                ShowSell(_lastRequest); return;
            }
            // Cached local details are reused only for fingerprinted items.
            if (binding.Fingerprint != null && _details.TryGetValue(id, out var local))
            {
                MarketplaceView.SetBackpackDetails(
                    generation, _backpackSnapshot!.Revision, id,
                    local.Text, local.Damage);
                return;
            }
        }
        else if (_details.TryGetValue(id, out var remote))
        {
            MarketplaceView.SetDetails(
                generation, id, remote.Text, remote.Damage);
            return;
        }
        // Queued instead of fetched directly, so the 250 ms throttle in ProcessInspection applies.
        _wantedInspection = id;
        _inspectionTab = tab;
        ProcessInspection();
    }

    /// <summary>
    /// Fetches at most one detail view every 250 ms. A newer selection replaces a pending one and
    /// cancels the request still in flight.
    /// </summary>
    private void ProcessInspection()
    {
        MainThread();
        // Nothing runs while throttled, closed, out of generation, or signed out on a remote tab;
        // the pending ID is kept for a later tick.
        if (_wantedInspection.Length == 0 || DateTime.UtcNow < _nextInspection ||
            !MarketplaceView.IsOpen || _detailsGeneration != MarketplaceView.Generation ||
            _inspectionTab is not MarketplaceTab.Sell && !SignedIn)
        {
            return;
        }
        var listingId = _wantedInspection;
        _wantedInspection = "";
        var inspectionTab = _inspectionTab;
        var generation = _detailsGeneration;
        // A newer selection cancels the request still in flight.
        _inspection?.Cancel();
        _inspection?.Dispose();
        _inspection = new CancellationTokenSource();
        // For example, clicks at 0 ms and 100 ms: the second waits until 250 ms.
        _nextInspection = DateTime.UtcNow.AddMilliseconds(250);
        // Local items are described at once on the game thread; no request is sent.
        if (inspectionTab == MarketplaceTab.Sell)
        {
            if (TryLocalBackpack(listingId, out var binding, false))
            {
                if (binding.Fingerprint != null && MarketplaceItemsLocalPreview.Fingerprint(
                        binding.Source) != binding.Fingerprint)
                {
                    ShowSell(_lastRequest); return;
                }
                var text = MarketplaceItemsLocalPreview.Describe(
                    _owner, binding.Source, out var damage);
                // The local detail cache holds up to 512 entries and is only filled for
                // fingerprinted items. Existing keys can always be refreshed.
                if (binding.Fingerprint != null &&
                    (_details.Count < 512 || _details.ContainsKey(listingId)))
                {
                    _details[listingId] = (text, damage);
                }
                // Tagged with the grid revision, so the view can refuse details for an older grid.
                MarketplaceView.SetBackpackDetails(
                    generation, _backpackSnapshot!.Revision, listingId,
                    text, damage);
            }
            return;
        }
        // Epoch, token and route choice are captured on the game thread, because the worker must
        // not read session fields.
        var epoch = Interlocked.Read(ref _epoch);
        var token = _token;
        var cancellation = _inspection.Token;
        var accountView = AccountAvailable;
        // Built only so Post can tag the result with the generation; a zero limit becomes 20.
        var request = new MarketplaceRequest(
            generation, inspectionTab, _lastRequest.Query ?? MarketplaceQuery.All, "",
            _lastRequest.Limit == 0
                ? 20
                : _lastRequest.Limit);
        _ = Task.Run(async () =>
        {
            try
            {
                MarketplaceItemsItem? item;
                bool coins;
                if (inspectionTab == MarketplaceTab.Deliveries)
                {
                    if (accountView)
                    {
                        // Claims use the larger 81920-byte bound.
                        var claim = MarketplaceAccountWire.ReadClaim(await SendAsync(
                                HttpMethod.Get, "/v2/account/claims/" + listingId, token,
                                null, cancellation, 81920)
                            .ConfigureAwait(false));
                        // Replies describing a different ID than the one requested are rejected.
                        if (claim.Summary.Id != listingId) throw new InvalidOperationException();
                        item = claim.ItemJson == null
                            ? null : MarketplaceItemsCodec.Read(claim.ItemJson);
                        // A seller-coins claim may carry no item; it is then shown as coin
                        // proceeds.
                        coins = claim.Summary.Kind == MarketplaceTradeClaimKind.SellerCoins;
                    }
                    else
                    {
                        var claim = MarketplaceTradingWire.ReadClaim(await SendAsync(
                                HttpMethod.Get, CharacterRoute + "/claims/" + listingId,
                                token, null, cancellation, 81920)
                            .ConfigureAwait(false));
                        if (claim.Id != listingId) throw new InvalidOperationException();
                        item = claim.ItemJson == null
                            ? null : MarketplaceItemsCodec.Read(claim.ItemJson);
                        coins = claim.Kind == MarketplaceTradeClaimKind.SellerCoins;
                    }
                }
                else
                {
                    // The account or character listing route follows the same choice as the claim
                    // routes.
                    var path = accountView
                        ? "/v2/account/listings/" + listingId
                        : CharacterRoute + "/listings/" + listingId;
                    var listing = MarketplaceTradingWire.ReadListing(await SendAsync(
                            HttpMethod.Get, path, token, null, cancellation, 81920)
                        .ConfigureAwait(false));
                    if (listing.Id != listingId) throw new InvalidOperationException();
                    item = listing.ItemJson == null
                        ? null : MarketplaceItemsCodec.Read(listing.ItemJson);
                    coins = false;
                }
                Post(request, epoch, () =>
                {
                    // A selection made after this result was queued cancels it here, on the game
                    // thread.
                    if (cancellation.IsCancellationRequested) return;
                    if (coins && item == null)
                    {
                        ShowDetails(generation, listingId,
                            L.Text("Coins earned from a completed sale."));
                    }
                    else if (item != null &&
                        MarketplaceItems.TryValidate(item, out _))
                    {
                        var text = MarketplaceItemDetails.Describe(
                            item, out var damage);
                        ShowDetails(generation, listingId, text, damage);
                    }
                    else
                    {
                        MarketplaceView.SetStatus(
                            generation,
                            L.Text(
                                "This item's details are unavailable for your modpack."));
                    }
                });
            }
            catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
            {
            }
            catch (Exception)
            {
                // Any failure other than this inspection's own cancellation reports a retry
                // message.
                Post(request, epoch, () =>
                {
                    MarketplaceView.SetStatus(
                        generation,
                        L.Text("Item details could not load. Select the item again to retry."));
                });
            }
        });
    }

    private void ShowDetails(
        long generation, string id, string details,
        MarketplaceDamageProjection.Result? damage = null)
    {
        MainThread();
        // Results for a superseded generation or a closed view are dropped.
        if (generation != _detailsGeneration ||
            generation != MarketplaceView.Generation || !MarketplaceView.IsOpen)
        {
            return;
        }
        // The remote detail cache holds at most 20 entries; existing entries can still be updated.
        if (_details.Count < 20 || _details.ContainsKey(id))
        {
            _details[id] = (details, damage);
        }
        MarketplaceView.SetDetails(generation, id, details, damage);
    }

    private void CancelInspection()
    {
        _wantedInspection = "";
        // Detached before cancelling, so no later call can cancel the same source twice.
        var cancellation = _inspection;
        _inspection = null;
        if (cancellation != null)
        {
            cancellation.Cancel();
            cancellation.Dispose();
        }
    }

    internal void RefreshCurrent()
    {
        MainThread();
        if (MarketplaceView.IsOpen)
        {
            // The view restarts from its first page and calls Refresh with the new request.
            MarketplaceView.RefreshFirstPage(Refresh);
        }
    }

    /// <summary>
    /// Final check before listing. The item must still match its exact fingerprint and be eligible,
    /// and its export's minimum price must equal the one shown, so the player never lists at a
    /// minimum they did not see.
    /// </summary>
    internal bool TrySelectedSale(string id, out ItemDrop.ItemData? item, out string reason)
    {
        MainThread();
        item = null;
        // The default reason, for when the binding no longer matches.
        reason = L.Text("This item changed. Select it again before listing it.");
        // requireExact also demands a matching fingerprint.
        if (!TryLocalBackpack(id, out var binding, true)) return false;
        if (!binding.Eligible)
        {
            // A scan reason, when present, replaces the default text.
            if (binding.BlockedReason.Length > 0) reason = binding.BlockedReason;
            return false;
        }
        // Export and price are recomputed, not taken from the scan.
        if (!MarketplaceItems.TryExport(binding.Source, out var exported, out var export) ||
            exported == null ||
            !MarketplaceItems.TryMinimumPrice(exported, out var minimum, out _, out export))
        {
            // An empty export message keeps the default reason.
            var failure = MarketplaceItemsLocalPreview.Plain(L.Resolve(export), 240, false);
            if (failure.Length > 0) reason = failure;
            return false;
        }
        // For example, a minimum shown as 120 that now computes 150 refuses the sale.
        if (minimum != binding.Minimum)
        {
            reason = L.Text(
                "This item's minimum price changed. Select it again before listing it.");
            return false;
        }
        item = binding.Source;
        reason = "";
        return true;
    }

    /// <summary>
    /// Finds a backpack binding only if the Sell view is current and the item object, shared data,
    /// prefab and owned cell are unchanged. requireExact also demands a matching computed
    /// fingerprint.
    /// </summary>
    private bool TryLocalBackpack(
        string id, out LocalBackpackBinding entry, bool requireExact)
    {
        entry = null!;
        // The binding must belong to the open Sell view and the published grid, and every captured
        // reference must still match the live item.
        if (_lastRequest.Tab != MarketplaceTab.Sell || !MarketplaceView.IsOpen ||
            _backpackSnapshot?.Generation != MarketplaceView.Generation ||
            !_backpackItems.TryGetValue(id, out var binding) ||
            !_sellItems.TryGetValue(id, out var current) ||
            !ReferenceEquals(current, binding.Source) ||
            !ReferenceEquals(binding.Source.m_shared, binding.Shared) ||
            !ReferenceEquals(binding.Source.m_dropPrefab, binding.Prefab) ||
            !MarketplaceItemsLocalPreview.OwnedCell(
                _owner ?? throw new InvalidOperationException(), binding.Source,
                binding.X, binding.Y))
            return false;
        // Only exact callers pay for recomputing the fingerprint.
        if (requireExact && (binding.Fingerprint == null ||
            MarketplaceItemsLocalPreview.Fingerprint(binding.Source) != binding.Fingerprint))
            return false;
        entry = binding;
        return true;
    }

    /// <summary>
    /// Rebuilds the Sell grid from the live inventory. Unchanged bindings are reused so their IDs
    /// and checks survive, and a new scan starts only when the binding set changed.
    /// </summary>
    private void ShowSell(MarketplaceRequest request)
    {
        MainThread();
        if (request.Tab != MarketplaceTab.Sell || !MarketplaceView.IsOpen ||
            request.Generation != MarketplaceView.Generation || !Current()) return;
        _lastRequest = request;
        Pov6Compatibility.Require(
            "Marketplace local backpack", new[] { "equipment" });
        // Only the normal backpack rows reported by Equipment.BackpackRows are shown.
        var backpack = _owner!.GetInventory();
        var items = backpack.GetAllItems();
        var width = backpack.GetWidth();
        var rows = Equipment.BackpackRows(_owner);
        // Limits: at most 512 items, width 1–16, rows 1–64 and at most 512 cells. Larger
        // inventories throw; Tick's caller reports that as a failed inventory check.
        if (items.Count > 512 ||
            width is < 1 or > 16 || rows is < 1 or > 64 ||
            rows > backpack.GetHeight() || width * rows > 512)
            throw new InvalidOperationException(
                "The normal backpack exceeds the supported marketplace grid.");
        // Bindings carry over only within the same view generation.
        var previous = _backpackSnapshot?.Generation == request.Generation
            ? _backpackItems.Values.ToArray() : Array.Empty<LocalBackpackBinding>();
        var bindings = new List<LocalBackpackBinding>(items.Count);
        var occupied = new HashSet<int>();
        // Catalogue identity, review state and language are read once, so every binding built in
        // this pass shares them.
        var catalogueIdentity = MarketplaceItems.LocalReviewIdentity;
        var reviewAvailable = MarketplaceItems.Available;
        var language = L.Revision;
        // Row-then-column order gives a stable cell order for the scan and for publishing.
        foreach (var source in items.OrderBy(item => item.m_gridPos.y)
            .ThenBy(item => item.m_gridPos.x))
        {
            // Items outside the normal backpack rows and items in equipment cells are skipped.
            if (source.m_gridPos.x < 0 || source.m_gridPos.x >= width ||
                source.m_gridPos.y < 0 || source.m_gridPos.y >= rows) continue;
            if (Equipment.IsCellPosition(_owner, source.m_gridPos)) continue;
            // Cell key is y * width + x; for example, in an 8-wide grid, cell (3, 2) is 19. Two
            // items in one cell throw.
            if (!occupied.Add(source.m_gridPos.y * width + source.m_gridPos.x))
                throw new InvalidOperationException(
                    "Overlapping backpack property is retained for review.");
            // Taken before matching, because a reused binding must have an identical stamp.
            var stamp = BackpackStamp(source);
            // A binding matches only when item, references, cell, stamp, catalogue, review state
            // and language are all unchanged.
            LocalBackpackBinding? binding = previous.FirstOrDefault(entry =>
                ReferenceEquals(entry.Source, source) &&
                ReferenceEquals(entry.Shared, source.m_shared) &&
                ReferenceEquals(entry.Prefab, source.m_dropPrefab) &&
                entry.X == source.m_gridPos.x && entry.Y == source.m_gridPos.y &&
                (entry.Stamp == null ? stamp == null : entry.Stamp.Same(stamp)) &&
                entry.Catalogue == catalogueIdentity &&
                entry.ReviewAvailable == reviewAvailable &&
                entry.Language == language);
            // A stamped match is reused without a fresh preview, because the stamp already covers
            // the item's state.
            if (binding != null && stamp != null)
            {
                bindings.Add(binding);
                continue;
            }
            // Unstamped items are reused only when their preview also reads the same.
            var preview = MarketplaceItemsLocalPreview.Read(_owner, source);
            if (binding != null && !SameSummary(binding.Preview, preview)) binding = null;
            if (binding != null)
            {
                bindings.Add(binding);
                continue;
            }
            // Dimmed items show a reason and are never scanned; the rest also need a reviewed
            // catalogue before they can be checked.
            var shopStock = preview.ShopStock;
            var nonStackable = stamp is null;
            var dimmed = nonStackable || source.m_equipped || source.m_shared.m_questItem ||
                shopStock || !preview.AffixType;
            var actionable = !dimmed && reviewAvailable;
            // The first reason applies, in this order: metadata size, equipped, quest item, shop
            // stock, no affixes, no reviewed catalogue.
            var status = nonStackable
                ? L.Text("This item's metadata exceeds the supported listing size.")
                : source.m_equipped
                ? L.Text("Unequip this item before listing it.")
                : source.m_shared.m_questItem
                    ? L.Text("Quest items cannot be listed.")
                    : shopStock ? L.Text("Fixed shop goods cannot be traded on the marketplace.")
                    : !preview.AffixType ? L.Text("This item type cannot have affixes.")
                    : !reviewAvailable
                        ? L.Text("Item trading awaits a reviewed compatibility catalogue.")
                        : L.Text("Checking this item's compatibility…");
            // Every new binding gets a fresh GUID, so a changed item never keeps its old card ID.
            bindings.Add(new LocalBackpackBinding(
                Guid.NewGuid().ToString("N"), source, preview, stamp,
                catalogueIdentity, status, !actionable, dimmed,
                reviewAvailable, language));
        }
        // "retained" means exactly the same binding objects as before, so the running scan keeps
        // its place.
        var retained = bindings.Count == previous.Length &&
            bindings.All(entry => previous.Any(old => ReferenceEquals(old, entry)));
        // Both maps are rebuilt from the same list, keeping their keys identical.
        _sellItems.Clear();
        _backpackItems.Clear();
        foreach (var binding in bindings)
        {
            _sellItems.Add(binding.Id, binding.Source);
            _backpackItems.Add(binding.Id, binding);
        }
        // A new scan starts unless the binding set is identical and the running scan belongs to
        // this generation.
        if (!retained || _sellScan is not { } existingScan ||
            existingScan.Generation != request.Generation)
        {
            // Only checkable bindings enter the scan; with none, or without a reviewed catalogue,
            // no scan runs.
            _sellScan = reviewAvailable &&
                bindings.Any(entry => entry.CanCheck)
                    ? new SellScan(
                        request.Generation,
                        bindings.Where(entry => entry.CanCheck).ToArray())
                    : null;
        }
        PublishBackpack(request.Generation, width, rows);
        // Schedules the next inventory poll in 500 ms.
        _nextBackpackPoll = DateTime.UtcNow.AddMilliseconds(500);
    }

    /// <summary>
    /// Icons are compared by reference, not by image content.
    /// </summary>
    private static bool SameSummary(
        MarketplaceItemsLocalPreview.Summary first,
        MarketplaceItemsLocalPreview.Summary second) =>
        first.Name == second.Name && first.Description == second.Description &&
        first.Rarity == second.Rarity && first.ItemType == second.ItemType &&
        first.Quality == second.Quality && first.Level == second.Level &&
        first.Stack == second.Stack && first.AffixType == second.AffixType &&
        first.ShopStock == second.ShopStock && ReferenceEquals(first.Icon, second.Icon);

    /// <summary>
    /// Publishes only when cells or minimums differ from the last snapshot. Each publish bumps the
    /// revision and clears the detail cache, because detail replies are keyed by revision.
    /// </summary>
    private void PublishBackpack(long generation, int width, int rows)
    {
        // Cells in row-then-column order, so comparison with the previous snapshot goes index by
        // index.
        var cells = _backpackItems.Values.OrderBy(entry => entry.Y).ThenBy(entry => entry.X)
            .Select(entry => new MarketplaceBackpackCell(
                entry.X, entry.Y, entry.Card(), entry.BlockedReason, entry.Dimmed)).ToArray();
        var previous = _backpackSnapshot;
        // Skips publishing when generation, size, every cell and every minimum equal the last
        // snapshot.
        if (previous != null && previous.Generation == generation &&
            previous.Width == width && previous.Rows == rows && previous.Cells.Count == cells.Length &&
            !cells.Where((cell, index) => !SameCell(cell, previous.Cells[index])).Any() &&
            _publishedMinimums.Count == _backpackItems.Count &&
            !_backpackItems.Values.Any(entry => !_publishedMinimums.TryGetValue(entry.Id, out var minimum) || minimum != entry.Minimum))
            return;
        _backpackRevision = checked(_backpackRevision + 1);
        // Cached details and inspections refer to the old revision, so they are cleared with it.
        _details.Clear();
        _detailsGeneration = generation;
        CancelInspection();
        _backpackSnapshot = new MarketplaceBackpackSnapshot(
            generation, _backpackRevision, width, rows, cells,
            L.Text("Select a backpack item to inspect it. Listing uses the entire stack."));
        // Records the minimums just published for the next comparison.
        _publishedMinimums.Clear();
        foreach (var entry in _backpackItems.Values) _publishedMinimums.Add(entry.Id, entry.Minimum);
        // Minimums are sent only for eligible items, and only when the view accepted the snapshot.
        if (MarketplaceView.SetBackpack(_backpackSnapshot, LocalBackpackIcon))
        {
            foreach (var entry in _backpackItems.Values.Where(entry => entry.Eligible))
                MarketplaceView.SetBackpackMinimum(
                    generation, _backpackRevision, entry.Id, entry.Minimum, entry.RequiredRift);
        }
    }

    /// <summary>
    /// The card price is left out, since local cards always carry 0.
    /// </summary>
    private static bool SameCell(MarketplaceBackpackCell first, MarketplaceBackpackCell second) =>
        first.X == second.X && first.Y == second.Y && first.BlockedReason == second.BlockedReason &&
        first.Dimmed == second.Dimmed && first.Card.Id == second.Card.Id &&
        first.Card.Name == second.Card.Name && first.Card.Description == second.Card.Description &&
        first.Card.Action == second.Card.Action && first.Card.Rarity == second.Card.Rarity &&
        first.Card.ItemType == second.Card.ItemType && first.Card.Quality == second.Card.Quality &&
        first.Card.ItemLevel == second.Card.ItemLevel && first.Card.Stack == second.Card.Stack;

    /// <summary>
    /// Icons are served only for bindings that still match the live item.
    /// </summary>
    private Sprite? LocalBackpackIcon(string id) =>
        TryLocalBackpack(id, out var binding, false) ? binding.Preview.Icon : null;

    /// <summary>
    /// Returns null when data needed for the stamp is missing. Such items are treated as
    /// non-stackable and cannot be listed.
    /// </summary>
    private static Beyond.Core.MarketplaceBackpackFingerprint.Snapshot? BackpackStamp(
        ItemDrop.ItemData? source)
    {
        // Prefab, shared data and custom data are all required; without them the item gets no
        // stamp.
        if (source?.m_shared == null || source.m_dropPrefab == null ||
            source.m_customData == null) return null;
        // Durability enters as its bit pattern, so equal floats give equal stamps.
        return Beyond.Core.MarketplaceBackpackFingerprint.Capture(
            source.m_dropPrefab.name, source.m_stack, source.m_quality,
            source.m_variant, source.m_worldLevel,
            MarketplaceItemsCodec.Bits(source.m_durability),
            source.m_pickedUp, source.m_cheated, source.m_equipped,
            source.m_crafterID, source.m_crafterName,
            source.m_gridPos.x, source.m_gridPos.y,
            source.m_customData);
    }

    /// <summary>
    /// Computes fingerprints for up to 16 pending items at a time on the thread pool. Results apply
    /// only if the view, generation and epoch are unchanged and each binding is still current.
    /// </summary>
    private void PumpBackpackFingerprints()
    {
        // Batches are collected or started only while the Sell tab is open; a finished batch is
        // still taken off otherwise.
        var displayed = MarketplaceView.IsOpen && _lastRequest.Tab == MarketplaceTab.Sell;
        var existing = _backpackFingerprints;
        // A completed batch is taken off first, freeing the slot for the next one.
        if (existing is { IsCompleted: true })
        {
            var bindings = _fingerprintBindings;
            var generation = _fingerprintGeneration;
            var epoch = _fingerprintEpoch;
            _backpackFingerprints = null;
            _fingerprintBindings = Array.Empty<LocalBackpackBinding>();
            // Fault or cancellation gives null results, handled by the failure branch below.
            var fingerprints = existing.Status == TaskStatus.RanToCompletion
                ? existing.GetAwaiter().GetResult()
                : null;
            // Reading the exception marks a faulted batch as observed.
            if (existing.IsFaulted) GC.KeepAlive(existing.Exception);
            // Results apply only when counts match and the view, generation and epoch are
            // unchanged since the batch started.
            if (displayed && fingerprints != null &&
                fingerprints.Length == bindings.Length && generation == MarketplaceView.Generation &&
                epoch == Interlocked.Read(ref _epoch))
            {
                var updated = false;
                var changed = false;
                for (var index = 0; index < bindings.Length; index++)
                {
                    var binding = bindings[index];
                    // A binding that changed since the batch started is skipped and marks the
                    // batch as changed.
                    if (!TryLocalBackpack(binding.Id, out var current, false) ||
                        !ReferenceEquals(current, binding) ||
                        binding.Stamp?.Same(BackpackStamp(binding.Source)) != true ||
                        binding.Catalogue != MarketplaceItems.LocalReviewIdentity ||
                        binding.ReviewAvailable != MarketplaceItems.Available ||
                        binding.Language != L.Revision)
                    {
                        changed = true;
                        continue;
                    }
                    // Stored even when null, which marks the item as too large.
                    binding.Fingerprint = fingerprints[index];
                    binding.FingerprintPending = false;
                    // A null fingerprint means the item's data is too large to list, so the item
                    // is blocked permanently.
                    if (fingerprints[index] == null)
                    {
                        binding.CanCheck = false;
                        binding.Eligible = false;
                        binding.Dimmed = true;
                        binding.BlockedReason = L.Text(
                            "This item's metadata exceeds the supported listing size.");
                        updated = true;
                    }
                }
                // Any drift in the batch rebuilds the grid instead of applying partial results.
                if (changed) ShowSell(_lastRequest);
                else if (updated && _backpackSnapshot != null)
                    PublishBackpack(generation, _backpackSnapshot.Width, _backpackSnapshot.Rows);
            }
            else if (fingerprints == null && displayed && generation == MarketplaceView.Generation &&
                epoch == Interlocked.Read(ref _epoch))
            {
                foreach (var binding in bindings)
                {
                    if (!_backpackItems.TryGetValue(binding.Id, out var current) ||
                        !ReferenceEquals(current, binding)) continue;
                    binding.FingerprintPending = false;
                    binding.CanCheck = false;
                    binding.Dimmed = true;
                    binding.BlockedReason = L.Text(
                        "Your inventory could not be checked. Refresh to try again.");
                }
                if (_backpackSnapshot != null)
                    PublishBackpack(MarketplaceView.Generation, _backpackSnapshot.Width,
                        _backpackSnapshot.Rows);
            }
        }
        // Only one batch runs at a time.
        if (!displayed || _backpackFingerprints != null) return;
        // Up to 16 stamped, pending items per batch; the rest wait for later ticks.
        var pending = _backpackItems.Values.Where(entry =>
            entry.FingerprintPending && entry.Stamp != null).Take(16).ToArray();
        if (pending.Length == 0) return;
        // Stamps are copied out first, so the worker never touches bindings.
        var stamps = pending.Select(entry => entry.Stamp!).ToArray();
        _fingerprintBindings = pending;
        _fingerprintGeneration = MarketplaceView.Generation;
        _fingerprintEpoch = Interlocked.Read(ref _epoch);
        // Compute runs on the thread pool, away from the frame.
        _backpackFingerprints =
            Task.Run(() => stamps.Select(stamp => stamp.Compute()).ToArray());
    }

    /// <summary>
    /// Checks one item per tick so export and pricing never stall a frame; one check taking over 20
    /// ms is logged once per scan. An item still waiting on its fingerprint pauses the scan.
    /// </summary>
    private void ProcessSellScan()
    {
        MainThread();
        // Pumped first, so fingerprints finished since the last tick can unblock the scan.
        PumpBackpackFingerprints();
        // Leaving the Sell tab drops the scan; reopening builds a new one through ShowSell.
        if (!MarketplaceView.IsOpen || _lastRequest.Tab != MarketplaceTab.Sell)
        {
            _sellScan = null;
            return;
        }
        // The periodic poll may replace the scan when the backpack changed.
        if (DateTime.UtcNow >= _nextBackpackPoll) ShowSell(_lastRequest);
        var scan = _sellScan;
        if (scan == null) return;
        if (scan.Generation != MarketplaceView.Generation)
        {
            _sellScan = null;
            return;
        }
        // The scan waits, without losing its place, until the transfer context is ready.
        if (!MarketplaceItems.TransferContextReady)
        {
            return;
        }
        var changed = false;
        // Checks at most one item per tick.
        for (var index = 0; index < 1 && scan.Index < scan.Items.Length; index++)
        {
            var binding = scan.Items[scan.Index];
            // Breaks without moving on, so the scan resumes here once the fingerprint arrives.
            if (binding.FingerprintPending) break;
            // Bindings replaced since the scan began are skipped.
            if (!binding.CanCheck || !_backpackItems.TryGetValue(binding.Id, out var current) ||
                !ReferenceEquals(current, binding)) { scan.Index++; continue; }
            var start = Stopwatch.GetTimestamp();
            var text = ""; int minimum = 0, rift = 0;
            // Needs an exact binding, a successful export and a minimum price; the first failure
            // leaves its message in text.
            var eligible = TryLocalBackpack(binding.Id, out var verified, true) &&
                MarketplaceItems.TryExport(binding.Source, out var item, out text) && item != null &&
                MarketplaceItems.TryMinimumPrice(item, out minimum, out rift, out text);
            // A failure with no message gets the generic changed-item text.
            if (!eligible && text.Length == 0) text = L.Text("This item changed. Select it again.");
            text = MarketplaceItemsLocalPreview.Plain(text, 240, true);
            // Each binding is checked once; a later change makes ShowSell build a new binding.
            binding.CanCheck = false;
            // Ticks to milliseconds: for example, 250000 ticks at a frequency of 10000000 is 25
            // ms.
            var elapsed = (Stopwatch.GetTimestamp() - start) * 1000.0 /
                Stopwatch.Frequency;
            if (elapsed > 20 && !scan.SlowReported)
            {
                scan.SlowReported = true;
                // The logged time is capped at 600000 ms and rounded up to whole milliseconds.
                UnityEngine.Debug.LogWarning(
                    "Beyond marketplace local compatibility scan exceeded 20 ms; elapsedMs=" +
                        Math.Min(
                            600000, Math.Ceiling(elapsed)).ToString(
                                CultureInfo.InvariantCulture) +
                        "; checked=" + (scan.Index + 1).ToString(
                            CultureInfo.InvariantCulture) + "; total=" +
                        scan.Items.Length.ToString(CultureInfo.InvariantCulture) + ".");
            }
            var dimmed = !eligible;
            // Publishes only when a checked value actually changed.
            if (binding.Eligible != eligible || binding.Dimmed != dimmed ||
                binding.BlockedReason != text || binding.Minimum != minimum ||
                binding.RequiredRift != rift)
            {
                binding.Eligible = eligible; binding.Dimmed = dimmed;
                binding.BlockedReason = text; binding.Minimum = minimum; binding.RequiredRift = rift;
                changed = true;
            }
            scan.Index++;
        }
        // The finished scan is released.
        if (scan.Index >= scan.Items.Length) _sellScan = null;
        if (changed && _backpackSnapshot != null)
            PublishBackpack(scan.Generation, _backpackSnapshot.Width, _backpackSnapshot.Rows);
    }

    /// <summary>
    /// True from the start of a recovery check until its result is applied in
    /// TickRecoveryNegotiation.
    /// </summary>
    private bool _recoveryCapabilitiesPending;
    /// <summary>
    /// Earliest time for the next recovery check; default allows one at once.
    /// </summary>
    private DateTimeOffset _recoveryCapabilitiesAfter;
    /// <summary>
    /// Single in-flight slot for trading requests: 1 while a request is out, set with
    /// CompareExchange.
    /// </summary>
    private int _financialPending;
    /// <summary>
    /// Count of waiting trading replies, held at 8 or fewer.
    /// </summary>
    private int _financialQueued;
    /// <summary>
    /// True only when the server reports native transfers enabled and a ready catalogue.
    /// </summary>
    private bool _serverFinancialReady;
    private readonly ConcurrentQueue<Action> _recoveryCapabilities = new();
    /// <summary>
    /// Cancelled only by DisposeFinancialTransport; trading and recovery requests all use its
    /// token.
    /// </summary>
    private readonly CancellationTokenSource _financialLifetime = new();
    private readonly ConcurrentQueue<Action> _financialReplies = new();
    /// <summary>
    /// Store generation from the last capabilities; an empty value fails MarketplaceLedgerCodec.Id.
    /// </summary>
    private string _storeGeneration = "";
    /// <summary>
    /// Invoked on the game thread when store generation or server readiness changes; cleared on
    /// disposal.
    /// </summary>
    internal Action? FinancialAvailabilityChanged;

    /// <summary>
    /// Busy while the authentication lease is active or a recovery check is in flight.
    /// </summary>
    internal bool RecoveryBusy => _authLease.Active || _recoveryCapabilitiesPending;
    /// <summary>
    /// Also requires a store generation that MarketplaceLedgerCodec.Id accepts.
    /// </summary>
    internal bool LegacyRecoveryAvailable => RecoveryReady &&
        Beyond.Plugin.Integration.MarketplaceLedgerCodec.Id(_storeGeneration);

    /// <summary>
    /// Background refresh while the view is closed. It signs in if needed, then rechecks the
    /// account and capabilities, at most every 5 minutes after success or every 30 seconds after
    /// failure.
    /// </summary>
    internal void RecoverPending()
    {
        MainThread();
        if (_disposed || !Current()) return;
        // Signed out: recovery first tries to sign in and checks nothing else this call.
        if (!SignedIn)
        {
            StartRecoveryAuthentication();
            return;
        }
        // Skipped while the view is open, a check is running, or the retry time is not reached.
        if (MarketplaceView.IsOpen || _recoveryCapabilitiesPending ||
            DateTimeOffset.UtcNow < _recoveryCapabilitiesAfter) return;
        // Set before the worker starts, so a second call cannot start a parallel check.
        _recoveryCapabilitiesPending = true;
        // Token and expiry are captured, so the result can tell whether the token changed
        // meanwhile.
        var token = _token;
        var expires = _tokenExpires;
        var lifetime = _financialLifetime.Token;
        _ = Task.Run(async () =>
        {
            Action delivered;
            try
            {
                // The account must still belong to this Steam ID and expiry, or the check fails.
                if (!MarketplaceWire.MatchesAccount(MarketplaceWire.Account(
                    await SendAsync(HttpMethod.Get, "/v1/auth/account", token, null,
                        lifetime).ConfigureAwait(false), DateTimeOffset.UtcNow), _steam, expires))
                    throw new InvalidOperationException("Marketplace recovery account changed.");
                // Capabilities are read anonymously, as in RunAsync.
                var capabilities = MarketplaceWire.Capabilities(
                    await SendAsync(HttpMethod.Get, "/v1/capabilities", "", null,
                        lifetime).ConfigureAwait(false));
                var account = await ReadAccountCapabilitiesAsync(
                    token, lifetime).ConfigureAwait(false);
                delivered = () =>
                {
                    // Results are discarded if the token changed, the session signed out or the
                    // view opened meanwhile. The next call may then retry at once.
                    if (token != _token || !SignedIn || MarketplaceView.IsOpen)
                    {
                        _recoveryCapabilitiesAfter = default;
                        return;
                    }
                    ObserveFinancialCapabilities(capabilities);
                    ObserveAccountCapabilities(account);
                    _recoveryCapabilitiesAfter = DateTimeOffset.UtcNow.AddMinutes(5);
                };
            }
            catch (Exception error)
            {
                var failed = error as MarketplaceHttpFailure;
                var expired = failed is { Status: 401 };
                delivered = () =>
                {
                    // A 401 clears the token only if it is still the one that was sent.
                    if (expired && token == _token)
                    {
                        _token = "";
                        _tokenExpires = default;
                    }
                    _recoveryCapabilitiesAfter = DateTimeOffset.UtcNow.AddSeconds(30);
                };
            }
            // After disposal or cancellation nothing is queued.
            if (!_disposed && !lifetime.IsCancellationRequested)
                _recoveryCapabilities.Enqueue(delivered);
        });
    }

    /// <summary>
    /// Applies one recovery result per tick and allows the next recovery check.
    /// </summary>
    internal void TickRecoveryNegotiation()
    {
        MainThread();
        if (_disposed || !Current()) return;
        if (_recoveryCapabilities.TryDequeue(out var completion))
        {
            // Cleared before the result runs, so the result's retry time decides the next attempt.
            _recoveryCapabilitiesPending = false;
            completion();
        }
    }

    /// <summary>
    /// A token counts only until its expiry and only while the session's identity is current.
    /// </summary>
    internal bool SignedIn
    {
        get
        {
            MainThread();
            // Disposal or a changed identity also counts as signed out.
            return !_disposed && Current() && !string.IsNullOrEmpty(_token) &&
                _tokenExpires > DateTimeOffset.UtcNow;
        }
    }

    internal bool RecoveryReady
    {
        get
        {
            MainThread();
            // Also requires MarketplaceNativeBridgeReleaseGate.Ready.
            return SignedIn && MarketplaceNativeBridgeReleaseGate.Ready;
        }
    }

    internal bool FinancialReady
    {
        get
        {
            MainThread();
            // Every gate must hold: signed in, bridge ready, server transfers, catalogue, transfer
            // context and inventory delivery.
            return RecoveryReady && _serverFinancialReady && MarketplaceItems.Available &&
                MarketplaceItems.TransferContextReady && MarketplaceInventoryDelivery.Ready;
        }
    }

    /// <summary>
    /// For the trading layer, being signed in means current.
    /// </summary>
    bool IMarketplaceTradingTransport.Current => SignedIn;
    bool IMarketplaceTradingTransport.FinancialReady => FinancialReady;
    bool IMarketplaceTradingTransport.RecoveryReady => RecoveryReady;

    MarketplaceLedgerScope IMarketplaceTradingTransport.Scope
    {
        get
        {
            MainThread();
            // Throws unless signed in with a store generation the ledger codec accepts.
            if (!SignedIn || !MarketplaceLedgerCodec.Id(_storeGeneration))
                throw new InvalidOperationException("Marketplace identity is unavailable.");
            // The recovery key is empty when the player is the local authority.
            return new MarketplaceLedgerScope(
                _origin, _storeGeneration,
                _steam.ToString(System.Globalization.CultureInfo.InvariantCulture),
                _character,
                ServerCharacterOperations.LocalAuthority((Player)_owner!)
                    ? ""
                    : ServerCharacterOperations.RecoveryKey(_character));
        }
    }

    private void ObserveFinancialCapabilities(MarketplaceWire.CapabilityState capabilities)
    {
        MainThread();
        // Server readiness requires both native transfers and a ready catalogue.
        var changed = _storeGeneration != capabilities.StoreGeneration ||
            _serverFinancialReady != (capabilities.NativeTransfersEnabled && capabilities.CatalogueReady);
        _storeGeneration = capabilities.StoreGeneration;
        _serverFinancialReady = capabilities.NativeTransfersEnabled && capabilities.CatalogueReady;
        // Fires only on change, so repeated identical capabilities do not notify.
        if (changed) FinancialAvailabilityChanged?.Invoke();
    }

    /// <summary>
    /// Read-only requests pass financial false: they need no recovery readiness and treat 409 as
    /// failure.
    /// </summary>
    void IMarketplaceTradingTransport.GetOwnedState(
        Action<MarketplaceOwnedState> success, Action failure) =>
        FinancialRequest(HttpMethod.Get, CharacterRoute + "/sync", null,
            65536, MarketplaceTradingWire.ReadState,
            success, failure, financial: false);

    void IMarketplaceTradingTransport.GetListing(
        string listingId, Action<MarketplaceTradeListing> success, Action failure)
    {
        // The ID passes through MarketplaceWire.GuidId before it is used in the route.
        MarketplaceWire.GuidId(listingId);
        FinancialRequest(HttpMethod.Get, CharacterRoute + "/listings/" + listingId, null,
            81920, MarketplaceTradingWire.ReadListing,
            success, failure, financial: false);
    }

    void IMarketplaceTradingTransport.GetClaim(
        string claimId, Action<MarketplaceTradeClaim> success, Action failure)
    {
        MarketplaceWire.GuidId(claimId);
        FinancialRequest(HttpMethod.Get, CharacterRoute + "/claims/" + claimId, null,
            81920, MarketplaceTradingWire.ReadClaim,
            success, failure, financial: false);
    }

    void IMarketplaceTradingTransport.SendCommand(
        MarketplaceTradeCommand command,
        Action<MarketplaceCommandReply> success, Action failure)
    {
        // The command goes out as the JSON body; the reply pairs the parsed result with the
        // command sent.
        var json = MarketplaceTradingWire.WriteCommand(command);
        FinancialRequest(HttpMethod.Post, CharacterRoute + "/commands", json,
            65536, MarketplaceTradingWire.ReadResult,
            result => success(new MarketplaceCommandReply(command, result)),
            failure, financial: true);
    }

    /// <summary>
    /// Character route built from the character ID in invariant digits.
    /// </summary>
    private string CharacterRoute => "/v1/characters/" + _character.ToString(
        System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Character-route counterpart of AccountRequest. It shares the single in-flight slot and the
    /// 8-reply queue. For financial commands a 409 reply is parsed, not treated as failure.
    /// </summary>
    private void FinancialRequest<T>(
        HttpMethod method, string path, string? json, int maximum,
        Func<byte[]?, T> parse, Action<T> success, Action failure, bool financial)
    {
        MainThread();
        // Both callbacks are required, since exactly one of them is always expected to run.
        if (success == null || failure == null)
            throw new ArgumentNullException(nameof(success));
        // Refused at once when signed out, when a financial command lacks recovery readiness, or
        // when a request is already in flight.
        if (!SignedIn || financial && !RecoveryReady ||
            Interlocked.CompareExchange(ref _financialPending, 1, 0) != 0)
        {
            failure();
            return;
        }
        // The token is captured on the game thread for the worker.
        var token = _token;
        var lifetime = _financialLifetime.Token;
        _ = Task.Run(async () =>
        {
            Action delivered;
            try
            {
                // financial doubles as allowConflict, so a 409 reply is parsed as a command
                // result.
                var bytes = await SendAsync(method, path, token, json, lifetime,
                    maximum, financial).ConfigureAwait(false);
                // Parse failures take the failure path like transport failures.
                var value = parse(bytes);
                delivered = () => success(value);
            }
            catch (Exception)
            {
                delivered = failure;
            }
            // After disposal or lifetime cancellation the reply is dropped.
            if (_disposed || lifetime.IsCancellationRequested) return;
            // With more than 8 replies waiting, this one is discarded and the slot freed, and
            // neither callback runs.
            if (Interlocked.Increment(ref _financialQueued) > 8)
            {
                Interlocked.Decrement(ref _financialQueued);
                Interlocked.Exchange(ref _financialPending, 0);
                return;
            }
            _financialReplies.Enqueue(delivered);
        });
    }

    private void TickFinancialTransport()
    {
        MainThread();
        // Each delivered reply frees the single-flight slot before its callback runs, so the
        // callback may issue the next request.
        for (var drained = 0; drained < 8 && _financialReplies.TryDequeue(out var action); drained++)
        {
            // Both counters drop before the callback, so the callback can queue the next request.
            Interlocked.Decrement(ref _financialQueued);
            Interlocked.Exchange(ref _financialPending, 0);
            // Once the identity is no longer current, remaining replies are not run; Tick then
            // disposes the session.
            if (_disposed || !Current()) return;
            // Callbacks run on the game thread, one per loop pass, up to 8 per frame.
            try { action(); }
            catch (Exception)
            {
                // A throwing callback turns financial readiness off until capabilities are
                // observed again.
                _serverFinancialReady = false;
                BeyondPlugin.Instance?.WarnForWorld(
                    "Marketplace callback stopped; current property and pending recovery evidence are retained.");
            }
        }
    }

    private void DisposeFinancialTransport()
    {
        // Cancels every trading and recovery worker; their replies are then dropped before
        // queueing.
        _financialLifetime.Cancel();
        _financialLifetime.Dispose();
        while (_financialReplies.TryDequeue(out _)) Interlocked.Decrement(ref _financialQueued);
        // Listeners are released with the session.
        FinancialAvailabilityChanged = null;
    }
}
