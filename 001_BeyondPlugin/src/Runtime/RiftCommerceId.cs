using System;
using System.Security.Cryptography;
using System.Text;

namespace Beyond.Plugin.Runtime;

internal static class RiftCommerceId
{
    // Durable trader transaction identity. Raw portal persistence can recreate an equally properly signed claim;
    // trader RPC replay guards alone cannot survive that process boundary.
    internal static string For(string run, string kind)
    {
        using var sha = SHA256.Create();
        var bytes = sha.ComputeHash(Encoding.UTF8.GetBytes($"beyond-rift-commerce-v1:{run}:{kind}"));
        var data = new byte[16];
        Array.Copy(bytes, data, 16);
        return new Guid(data).ToString("N");
    }
}
