/*
 * Checks that a string holds exactly one strict JSON value without building any objects, and
 * throws InvalidDataException at the first problem. Check runs a recursive descent over local
 * functions that share one read offset and one running token count. Value picks String, the
 * container loop, a literal or NumberOrReject from the first character, and each helper leaves
 * offset just past what it consumed. After the top value, only whitespace may remain.
 */
using System;
using System.IO;
using BepInEx;
using HarmonyLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Beyond.Plugin.Integration
{
    internal static class MarketplaceItemsJsonSyntax
    {
        // Accepts strict JSON text and rejects excessive depth, token count, number length and escaped surrogates
        internal static void Check(string json, int maximumDepth = 12, int maximumTokens = 8192)
        {
            // tokens counts every value parsed, including each array element and object member
            // value, but not member keys.
            int offset = 0, tokens = 0;
            Space(); Value(0); Space();
            if (offset != json.Length) Reject();

            bool Digit(char c) => c is >= '0' and <= '9';
            bool Hex(char c) => Digit(c) || c is >= 'a' and <= 'f' or >= 'A' and <= 'F';
            void Reject() => throw new InvalidDataException("Marketplace item text is not strict JSON.");
            void Space() { while (offset < json.Length && json[offset] is ' ' or '\t' or '\r' or '\n') offset++; }
            void Value(int depth)
            {
                // The top value has depth 0 and each container adds one, so with the default of 12
                // a value nested inside thirteen containers is rejected.
                if (depth > maximumDepth || ++tokens > maximumTokens) Reject();
                Space();
                if (offset == json.Length) Reject();
                char c = json[offset];
                if (c == '"') { String(); return; }
                if (c is '{' or '[')
                {
                    offset++; Space();
                    char close = c == '{' ? '}' : ']';
                    // An empty object or array closes at once, so its contents add no token.
                    if (offset < json.Length && json[offset] == close) { offset++; return; }
                    while (true)
                    {
                        // Inside an object, each member needs a string key and a colon before its
                        // value.
                        if (c == '{') { String(); Space(); if (offset == json.Length || json[offset++] != ':') Reject(); }
                        Value(depth + 1);
                        Space();
                        if (offset == json.Length) Reject();
                        char next = json[offset++];
                        if (next == close) return;
                        // A trailing comma fails too, because after the comma the closing
                        // character is neither a key nor a valid value start.
                        if (next != ',') Reject();
                        Space();
                    }
                }
                if (c == 't')
                    foreach (char expected in "true") { if (offset == json.Length || json[offset++] != expected) Reject(); }
                else if (c == 'f')
                    foreach (char expected in "false") { if (offset == json.Length || json[offset++] != expected) Reject(); }
                else if (c == 'n')
                    foreach (char expected in "null") { if (offset == json.Length || json[offset++] != expected) Reject(); }
                else NumberOrReject();
            }
            void String()
            {
                if (offset == json.Length || json[offset++] != '"') Reject();
                while (true)
                {
                    if (offset == json.Length) Reject();
                    char c = json[offset++];
                    if (c == '"') return;
                    // Raw control characters below 0x20 must be escaped.
                    if (c < 0x20) Reject();
                    if (c != '\\') continue;
                    if (offset == json.Length) Reject();
                    c = json[offset++];
                    if (c is '"' or '\\' or '/' or 'b' or 'f' or 'n' or 'r' or 't') continue;
                    if (c != 'u') Reject();
                    uint value = 0;
                    for (int i = 0; i < 4; i++)
                    {
                        if (offset == json.Length || !Hex(json[offset])) Reject();
                        char h = json[offset++];
                        // (h | 32) lowercases an ASCII letter, so 'F' and 'f' both give 15, and
                        // four digits build a value from 0 to 0xFFFF.
                        value = value * 16 + (char)(h <= '9' ? h - '0' : (h | 32) - 'a' + 10);
                    }
                    if (value is >= 0xd800 and <= 0xdfff) Reject();
                }
            }
            void NumberOrReject()
            {
                int start = offset;
                if (json[offset] == '-') offset++;
                if (offset == json.Length) Reject();
                // A leading zero takes no further digits, so in "01" the '1' is left over and the
                // caller rejects it.
                if (json[offset] == '0') offset++;
                else if (json[offset] is >= '1' and <= '9') do offset++; while (offset < json.Length && Digit(json[offset]));
                else Reject();
                if (offset < json.Length && json[offset] == '.')
                {
                    offset++;
                    int fraction = offset;
                    while (offset < json.Length && Digit(json[offset])) offset++;
                    // A dot or exponent must be followed by at least one digit, so "1." and "1e+"
                    // fail.
                    if (offset == fraction) Reject();
                }
                if (offset < json.Length && (json[offset] is 'e' or 'E'))
                {
                    offset++;
                    if (offset < json.Length && json[offset] is '+' or '-') offset++;
                    int exponent = offset;
                    while (offset < json.Length && Digit(json[offset])) offset++;
                    if (offset == exponent) Reject();
                }
                // The 128-character limit covers the sign, integer part, fraction and exponent
                // together.
                if (offset - start > 128) Reject();
            }
        }
    }
}
