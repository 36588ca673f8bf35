/*
 * Runs one player's marketplace session on the game thread. It signs in through a Steam web-API
 * ticket, reads capability and listing data over HTTP on background tasks, and turns each result
 * into an action queued for the game thread. Tick drains those queues, and epoch counters, queue
 * counts and the pending flag are the only state background code touches, through Interlocked or
 * volatile reads. Readiness properties stack sign-in, matching server generations and local
 * catalogue and inventory readiness into the gates used by the account transport and the
 * per-character trading transport. The Sell tab builds a local backpack grid, fingerprints items
 * in background batches and checks one item per tick; callers build the session on the game
 * thread, call Refresh or SignIn, call Tick and TickRecoveryNegotiation from that thread, and
 * Dispose it when the identity changes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Beyond.Core;
using Beyond.Plugin.Integration;
using Newtonsoft.Json;
using Steamworks;
using UnityEngine;
using Valheiman.Api;

namespace Beyond.Plugin.Runtime;

internal sealed class MarketplaceSession: IDisposable, IMarketplaceAccountTransport, IMarketplaceTradingTransport
{
    /// <summary>
    /// Generation string from the account capabilities reply. AccountAvailable compares it with
    /// _storeGeneration from the v1 capabilities reply, so account features count only when both
    /// reads report the same generation. A failed read resets it to empty.
    /// </summary>
    private string _accountGeneration = "";
    /// <summary>
    /// Account listing capacity. RunAsync overwrites it from the limits endpoint, or with 20 when
    /// there is no token or no account capabilities reply. Account paging is used only when the
    /// value exceeds 20.
    /// </summary>
    private int _accountCapacity = 20;
    /// <summary>
    /// Set by ObserveAccountCapabilities only when authentication is configured, native transfers
    /// are enabled and the catalogue is ready, all in the same reply.
    /// </summary>
    private bool _serverAccountReady;
    /// <summary>
    /// Server catalogue readiness on its own, because settlement actions need the catalogue but not
    /// the full financial flag.
    /// </summary>
    private bool _accountCatalogueReady;
    /// <summary>
    /// Requires a valid, unexpired sign-in for the current identity, equal account and store
    /// generations, and a generation that MarketplaceLedgerCodec.Id accepts.
    /// </summary>
    internal bool AccountAvailable
    {
        get
        {
            MainThread();
            return SignedIn
                && _accountGeneration == _storeGeneration
                && MarketplaceLedgerCodec.Id(_accountGeneration);
        }
    }
    /// <summary>
    /// Adds the bridge release gate's recovery flag on top of AccountAvailable. Financial account
    /// requests refuse to start below this level.
    /// </summary>
    internal bool AccountRecoveryReady
    {
        get
        {
            MainThread();
            return AccountAvailable
                && MarketplaceAccountBridgeReleaseGate.RecoveryReady;
        }
    }
    /// <summary>
    /// Adds the server catalogue flag plus local item support, transfer context and inventory
    /// delivery readiness. Return and Collect actions need only this level.
    /// </summary>
    internal bool AccountSettlementReady
    {
        get
        {
            MainThread();
            return AccountRecoveryReady
                && _accountCatalogueReady
                && MarketplaceItems.Available
                && MarketplaceItems.TransferContextReady
                && MarketplaceInventoryDelivery.Ready;
        }
    }
    /// <summary>
    /// Top readiness level: settlement readiness plus the bridge release gate and the server's full
    /// account flag.
    /// </summary>
    internal bool AccountFinancialReady
    {
        get
        {
            MainThread();
            return AccountSettlementReady
                && MarketplaceAccountBridgeReleaseGate.Ready
                && _serverAccountReady;
        }
    }
    /// <summary>
    /// Return and Collect map to settlement readiness; every other card action needs full financial
    /// readiness.
    /// </summary>
    internal bool AccountActionReady(MarketplaceCardAction action) =>
        action is MarketplaceCardAction.Return or MarketplaceCardAction.Collect
            ? AccountSettlementReady : AccountFinancialReady;
    /// <summary>
    /// Stays null until an availability snapshot exists. RunAsync failures and authentication
    /// invalidation clear _availability, so the capacity reads as unconfirmed again until the next
    /// successful load.
    /// </summary>
    internal int? ConfirmedAccountCapacity
    {
        get
        {
            MainThread();
            return AccountAvailable && _availability != null
                ? _accountCapacity : null;
        }
    }
    /// <summary>
    /// Walks the same layers as the readiness properties, in the same order, and reports the first
    /// one that fails. For example, a signed-in player with matching generations but no server
    /// catalogue gets the Catalogue blocker.
    /// </summary>
    internal string AccountActionBlockedReason(MarketplaceCardAction action)
    {
        MainThread();
        // Account and recovery failures share one blocker. Return and Collect stop before the
        // server checks, so they report None even while the server's financial flag is off.
        var blocker =
            !SignedIn ? MarketplaceTradeBlocker.SignIn
            : !AccountAvailable ? MarketplaceTradeBlocker.Account
            : !AccountRecoveryReady ? MarketplaceTradeBlocker.Account
            : !_accountCatalogueReady ? MarketplaceTradeBlocker.Catalogue
            : !MarketplaceItems.Available ? MarketplaceTradeBlocker.ItemSupport
            : !MarketplaceItems.TransferContextReady ? MarketplaceTradeBlocker.InventoryContext
            : !MarketplaceInventoryDelivery.Ready ? MarketplaceTradeBlocker.InventoryDelivery
            : action is MarketplaceCardAction.Return or MarketplaceCardAction.Collect ? MarketplaceTradeBlocker.None
            : !MarketplaceAccountBridgeReleaseGate.Ready || !_serverAccountReady
                ? MarketplaceTradeBlocker.ServerUnavailable
            : MarketplaceTradeBlocker.None;
        return MarketplaceAccountFeedback.ReadinessMessage(blocker);
    }
    /// <summary>
    /// Explicit interface members expose the same gates. Capacity returns the raw field without the
    /// game-thread check.
    /// </summary>
    bool IMarketplaceAccountTransport.Current => AccountAvailable;
    bool IMarketplaceAccountTransport.FinancialReady => AccountFinancialReady;
    bool IMarketplaceAccountTransport.RecoveryReady => AccountRecoveryReady;
    int IMarketplaceAccountTransport.Capacity => _accountCapacity;
    /// <summary>
    /// Throws when the account is unavailable or no loaded account exists for the owner. The
    /// recovery key is empty when the local player holds local authority, and the scope carries the
    /// loaded account's epoch.
    /// </summary>
    MarketplaceAccountScope IMarketplaceAccountTransport.Scope
    {
        get
        {
            MainThread();
            if (!AccountAvailable
                || !CharacterSave.TryGetLoadedAccount(_owner, out var loaded))
                throw new InvalidOperationException("Account marketplace identity is unavailable.");
            return new MarketplaceAccountScope(_origin, _accountGeneration,
                _steam.ToString(CultureInfo.InvariantCulture), _character,
                ServerCharacterOperations.LocalAuthority(_owner)
                    ? "" : ServerCharacterOperations.RecoveryKey(_character), loaded.epoch);
        }
    }
    /// <summary>
    /// A null argument (a failed read) resets the generation to empty and both flags to false. The
    /// event fires only when one of the three values actually changed, so repeated identical
    /// replies raise nothing.
    /// </summary>
    private void ObserveAccountCapabilities(MarketplaceAccountWire.Capabilities capabilities)
    {
        MainThread();
        var generation = capabilities?.Generation ?? "";
        // Full readiness needs all three server flags at once; the catalogue flag is kept
        // separately below.
        var ready = capabilities != null && capabilities.AuthenticationConfigured
            && capabilities.NativeTransfersEnabled && capabilities.CatalogueReady;
        var catalogue = capabilities?.CatalogueReady ?? false;
        var changed = _accountGeneration != generation || _serverAccountReady != ready
            || _accountCatalogueReady != catalogue;
        _accountGeneration = generation;
        _serverAccountReady = ready;
        _accountCatalogueReady = catalogue;
        if (changed) FinancialAvailabilityChanged?.Invoke();
    }
    /// <summary>
    /// Returns null on transport, parse and argument failures instead of throwing, so a failed
    /// capabilities read leaves account features unavailable rather than failing the whole page
    /// load.
    /// </summary>
    private async Task<MarketplaceAccountWire.Capabilities> ReadAccountCapabilitiesAsync(
        string token, CancellationToken cancellation,
        MarketplaceReadDiagnostic diagnostic = null)
    {
        try
        {
            return MarketplaceAccountWire.ReadCapabilities(await SendAsync(HttpMethod.Get,
                "/v2/account/capabilities", token, null, cancellation, 65536, false,
                diagnostic).ConfigureAwait(false));
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { throw; }
        catch (Exception ex) when (ex is HttpRequestException or IOException or JsonException
            or ArgumentException or InvalidOperationException or OperationCanceledException)
        {
            return null;
        }
    }
    /// <summary>
    /// A 404 from the limits endpoint is mapped to a capacity by
    /// MarketplaceAccountFeedback.LegacyCapacity. Any other failure propagates to RunAsync's
    /// handler.
    /// </summary>
    private async Task<int> ReadAccountCapacityAsync(string token,
        CancellationToken cancellation, MarketplaceReadDiagnostic diagnostic = null)
    {
        try
        {
            return MarketplaceAccountWire.ReadCapacity(await SendAsync(HttpMethod.Get,
                "/v2/account/limits", token, null, cancellation, 65536, false,
                diagnostic).ConfigureAwait(false));
        }
        catch (MarketplaceHttpFailure failure) when (failure.Status == 404)
        {
            return MarketplaceAccountFeedback.LegacyCapacity(failure.Status);
        }
    }
    /// <summary>
    /// Uses the 262144-byte bound, the largest that SendAccountAsync accepts. A null body is turned
    /// into InvalidDataException, which reaches the failure callback.
    /// </summary>
    void IMarketplaceAccountTransport.GetAccountState(Action<MarketplaceAccountState> success, Action failure) =>
        AccountRequest(HttpMethod.Get, "/v2/account/sync", null, 262144,
            bytes => MarketplaceAccountWire.ReadState(bytes ?? throw new InvalidDataException()), success, failure,
            false);
    /// <summary>
    /// The id goes through MarketplaceWire.GuidId before it is appended to the route, on the
    /// calling thread.
    /// </summary>
    void IMarketplaceAccountTransport.GetAccountListing(string id, Action<MarketplaceTradeListing> success, Action failure)
    {
        MarketplaceWire.GuidId(id);
        AccountRequest(HttpMethod.Get, "/v2/account/listings/" + id, null, 81920,
            bytes => MarketplaceTradingWire.ReadListing(bytes ?? throw new InvalidDataException()), success,
            failure, false);
    }
    void IMarketplaceAccountTransport.GetAccountClaim(string id, Action<MarketplaceAccountClaim> success, Action failure)
    {
        MarketplaceWire.GuidId(id);
        AccountRequest(HttpMethod.Get, "/v2/account/claims/" + id, null, 81920,
            bytes => MarketplaceAccountWire.ReadClaim(bytes ?? throw new InvalidDataException()), success, failure,
            false);
    }
    /// <summary>
    /// Passes missing as true, so a 404 returns null bytes and the parser passes a null transfer to
    /// success. An absent transfer is reported as success with null, not as failure.
    /// </summary>
    void IMarketplaceAccountTransport.GetTransfer(string operationId, Action<MarketplaceAccountTransfer> success, Action failure)
    {
        MarketplaceWire.GuidId(operationId);
        AccountRequest(HttpMethod.Get, "/v2/account/transfers/" + operationId, null,
            65536, bytes => bytes == null ? null : MarketplaceAccountWire.ReadTransfer(bytes),
            success, failure, false, true);
    }
    /// <summary>
    /// The generic failure path reports Uncertain. The beginFailure callback instead receives
    /// Capacity, or a status-mapped value from MarketplaceAccountFeedback.BeginFailure, when
    /// AccountRequest can tell what happened.
    /// </summary>
    void IMarketplaceAccountTransport.BeginTransfer(MarketplaceAccountBegin request, string exactBody,
        Action<MarketplaceAccountTransfer> success,
        Action<MarketplaceAccountBeginFailure> failure) =>
        AccountRequest(HttpMethod.Post, AccountCharacterRoute + "/transfers",
            MarketplaceAccountWire.ExactBegin(request, exactBody), 65536,
            bytes => MarketplaceAccountWire.ReadTransfer(bytes ?? throw new InvalidDataException()), success,
            () => failure(MarketplaceAccountBeginFailure.Uncertain), true,
            beginFailure: failure);
    void IMarketplaceAccountTransport.AdvanceTransfer(string operationId,
        MarketplaceAccountAdvance request,
        Action<MarketplaceAccountTransfer> success, Action failure)
    {
        MarketplaceWire.GuidId(operationId);
        AccountRequest(HttpMethod.Post, AccountCharacterRoute + "/transfers/" + operationId + "/advance",
            MarketplaceAccountWire.WriteAdvance(request), 65536,
            bytes => MarketplaceAccountWire.ReadTransfer(bytes ?? throw new InvalidDataException()), success,
            failure, true);
    }
    /// <summary>
    /// Passes empty as true, so only a 204 reply counts. Any body makes the parser throw, and the
    /// success callback ignores the parsed value.
    /// </summary>
    void IMarketplaceAccountTransport.RetireTransfer(string operationId,
        MarketplaceAccountRetire request, Action success, Action failure)
    {
        MarketplaceWire.GuidId(operationId);
        AccountRequest(HttpMethod.Post, AccountCharacterRoute + "/transfers/" + operationId + "/retire",
            MarketplaceAccountWire.WriteRetire(request), 65536, bytes =>
            {
                if (bytes != null) throw new InvalidDataException("Unsupported retirement reply.");
                return true;
            }, _ => success(), failure, true, false, true);
    }

    /// <summary>
    /// Builds the character path with invariant digits so the route does not depend on the player's
    /// culture settings.
    /// </summary>
    private string AccountCharacterRoute => "/v2/account/characters/" +
        _character.ToString(CultureInfo.InvariantCulture);
    /// <summary>
    /// Posts the abandon request under the operation's route and parses the preparation fence from
    /// the reply.
    /// </summary>
    void IMarketplaceAccountTransport.AbandonPreparation(MarketplaceAccountBegin request,
        Action<MarketplaceAccountPreparationFence> success, Action failure) =>
        AccountRequest(HttpMethod.Post, AccountCharacterRoute + "/transfers/" + request.OperationId +
                "/abandon-preparation",
            MarketplaceAccountWire.WriteAbandonPreparation(request), 65536,
            bytes => MarketplaceAccountWire.ReadPreparationFence(bytes ?? throw new InvalidDataException()),
            success, failure, true);
    /// <summary>
    /// Runs one account request at a time, sharing _financialPending with FinancialRequest. When
    /// the account is unavailable or another request is in flight, failure runs synchronously.
    /// Otherwise a background task sends, parses and builds a reply closure. TickFinancialTransport
    /// runs that closure on the game thread and clears the pending flag there.
    /// </summary>
    private void AccountRequest<T>(HttpMethod method, string path, string json,
        int maximum, Func<byte[], T> parse, Action<T> success, Action failure,
        bool financial, bool missing = false, bool empty = false, Action conflict = null,
        Action<MarketplaceAccountBeginFailure> beginFailure = null)
    {
        MainThread();
        // Both callbacks are required. The exception names success even when only failure is null.
        if (success == null || failure == null) throw new ArgumentNullException(nameof(success));
        // Financial requests also need recovery readiness. CompareExchange moves the flag from 0
        // to 1 atomically; if it was already 1, this call fails at once instead of queuing.
        if (!AccountAvailable || financial && !AccountRecoveryReady ||
            Interlocked.CompareExchange(ref _financialPending, 1, 0) != 0)
        {
            failure();
            return;
        }
        // The token and lifetime are captured before the task starts, so a later sign-in or
        // sign-out does not change the token used mid-request.
        var token = _token;
        var lifetime = _financialLifetime.Token;
        _ = Task.Run(async () =>
        {
            Action reply;
            try
            {
                var bytes = await SendAccountAsync(method, path, token, json,
                    lifetime, maximum, missing, empty).ConfigureAwait(false);
                // Parsing runs on the background thread. A parser exception falls to the last
                // catch and becomes a plain failure.
                var result = parse(bytes);
                reply = () => success(result);
            }
            catch (MarketplaceAccountCapacityFailure)
            {
                // SendAccountAsync raises the capacity failure only for a 409 begin reply whose
                // small JSON body the feedback helper classifies as capacity.
                reply = beginFailure != null
                    ? () => beginFailure(MarketplaceAccountBeginFailure.Capacity)
                    : failure;
            }
            catch (MarketplaceHttpFailure failureCode)
            {
                // Begin requests get a begin failure mapped from the status. Other requests send a
                // 409 to the conflict callback when one is given, and everything else to failure.
                Action report = beginFailure != null ? () => beginFailure(MarketplaceAccountFeedback.BeginFailure(failureCode.Status, null))
                    : failureCode.Status != 409 ? failure : conflict ?? failure;
                reply = () =>
                {
                    report();
                    // The helper gets the token the request used and the current token. When it
                    // asks for invalidation, the session clears the token, expiry and cached
                    // availability, shows a status line if the view is open, and raises the
                    // availability event.
                    if (MarketplaceAccountFeedback.InvalidateAuthentication(failureCode.Status, token, _token))
                    {
                        _token = "";
                        _tokenExpires = default;
                        _availability = null;
                        if (MarketplaceView.IsOpen) MarketplaceView.SetStatus(
                            MarketplaceView.Generation, L.Text("Your market sign-in expired. Sign in again, then reconcile the trade."));
                        FinancialAvailabilityChanged?.Invoke();
                    }
                };
            }
            catch (Exception)
            {
                reply = failure;
            }
            // After disposal or lifetime cancellation the reply is dropped and no callback runs.
            // _financialPending stays set because the transport is being torn down.
            if (!_disposed && !lifetime.IsCancellationRequested)
            {
                // At most 8 replies wait at once. On overflow the reply is discarded and the
                // pending flag is reset so later requests are not blocked forever; neither
                // callback runs for that request.
                if (Interlocked.Increment(ref _financialQueued) > 8)
                {
                    Interlocked.Decrement(ref _financialQueued);
                    Interlocked.Exchange(ref _financialPending, 0);
                }
                else _financialReplies.Enqueue(reply);
            }
        });
    }
    /// <summary>
    /// Rejects, before any network use: a size bound other than the three account bounds, any path
    /// outside /v2/account/, missing except for GET transfers, empty except for POST retire, both
    /// flags together, and a body over 65536 UTF-8 bytes. The strict encoder throws on malformed
    /// UTF-16.
    /// </summary>
    private async Task<byte[]> SendAccountAsync(HttpMethod method, string path, string token,
        string json, CancellationToken cancellation, int maximum, bool missing, bool empty)
    {
        if ((maximum != 65536 && maximum != 81920 && maximum != 262144) || !path.StartsWith("/v2/account/", StringComparison.Ordinal)
            || missing && (method != HttpMethod.Get || !path.StartsWith("/v2/account/transfers/", StringComparison.Ordinal))
            || empty && (method != HttpMethod.Post || !path.EndsWith("/retire", StringComparison.Ordinal))
            || missing && empty || json != null && new UTF8Encoding(false, true).GetByteCount(json) > 65536)
            throw new InvalidDataException("Unsupported account request.");
        // The 8-second deadline is linked to the caller's token, so either disposal of the
        // financial lifetime or the timeout stops the request.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        deadline.CancelAfter(TimeSpan.FromSeconds(8));
        using var message = new HttpRequestMessage(method,
            _origin + path);
        message.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        if (json != null) message.Content = new StringContent(json, Encoding.UTF8, "application/json");
        // Reads headers first so the body can be streamed and bounded by ReadAccountBody instead
        // of being buffered whole by HttpClient.
        using var response = await _http.SendAsync(message,
            HttpCompletionOption.ResponseHeadersRead, deadline.Token).ConfigureAwait(false);
        var status = (int)response.StatusCode;
        // With missing set, a 404 is an expected outcome and returns null.
        if (missing && status == (int)HttpStatusCode.NotFound) return null;
        // With empty set, only 204 succeeds. Any other status, including 200 with a body, becomes
        // an HTTP failure.
        if (empty)
        {
            if (status == (int)HttpStatusCode.NoContent) return null;
            throw new MarketplaceHttpFailure(status);
        }
        // A 409 on a transfer begin may describe a capacity limit. The body is inspected only if
        // it is small, unencoded JSON; otherwise a plain 409 failure is raised.
        if (status == (int)HttpStatusCode.Conflict
            && method == HttpMethod.Post && path.EndsWith("/transfers", StringComparison.Ordinal))
        {
            // The length test passes when Content-Length is absent, because a comparison against
            // null is false. Such bodies are still capped at 1024 bytes by ReadAccountBody.
            if (!(response.Content.Headers.ContentLength > 1024)
                && response.Content.Headers.ContentEncoding.Count == 0
                && string.Equals(response.Content.Headers.ContentType?.MediaType,
                    "application/json", StringComparison.OrdinalIgnoreCase))
            {
                var body = await ReadAccountBody(response.Content, 1024, deadline.Token).ConfigureAwait(false);
                if (MarketplaceAccountFeedback.BeginFailure(status, body) == MarketplaceAccountBeginFailure.Capacity)
                    throw new MarketplaceAccountCapacityFailure();
            }
            throw new MarketplaceHttpFailure(status);
        }
        if (!response.IsSuccessStatusCode) throw new MarketplaceHttpFailure(status);
        // A begin POST must answer 201 Created and every other request 200 OK. Any other success
        // code, such as 204, is rejected as unsupported.
        var expected = method == HttpMethod.Post && path.EndsWith("/transfers", StringComparison.Ordinal)
            ? (int)HttpStatusCode.Created : (int)HttpStatusCode.OK;
        // A declared length above the bound, any content encoding or a non-JSON type is rejected.
        // An absent length is enforced while reading.
        if (status != expected
            || response.Content.Headers.ContentLength > maximum
            || response.Content.Headers.ContentEncoding.Count != 0 || !string.Equals(response.Content.Headers.ContentType?.MediaType,
                "application/json", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Unsupported account response.");
        return await ReadAccountBody(response.Content, maximum, deadline.Token).ConfigureAwait(false);
    }

    /// <summary>
    /// Reads into a buffer one byte larger than the bound, so an over-long body is caught without
    /// reading it all. With a bound of 65536, a 70000-byte body fills 65537 bytes and the count
    /// check throws. Bodies under 2 bytes are rejected too.
    /// </summary>
    private static async Task<byte[]> ReadAccountBody(HttpContent content, int maximum,
        CancellationToken cancellation)
    {
        // ReadAsStreamAsync takes no token here, so it races an infinite delay tied to the token.
        // If the token wins, a continuation disposes the late stream or observes its exception so
        // neither is leaked nor left unobserved.
        var streamTask = content.ReadAsStreamAsync();
        if (!streamTask.IsCompleted &&
            await Task.WhenAny(streamTask, Task.Delay(-1, cancellation)).ConfigureAwait(false) != streamTask)
        {
            _ = streamTask.ContinueWith(static late =>
            {
                if (late.Status == TaskStatus.RanToCompletion) late.Result.Dispose();
                else _ = late.Exception;
            }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
            // The delay finishes only on cancellation, so this call throws. The explicit throw
            // after it ensures the method never falls through.
            cancellation.ThrowIfCancellationRequested();
            throw new OperationCanceledException(cancellation);
        }
        using var body = await streamTask.ConfigureAwait(false);
        var buffer = new byte[maximum + 1];
        var count = 0;
        while (count < buffer.Length)
        {
            var read = await body.ReadAsync(buffer, count, buffer.Length - count, cancellation)
                .ConfigureAwait(false);
            if (read == 0) break;
            count += read;
        }
        if (count < 2 || count > maximum) throw new InvalidDataException(
            "Account response exceeds its supported bound.");
        // Trims the buffer to the bytes read, so callers get exactly the body.
        if (count != buffer.Length) Array.Resize(ref buffer, count);
        return buffer;
    }

    internal bool IsDisposed => _disposed;
    /// <summary>
    /// Tracks the single active sign-in attempt, its epoch and its expiry. Accepts filters
    /// completions from stale or expired attempts.
    /// </summary>
    private readonly MarketplaceAuthenticationLease _authLease = new();
    /// <summary>
    /// Authentication callbacks queued by background code and drained by TickAuthentication, up to
    /// 8 per tick.
    /// </summary>
    private readonly ConcurrentQueue<AuthenticationCompletion> _authCompletions = new();
    /// <summary>
    /// Static, so the review capture is tried at most once per process even across sessions.
    /// </summary>
    private static bool _captureAttempted;
    private bool _bundledCatalogueAttempted;
    private bool _bundledCatalogueReady;
    /// <summary>
    /// Pending bundled catalogue load, kept until TickCatalogueCapture sees it complete and
    /// publishes it.
    /// </summary>
    private MarketplaceItems.BundledCatalogueLoad _bundledCatalogueLoad;
    private MarketplaceItems.CaptureSession _catalogueCapture;
    private Task<CaptureOutcome> _catalogueWrite;
    private int _captureProgressRows;
    private bool _captureRecorded;
    private bool _captureFailed;
    private CancellationTokenSource _authentication;
    /// <summary>
    /// Current authentication epoch, read by background code through Interlocked.
    /// PostAuthentication drops actions tagged with any other epoch.
    /// </summary>
    private long _authenticationEpoch;
    private int _authQueued;
    /// <summary>
    /// Refresh starts sign-in automatically only once per session.
    /// </summary>
    private bool _automaticSignInAttempted;
    private string _authNotice = "";
    private bool _authNoticePending;
    private bool _authViewWasOpen;
    /// <summary>
    /// Set by CancelAuthentication so RecoverPending does not reopen sign-in until the user starts
    /// one.
    /// </summary>
    private bool _recoveryAuthenticationCancelled;
    /// <summary>
    /// Invalid when no Steam ticket is outstanding. ReleaseSteamTicket cancels a valid handle with
    /// Steam.
    /// </summary>
    private HAuthTicket _ticketHandle = HAuthTicket.Invalid;
    private Callback<GetTicketForWebApiResponse_t> _ticketCallback;
    private TaskCompletionSource<string> _ticketSource;
    private readonly string _origin;
    private readonly long _character;
    private readonly long _world;
    private readonly ulong _steam;
    private readonly Player _owner;
    /// <summary>
    /// Managed thread id of the constructing thread. MainThread and the Steam callback compare
    /// against it.
    /// </summary>
    private readonly int _thread;
    private readonly HttpClient _http;
    /// <summary>
    /// Page-load results tagged with epoch and view generation, drained by Tick up to 16 at a time.
    /// </summary>
    private readonly ConcurrentQueue<Completion> _completions = new();
    private CancellationTokenSource _operation;
    /// <summary>
    /// CancelOperation bumps this, which invalidates completions already queued and those still in
    /// flight.
    /// </summary>
    private long _epoch;
    /// <summary>
    /// Number of queued completions, capped at 16 by Post.
    /// </summary>
    private int _queued;
    private bool _wasOpen;
    /// <summary>
    /// Volatile because background tasks read it before queuing replies.
    /// </summary>
    private volatile bool _disposed;
    private string _token = "";
    private DateTimeOffset _tokenExpires;
    /// <summary>
    /// Cached capability snapshot that RunAsync reuses when CanReuse accepts the token and time. It
    /// is cleared on failures and on authentication invalidation.
    /// </summary>
    private MarketplaceAvailabilitySnapshot _availability;
    /// <summary>
    /// Set when a signed-in, non-Sell page load had to read bundled rarities, so publishing the
    /// bundled catalogue reruns Begin once.
    /// </summary>
    private bool _pageReadNeedsCatalogue;
    private readonly MarketplacePageReader _pageReader = new();
    private MarketplaceRequest _lastRequest;
    /// <summary>
    /// Id-to-item map rebuilt by ShowSell. TryLocalBackpack requires it to agree with
    /// _backpackItems by reference.
    /// </summary>
    private readonly Dictionary<string, ItemDrop.ItemData> _sellItems = new(StringComparer.Ordinal);
    private readonly Dictionary<string, LocalBackpackBinding> _backpackItems = new(StringComparer.Ordinal);
    /// <summary>
    /// Minimums last sent to the view, so PublishBackpack can tell a price change from an unchanged
    /// grid.
    /// </summary>
    private readonly Dictionary<string, int> _publishedMinimums = new(StringComparer.Ordinal);
    private MarketplaceBackpackSnapshot _backpackSnapshot;
    /// <summary>
    /// Increments with each published backpack snapshot; the checked add throws rather than
    /// wrapping.
    /// </summary>
    private long _backpackRevision;
    private DateTime _nextBackpackPoll;
    /// <summary>
    /// Detail text cache keyed by item id. It is capped at 20 entries for fetched details and 512
    /// for backpack items, and cleared when the generation or backpack changes.
    /// </summary>
    private readonly Dictionary<string, (string Text, MarketplaceDamageProjection.Result Damage)> _details = new(StringComparer.Ordinal);
    private long _detailsGeneration;
    private CancellationTokenSource _inspection;
    private string _wantedInspection = "";
    private DateTime _nextInspection;
    private MarketplaceTab _inspectionTab = MarketplaceTab.Buy;
    private SellScan _sellScan;
    /// <summary>
    /// The batch of bindings whose fingerprints the background task is computing, in the same order
    /// as its result array.
    /// </summary>
    private LocalBackpackBinding[] _fingerprintBindings = Array.Empty<LocalBackpackBinding>();
    private Task<string[]> _backpackFingerprints;
    private long _fingerprintGeneration;
    private long _fingerprintEpoch;
    private readonly Dictionary<string, MarketplaceItemsItem> _pagePreviews = new(StringComparer.Ordinal);
    /// <summary>
    /// Recovery capability replies handed from a background task to TickRecoveryNegotiation.
    /// </summary>
    private readonly ConcurrentQueue<Action> _recoveryCapabilities = new();
    private bool _recoveryCapabilitiesPending;
    /// <summary>
    /// Earliest time RecoverPending may probe again: 5 minutes after success, 30 seconds after
    /// failure.
    /// </summary>
    private DateTimeOffset _recoveryCapabilitiesAfter;
    /// <summary>
    /// Cancelled and disposed by DisposeFinancialTransport, which stops in-flight account and
    /// trading requests from queuing replies.
    /// </summary>
    private readonly CancellationTokenSource _financialLifetime = new();
    private readonly ConcurrentQueue<Action> _financialReplies = new();
    /// <summary>
    /// 0 or 1; shared gate that allows only one account or trading request at a time.
    /// </summary>
    private int _financialPending;
    private int _financialQueued;
    /// <summary>
    /// Store generation from the v1 capabilities reply; it scopes the per-character ledger and must
    /// equal the account generation for account features.
    /// </summary>
    private string _storeGeneration = "";
    private bool _serverFinancialReady;
    /// <summary>
    /// Raised on the game thread when readiness inputs or the token change.
    /// DisposeFinancialTransport detaches every handler.
    /// </summary>
    internal Action FinancialAvailabilityChanged;

    /// <summary>
    /// Must run on the game thread with a loaded local player. It checks that the character id and
    /// world UID match the arguments and that Steam is logged in with a nonzero id, and normalises
    /// the origin through TrustedOrigin.
    /// </summary>
    internal MarketplaceSession(string trustedOrigin, long character, long world)
    {
        _origin = MarketplaceWire.TrustedOrigin(trustedOrigin);
        _thread = System.Threading.Thread.CurrentThread.ManagedThreadId;
        _owner = Player.m_localPlayer
            ?? throw new InvalidOperationException(
                "A loaded character is required for marketplace login.");
        if (character == 0L || _owner.GetPlayerID() != character || ZNet.instance == null
            || world != ZNet.instance.GetWorldUID())
            throw new InvalidOperationException(
                "Marketplace identity does not match the current character and world.");
        // The Steam id is captured inside the condition, so a zero id fails construction just like
        // a logged-out client.
        if (!SteamManager.Initialized || !SteamUser.BLoggedOn()
            || (_steam = SteamUser.GetSteamID().m_SteamID) == 0UL)
            throw new InvalidOperationException(
                "Marketplace login requires the game's current Steam account.");
        _character = character;
        _world = world;
        // Redirects, decompression and cookies are all disabled; without decompression, any
        // compressed reply keeps its Content-Encoding header and the send methods reject it.
        _http = new HttpClient(new HttpClientHandler
        {
            AllowAutoRedirect = false,
            AutomaticDecompression = DecompressionMethods.None,
            UseCookies = false
        });
        // The client timeout matches the 8-second per-request deadlines.
        _http.Timeout = TimeSpan.FromSeconds(8);
    }

    /// <summary>
    /// A disposed session never matches, so callers build a new session after disposal.
    /// </summary>
    internal bool Matches(long character, long world) =>
        !_disposed && _character == character && _world == world;

    /// <summary>
    /// Records the request and starts a load. The first refresh without a sign-in also starts one
    /// automatic sign-in attempt.
    /// </summary>
    internal void Refresh(MarketplaceRequest request)
    {
        MainThread();
        _lastRequest = request;
        Begin(request);
        if (!_automaticSignInAttempted && !SignedIn)
        {
            _automaticSignInAttempted = true;
            StartAuthentication(request);
        }
    }

    internal void SignIn(MarketplaceRequest request) => StartAuthentication(request);

    /// <summary>
    /// Ignored unless the session is current, the view is open and the request's generation is the
    /// view's. A false SetStatus also aborts. CancelOperation bumps the epoch so older results are
    /// discarded.
    /// </summary>
    private void Begin(MarketplaceRequest request)
    {
        MainThread();
        _lastRequest = request;
        if (_disposed || !Current() || !MarketplaceView.IsOpen || request.Generation != MarketplaceView.Generation)
            return;
        if (!MarketplaceView.SetStatus(request.Generation, L.Text("Loading marketplace…"))) return;
        CancelOperation();
        _wasOpen = true;
        // The Sell tab shows the local backpack at once; the network read below still runs to
        // refresh capabilities and sign-in state.
        if (request.Tab == MarketplaceTab.Sell)
        {
            ShowSell(request);
        }

        _operation = new CancellationTokenSource();
        var epoch = Interlocked.Read(ref _epoch);
        // An expired token is cleared here, so RunAsync reads anonymously and reports the
        // signed-out state.
        var token = _tokenExpires > DateTimeOffset.UtcNow ? _token : "";
        if (token.Length == 0)
        {
            _token = "";
            _tokenExpires = default;
        }

        var cancellation = _operation.Token;
        var cached = _availability;
        // Rarities are captured on the game thread. When none exist for a signed-in, non-Sell
        // request, RunAsync loads bundled rarities and the flag lets catalogue publishing rerun
        // Begin.
        var rarities = MarketplaceItems.CapturePageRarities();
        _pageReadNeedsCatalogue = rarities == null && token.Length > 0 && request.Tab != MarketplaceTab.Sell;
        _ = Task.Run(() => RunAsync(request, epoch, token, cached, cancellation, rarities));
    }

    /// <summary>
    /// Order matters: the session disposes itself and closes the view when the identity changed;
    /// then catalogue, financial and authentication queues are served; the view is closed if the
    /// player is dead, teleporting or in a cutscene; an open-to-closed transition cancels the
    /// running load. Completions run next, then inspection, the sell scan and the authentication
    /// status.
    /// </summary>
    internal void Tick()
    {
        MainThread();
        if (_disposed) return;
        if (!Current())
        {
            Dispose();
            MarketplaceView.Close();
            return;
        }

        TickCatalogueCapture();
        TickFinancialTransport();
        TickAuthentication();
        if (MarketplaceView.IsOpen && (_owner.IsDead() || _owner.IsTeleporting() || _owner.InCutscene()))
            MarketplaceView.Close();
        var open = MarketplaceView.IsOpen;
        if (_wasOpen && !open) CancelOperation();
        _wasOpen = open;
        // Drains at most 16 completions, matching Post's cap, and skips any whose epoch or
        // generation is stale. A throwing completion cancels the load and closes the view.
        for (var count = 0; count < 16 && _completions.TryDequeue(out var completion); count++)
        {
            Interlocked.Decrement(ref _queued);
            if (_disposed || !open || completion.Epoch != Interlocked.Read(ref _epoch) ||
                completion.Generation != MarketplaceView.Generation) continue;
            try { completion.Action(); }
            catch { CancelOperation(); MarketplaceView.Close(); return; }
        }

        ProcessInspection();
        // A throwing scan, such as the overlapping-backpack check, drops the scan and shows a
        // retry message instead of stopping Tick.
        try { ProcessSellScan(); }
        catch
        {
            _sellScan = null;
            MarketplaceView.SetStatus(MarketplaceView.Generation, L.Text("Your inventory could not be checked. Refresh to try again."));
        }
        PublishAuthenticationState();
    }
    /// <summary>
    /// True only while the same player object, character id, world UID and Steam account are all
    /// still in place.
    /// </summary>
    private bool Current() => ReferenceEquals(Player.m_localPlayer, _owner) &&
        _owner != null && _owner.GetPlayerID() == _character && ZNet.instance != null &&
        ZNet.instance.GetWorldUID() == _world && SteamManager.Initialized && SteamUser.BLoggedOn() &&
        SteamUser.GetSteamID().m_SteamID == _steam;

    /// <summary>
    /// Reads, in order, v1 capabilities (anonymous), account capabilities and capacity, unless the
    /// cached snapshot can be reused; then the tab's page. State updates and snapshots are posted
    /// back with the epoch taken when Begin started.
    /// </summary>
    private async Task RunAsync(MarketplaceRequest request, long epoch, string token,
        MarketplaceAvailabilitySnapshot cached, CancellationToken cancellation,
        MarketplacePageRarities rarities)
    {
        var connected = false;
        var diagnostic = new MarketplaceReadDiagnostic();
        try
        {
            if (rarities == null && token.Length > 0 && request.Tab != MarketplaceTab.Sell)
                rarities = await MarketplaceItems.ReadBundledPageRaritiesAsync()
                    .ConfigureAwait(false);
            cancellation.ThrowIfCancellationRequested();
            var reuse = cached?.CanReuse(token, DateTimeOffset.UtcNow) == true;
            MarketplaceWire.CapabilityState capabilities = reuse
                ? cached.Capabilities
                : MarketplaceWire.Capabilities(await SendAsync(HttpMethod.Get, "/v1/capabilities", "",
                    null, cancellation, diagnostic: diagnostic).ConfigureAwait(false));
            var accountCapabilities = reuse ? cached.Account
                : await ReadAccountCapabilitiesAsync(token, cancellation, diagnostic).ConfigureAwait(false);
            // Capacity is reused from the snapshot, set to 20 without account capabilities or a
            // token, or read from the limits endpoint.
            var accountCapacity = reuse ? cached.Capacity
                : accountCapabilities == null || token.Length == 0 ? 20
                : await ReadAccountCapacityAsync(token, cancellation, diagnostic)
                    .ConfigureAwait(false);
            // Account data replaces the v1 catalogue flag only when both replies report the same
            // generation.
            var accountView = accountCapabilities != null
                && accountCapabilities.Generation == capabilities.StoreGeneration;
            if (accountView) capabilities.CatalogueReady = accountCapabilities.CatalogueReady;
            connected = true;
            // A new snapshot is stored only after a fresh read that included account capabilities;
            // otherwise the cached one, which may be null, is kept.
            var fresh = !reuse && accountCapabilities != null
                ? new MarketplaceAvailabilitySnapshot(token, capabilities, accountCapabilities,
                    DateTimeOffset.UtcNow, accountCapacity) : cached;
            // Readiness state is posted before the page read, so it updates even if the page read
            // later fails.
            Post(request, epoch, () =>
            {
                if (fresh != null) _availability = fresh;
                _accountCapacity = accountCapacity;
                ObserveFinancialCapabilities(capabilities);
                ObserveAccountCapabilities(accountCapabilities);
            });
            // Without a token the view shows a connected, signed-out snapshot with no page.
            if (token.Length == 0)
            {
                Snapshot(request, epoch, capabilities, false,
                    "Connected. Sign in with Steam to browse the marketplace.");
                return;
            }

            // The Sell tab has no server page; ShowSell is posted again so the backpack grid
            // reflects the new readiness.
            if (request.Tab == MarketplaceTab.Sell)
            {
                Snapshot(request, epoch, capabilities, true,
                    capabilities.CatalogueReady ? "Choose a backpack item and set its total stack price."
                        : "Steam connected. Trading needs an approved catalogue update.");
                Post(request, epoch, () => ShowSell(request));
                return;
            }

            MarketplaceWire.DisplayPage page;
            // The browse limit is clamped to the server's maximum page size, while the parser
            // still receives the requested limit.
            if (request.Tab == MarketplaceTab.Buy)
            {
                page = await ReadPageAsync(
                    MarketplaceWire.BrowsePath(request.Query, request.Cursor,
                        Math.Min(request.Limit, capabilities.MaximumPageSize)), "/v1/listings",
                    token, bytes => MarketplaceWire.Page(bytes, request.Limit),
                    cancellation, null, false, diagnostic, rarities).ConfigureAwait(false);
            }
            else
            {
                // Account overviews are used when the generations match, and per-character
                // overviews otherwise. The paging path is used only above capacity 20: capacity 50
                // builds OverviewPath with cursor and query, capacity 20 fetches the bare route.
                var route = accountView ? "/v2/account/overview"
                    : "/v1/characters/" + _character.ToString(CultureInfo.InvariantCulture) + "/overview";
                var path = accountView && accountCapacity > 20
                    ? MarketplaceAccountWire.OverviewPath(request.Tab, request.Cursor, request.Query,
                        request.Limit)
                    : route;
                page = await ReadPageAsync(path, route,
                    token, bytes => accountView
                        ? MarketplaceAccountWire.ReadOverview(bytes, request.Tab, request.Cursor,
                            request.Query, request.Limit)
                        : MarketplaceWire.Overview(bytes, request.Tab, request.Cursor,
                            request.Query, request.Limit, 20), cancellation,
                    route, accountView, diagnostic, rarities)
                    .ConfigureAwait(false);
            }
            Snapshot(request, epoch, capabilities, true,
                !capabilities.CatalogueReady ? "Steam connected. Trading needs an approved catalogue update."
                    : "Choose an item to buy, list or collect.", page);
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { }
        catch (Exception ex) when (ex is HttpRequestException or IOException or
            InvalidDataException or JsonException or ArgumentException or
            InvalidOperationException or OverflowException or OperationCanceledException)
        {
            // A 401 clears the token and shows a signed-out snapshot asking the player to sign in
            // again.
            var expired = ex is MarketplaceHttpFailure failure && failure.Status == 401;
            var warning = diagnostic.Failure(ex);
            Post(request, epoch, () =>
            {
                BeyondPlugin.Instance?.WarnForWorld(warning);
                _availability = null;
                if (expired)
                {
                    _token = "";
                    _tokenExpires = default;
                }

                MarketplaceView.SetSnapshot(new MarketplaceSnapshot(request.Generation, connected,
                    !expired && token.Length > 0, false,
                    expired ? L.Text("Your Steam session expired. Sign in again.")
                        : L.Text("The marketplace is unavailable. Try again shortly.")));
            });
        }
    }

    /// <summary>
    /// Hands the page reader a send function that closes over the token, cancellation and
    /// diagnostic, so the reader supplies only the URL and byte bound.
    /// </summary>
    private Task<MarketplaceWire.DisplayPage> ReadPageAsync(string path, string route, string token,
        Func<byte[], MarketplaceWire.DisplayPage> parse, CancellationToken cancellation,
        string legacyPath = null, bool account = false,
        MarketplaceReadDiagnostic diagnostic = null,
        MarketplacePageRarities rarities = null) =>
        _pageReader.ReadAsync(path, route,
            (url, maximum) => SendAsync(HttpMethod.Get, url, token, null, cancellation,
                maximum, diagnostic: diagnostic), parse, legacyPath, account, rarities);

    /// <summary>
    /// Builds the view snapshot on the game thread with the bank balance and backpack coin count.
    /// Rows, previews and cursor appear only when the catalogue is ready and a page exists.
    /// </summary>
    private void Snapshot(MarketplaceRequest request, long epoch, MarketplaceWire.CapabilityState capabilities,
        bool signedIn, string status, MarketplaceWire.DisplayPage page = null)
    {
        Post(request, epoch, () =>
        {
            long? balance = CharacterSave.TryGetLocalBankBalance(out var value) ? value : null;
            long? backpackCoins = CoinInventory.Count(_owner);
            _detailsGeneration = request.Generation;
            _pagePreviews.Clear();
            if (capabilities.CatalogueReady && page != null)
                foreach (var preview in page.Previews) _pagePreviews.Add(preview.Key, preview.Value);
            MarketplaceView.SetSnapshot(new MarketplaceSnapshot(request.Generation, true, signedIn,
                capabilities.CatalogueReady,
                signedIn && !capabilities.CatalogueReady ? CatalogueNotReadyStatus() : L.Text(status),
                capabilities.CatalogueReady && page != null
                    ? page.Rows.Select(row => Card(row, request.Tab)).ToArray()
                    : System.Array.Empty<MarketplaceCard>(),
                capabilities.CatalogueReady && page != null ? page.Cursor : "", balance,
                backpackCoins));
        });
    }

    /// <summary>
    /// Coin-only rows get fixed texts. The action comes from the tab: Buy, Collect for deliveries,
    /// and otherwise Cancel for reservations, Return for active listings, or View.
    /// </summary>
    private static MarketplaceCard Card(MarketplaceWire.DisplayRow row, MarketplaceTab tab)
    {
        var name = row.CoinsOnly ? L.Text("Coin proceeds") : L.Text(row.DisplayName);
        var details = row.CoinsOnly
            ? L.Text("Coins earned from a completed sale.")
            : L.Format(
                "Quality {0}\nItem level {1}\nAffixes {2}", row.Quality,
                row.ItemLevel, row.AffixCount);
        if (row.State.Length > 0) details += "\n" + StateLabel(row.State);
        var action = tab switch
        {
            MarketplaceTab.Buy => MarketplaceCardAction.Buy,
            MarketplaceTab.Deliveries => MarketplaceCardAction.Collect,
            _ => row.Reservation ? MarketplaceCardAction.Cancel
                : row.State == "Active" ? MarketplaceCardAction.Return
                : MarketplaceCardAction.View
        };
        return new MarketplaceCard(row.Id, name, details, row.Price, action, row.Rarity,
            row.ItemType, row.Quality, row.ItemLevel, row.Stack);
    }

    /// <summary>
    /// Unknown states map to an empty label, and Card then adds only a newline.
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
    /// General sender for v1, authentication and page reads. It accepts five byte bounds, sends a
    /// bearer token only when one is given, and with allowConflict passes a 409 body to the parser.
    /// The body is read in a buffer that grows by doubling.
    /// </summary>
    private async Task<byte[]> SendAsync(HttpMethod method, string path, string token, string json,
        CancellationToken cancellation, int maximumBytes = 65536, bool allowConflict = false,
        MarketplaceReadDiagnostic diagnostic = null)
    {
        if (maximumBytes != 65536 && maximumBytes != 81920 && maximumBytes != 1572864
            && maximumBytes != 2097152 && maximumBytes != 524288)
            throw new ArgumentOutOfRangeException(nameof(maximumBytes));
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        deadline.CancelAfter(TimeSpan.FromSeconds(8));
        using var message = new HttpRequestMessage(method,
            _origin + path);
        diagnostic?.Begin(path);
        message.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        if (token.Length > 0) message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        if (json != null) message.Content = new StringContent(json, Encoding.UTF8, "application/json");
        using var response = await _http.SendAsync(message,
            HttpCompletionOption.ResponseHeadersRead, deadline.Token).ConfigureAwait(false);
        diagnostic?.Headers((int)response.StatusCode);
        // With allowConflict, a 409 skips the status failure and its body is returned for parsing
        // like a success.
        if (!response.IsSuccessStatusCode &&
            !(allowConflict && response.StatusCode == HttpStatusCode.Conflict))
            throw new MarketplaceHttpFailure((int)response.StatusCode);
        if (response.Content.Headers.ContentLength > maximumBytes
            || response.Content.Headers.ContentEncoding.Count != 0
            || !string.Equals(response.Content.Headers.ContentType?.MediaType, "application/json",
                StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Unsupported marketplace response.");
        diagnostic?.Body();
        var streamTask = response.Content.ReadAsStreamAsync();
        // Same race as in ReadAccountBody, against the request deadline, so a stalled stream open
        // cannot outlive it.
        if (!streamTask.IsCompleted &&
            await Task.WhenAny(streamTask, Task.Delay(-1, deadline.Token)).ConfigureAwait(false) != streamTask)
        {
            _ = streamTask.ContinueWith(static late =>
            {
                if (late.Status == TaskStatus.RanToCompletion) late.Result.Dispose();
                else _ = late.Exception;
            }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
            deadline.Token.ThrowIfCancellationRequested();
            throw new OperationCanceledException(deadline.Token);
        }

        using (var body = await streamTask.ConfigureAwait(false))
        {
            // The buffer starts at min(bound + 1, 8192) and doubles up to bound + 1. With 65536 it
            // grows 8192, 16384, 32768, 65536, 65537, and a body that fills the last byte is over
            // the bound.
            var buffer = new byte[Math.Min(maximumBytes + 1, 8192)];
            var count = 0;
            while (count < maximumBytes + 1)
            {
                if (count == buffer.Length)
                    System.Array.Resize(ref buffer, Math.Min(maximumBytes + 1, buffer.Length * 2));
                var read = await body.ReadAsync(buffer, count, buffer.Length - count, deadline.Token)
                    .ConfigureAwait(false);
                if (read == 0) break;
                count += read;
            }
            // Fewer than 2 bytes cannot hold a JSON object or array, so such bodies are rejected
            // as well.
            if (count < 2 || count > maximumBytes)
                throw new InvalidDataException(
                    "Marketplace response exceeds its supported bound.");
            if (count != buffer.Length) System.Array.Resize(ref buffer, count);
            diagnostic?.Validate();
            return buffer;
        }
    }

    /// <summary>
    /// Drops the action when the session is disposed or the epoch is stale. Beyond 16 queued
    /// actions the new one is dropped silently.
    /// </summary>
    private void Post(MarketplaceRequest request, long epoch, Action action)
    {
        if (_disposed || epoch != Interlocked.Read(ref _epoch)) return;
        if (Interlocked.Increment(ref _queued) > 16)
        {
            Interlocked.Decrement(ref _queued);
            return;
        }

        _completions.Enqueue(new Completion(epoch, request.Generation, action));
    }

    /// <summary>
    /// Clears detail and preview caches and the sell scan, then bumps the epoch before cancelling,
    /// so in-flight Post calls fail the epoch check. Draining the queue keeps _queued in step.
    /// </summary>
    private void CancelOperation()
    {
        CancelInspection();
        _details.Clear();
        _pagePreviews.Clear();
        _detailsGeneration = 0L;
        _sellScan = null;
        Interlocked.Increment(ref _epoch);
        var operation = _operation;
        _operation = null;
        if (operation != null)
        {
            operation.Cancel();
            operation.Dispose();
        }

        while (_completions.TryDequeue(out _)) Interlocked.Decrement(ref _queued);
    }

    /// <summary>
    /// Starts only from the open, current view and only when not signed in. Clearing the cancel
    /// flag lets recovery sign-in run again after a user-started attempt.
    /// </summary>
    private void StartAuthentication(MarketplaceRequest request)
    {
        MainThread();
        if (_disposed || !Current() || !MarketplaceView.IsOpen ||
            request.Generation != MarketplaceView.Generation || SignedIn) return;
        _lastRequest = request;
        _recoveryAuthenticationCancelled = false;
        BeginSteamAuthentication();
    }

    /// <summary>
    /// Needs no open view, and is suppressed after CancelAuthentication until a user-started
    /// sign-in clears the flag.
    /// </summary>
    private void StartRecoveryAuthentication()
    {
        MainThread();
        if (_disposed || !Current() || SignedIn || _recoveryAuthenticationCancelled) return;
        BeginSteamAuthentication();
    }

    /// <summary>
    /// Only one attempt runs at a time; a second call just re-shows the current notice. A new lease
    /// epoch tags the attempt, and its token source cancels it after 10 minutes.
    /// </summary>
    private void BeginSteamAuthentication()
    {
        if (_authLease.Active)
        {
            _authNoticePending = true;
            return;
        }

        var epoch = _authLease.Start(DateTimeOffset.UtcNow);
        Interlocked.Exchange(ref _authenticationEpoch, epoch);
        _authentication = new CancellationTokenSource(TimeSpan.FromMinutes(10));
        _authNotice = L.Text("Signing in with the Steam account running Valheim…");
        _authNoticePending = true;
        if (MarketplaceView.IsOpen) MarketplaceView.SetAuthenticationBusy(true);
        AuthenticationDiagnostic(
            AuthenticationStage.Availability, AuthenticationOutcome.Started);
        var cancellation = _authentication.Token;
        _ = Task.Run(() => AuthenticateAsync(epoch, cancellation));
    }

    /// <summary>
    /// Stages run in order: availability probing with retries, challenge, Steam ticket, server
    /// poll, then an optional account check. The stage variable tells the failure handler which
    /// step failed, and success is applied on the game thread through PostAuthentication.
    /// </summary>
    private async Task AuthenticateAsync(long epoch, CancellationToken cancellation)
    {
        var stage = AuthenticationStage.Availability;
        try
        {
            var availabilityDeadline = DateTimeOffset.UtcNow.Add(
                MarketplaceAvailabilityRetry.Deadline);
            // The loop ends when the server reports the exact ticket version. A different version
            // or invalid data ends sign-in at once; timeouts and transport or temporary HTTP
            // failures retry until MaximumAttempts or the deadline.
            for (var attempt = 1; ; attempt++)
            {
                cancellation.ThrowIfCancellationRequested();
                if (DateTimeOffset.UtcNow >= availabilityDeadline)
                    throw new OperationCanceledException(cancellation);
                var started = System.Diagnostics.Stopwatch.GetTimestamp();
                try
                {
                    var capabilities = MarketplaceWire.TicketCapabilities(await SendAsync(
                        HttpMethod.Get, "/v2/auth/steam-ticket/capabilities", "",
                        null, cancellation).ConfigureAwait(false));
                    if (capabilities.Version == MarketplaceWire.ExactTicketVersion) break;
                    throw new MarketplaceAvailabilityRejected();
                }
                catch (MarketplaceAvailabilityRejected)
                {
                    throw;
                }
                catch (InvalidDataException)
                {
                    throw;
                }
                catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
                {
                    throw;
                }
                catch (Exception failure)
                {
                    var category = failure is OperationCanceledException
                        ? MarketplaceAvailabilityFailure.Timeout
                        : failure is MarketplaceHttpFailure http && http.Temporary
                            ? MarketplaceAvailabilityFailure.TemporaryHttp
                            : MarketplaceAvailabilityFailure.Transport;
                    // Milliseconds come from ticks × 1000 / Frequency, capped at int.MaxValue. At
                    // a frequency of 10,000,000, 15,000,000 ticks give 1500 ms.
                    var elapsed = checked((int)Math.Min(2147483647L,
                        (System.Diagnostics.Stopwatch.GetTimestamp() - started) * 1000L /
                        System.Diagnostics.Stopwatch.Frequency));
                    if (attempt >= MarketplaceAvailabilityRetry.MaximumAttempts
                        || DateTimeOffset.UtcNow >= availabilityDeadline)
                        throw new OperationCanceledException(cancellation);
                    PostAuthentication(epoch, () =>
                    {
                        var reason = category == MarketplaceAvailabilityFailure.Timeout
                            ? "timeout"
                            : category == MarketplaceAvailabilityFailure.TemporaryHttp
                                ? "temporary HTTP failure" : "transport failure";
                        BeyondPlugin.Instance?.LoggerForWorld(
                            "Marketplace Steam availability retry: attempt=" +
                            attempt.ToString(CultureInfo.InvariantCulture) + "; category=" + reason +
                            "; elapsedMs=" + elapsed.ToString(CultureInfo.InvariantCulture) + ".");
                    });
                    // The retry delay is served in 50 ms slices so cancellation is seen quickly. A
                    // 120 ms delay waits 50, 50, then 20 ms.
                    for (var delay = MarketplaceAvailabilityRetry.Delay(attempt);
                         delay > TimeSpan.Zero; delay -= TimeSpan.FromMilliseconds(50))
                    {
                        cancellation.ThrowIfCancellationRequested();
                        await Task.Delay(delay < TimeSpan.FromMilliseconds(50)
                            ? delay : TimeSpan.FromMilliseconds(50), cancellation)
                            .ConfigureAwait(false);
                    }
                }
            }
            stage = AuthenticationStage.Challenge;
            var challenge = MarketplaceWire.Challenge(await SendAsync(HttpMethod.Post,
                    "/v2/auth/steam-ticket/challenges", "", "{}", cancellation)
                .ConfigureAwait(false));
            stage = AuthenticationStage.SteamTicket;
            var ticket = await RequestSteamTicketAsync(epoch, challenge.Audience,
                cancellation).ConfigureAwait(false);
            stage = AuthenticationStage.Verification;
            // A ticket longer than the hex limit is sent as an empty string instead of being
            // truncated.
            var hex = ticket.Length <= MarketplaceWire.SteamTicketMaximumHexLength
                ? ticket.ToUpperInvariant() : "";
            var requestJson = MarketplaceWire.WritePollRequest(
                challenge.RequestId, challenge.PollToken, hex, challenge.ChallengeNonce);
            var responseJson = await SendAsync(HttpMethod.Post, "/v2/auth/steam-ticket/poll",
                "", requestJson, cancellation).ConfigureAwait(false);
            var result = MarketplaceWire.Poll(responseJson);
            // The poll must be approved, carry a token, and name the same account the challenge
            // named.
            if (result.Status != "approved" || result.Token.Length == 0 ||
                !MarketplaceWire.MatchesAccount(challenge.Account, result.Account))
                throw new InvalidDataException("Steam sign-in did not verify the signed-in account.");
            stage = AuthenticationStage.Account;
            // Recovery-version tokens whose lifetime fits within RecoverySessionSeconds get an
            // extra account lookup, which must match this session's Steam id and the token expiry.
            if (result.AuthVersion == MarketplaceWire.RecoveryAuthVersion
                && result.ExpiresAt <= result.CreatedAt.AddSeconds(
                    MarketplaceWire.RecoverySessionSeconds))
            {
                var account = MarketplaceWire.Account(await SendAsync(HttpMethod.Get,
                    "/v1/auth/account", result.Token, null, cancellation)
                    .ConfigureAwait(false), result.CreatedAt);
                if (!MarketplaceWire.MatchesAccount(account, _steam, result.ExpiresAt))
                    throw new InvalidDataException("Steam sign-in did not verify the account running Valheim.");
            }
            // On the game thread the token is stored, the attempt is stopped (ticket released,
            // epoch advanced) and the availability event is raised. An open view then reloads the
            // last request under the current view generation.
            PostAuthentication(epoch, () =>
            {
                _token = result.Token;
                _tokenExpires = result.ExpiresAt;
                StopAuthentication();
                AuthenticationDiagnostic(
                    AuthenticationStage.Completion,
                    AuthenticationOutcome.Succeeded);
                _authNotice = L.Text("Signed in with Steam.");
                _authNoticePending = true;
                FinancialAvailabilityChanged?.Invoke();
                if (MarketplaceView.IsOpen)
                {
                    var resumed = new MarketplaceRequest(MarketplaceView.Generation,
                        _lastRequest.Tab, _lastRequest.Query, _lastRequest.Cursor,
                        _lastRequest.Limit);
                    Begin(resumed);
                }
            });
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            AuthenticationDiagnostic(
                AuthenticationStage.Completion,
                AuthenticationOutcome.Cancelled);
        }
        catch (Exception ex)
        {
            // Other failures become a notice by stage, with HTTP 429 always mapping to Busy.
            var notice = AuthenticationFailure(stage, ex);
            AuthenticationEnded(epoch, stage, notice);
        }
    }

    /// <summary>
    /// Steam calls are made on the game thread through PostAuthentication. The callback checks the
    /// thread, the lease epoch, the identity and the ticket handle, and accepts tickets of 1 to
    /// 2560 bytes. A 20-second timeout raises IOException unless cancellation came first.
    /// </summary>
    private async Task<string> RequestSteamTicketAsync(long epoch, string audience,
        CancellationToken cancellation)
    {
        var source = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Cancelling the sign-in cancels the pending ticket wait, so the final await throws
        // instead of hanging.
        using var cancellationRegistration = cancellation.Register(() => source.TrySetCanceled());
        PostAuthentication(epoch, () =>
        {
            try
            {
                // Requires an initialised, logged-on Steam client whose running app ID equals the
                // expected value.
                if (!SteamManager.Initialized || SteamUtils.GetAppID().m_AppId != 892970u
                    || !SteamUser.BLoggedOn())
                    throw new InvalidOperationException("The current Valheim Steam runtime is required.");
                // Releasing first leaves at most one outstanding ticket and one registered
                // callback.
                ReleaseSteamTicket();
                _ticketSource = source;
                _ticketCallback = Callback<GetTicketForWebApiResponse_t>.Create(value =>
                {
                    if (Thread.CurrentThread.ManagedThreadId != _thread)
                    {
                        source.TrySetException(new InvalidOperationException("Unsupported Steam callback thread."));
                        return;
                    }

                    // Callbacks for a stale attempt, a changed identity or another ticket handle
                    // are ignored and leave the source pending until the timeout.
                    if (!_authLease.Accepts(epoch, DateTimeOffset.UtcNow) || !Current() ||
                        value.m_hAuthTicket != _ticketHandle) return;
                    if (value.m_eResult != EResult.k_EResultOK || value.m_cubTicket < 1 ||
                        value.m_cubTicket > 2560 ||
                        value.m_rgubTicket == null || value.m_rgubTicket.Length < value.m_cubTicket)
                    {
                        source.TrySetException(new InvalidOperationException("Steam did not issue a supported ticket."));
                        return;
                    }

                    var bytes = new byte[value.m_cubTicket];
                    Buffer.BlockCopy(value.m_rgubTicket, 0, bytes, 0, bytes.Length);
                    // BitConverter gives dash-separated uppercase hex, so bytes 1A 2B become
                    // "1A2B". The temporary copy is cleared afterwards.
                    try { source.TrySetResult(BitConverter.ToString(bytes).Replace("-", "")); }
                    finally { Array.Clear(bytes, 0, bytes.Length); }
                });
                _ticketHandle = SteamUser.GetAuthTicketForWebApi(audience);
                if (_ticketHandle == HAuthTicket.Invalid)
                    throw new InvalidOperationException("Steam did not start the ticket request.");
            }
            catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or NotSupportedException)
            {
                ReleaseSteamTicket();
                source.TrySetException(
                    new InvalidOperationException("Steam client authentication is unavailable."));
            }
        });
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        var completed = await Task.WhenAny(source.Task, Task.Delay(Timeout.InfiniteTimeSpan, timeout.Token))
            .ConfigureAwait(false);
        // If the timeout won, cancellation is reported when it also happened; otherwise
        // IOException, which the SteamTicket stage maps to SteamTicketUnavailable.
        if (completed != source.Task)
        {
            cancellation.ThrowIfCancellationRequested();
            throw new IOException("Steam ticket request timed out.");
        }

        return await source.Task.ConfigureAwait(false);
    }

    /// <summary>
    /// Posted under the attempt's epoch, so a failure from an attempt that was already stopped
    /// changes nothing.
    /// </summary>
    private void AuthenticationEnded(long epoch, AuthenticationStage stage, AuthenticationNotice notice)
    {
        PostAuthentication(epoch, () =>
        {
            StopAuthentication();
            AuthenticationDiagnostic(stage, AuthenticationOutcome.Failed);
            _authNotice = AuthenticationNoticeText(notice);
            _authNoticePending = true;
        });
    }

    /// <summary>
    /// HTTP 429 means Busy at any stage. Availability and challenge failures, including a rejected
    /// ticket version, fall to ServiceUnreachable.
    /// </summary>
    private static AuthenticationNotice AuthenticationFailure(
        AuthenticationStage stage, Exception error) =>
        error is MarketplaceHttpFailure { Status: 429 } ? AuthenticationNotice.Busy
        : stage switch
        {
            AuthenticationStage.SteamTicket => AuthenticationNotice.SteamTicketUnavailable,
            AuthenticationStage.Verification => AuthenticationNotice.VerificationFailed,
            AuthenticationStage.Account => AuthenticationNotice.AccountUnavailable,
            _ => AuthenticationNotice.ServiceUnreachable
        };

    private static string AuthenticationNoticeText(AuthenticationNotice notice) => notice switch
    {
        AuthenticationNotice.ServiceUnavailable => L.Text("Steam sign-in is temporarily unavailable. Try again shortly."),
        AuthenticationNotice.Declined => L.Text("Steam sign-in was declined. Try again."),
        AuthenticationNotice.VerificationFailed => L.Text("Steam could not verify sign-in. Try again shortly."),
        AuthenticationNotice.AccountMismatch => L.Text("Steam sign-in did not match the account running Valheim. Try again."),
        AuthenticationNotice.Busy => L.Text("Steam sign-in is busy. Try again shortly."),
        AuthenticationNotice.SteamTicketUnavailable => L.Text("Steam could not issue a login ticket. Check Steam and try again."),
        AuthenticationNotice.AccountUnavailable => L.Text("The Steam account could not be verified. Try again."),
        _ => L.Text("The Steam sign-in service could not be reached. Try again shortly.")
    };

    /// <summary>
    /// Notice kinds that AuthenticationNoticeText turns into player-facing text.
    /// </summary>
    private enum AuthenticationNotice
    {
        ServiceUnavailable,
        Declined,
        VerificationFailed,
        AccountMismatch,
        Busy,
        SteamTicketUnavailable,
        AccountUnavailable,
        ServiceUnreachable
    }

    /// <summary>
    /// Writes one log line per stage and outcome, with fixed text and no token or ticket data.
    /// </summary>
    private static void AuthenticationDiagnostic(
        AuthenticationStage stage, AuthenticationOutcome outcome)
    {
        var stageText = stage switch
        {
            AuthenticationStage.Availability => "availability",
            AuthenticationStage.Challenge => "challenge",
            AuthenticationStage.SteamTicket => "Steam callback",
            AuthenticationStage.Verification => "server verification",
            AuthenticationStage.Account => "account confirmation",
            _ => "completion"
        };
        var outcomeText = outcome switch
        {
            AuthenticationOutcome.Started => "started",
            AuthenticationOutcome.Succeeded => "succeeded",
            AuthenticationOutcome.Expired => "expired",
            AuthenticationOutcome.Cancelled => "cancelled",
            _ => "failed"
        };

        BeyondPlugin.Instance?.LoggerForWorld(
            $"Marketplace Steam authentication: {stageText} {outcomeText}.");
    }

    /// <summary>
    /// Drops actions from other epochs and after disposal, and caps the queue at 8 with excess
    /// actions discarded.
    /// </summary>
    private void PostAuthentication(long epoch, Action action)
    {
        if (_disposed || epoch != Interlocked.Read(ref _authenticationEpoch)) return;
        if (Interlocked.Increment(ref _authQueued) > 8)
        {
            Interlocked.Decrement(ref _authQueued);
            return;
        }

        _authCompletions.Enqueue(new AuthenticationCompletion(epoch, action));
    }

    /// <summary>
    /// Expires an overrunning lease first, then runs up to 8 queued actions. Each is re-checked
    /// with Accepts, and a throwing action stops the attempt with a generic notice.
    /// </summary>
    private void TickAuthentication()
    {
        MainThread();
        if (_authLease.Active && !_authLease.Accepts(_authLease.Epoch, DateTimeOffset.UtcNow))
        {
            StopAuthentication();
            AuthenticationDiagnostic(AuthenticationStage.Completion, AuthenticationOutcome.Expired);
            _authNotice = L.Text("Steam sign-in expired. Try again.");
            _authNoticePending = true;
        }

        for (var count = 0; count < 8 && _authCompletions.TryDequeue(out var completion); count++)
        {
            Interlocked.Decrement(ref _authQueued);
            if (!_authLease.Accepts(completion.Epoch, DateTimeOffset.UtcNow)) continue;
            try { completion.Action(); }
            catch
            {
                StopAuthentication();
                AuthenticationDiagnostic(
                    AuthenticationStage.Completion,
                    AuthenticationOutcome.Failed);
                _authNotice = L.Text("Steam sign-in is unavailable. Try again.");
                _authNoticePending = true;
            }
        }
    }

    /// <summary>
    /// A notice is shown while sign-in runs, when newly set, or on the first tick after the view
    /// opens, because _authViewWasOpen is still false then. Reopening the view therefore shows the
    /// last notice again.
    /// </summary>
    private void PublishAuthenticationState()
    {
        if (MarketplaceView.IsOpen)
        {
            MarketplaceView.SetAuthenticationBusy(_authLease.Active);
            if (_authNotice.Length > 0 &&
                (_authLease.Active || _authNoticePending || !_authViewWasOpen))
            {
                MarketplaceView.SetStatus(MarketplaceView.Generation, _authNotice);
                _authNoticePending = false;
            }
        }

        _authViewWasOpen = MarketplaceView.IsOpen;
    }

    /// <summary>
    /// Besides stopping a running attempt, this blocks recovery sign-in until a user-started
    /// sign-in.
    /// </summary>
    internal void CancelAuthentication()
    {
        MainThread();
        _recoveryAuthenticationCancelled = true;
        var wasActive = _authLease.Active;
        StopAuthentication();
        if (wasActive)
            AuthenticationDiagnostic(
                AuthenticationStage.Completion,
                AuthenticationOutcome.Cancelled);
        _authNotice = L.Text("Steam sign-in cancelled.");
        _authNoticePending = true;
    }

    /// <summary>
    /// Syncing the epoch with the cancelled lease makes later PostAuthentication calls from the old
    /// attempt drop. Queued actions are discarded with the counter kept in step.
    /// </summary>
    private void StopAuthentication()
    {
        _authLease.Cancel();
        Interlocked.Exchange(ref _authenticationEpoch, _authLease.Epoch);
        var cancellation = _authentication;
        _authentication = null;
        if (cancellation != null)
        {
            cancellation.Cancel();
            cancellation.Dispose();
        }

        ReleaseSteamTicket();
        while (_authCompletions.TryDequeue(out _)) Interlocked.Decrement(ref _authQueued);
        MarketplaceView.SetAuthenticationBusy(false);
    }

    /// <summary>
    /// Cancels any waiting ticket source, disposes the Steam callback and cancels the ticket with
    /// Steam while it is still initialised.
    /// </summary>
    private void ReleaseSteamTicket()
    {
        var source = _ticketSource;
        _ticketSource = null;
        source?.TrySetCanceled();
        var callback = _ticketCallback;
        _ticketCallback = null;
        callback?.Dispose();
        var ticket = _ticketHandle;
        _ticketHandle = HAuthTicket.Invalid;
        if (ticket != HAuthTicket.Invalid && SteamManager.Initialized)
            SteamUser.CancelAuthTicket(ticket);
    }

    /// <summary>
    /// True while sign-in runs or a recovery capability probe is outstanding.
    /// </summary>
    internal bool RecoveryBusy => _authLease.Active || _recoveryCapabilitiesPending;

    internal bool LegacyRecoveryAvailable => RecoveryReady &&
        MarketplaceLedgerCodec.Id(_storeGeneration);

    /// <summary>
    /// Without a sign-in it starts recovery sign-in. Otherwise it probes the account and
    /// capabilities in the background, but never while the view is open, since page loads already
    /// refresh that state, and not before _recoveryCapabilitiesAfter.
    /// </summary>
    internal void RecoverPending()
    {
        MainThread();
        if (_disposed || !Current()) return;
        if (!SignedIn) { StartRecoveryAuthentication(); return; }
        if (MarketplaceView.IsOpen || _recoveryCapabilitiesPending ||
            DateTimeOffset.UtcNow < _recoveryCapabilitiesAfter) return;
        _recoveryCapabilitiesPending = true;
        var token = _token;
        var expires = _tokenExpires;
        var lifetime = _financialLifetime.Token;
        _ = Task.Run(async () =>
        {
            Action reply;
            try
            {
                // Confirms the token still belongs to this Steam account and expiry before its
                // capability data is applied.
                var account = MarketplaceWire.Account(
                    await SendAsync(HttpMethod.Get, "/v1/auth/account", token,
                        null, lifetime).ConfigureAwait(false), DateTimeOffset.UtcNow);
                if (!MarketplaceWire.MatchesAccount(account, _steam, expires))
                    throw new InvalidOperationException(
                        "Marketplace recovery account changed.");
                var bytes = await SendAsync(HttpMethod.Get, "/v1/capabilities", "",
                    null, lifetime).ConfigureAwait(false);
                var capabilities = MarketplaceWire.Capabilities(bytes);
                var accountCapabilities = await ReadAccountCapabilitiesAsync(token, lifetime)
                    .ConfigureAwait(false);
                reply = () =>
                {
                    // The result is discarded if the token changed, the player signed out or the
                    // view opened. Resetting the throttle lets the next call probe again.
                    if (token != _token || !SignedIn || MarketplaceView.IsOpen)
                    {
                        _recoveryCapabilitiesAfter = default;
                        return;
                    }
                    ObserveFinancialCapabilities(capabilities);
                    ObserveAccountCapabilities(accountCapabilities);
                    _recoveryCapabilitiesAfter = DateTimeOffset.UtcNow.AddMinutes(5);
                };
            }
            catch (Exception ex)
            {
                // A 401 clears the token only if it is still the one that was used, so a newer
                // sign-in is kept.
                var expired = ex is MarketplaceHttpFailure failure && failure.Status == 401;
                reply = () =>
                {
                    if (expired && token == _token)
                    {
                        _token = "";
                        _tokenExpires = default;
                    }
                    _recoveryCapabilitiesAfter = DateTimeOffset.UtcNow.AddSeconds(30);
                };
            }
            // After disposal the reply is dropped and the pending flag stays set, which keeps
            // RecoveryBusy true for the dead session.
            if (!_disposed && !lifetime.IsCancellationRequested)
                _recoveryCapabilities.Enqueue(reply);
        });
    }

    /// <summary>
    /// Applies at most one reply per call and clears the pending flag before running it.
    /// </summary>
    internal void TickRecoveryNegotiation()
    {
        MainThread();
        if (_disposed || !Current()) return;
        if (_recoveryCapabilities.TryDequeue(out var reply))
        {
            _recoveryCapabilitiesPending = false;
            reply();
        }
    }

    /// <summary>
    /// Signed in means a non-empty, unexpired token for the current identity on a live session.
    /// </summary>
    internal bool SignedIn
    {
        get
        {
            MainThread();
            return !_disposed && Current() &&
                _token.Length != 0 && _tokenExpires > DateTimeOffset.UtcNow;
        }
    }
    /// <summary>
    /// Per-character recovery needs the native bridge gate; account recovery uses a separate gate.
    /// </summary>
    internal bool RecoveryReady
    {
        get
        {
            MainThread();
            return SignedIn && MarketplaceNativeBridgeReleaseGate.Ready;
        }
    }
    /// <summary>
    /// Per-character trading readiness uses the v1 financial flag instead of the account flags.
    /// </summary>
    internal bool FinancialReady
    {
        get
        {
            MainThread();
            return RecoveryReady && _serverFinancialReady &&
                MarketplaceItems.Available && MarketplaceItems.TransferContextReady &&
                MarketplaceInventoryDelivery.Ready;
        }
    }
    bool IMarketplaceTradingTransport.Current => SignedIn;
    bool IMarketplaceTradingTransport.FinancialReady => FinancialReady;
    bool IMarketplaceTradingTransport.RecoveryReady => RecoveryReady;
    /// <summary>
    /// Throws unless signed in with a store generation the ledger codec accepts. Unlike the account
    /// scope, it carries no loaded-account epoch.
    /// </summary>
    MarketplaceLedgerScope IMarketplaceTradingTransport.Scope
    {
        get
        {
            MainThread();
            if (!SignedIn || !MarketplaceLedgerCodec.Id(_storeGeneration))
                throw new InvalidOperationException("Marketplace identity is unavailable.");
            return new MarketplaceLedgerScope(_origin, _storeGeneration, _steam.ToString(
                    CultureInfo.InvariantCulture), _character,
                ServerCharacterOperations.LocalAuthority(_owner)
                    ? "" : ServerCharacterOperations.RecoveryKey(_character));
        }
    }
    /// <summary>
    /// The event fires only when the generation or the combined transfers-and-catalogue flag
    /// changed.
    /// </summary>
    private void ObserveFinancialCapabilities(MarketplaceWire.CapabilityState capabilities)
    {
        MainThread();
        var changed = _storeGeneration != capabilities.StoreGeneration ||
            _serverFinancialReady != (capabilities.NativeTransfersEnabled && capabilities.CatalogueReady);
        _storeGeneration = capabilities.StoreGeneration;
        _serverFinancialReady = capabilities.NativeTransfersEnabled && capabilities.CatalogueReady;
        if (changed) FinancialAvailabilityChanged?.Invoke();
    }
    void IMarketplaceTradingTransport.GetOwnedState(Action<MarketplaceOwnedState> success,
        Action failure) => FinancialRequest(HttpMethod.Get, CharacterRoute + "/sync", null, 65536,
            MarketplaceTradingWire.ReadState, success, failure);
    void IMarketplaceTradingTransport.GetListing(string listingId,
        Action<MarketplaceTradeListing> success, Action failure)
    {
        MarketplaceWire.GuidId(listingId);
        FinancialRequest(HttpMethod.Get, CharacterRoute + "/listings/" + listingId, null,
            81920, MarketplaceTradingWire.ReadListing, success, failure);
    }
    void IMarketplaceTradingTransport.GetClaim(string claimId, Action<MarketplaceTradeClaim> success,
        Action failure)
    {
        MarketplaceWire.GuidId(claimId);
        FinancialRequest(HttpMethod.Get, CharacterRoute + "/claims/" + claimId, null, 81920,
            MarketplaceTradingWire.ReadClaim, success, failure);
    }
    /// <summary>
    /// Only commands go through as financial: they need recovery readiness, and their 409 replies
    /// are parsed as results rather than failures.
    /// </summary>
    void IMarketplaceTradingTransport.SendCommand(MarketplaceTradeCommand command,
        Action<MarketplaceCommandReply> success, Action failure)
    {
        var body = MarketplaceTradingWire.WriteCommand(command);
        FinancialRequest(HttpMethod.Post, CharacterRoute + "/commands", body, 65536,
            MarketplaceTradingWire.ReadResult, result => success(new MarketplaceCommandReply(command, result)), failure, true);
    }
    private string CharacterRoute => "/v1/characters/" + _character.ToString(CultureInfo.InvariantCulture);
    /// <summary>
    /// Mirrors AccountRequest over SendAsync. The financial flag also enables 409 passthrough,
    /// every exception becomes a plain failure, and nothing here invalidates the token.
    /// </summary>
    private void FinancialRequest<T>(HttpMethod method, string path, string json, int maximum,
        Func<byte[], T> parse, Action<T> success, Action failure, bool financial = false)
    {
        MainThread();
        if (success == null || failure == null) throw new ArgumentNullException(nameof(success));
        if (!SignedIn || financial && !RecoveryReady ||
            Interlocked.CompareExchange(ref _financialPending, 1, 0) != 0)
        {
            failure();
            return;
        }
        var token = _token;
        var lifetime = _financialLifetime.Token;
        _ = Task.Run(async () =>
        {
            Action reply;
            try
            {
                var parser = parse;
                var bytes = await SendAsync(method, path, token, json, lifetime,
                    maximum, financial).ConfigureAwait(false);
                var result = parser(bytes);
                reply = () => success(result);
            }
            catch (Exception)
            {
                reply = failure;
            }
            if (!_disposed && !lifetime.IsCancellationRequested)
            {
                if (Interlocked.Increment(ref _financialQueued) > 8)
                {
                    Interlocked.Decrement(ref _financialQueued);
                    Interlocked.Exchange(ref _financialPending, 0);
                }
                else _financialReplies.Enqueue(reply);
            }
        });
    }
    /// <summary>
    /// Each dequeued reply clears the pending flag before it runs, so a reply may start the next
    /// request. A throwing reply turns off per-character financial readiness and logs a warning.
    /// </summary>
    private void TickFinancialTransport()
    {
        MainThread();
        for (var count = 0; count < 8 && _financialReplies.TryDequeue(out var reply); count++)
        {
            Interlocked.Decrement(ref _financialQueued);
            Interlocked.Exchange(ref _financialPending, 0);
            // When the session is disposed or the identity changed, draining stops and the
            // remaining replies stay queued.
            if (_disposed || !Current()) return;
            try { reply(); }
            catch (Exception)
            {
                _serverFinancialReady = false;
                BeyondPlugin.Instance?.WarnForWorld(
                    "Marketplace callback stopped; current property and pending recovery evidence are retained.");
            }
        }
    }
    /// <summary>
    /// Cancelling the lifetime keeps in-flight tasks from queuing replies, and detaching the event
    /// stops readiness notifications after disposal.
    /// </summary>
    private void DisposeFinancialTransport()
    {
        _financialLifetime.Cancel();
        _financialLifetime.Dispose();
        while (_financialReplies.TryDequeue(out _)) Interlocked.Decrement(ref _financialQueued);
        FinancialAvailabilityChanged = null;
    }
    /// <summary>
    /// Ordered sign-in stages; AuthenticateAsync advances the current stage through them for
    /// failure reporting.
    /// </summary>
    private enum AuthenticationStage
    {
        Availability,
        Challenge,
        SteamTicket,
        Verification,
        Account,
        Completion
    }

    private enum AuthenticationOutcome
    {
        Started,
        Succeeded,
        Failed,
        Expired,
        Cancelled
    }

    /// <summary>
    /// Pairs a queued authentication action with the epoch it was posted under.
    /// </summary>
    private sealed class AuthenticationCompletion
    {
        internal readonly long Epoch;
        internal readonly Action Action;
        internal AuthenticationCompletion(long epoch, Action action)
        {
            Epoch = epoch;
            Action = action;
        }
    }

    /// <summary>
    /// The first matching case wins: bundled load in progress, capture progress, capture saving,
    /// capture failed, capture saved, bundled catalogue loaded but server not ready, then whether
    /// an approved digest exists.
    /// </summary>
    private string CatalogueNotReadyStatus() => _bundledCatalogueLoad != null
        ? L.Text("Steam connected. Loading approved item definitions…")
        : _catalogueCapture != null
        ? L.Format("Steam connected. Checking item definitions: {0}/{1}.",
            _catalogueCapture.CompletedRows, _catalogueCapture.TotalRows)
        : _catalogueWrite != null
        ? L.Text("Steam connected. Saving the item check…")
        : _captureFailed
        ? L.Text("Steam connected. Item check failed; details are in the game log.")
        : _captureRecorded
        ? L.Text("Steam connected. Item check saved; trading needs an approved catalogue update.")
        : _bundledCatalogueReady
        ? L.Text("Steam connected. The server's item catalogue is not ready.")
        : MarketplaceReviewedCatalogueSource.CurrentApprovedDigest == null
            ? L.Text("Steam connected. Trading needs an approved catalogue update.")
            : L.Text("Steam connected. This build cannot load its approved item catalogue.");

    /// <summary>
    /// Shown only to signed-in players in the open view while the server catalogue is not ready.
    /// </summary>
    private void PublishCatalogueStatus()
    {
        if (MarketplaceView.IsOpen && SignedIn && !_accountCatalogueReady)
            MarketplaceView.SetStatus(MarketplaceView.Generation, CatalogueNotReadyStatus());
    }

    /// <summary>
    /// Once the object database and scene exist, loads the bundled approved catalogue unless items
    /// are already available. A review-only capture may run once per process in test saves,
    /// stepping each tick and writing in the background. Any exception discards capture state and
    /// marks it failed.
    /// </summary>
    private void TickCatalogueCapture()
    {
        MainThread();
        try
        {
            if (!_bundledCatalogueAttempted && ObjectDB.instance != null &&
                ZNetScene.instance != null)
            {
                _bundledCatalogueAttempted = true;
                _bundledCatalogueReady = MarketplaceItems.Available;
                if (!_bundledCatalogueReady)
                    _bundledCatalogueLoad = MarketplaceItems.BeginBundledApproved();
            }
            if (_bundledCatalogueLoad?.IsCompleted == true)
            {
                _bundledCatalogueReady = _bundledCatalogueLoad.TryPublish();
                _bundledCatalogueLoad.Dispose();
                _bundledCatalogueLoad = null;
                // A page load that lacked catalogue data is rerun once the bundled catalogue
                // publishes, if that request's generation is still shown.
                if (_bundledCatalogueReady && _pageReadNeedsCatalogue &&
                    MarketplaceView.IsOpen && _lastRequest.Generation == MarketplaceView.Generation)
                    Begin(_lastRequest);
                if (!_bundledCatalogueReady &&
                    (MarketplaceReviewedCatalogueSource.ApprovedDigest != null ||
                     MarketplaceReviewedCatalogueSource.CurrentApprovedDigest != null))
                    BeyondPlugin.Instance?.WarnForWorld(
                        "The approved marketplace catalogue could not be loaded for this native session; new item trading remains unavailable.");
            }
            if (!_captureAttempted && !_bundledCatalogueReady && _bundledCatalogueLoad == null && TestSaveDirectory.Active &&
                MarketplaceView.IsOpen && ObjectDB.instance != null && ZNetScene.instance != null)
            {
                _captureAttempted = true;
                _captureProgressRows = 0;
                _catalogueCapture = MarketplaceItems.BeginCaptureCandidate();
                BeyondPlugin.Instance?.LoggerForWorld(
                    "Marketplace review-only catalogue capture started in copied Local saves; no item or coin transfer is enabled.");
                PublishCatalogueStatus();
            }
            if (_catalogueCapture != null)
            {
                var complete = _catalogueCapture.Step();
                var completed = _catalogueCapture.CompletedRows;
                // Progress is logged every 512 completed rows. From a mark of 0, reaching 530 rows
                // logs and moves the mark to 530; the next log comes at 1042 or later.
                if (completed - _captureProgressRows >= 512)
                {
                    _captureProgressRows = completed;
                    BeyondPlugin.Instance?.LoggerForWorld(
                        "Marketplace review capture progress: rows=" +
                        completed.ToString(CultureInfo.InvariantCulture) + "/" +
                        _catalogueCapture.TotalRows.ToString(CultureInfo.InvariantCulture) + ".");
                    PublishCatalogueStatus();
                }
                if (complete)
                {
                    var root = BeyondDataPaths.Root;
                    var capture = _catalogueCapture.CompleteAsync();
                    _catalogueCapture.Dispose();
                    _catalogueCapture = null;
                    _catalogueWrite = WriteCaptureAsync(root, capture);
                    PublishCatalogueStatus();
                }
            }
            if (_catalogueWrite?.IsCompleted == true)
            {
                // The write task has completed, and WriteCaptureAsync turns its exceptions into
                // outcomes, so GetResult does not block or throw here.
                var outcome = _catalogueWrite.GetAwaiter().GetResult();
                _catalogueWrite = null;
                _captureRecorded = outcome.Success;
                _captureFailed = !outcome.Success;
                if (outcome.Success)
                    BeyondPlugin.Instance?.LoggerForWorld(outcome.Message);
                else
                    BeyondPlugin.Instance?.WarnForWorld(outcome.Message);
                PublishCatalogueStatus();
            }
        }
        catch (Exception ex)
        {
            DisposeCatalogueCapture();
            _captureFailed = true;
            BeyondPlugin.Instance?.WarnForWorld(
                "Marketplace review capture stopped; existing evidence is retained: " +
                ex.GetBaseException().Message);
            PublishCatalogueStatus();
        }
    }

    /// <summary>
    /// Awaits the capture and writes its files off the game thread. Exceptions become a failed
    /// outcome with the base message.
    /// </summary>
    private static Task<CaptureOutcome> WriteCaptureAsync(
        string root, Task<MarketplaceItemsCapture> capture) => Task.Run(async () =>
    {
        try
        {
            var evidence = await capture.ConfigureAwait(false);
            var paths = MarketplaceCatalogueCaptureFiles.Write(root, evidence.Sha256,
                evidence.Json, evidence.EnvironmentJson, evidence.CurrentCapture);
            return new CaptureOutcome(true,
                "Marketplace review catalogue recorded outside the shared profile: " +
                paths.Catalogue + "; SHA-256=" + evidence.Sha256 +
                ". Review only; no catalogue approval or transfers enabled.");
        }
        catch (Exception ex)
        {
            return new CaptureOutcome(false,
                "Marketplace review capture could not be recorded; existing evidence is retained: " +
                ex.GetBaseException().Message);
        }
    });

    /// <summary>
    /// The write task reference is dropped without waiting, so a running write finishes on its own.
    /// </summary>
    private void DisposeCatalogueCapture()
    {
        _bundledCatalogueLoad?.Dispose();
        _bundledCatalogueLoad = null;
        _catalogueCapture?.Dispose();
        _catalogueCapture = null;
        _catalogueWrite = null;
    }

    /// <summary>
    /// Result of a capture write: success flag and the log message for the game thread.
    /// </summary>
    private sealed class CaptureOutcome
    {
        internal CaptureOutcome(bool success, string message)
        {
            Success = success;
            Message = message;
        }

        internal bool Success { get; }
        internal string Message { get; }
    }

    /// <summary>
    /// Page-load action tagged with the epoch and view generation it belongs to; Tick skips it when
    /// either no longer matches.
    /// </summary>
    private sealed class Completion
    {
        internal readonly long Epoch;
        internal readonly long Generation;
        internal readonly Action Action;
        internal Completion(long epoch, long generation, Action action)
        {
            Epoch = epoch;
            Generation = generation;
            Action = action;
        }
    }
    /// <summary>
    /// Ties a generated id to one ItemData reference and the shared data, prefab and cell it had
    /// when built. The fingerprint pump and sell scan update the mutable fields.
    /// </summary>
    private sealed class LocalBackpackBinding
    {
        internal readonly string Id;
        internal readonly string Catalogue;
        internal readonly ItemDrop.ItemData Source;
        internal readonly object Shared;
        internal readonly object Prefab;
        internal readonly int X;
        internal readonly int Y;
        internal readonly MarketplaceItemsLocalPreview.Summary Preview;
        internal readonly MarketplaceBackpackFingerprint.Snapshot Stamp;
        internal string Fingerprint;
        internal bool FingerprintPending;
        internal readonly bool ReviewAvailable;
        internal readonly int Language;
        internal bool CanCheck;
        internal string BlockedReason;
        internal bool Eligible;
        internal bool Dimmed;
        internal int Minimum;
        internal int RequiredRift;
        /// <summary>
        /// Callers pass the negated checkable flag as final, so CanCheck is true only for items
        /// that are neither blocked nor waiting for review. A fingerprint is pending whenever a
        /// stamp exists.
        /// </summary>
        internal LocalBackpackBinding(string id, ItemDrop.ItemData source,
            MarketplaceItemsLocalPreview.Summary preview, MarketplaceBackpackFingerprint.Snapshot stamp,
            string catalogue, string reason, bool final, bool dimmed, bool reviewAvailable, int language)
        {
            Id = id;
            Source = source;
            Shared = source.m_shared;
            Prefab = source.m_dropPrefab;
            X = source.m_gridPos.x;
            Y = source.m_gridPos.y;
            Preview = preview;
            Stamp = stamp;
            FingerprintPending = stamp != null;
            Catalogue = catalogue;
            BlockedReason = reason;
            CanCheck = !final;
            Dimmed = dimmed;
            ReviewAvailable = reviewAvailable;
            Language = language;
        }

        /// <summary>
        /// Backpack cards carry no price; eligible items offer Sell, all others View.
        /// </summary>
        internal MarketplaceCard Card() => new(
            Id, Preview.Name, Preview.Description, 0L,
            Eligible ? MarketplaceCardAction.Sell : MarketplaceCardAction.View,
            Preview.Rarity, Preview.ItemType, Preview.Quality, Preview.Level, Preview.Stack);
    }

    /// <summary>
    /// Cursor over the checkable bindings of one generation; SlowReported limits the slow-check
    /// warning to once per scan.
    /// </summary>
    private sealed class SellScan
    {
        internal readonly long Generation;
        internal readonly LocalBackpackBinding[] Items;
        internal int Index;
        internal bool SlowReported;
        internal SellScan(long generation, LocalBackpackBinding[] items)
        {
            Generation = generation;
            Items = items;
        }
    }

    /// <summary>
    /// Validates the id and resets the cache when the generation changes. Backpack items must still
    /// match their bindings, and an item whose fingerprint changed rebuilds the Sell view. Cached
    /// details are reused; otherwise the id is recorded and processed under the rate limit.
    /// </summary>
    internal void Inspect(long generation, MarketplaceTab tab, string id)
    {
        MainThread();
        if (!MarketplaceView.IsOpen || generation != MarketplaceView.Generation ||
            (tab != MarketplaceTab.Sell && !SignedIn)) return;
        MarketplaceWire.GuidId(id);
        if (_detailsGeneration != generation)
        {
            CancelInspection();
            _details.Clear();
            _detailsGeneration = generation;
        }
        if (tab == MarketplaceTab.Sell)
        {
            if (!TryLocalBackpack(id, out var binding, false)) return;
            if (binding.Fingerprint != null &&
                MarketplaceItemsLocalPreview.Fingerprint(binding.Source) != binding.Fingerprint)
            {
                ShowSell(_lastRequest);
                return;
            }
            if (binding.Fingerprint != null && _details.TryGetValue(id, out var cachedBackpack))
            {
                MarketplaceView.SetBackpackDetails(
                    generation, _backpackSnapshot.Revision, id, cachedBackpack.Text, cachedBackpack.Damage);
                return;
            }
        }
        else if (_details.TryGetValue(id, out var cached))
        {
            MarketplaceView.SetDetails(generation, id, cached.Text, cached.Damage);
            return;
        }
        _wantedInspection = id;
        _inspectionTab = tab;
        ProcessInspection();
    }

    /// <summary>
    /// The latest wanted id wins and requests are spaced 250 ms apart. Backpack items are described
    /// locally, page previews are used when present, and anything else is fetched from the claim or
    /// listing route on a background task.
    /// </summary>
    private void ProcessInspection()
    {
        MainThread();
        if (_wantedInspection.Length == 0 || DateTime.UtcNow < _nextInspection || !MarketplaceView.IsOpen ||
            _detailsGeneration != MarketplaceView.Generation ||
            (_inspectionTab != MarketplaceTab.Sell && !SignedIn)) return;
        var id = _wantedInspection;
        _wantedInspection = "";
        var tab = _inspectionTab;
        var generation = _detailsGeneration;
        _inspection?.Cancel();
        _inspection?.Dispose();
        _inspection = new CancellationTokenSource();
        _nextInspection = DateTime.UtcNow.AddMilliseconds(250);
        if (tab == MarketplaceTab.Sell)
        {
            if (TryLocalBackpack(id, out var binding, false))
            {
                if (binding.Fingerprint != null &&
                    MarketplaceItemsLocalPreview.Fingerprint(binding.Source) != binding.Fingerprint)
                {
                    ShowSell(_lastRequest);
                    return;
                }
                var details = MarketplaceItemsLocalPreview.Describe(
                    _owner, binding.Source, out var damage);
                // Backpack details are cached only for fingerprinted items, up to 512 entries,
                // while existing entries can always be replaced.
                if (binding.Fingerprint != null && (_details.Count < 512 || _details.ContainsKey(id)))
                    _details[id] = (details, damage);
                MarketplaceView.SetBackpackDetails(generation, _backpackSnapshot.Revision, id, details, damage);
            }
            return;
        }

        if (_pagePreviews.TryGetValue(id, out var preview))
        {
            try
            {
                // A null preview stands for a coins-only row, so fixed proceeds text is shown.
                if (preview == null)
                {
                    ShowDetails(generation, id, L.Text("Coins earned from a completed sale."));
                }
                else if (MarketplaceItems.TryValidate(preview, out _))
                {
                    var details = MarketplaceItemDetails.Describe(preview, out var damage);
                    ShowDetails(generation, id, details, damage);
                }
                else
                {
                    MarketplaceView.SetStatus(generation,
                        L.Text("This item's details are unavailable for your modpack."));
                }
            }
            catch
            {
                MarketplaceView.SetStatus(generation,
                    L.Text("This item's details are unavailable for your modpack."));
            }
            return;
        }

        var epoch = Interlocked.Read(ref _epoch);
        var token = _token;
        var cancellation = _inspection.Token;
        // Account mode is captured once, so the route and the parser below always agree.
        var accountView = AccountAvailable;
        // The request exists so Post can tag the result with this generation; a zero limit is
        // replaced by 20.
        var request = new MarketplaceRequest(generation, tab, _lastRequest.Query ?? MarketplaceQuery.All, "",
            _lastRequest.Limit == 0 ? 20 : _lastRequest.Limit);
        _ = Task.Run(async () =>
        {
            try
            {
                var bytes = accountView && tab == MarketplaceTab.Deliveries
                    ? await SendAsync(HttpMethod.Get, "/v2/account/claims/" + id, token,
                        null, cancellation, 81920).ConfigureAwait(false)
                    : tab == MarketplaceTab.Deliveries
                    ? await SendAsync(HttpMethod.Get, CharacterRoute + "/claims/" + id, token,
                        null, cancellation, 81920).ConfigureAwait(false)
                    : await SendAsync(HttpMethod.Get, accountView
                        ? "/v2/account/listings/" + id : CharacterRoute + "/listings/" + id,
                        token, null, cancellation, 81920).ConfigureAwait(false);
                var coins = false;
                string itemJson;
                if (tab == MarketplaceTab.Deliveries && accountView)
                {
                    var claim = MarketplaceAccountWire.ReadClaim(bytes);
                    // A reply whose id differs from the requested one is treated as an error and
                    // shows the retry message.
                    if (claim.Summary.Id != id) throw new InvalidOperationException();
                    itemJson = claim.ItemJson;
                    coins = claim.Summary.Kind == MarketplaceTradeClaimKind.SellerCoins;
                }
                else if (tab == MarketplaceTab.Deliveries)
                {
                    var claim = MarketplaceTradingWire.ReadClaim(bytes);
                    if (claim.Id != id) throw new InvalidOperationException();
                    itemJson = claim.ItemJson;
                    coins = claim.Kind == MarketplaceTradeClaimKind.SellerCoins;
                }
                else
                {
                    var listing = MarketplaceTradingWire.ReadListing(bytes);
                    if (listing.Id != id) throw new InvalidOperationException();
                    itemJson = listing.ItemJson;
                }
                var item = itemJson == null ? null : MarketplaceItemsCodec.Read(itemJson);
                Post(request, epoch, () =>
                {
                    // A newer inspection cancels this token, so a late result does not replace its
                    // details.
                    if (cancellation.IsCancellationRequested) return;
                    if (coins && item == null)
                    {
                        ShowDetails(generation, id, L.Text("Coins earned from a completed sale."));
                        return;
                    }
                    if (item != null && MarketplaceItems.TryValidate(item, out _))
                    {
                        var details = MarketplaceItemDetails.Describe(item, out var damage);
                        ShowDetails(generation, id, details, damage);
                    }
                    else
                    {
                        MarketplaceView.SetStatus(generation, L.Text("This item's details are unavailable for your modpack."));
                    }
                });
            }
            catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { }
            catch (Exception)
            {
                Post(request, epoch, () => MarketplaceView.SetStatus(generation,
                    L.Text("Item details could not load. Select the item again to retry.")));
            }
        });
    }

    /// <summary>
    /// Details apply only to the current, open generation. Fetched details are cached up to 20
    /// entries, and existing entries can still be replaced.
    /// </summary>
    private void ShowDetails(long generation, string id, string details,
        MarketplaceDamageProjection.Result damage = null)
    {
        MainThread();
        if (generation != _detailsGeneration || generation != MarketplaceView.Generation || !MarketplaceView.IsOpen) return;
        if (_details.Count < 20 || _details.ContainsKey(id)) _details[id] = (details, damage);
        MarketplaceView.SetDetails(generation, id, details, damage);
    }

    private void CancelInspection()
    {
        _wantedInspection = "";
        var cancellation = _inspection;
        _inspection = null;
        if (cancellation != null)
        {
            cancellation.Cancel();
            cancellation.Dispose();
        }
    }

    /// <summary>
    /// The view calls Refresh with its first-page request.
    /// </summary>
    internal void RefreshCurrent()
    {
        MainThread();
        if (MarketplaceView.IsOpen) MarketplaceView.RefreshFirstPage(Refresh);
    }
    /// <summary>
    /// Requires an exact fingerprint match and an eligible binding. The export and minimum price
    /// are then recomputed, and a minimum that differs from the scanned one refuses the sale so the
    /// player re-selects it.
    /// </summary>
    internal bool TrySelectedSale(string id, out ItemDrop.ItemData item, out string reason)
    {
        MainThread();
        item = null;
        reason = L.Text("This item changed. Select it again before listing it.");
        if (!TryLocalBackpack(id, out var binding, true)) return false;
        if (!binding.Eligible)
        {
            if (binding.BlockedReason.Length > 0) reason = binding.BlockedReason;
            return false;
        }
        if (!MarketplaceItems.TryExport(binding.Source, out var exported, out var exportReason) ||
            exported == null || !MarketplaceItems.TryMinimumPrice(
                exported, out var minimum, out _, out exportReason))
        {
            var plain = MarketplaceItemsLocalPreview.Plain(
                L.Resolve(exportReason), 240, false);
            if (plain.Length > 0) reason = plain;
            return false;
        }
        if (minimum != binding.Minimum)
        {
            reason = L.Text("This item's minimum price changed. Select it again before listing it.");
            return false;
        }
        item = binding.Source;
        reason = "";
        return true;
    }
    /// <summary>
    /// The binding is valid only while the Sell tab is open at the snapshot's generation, both maps
    /// refer to the same ItemData, its shared data and prefab are unchanged, and the player still
    /// owns its cell. requireExact also recomputes the fingerprint.
    /// </summary>
    private bool TryLocalBackpack(string id, out LocalBackpackBinding entry, bool requireExact)
    {
        entry = null;
        if (_lastRequest.Tab != MarketplaceTab.Sell || !MarketplaceView.IsOpen ||
            _backpackSnapshot?.Generation != MarketplaceView.Generation ||
            !_backpackItems.TryGetValue(id, out var binding) ||
            !_sellItems.TryGetValue(id, out var source) ||
            !ReferenceEquals(source, binding.Source) ||
            !ReferenceEquals(binding.Source.m_shared, binding.Shared) ||
            !ReferenceEquals(binding.Source.m_dropPrefab, binding.Prefab) ||
            !MarketplaceItemsLocalPreview.OwnedCell(_owner, binding.Source, binding.X, binding.Y))
            return false;
        if (requireExact && (binding.Fingerprint == null ||
            MarketplaceItemsLocalPreview.Fingerprint(binding.Source) != binding.Fingerprint))
            return false;
        entry = binding;
        return true;
    }

    /// <summary>
    /// Rebuilds the backpack bindings, reusing each binding whose item, cell, stamp, catalogue
    /// identity, review availability and language all match. It then rebuilds the id maps, restarts
    /// the scan when needed and schedules the next poll.
    /// </summary>
    private void ShowSell(MarketplaceRequest request)
    {
        MainThread();
        if (request.Tab != MarketplaceTab.Sell || !MarketplaceView.IsOpen ||
            request.Generation != MarketplaceView.Generation || !Current()) return;
        _lastRequest = request;
        Pov6Compatibility.Require("Marketplace local backpack", new[] { "equipment" });
        var inventory = _owner.GetInventory();
        var items = inventory.GetAllItems();
        var width = inventory.GetWidth();
        var rows = Equipment.BackpackRows(_owner);
        // Grid limits: up to 512 items, width 1 to 16, rows 1 to 64 within the height, and at most
        // 512 cells. Width 8 with 4 rows passes; width 16 with 64 rows gives 1024 and throws.
        if (items.Count > 512 || width < 1 || width > 16 || rows < 1 || rows > 64 ||
            rows > inventory.GetHeight() || width * rows > 512)
            throw new InvalidOperationException("The normal backpack exceeds the supported marketplace grid.");
        var previous = _backpackSnapshot?.Generation == request.Generation ? _backpackItems.Values.ToArray() : Array.Empty<LocalBackpackBinding>();
        var updated = new List<LocalBackpackBinding>(items.Count);
        var occupied = new HashSet<int>();
        var catalogue = MarketplaceItems.LocalReviewIdentity;
        var reviewAvailable = MarketplaceItems.Available;
        var language = L.Revision;
        // Items are visited row by row, so bindings, and later cells, come out in grid order.
        foreach (var source in items.OrderBy(item => item.m_gridPos.y).ThenBy(item => item.m_gridPos.x))
        {
            var x = source.m_gridPos.x;
            var y = source.m_gridPos.y;
            // Items outside the backpack rows or in equipment cells are not offered for sale.
            if (x < 0 || x >= width || y < 0 || y >= rows || Equipment.IsCellPosition(_owner, source.m_gridPos)) continue;
            // Each cell index y × width + x may appear once; a second item in one cell throws, and
            // Tick shows the inventory-check message.
            if (!occupied.Add(y * width + x))
                throw new InvalidOperationException("Overlapping backpack property is retained for review.");
            var stamp = BackpackStamp(source);
            var binding = previous.FirstOrDefault(entry =>
                ReferenceEquals(entry.Source, source) && ReferenceEquals(entry.Shared, source.m_shared) &&
                ReferenceEquals(entry.Prefab, source.m_dropPrefab) && entry.X == x && entry.Y == y &&
                (entry.Stamp == null ? stamp == null : entry.Stamp.Same(stamp)) &&
                entry.Catalogue == catalogue && entry.ReviewAvailable == reviewAvailable &&
                entry.Language == language);
            // An equal stamp skips rereading the preview. Items without a stamp fall through to a
            // full summary comparison.
            if (binding != null && stamp != null)
            {
                updated.Add(binding);
                continue;
            }
            var summary = MarketplaceItemsLocalPreview.Read(_owner, source);
            if (binding != null && !SameSummary(binding.Preview, summary)) binding = null;
            if (binding != null)
            {
                updated.Add(binding);
                continue;
            }
            // Metadata size, equipped state, quest flag, shop stock and affix type all block
            // permanently. Missing review support blocks for now and dims nothing, and the first
            // true case supplies the reason.
            var final = stamp == null || source.m_equipped || source.m_shared.m_questItem ||
                summary.ShopStock || !summary.AffixType;
            var checkable = !final && reviewAvailable;
            var reason = stamp == null
                ? L.Text("This item's metadata exceeds the supported listing size.")
                : source.m_equipped ? L.Text("Unequip this item before listing it.")
                : source.m_shared.m_questItem ? L.Text("Quest items cannot be listed.")
                : summary.ShopStock ? L.Text("Fixed shop goods cannot be traded on the marketplace.")
                : !summary.AffixType ? L.Text("This item type cannot have affixes.")
                : !reviewAvailable ? L.Text("Item trading awaits a reviewed compatibility catalogue.")
                : L.Text("Checking this item's compatibility…");
            // A changed item gets a fresh 32-hex-digit id, so selections that still hold the old
            // id fail TryLocalBackpack.
            updated.Add(new LocalBackpackBinding(System.Guid.NewGuid().ToString("N"), source, summary,
                stamp, catalogue, reason, !checkable, final,
                reviewAvailable, language));
        }
        // Changed means a different count or any binding that was not reused from the previous
        // set.
        var changed = updated.Count != previous.Length ||
            !updated.All(entry => previous.Any(old => ReferenceEquals(old, entry)));
        _sellItems.Clear();
        _backpackItems.Clear();
        foreach (var binding in updated)
        {
            _sellItems.Add(binding.Id, binding.Source);
            _backpackItems.Add(binding.Id, binding);
        }
        // Only checkable bindings are scanned, and the scan restarts when the set or generation
        // changed.
        if (changed || _sellScan?.Generation != request.Generation)
            _sellScan = reviewAvailable && updated.Any(entry => entry.CanCheck)
                ? new SellScan(request.Generation, updated.Where(entry => entry.CanCheck).ToArray()) : null;
        // PublishBackpack returns early when nothing visible changed; the backpack is polled again
        // after 500 ms.
        PublishBackpack(request.Generation, width, rows);
        _nextBackpackPoll = DateTime.UtcNow.AddMilliseconds(500);
    }
    private static bool SameSummary(
        MarketplaceItemsLocalPreview.Summary a, MarketplaceItemsLocalPreview.Summary b) =>
        a.Name == b.Name && a.Description == b.Description && a.Rarity == b.Rarity &&
        a.ItemType == b.ItemType && a.Quality == b.Quality && a.Level == b.Level &&
        a.Stack == b.Stack && a.AffixType == b.AffixType && a.ShopStock == b.ShopStock &&
        ReferenceEquals(a.Icon, b.Icon);
    /// <summary>
    /// Returns early when the generation, size, cells and minimums all match the last snapshot.
    /// Otherwise it bumps the revision, clears detail state and sends the grid; minimums are sent
    /// only if the view accepted it.
    /// </summary>
    private void PublishBackpack(long generation, int width, int rows)
    {
        var cells = _backpackItems.Values.OrderBy(entry => entry.Y).ThenBy(entry => entry.X)
            .Select(entry => new MarketplaceBackpackCell(entry.X, entry.Y, entry.Card(),
                entry.BlockedReason, entry.Dimmed)).ToArray();
        var previous = _backpackSnapshot;
        if (previous != null && previous.Generation == generation && previous.Width == width &&
            previous.Rows == rows && previous.Cells.Count == cells.Length &&
            !cells.Where((cell, index) => !SameCell(cell, previous.Cells[index])).Any() &&
            _publishedMinimums.Count == _backpackItems.Count &&
            !_backpackItems.Values.Any(entry => !_publishedMinimums.TryGetValue(entry.Id, out var minimum) ||
                minimum != entry.Minimum)) return;
        _backpackRevision = checked(_backpackRevision + 1);
        _details.Clear();
        _detailsGeneration = generation;
        CancelInspection();
        _backpackSnapshot = new MarketplaceBackpackSnapshot(generation, _backpackRevision, width, rows, cells,
            L.Text("Select a backpack item to inspect it. Listing uses the entire stack."));
        _publishedMinimums.Clear();
        foreach (var entry in _backpackItems.Values) _publishedMinimums.Add(entry.Id, entry.Minimum);
        if (MarketplaceView.SetBackpack(_backpackSnapshot, LocalBackpackIcon))
            foreach (var entry in _backpackItems.Values.Where(entry => entry.Eligible))
                MarketplaceView.SetBackpackMinimum(generation, _backpackRevision, entry.Id, entry.Minimum, entry.RequiredRift);
    }
    private static bool SameCell(MarketplaceBackpackCell a, MarketplaceBackpackCell b) =>
        a.X == b.X && a.Y == b.Y && a.BlockedReason == b.BlockedReason && a.Dimmed == b.Dimmed &&
        a.Card.Id == b.Card.Id && a.Card.Name == b.Card.Name && a.Card.Description == b.Card.Description &&
        a.Card.Action == b.Card.Action && a.Card.Rarity == b.Card.Rarity &&
        a.Card.ItemType == b.Card.ItemType && a.Card.Quality == b.Card.Quality &&
        a.Card.ItemLevel == b.Card.ItemLevel && a.Card.Stack == b.Card.Stack;
    /// <summary>
    /// Returns null for ids that no longer resolve, so the view shows no icon for stale cells.
    /// </summary>
    private Sprite LocalBackpackIcon(string id) =>
        TryLocalBackpack(id, out var entry, false) ? entry.Preview.Icon : null;
    /// <summary>
    /// Returns null when shared data, prefab or custom data is missing; ShowSell then blocks the
    /// item with the metadata-size reason.
    /// </summary>
    private static MarketplaceBackpackFingerprint.Snapshot BackpackStamp(ItemDrop.ItemData source) =>
        source?.m_shared == null || source.m_dropPrefab == null || source.m_customData == null ? null
        : MarketplaceBackpackFingerprint.Capture(
            source.m_dropPrefab.name, source.m_stack, source.m_quality, source.m_variant,
            source.m_worldLevel, MarketplaceItemsCodec.Bits(source.m_durability), source.m_pickedUp,
            source.m_cheated, source.m_equipped, source.m_crafterID, source.m_crafterName,
            source.m_gridPos.x, source.m_gridPos.y, source.m_customData);
    /// <summary>
    /// One background batch of up to 16 stamps runs at a time. Results apply only while the Sell
    /// view, generation and epoch are unchanged and the result count matches the batch. A binding
    /// that no longer matches rebuilds the view, and a null digest blocks that item.
    /// </summary>
    private void PumpBackpackFingerprints()
    {
        var sellOpen = MarketplaceView.IsOpen && _lastRequest.Tab == MarketplaceTab.Sell;
        var fingerprints = _backpackFingerprints;
        if (fingerprints is { IsCompleted: true })
        {
            var bindings = _fingerprintBindings;
            var generation = _fingerprintGeneration;
            var epoch = _fingerprintEpoch;
            _backpackFingerprints = null;
            _fingerprintBindings = Array.Empty<LocalBackpackBinding>();
            var digests = fingerprints.Status == TaskStatus.RanToCompletion
                ? fingerprints.GetAwaiter().GetResult() : null;
            // Reading the exception marks a faulted batch as observed.
            if (fingerprints.IsFaulted) _ = fingerprints.Exception;
            if (sellOpen && digests != null && digests.Length == bindings.Length &&
                generation == MarketplaceView.Generation && epoch == Interlocked.Read(ref _epoch))
            {
                var changed = false;
                var invalidated = false;
                for (var index = 0; index < bindings.Length; index++)
                {
                    var binding = bindings[index];
                    if (!TryLocalBackpack(binding.Id, out var current, false) || !ReferenceEquals(current, binding) ||
                        binding.Stamp?.Same(BackpackStamp(binding.Source)) != true ||
                        binding.Catalogue != MarketplaceItems.LocalReviewIdentity ||
                        binding.ReviewAvailable != MarketplaceItems.Available ||
                        binding.Language != L.Revision)
                    {
                        invalidated = true;
                        continue;
                    }
                    binding.Fingerprint = digests[index];
                    binding.FingerprintPending = false;
                    if (digests[index] == null)
                    {
                        binding.CanCheck = false;
                        binding.Eligible = false;
                        binding.Dimmed = true;
                        binding.BlockedReason = L.Text("This item's metadata exceeds the supported listing size.");
                        changed = true;
                    }
                }
                if (invalidated) ShowSell(_lastRequest);
                else if (changed && _backpackSnapshot != null)
                    PublishBackpack(generation, _backpackSnapshot.Width, _backpackSnapshot.Rows);
            }
            else if (digests == null && sellOpen && generation == MarketplaceView.Generation &&
                epoch == Interlocked.Read(ref _epoch))
            {
                foreach (var binding in bindings)
                {
                    if (_backpackItems.TryGetValue(binding.Id, out var current) &&
                        ReferenceEquals(current, binding))
                    {
                        binding.FingerprintPending = false;
                        binding.CanCheck = false;
                        binding.Dimmed = true;
                        binding.BlockedReason = L.Text("Your inventory could not be checked. Refresh to try again.");
                    }
                }
                if (_backpackSnapshot != null)
                    PublishBackpack(MarketplaceView.Generation, _backpackSnapshot.Width, _backpackSnapshot.Rows);
            }
        }
        if (!sellOpen || _backpackFingerprints != null) return;
        // Only bindings still waiting for a fingerprint and having a stamp are sent, at most 16
        // per batch.
        var pending = _backpackItems.Values.Where(entry => entry.FingerprintPending && entry.Stamp != null)
            .Take(16).ToArray();
        if (pending.Length == 0) return;
        var stamps = pending.Select(entry => entry.Stamp).ToArray();
        _fingerprintBindings = pending;
        _fingerprintGeneration = MarketplaceView.Generation;
        _fingerprintEpoch = Interlocked.Read(ref _epoch);
        _backpackFingerprints = Task.Run(
            () => stamps.Select(stamp => stamp.Compute()).ToArray());
    }
    /// <summary>
    /// Pumps fingerprints first, drops the scan when the Sell tab is closed, and polls the backpack
    /// every 500 ms. At most one binding is checked per call, waiting while its fingerprint is
    /// pending and while the transfer context is not ready.
    /// </summary>
    private void ProcessSellScan()
    {
        MainThread();
        PumpBackpackFingerprints();
        if (!MarketplaceView.IsOpen || _lastRequest.Tab != MarketplaceTab.Sell)
        {
            _sellScan = null;
            return;
        }
        if (DateTime.UtcNow >= _nextBackpackPoll) ShowSell(_lastRequest);
        var scan = _sellScan;
        if (scan == null) return;
        if (scan.Generation != MarketplaceView.Generation)
        {
            _sellScan = null;
            return;
        }
        if (!MarketplaceItems.TransferContextReady) return;
        var changed = false;
        // One check per tick, so 40 checkable items finish over at least 40 ticks.
        for (var processed = 0; processed < 1 && scan.Index < scan.Items.Length; processed++)
        {
            var binding = scan.Items[scan.Index];
            if (binding.FingerprintPending) break;
            if (binding.CanCheck && _backpackItems.TryGetValue(binding.Id, out var current) && ReferenceEquals(current, binding))
            {
                var started = System.Diagnostics.Stopwatch.GetTimestamp();
                var reason = "";
                int minimum = 0, requiredRift = 0;
                var eligible = TryLocalBackpack(binding.Id, out _, true) &&
                    MarketplaceItems.TryExport(binding.Source, out var exportedItem,
                        out reason) && exportedItem != null && MarketplaceItems.TryMinimumPrice(
                        exportedItem, out minimum, out requiredRift,
                        out reason);
                // A failed check without a reason from the export or price step gets the generic
                // changed-item text.
                if (!eligible && reason.Length == 0)
                    reason = L.Text("This item changed. Select it again.");
                reason = MarketplaceItemsLocalPreview.Plain(reason, 240, true);
                binding.CanCheck = false;
                var elapsedMs = (System.Diagnostics.Stopwatch.GetTimestamp() - started) *
                    1000.0 / System.Diagnostics.Stopwatch.Frequency;
                // Only the first check over 20 ms in a scan is logged, with the time rounded up
                // and capped at 600000 ms.
                if (elapsedMs > 20 && !scan.SlowReported)
                {
                    scan.SlowReported = true;
                    UnityEngine.Debug.LogWarning("Beyond marketplace local compatibility scan exceeded 20 ms; elapsedMs=" +
                        Math.Min(600000, Math.Ceiling(elapsedMs)).ToString(CultureInfo.InvariantCulture) +
                        "; checked=" + (scan.Index + 1).ToString(CultureInfo.InvariantCulture) +
                        "; total=" + scan.Items.Length.ToString(CultureInfo.InvariantCulture) + ".");
                }
                var dimmed = !eligible;
                if (binding.Eligible != eligible || binding.Dimmed != dimmed || binding.BlockedReason != reason ||
                    binding.Minimum != minimum || binding.RequiredRift != requiredRift)
                {
                    binding.Eligible = eligible;
                    binding.Dimmed = dimmed;
                    binding.BlockedReason = reason;
                    binding.Minimum = minimum;
                    binding.RequiredRift = requiredRift;
                    changed = true;
                }
            }
            scan.Index++;
        }
        // The scan is discarded once its cursor passes the last item.
        if (scan.Index >= scan.Items.Length) _sellScan = null;
        if (changed && _backpackSnapshot != null)
            PublishBackpack(scan.Generation, _backpackSnapshot.Width, _backpackSnapshot.Rows);
    }

    /// <summary>
    /// Guards state that only the game thread may touch; any other thread gets
    /// InvalidOperationException.
    /// </summary>
    private void MainThread()
    {
        if (System.Threading.Thread.CurrentThread.ManagedThreadId != _thread)
            throw new InvalidOperationException("Marketplace session requires the game thread.");
    }

    /// <summary>
    /// A second call returns early. Capture and sign-in stop before the flag is set, so
    /// CancelAuthentication still passes its guards; then the load is cancelled, the financial
    /// transport torn down, the token cleared and the HTTP client disposed.
    /// </summary>
    public void Dispose()
    {
        MainThread();
        if (_disposed) return;
        DisposeCatalogueCapture();
        CancelAuthentication();
        _disposed = true;
        CancelOperation();
        DisposeFinancialTransport();
        _availability = null;
        _token = "";
        _tokenExpires = default;
        _http.Dispose();
    }
}
