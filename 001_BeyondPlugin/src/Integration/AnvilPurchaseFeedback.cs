/*
 * Tracks the feedback state of one private anvil purchase. Finish records the outcome and chooses
 * its message. Timeout only swaps the waiting text for the no-confirmation notice. Two static
 * checks decide whether an incoming result belongs to the current request and quote.
 */
namespace Beyond.Plugin.Integration;

// The wait for a private anvil purchase: one terminal result (success or decline) is taken at
// most once, and a time-out replaces the waiting text with a calm no-confirmation notice.
internal sealed class AnvilPurchaseFeedback {
	internal const string Waiting = "Buying into your private anvil...";
	internal const string NoConfirmation = "No purchase confirmation received. Check private stock and saved operation status before trying again.";
	internal bool Ended { get; private set; }
	internal bool TimedOut { get; private set; }
	internal bool Succeeded { get; private set; }
	internal string Message { get; private set; } = Waiting;

	/// <summary>
	/// Returns false once ended, so a late second result cannot overwrite the first. Success
	/// ignores the message, and a blank decline falls back to the fixed decline text.
	/// </summary>
	internal bool Finish(bool succeeded, string message) {
		if (this.Ended) return false;
		this.Ended = true;
		this.Succeeded = succeeded;
		this.Message = succeeded ? "Materials added to private stock." :
			(string.IsNullOrWhiteSpace(message) ? "Purchase declined. Your private anvil is not ready for this request." : message);
		return true;
	}

	/// <summary>
	/// Leaves Ended unset, so a result arriving after the time-out can still finish and replace the
	/// notice.
	/// </summary>
	internal bool Timeout() {
		if (this.Ended || this.TimedOut) return false;
		this.TimedOut = true;
		this.Message = NoConfirmation;
		return true;
	}

	/// <summary>
	/// An empty id never matches, even when the expected id is also empty.
	/// </summary>
	internal static bool Matches(string id, string expectedId, long world, long expectedWorld,
		long character, long expectedCharacter, string run, string expectedRun, string visit, string expectedVisit) {
		return id.Length > 0 && id == expectedId && world == expectedWorld && character == expectedCharacter &&
			run == expectedRun && visit == expectedVisit;
	}

	/// <summary>
	/// A context of 0 means no quote, so 0 against 0 is false.
	/// </summary>
	internal static bool SameQuote(int resultContext, int currentContext) => resultContext != 0 && resultContext == currentContext;
}
