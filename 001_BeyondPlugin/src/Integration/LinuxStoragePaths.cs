/*
 * Answers two Linux questions through libc: whether the running process is the dedicated server
 * with its BepInEx folder beside it, and what physical path and device/inode identity a storage
 * path resolves to. Resolve pins the target with an O_PATH descriptor, reads its type and inode
 * through statx on that descriptor, and reads the path back from /proc/self/fd, so both facts
 * describe the same opened object. Failures surface as IOException naming the path.
 */
using System;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace Beyond.Plugin.Integration;

internal static class LinuxStoragePaths
{
    internal static bool Available => RuntimeInformation.IsOSPlatform(OSPlatform.Linux);

    [DllImport("libc", SetLastError = true)] private static extern int open(string path, int flags);
    [DllImport("libc", SetLastError = true)] private static extern int close(int descriptor);
    [DllImport("libc", SetLastError = true)] private static extern nint readlink(string path, byte[] buffer, nuint length);
    [DllImport("libc", SetLastError = true)] private static extern int statx(int descriptor, string path, int flags, uint mask, out Statx result);

    /// <summary>
    /// Reads the executable path from /proc/self/exe; I/O errors or a libc without the needed entry
    /// points answer false rather than throwing.
    /// </summary>
    internal static bool DedicatedServer(string bepinexRoot)
    {
        if (!Available) return false;
        try { return DedicatedInstallation(ReadLink("/proc/self/exe"), bepinexRoot); }
        catch (IOException) { return false; }
        catch (DllNotFoundException) { return false; }
        catch (EntryPointNotFoundException) { return false; }
    }

    /// <summary>
    /// Pure path check: the executable must be named valheim_server.x86_64, and the root, without
    /// trailing separators, must be BepInEx or bepinex/BepInEx in the executable's directory,
    /// compared case-sensitively.
    /// </summary>
    internal static bool DedicatedInstallation(string executable, string bepinexRoot)
    {
        if (!Path.IsPathFullyQualified(executable) || !Path.IsPathFullyQualified(bepinexRoot)
            || Path.GetFileName(executable) != "valheim_server.x86_64") return false;
        string directory = Path.GetDirectoryName(Path.GetFullPath(executable))!;
        string root = Path.GetFullPath(bepinexRoot)
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        return string.Equals(root, Path.Combine(directory, "BepInEx"), StringComparison.Ordinal)
            || string.Equals(root, Path.Combine(directory, "bepinex", "BepInEx"), StringComparison.Ordinal);
    }

    /// <summary>
    /// A one-byte buffer suffices because only success matters. ENOENT (2), ENOTDIR (20) and EINVAL
    /// (22, not a symbolic link) mean the path is not a link; other errors throw.
    /// </summary>
    internal static bool IsLink(string path)
    {
        byte[] buffer = new byte[1];
        if ((long)readlink(path, buffer, 1) >= 0) return true;
        int error = Marshal.GetLastWin32Error();
        if (error == 2 || error == 20 || error == 22) return false;
        throw Failure("inspect a storage link", path, error);
    }

    internal static string Resolve(string path, out string physical, bool directory)
    {
        int descriptor = -1;
        try
        {
            descriptor = open(path, 0x200000 /*O_PATH*/ | 0x80000 /*O_CLOEXEC*/);
            if (descriptor < 0) throw Failure("open storage root", path, Marshal.GetLastWin32Error());
            // AT_EMPTY_PATH with an empty path makes statx describe the descriptor itself, and
            // mask 0x101 requests file type and inode.
            if (statx(descriptor, "", 0x1000 /*AT_EMPTY_PATH*/, 0x101 /*TYPE|INO*/, out Statx native) != 0)
                throw Failure("identify storage root", path, Marshal.GetLastWin32Error());
            // Both requested fields must come back with a nonzero inode, and when directory is
            // true the file-type bits must be S_IFDIR.
            if ((native.Mask & 0x101) != 0x101 || native.Inode == 0
                || (directory && (native.Mode & 0xf000) != 0x4000))
                throw new IOException("Linux cannot prove Beyond storage directory identity; originals retained: " + path);
            // The kernel's link for the open descriptor gives the path of the exact object pinned
            // above; a " (deleted)" suffix means it was unlinked.
            physical = ReadLink("/proc/self/fd/" + descriptor.ToString(CultureInfo.InvariantCulture));
            if (!physical.StartsWith("/", StringComparison.Ordinal) || physical.EndsWith(" (deleted)", StringComparison.Ordinal))
                throw new IOException("Linux returned an unavailable Beyond storage location; originals retained: " + path);
            // Example: physical /srv/x on device 8:1 with inode 0x1234 yields
            // "/srv/x|00000008:00000001|0000000000001234".
            return physical + "|" + native.DeviceMajor.ToString("X8") + ":"
                + native.DeviceMinor.ToString("X8") + "|" + native.Inode.ToString("X16");
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        { throw new IOException("Linux cannot verify linked Beyond storage. A runtime with statx and /proc is required; originals retained: " + path, ex); }
        finally { if (descriptor >= 0) close(descriptor); }
    }

    /// <summary>
    /// readlink adds no terminator and truncates silently, so a result filling the whole 32768-byte
    /// buffer is treated as failure; the bytes are decoded as strict UTF-8 and any NUL is rejected.
    /// </summary>
    private static string ReadLink(string path)
    {
        byte[] buffer = new byte[32768];
        long count = (long)readlink(path, buffer, (nuint)buffer.Length);
        if (count <= 0 || count >= buffer.Length) throw Failure("resolve storage root", path, Marshal.GetLastWin32Error());
        string value = new UTF8Encoding(false, true).GetString(buffer, 0, (int)count);
        if (value.IndexOf('\0') >= 0) throw new IOException("Invalid Linux Beyond storage location; originals retained: " + path);
        return value;
    }

    private static IOException Failure(string action, string path, int error)
        => new IOException("Linux cannot " + action + "; originals retained: " + path
            + " (system error " + error.ToString(CultureInfo.InvariantCulture) + ").");

    /// <summary>
    /// Explicit offsets follow the kernel struct statx fields stx_mask, stx_mode, stx_ino,
    /// stx_dev_major and stx_dev_minor, and the 256-byte size covers the whole structure statx
    /// writes.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 256)]
    private struct Statx
    {
        [FieldOffset(0)] internal uint Mask;
        [FieldOffset(28)] internal ushort Mode;
        [FieldOffset(32)] internal ulong Inode;
        [FieldOffset(136)] internal uint DeviceMajor;
        [FieldOffset(140)] internal uint DeviceMinor;
    }
}
