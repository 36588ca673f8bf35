/*
 * Immutable record of one received Global-channel chat message, with every value fixed by the
 * constructor. At creation it captures the local wall-clock time as text and GlobalChatService.Now
 * as ReceivedAt.
 */
namespace Beyond.Plugin.Integration
{
    using System;
    using System.Globalization;

    /// <summary>One live Global-channel chat row.</summary>
    internal sealed class GlobalChatEntry
    {
        internal GlobalChatEntry(ulong sender, string name, string text, string id)
        {
            Sender = sender;
            Name = name;
            Text = text;
            Id = id;
            // Invariant culture keeps the 24-hour form, such as "14:05", independent of the user's
            // locale.
            TimeText = DateTime.Now.ToString("HH:mm", CultureInfo.InvariantCulture);
            ReceivedAt = GlobalChatService.Now;
        }

        /// <summary>Monotonic seconds (GlobalChatService.Now) when the row was received.</summary>
        public double ReceivedAt
        {
            get;
        }

        public ulong Sender
        {
            get;
        }
        public string Name
        {
            get;
        }
        public string Text
        {
            get;
        }
        public string TimeText
        {
            get;
        }
        public string Id
        {
            get;
        }
    }
}
