/*
 * Shrinks a JSON catalogue by storing repeated object and array subtrees once. Encoding parses the
 * text with a strict, size-bounded parser and hashes each mid-sized subtree with SHA-256. Repeats
 * that save enough bytes go once into an "entries" array keyed by digest, and each occurrence in
 * "document" becomes a one-field reference object. Expanding checks digests, id order, use counts
 * and size budgets before splicing the values back, and encoding returns only after its output
 * expands to exactly the input text. A separate class checks a set of coverage counters against
 * fixed relations, and two small immutable pairs follow.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
namespace Beyond.Core {
/// <summary>
/// Every rejection, whether parse error, mismatch or exceeded budget, throws the
/// InvalidDataException built by Bad(), so callers never receive a partial result.
/// </summary>
public static class MarketplaceCataloguePools {
    /// <summary>
    /// Expand still reads this older format, whose markers use LegacyReferenceKey, but Encode only
    /// writes CurrentFormat or DiagnosticFormat.
    /// </summary>
    public const string Format = "beyond.marketplace.catalogue-pool-v1";
    public const string CurrentFormat = "beyond.marketplace.catalogue-pool-v2";
    /// <summary>
    /// Written and read only on the diagnostic path, whose document must carry the capture-only
    /// format checked in RequireCurrent.
    /// </summary>
    const string DiagnosticFormat = "beyond.marketplace.catalogue-pool-measure-v2";
    /// <summary>
    /// Keys of the one-field marker objects; encoded input may use only the key of its own format,
    /// and an expanded document may contain neither.
    /// </summary>
    const string LegacyReferenceKey = "$marketplaceCatalogueRef", ReferenceKey = "$r";
    /// <summary>
    /// Only subtrees whose UTF-8 text is between 256 bytes and 1 MiB are hashed or pooled, and a
    /// pool holds at most 32768 entries.
    /// </summary>
    const int MaximumAliases = 32768, MinimumEntryBytes = 256, MaximumEntryBytes = 1 << 20;
    /// <summary>
    /// Each nested subtree is hashed on its own, so the bytes hashed grow with nesting depth and
    /// can far exceed the document size; this caps the total.
    /// </summary>
    const long MaximumHashWork = 1L << 31;
    /// <summary>
    /// Throws on invalid text, so GetByteCount raises EncoderFallbackException for a lone
    /// surrogate.
    /// </summary>
    static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);
    /// <summary>
    /// Looks only at the literal opening, which must put "format" first with no whitespace; the
    /// rest of the text is not checked here.
    /// </summary>
    public static bool IsEncoded(string json) => json != null && (Prefix(json, Format) || Prefix(json, CurrentFormat));
    public static string Encode(string expanded) => EncodeCore(expanded, false);
    /// <summary>
    /// Runs a full diagnostic encode, round-trip check included, and returns the encoded size in
    /// UTF-8 bytes rather than the text.
    /// </summary>
    public static int MeasureCurrentCaptureBytes(string capture) {
        var output = EncodeCore(capture, true);
        return Utf8.GetByteCount(output);
    }
    /// <summary>
    /// Parses, groups equal subtrees by digest, chooses which to pool, writes the encoded text and
    /// then proves it by expanding it again.
    /// </summary>
    static string EncodeCore(string expanded, bool diagnostic) {
        // Limits here are 64 MiB, 8 million tokens and depth 64, and reference keys are rejected,
        // so an expanded document cannot already contain markers.
        var parser = new Parser(expanded, 1 << 26, 8000000, 64, false);
        RequireCurrent(parser.Root, diagnostic);
        var by = new Dictionary<string, Candidate>(StringComparer.Ordinal);
        long hashWork = 0;
        using (var sha = SHA256.Create())
            foreach (var node in parser.Nodes) {
                // The root is the whole document and is never pooled.
                if (node == parser.Root) continue;
                // Node spans run from the opening bracket to just past the closing one, so this is
                // the subtree's exact source text.
                int byteCount = Utf8.GetByteCount(expanded.AsSpan(node.Start, node.End - node.Start));
                if (byteCount < MinimumEntryBytes || byteCount > MaximumEntryBytes) continue;
                hashWork += byteCount;
                if (hashWork > MaximumHashWork) throw Bad();
                string digest = Hash(sha, expanded, node.Start, node.End - node.Start);
                Candidate candidate;
                if (by.TryGetValue(digest, out candidate)) {
                    // Equal digests must mean identical text; a real collision is rejected rather
                    // than merged.
                    if (node.End - node.Start != candidate.First.End - candidate.First.Start || string.CompareOrdinal(expanded, node.Start, expanded, candidate.First.Start, node.End - node.Start) != 0) throw Bad();
                    candidate.Nodes.Add(node);
                } else by.Add(digest, new Candidate(digest, node, byteCount));
            }
        var selected = new List<Candidate>();
        // Larger candidates go first, and an ancestor's text is always longer than its
        // descendant's, so ancestors are decided before anything inside them; the hash tie-break
        // keeps the choice deterministic.
        foreach (var candidate in by.Values.Where(c => c.Nodes.Count > 1).OrderByDescending(c => c.Bytes).ThenBy(c => c.Hash, StringComparer.Ordinal)) {
            // Occurrences inside an already pooled ancestor disappear with it and are not counted.
            var nodes = candidate.Nodes.Where(n => !Covered(n)).ToArray();
            // A marker is 73 characters. For 256 bytes used twice: 256×1 − 73×2 − 100 = 10, so it
            // is pooled; used three times it saves 512 − 219 − 100 = 193.
            long saved = (long)candidate.Bytes * (nodes.Length - 1) - (long)Marker(candidate.Hash).Length * nodes.Length - 100;
            if (nodes.Length < 2 || saved <= 0) continue;
            // Exceeding the alias cap throws rather than truncating, matching the cap Expand
            // enforces.
            if (selected.Count >= MaximumAliases) throw Bad();
            foreach (var node in nodes) {
                // Setting Selected is what makes later Covered calls skip this node's descendants.
                node.Selected = candidate;
                candidate.Selected.Add(node);
            }
            selected.Add(candidate);
        }
        var output = new BoundedText(1 << 24);
        output.Add("{\"format\":\"" + (diagnostic ? DiagnosticFormat : CurrentFormat) + "\",\"entries\":[");
        var firstPool = true;
        // Entries are written in ordinal id order because Expand rejects ids that are not strictly
        // ascending.
        foreach (Candidate candidate in selected.OrderBy(c => c.Hash, StringComparer.Ordinal)) {
            if (!firstPool) output.Add(",");
            firstPool = false;
            output.Add("{\"id\":\"" + candidate.Hash + "\",\"value\":");
            // The value is the verbatim text of the earliest occurrence, so smaller repeats nested
            // in it stay expanded; Expand rejects entries that contain markers.
            output.Add(expanded, candidate.First.Start, candidate.First.End - candidate.First.Start);
            output.Add("}");
        }
        output.Add("],\"document\":");
        // Only the root's span is copied, which drops surrounding whitespace; markers replace the
        // selected nodes in start order, and these never overlap because covered ones were
        // filtered out.
        Copy(output, expanded, parser.Root.Start, parser.Root.End, selected.SelectMany(c => c.Selected).OrderBy(n => n.Start), node => Marker(node.Selected.Hash));
        output.Add("}");
        string result = output.ToString(), source = expanded.Substring(parser.Root.Start, parser.Root.End - parser.Root.Start);
        // The encoding is returned only if it expands back to exactly the root's source text.
        if (!string.Equals(ExpandCore(result, diagnostic), source, StringComparison.Ordinal)) throw Bad();
        return result;
    }
    public static string Expand(string encoded) => ExpandCore(encoded, false);
    static string ExpandCore(string encoded, bool diagnostic) {
        if (encoded == null) throw Bad();
        // A diagnostic call accepts only DiagnosticFormat; otherwise the legacy format is used
        // when its prefix matches, and CurrentFormat in every other case.
        string expected = diagnostic ? DiagnosticFormat : Prefix(encoded, Format) ? Format : CurrentFormat;
        if (!Prefix(encoded, expected)) throw Bad();
        bool legacy = expected == Format;
        // Depth 66 is two levels beyond Encode's 64: the document sits one level under the
        // wrapper, and pooled values sit at depth 3 instead of at least 1.
        var parser = new Parser(encoded, 1 << 24, 2000000, 66, true, legacy ? LegacyReferenceKey : ReferenceKey);
        var root = Fields(parser.Root, "format", "entries", "document");
        // Count counts every item while Children holds only containers, so the last test rejects
        // any scalar in "entries".
        if (root["format"].Text != expected || root["entries"].Node is not { Kind: '[' } entries || root["document"].Node is not { Kind: '{' } document || entries.Children.Count > MaximumAliases || entries.Count != entries.Children.Count) throw Bad();
        RequireCurrent(document, diagnostic);
        var aliases = new Dictionary<string, Entry>(StringComparer.Ordinal);
        string previousPool = null;
        using (var sha = SHA256.Create())
            foreach (var item in entries.Children) {
                var fields = Fields(item, "id", "value");
                string id = fields["id"].Text;
                Node value = fields["value"].Node;
                // Ids must be strictly ascending, which also rules out duplicates and fixes a
                // single canonical order.
                if (!Digest(id) || value == null || previousPool != null && StringComparer.Ordinal.Compare(previousPool, id) >= 0) throw Bad();
                previousPool = id;
                int byteCount = Utf8.GetByteCount(encoded.AsSpan(value.Start, value.End - value.Start));
                // The value must hash to its own id and must not contain markers, so expansion
                // never recurses.
                if (byteCount < MinimumEntryBytes || byteCount > MaximumEntryBytes || Hash(sha, encoded, value.Start, value.End - value.Start) != id || HasReference(value))
                    throw Bad();
                if (!aliases.TryAdd(id, new Entry(value, byteCount))) throw Bad();
            }
        var refs = new List<Node>();
        // Starts from the document's encoded size and adds, per marker, the entry size minus the
        // marker size, e.g. a 300-byte entry replacing a 73-byte marker adds 227.
        long outputBytes = Utf8.GetByteCount(encoded.AsSpan(document.Start, document.End - document.Start));
        foreach (var node in parser.Nodes) {
            // Markers are only honoured inside the document; entry values were already rejected if
            // they held any.
            if (node.Marker == null || !IsInside(node, document)) continue;
            if (!aliases.TryGetValue(node.Marker, out Entry entry)) throw Bad();
            entry.Uses++;
            refs.Add(node);
            outputBytes += entry.Bytes - Utf8.GetByteCount(encoded.AsSpan(node.Start, node.End - node.Start));
            // The same 64 MiB limit that Encode places on its input.
            if (outputBytes > 1 << 26) throw Bad();
        }
        // Each entry must be referenced at least twice, the same minimum Encode applies when
        // choosing candidates.
        if (aliases.Values.Any(e => e.Uses < 2)) throw Bad();
        var output = new BoundedText(1 << 26);
        Copy(output, encoded, document.Start, document.End, refs.OrderBy(n => n.Start), node => { Node value = aliases[node.Marker].Value; return encoded.Substring(value.Start, value.End - value.Start); });
        var text = output.ToString();
        // Re-parsing with references disallowed rejects output that still holds reference keys or
        // breaks Encode's limits, and checks its format again.
        RequireCurrent(new Parser(text, 1 << 26, 8000000, 64, false).Root, diagnostic);
        return text;
    }
    /// <summary>
    /// True when any ancestor has been chosen for pooling.
    /// </summary>
    static bool Covered(Node node) { for (Node parent = node.Parent; parent != null; parent = parent.Parent) if (parent.Selected != null) return true; return false; }
    static bool IsInside(Node node, Node root) => node.Start >= root.Start && node.End <= root.End;
    /// <summary>
    /// Walks the whole subtree, looking for a marker on the node or any descendant.
    /// </summary>
    static bool HasReference(Node node) => node.Marker != null || node.Children.Any(HasReference);
    /// <summary>
    /// Fields exist only on objects at depth 2 or less, so this works for the parsed root and for
    /// the encoded document at depth 1.
    /// </summary>
    static void RequireCurrent(Node root, bool diagnostic) { if (root.Kind != '{' || root.Fields == null || !root.Fields.TryGetValue("format", out Slice format) || format.Text != (diagnostic ? "beyond.marketplace.pov616.capture-only-v2" : MarketplaceCatalogueProfiles.Current616.Format)) throw Bad(); }
    /// <summary>
    /// The object must hold exactly the named fields, no more and no fewer.
    /// </summary>
    static Dictionary<string, Slice> Fields(Node node, params string[] names) { if (node.Kind != '{' || node.Fields == null || node.Fields.Count != names.Length || names.Any(n => !node.Fields.ContainsKey(n))) throw Bad(); return node.Fields; }
    static string Marker(string id) => "{\"" + ReferenceKey + "\":\"" + id + "\"}";
    static bool Prefix(string json, string format) => json.StartsWith("{\"format\":\"" + format + "\",", StringComparison.Ordinal);
    /// <summary>
    /// Only 64 lowercase hex characters pass, the form Hash produces.
    /// </summary>
    static bool Digest(string id) => id?.Length == 64 && id.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f');
    /// <summary>
    /// SHA-256 of the substring's UTF-8 bytes, rendered as 64 lowercase hex characters.
    /// </summary>
    static string Hash(HashAlgorithm sha, string source, int start, int count) => BitConverter.ToString(sha.ComputeHash(Utf8.GetBytes(source.Substring(start, count)))).Replace("-", "").ToLowerInvariant();
    /// <summary>
    /// Copies source[start, end) to output, putting each node's replacement in place of its span.
    /// </summary>
    static void Copy(BoundedText output, string source, int start, int end, IEnumerable<Node> nodes, Func<Node, string> replacement) {
        int offset = start;
        foreach (var node in nodes) {
            // The nodes must be in ascending order, must not overlap and must lie within the
            // range.
            if (node.Start < offset || node.End > end) throw Bad();
            output.Add(source, offset, node.Start - offset);
            output.Add(replacement(node));
            offset = node.End;
        }
        output.Add(source, offset, end - offset);
    }
    static System.IO.InvalidDataException Bad() => new System.IO.InvalidDataException("The current catalogue pool is malformed, ambiguous or exceeds its bounded data budget.");
    /// <summary>
    /// One distinct subtree text: First is its earliest occurrence, since nodes are visited in
    /// document order; Nodes holds every occurrence and Selected the uncovered ones replaced by
    /// markers.
    /// </summary>
    sealed class Candidate {
        internal readonly string Hash;
        internal readonly Node First;
        internal readonly int Bytes;
        internal readonly List<Node> Nodes = new List<Node>(), Selected = new List<Node>();
        internal Candidate(string hash, Node node, int bytes) { Hash = hash; First = node; Bytes = bytes; Nodes.Add(node); }
    }
    /// <summary>
    /// A decoded pool value with its UTF-8 size and a count of the markers that name it.
    /// </summary>
    sealed class Entry {
        internal readonly Node Value;
        internal readonly int Bytes;
        internal int Uses;
        internal Entry(Node value, int bytes) { Value = value; Bytes = bytes; }
    }
    /// <summary>
    /// Node is set for object and array values; Text is set for strings only when retained; both
    /// are null for other scalars.
    /// </summary>
    readonly struct Slice { internal readonly Node Node; internal readonly string Text; internal Slice(Node node, string text) { Node = node; Text = text; } }
    sealed class Node {
        internal readonly int Start;
        /// <summary>
        /// End is the offset just past the closing bracket; Count is the number of members or items
        /// parsed.
        /// </summary>
        internal int End, Count;
        internal readonly char Kind;
        internal readonly Node Parent;
        internal readonly List<Node> Children = new List<Node>();
        /// <summary>
        /// Filled only for objects at depth 2 or less, keyed by member name.
        /// </summary>
        internal Dictionary<string, Slice> Fields;
        /// <summary>
        /// Set when the object is a reference marker, holding the digest it names.
        /// </summary>
        internal string Marker;
        internal Candidate Selected;
        internal Node(int start, char kind, Node parent) { Start = start; Kind = kind; Parent = parent; }
    }
    /// <summary>
    /// Accumulates text while counting UTF-8 bytes and throws before the count could pass the
    /// maximum.
    /// </summary>
    sealed class BoundedText {
        readonly int _maximum;
        int _bytes;
        readonly StringBuilder _text = new StringBuilder();
        internal BoundedText(int maximum) => _maximum = maximum;
        internal void Add(string value) => Add(value, 0, value.Length);
        internal void Add(string value, int start, int count) {
            int byteCount = Utf8.GetByteCount(value.AsSpan(start, count));
            // Comparing against the remaining room avoids overflowing the running total.
            if (byteCount > _maximum - _bytes) throw Bad();
            _bytes += byteCount;
            _text.Append(value, start, count);
        }
        public override string ToString() => _text.ToString();
    }
    /// <summary>
    /// Strict recursive-descent JSON parser that records each object and array as a Node with
    /// source offsets, enforcing limits on size, token count, depth and string length.
    /// </summary>
    sealed class Parser {
        readonly string _source;
        readonly int _tokensMaximum, _depthMaximum;
        readonly bool _references;
        readonly string _referenceKey;
        int _offset, _tokens;
        internal readonly Node Root;
        internal readonly List<Node> Nodes = new List<Node>();
        internal Parser(string source, int bytes, int tokens, int depth, bool references, string referenceKey = null) {
            // The source must be at least "{}" long, within the size limit and free of a leading
            // byte order mark.
            if (source == null || source.Length < 2 || source.Length > bytes || source[0] == '\uFEFF') throw Bad();
            // A lone surrogate makes the UTF-8 count throw, which is turned into the same
            // rejection.
            try { if (Utf8.GetByteCount(source) > bytes) throw Bad(); } catch (EncoderFallbackException) { throw Bad(); }
            // The root must be an object or array, and only whitespace may follow it.
            _source = source; _tokensMaximum = tokens; _depthMaximum = depth; _references = references; _referenceKey = referenceKey; Space(); Root = Value(null, 0, true).Node ?? throw Bad(); Space(); if (_offset != source.Length) throw Bad();
        }
        /// <summary>
        /// One token per value, per member name and per container close.
        /// </summary>
        void Token() { if (++_tokens > _tokensMaximum) throw Bad(); }
        Slice Value(Node parent, int depth, bool retainText = false) {
            if (depth > _depthMaximum) throw Bad();
            Token(); Space(); if (_offset >= _source.Length) throw Bad();
            char c = _source[_offset];
            switch (c) {
                case '"': return new Slice(null, Text(retainText));
                case '{':
                case '[':
                    // A container cannot sit at the depth limit itself, though a scalar may.
                    if (depth >= _depthMaximum) throw Bad();
                    var node = new Node(_offset, c, parent);
                    Nodes.Add(node);
                    if (parent != null) parent.Children.Add(node);
                    // Members are kept by name only near the root, where Fields and RequireCurrent
                    // need them.
                    bool retainChildren = c == '{' && depth <= 2;
                    if (retainChildren) node.Fields = new Dictionary<string, Slice>(StringComparer.Ordinal);
                    _offset++; Space();
                    char end = c == '{' ? '}' : ']';
                    var names = c == '{' ? new HashSet<string>(StringComparer.Ordinal) : null;
                    if (_offset < _source.Length && _source[_offset] == end) { _offset++; Token(); node.End = _offset; return new Slice(node, null); }
                    while (true) {
                        string name = null;
                        if (c == '{') {
                            Token(); name = Text(true);
                            // Duplicate member names are rejected, so Fields lookups are
                            // unambiguous.
                            if (!names.Add(name)) throw Bad();
                            Space();
                            if (_offset >= _source.Length || _source[_offset++] != ':') throw Bad();
                        }
                        // Either reference key is noticed whatever the mode, so a wrong or
                        // disallowed key can be rejected below.
                        bool reference = name == ReferenceKey || name == LegacyReferenceKey;
                        Slice item = Value(node, depth + 1, retainChildren || reference);
                        node.Count++;
                        if (retainChildren) node.Fields.Add(name, item);
                        if (reference) {
                            // A marker is valid only when references are allowed, the key matches
                            // this format's key, and the value is a digest string rather than a
                            // container.
                            if (!_references || name != _referenceKey || !Digest(item.Text) || item.Node != null) throw Bad();
                            node.Marker = item.Text;
                        }
                        Space();
                        if (_offset >= _source.Length) throw Bad();
                        char delimiter = _source[_offset++];
                        if (delimiter == end) break;
                        if (delimiter != ',') throw Bad();
                        Space();
                    }
                    Token(); node.End = _offset;
                    // A marker object may hold no member besides its reference.
                    if (node.Marker != null && names.Count != 1) throw Bad();
                    return new Slice(node, null);
                case 't': Literal("true"); return new Slice(null, null);
                case 'f': Literal("false"); return new Slice(null, null);
                case 'n': Literal("null"); return new Slice(null, null);
                default: Number(); return new Slice(null, null);
            }
        }
        void Space() { while (_offset < _source.Length && (_source[_offset] == ' ' || _source[_offset] == '\t' || _source[_offset] == '\r' || _source[_offset] == '\n')) _offset++; }
        void Literal(string value) { foreach (char expected in value) { if (_offset >= _source.Length || _source[_offset++] != expected) throw Bad(); } }
        /// <summary>
        /// Reads a quoted string, unescaping only when retain is true, and returns null otherwise.
        /// </summary>
        string Text(bool retain) {
            if (_offset >= _source.Length || _source[_offset++] != '"') throw Bad();
            int start = _offset;
            var text = retain ? new StringBuilder() : null;
            while (_offset < _source.Length) {
                // Caps the raw string at 16384 characters before reading further, and again at
                // 16384 UTF-8 bytes once it closes.
                if (_offset - start > 16384) throw Bad();
                char c = _source[_offset++];
                if (c == '"') {
                    if (Utf8.GetByteCount(_source.AsSpan(start, _offset - start - 1)) > 16384) throw Bad();
                    return text?.ToString();
                }
                if (c < ' ' || char.IsSurrogate(c)) throw Bad();
                if (c != '\\') { text?.Append(c); continue; }
                if (_offset >= _source.Length) throw Bad();
                c = _source[_offset++];
                switch (c) {
                    case '"': case '\\': case '/': break;
                    case 'b': c = '\b'; break;
                    case 'f': c = '\f'; break;
                    case 'n': c = '\n'; break;
                    case 'r': c = '\r'; break;
                    case 't': c = '\t'; break;
                    case 'u':
                        int code = 0;
                        for (int i = 0; i < 4; i++) { if (_offset >= _source.Length) throw Bad(); int digit = Hex(_source[_offset++]); if (digit < 0) throw Bad(); code = code * 16 + digit; }
                        c = (char)code; if (char.IsSurrogate(c)) throw Bad(); break;
                    default: throw Bad();
                }
                text?.Append(c);
            }
            throw Bad();
        }
        /// <summary>
        /// Consumes one JSON number without converting it: optional minus, no leading zeros, an
        /// optional fraction and exponent that need at least one digit, and at most 128 characters.
        /// </summary>
        void Number() {
            int start = _offset;
            if (_source[_offset] == '-') _offset++;
            if (_offset >= _source.Length) throw Bad();
            if (_source[_offset] == '0') _offset++;
            else {
                if (!(_source[_offset] >= '1' && _source[_offset] <= '9')) throw Bad();
                while (_offset < _source.Length && Digit(_source[_offset])) _offset++;
            }
            if (_offset < _source.Length && _source[_offset] == '.') { _offset++; int first = _offset; while (_offset < _source.Length && Digit(_source[_offset])) _offset++; if (_offset == first) throw Bad(); }
            if (_offset < _source.Length && (_source[_offset] == 'e' || _source[_offset] == 'E')) {
                _offset++; if (_offset < _source.Length && (_source[_offset] == '+' || _source[_offset] == '-')) _offset++;
                int first = _offset; while (_offset < _source.Length && Digit(_source[_offset])) _offset++;
                if (_offset == first) throw Bad();
            }
            if (_offset - start > 128) throw Bad();
        }
        static bool Digit(char c) => c is >= '0' and <= '9';
        /// <summary>
        /// Value of a hex digit in either case, or −1 for any other character.
        /// </summary>
        static int Hex(char c) => Digit(c) ? c - '0' : c is >= 'a' and <= 'f' ? c - 'a' + 10 : c is >= 'A' and <= 'F' ? c - 'A' + 10 : -1;
    }
}
/// <summary>
/// Checks a set of catalogue coverage counters against fixed bounds and relations between them.
/// </summary>
public static class MarketplaceCatalogueCoverage {
    public static System.Collections.ObjectModel.ReadOnlyCollection<string> Counters { get; } = Array.AsReadOnly(new[] { "registryDonors", "registryAffixes", "capturedDonors", "capturedAffixes", "unsupportedDonors", "skippedDonors", "skippedAffixes", "excludedNonMarketDonors", "affixBytes", "donorBytes", "rowBytes", "largestRowBytes", "unboundRegistryDonors", "boundRegistryDonors", "canonicalRegistryDonors", "conflictingRegistryDonors" });
    public const string WhitelistScope = "reviewed-whitelist";
    public static bool ValidWhitelist(IReadOnlyDictionary<string, long> values, int donors, int affixes) {
        // Exactly the 16 listed keys, none negative, with donors from 1 to 4096 and affixes from
        // 2336 to 4096.
        if (values == null || values.Count != Counters.Count || Counters.Any(key => !values.ContainsKey(key)) || values.Values.Any(value => value < 0) || donors is < 1 or > 4096 || affixes is < 2336 or > 4096) return false;
        foreach (string key in new[] { "registryDonors", "registryAffixes", "capturedDonors", "capturedAffixes", "unsupportedDonors", "skippedDonors", "skippedAffixes", "excludedNonMarketDonors", "unboundRegistryDonors", "boundRegistryDonors", "canonicalRegistryDonors", "conflictingRegistryDonors" }) if (values[key] > 4096) return false;
        foreach (string key in new[] { "affixBytes", "donorBytes", "rowBytes", "largestRowBytes" }) if (values[key] > 1 << 26) return false;
        // Example: 10 captured, 2 unsupported, 3 skipped and 1 excluded donors require 16 registry
        // donors and canonical between 13 and 16; with 2400 affixes, 4800 affix bytes and 20 donor
        // bytes, rowBytes must be 4800 + 20 + 2400 + 10 = 7230.
        return values["registryDonors"] >= 1 && values["registryDonors"] == values["capturedDonors"] + values["unsupportedDonors"] + values["skippedDonors"] + values["excludedNonMarketDonors"] && values["registryAffixes"] == affixes && values["capturedAffixes"] == affixes && values["capturedDonors"] == donors && values["skippedAffixes"] == 0 && values["conflictingRegistryDonors"] == 0 && values["canonicalRegistryDonors"] <= values["registryDonors"] && values["canonicalRegistryDonors"] >= values["capturedDonors"] + values["unsupportedDonors"] + values["excludedNonMarketDonors"] && values["registryDonors"] - values["canonicalRegistryDonors"] <= values["skippedDonors"] && values["boundRegistryDonors"] <= values["unboundRegistryDonors"] && values["unboundRegistryDonors"] <= values["registryDonors"] && values["unboundRegistryDonors"] - values["boundRegistryDonors"] <= values["skippedDonors"] && values["boundRegistryDonors"] <= values["canonicalRegistryDonors"] && values["affixBytes"] >= 2L * affixes && values["donorBytes"] >= 2L * donors && values["rowBytes"] == values["affixBytes"] + values["donorBytes"] + affixes + donors && values["largestRowBytes"] >= 2 && values["largestRowBytes"] <= Math.Max(values["affixBytes"], values["donorBytes"]);
    }
}
/// <summary>
/// Immutable pair of a prefab and a kind string.
/// </summary>
public sealed class MarketplaceCatalogueRootEntry {
    public string Prefab { get; }
    public string Kind { get; }
    public MarketplaceCatalogueRootEntry(string prefab, string kind) { Prefab = prefab; Kind = kind; }
}
/// <summary>
/// Immutable pair of a prefab and the reason string recorded with it.
/// </summary>
public sealed class MarketplaceCatalogueQuarantineEntry {
    public string Prefab { get; }
    public string Reason { get; }
    public MarketplaceCatalogueQuarantineEntry(string prefab, string reason) { Prefab = prefab; Reason = reason; }
}
}
