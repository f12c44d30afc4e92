using System.Text;
using System.Text.Json.Nodes;

namespace FreeVpn;

/// <summary>Length-prefixed JSON frames between the client and the tunnel service.</summary>
internal static class TunnelWire
{
    private const int MaxLength = 4 * 1024 * 1024;

    internal static async Task Write(Stream stream, JsonObject message, CancellationToken token)
    {
        var body = Encoding.UTF8.GetBytes(message.ToJsonString());
        var frame = new byte[4 + body.Length];
        // The prefix uses the machine's byte order, the same at both ends; little-endian, a
        // 300-byte body is prefixed 2C 01 00 00.
        BitConverter.GetBytes(body.Length).CopyTo(frame, 0);
        body.CopyTo(frame, 4);
        await stream.WriteAsync(frame, token);
        await stream.FlushAsync(token);
    }

    /// <summary>An end of stream inside a frame surfaces as EndOfStreamException, an IOException.</summary>
    internal static async Task<JsonObject> Read(Stream stream, CancellationToken token)
    {
        var prefix = new byte[4];
        await stream.ReadExactlyAsync(prefix, token);
        int length = BitConverter.ToInt32(prefix);
        // The length is checked before allocating, so a bad prefix cannot request more than 4 MiB
        // or an empty frame.
        if (length <= 0 || length > MaxLength) throw new IOException("Invalid frame length " + length);
        var body = new byte[length];
        await stream.ReadExactlyAsync(body, token);
        // Valid JSON that is not an object, such as an array, is also rejected.
        return JsonNode.Parse(body) as JsonObject ?? throw new IOException("Frame is not a JSON object");
    }
}
