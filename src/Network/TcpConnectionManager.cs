/*
 * Runs the connection in one of two modes at a time: as a TcpIsoClient that dials out, or as a
 * TcpIsoServer that accepts connections. Whichever mode is active is forwarded to one shared set
 * of events. ConnectAsync and StartServerAsync both call DisconnectAsync first, which unsubscribes
 * from and disposes whatever exists, so switching modes never leaves the other side running. In
 * server mode the class keeps its own table of connected ids, fed by the server's connection
 * events, and SendAsync sends to every id in it.
 */
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using GalmeVik.Network.Client;
using GalmeVik.Network.Framing;
using GalmeVik.Network.Server;
using Microsoft.Extensions.Logging;

namespace GalmeVik.Network
{
    public class TcpConnectionManager
    {
        private TcpIsoClient? _client;
        private TcpIsoServer? _server;
        private readonly ILogger _logger;

        public bool IsClientMode { get; private set; }

        public event Action<ConnectionState>? StateChanged;
        public event Action<byte[]>? MessageReceived;

        // Client connect/disconnect events
        public event Action<string, bool>? ClientChanged;
    /// <summary>
    /// The class's own copy of the server's connected ids, kept by OnServerClientChanged; values
    /// are only ever true, and only the keys are used.
    /// </summary>
    private readonly ConcurrentDictionary<string, bool> _clients = new();

        public TcpConnectionManager()
        {
            _logger = AppLogger.Factory.CreateLogger<TcpConnectionManager>();
        }

        // ========================
        // CLIENT MODE
        // ========================
        public async Task ConnectAsync(
            string host,
            int port,
            bool autoReconnect,
            bool useTls,
            int timeout,
            int reconnectDelay,
            IMessageFramer framer)
        {
            // Set before the teardown and before connecting, so SendAsync routes by the new mode
            // even if the connect below throws.
            IsClientMode = true;

            // Tears down both a previous client and a previous server, not only the previous
            // instance of this mode.
            await DisconnectAsync();

            _client = new TcpIsoClient(framer, AppLogger.Factory.CreateLogger<TcpIsoClient>())
            {
                Host = host,
                Port = port,
                AutoReconnect = autoReconnect,
                UseTls = useTls,
                ConnectTimeoutMs = timeout,
                ReconnectDelayMs = reconnectDelay
            };

            _client.StateChanged += OnStateChanged;
            _client.MessageReceived += OnMessageReceived;

            _logger.LogInformation($"Connecting to {host}:{port}");
            await _client.ConnectAsync();
        }

        public async Task DisconnectAsync()
        {
            if (_client != null)
            {
                // Handlers are detached before disconnecting, so state changes during teardown are
                // not forwarded.
                _client.StateChanged -= OnStateChanged;
                _client.MessageReceived -= OnMessageReceived;

                await _client.DisconnectAsync();
                await _client.DisposeAsync();

                _client = null;
                _logger.LogInformation("Client disconnected");
            }

            if (_server != null)
            {
                _server.ClientConnectionChanged -= OnServerClientChanged;
                _server.MessageReceived -= OnServerMessageReceived;

                await _server.StopAsync();
                await _server.DisposeAsync();

                _server = null;
                // The server's disconnect events were detached before it was stopped, so without
                // this clear the entries would be left behind.
                _clients.Clear();
                _logger.LogInformation("Server stopped");
            }
        }

        // ========================
        // SERVER MODE
        // ========================
        public async Task StartServerAsync(int port, IMessageFramer framer)
        {
            IsClientMode = false;

            await DisconnectAsync();

            _server = new TcpIsoServer(
                framer,
                AppLogger.Factory.CreateLogger<TcpIsoServer>())
            {
                Port = port
            };

            _server.ClientConnectionChanged += OnServerClientChanged;
            _server.MessageReceived += OnServerMessageReceived;

            await _server.StartAsync();

            _logger.LogInformation($"Server started on {port}");
        }

        public async Task SendAsync(byte[] payload)
        {
            if (IsClientMode)
            {
                if (_client == null)
                    throw new InvalidOperationException("Client not connected");

                await _client.SendAsync(payload);
                _logger.LogInformation($"[TX →] {payload.Length} bytes");
            }
            else
            {
                if (_server == null)
                    throw new InvalidOperationException("Server not running");

                // Sends to each id in turn; if an id has already left the server's table, its
                // KeyNotFoundException ends the loop and later ids get nothing.
                foreach (var id in _clients.Keys)
                {
                    await _server.SendAsync(id, payload);
                    _logger.LogInformation($"[TX → {id}] {payload.Length} bytes");
                }
            }
        }

        // ========================
        // EVENTS
        // ========================
        private void OnStateChanged(ConnectionState state)
        {
            _logger.LogInformation($"State → {state}");
            StateChanged?.Invoke(state);
        }

        private void OnMessageReceived(byte[] payload)
        {
            _logger.LogInformation($"[RX ←] {payload.Length} bytes");
            MessageReceived?.Invoke(payload);
        }

        /// <summary>
        /// Called from the server's background loops, which is why the table is a concurrent
        /// dictionary.
        /// </summary>
        private void OnServerClientChanged(string id, bool connected)
        {
            if (connected) _clients[id] = true;
            else _clients.TryRemove(id, out _);

            _logger.LogInformation($"Client {(connected ? "connected" : "disconnected")}: {id}");
            ClientChanged?.Invoke(id, connected);
        }

        private void OnServerMessageReceived(string id, byte[] payload)
        {
            _logger.LogInformation($"[RX ← {id}] {payload.Length} bytes");
            // The client id is dropped, so subscribers see the same byte-array signature in both
            // modes.
            MessageReceived?.Invoke(payload);
        }
    }
}
