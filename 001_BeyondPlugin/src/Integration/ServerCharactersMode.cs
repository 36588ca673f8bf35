/*
 * Lists the five values ServerCharactersMode can take.
 */
#nullable enable
namespace Beyond.Plugin.Integration;

internal enum ServerCharactersMode { Inactive, Loading, Enforced, BackupOnly, Hardcore }
