/*
 * Adapts a TcpIsoClient to IIsoTransport and keeps no state of its own. Handler subscriptions pass
 * straight through to the client's event and sends go to the client. Readiness is read again from
 * the client's connection state on every access.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using GalmeVik.Network.Client;

namespace GalmeVik.Network
{
    /// <summary>
    /// IIsoTransport backed by a client-mode TcpIsoClient.
    /// </summary>
    public sealed class ClientTransport : IIsoTransport
    {
        private readonly TcpIsoClient _client;

        public ClientTransport(TcpIsoClient client) => _client = client;

        public event Action<byte[]>? MessageReceived
        {
            add { _client.MessageReceived += value; }
            remove { _client.MessageReceived -= value; }
        }

        public Task SendAsync(byte[] payload, CancellationToken ct = default)
            => _client.SendAsync(payload, ct);

        public bool IsReady => _client.State == ConnectionState.Connected;

        public string Description => "client connection";
    }
}
