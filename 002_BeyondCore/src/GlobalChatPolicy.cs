/*
 * Stateless rules for a global chat: size limits, an age check for received messages, a text
 * sanitizer and a room chooser. ValidText accepts only text that Plain would return unchanged, so
 * sanitizing and validating follow the same rules.
 */
namespace Beyond.Core;

using System;
using System.Globalization;
using System.Text;

public static class GlobalChatPolicy
{
    public const int TextLimit = 300, NameLimit = 32, CacheLimit = 100, RoomCapacity = 250,
        PassiveMessageLimit = 3;
    public const double PassiveMessageSeconds = 120;

    /// <summary>Accepts only messages from a known sender that arrived within the passive replay
    /// window.</summary>
    public static bool RecentMessage(ulong sender, double receivedAt, double now) =>
        sender != 0 && !double.IsNaN(receivedAt) && !double.IsInfinity(receivedAt) &&
        !double.IsNaN(now) && !double.IsInfinity(now) && receivedAt >= 0 && now >= receivedAt &&
        now - receivedAt < PassiveMessageSeconds;

    /// <summary>Produces the only text that may be rendered with Unity rich-text markup enabled.</summary>
    public static string Plain(string value, int maximum)
    {
        // Null, empty input or a non-positive limit yields an empty string.
        if (string.IsNullOrEmpty(value) || maximum <= 0) return "";
        var result = new StringBuilder(Math.Min(maximum, value.Length));
        var accepted = 0;
        // maximum counts accepted characters, and a valid surrogate pair counts as one. The output
        // can therefore be longer in UTF-16 units than maximum.
        for (var index = 0; index < value.Length && accepted < maximum; index++)
        {
            var c = value[index];
            if (char.IsHighSurrogate(c))
            {
                if (index + 1 < value.Length && char.IsLowSurrogate(value[index + 1]))
                {
                    result.Append(c).Append(value[++index]);
                    accepted++;
                }
                // An unpaired high surrogate is dropped, and the next line drops a stray low
                // surrogate the same way.
                continue;
            }
            if (char.IsLowSurrogate(c)) continue;
            // Tabs, newlines and other whitespace become plain spaces. Angle brackets, control
            // characters and format characters are dropped, so no rich-text tag can form.
            if (char.IsWhiteSpace(c) && c != ' ')
            {
                result.Append(' ');
                accepted++;
            }
            else if (!char.IsControl(c) && char.GetUnicodeCategory(c) != UnicodeCategory.Format &&
                     c is not '<' and not '>')
            {
                result.Append(c);
                accepted++;
            }
        }
        // Trimming happens after the limit is applied, so leading spaces still use up the budget.
        // For example, "  hi" with maximum 3 yields "h".
        return result.ToString().Trim();
    }
    /// <summary>
    /// Leading or trailing spaces, tabs, brackets or text over 300 characters all make Plain's
    /// result differ, so such text fails.
    /// </summary>
    public static bool ValidText(string value) => !string.IsNullOrWhiteSpace(value) &&
        value.Length <= 200 * 3 && Plain(value, TextLimit) == value;

    /// <summary>Returns the lowest-id populated room with free seats. Once in a room, only a lower-id
    /// room that keeps ten seats free after adding <paramref name="sourceMembers"/> is chosen.</summary>
    public static ulong SelectRoom(System.Collections.Generic.IEnumerable<Room> rooms, ulong current, int sourceMembers)
    {
        // Starting from current means the caller stays put when no room qualifies. With current 0
        // and no usable room, 0 is returned.
        var target = current;
        foreach (var room in rooms)
        {
            // Only rooms with capacity exactly 250 are considered. For example, from room 9 with 5
            // members moving, a lower room holding 236 is rejected (241 > 240), while one holding
            // 235 is accepted.
            if (room.Id == 0 || room.Capacity != RoomCapacity || room.Members < 1 ||
                room.Members >= room.Capacity || current != 0 && (room.Id >= current ||
                room.Members + sourceMembers > room.Capacity - 10)) continue;
            if (target == 0 || room.Id < target) target = room.Id;
        }
        return target;
    }

    public readonly struct Room(ulong id, int members, int capacity)
    {
        public ulong Id { get; } = id;
        public int Members { get; } = members;
        public int Capacity { get; } = capacity;
    }
}
