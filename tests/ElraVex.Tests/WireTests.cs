/*
 * Checks TunnelWire framing across a real named pipe and its refusal of malformed frames held in
 * memory streams.
 */
using System.IO.Pipes;
using System.Text.Json.Nodes;
using FreeVpn;
using Xunit;

namespace ElraVex.Tests;

public class WireTests {
    [Fact]
    public async Task FramesCrossANamedPipeAndBadLengthsAreRefused() {
        // A random pipe name keeps parallel runs from colliding.
        string name = "ElraVex.Test." + Guid.NewGuid().ToString("N");
        using NamedPipeServerStream server = new(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        using NamedPipeClientStream client = new(".", name, PipeDirection.InOut, PipeOptions.Asynchronous);
        using CancellationTokenSource timeout = new(TimeSpan.FromSeconds(5));
        Task accepting = server.WaitForConnectionAsync(timeout.Token);
        await client.ConnectAsync(timeout.Token);
        await accepting;
        // The read starts before the write, so the server side is already waiting when the frame
        // arrives; the non-ASCII value checks the text round trip.
        Task<JsonObject> reading = TunnelWire.Read(server, timeout.Token);
        await TunnelWire.Write(client, new JsonObject { ["command"] = "start", ["config"] = new JsonObject { ["log"] = "ё" } }, timeout.Token);
        Assert.Equal("ё", (await reading)["config"]!["log"]!.GetValue<string>());

        // Each frame opens with a four-byte length; -1, 0 and anything past 4 MiB must be refused.
        foreach (int length in new[] { -1, 0, 4 * 1024 * 1024 + 1 })
            await Assert.ThrowsAnyAsync<IOException>(() => TunnelWire.Read(new MemoryStream(BitConverter.GetBytes(length)), default));
        // Bytes 10,0,0,0 announce a 10-byte body but only one byte follows, and the next stream
        // ends inside the length itself.
        await Assert.ThrowsAnyAsync<IOException>(() => TunnelWire.Read(new MemoryStream([10, 0, 0, 0, (byte)'{']), default));
        await Assert.ThrowsAnyAsync<IOException>(() => TunnelWire.Read(new MemoryStream([1, 0]), default));
    }
}
