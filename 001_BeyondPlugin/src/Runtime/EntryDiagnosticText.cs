/*
 * Turns text into one diagnostic line: null becomes empty, CR and LF become spaces, and only the
 * first 200 characters are kept.
 */
using Beyond.Core;
using Beyond.Plugin.Integration;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Beyond.Plugin.Runtime;

internal static class EntryDiagnosticText
{
    internal static string Clean(string value)
    {
        var text = (value ?? "").Replace('\r', ' ').Replace('\n', ' ');
        return text.Length <= 200 ? text : text[..200];
    }
}
