/*
 * Remembers rooms to avoid for five minutes after Avoid, and Allowed reports whether a room is
 * free of that cooldown. Expired entries are pruned on every call. When 256 entries are held, the
 * one with the earliest expiry is evicted to make space, with the lowest id winning ties.
 */
namespace Beyond.Core;
using System.Collections.Generic;

public sealed class GlobalChatRoomGuard
{
    public const int Capacity=256;
    public const double CooldownSeconds=300;
    readonly Dictionary<ulong,double> _until=new();
    readonly List<ulong> _expired=new(Capacity);

    public int Count => _until.Count;
    public bool Allowed(ulong room,double now)
    {
        if (room == 0 || !ValidTime(now)) return false;
        Expire(now); return !_until.ContainsKey(room);
    }
    public void Avoid(ulong room,double now)
    {
        if (room == 0 || !ValidTime(now)) return;
        Expire(now);
        if (!_until.ContainsKey(room) && _until.Count >= Capacity)
        {
            ulong oldest=0; var oldestUntil=double.MaxValue;
            foreach (var entry in _until) if (entry.Value < oldestUntil || entry.Value == oldestUntil && entry.Key < oldest)
            { oldest=entry.Key; oldestUntil=entry.Value; }
            // Room 0 is never stored, so oldest stays 0 only when no entry was found.
            if (oldest != 0) _until.Remove(oldest);
        }
        // Avoiding a room that is already listed restarts its cooldown.
        _until[room]=now+CooldownSeconds;
    }
    void Expire(double now)
    {
        _expired.Clear();
        foreach (var entry in _until) if (entry.Value <= now) _expired.Add(entry.Key);
        foreach (var room in _expired) _until.Remove(room);
    }
    static bool ValidTime(double value) => value >= 0 && !double.IsNaN(value) && !double.IsInfinity(value) && value <= double.MaxValue;
}
