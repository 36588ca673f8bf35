/*
 * Runs the marketplace's Steam sign-in, tracks whether an item catalogue is loaded or being
 * captured for review, and sends the account requests used for transfers. A sign-in starts on the
 * main thread: it takes a lease epoch, then runs AuthenticateAsync on the thread pool. Background
 * work hands main-thread steps back through PostAuthentication into a bounded queue, and
 * TickAuthentication drains that queue while dropping entries whose epoch no longer matches the
 * lease. TickCatalogueCapture is polled to load the bundled catalogue, or to step a review capture
 * and write it on a background task. AccountRequest gates each account call on layered readiness
 * properties, sends it through SendAccountAsync and queues the reply for the main thread.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Beyond.Plugin.Integration;
using Beyond.Plugin.Localization;
using Newtonsoft.Json;
using Steamworks;

namespace Beyond.Plugin.Runtime;

internal sealed partial class MarketplaceSession
{
    /// <summary>
    /// Step of the sign-in flow that a diagnostic or failure refers to. AuthenticationFailure maps
    /// SteamTicket, Verification and Account to their own notices, and every other stage to
    /// ServiceUnreachable.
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

    /// <summary>
    /// Logged together with a stage by AuthenticationDiagnostic. Any value without its own text is
    /// logged as "failed".
    /// </summary>
    private enum AuthenticationOutcome
    {
        Started,
        Succeeded,
        Failed,
        Expired,
        Cancelled
    }

    /// <summary>
    /// Selects the user-facing text in AuthenticationNoticeText. AuthenticationFailure never
    /// returns ServiceUnavailable, Declined or AccountMismatch, so those only appear when a caller
    /// passes them to AuthenticationEnded directly.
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
    /// Generation reported by the server capabilities, or empty when none were read.
    /// AccountAvailable requires it to equal _storeGeneration.
    /// </summary>
    private string _accountGeneration = "";
    /// <summary>
    /// True only when the server reported authentication configured, native transfers enabled and
    /// catalogue ready, all at the same time.
    /// </summary>
    private bool _serverAccountReady;
    private bool _accountCatalogueReady;

    /// <summary>
    /// Identifies the current sign-in attempt by epoch. Accepts also fails once the attempt has run
    /// too long, which TickAuthentication reports as expiry.
    /// </summary>
    private readonly MarketplaceAuthenticationLease _authLease = new();
    /// <summary>
    /// Actions posted from background sign-in work, to be run on the main thread. _authQueued keeps
    /// at most eight of them pending.
    /// </summary>
    private readonly ConcurrentQueue<AuthenticationCompletion> _authCompletions = new();
    /// <summary>
    /// Most recent sign-in message. PublishAuthenticationState shows it while a sign-in runs, when
    /// it is newly set, or when the view reopens.
    /// </summary>
    private string _authNotice = "";
    private CancellationTokenSource? _authentication;
    /// <summary>
    /// Handle of the outstanding Steam web ticket request. ReleaseSteamTicket resets it, together
    /// with _ticketCallback and _ticketSource.
    /// </summary>
    private HAuthTicket _ticketHandle = HAuthTicket.Invalid;
    private Callback<GetTicketForWebApiResponse_t>? _ticketCallback;
    private TaskCompletionSource<string>? _ticketSource;
    /// <summary>
    /// Copy of the lease epoch, read with Interlocked so background threads can compare against it
    /// in PostAuthentication.
    /// </summary>
    private long _authenticationEpoch;
    /// <summary>
    /// Number of queued completions. It is incremented before enqueueing, and decremented on
    /// dequeue, on discard or on overflow.
    /// </summary>
    private int _authQueued;
    private bool _automaticSignInAttempted;
    private bool _authNoticePending;
    /// <summary>
    /// Whether the view was open at the previous publish, so that reopening the view shows the last
    /// notice again.
    /// </summary>
    private bool _authViewWasOpen;
    /// <summary>
    /// Set by CancelAuthentication so StartRecoveryAuthentication stays idle after a user cancel. A
    /// user-initiated StartAuthentication clears it.
    /// </summary>
    private bool _recoveryAuthenticationCancelled;

    /// <summary>
    /// Pairs a main-thread action with the epoch it was posted under, so TickAuthentication can
    /// skip it if the lease has since moved on.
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
    /// Acts only for a request from the current view generation while the view is open and nobody
    /// is signed in. It stores the request in _lastRequest and lifts any earlier user cancel before
    /// starting.
    /// </summary>
    private void StartAuthentication(MarketplaceRequest request)
    {
        MainThread();
        if (_disposed || !Current() || !MarketplaceView.IsOpen ||
            request.Generation != MarketplaceView.Generation || SignedIn)
        {
            return;
        }

        _lastRequest = request;
        _recoveryAuthenticationCancelled = false;
        BeginSteamAuthentication();
    }

    /// <summary>
    /// Re-sign-in path that does not need the view to be open or a request to be supplied. It does
    /// nothing after CancelAuthentication until a user request starts a sign-in again.
    /// </summary>
    private void StartRecoveryAuthentication()
    {
        MainThread();
        if (_disposed || !Current() || SignedIn || _recoveryAuthenticationCancelled) return;
        BeginSteamAuthentication();
    }

    private void BeginSteamAuthentication()
    {
        // A second start while an attempt is running only re-flags the current notice, so the user
        // sees the in-progress message again instead of getting a parallel attempt.
        if (_authLease.Active)
        {
            _authNoticePending = true;
            return;
        }

        // The new epoch is published before the background task starts, so that the task's first
        // PostAuthentication call matches it.
        var epoch = _authLease.Start(DateTimeOffset.UtcNow);
        Interlocked.Exchange(ref _authenticationEpoch, epoch);
        // Hard overall limit on the attempt. The token is also cancelled early by
        // StopAuthentication.
        _authentication = new CancellationTokenSource(TimeSpan.FromMinutes(10));
        _authNotice = L.Text("Signing in with the Steam account running Valheim…");
        _authNoticePending = true;
        if (MarketplaceView.IsOpen) MarketplaceView.SetAuthenticationBusy(true);
        AuthenticationDiagnostic(AuthenticationStage.Availability, AuthenticationOutcome.Started);
        // The token is captured here because StopAuthentication may later null and dispose
        // _authentication on the main thread.
        var cancellation = _authentication.Token;
        // Fire and forget. The background flow reports back only through PostAuthentication, which
        // drops anything carrying a stale epoch.
        _ = Task.Run(() => AuthenticateAsync(epoch, cancellation));
    }

    /// <summary>
    /// Called from background code. The Steam calls are posted to run in TickAuthentication, and
    /// the Steam callback completes the source with the ticket as an uppercase hex string. The
    /// result is an error on an unsupported ticket, on cancellation or after 20 seconds.
    /// </summary>
    private async Task<string> RequestSteamTicketAsync(
        long epoch, string audience, CancellationToken cancellation)
    {
        // Continuations run asynchronously, so code awaiting the ticket does not resume inline
        // inside the Steam callback.
        var source = new TaskCompletionSource<string>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        // Cancelling the attempt ends the wait immediately. The registration is removed when this
        // method returns.
        using var registration = cancellation.Register(() => source.TrySetCanceled());
        PostAuthentication(epoch, () =>
        {
            try
            {
                // The Steam runtime must be initialized, must report the expected app id and must
                // be logged on. Otherwise the throw is turned into a generic unavailable error by
                // the catch below.
                if (!SteamManager.Initialized || SteamUtils.GetAppID().m_AppId != 892970 ||
                    !SteamUser.BLoggedOn())
                {
                    throw new InvalidOperationException(
                        "The current Valheim Steam runtime is required.");
                }
                // Any earlier ticket, callback and waiter are released first, so only one request
                // is outstanding and _ticketHandle refers to this one.
                ReleaseSteamTicket();
                _ticketSource = source;
                _ticketCallback = Callback<GetTicketForWebApiResponse_t>.Create(value =>
                {
                    // A delivery on any thread other than _thread fails the request rather than
                    // touching session state.
                    if (Thread.CurrentThread.ManagedThreadId != _thread)
                    {
                        source.TrySetException(
                            new InvalidOperationException("Unsupported Steam callback thread."));
                        return;
                    }
                    // Responses for an expired or replaced attempt, or for another ticket handle,
                    // are ignored. The source then stays pending until the timeout or cancellation
                    // ends the wait.
                    if (!_authLease.Accepts(epoch, DateTimeOffset.UtcNow) || !Current() ||
                        value.m_hAuthTicket != _ticketHandle)
                    {
                        return;
                    }
                    // Accepted only with an OK result, a length from 1 to 2560 bytes, and a buffer
                    // at least that long.
                    if (value.m_eResult != EResult.k_EResultOK || value.m_cubTicket < 1 ||
                        value.m_cubTicket > 2560 || value.m_rgubTicket == null ||
                        value.m_rgubTicket.Length < value.m_cubTicket)
                    {
                        source.TrySetException(
                            new InvalidOperationException("Steam did not issue a supported ticket."));
                        return;
                    }
                    var ticket = new byte[value.m_cubTicket];
                    Buffer.BlockCopy(value.m_rgubTicket, 0, ticket, 0, ticket.Length);
                    try
                    {
                        // For example, bytes 0x0A 0xFF become "0A-FF" and then "0AFF".
                        source.TrySetResult(BitConverter.ToString(ticket).Replace("-", ""));
                    }
                    finally
                    {
                        // The temporary copy of the ticket is zeroed even if completing the source
                        // throws.
                        Array.Clear(ticket, 0, ticket.Length);
                    }
                });
                // The callback compares each response's handle against the value stored here.
                _ticketHandle = SteamUser.GetAuthTicketForWebApi(audience);
                if (_ticketHandle == HAuthTicket.Invalid)
                {
                    throw new InvalidOperationException("Steam did not start the ticket request.");
                }
            }
            catch (Exception failure) when (
                failure is InvalidOperationException or ArgumentException or NotSupportedException)
            {
                // Partial setup is torn down, and the caller sees one generic message whatever the
                // Steam-side cause was.
                ReleaseSteamTicket();
                source.TrySetException(
                    new InvalidOperationException("Steam client authentication is unavailable."));
            }
        });
        // The delay shares the cancellation token. Cancellation therefore ends the wait early and
        // rethrows as cancellation, while a plain 20-second lapse becomes an IOException.
        var completed = await Task.WhenAny(
                source.Task, Task.Delay(TimeSpan.FromSeconds(20), cancellation))
            .ConfigureAwait(false);
        if (completed != source.Task)
        {
            cancellation.ThrowIfCancellationRequested();
            throw new IOException("Steam ticket request timed out.");
        }
        // Awaiting the completed task passes its result, its exception or its cancellation through
        // unchanged.
        return await source.Task.ConfigureAwait(false);
    }

    /// <summary>
    /// Called from background code with the attempt's epoch. Stopping and the notice update are
    /// posted to the main thread and are dropped if a newer attempt owns the epoch.
    /// </summary>
    private void AuthenticationEnded(
        long epoch, AuthenticationStage stage, AuthenticationNotice notice)
    {
        PostAuthentication(epoch, () =>
        {
            StopAuthentication();
            AuthenticationDiagnostic(stage, AuthenticationOutcome.Failed);
            _authNotice = AuthenticationNoticeText(notice);
            _authNoticePending = true;
        });
    }

    private static AuthenticationNotice AuthenticationFailure(
        AuthenticationStage stage, Exception error)
    {
        // A 429 status takes priority over the stage. For example, a Verification failure with
        // status 429 yields Busy rather than VerificationFailed.
        if (error is MarketplaceHttpFailure { Status: 429 })
            return AuthenticationNotice.Busy;
        return stage switch
        {
            AuthenticationStage.SteamTicket => AuthenticationNotice.SteamTicketUnavailable,
            AuthenticationStage.Verification => AuthenticationNotice.VerificationFailed,
            AuthenticationStage.Account => AuthenticationNotice.AccountUnavailable,
            _ => AuthenticationNotice.ServiceUnreachable
        };
    }

    private static string AuthenticationNoticeText(
        AuthenticationNotice notice)
        => notice switch
        {
            AuthenticationNotice.ServiceUnavailable => L.Text(
                "Steam sign-in is temporarily unavailable. Try again shortly."),
            AuthenticationNotice.Declined => L.Text(
                "Steam sign-in was declined. Try again."),
            AuthenticationNotice.VerificationFailed => L.Text(
                "Steam could not verify sign-in. Try again shortly."),
            AuthenticationNotice.AccountMismatch => L.Text(
                "Steam sign-in did not match the account running Valheim. Try again."),
            AuthenticationNotice.Busy => L.Text(
                "Steam sign-in is busy. Try again shortly."),
            AuthenticationNotice.SteamTicketUnavailable => L.Text(
                "Steam could not issue a login ticket. Check Steam and try again."),
            AuthenticationNotice.AccountUnavailable => L.Text(
                "The Steam account could not be verified. Try again."),
            _ => L.Text("The Steam sign-in service could not be reached. Try again shortly.")
        };

    private static void AuthenticationDiagnostic(
        AuthenticationStage stage, AuthenticationOutcome outcome)
    {
        // Produces a log line such as "Marketplace Steam authentication: Steam callback failed.",
        // written only when the plugin instance exists.
        var detail = stage switch
        {
            AuthenticationStage.Availability => "availability",
            AuthenticationStage.Challenge => "challenge",
            AuthenticationStage.SteamTicket => "Steam callback",
            AuthenticationStage.Verification => "server verification",
            AuthenticationStage.Account => "account confirmation",
            _ => "completion"
        };
        var result = outcome switch
        {
            AuthenticationOutcome.Started => "started",
            AuthenticationOutcome.Succeeded => "succeeded",
            AuthenticationOutcome.Expired => "expired",
            AuthenticationOutcome.Cancelled => "cancelled",
            _ => "failed"
        };
        BeyondPlugin.Instance?.LoggerForWorld(
            "Marketplace Steam authentication: " + detail + " " + result + ".");
    }

    /// <summary>
    /// May be called from any thread. The action is dropped when the session is disposed, when its
    /// epoch is no longer current, or when eight are already queued.
    /// </summary>
    private void PostAuthentication(long epoch, Action action)
    {
        if (_disposed || epoch != Interlocked.Read(ref _authenticationEpoch))
        {
            return;
        }
        // Incrementing first and undoing on overflow keeps concurrent posters from pushing the
        // count past eight. For example, a ninth poster sees 9, decrements back to 8, and its
        // action is lost.
        if (Interlocked.Increment(ref _authQueued) > 8)
        {
            Interlocked.Decrement(ref _authQueued);
            return;
        }
        _authCompletions.Enqueue(new AuthenticationCompletion(epoch, action));
    }

    /// <summary>
    /// Main-thread poll. It first ends an attempt whose lease has timed out, then runs up to eight
    /// posted actions.
    /// </summary>
    private void TickAuthentication()
    {
        MainThread();
        // An active lease that rejects its own epoch has passed its time limit.
        if (_authLease.Active &&
            !_authLease.Accepts(_authLease.Epoch, DateTimeOffset.UtcNow))
        {
            StopAuthentication();
            AuthenticationDiagnostic(
                AuthenticationStage.Completion, AuthenticationOutcome.Expired);
            _authNotice = L.Text("Steam sign-in expired. Try again.");
            _authNoticePending = true;
        }
        for (var drained = 0; drained < 8 && _authCompletions.TryDequeue(out var completion); drained++)
        {
            // The counter is released before the action runs, so an action that posts a follow-up
            // has room in the queue.
            Interlocked.Decrement(ref _authQueued);
            // The epoch is checked again here because the attempt may have been stopped after this
            // action was queued.
            if (!_authLease.Accepts(completion.Epoch, DateTimeOffset.UtcNow)) continue;
            try
            {
                completion.Action();
            }
            catch
            {
                // Any exception from a posted step ends the attempt. StopAuthentication empties
                // the queue, so the loop then finds nothing more to run.
                StopAuthentication();
                AuthenticationDiagnostic(
                    AuthenticationStage.Completion, AuthenticationOutcome.Failed);
                _authNotice = L.Text("Steam sign-in is unavailable. Try again.");
                _authNoticePending = true;
            }
        }
    }

    /// <summary>
    /// Busy state follows the lease on every call. The notice is re-sent while an attempt runs, and
    /// otherwise only once per new notice or once when the view reopens.
    /// </summary>
    private void PublishAuthenticationState()
    {
        if (MarketplaceView.IsOpen)
        {
            MarketplaceView.SetAuthenticationBusy(_authLease.Active);
            var shouldPublish = _authNotice.Length > 0 &&
                (_authLease.Active || _authNoticePending || !_authViewWasOpen);
            if (shouldPublish)
            {
                MarketplaceView.SetStatus(MarketplaceView.Generation, _authNotice);
                _authNoticePending = false;
            }
        }
        // Recorded after publishing, so the next call can detect that the view has just opened.
        _authViewWasOpen = MarketplaceView.IsOpen;
    }

    /// <summary>
    /// Always sets the cancelled notice, but logs a cancellation only if an attempt was running. It
    /// also blocks recovery sign-in until a user request clears the flag.
    /// </summary>
    internal void CancelAuthentication()
    {
        MainThread();
        _recoveryAuthenticationCancelled = true;
        var wasActive = _authLease.Active;
        StopAuthentication();
        if (wasActive)
        {
            AuthenticationDiagnostic(
                AuthenticationStage.Completion, AuthenticationOutcome.Cancelled);
        }
        _authNotice = L.Text("Steam sign-in cancelled.");
        _authNoticePending = true;
    }

    /// <summary>
    /// The lease is cancelled and the shared epoch resynced before the token, the ticket and the
    /// queue are cleared. Queued entries are drained with matching counter decrements so
    /// _authQueued returns to zero.
    /// </summary>
    private void StopAuthentication()
    {
        _authLease.Cancel();
        Interlocked.Exchange(ref _authenticationEpoch, _authLease.Epoch);
        // The field is swapped to null before cancelling, so a re-entrant call cannot dispose the
        // same source twice.
        var tokenSource = _authentication;
        _authentication = null;
        if (tokenSource != null)
        {
            tokenSource.Cancel();
            tokenSource.Dispose();
        }
        ReleaseSteamTicket();
        while (_authCompletions.TryDequeue(out _))
        {
            Interlocked.Decrement(ref _authQueued);
        }
        // Runs even if the view is closed.
        MarketplaceView.SetAuthenticationBusy(false);
    }

    /// <summary>
    /// Each field is cleared before it is acted on. The pending waiter is cancelled, the callback
    /// disposed so no later delivery arrives, and the Steam ticket cancelled only while Steam is
    /// still initialized.
    /// </summary>
    private void ReleaseSteamTicket()
    {
        var source = _ticketSource;
        _ticketSource = null;
        source?.TrySetCanceled();
        var callback = _ticketCallback;
        _ticketCallback = null;
        callback?.Dispose();
        var handle = _ticketHandle;
        _ticketHandle = HAuthTicket.Invalid;
        if (handle != HAuthTicket.Invalid && SteamManager.Initialized)
            SteamUser.CancelAuthTicket(handle);
    }

    /// <summary>
    /// Chooses the first matching state: bundled load running, capture progress (for example
    /// "Checking item definitions: 512/3000."), write pending, capture failed, capture saved,
    /// bundled catalogue not ready, and otherwise the server catalogue not being ready.
    /// </summary>
    private string CatalogueNotReadyStatus()
    {
        if (_bundledCatalogueLoad != null)
            return L.Text("Steam connected. Loading approved item definitions…");
        if (_catalogueCapture != null)
        {
            return L.Format(
                "Steam connected. Checking item definitions: {0}/{1}.",
                _catalogueCapture.CompletedRows, _catalogueCapture.TotalRows);
        }
        if (_catalogueWrite != null) return L.Text("Steam connected. Saving the item check…");
        if (_captureFailed)
            return L.Text("Steam connected. Item check failed; details are in the game log.");
        if (_captureRecorded) return L.Text("Steam connected. Item check saved; trading needs an approved catalogue update.");
        if (!_bundledCatalogueReady)
        {
            // A null current digest means no approved catalogue exists for this build. A non-null
            // digest means one exists but could not be loaded.
            return Beyond.Core.MarketplaceReviewedCatalogueSource.CurrentApprovedDigest == null
                ? L.Text("Steam connected. Trading needs an approved catalogue update.")
                : L.Text("Steam connected. This build cannot load its approved item catalogue.");
        }
        return L.Text("Steam connected. The server's item catalogue is not ready.");
    }

    private void PublishCatalogueStatus()
    {
        // Shown only to a signed-in user whose server capabilities report the catalogue as not
        // ready.
        if (MarketplaceView.IsOpen && SignedIn && !_accountCatalogueReady)
            MarketplaceView.SetStatus(MarketplaceView.Generation, CatalogueNotReadyStatus());
    }

    /// <summary>
    /// Polled on the main thread. Any exception tears down every in-flight catalogue task and marks
    /// the capture as failed.
    /// </summary>
    private void TickCatalogueCapture()
    {
        MainThread();
        try
        {
            // The bundled catalogue is tried only once, and only after both ObjectDB and ZNetScene
            // exist.
            if (!_bundledCatalogueAttempted && ObjectDB.instance != null &&
                ZNetScene.instance != null)
            {
                _bundledCatalogueAttempted = true;
                _bundledCatalogueReady = Beyond.Plugin.Integration.MarketplaceItems.Available;
                if (!_bundledCatalogueReady)
                {
                    _bundledCatalogueLoad =
                        Beyond.Plugin.Integration.MarketplaceItems.BeginBundledApproved();
                }
            }
            if (_bundledCatalogueLoad?.IsCompleted == true)
            {
                // TryPublish decides readiness, and the load object is disposed and cleared either
                // way.
                _bundledCatalogueReady = _bundledCatalogueLoad.TryPublish();
                _bundledCatalogueLoad.Dispose();
                _bundledCatalogueLoad = null;
                // The warning is raised only when an approved digest exists, meaning a catalogue
                // was expected but failed to load.
                if (!_bundledCatalogueReady &&
                    (Beyond.Core.MarketplaceReviewedCatalogueSource.ApprovedDigest != null ||
                     Beyond.Core.MarketplaceReviewedCatalogueSource.CurrentApprovedDigest != null))
                {
                    BeyondPlugin.Instance?.WarnForWorld(
                        "The approved marketplace catalogue could not be loaded for this native session; new item trading remains unavailable.");
                }
            }
            // A review capture runs at most once, only when no bundled catalogue is ready or
            // loading, the test save directory is active and the view is open.
            if (!_captureAttempted && !_bundledCatalogueReady && _bundledCatalogueLoad == null &&
                Beyond.Plugin.Integration.TestSaveDirectory.Active && MarketplaceView.IsOpen &&
                ObjectDB.instance != null && ZNetScene.instance != null)
            {
                _captureAttempted = true;
                _captureProgressRows = 0;
                _catalogueCapture = Beyond.Plugin.Integration.MarketplaceItems.BeginCaptureCandidate();
                BeyondPlugin.Instance?.LoggerForWorld(
                    "Marketplace review-only catalogue capture started in copied Local saves; no item or coin transfer is enabled.");
                PublishCatalogueStatus();
            }
            if (_catalogueCapture != null)
            {
                // Step does one slice of work per tick and returns true once all rows are done.
                var finished = _catalogueCapture.Step();
                var completedRows = _catalogueCapture.CompletedRows;
                // Progress is logged every 512 or more rows. For example, after a log at 600 the
                // next one waits until at least 1112 rows.
                if (completedRows - _captureProgressRows >= 512)
                {
                    _captureProgressRows = completedRows;
                    BeyondPlugin.Instance?.LoggerForWorld(
                        "Marketplace review capture progress: rows=" +
                        completedRows.ToString(CultureInfo.InvariantCulture) + "/" +
                        _catalogueCapture.TotalRows.ToString(CultureInfo.InvariantCulture) + ".");
                    PublishCatalogueStatus();
                }
                if (finished)
                {
                    // The root path and the completion task are taken before the capture is
                    // disposed, and the file write then runs off the main thread.
                    var root = Beyond.Plugin.Integration.BeyondDataPaths.Root;
                    var capture = _catalogueCapture.CompleteAsync();
                    _catalogueCapture.Dispose();
                    _catalogueCapture = null;
                    _catalogueWrite = WriteCaptureAsync(root, capture);
                    PublishCatalogueStatus();
                }
            }
            if (_catalogueWrite?.IsCompleted == true)
            {
                // The task has already completed, and WriteCaptureAsync turns every exception into
                // an outcome, so this read neither blocks nor throws.
                var outcome = _catalogueWrite.GetAwaiter().GetResult();
                _catalogueWrite = null;
                _captureRecorded = outcome.Success;
                _captureFailed = !outcome.Success;
                if (outcome.Success) BeyondPlugin.Instance?.LoggerForWorld(outcome.Message);
                else BeyondPlugin.Instance?.WarnForWorld(outcome.Message);
                PublishCatalogueStatus();
            }
        }
        catch (Exception failure)
        {
            DisposeCatalogueCapture();
            _captureFailed = true;
            BeyondPlugin.Instance?.WarnForWorld(
                "Marketplace review capture stopped; existing evidence is retained: " +
                failure.GetBaseException().Message);
            PublishCatalogueStatus();
        }
    }

    /// <summary>
    /// Awaits the capture and writes its files on the thread pool. Any exception becomes a failed
    /// outcome, so the returned task does not fault.
    /// </summary>
    private static Task<CaptureOutcome> WriteCaptureAsync(
        string root, Task<Beyond.Plugin.Integration.MarketplaceItemsCapture> capture) =>
        Task.Run(async () =>
        {
            try
            {
                var result = await capture.ConfigureAwait(false);
                var paths = Beyond.Plugin.Integration.MarketplaceCatalogueCaptureFiles.Write(
                    root, result.Sha256, result.Json, result.EnvironmentJson, result.CurrentCapture);
                return new CaptureOutcome(true,
                    "Marketplace review catalogue recorded outside the shared profile: " +
                    paths.Catalogue + "; SHA-256=" + result.Sha256 +
                    ". Review only; no catalogue approval or transfers enabled.");
            }
            catch (Exception failure)
            {
                return new CaptureOutcome(false,
                    "Marketplace review capture could not be recorded; existing evidence is retained: " +
                    failure.GetBaseException().Message);
            }
        });

    private void DisposeCatalogueCapture()
    {
        _bundledCatalogueLoad?.Dispose();
        _bundledCatalogueLoad = null;
        _catalogueCapture?.Dispose();
        _catalogueCapture = null;
        // A write already running is only detached, so its outcome is never read.
        _catalogueWrite = null;
    }

    internal bool IsDisposed => _disposed;

    /// <summary>
    /// Null capabilities leave an empty generation and both flags false.
    /// FinancialAvailabilityChanged is raised only when one of the three values actually changes,
    /// for example when the catalogue flag flips under the same generation.
    /// </summary>
    private void ObserveAccountCapabilities(MarketplaceAccountWire.Capabilities? capabilities)
    {
        MainThread();
        var generation = capabilities?.Generation ?? "";
        var ready = capabilities?.AuthenticationConfigured == true &&
            capabilities.NativeTransfersEnabled == true &&
            capabilities.CatalogueReady == true;
        var catalogue = capabilities?.CatalogueReady == true;
        var changed = _accountGeneration != generation ||
            _serverAccountReady != ready ||
            _accountCatalogueReady != catalogue;
        _accountGeneration = generation;
        _serverAccountReady = ready;
        _accountCatalogueReady = catalogue;
        if (changed) FinancialAvailabilityChanged?.Invoke();
    }

    private async Task<MarketplaceAccountWire.Capabilities?> ReadAccountCapabilitiesAsync(
        string token, CancellationToken cancellation)
    {
        try
        {
            // A cancellation requested by the caller is rethrown. The listed errors, including a
            // timeout's cancellation, instead yield null.
            return MarketplaceAccountWire.ReadCapabilities(await SendAsync(
                HttpMethod.Get, "/v2/account/capabilities", token, null,
                cancellation).ConfigureAwait(false));
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception error) when (error is HttpRequestException or IOException or
            JsonException or ArgumentException or InvalidOperationException or
            OperationCanceledException)
        {
            return null;
        }
    }

    internal bool AccountAvailable
    {
        get
        {
            MainThread();
            // Requires sign-in, a server generation equal to the store generation, and a
            // generation accepted by MarketplaceLedgerCodec.Id.
            return SignedIn && _accountGeneration == _storeGeneration &&
                Beyond.Plugin.Integration.MarketplaceLedgerCodec.Id(_accountGeneration);
        }
    }

    internal bool AccountRecoveryReady
    {
        get
        {
            MainThread();
            // Each readiness level adds conditions on top of the one before: available, then
            // recovery, then settlement, then financial.
            return AccountAvailable && MarketplaceAccountBridgeReleaseGate.RecoveryReady;
        }
    }

    internal bool AccountSettlementReady
    {
        get
        {
            MainThread();
            return AccountRecoveryReady &&
                _accountCatalogueReady && Beyond.Plugin.Integration.MarketplaceItems.Available &&
                Beyond.Plugin.Integration.MarketplaceItems.TransferContextReady &&
                Beyond.Plugin.Integration.MarketplaceInventoryDelivery.Ready;
        }
    }

    internal bool AccountFinancialReady
    {
        get
        {
            MainThread();
            return AccountSettlementReady && MarketplaceAccountBridgeReleaseGate.Ready &&
                _serverAccountReady;
        }
    }

    /// <summary>
    /// Cancel and Collect need only settlement readiness, while every other action needs full
    /// financial readiness.
    /// </summary>
    internal bool AccountActionReady(MarketplaceCardAction action) =>
        action is MarketplaceCardAction.Cancel or MarketplaceCardAction.Collect
            ? AccountSettlementReady
            : AccountFinancialReady;

    bool IMarketplaceAccountTransport.Current => AccountAvailable;
    bool IMarketplaceAccountTransport.FinancialReady => AccountFinancialReady;
    bool IMarketplaceAccountTransport.RecoveryReady => AccountRecoveryReady;

    MarketplaceAccountScope IMarketplaceAccountTransport.Scope
    {
        get
        {
            MainThread();
            // Throws when the account is unavailable or no character save account is loaded. The
            // recovery key is empty under local authority.
            if (!AccountAvailable ||
                !Beyond.Plugin.Integration.CharacterSave.TryGetLoadedAccount(
                    _owner!, out var account))
            {
                throw new InvalidOperationException(
                    "Account marketplace identity is unavailable.");
            }
            return new MarketplaceAccountScope(
                _origin, _accountGeneration,
                _steam.ToString(System.Globalization.CultureInfo.InvariantCulture),
                _character,
                Beyond.Plugin.Integration.ServerCharacterOperations.LocalAuthority(_owner!)
                    ? ""
                    : Beyond.Plugin.Integration.ServerCharacterOperations.RecoveryKey(_character),
                account.epoch);
        }
    }

    void IMarketplaceAccountTransport.GetAccountState(
        Action<MarketplaceAccountState> success, Action failure)
    {
        // The reply must fit in 64 KiB, and a null body is treated as invalid data.
        AccountRequest(
            HttpMethod.Get, "/v2/account/sync", null,
            65536,
            bytes => MarketplaceAccountWire.ReadState(bytes ?? throw new InvalidDataException()),
            success, failure, financial: false);
    }

    void IMarketplaceAccountTransport.GetAccountListing(
        string id, Action<MarketplaceTradeListing> success, Action failure)
    {
        // The id passes through MarketplaceWire.GuidId before it is placed in the route.
        MarketplaceWire.GuidId(id);
        AccountRequest(
            HttpMethod.Get, "/v2/account/listings/" + id, null,
            81920,
            bytes => MarketplaceTradingWire.ReadListing(bytes ?? throw new InvalidDataException()),
            success, failure, financial: false);
    }

    void IMarketplaceAccountTransport.GetAccountClaim(
        string id, Action<MarketplaceAccountClaim> success, Action failure)
    {
        MarketplaceWire.GuidId(id);
        AccountRequest(
            HttpMethod.Get, "/v2/account/claims/" + id, null,
            81920,
            bytes => MarketplaceAccountWire.ReadClaim(bytes ?? throw new InvalidDataException()),
            success, failure, financial: false);
    }

    void IMarketplaceAccountTransport.GetTransfer(
        string operationId, Action<MarketplaceAccountTransfer?> success, Action failure)
    {
        MarketplaceWire.GuidId(operationId);
        // With missing set, a 404 reply becomes null and reaches success as null rather than as a
        // failure.
        AccountRequest(
            HttpMethod.Get, "/v2/account/transfers/" + operationId, null,
            65536,
            bytes => bytes == null ? null : MarketplaceAccountWire.ReadTransfer(bytes),
            success, failure, financial: false, missing: true);
    }

    private string AccountCharacterRoute =>
        "/v2/account/characters/" + _character.ToString(
            System.Globalization.CultureInfo.InvariantCulture);

    void IMarketplaceAccountTransport.BeginTransfer(
        MarketplaceAccountBegin request, string exactBody,
        Action<MarketplaceAccountTransfer> success,
        Action<MarketplaceAccountBeginFailure> failure)
    {
        // A 409 reply reports Conflict, and every other failure, including a refused gate, reports
        // Uncertain.
        AccountRequest(
            HttpMethod.Post, AccountCharacterRoute + "/transfers",
            MarketplaceAccountWire.ExactBegin(request, exactBody),
            65536,
            bytes => MarketplaceAccountWire.ReadTransfer(
                bytes ?? throw new InvalidDataException()),
            success, () => failure(MarketplaceAccountBeginFailure.Uncertain),
            financial: true, conflict: () => failure(MarketplaceAccountBeginFailure.Conflict));
    }

    void IMarketplaceAccountTransport.AdvanceTransfer(
        string operationId, MarketplaceAccountAdvance request,
        Action<MarketplaceAccountTransfer> success, Action failure)
    {
        MarketplaceWire.GuidId(operationId);
        AccountRequest(
            HttpMethod.Post,
            AccountCharacterRoute + "/transfers/" + operationId + "/advance",
            MarketplaceAccountWire.WriteAdvance(request),
            65536,
            bytes => MarketplaceAccountWire.ReadTransfer(
                bytes ?? throw new InvalidDataException()),
            success, failure, financial: true);
    }

    void IMarketplaceAccountTransport.RetireTransfer(
        string operationId, MarketplaceAccountRetire request,
        Action success, Action failure)
    {
        MarketplaceWire.GuidId(operationId);
        // Expects an empty 204 reply, so any returned body is rejected as invalid.
        AccountRequest(
            HttpMethod.Post,
            AccountCharacterRoute + "/transfers/" + operationId + "/retire",
            MarketplaceAccountWire.WriteRetire(request),
            65536,
            bytes =>
            {
                if (bytes != null) throw new InvalidDataException("Unsupported retirement reply.");
                return true;
            },
            _ => success(), failure,
            financial: true, empty: true);
    }

    void IMarketplaceAccountTransport.AbandonPreparation(
        MarketplaceAccountBegin request,
        Action<MarketplaceAccountPreparationFence> success, Action failure)
    {
        var body = MarketplaceAccountWire.WriteAbandonPreparation(request);
        AccountRequest(
            HttpMethod.Post,
            AccountCharacterRoute + "/transfers/" +
                request.OperationId + "/abandon-preparation",
            body, 65536,
            bytes => MarketplaceAccountWire.ReadPreparationFence(
                bytes ?? throw new InvalidDataException()),
            success, failure, financial: true);
    }

    /// <summary>
    /// Main-thread entry for every account call. It fails at once if the account is unavailable, if
    /// a financial call lacks recovery readiness, or if another call holds _financialPending. The
    /// reply is parsed on the thread pool and queued as an action to run on the main thread.
    /// </summary>
    private void AccountRequest<T>(
        HttpMethod method, string path, string? json, int maximum,
        Func<byte[]?, T> parse, Action<T> success, Action failure, bool financial,
        bool missing = false, bool empty = false, Action? conflict = null)
    {
        MainThread();
        if (success == null || failure == null) throw new ArgumentNullException(nameof(success));
        if (!AccountAvailable || financial && !AccountRecoveryReady ||
            Interlocked.CompareExchange(ref _financialPending, 1, 0) != 0)
        {
            failure();
            return;
        }
        // The token and lifetime are read on the main thread before the background task starts.
        var token = _token;
        var lifetime = _financialLifetime.Token;
        _ = Task.Run(async () =>
        {
            Action delivered;
            try
            {
                var bytes = await SendAccountAsync(method, path, token, json, lifetime,
                    maximum, missing, empty).ConfigureAwait(false);
                var value = parse(bytes);
                delivered = () => success(value);
            }
            catch (MarketplaceHttpFailure failed) when (failed.Status == 409)
            {
                // A 409 goes to the conflict handler when one is given, and otherwise to failure.
                delivered = () => (conflict ?? failure)();
            }
            catch (Exception)
            {
                delivered = () => failure();
            }
            // Replies are dropped once the session is disposed or its financial lifetime is
            // cancelled.
            if (_disposed || lifetime.IsCancellationRequested) return;
            // At most eight replies wait at once. On overflow the reply is dropped and the pending
            // flag cleared, so later requests are not blocked.
            if (Interlocked.Increment(ref _financialQueued) > 8)
            {
                Interlocked.Decrement(ref _financialQueued);
                Interlocked.Exchange(ref _financialPending, 0);
                return;
            }
            _financialReplies.Enqueue(delivered);
        });
    }

    private async Task<byte[]?> SendAccountAsync(
        HttpMethod method, string path, string token, string? json,
        CancellationToken cancellation, int maximum, bool missing, bool empty)
    {
        // Rejects any limit other than 64 KiB or 80 KiB, any path outside /v2/account/, a missing
        // flag unless the request is a GET on transfers, an empty flag unless it is a POST ending
        // in /retire, both flags together, and bodies over 64 KiB of strict UTF-8.
        if (maximum is not 65536 and not 81920 ||
            !path.StartsWith("/v2/account/", StringComparison.Ordinal) ||
            missing && (method != HttpMethod.Get ||
                !path.StartsWith("/v2/account/transfers/", StringComparison.Ordinal)) ||
            empty && (method != HttpMethod.Post ||
                !path.EndsWith("/retire", StringComparison.Ordinal)) ||
            missing && empty ||
            json != null && new UTF8Encoding(false, true).GetByteCount(json) > 65536)
        {
            throw new InvalidDataException("Unsupported account request.");
        }
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(
            cancellation);
        // An eight-second limit covers the whole exchange, including reading the body, on top of
        // the caller's cancellation.
        deadline.CancelAfter(TimeSpan.FromSeconds(8));
        using var message = new HttpRequestMessage(method, _origin + path);
        message.Headers.Accept.Add(
            new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
        message.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue(
            "Bearer", token);
        if (json != null)
        {
            message.Content = new StringContent(json, Encoding.UTF8, "application/json");
        }
        using var response = await _http.SendAsync(
            message, HttpCompletionOption.ResponseHeadersRead, deadline.Token)
            .ConfigureAwait(false);
        var status = (int)response.StatusCode;
        // Only for lookups flagged as missing, a 404 means the item does not exist rather than an
        // error.
        if (missing && status == 404) return null;
        if (empty)
        {
            // Retirement accepts only 204. Any other status, even another 2xx, throws.
            if (status == 204) return null;
            throw new MarketplaceHttpFailure(status);
        }
        if (!response.IsSuccessStatusCode) throw new MarketplaceHttpFailure(status);
        // A POST that begins a transfer must return 201, and every other call must return exactly
        // 200.
        var expected = method == HttpMethod.Post && path.EndsWith("/transfers", StringComparison.Ordinal)
            ? (int)HttpStatusCode.Created : (int)HttpStatusCode.OK;
        // A declared length over the limit, any content encoding, or a non-JSON media type is
        // rejected before the body is read.
        if (status != expected || response.Content.Headers.ContentLength is { } observed && observed > maximum ||
            response.Content.Headers.ContentEncoding.Count != 0 ||
            !string.Equals(
                response.Content.Headers.ContentType?.MediaType,
                "application/json", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("Unsupported account response.");
        }
        var streamTask = response.Content.ReadAsStreamAsync();
        // If the deadline fires before the stream opens, a continuation disposes the late stream
        // or observes its exception, and the call ends as cancelled.
        if (!streamTask.IsCompleted &&
            await Task.WhenAny(streamTask, Task.Delay(Timeout.Infinite, deadline.Token))
                .ConfigureAwait(false) != streamTask)
        {
            _ = streamTask.ContinueWith(late =>
            {
                if (late.Status == TaskStatus.RanToCompletion) late.Result.Dispose();
                else GC.KeepAlive(late.Exception);
            }, CancellationToken.None,
                TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
            deadline.Token.ThrowIfCancellationRequested();
            throw new OperationCanceledException(deadline.Token);
        }
        using var body = await streamTask.ConfigureAwait(false);
        // The buffer is one byte larger than the limit so that oversize can be detected. For
        // example, with a 65536 limit, filling all 65537 bytes means the body was too large.
        var buffer = new byte[maximum + 1];
        var length = 0;
        while (length < buffer.Length)
        {
            var count = await body.ReadAsync(
                buffer, length, buffer.Length - length, deadline.Token).ConfigureAwait(false);
            if (count == 0) break;
            length += count;
        }
        // Bodies shorter than two bytes are also rejected, which covers an empty reply.
        if (length < 2 || length > maximum)
        {
            throw new InvalidDataException("Account response exceeds its supported bound.");
        }
        // Trimmed so that parsers see exactly the bytes received.
        if (length != buffer.Length) Array.Resize(ref buffer, length);
        return buffer;
    }
}
