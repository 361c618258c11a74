/*
 * Serves a LAN remote control on two ports. The first port answers plain HTTP with an embedded
 * HTML page, and the next port up performs a hand-written WebSocket handshake, then exchanges JSON
 * text messages. StartAsync binds both listeners and starts one accept loop per port, and each
 * accepted connection is served on its own task. Connected WebSocket clients live in _clients from
 * registration until they drop. Each gets the current state on connect, has every text message
 * parsed, run through Execute on the dispatcher and answered on its own socket, and receives
 * whatever BroadcastState pushes. StopAsync stops both listeners, which ends the accept loops,
 * then closes every registered client.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace Solnevex.Remote
{
        public sealed partial class RemoteServer
        {
            /// <summary>
            /// The handshake's fixed GUID: it is appended to the client's Sec-WebSocket-Key before
            /// SHA-1 hashing to form Sec-WebSocket-Accept.
            /// </summary>
            private const string WebSocketGuid = "258EAFA5-E914-47DA-95CA-C5AB0DC85B11";

            private readonly IRemoteCommandHandler _handler;
            private readonly Dispatcher _dispatcher;
            /// <summary>
            /// Keyed by WebSocketClient.Id. It is concurrent because connection tasks add and
            /// remove entries while BroadcastState and StopAsync enumerate it from other threads.
            /// </summary>
            private readonly ConcurrentDictionary<string, WebSocketClient> _clients = new();
            private TcpListener? _httpListener;
            private TcpListener? _wsListener;

            public RemoteServer(IRemoteCommandHandler handler, Dispatcher dispatcher, int port)
            {
                _handler = handler;
                _dispatcher = dispatcher;
                Port = port;
                // Looked up once here, so SolnevexUrl keeps this address even if the machine's
                // network changes later.
                LocalIp = FindLocalIp();
            }

            public int ClientCount => _clients.Count;

            /// <summary>
            /// Points at the WebSocket port, one above Port: with Port 8080 it ends in ":8081".
            /// </summary>
            public string SolnevexUrl => $"solnevex://{LocalIp}:{Port + 1}";

            public Task StartAsync()
            {
                _httpListener = new TcpListener(IPAddress.Any, Port);
                _wsListener = new TcpListener(IPAddress.Any, Port + 1);
                // If the second listener cannot bind, the first is stopped so its port is
                // released, and the SocketException reaches the caller.
                try
                {
                    _httpListener.Start();
                    _wsListener.Start();
                }
                catch
                {
                    _httpListener.Stop();
                    throw;
                }

                // The loops are not awaited. The returned task is already complete once both ports
                // are bound, so awaiting StartAsync only confirms that binding worked.
                _ = AcceptLoopAsync(_httpListener, ServeHttpAsync);
                _ = AcceptLoopAsync(_wsListener, ServeWebSocketAsync);
                return Task.CompletedTask;
            }

            public void BroadcastState(SoundboardState state)
            {
                // Serialized once for all clients. The sends are not awaited, so this returns
                // before any client has the state; each client's send lock keeps the broadcast
                // from interleaving with its replies.
                var json = Protocol.Serialize(state);
                foreach (var client in _clients.Values)
                    _ = client.SendAsync(json);
            }

            /// <summary>
            /// MainWindow waits for this on the UI thread, so nothing here may need that thread.
            /// </summary>
            public async Task StopAsync()
            {
                // Stopping a listener makes its pending AcceptTcpClientAsync throw, which ends
                // that accept loop.
                _httpListener?.Stop();
                _wsListener?.Stop();
                // All clients close in parallel, and each close is bounded by its own one-second
                // limits.
                await Task.WhenAll(_clients.Values.Select(c => c.CloseAsync())).ConfigureAwait(false);
            }

            private static string FindLocalIp()
            {
                foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (nic.OperationalStatus != OperationalStatus.Up ||
                        nic.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                        continue;

                    foreach (var address in nic.GetIPProperties().UnicastAddresses)
                    {
                        if (address.Address.AddressFamily == AddressFamily.InterNetwork)
                            return address.Address.ToString();
                    }
                }
                return "127.0.0.1";
            }

            /// <summary>
            /// Any exception from accepting ends the loop, including the one thrown when the
            /// listener is stopped.
            /// </summary>
            private static async Task AcceptLoopAsync(TcpListener listener, Func<TcpClient, Task> serve)
            {
                while (true)
                {
                    TcpClient tcp;
                    try
                    {
                        tcp = await listener.AcceptTcpClientAsync().ConfigureAwait(false);
                    }
                    catch
                    {
                        return; // stopped
                    }
                    // Not awaited, so the next accept starts at once. Each serve method catches
                    // its own exceptions.
                    _ = serve(tcp);
                }
            }

            /// <summary>
            /// Handles exactly one request per connection and then closes it, as the Connection:
            /// close header announces.
            /// </summary>
            private static async Task ServeHttpAsync(TcpClient tcp)
            {
                using (tcp)
                {
                    try
                    {
                        var stream = tcp.GetStream();
                        // The head is split on spaces: "GET /?x=1 HTTP/1.1..." gives method "GET"
                        // and target "/?x=1", whose path "/" is found, while "/favicon.ico" gets
                        // 404.
                        var request = (await ReadHeadAsync(stream).ConfigureAwait(false)).Split(' ');
                        var found = request[0] == "GET" && request.Length > 1 && request[1].Split('?')[0] == "/";

                        var body = found ? ReadPage() : Encoding.UTF8.GetBytes("Not Found");
                        // Content-Length is the body's byte count, so multi-byte UTF-8 characters
                        // in the page are counted correctly.
                        var head = (found ? "HTTP/1.1 200 OK\r\nContent-Type: text/html; charset=utf-8\r\n"
                                          : "HTTP/1.1 404 Not Found\r\nContent-Type: text/plain\r\n") +
                                   $"Content-Length: {body.Length}\r\nConnection: close\r\n\r\n";
                        await stream.WriteAsync(Encoding.ASCII.GetBytes(head)).ConfigureAwait(false);
                        await stream.WriteAsync(body).ConfigureAwait(false);
                    }
                    catch
                    {
                        // the browser went away
                    }
                }
            }

            private static byte[] ReadPage()
            {
                // The name must match the manifest resource name under which the page is embedded
                // in this assembly.
                using var page = typeof(RemoteServer).Assembly.GetManifestResourceStream("Solnevex.Remote.remote.html")!;
                using var bytes = new MemoryStream();
                page.CopyTo(bytes);
                return bytes.ToArray();
            }

            /// <summary>
            /// Reads up to the blank line one byte at a time, so no byte of a following WebSocket frame is taken.
            /// </summary>
            private static async Task<string> ReadHeadAsync(Stream stream)
            {
                var head = new StringBuilder();
                var one = new byte[1];
                // Checks the last four characters after every byte, so reading stops right at the
                // blank line ending the head.
                while (head.Length < 4 || head.ToString(head.Length - 4, 4) != "\r\n\r\n")
                {
                    // A zero-byte read means the peer closed. Throwing lets the caller's catch
                    // drop the connection.
                    if (await stream.ReadAsync(one).ConfigureAwait(false) == 0)
                        throw new IOException("Connection closed before the request ended.");
                    // Each byte becomes one char, so only ASCII header text comes through
                    // unchanged.
                    head.Append((char)one[0]);
                }
                return head.ToString();
            }

            private async Task ServeWebSocketAsync(TcpClient tcp)
            {
                using (tcp)
                {
                    WebSocketClient client;
                    try
                    {
                        var stream = tcp.GetStream();
                        // Header names are matched case-insensitively and each line is split at
                        // its first colon only, so values containing colons stay whole. The first
                        // matching header wins.
                        var key = (await ReadHeadAsync(stream).ConfigureAwait(false))
                            .Split("\r\n")
                            .Select(line => line.Split(':', 2))
                            .Where(parts => parts.Length == 2 && parts[0].Trim().Equals("Sec-WebSocket-Key", StringComparison.OrdinalIgnoreCase))
                            .Select(parts => parts[1].Trim())
                            .FirstOrDefault();
                        // Without a key no handshake is possible: the 400 is sent and the using
                        // block closes the connection.
                        if (key == null)
                        {
                            await stream.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 400 Bad Request\r\nConnection: close\r\n\r\n")).ConfigureAwait(false);
                            return;
                        }

                        var accept = Convert.ToBase64String(SHA1.HashData(Encoding.ASCII.GetBytes(key + WebSocketGuid)));
                        await stream.WriteAsync(Encoding.ASCII.GetBytes(
                            "HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\n" +
                            $"Sec-WebSocket-Accept: {accept}\r\n\r\n")).ConfigureAwait(false);

                        // isServer is true, so frames from the browser are expected to be masked
                        // and outgoing frames are not. A keep-alive is sent every 30 seconds.
                        client = new WebSocketClient(WebSocket.CreateFromStream(stream, true, null, TimeSpan.FromSeconds(30)));
                    }
                    catch
                    {
                        // Handshake failures just drop the connection. The client was never
                        // registered, so no connect or disconnect events fire.
                        return;
                    }

                    // Registered before the initial state is sent, so a BroadcastState racing with
                    // the connect can arrive first. The send lock keeps the two messages whole.
                    _clients[client.Id] = client;
                    ClientConnected?.Invoke(client);
                    try
                    {
                        // GetCurrentState runs on the dispatcher's thread, and Invoke blocks this
                        // task until it returns.
                        await client.SendAsync(Protocol.Serialize(_dispatcher.Invoke(_handler.GetCurrentState))).ConfigureAwait(false);
                        // Returns when the peer sends a close frame. Socket errors land in the
                        // catch below.
                        await ReceiveLoopAsync(client).ConfigureAwait(false);
                    }
                    catch
                    {
                        // dropped connection
                    }
                    finally
                    {
                        // Removed first so broadcasts stop targeting it, then closed, and only
                        // then reported as disconnected.
                        _clients.TryRemove(client.Id, out _);
                        await client.CloseAsync().ConfigureAwait(false);
                        ClientDisconnected?.Invoke(client);
                    }
                }
            }

            private async Task ReceiveLoopAsync(WebSocketClient client)
            {
                // Reads take at most 4096 bytes, so a 10,000-byte message needs at least three
                // reads, all gathered in message.
                var buffer = new byte[4096];
                using var message = new MemoryStream();
                while (true)
                {
                    var result = await client.Socket.ReceiveAsync(buffer, CancellationToken.None).ConfigureAwait(false);
                    // The caller's finally then sends the closing frame and disposes the socket.
                    if (result.MessageType == WebSocketMessageType.Close)
                        return;

                    message.Write(buffer, 0, result.Count);
                    if (!result.EndOfMessage)
                        continue;

                    // Binary messages are read in full and dropped. The reply is awaited before
                    // the next read, so a client's replies come back in the order of its messages.
                    if (result.MessageType == WebSocketMessageType.Text)
                        await client.SendAsync(HandleMessage(client, Encoding.UTF8.GetString(message.ToArray()))).ConfigureAwait(false);
                    // Resets the buffer for the next message without reallocating it.
                    message.SetLength(0);
                }
            }

            private string HandleMessage(IRemoteClient client, string json)
            {
                RemoteCommand? command;
                try
                {
                    // A JSON literal null also yields null here, so it gets the same error as
                    // unparseable text.
                    command = Protocol.Deserialize<RemoteCommand>(json);
                }
                catch (JsonException)
                {
                    command = null;
                }
                if (command == null)
                    return Error("Message is not a valid JSON command.");

                // Raised on the receive task before the command runs, and only for messages that
                // parsed.
                MessageReceived?.Invoke(client, command.Type, json);
                // Execute runs synchronously on the dispatcher, and its reply string goes back to
                // the receive loop.
                return _dispatcher.Invoke(() => Execute(command));
            }

            /// <summary>
            /// Runs on the UI thread and returns the reply for the sender.
            /// </summary>
            private string Execute(RemoteCommand command)
            {
                var slot = command.Slot;
                switch (command.Type)
                {
                    case "startRecording" when slot != null:
                        _handler.RemoteBeginRecording(slot.Value);
                        break;
                    case "stopRecording":
                        _handler.RemoteEndRecording();
                        break;
                    case "play" when slot != null:
                        _handler.RemotePlaySlot(slot.Value);
                        break;
                    case "stop":
                        _handler.RemoteStopPlayback();
                        break;
                    case "delete" when slot != null:
                        // A false result means the slot had no clip, so the sender gets an error
                        // instead of an ack.
                        if (!_handler.RemoteDeleteSlot(slot.Value))
                            return Error($"Slot {slot} has no clip to delete.", command.Type);
                        break;
                    case "getState":
                        // getState replies with the full state rather than an ack.
                        return Protocol.Serialize(_handler.GetCurrentState());
                    case "startRecording" or "play" or "delete":
                        return Error("This command needs a slot.", command.Type);
                    default:
                        return Error($"Unknown command '{command.Type}'.", command.Type);
                }
                // The ack echoes the command type and the slot as sent, which is null for
                // stopRecording and stop.
                return Protocol.Serialize(new AckMessage { Command = command.Type, Slot = slot });
            }

            /// <summary>
            /// The command defaults to "" for messages that never parsed and so have no type.
            /// </summary>
            private static string Error(string message, string command = "") =>
                Protocol.Serialize(new ErrorMessage { Message = message, Command = command });

            /// <summary>
            /// Wraps one socket with a send lock, because a WebSocket allows only one send at a
            /// time. The initial state, replies and broadcasts can come from different tasks.
            /// </summary>
            private sealed class WebSocketClient : IRemoteClient
            {
                private readonly SemaphoreSlim _sendLock = new(1, 1);

                public WebSocketClient(WebSocket socket) => Socket = socket;

                /// <summary>
                /// A fresh 32-hex-digit id per connection, used as the _clients key.
                /// </summary>
                public string Id { get; } = Guid.NewGuid().ToString("N");
                public WebSocket Socket { get; }

                public async Task SendAsync(string json)
                {
                    await _sendLock.WaitAsync().ConfigureAwait(false);
                    try
                    {
                        await Socket.SendAsync(Encoding.UTF8.GetBytes(json), WebSocketMessageType.Text, true, CancellationToken.None).ConfigureAwait(false);
                    }
                    finally
                    {
                        _sendLock.Release();
                    }
                }

                /// <summary>
                /// Gives the peer a second for the close frame, then drops the connection either way.
                /// </summary>
                public async Task CloseAsync()
                {
                    // One timeout covers both the lock wait and the close frame, so the whole
                    // close takes about a second at most.
                    using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(1));
                    var locked = false;
                    try
                    {
                        // If a send holds the lock for a full second, no close frame is sent and
                        // the socket is only disposed.
                        locked = await _sendLock.WaitAsync(TimeSpan.FromSeconds(1)).ConfigureAwait(false);
                        // Only Open and CloseReceived sockets may still send a close frame.
                        // CloseOutputAsync does not wait for the peer's answer.
                        if (locked && Socket.State is WebSocketState.Open or WebSocketState.CloseReceived)
                            await Socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", timeout.Token).ConfigureAwait(false);
                    }
                    catch
                    {
                        // already gone
                    }
                    finally
                    {
                        if (locked)
                            _sendLock.Release();
                        // Always disposed, which ends a pending receive in ReceiveLoopAsync with
                        // an exception.
                        Socket.Dispose();
                    }
                }
            }
        }
}
