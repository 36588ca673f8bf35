/*
 * Turns marketplace account outcomes into player-facing text and trade decisions. Trade blockers
 * become localized readiness messages, and HTTP statuses from a begin request become failure
 * kinds. Account state is checked against an entry limit that must be 20 or 200; any other value
 * throws. A 404 when reading limits is taken as a limit of 20. A begin failure that needs a
 * preparation fence is retired only after the fence is present and validated.
 */
using System;
using BepInEx.Configuration;
using Beyond.Plugin.Integration;
using SoftReferenceableAssets;
namespace Beyond.Plugin.Runtime
{
	internal static class MarketplaceAccountFeedback
	{
		internal static string ReadinessMessage(MarketplaceTradeBlocker blocker)
		{
			switch (blocker)
			{
				// None yields an empty string, and any value not listed falls through to the
				// generic default message.
				case MarketplaceTradeBlocker.None: return "";
				case MarketplaceTradeBlocker.SignIn: return L.Text("Sign in with Steam to buy or sell.");
				case MarketplaceTradeBlocker.Account: return L.Text("The market account is not ready. Refresh the market and try again.");
				case MarketplaceTradeBlocker.Catalogue: return L.Text("Item trading is awaiting compatibility approval.");
				case MarketplaceTradeBlocker.ItemSupport: return L.Text("This session's item support is not ready. Refresh the market and try again.");
				case MarketplaceTradeBlocker.InventoryContext: return L.Text("Finish crafting, inventory dragging or gem delivery before trading.");
				case MarketplaceTradeBlocker.InventoryDelivery: return L.Text("Your backpack is not ready for item transfers. Close other inventory windows and try again.");
				case MarketplaceTradeBlocker.Service: return L.Text("The market is not accepting new trades. Existing deliveries can still be checked.");
				case MarketplaceTradeBlocker.Recovery: return L.Text("An earlier trade still needs recovery. Refresh the market to check it.");
				case MarketplaceTradeBlocker.Interaction: return L.Text("This trader interaction changed. Reopen the market and try again.");
				case MarketplaceTradeBlocker.Busy: return L.Text("Another trade is still finishing. Please wait.");
				default: return L.Text("Trading is not ready. Refresh the market and try again.");
			}
		}
		internal static string CapacityMessage(int capacity)
		{
			// Only the two supported limits produce a message; for example, 50 throws instead.
			if (capacity != 20 && capacity != 200)
				throw new InvalidOperationException("Marketplace capacity negotiation is unavailable.");
			return L.Format(
				"Your market account has reached its {0}-entry limit. Collect deliveries, or cancel listings and collect their returned items, before listing or buying more.",
				capacity);
		}
		internal static bool NeedsPreparationFence(MarketplaceAccountBeginFailure failure)
		{
			// True only for these five failures, so InvalidRequest and SignInRequired return
			// false.
			return failure == MarketplaceAccountBeginFailure.Capacity ||
				failure == MarketplaceAccountBeginFailure.Closed ||
				failure == MarketplaceAccountBeginFailure.Conflict ||
				failure == MarketplaceAccountBeginFailure.Uncertain ||
				failure == MarketplaceAccountBeginFailure.RateLimited;
		}
		internal static int LegacyCapacity(int status)
		{
			// Any status other than 404 throws, including a success code, and only 404 gives the
			// 20-entry limit.
			if (status != 404) throw new System.IO.InvalidDataException("Marketplace limits were not confirmed.");
			return 20;
		}
		/// <summary>
		/// Sign-in is invalidated only for a 401 whose non-empty captured credential still equals
		/// the current one, so a 401 for a credential already replaced leaves the newer one alone.
		/// </summary>
		internal static bool InvalidateAuthentication(int status, string captured, string current) { return status == 401 && captured.Length > 0 && captured == current; }
		internal static void WithPreparationFence(
			MarketplaceAccountScope scope, MarketplaceAccountBegin request,
			MarketplaceAccountPreparationFence fence, Action retire)
		{
			// A missing fence throws before validation, and retire runs only if validation returns
			// without throwing.
			if (fence == null) throw new System.IO.InvalidDataException("The unused trade has no confirmed preparation fence.");
			MarketplaceAccountWire.ValidatePreparationFence(scope, request, fence);
			retire();
		}
		internal static MarketplaceAccountBeginFailure BeginFailure(int status, byte[] body)
		{
			if (status == 400) return MarketplaceAccountBeginFailure.InvalidRequest;
			if (status == 401) return MarketplaceAccountBeginFailure.SignInRequired;
			if (status == 403) return MarketplaceAccountBeginFailure.Closed;
			if (status == 409)
			{
				// A null body, or a body whose parsing throws, is reported as a plain Conflict
				// rather than Capacity.
				try {
					if (body != null && MarketplaceAccountWire.CapacityRejected(body))
						return MarketplaceAccountBeginFailure.Capacity;
				} catch { }
				return MarketplaceAccountBeginFailure.Conflict;
			}
			if (status == 429) return MarketplaceAccountBeginFailure.RateLimited;
			// Any unlisted status, such as 500, is Uncertain.
			return MarketplaceAccountBeginFailure.Uncertain;
		}
		internal static bool AtCapacity(MarketplaceAccountState state, int capacity)
		{
			if (capacity != 20 &&
			    capacity != 200)
				throw new InvalidOperationException("Marketplace capacity negotiation is unavailable.");
			// Listings, reservations and claims all count toward the limit; for example, 12 + 5 +
			// 3 = 20 reaches a limit of 20.
			return state.Listings.Length + state.Reservations.Length + state.Claims.Length >= capacity;
		}
	}
	internal sealed class MarketplaceAccountCapacityFailure : Exception { }
}
