using System.Buffers.Binary;
using System.IO.Pipes;
using System.Text.Json;
using JalraVo.Services;
using Xunit;

namespace JalraVo.Tests;

// Runs alone: the service waits only 800 ms for Discord's answer, longer than a busy thread pool may take to send it.
[CollectionDefinition(nameof(DiscordPresenceTests), DisableParallelization = true)]
[Collection(nameof(DiscordPresenceTests))]
public sealed class DiscordPresenceTests
{
    /// <summary>
    /// Bound on every pipe step, so a service that never connects or answers fails the test instead
    /// of hanging it.
    /// </summary>
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(5);

    [Fact]
    public async Task PresenceGoesThroughDiscordsPipeAndIsQuietWithoutIt()
    {
        _ = StandIn.Server; // the activity's logo URL reads LauncherConfig

        // No Discord running: the attempt ends quietly. Runs before the pipe below exists.
        using (var alone = new DiscordRpcService("123"))
            await alone.SetStateAsync("В лаунчере Vortex", "Боец · Ранг 1");

        // Discord refuses the handshake (an unknown client id) with a close frame: no activity is sent, the pipe is dropped.
        using (var refusing = new NamedPipeServerStream("discord-ipc-0", PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous))
        using (var refused = new DiscordRpcService("0"))
        {
            // Listening starts before the attempt, so the service's connect finds the pipe open.
            var waiting = refusing.WaitForConnectionAsync();
            var attempt = refused.SetStateAsync("В лаунчере Vortex", "Снайпер · Ранг 42");
            await waiting.WaitAsync(Wait);
            // The handshake already sits in the pipe buffer, so answering before reading it is
            // fine; the answer is opcode 2 with an error body.
            await AnswerAsync(refusing, 2, """{"code":4000,"message":"Invalid Client ID"}""");
            // Header bytes 0–3 hold the opcode, and this frame must be the handshake (opcode 0).
            Assert.Equal(0, (await ReadFrameAsync(refusing).WaitAsync(Wait)).Opcode);
            // A read of 0 bytes is end of stream: the service closed its end without writing an
            // activity frame.
            Assert.Equal(0, await refusing.ReadAsync(new byte[1]).AsTask().WaitAsync(Wait));
            await attempt.WaitAsync(Wait);
        }

        // The name can be reused because the refusing server was disposed when its block ended,
        // and each server allows only one instance.
        using var discord = new NamedPipeServerStream("discord-ipc-0", PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        using var service = new DiscordRpcService("123");
        var connected = discord.WaitForConnectionAsync();
        // UpdateProfile alone starts the connection; no explicit SetStateAsync is needed.
        service.UpdateProfile("Снайпер", 42);
        await connected.WaitAsync(Wait);

        var (opcode, handshake) = await ReadFrameAsync(discord).WaitAsync(Wait);
        Assert.Equal(0, opcode);
        Assert.Equal("123", handshake.GetProperty("client_id").GetString());
        // The default answer is the READY dispatch with opcode 1, which the service awaits before
        // it sends the activity.
        await AnswerAsync(discord);

        var activity = (await ReadFrameAsync(discord).WaitAsync(Wait)).Json.GetProperty("args").GetProperty("activity");
        Assert.Equal("Снайпер · Ранг 42", activity.GetProperty("state").GetString());
        Assert.Equal("В лаунчере Vortex", activity.GetProperty("details").GetString());
        await AnswerAsync(discord);

        // A profile update and the switch to the game arrive together: the second waits for the first, and both land.
        service.UpdateProfile("Снайпер", 43);
        service.SetInGame(true);
        // The frames must come in call order: first the profile update, still with the launcher
        // details.
        activity = (await ReadFrameAsync(discord).WaitAsync(Wait)).Json.GetProperty("args").GetProperty("activity");
        Assert.Equal("В лаунчере Vortex", activity.GetProperty("details").GetString());
        Assert.Equal("Снайпер · Ранг 43", activity.GetProperty("state").GetString());
        await AnswerAsync(discord);
        activity = (await ReadFrameAsync(discord).WaitAsync(Wait)).Json.GetProperty("args").GetProperty("activity");
        Assert.Equal("В бою · Warface Vortex", activity.GetProperty("details").GetString());
        Assert.Equal("Снайпер · Ранг 43", activity.GetProperty("state").GetString());
        await AnswerAsync(discord);
    }

    /// <summary>
    /// Frame: 8-byte little-endian header (opcode, then body length) and a JSON body. A 43-byte
    /// body has length bytes 2B 00 00 00.
    /// </summary>
    private static async Task<(int Opcode, JsonElement Json)> ReadFrameAsync(Stream pipe)
    {
        var header = new byte[8];
        await pipe.ReadExactlyAsync(header);
        var body = new byte[BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(4))];
        await pipe.ReadExactlyAsync(body);
        return (BinaryPrimitives.ReadInt32LittleEndian(header), JsonDocument.Parse(body).RootElement);
    }

    /// <summary>
    /// Builds a frame in the same layout ReadFrameAsync parses; defaults to the READY answer.
    /// </summary>
    private static async Task AnswerAsync(Stream pipe, int opcode = 1, string json = """{"cmd":"DISPATCH","evt":"READY"}""")
    {
        var body = System.Text.Encoding.UTF8.GetBytes(json);
        var frame = new byte[8 + body.Length];
        BinaryPrimitives.WriteInt32LittleEndian(frame, opcode);
        BinaryPrimitives.WriteInt32LittleEndian(frame.AsSpan(4), body.Length);
        body.CopyTo(frame.AsSpan(8));
        await pipe.WriteAsync(frame);
    }
}
