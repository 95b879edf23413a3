/*
 * Keeps one outbound TCP or TLS connection to Host:Port, frames each payload with the injected
 * IMessageFramer on send, and raises MessageReceived for each frame a background read loop
 * unwraps. ConnectAsync replaces the cancellation source and calls OpenAsync, which connects under
 * a timeout, optionally wraps the stream in TLS, publishes _tcp and _stream, then starts
 * ReadLoopAsync on that stream and token. When the read loop fails while its token is live, it
 * closes the socket and either ends Disconnected or hands over to ReconnectLoopAsync, which
 * retries OpenAsync after each delay until it succeeds or is cancelled. DisconnectAsync cancels
 * that token, which stops both loops, and every State change is reported through StateChanged.
 */
using System;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using GalmeVik.Network.Framing;
using Microsoft.Extensions.Logging;

namespace GalmeVik.Network.Client
{
    /// <summary>
    /// TCP client for GalmeVik (sends framed ISO/other messages to a host and reads its replies)
    /// </summary>
    public class TcpIsoClient : IAsyncDisposable
    {
        private readonly IMessageFramer _framer;
        private readonly ILogger<TcpIsoClient> _logger;

        public string Host { get; set; } = "127.0.0.1";
        /// <summary>
        /// Read by every OpenAsync call, reconnect attempts included, so a change made while
        /// reconnecting applies to the next attempt.
        /// </summary>
        public int Port { get; set; } = 8583;
        /// <summary>
        /// When false, a lost connection ends in Disconnected; when true, ReconnectLoopAsync keeps
        /// retrying with no attempt limit until the token is cancelled.
        /// </summary>
        public bool AutoReconnect { get; set; } = false;
        public bool UseTls { get; set; } = false;
        // A certificate file (PEM or DER) the TLS server's certificate must chain to; when empty
        // the system's trusted roots decide.
        public string? TrustedCertificatePath { get; set; }
        /// <summary>
        /// Limits only the TCP connect; the TLS handshake waits on the connection's token alone.
        /// </summary>
        public int ConnectTimeoutMs { get; set; } = 10000;
        /// <summary>
        /// Waited before every reconnect attempt, the first one included, so with 5000 the first
        /// retry starts 5 s after the loss.
        /// </summary>
        public int ReconnectDelayMs { get; set; } = 5000;

        public ConnectionState State { get; private set; } = ConnectionState.Disconnected;

        public event Action<ConnectionState>? StateChanged;

        public event Action<byte[]>? MessageReceived;

        private TcpClient? _tcp;
        private Stream? _stream;
        /// <summary>
        /// Replaced by each ConnectAsync; the read loop and reconnect loop of one connection share
        /// its token, so cancelling it ends both.
        /// </summary>
        private CancellationTokenSource _cts = new();
        /// <summary>
        /// Lets one write-and-flush run at a time, so frames from concurrent SendAsync calls never
        /// interleave on the stream.
        /// </summary>
        private readonly SemaphoreSlim _sendLock = new(1, 1);

        public TcpIsoClient(IMessageFramer framer, ILogger<TcpIsoClient> logger)
        {
            _framer = framer ?? throw new ArgumentNullException(nameof(framer));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        //
        // =========================
        // CONNECT / DISCONNECT
        // =========================
        //
        public async Task ConnectAsync()
        {
            // Only Connected returns early; a call while Connecting or Reconnecting goes on and
            // stops that attempt by cancelling the old token.
            if (State == ConnectionState.Connected)
            {
                _logger.LogWarning("Client already connected.");
                return;
            }

            // A reconnect still pending from an earlier link is stopped first.
            _cts.Cancel();
            _cts = new CancellationTokenSource();

            try
            {
                await OpenAsync(_cts.Token);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to connect to {Host}:{Port}", Host, Port);
                // Error is set only when ConnectAsync itself fails; the exception is rethrown so
                // the caller sees it as well.
                SetState(ConnectionState.Error);
                throw;
            }
        }

        public async Task DisconnectAsync()
        {
            // Cancelling before closing makes the read loop, which then faults on the closed
            // stream, take its cancelled path instead of reconnecting.
            _cts.Cancel();
            CloseSocket();

            // Repeat calls raise no event and log nothing.
            if (State != ConnectionState.Disconnected)
            {
                SetState(ConnectionState.Disconnected);
                _logger.LogInformation("Disconnected from {Host}:{Port}", Host, Port);
            }

            await Task.CompletedTask;
        }

        //
        // =========================
        // SEND
        // =========================
        //
        public async Task SendAsync(byte[] payload, CancellationToken cancellationToken = default)
        {
            // _stream is read once, so a CloseSocket on another thread after the check cannot turn
            // it null mid-method; the write then fails on the closed stream instead.
            var stream = _stream;
            if (stream == null || State != ConnectionState.Connected)
                throw new InvalidOperationException($"Not connected to {Host}:{Port}.");

            // Framing runs outside the lock, so only the write and flush are serialised.
            var framed = _framer.Frame(payload);

            await _sendLock.WaitAsync(cancellationToken);
            try
            {
                await stream.WriteAsync(framed, cancellationToken);
                await stream.FlushAsync(cancellationToken);
            }
            finally
            {
                _sendLock.Release();
            }

            _logger.LogDebug("Sent {Length} bytes to {Host}:{Port}", payload.Length, Host, Port);
        }

        //
        // =========================
        // BACKGROUND LOOPS
        // =========================
        //
        private async Task OpenAsync(CancellationToken ct)
        {
            // Also set during reconnect attempts; ReconnectLoopAsync sets Reconnecting again when
            // an attempt fails.
            SetState(ConnectionState.Connecting);

            var tcp = new TcpClient();
            try
            {
                // The linked source fires on either the caller's cancellation or the timeout; the
                // when filter below tells them apart, so only the timeout becomes a
                // TimeoutException and a real cancellation propagates unchanged.
                using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct))
                {
                    timeout.CancelAfter(ConnectTimeoutMs);
                    try
                    {
                        await tcp.ConnectAsync(Host, Port, timeout.Token);
                    }
                    catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                    {
                        throw new TimeoutException($"Connecting to {Host}:{Port} timed out after {ConnectTimeoutMs} ms.");
                    }
                }

                Stream stream = tcp.GetStream();
                if (UseTls)
                {
                    // With false, disposing the SslStream also disposes the inner network stream.
                    var ssl = new SslStream(stream, false);
                    // The server certificate's name is validated against Host.
                    var options = new SslClientAuthenticationOptions { TargetHost = Host };
                    if (!string.IsNullOrWhiteSpace(TrustedCertificatePath))
                    {
                        // CustomRootTrust makes the loaded file the only trusted root, and
                        // revocation is not checked.
                        options.CertificateChainPolicy = new X509ChainPolicy
                        {
                            TrustMode = X509ChainTrustMode.CustomRootTrust,
                            RevocationMode = X509RevocationMode.NoCheck
                        };
                        options.CertificateChainPolicy.CustomTrustStore.Add(
                            X509CertificateLoader.LoadCertificateFromFile(TrustedCertificatePath));
                    }
                    await ssl.AuthenticateAsClientAsync(options, ct);
                    stream = ssl;
                }

                // A DisconnectAsync during the handshake would otherwise leave a live socket
                // installed after it ran; throwing here sends it to the catch, which disposes it.
                ct.ThrowIfCancellationRequested();
                _tcp = tcp;
                _stream = stream;
            }
            catch
            {
                // On any failure (timeout, TLS error, cancellation) the client is disposed and
                // nothing is published to _tcp or _stream.
                tcp.Dispose();
                throw;
            }

            _logger.LogInformation("Connected to {Host}:{Port}", Host, Port);
            SetState(ConnectionState.Connected);

            // The loop gets this connection's stream and token rather than the fields, so a later
            // reconnect that replaces _stream does not redirect it; the task is not awaited and
            // handles its own errors.
            var connected = _stream;
            _ = Task.Run(() => ReadLoopAsync(connected, ct));
        }

        private async Task ReadLoopAsync(Stream stream, CancellationToken ct)
        {
            try
            {
                while (!ct.IsCancellationRequested)
                {
                    // A null frame counts as a closed connection and goes through the same loss
                    // handling as a socket error.
                    var payload = await _framer.ReadFrameAsync(stream, ct)
                                  ?? throw new IOException("Connection closed");

                    _logger.LogInformation("Received {Length} bytes from {Host}:{Port}", payload.Length, Host, Port);

                    // A handler failure is not a socket failure; the connection stays open.
                    try
                    {
                        MessageReceived?.Invoke(payload);
                    }
                    catch (Exception handlerEx)
                    {
                        _logger.LogError(handlerEx, "Handler failed for a message from {Host}:{Port}; the connection stays open.", Host, Port);
                    }
                }
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                // Reached only while the token is live, that is, on an unexpected loss; after
                // DisconnectAsync the second catch logs at debug instead.
                _logger.LogWarning(ex, "Connection to {Host}:{Port} lost", Host, Port);
                CloseSocket();

                if (AutoReconnect)
                {
                    // Runs on the read loop's task; a successful OpenAsync starts a fresh read
                    // loop, and this one ends when the reconnect loop returns.
                    await ReconnectLoopAsync(ct);
                }
                else
                {
                    SetState(ConnectionState.Disconnected);
                }
            }
            catch (Exception)
            {
                _logger.LogDebug("Read loop for {Host}:{Port} cancelled", Host, Port);
            }
        }

        private async Task ReconnectLoopAsync(CancellationToken ct)
        {
            SetState(ConnectionState.Reconnecting);

            while (!ct.IsCancellationRequested)
            {
                try
                {
                    await Task.Delay(ReconnectDelayMs, ct);
                    _logger.LogInformation("Reconnecting to {Host}:{Port}...", Host, Port);
                    await OpenAsync(ct);
                    return;
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    return;
                }
                catch (Exception ex)
                {
                    if (ct.IsCancellationRequested)
                        return;

                    _logger.LogWarning(ex, "Reconnect to {Host}:{Port} failed; retrying in {Delay} ms", Host, Port, ReconnectDelayMs);
                    // A failed OpenAsync leaves State at Connecting, so this switches listeners
                    // back to Reconnecting.
                    SetState(ConnectionState.Reconnecting);
                }
            }
        }

        /// <summary>
        /// Disposal errors are swallowed so closing works from any path and more than once;
        /// clearing the fields makes SendAsync see no stream.
        /// </summary>
        private void CloseSocket()
        {
            try { _stream?.Dispose(); } catch { }
            try { _tcp?.Close(); } catch { }

            _stream = null;
            _tcp = null;
        }

        private void SetState(ConnectionState state)
        {
            // Unchanged states raise nothing, so listeners see each transition once.
            if (State == state)
                return;

            State = state;

            // A throwing listener is only logged, so it cannot break the connect, read or
            // reconnect paths that call SetState.
            try
            {
                StateChanged?.Invoke(state);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "StateChanged handler failed");
            }
        }

        //
        // =========================
        // DISPOSE
        // =========================
        //
        public async ValueTask DisposeAsync()
        {
            // Disposal is a disconnect: it cancels the loops and closes the socket.
            await DisconnectAsync();
        }
    }
}
