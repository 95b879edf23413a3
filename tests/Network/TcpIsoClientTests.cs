using System.Net;
using System.Net.Sockets;
using System.Text;
using GalmeVik.Network;
using GalmeVik.Network.Client;
using GalmeVik.Network.Framing;
using GalmeVik.Network.Server;
using Microsoft.Extensions.Logging.Abstractions;

namespace GalmeVik.Tests.Network;

/// <summary>A TcpIsoClient and a TcpIsoServer over loopback.</summary>
public class TcpIsoClientTests
{
    private static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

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
    public async Task Client_and_server_exchange_framed_messages()
    {
        int port = FreePort();
        await using var server = new TcpIsoServer(new FourByteHeaderFramer(), NullLogger<TcpIsoServer>.Instance) { Port = port };
        var atServer = new TaskCompletionSource<(string Id, byte[] Payload)>(TaskCreationOptions.RunContinuationsAsynchronously);
        server.MessageReceived += (id, payload) => atServer.TrySetResult((id, payload));
        await server.StartAsync();

        await using var client = Client(port);
        var states = new List<ConnectionState>();
        client.StateChanged += states.Add;
        var atClient = new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously);
        var transport = new ClientTransport(client);
        transport.MessageReceived += payload => atClient.TrySetResult(payload);

        await client.ConnectAsync();
        client.State.ShouldBe(ConnectionState.Connected);
        transport.IsReady.ShouldBeTrue();

        await transport.SendAsync(Encoding.ASCII.GetBytes("0800822000000000000004000000000000000001"));
        var (clientId, request) = await Within(atServer.Task);
        Encoding.ASCII.GetString(request).ShouldBe("0800822000000000000004000000000000000001");

        await server.SendAsync(clientId, Encoding.ASCII.GetBytes("0810"));
        Encoding.ASCII.GetString(await Within(atClient.Task)).ShouldBe("0810");

        await client.DisconnectAsync();
        client.State.ShouldBe(ConnectionState.Disconnected);
        states.ShouldBe([ConnectionState.Connecting, ConnectionState.Connected, ConnectionState.Disconnected]);
        await client.DisposeAsync();
        await Should.ThrowAsync<InvalidOperationException>(() => client.SendAsync([0x30]));
    }

    [Fact]
    public async Task Connecting_to_a_closed_port_throws()
    {
        await using var client = Client(FreePort());

        await Should.ThrowAsync<SocketException>(() => client.ConnectAsync());
        client.State.ShouldBe(ConnectionState.Error);
    }

    [Fact]
    public async Task A_lost_link_reconnects_when_auto_reconnect_is_on()
    {
        int port = FreePort();
        var server = new TcpIsoServer(new FourByteHeaderFramer(), NullLogger<TcpIsoServer>.Instance) { Port = port };
        await server.StartAsync();
        await using var client = Client(port, autoReconnect: true);
        var reconnected = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        bool lost = false;
        client.StateChanged += state =>
        {
            if (state == ConnectionState.Reconnecting) lost = true;
            if (state == ConnectionState.Connected && lost) reconnected.TrySetResult(true);
        };
        await client.ConnectAsync();

        await server.StopAsync();
        server = new TcpIsoServer(new FourByteHeaderFramer(), NullLogger<TcpIsoServer>.Instance) { Port = port };
        await server.StartAsync();

        (await Within(reconnected.Task)).ShouldBeTrue();
        client.State.ShouldBe(ConnectionState.Connected);
        await client.DisconnectAsync();
        await server.DisposeAsync();
    }
}
