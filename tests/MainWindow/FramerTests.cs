/*
 * Checks that each saved framer index maps through ConnectionView.CreateFramer to a framer type
 * with a fixed header length. It then sends a request and a reply between TcpIsoClient and
 * TcpIsoServer on a free loopback port, with that framer on both ends. A second test shows that
 * RawFramer adds nothing, returns what the stream holds and throws an IOException on an empty
 * stream.
 */
using System.Text;
using GalmeVik.Network.Client;
using GalmeVik.Network.Framing;
using Microsoft.Extensions.Logging.Abstractions;

namespace GalmeVik.Tests.MainWindow;

/// <summary>The saved framer choice between the program's own client and server on loopback.</summary>
public class FramerTests
{
    /// <summary>
    /// Index to framer and header bytes: 0 gives 2, 1 gives 4, 2 gives 7 and 3 gives none. The
    /// 40-byte payload therefore frames to 42, 44, 47 or 40 bytes.
    /// </summary>
    [Theory]
    [InlineData(0, typeof(TwoByteHeaderFramer), 2)]
    [InlineData(1, typeof(FourByteHeaderFramer), 4)]
    [InlineData(2, typeof(TpduHeaderFramer), 7)]
    [InlineData(3, typeof(RawFramer), 0)]
    public async Task Client_and_server_exchange_messages_with_the_saved_framer(int frame, Type framerType, int headerLength)
    {
        var framer = GalmeVik.ConnectionView.CreateFramer(frame);
        framer.ShouldBeOfType(framerType);
        var payload = Encoding.ASCII.GetBytes("0800822000000000000004000000000000000001");
        framer.Frame(payload).Length.ShouldBe(payload.Length + headerLength);

        int port = Loopback.FreePort();
        await using var server = new GalmeVik.Network.Server.TcpIsoServer(GalmeVik.ConnectionView.CreateFramer(frame), NullLogger<GalmeVik.Network.Server.TcpIsoServer>.Instance) { Port = port };
        // RunContinuationsAsynchronously keeps the network event handler from running the test's
        // continuation inline.
        var atServer = new TaskCompletionSource<(string, byte[])>(TaskCreationOptions.RunContinuationsAsynchronously);
        server.MessageReceived += (id, bytes) => atServer.TrySetResult((id, bytes));
        await server.StartAsync();

        await using var client = new TcpIsoClient(GalmeVik.ConnectionView.CreateFramer(frame), NullLogger<TcpIsoClient>.Instance) { Host = "127.0.0.1", Port = port };
        var atClient = new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously);
        client.MessageReceived += bytes => atClient.TrySetResult(bytes);
        await client.ConnectAsync();

        await client.SendAsync(payload);
        var (clientId, request) = await atServer.Task.WaitAsync(TimeSpan.FromSeconds(10));
        request.ShouldBe(payload);

        // The server addresses its reply by the client id it reported with the request.
        await server.SendAsync(clientId, Encoding.ASCII.GetBytes("0810822000000200000004000000000000000001"));
        Encoding.ASCII.GetString(await atClient.Task.WaitAsync(TimeSpan.FromSeconds(10)))
            .ShouldBe("0810822000000200000004000000000000000001");
    }

    [Fact]
    public async Task The_raw_framer_adds_nothing_and_reports_a_closed_stream()
    {
        var framer = new RawFramer();
        framer.Frame([1, 2, 3]).ShouldBe(new byte[] { 1, 2, 3 });
        (await framer.ReadFrameAsync(new MemoryStream([4, 5]))).ShouldBe(new byte[] { 4, 5 });
        await Should.ThrowAsync<IOException>(() => framer.ReadFrameAsync(new MemoryStream()));
    }
}
