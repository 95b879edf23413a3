/*
 * Listens on a TCP port and reads framed messages from any number of clients, passing each payload
 * to subscribers with the id of the client that sent it. StartAsync starts a background accept
 * loop. Each accepted connection gets a generated id, an entry in the shared client table and its
 * own read loop. SendAsync and the first-client helpers look clients up in that table. An entry
 * stays until its read loop ends or StopAsync clears the table, and connection events fire on
 * those background threads.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using GalmeVik.Network.Framing;
using Microsoft.Extensions.Logging;

namespace GalmeVik.Network.Server
{
    /// <summary>
    /// TCP server for GalmeVik (receives framed ISO/other messages from clients)
    /// </summary>
    public class TcpIsoServer : IAsyncDisposable
    {
        /// <summary>
        /// Used in both directions: Frame wraps outgoing payloads in SendAsync and ReadFrameAsync
        /// splits incoming bytes in each client loop, so both sides use the same wire format.
        /// </summary>
        private readonly IMessageFramer _framer;
        private readonly ILogger<TcpIsoServer> _logger;

        public int Port { get; set; } = 8583;
        public bool IsListening { get; private set; } = false;

        // Use richer delegate for better diagnostics
        public event Action<string, byte[]>? MessageReceived;

        /// <summary>
        /// Raised with true once a connection is registered, and with false after its read loop has
        /// removed and closed it; both come from background threads.
        /// </summary>
        public event Action<string, bool>? ClientConnectionChanged; // (clientId, connected)

        private TcpListener? _listener;
        /// <summary>
        /// Replaced on every start, so a stopped server can start again with an uncancelled token;
        /// its token is shared by the accept loop and every client loop.
        /// </summary>
        private CancellationTokenSource _cts = new();
        /// <summary>
        /// Keyed by generated client id; the accept loop writes it, each client loop's cleanup
        /// removes from it and senders read it, hence the concurrent dictionary.
        /// </summary>
        private readonly ConcurrentDictionary<string, TcpClient> _clients = new();

        public TcpIsoServer(IMessageFramer framer, ILogger<TcpIsoServer> logger)
        {
            _framer = framer ?? throw new ArgumentNullException(nameof(framer));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        //
        // =========================
        // START / STOP
        // =========================
        //
        public Task StartAsync(CancellationToken cancellationToken = default)
        {
            if (IsListening)
            {
                _logger.LogWarning("Server already running.");
                return Task.CompletedTask;
            }

            try
            {
                _cts = new CancellationTokenSource();
                _listener = new TcpListener(IPAddress.Any, Port);
                _listener.Start();
                IsListening = true;

                _logger.LogInformation("ISO Server listening on port {Port}", Port);

                // Background accept loop with logging
                _ = Task.Run(async () =>
                {
                    try
                    {
                        // The returned task completes before any client is accepted; failures
                        // inside the loop are only logged, never passed back to the caller.
                        await AcceptLoopAsync(_cts.Token);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "ACCEPT LOOP CRASHED");
                    }
                });

                return Task.CompletedTask; // Task.Run started the loop
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to start server");
                throw;
            }
        }

        public async Task StopAsync()
        {
            if (!IsListening)
                return;

            _logger.LogInformation("Stopping server...");

            try
            {
                _cts.Cancel();

                try { _listener?.Stop(); } catch { }

                foreach (var client in _clients.Values)
                {
                    // Closing each socket makes that client's pending read fail, so its loop exits
                    // and raises the disconnect event.
                    try { client.Close(); } catch { }
                }

                _clients.Clear();
                IsListening = false;

                _logger.LogInformation("Server stopped");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error while stopping server");
            }

            await Task.CompletedTask;
        }

        //
        // =========================
        // SEND
        // =========================
        //
        public async Task SendAsync(string clientId, byte[] payload)
        {
            // A disconnected client is already gone from the table, so sending to its id throws
            // KeyNotFoundException.
            if (!_clients.TryGetValue(clientId, out var client))
                throw new KeyNotFoundException();

            var framed = _framer.Frame(payload);
            var stream = client.GetStream();

            await stream.WriteAsync(framed);
            await stream.FlushAsync();
        }

        //
        // =========================
        // BACKGROUND LOOPS
        // =========================
        //
        private async Task AcceptLoopAsync(CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    if (_listener == null)
                    {
                        _logger.LogError("Listener is null");
                        break;
                    }

                    _logger.LogDebug("Waiting for client...");

                    // No token is passed here, so cancellation alone cannot end this wait;
                    // StopAsync stops the listener, which makes this call throw, and a catch below
                    // breaks out.
                    var client = await _listener.AcceptTcpClientAsync();

                    var remote = client.Client.RemoteEndPoint?.ToString() ?? "Unknown";
                    // The "N" format gives 32 hex digits, so the first eight are always taken; the
                    // random suffix keeps ids distinct even when the endpoint text repeats or is
                    // "Unknown".
                    var hex = Guid.NewGuid().ToString("N");
                    hex = hex.Length >= 8 ? hex.Substring(0, 8) : hex;

                    string clientId = $"{remote}_{hex}";
                    // Registered before the event fires and before the read loop starts, so
                    // connect-event handlers can already send to this id.
                    _clients[clientId] = client;

                    _logger.LogInformation("Client connected: {ClientId}", clientId);

                    ClientConnectionChanged?.Invoke(clientId, true);

                    _ = Task.Run(() => ClientLoopAsync(clientId, client, ct));
                }
                catch (ObjectDisposedException)
                {
                    _logger.LogWarning("Listener disposed (server stopping)");
                    break;
                }
                catch (SocketException) when (ct.IsCancellationRequested)
                {
                    // Stopping the listener aborts the pending accept; that is the stop, not a fault.
                    break;
                }
                catch (SocketException ex)
                {
                    _logger.LogError(ex, "Socket error in accept loop: {Code}", ex.SocketErrorCode);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Unhandled error in accept loop {error message}", ex.Message);
                    try
                    {
                        // The 500 ms pause stops a repeating failure from spinning the loop;
                        // cancellation during the pause ends the loop.
                        await Task.Delay(500, ct);
                    }
                    catch (OperationCanceledException) { break; }
                }
            }
        }


        private async Task ClientLoopAsync(string clientId, TcpClient client, CancellationToken ct)
        {
            try
            {
                var stream = client.GetStream();

                while (!ct.IsCancellationRequested)
                {
                    // The framer reads one frame
                    var payload = await _framer.ReadFrameAsync(stream, ct);

                    _logger.LogInformation("Received {Length} bytes from {ClientId}", payload.Length, clientId);

                    // A handler failure is not a socket failure; guard it so one bad
                    // message doesn't tear down the terminal's only connection.
                    try
                    {
                        // Handlers run synchronously on this loop, so the next frame is not read
                        // until every subscriber returns.
                        MessageReceived?.Invoke(clientId, payload);
                    }
                    catch (Exception handlerEx)
                    {
                        _logger.LogError(handlerEx, "Handler failed for a message from {ClientId}; the connection stays open.", clientId);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                _logger.LogDebug("Client {ClientId} loop cancelled", clientId);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Client {ClientId} disconnected or errored", clientId);
            }
            finally
            {
                // The id leaves the table before the disconnect event fires, so handlers see the
                // client already gone and sends to it fail.
                _clients.TryRemove(clientId, out _);

                try { client.Close(); } catch { }

                ClientConnectionChanged?.Invoke(clientId, false);

                _logger.LogInformation("Client removed: {ClientId}", clientId);
            }
        }


        //
        // =========================
        // DISPOSE
        // =========================
        //
        public async ValueTask DisposeAsync()
        {
            await StopAsync();
        }

        public bool HasClients()
        {
            return !_clients.IsEmpty;
        }

        public string GetFirstClientId()
        {
            // Enumerable.First throws InvalidOperationException when no client is connected; a
            // concurrent dictionary's key order is unspecified, so the first key need not be the
            // earliest connection.
            return _clients.Keys.First();
        }

        public bool TryGetFirstClientId(out string clientId)
        {
            // Takes whichever key enumeration yields first, like GetFirstClientId, but returns
            // false on an empty table instead of throwing.
            foreach (var id in _clients.Keys)
            {
                clientId = id;
                return true;
            }

            clientId = string.Empty;
            return false;
        }
    }
}
