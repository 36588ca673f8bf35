/*
 * Serializable records for a character's bank balance and for a single transfer, each carrying a
 * revision counter; transfers start in the waiting state.
 */
using System;

namespace Beyond.Core
{
	[Serializable] public sealed class BankAccount
	{
		public string character = "";
		public int balance;
		public long revision;
		public long dismissedBefore;
	}

	[Serializable] public sealed class BankTransfer
	{
		public string character = "";
		public int amount;
		public int moved;
		public bool confirmed;
		public int beforeBalance;
		public long revision;
		public string transaction = "";
		public string kind = "";
		public string state = "waiting";
	}
}
