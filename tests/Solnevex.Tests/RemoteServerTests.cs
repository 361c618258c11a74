using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Windows.Threading;
using Solnevex.Remote;

namespace Solnevex.Tests;

/// <summary>
/// Talks to the server on 127.0.0.1 only, never to the LAN address it reports.
/// </summary>
public sealed class RemoteServerTests : IAsyncLifetime
{
    private readonly RecordingHandler _handler = new();
    private RemoteServer _server = null!;

    public async Task InitializeAsync()
    {
        // Up to 20 random pairs are tried. On the twentieth the filter is false, so a
        // SocketException fails the test.
        for (var attempt = 1; ; attempt++)
        {
            // Ports fall in 20000–59999, so Port + 1 stays within 60000.
            _server = new RemoteServer(_handler, Dispatcher.CurrentDispatcher, Random.Shared.Next(20000, 60000));
            try
            {
                await _server.StartAsync();
                return;
            }
            catch (SocketException) when (attempt < 20)
            {
                // port or port + 1 taken: try another pair
            }
        }
    }

    public Task DisposeAsync() => _server.StopAsync();

    private async Task<ClientWebSocket> ConnectAsync()
    {
        var socket = new ClientWebSocket();
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        await socket.ConnectAsync(new Uri($"ws://127.0.0.1:{_server.Port + 1}"), timeout.Token);
        return socket;
    }

    private static async Task<JsonElement> ReceiveAsync(ClientWebSocket socket)
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        using var message = new MemoryStream();
        var buffer = new byte[4096];
        WebSocketReceiveResult result;
        do
        {
            // Each read shares the same five-second limit, so a missing reply fails the test
            // instead of hanging it.
            result = await socket.ReceiveAsync(buffer, timeout.Token);
            message.Write(buffer, 0, result.Count);
        } while (!result.EndOfMessage);
        return JsonDocument.Parse(message.ToArray()).RootElement;
    }

    private static async Task<JsonElement> AskAsync(ClientWebSocket socket, string json)
    {
        await socket.SendAsync(Encoding.UTF8.GetBytes(json), WebSocketMessageType.Text, true, CancellationToken.None);
        return await ReceiveAsync(socket);
    }

    [Fact]
    public async Task A_client_gets_the_state_first_and_on_getState()
    {
        using var socket = await ConnectAsync();

        // The state pushed on connect and the getState reply must carry the same content.
        foreach (var state in new[] { await ReceiveAsync(socket), await AskAsync(socket, """{"type":"getState"}""") })
        {
            Assert.Equal("state", state.GetProperty("type").GetString());
            Assert.Equal(3, state.GetProperty("recordingSlot").GetInt32());
            // The handler never sets a playing slot, so the property must be absent, not null.
            Assert.False(state.TryGetProperty("playingSlot", out _));
            var slot = state.GetProperty("slots")[0];
            Assert.Equal("Intro", slot.GetProperty("label").GetString());
            Assert.Equal("#E04040", slot.GetProperty("colorHex").GetString());
            Assert.True(slot.GetProperty("hasClip").GetBoolean());
        }
    }

    [Theory]
    [InlineData("""{"type":"startRecording","slot":3}""", "RemoteBeginRecording 3")]
    [InlineData("""{"type":"stopRecording"}""", "RemoteEndRecording")]
    [InlineData("""{"type":"play","slot":4}""", "RemotePlaySlot 4")]
    [InlineData("""{"type":"stop"}""", "RemoteStopPlayback")]
    [InlineData("""{"type":"delete","slot":1}""", "RemoteDeleteSlot 1")]
    public async Task Each_command_reaches_the_handler_and_is_acked(string json, string call)
    {
        // MessageReceived fires on the server's receive task, hence a concurrent queue.
        var received = new ConcurrentQueue<string>();
        _server.MessageReceived += (_, type, text) => received.Enqueue($"{type} {text}");
        using var socket = await ConnectAsync();
        await ReceiveAsync(socket);

        var ack = await AskAsync(socket, json);

        var command = JsonDocument.Parse(json).RootElement;
        Assert.Equal("ack", ack.GetProperty("type").GetString());
        Assert.Equal(command.GetProperty("type").GetString(), ack.GetProperty("command").GetString());
        // The ack must carry a slot exactly when the command did.
        Assert.Equal(command.TryGetProperty("slot", out var slot), ack.TryGetProperty("slot", out var ackSlot));
        if (command.TryGetProperty("slot", out _))
            Assert.Equal(slot.GetInt32(), ackSlot.GetInt32());
        // Exactly one handler call: fetching the state on connect is not logged.
        Assert.Equal([call], _handler.Calls);
        Assert.Equal([$"{command.GetProperty("type").GetString()} {json}"], received);
    }

    [Theory]
    [InlineData("not json at all", null)]
    [InlineData("""{"type":"dance","slot":2}""", "dance")]
    [InlineData("""{"type":"play"}""", "play")]
    [InlineData("""{"type":"delete","slot":9}""", "delete")]
    public async Task Bad_messages_come_back_as_errors(string json, string? command)
    {
        using var socket = await ConnectAsync();
        await ReceiveAsync(socket);

        var error = await AskAsync(socket, json);

        Assert.Equal("error", error.GetProperty("type").GetString());
        Assert.False(string.IsNullOrEmpty(error.GetProperty("message").GetString()));
        Assert.Equal(command ?? "", error.GetProperty("command").GetString());
        // Only the delete of slot 9 reaches the handler, which refuses it. The other bad messages
        // never get that far.
        Assert.All(_handler.Calls, call => Assert.StartsWith("RemoteDeleteSlot", call));
    }

    [Fact]
    public async Task BroadcastState_reaches_every_client_and_ClientCount_follows()
    {
        using var first = await ConnectAsync();
        using var second = await ConnectAsync();
        await ReceiveAsync(first);
        await ReceiveAsync(second);
        Assert.Equal(2, _server.ClientCount);

        _server.BroadcastState(new SoundboardState { PlayingSlot = 7 });

        Assert.Equal(7, (await ReceiveAsync(first)).GetProperty("playingSlot").GetInt32());
        Assert.Equal(7, (await ReceiveAsync(second)).GetProperty("playingSlot").GetInt32());

        // ClientWebSocket.CloseAsync waits for the server's close frame. The server sends that
        // frame only after removing the client, so the count is already 1 here.
        await first.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
        Assert.Equal(1, _server.ClientCount);
    }

    [Fact]
    public async Task Http_serves_the_page_at_the_root_only()
    {
        using var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{_server.Port}") };

        var page = await http.GetAsync("/");
        // Any path other than the root gets 404.
        var missing = await http.GetAsync("/favicon.ico");

        Assert.Equal(HttpStatusCode.OK, page.StatusCode);
        Assert.Equal("text/html", page.Content.Headers.ContentType!.MediaType);
        Assert.Contains("new WebSocket(", await page.Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.NotFound, missing.StatusCode);
    }

    [Fact]
    public async Task A_port_in_use_fails_to_start()
    {
        // Same port as the running server, so binding the HTTP listener fails with
        // SocketException.
        var second = new RemoteServer(_handler, Dispatcher.CurrentDispatcher, _server.Port);

        await Assert.ThrowsAsync<SocketException>(second.StartAsync);
    }

    private sealed class RecordingHandler : IRemoteCommandHandler
    {
        public ConcurrentQueue<string> Calls { get; } = new();

        public void RemoteBeginRecording(int slotIndex) => Calls.Enqueue($"RemoteBeginRecording {slotIndex}");
        public void RemoteEndRecording() => Calls.Enqueue("RemoteEndRecording");
        public void RemotePlaySlot(int slotIndex) => Calls.Enqueue($"RemotePlaySlot {slotIndex}");
        public void RemoteStopPlayback() => Calls.Enqueue("RemoteStopPlayback");

        /// <summary>
        /// Only slot 1 has a clip, so only it can be deleted.
        /// </summary>
        public bool RemoteDeleteSlot(int slotIndex)
        {
            Calls.Enqueue($"RemoteDeleteSlot {slotIndex}");
            // Slot 1 is the only slot with a clip in GetCurrentState.
            return slotIndex == 1;
        }

        public SoundboardState GetCurrentState() => new()
        {
            RecordingSlot = 3,
            Slots = { new SlotState { Index = 1, Label = "Intro", ColorHex = "#E04040", HasClip = true }, new SlotState { Index = 2 } }
        };
    }
}
