/*
 * Builds a repeatable 32-hex-digit id from a run and a kind. It hashes the prefixed text with
 * SHA-256 and formats the first 16 bytes as a Guid in "N" format. The same inputs always give the
 * same id.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using Beyond.Plugin.Integration;
using UnityEngine;

namespace Beyond.Plugin.Runtime;

static class RiftCommerceId
{
    internal static string For(string run, string kind)
    {
        using SHA256 sha = SHA256.Create();
        byte[] v = sha.ComputeHash(Encoding.UTF8.GetBytes("beyond-rift-commerce-v1:" + run + ":" + kind));
        byte[] raw = new byte[16];
        Array.Copy(v, raw, 16);
        return new Guid(raw).ToString("N");
    }
}
