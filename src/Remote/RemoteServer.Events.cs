/*
 * Exposes the remote server's addresses and client events. HTTP uses Port and WebSocket uses Port
 * + 1, both on LocalIp; for example, port 9876 gives WebSocket on 9877.
 */
using System;
using System.Collections.Concurrent;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading.Tasks;

namespace Solnevex.Remote
{
        public sealed partial class RemoteServer
        {
            public int Port { get; }
            public string LocalIp { get; }

            public string HttpUrl => $"http://{LocalIp}:{Port}";
            public string WsUrl => $"ws://{LocalIp}:{Port + 1}";

            public event System.Action<IRemoteClient>? ClientConnected;
            public event System.Action<IRemoteClient>? ClientDisconnected;
            public event System.Action<IRemoteClient, string, string>? MessageReceived;
        }

        /// <summary>
        /// Minimal view of one connected client: an identifier and an async method that sends it a
        /// JSON string.
        /// </summary>
        public interface IRemoteClient
        {
            string Id { get; }
            System.Threading.Tasks.Task SendAsync(string json);
        }
}
