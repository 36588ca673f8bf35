// Plain stand-in for the game (assembly_valheim), written from this project's calls: assembly settings.
using System.Runtime.CompilerServices;

// The game's per-object state fields are not public (reflection over public fields must not see them), yet
// the plug-in reads some of them by name as it would through a publicised reference; these assemblies may.
[assembly: InternalsVisibleTo("Beyond")]
[assembly: InternalsVisibleTo("Beyond.Tests")]
[assembly: InternalsVisibleTo("BeyondHost")]
[assembly: InternalsVisibleTo("Jotunn")]
[assembly: InternalsVisibleTo("PathOfValheiman")]
