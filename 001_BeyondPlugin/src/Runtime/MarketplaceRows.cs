using System;
using System.Threading;
using System.Threading.Tasks;

namespace Beyond.Plugin.Runtime {
	/// Prevents a late authentication completion from clearing a replacement
	/// attempt's phase, status, or credentials.
	internal sealed class MarketplaceAuthenticationLease {
		/// Monotonic identity for the upload attempt this generation authorizes.
		internal long Epoch { get; private set; }
		/// Whether the captured phase and Steam call are still live.
		internal bool Active { get; private set; }
		/// Local fail-closed lifetime of a submission-scoped Steam ticket.
		internal DateTimeOffset Deadline { get; private set; }

		/// Starts an upload attempt and invalidates claims from earlier attempts.
		internal long Start(DateTimeOffset now) {
			// Bumping the epoch first means any callback still holding the previous epoch fails
			// Accepts even though Active stays true. The checked add throws rather than wrapping
			// back to an old epoch.
			this.Epoch = checked(this.Epoch + 1);
			this.Active = true;
			// Every new attempt gets a fresh ten-minute window measured from the caller's clock,
			// not from any earlier attempt.
			this.Deadline = now.AddMinutes(10);
			return this.Epoch;
		}

		/// Accepts only the current live attempt before its local deadline.
		internal bool Accepts(long epoch, DateTimeOffset now) => this.Active && this.Epoch == epoch && now < this.Deadline;

		/// Invalidates every authentication callback and expiry claim.
		internal void Cancel() {
			// Cancel also advances the epoch, so a stale callback cannot match even if a later
			// Start reuses the Active flag.
			this.Epoch = checked(this.Epoch + 1);
			this.Active = false;
			// With Active false, Accepts already refuses everything. Resetting the deadline just
			// clears the old expiry.
			this.Deadline = default;
		}
	}

	/// Classifies failures before an availability list mutates.
	internal static class MarketplaceAvailabilityRequest {
		/// Bounds the attempts of one user-visible availability request.
		internal const int MaximumAttempts = 3;

		/// Retries only HTTP status codes a server declared safe to repeat.
		internal static bool Transient(Exception error) {
			switch (error) {
				case MarketplaceHttpFailure failure:
					// Only 408, 500, 502, 503 and 504 count as repeatable. Other statuses, such as
					// 400, 404 and 501, fail on the first attempt.
					return failure.Status == 408 || failure.Status == 500 || (failure.Status >= 502 && failure.Status <= 504);
				// Network interruption and caller-scoped timeout.
				case System.Net.Http.HttpRequestException:
				case System.IO.IOException:
				// A cancellation here is retried only if the caller's token is untouched, because
				// the catch filter checks IsCancellationRequested. In practice this means a
				// request-scoped timeout.
				case OperationCanceledException:
					return true;
				default:
					return false;
			}
		}

		/// Reads one declared safe read with bounded backoff before the caller mutates.
		internal static async Task<byte[]> ReadAsync(Func<CancellationToken, Task<byte[]>> request, CancellationToken cancellation,
			Action<int, MarketplaceAvailabilityFailure, int> retrying = null) {
			if (request == null) throw new ArgumentNullException(nameof(request));
			// The loop has no exit condition because each pass either returns a result or lets the
			// exception escape. On the third attempt the filter no longer matches, so the last
			// error propagates unchanged.
			for (var attempt = 1; ; ++attempt) {
				cancellation.ThrowIfCancellationRequested();
				var started = System.Diagnostics.Stopwatch.GetTimestamp();
				// Exceptions are caught only when the filter holds. Otherwise the original
				// exception and its stack pass straight to the caller.
				try { return await request(cancellation).ConfigureAwait(false); }
				catch (Exception exception) when (attempt < MaximumAttempts && !cancellation.IsCancellationRequested && Transient(exception)) {
					// MarketplaceHttpFailure is tested before the general HTTP case because it
					// derives from HttpRequestException.
					var failure = exception is MarketplaceHttpFailure ? MarketplaceAvailabilityFailure.TemporaryHttp
						: exception is OperationCanceledException ? MarketplaceAvailabilityFailure.Timeout : MarketplaceAvailabilityFailure.Transport;
					// Elapsed time is clamped to the range 0 to 600000 ms before the int cast, so
					// a stalled clock or a very long request cannot overflow.
					var elapsed = (int)Math.Min(600000d, Math.Max(0d, (System.Diagnostics.Stopwatch.GetTimestamp() - started) * 1000d / System.Diagnostics.Stopwatch.Frequency));
					retrying?.Invoke(attempt, failure, elapsed);
					// The backoff grows linearly: 500 ms after the first attempt and 1000 ms after
					// the second. A cancelled token ends the wait with an exception.
					await Task.Delay(TimeSpan.FromMilliseconds(500d * attempt), cancellation).ConfigureAwait(false);
				}
			}
		}
	}

	/// Carries a fully consumed HTTP status without exposing transport details.
	internal sealed class MarketplaceHttpFailure : System.Net.Http.HttpRequestException {
		/// HTTP status code returned by the service.
		internal readonly int Status;

		/// Accepts an already classified, finite HTTP status.
		internal MarketplaceHttpFailure(int status) : base("Marketplace request was refused.") => this.Status = status;

		/// The statuses a server declared safe to repeat: 408, 500 and 502 to 504.
		internal bool Temporary => Status == 408 || Status == 500 || (Status >= 502 && Status <= 504);
	}

	/// Bounds the availability check before sign-in: the same attempt limit as a safe read, a
	/// backoff of 500 ms more per attempt, and 30 seconds for the whole check.
	internal static class MarketplaceAvailabilityRetry {
		internal const int MaximumAttempts = MarketplaceAvailabilityRequest.MaximumAttempts;
		internal static readonly TimeSpan Deadline = TimeSpan.FromSeconds(30);
		internal static TimeSpan Delay(int attempt) => TimeSpan.FromMilliseconds(500d * attempt);
	}

	/// The service answered the availability check with a ticket version this build does not speak.
	internal sealed class MarketplaceAvailabilityRejected : Exception {
		internal MarketplaceAvailabilityRejected() : base("Marketplace sign-in version is not supported.") { }
	}
}
