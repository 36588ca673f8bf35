/*
 * Turns text into a single line of at most 200 characters; null becomes empty.
 */
namespace Beyond.Plugin.Runtime;

static class EntryDiagnosticText
{
    internal static string Clean(string value)
    {
        string text = (value ?? "").Replace('\r', ' ').Replace('\n', ' ');
        return text.Length <= 200 ? text : text.Substring(0, 200);
    }
}
