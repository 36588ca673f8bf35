/*
 * Keeps a process-wide, case-insensitive count of leases per full path so other code can ask
 * whether a journal path is still held open. Acquire increments the count under a single lock and
 * returns a lease whose first Dispose decrements it and removes the entry at zero; later Dispose
 * calls do nothing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace Beyond.Plugin.Integration;

internal static class LiveJournalPaths
{
    private static readonly object Gate = new object();
    private static readonly Dictionary<string, int> OpenPaths = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

    internal static IDisposable Acquire(string path)
    {
        string physical = Path.GetFullPath(path);
        Lease lease = new Lease(physical);
        lock (Gate)
        {
            // A missing key reads as zero, and checked makes a count overflow throw instead of
            // wrapping.
            OpenPaths.TryGetValue(physical, out int count);
            OpenPaths[physical] = checked(count + 1);
        }
        return lease;
    }

    internal static bool IsOpen(string path)
    {
        string physical = Path.GetFullPath(path);
        lock (Gate) return OpenPaths.ContainsKey(physical);
    }

    private sealed class Lease : IDisposable
    {
        private readonly string _path;
        private int _released;

        internal Lease(string path) => _path = path;

        public void Dispose()
        {
            // Interlocked.Exchange lets only the first Dispose, even among racing threads, release
            // the count.
            if (Interlocked.Exchange(ref _released, 1) != 0) return;
            lock (Gate)
            {
                if (!OpenPaths.TryGetValue(_path, out int count)) return;
                if (count == 1) OpenPaths.Remove(_path);
                else OpenPaths[_path] = count - 1;
            }
        }
    }
}
