using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using GalmeVik.Network.Server;

namespace GalmeVik.Network
{
    /// <summary>
    /// IIsoTransport backed by a server-mode TcpIsoServer. Send goes to the connected
    /// terminal (the only client in practice); Receive watches every client's frames.
    /// </summary>
    public sealed class ServerTransport : IIsoTransport
    {
        private readonly TcpIsoServer _server;
        private readonly Dictionary<Action<byte[]>, Action<string, byte[]>> _handlers = new();

        public ServerTransport(TcpIsoServer server) => _server = server;

        public event Action<byte[]>? MessageReceived
        {
            add
            {
                if (value is null)
                    return;
                // One adapter per handler, so each subscription adds it once more and each removal takes one.
                if (!_handlers.TryGetValue(value, out Action<string, byte[]>? adapter))
                    _handlers[value] = adapter = (_, payload) => value(payload);
                _server.MessageReceived += adapter;
            }
            remove
            {
                // The cached entry stays after removal, so a later add reuses the same adapter and
                // the server still finds it to remove.
                if (value is not null && _handlers.TryGetValue(value, out Action<string, byte[]>? adapter))
                    _server.MessageReceived -= adapter;
            }
        }

        public Task SendAsync(byte[] payload, CancellationToken ct = default)
        {
            // Goes to whichever client the server enumerates first; with no client this throws
            // rather than dropping the payload.
            if (!_server.TryGetFirstClientId(out string? clientId))
                throw new InvalidOperationException("No client is connected to send to; the peer disconnected.");
            return _server.SendAsync(clientId, payload);
        }

        /// <summary>
        /// Listening alone is not enough; at least one client must be connected.
        /// </summary>
        public bool IsReady => _server.IsListening && _server.HasClients();

        public string Description => "server connection";
    }
}
