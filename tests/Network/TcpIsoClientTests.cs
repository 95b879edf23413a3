/*
 * Exercises TcpIsoClient against a closed port and against a TcpIsoServer on loopback. Client
 * builds a four-byte-framed client with a 3000 ms connect timeout and a 100 ms reconnect delay.
 * Within caps a wait at ten seconds, so a missing event fails the test instead of hanging it.
 */
using System.Net.Sockets;
using GalmeVik.Network;
using GalmeVik.Network.Client;
using GalmeVik.Network.Framing;
using GalmeVik.Network.Server;
using GalmeVik.Tests.MainWindow;
using Microsoft.Extensions.Logging.Abstractions;

namespace GalmeVik.Tests.Network;

/// <summary>A TcpIsoClient and a TcpIsoServer over loopback.</summary>
public class TcpIsoClientTests
{
    private static TcpIsoClient Client(int port, bool autoReconnect = false) =>
        new(new FourByteHeaderFramer(), NullLogger<TcpIsoClient>.Instance)
        {
            Host = "127.0.0.1",
            Port = port,
            AutoReconnect = autoReconnect,
            ConnectTimeoutMs = 3000,
            ReconnectDelayMs = 100,
        };

    private static async Task<T> Within<T>(Task<T> task) => await task.WaitAsync(TimeSpan.FromSeconds(10));

    [Fact]
    public async Task Connecting_to_a_closed_port_throws()
    {
        // FreePort gives a port with no listener, so connecting raises a SocketException and
        // leaves the client in Error.
        await using var client = Client(Loopback.FreePort());

        await Should.ThrowAsync<SocketException>(() => client.ConnectAsync());
        client.State.ShouldBe(ConnectionState.Error);
    }

    [Fact]
    public async Task A_lost_link_reconnects_when_auto_reconnect_is_on()
    {
        int port = Loopback.FreePort();
        var server = new TcpIsoServer(new FourByteHeaderFramer(), NullLogger<TcpIsoServer>.Instance) { Port = port };
        await server.StartAsync();
        await using var client = Client(port, autoReconnect: true);
        // Continuations run asynchronously, so the test does not resume inside the StateChanged
        // handler.
        var reconnected = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        bool lost = false;
        // Seeing Reconnecting first keeps the initial Connected from completing the task.
        client.StateChanged += state =>
        {
            if (state == ConnectionState.Reconnecting) lost = true;
            if (state == ConnectionState.Connected && lost) reconnected.TrySetResult(true);
        };
        await client.ConnectAsync();

        // Stopping the server drops the link. A new server on the same port is what the client
        // reconnects to.
        await server.StopAsync();
        server = new TcpIsoServer(new FourByteHeaderFramer(), NullLogger<TcpIsoServer>.Instance) { Port = port };
        await server.StartAsync();

        (await Within(reconnected.Task)).ShouldBeTrue();
        client.State.ShouldBe(ConnectionState.Connected);
        // The client disconnects before the server is disposed, which ends the reconnect behaviour
        // before the port closes.
        await client.DisconnectAsync();
        await server.DisposeAsync();
    }
}
