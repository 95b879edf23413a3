/*
 * Drives the main window end to end over loopback. Each test resets the database, seeds a spec and
 * a suite, takes a free port, and then works inside Ui.Run: it rewrites the saved connection row,
 * opens windows, connects, selects a case and sends. Assertions read the window's log, status text
 * and buttons. Purchase builds a 0200 request whose single rule checks DE 39, and Responder builds
 * a case for a window acting as server. The counterpart is a Loopback.Host, a second window, or a
 * raw socket, depending on the test.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Avalonia.Controls;
using GalmeVik.Data.Context;
using GalmeVik.Data.Models;
using Microsoft.EntityFrameworkCore;
using static GalmeVik.Tests.MainWindow.MainKit;

namespace GalmeVik.Tests.MainWindow;

/// <summary>Connect, send, receive and reverse from the main window.</summary>
public class MainWindowSendTests : SeededSuites
{
    /// <summary>
    /// Fields 3, 4, 11 and 41 are all static, and the stan argument fills DE 11 so the host side
    /// can tell requests apart. The one rule compares DE 39 with expectedCode, so asking for "05"
    /// from a host that answers "00" produces an expected failure.
    /// </summary>
    private static TestCase Purchase(string name, string stan, string expectedCode) => new()
    {
        Name = name,
        Mti = "0200",
        FieldValuesJson = Fields((3, "Static", "000000"), (4, "Static", "000000001000"), (11, "Static", stan), (41, "Static", "TERM0001")),
        ValidationRulesJson = JsonSerializer.Serialize(new List<ValidationRule> { new(39, ValidationOperator.Equals, expectedCode) }),
    };

    /// <summary>
    /// With response enabled, the reply uses MTI 0210. Fields 3, 11 and 41 are marked Echo with no
    /// value of their own, and DE 39 is a static "00", which is what the client's Purchase rule
    /// checks.
    /// </summary>
    private static TestCase Responder(string name) => new()
    {
        Name = name,
        Mti = "0200",
        ResponseEnabled = true,
        ResponseMti = "0210",
        FieldValuesJson = Fields((3, "Static", "000000")),
        ResponseFieldValuesJson = Fields((3, "Echo", ""), (11, "Echo", ""), (39, "Static", "00"), (41, "Echo", "")),
    };

    // One instance listens as the server and answers, the other connects as the client and sends;
    // both use the framer saved in the connection row.
    [Theory]
    [InlineData(0)]
    [InlineData(1)]
    [InlineData(2)]
    [InlineData(3)]
    public async Task A_client_window_and_a_server_window_exchange_a_message_with_each_framer(int frame)
    {
        Loopback.PrepareDatabase();
        var (_, specId) = Loopback.SeedSpec();
        // Both case names carry the frame number, so each theory row seeds cases with distinct
        // names.
        await SeedSuite($"Framer {frame}", specId, Purchase($"Purchase f{frame}", "000101", "00"), Responder($"Host answer f{frame}"));
        int port = Loopback.FreePort();

        await Ui.Run(async () =>
        {
            // The row is written as "S" before the first Open and as "C" before the second, so
            // each window reads the mode current when it opens. The server has to be running
            // before the client connects to the same port.
            SetConnection("S", port, frame);
            var server = await Open();
            await Connect(server, "Server Running");
            SetConnection("C", port, frame);
            var client = await Open();
            await Connect(client, "Connected");

            // The server listens once a client is there to answer.
            await WaitForLog(server, "Client connected");
            // Selecting the responder case changes the send button's label. Waiting for "Listen
            // for Request" keeps Send from firing before that switch is done.
            Select(server, $"Host answer f{frame}");
            await Loopback.WaitUntil(() => Loopback.Find<TextBlock>(server, "SendButtonLabel").Text == "Listen for Request");
            await Send(server);
            await WaitForLog(server, "Listening as acquirer with 'Host answer");

            // The client sends the Purchase with stan 000101 and expects DE 39 "00", which the
            // server's static response field supplies.
            Select(client, $"Purchase f{frame}");
            await Send(client);

            await WaitForLog(client, "EXPECTED  PASS - all 1 rule(s) matched.");
            // The server stops listening by itself once its one pending request has been answered.
            await WaitForLog(server, "Stopped listening: all requests answered");
            Log(client).ShouldContain("CLIENT <<   Received response   MTI 0210");
            Log(server).ShouldContain($"Response for 'Host answer f{frame}'");

            // The client disconnects first, so the server logs the drop before it is stopped from
            // its own window.
            Ui.Click(Loopback.Find<Button>(client, "BtnDisconnect"));
            await Loopback.WaitUntil(() => Loopback.Find<TextBlock>(client, "StatusText").Text == "Disconnected");
            await WaitForLog(server, "Client disconnected");
            Ui.Click(Loopback.Find<Button>(server, "BtnDisconnect"));
            await Loopback.WaitUntil(() => Loopback.Find<TextBlock>(server, "StatusText").Text == "Disconnected");
            await WaitForLog(server, "Server stopped from UI");
            // The pause leaves time for anything the server's accept loop logs after stopping to
            // reach the log before it is checked.
            await Task.Delay(300);
            Log(server).ShouldNotContain("Socket error in accept loop");
            client.Close();
            server.Close();
        });
    }

    [Fact]
    public async Task A_reply_that_breaks_a_rule_is_reported_as_expected_fail()
    {
        Loopback.PrepareDatabase();
        var (spec, specId) = Loopback.SeedSpec();
        await SeedSuite("Declines", specId, Purchase("Expect a decline", "000201", "05"));
        int port = Loopback.FreePort();
        // Frame 0 matches the client row written below. The callback answers "00" to every
        // request, so a rule expecting "05" fails.
        await using var host = Loopback.Host(spec, port, 0, _ => "00");
        await host.StartAsync();

        await Ui.Run(async () =>
        {
            SetConnection("C", port, 0);
            var window = await Open();
            await Connect(window, "Connected");
            // Send stays off until a case is picked (as after a profile switch).
            Loopback.Find<Button>(window, "BtnSend").IsEnabled = false;
            Select(window, "Expect a decline");
            Loopback.Find<Button>(window, "BtnSend").IsEnabled.ShouldBeTrue();
            await Send(window);

            await WaitForLog(window, "EXPECTED  FAIL - 1 of 1 rule(s) did not match:");
            // The failure line names the field, the expected value and the value the host
            // returned.
            Log(window).ShouldContain("DE-39: expected '05', got '00'");
            window.Close();
        });
    }

    [Fact]
    public async Task A_reversal_follows_the_reply()
    {
        Loopback.PrepareDatabase();
        var (spec, specId) = Loopback.SeedSpec();
        // The reversal is a 0400 that echoes fields 3, 4, 11 and 41, so it carries the original
        // stan.
        var reversed = Purchase("Reversed purchase", "000301", "00");
        reversed.ReversalEnabled = true;
        reversed.ReversalMti = "0400";
        reversed.ReversalFieldValuesJson = Fields((3, "Echo", ""), (4, "Echo", ""), (11, "Echo", ""), (41, "Echo", ""));
        await SeedSuite("Reversals", specId, reversed);
        int port = Loopback.FreePort();
        // Records the MTI and DE 11 of each request the host sees, in arrival order.
        var received = new ConcurrentQueue<(string Mti, string Stan)>();
        await using var host = Loopback.Host(spec, port, 0, request =>
        {
            received.Enqueue((request.Mti, request.Fields[11]));
            return "00";
        });
        await host.StartAsync();

        await Ui.Run(async () =>
        {
            SetConnection("C", port, 0);
            var window = await Open();
            await Connect(window, "Connected");
            Select(window, "Reversed purchase");
            await Send(window);

            // The 0410 is the host's answer to the reversal, which goes out after the 0200's
            // reply.
            await WaitForLog(window, "CLIENT <<   Received response   MTI 0410");
            Log(window).ShouldContain("REVERSAL  0400 for 'Reversed purchase'");
            window.Close();
        });
        // Both entries carry stan 000301, showing that the reversal took DE 11 from the purchase.
        received.ShouldBe([("0200", "000301"), ("0400", "000301")]);
    }

    [Fact]
    public async Task The_server_starts_on_the_connection_row_that_chose_server_mode()
    {
        Loopback.PrepareDatabase();
        int port = Loopback.FreePort();
        SetConnection("S", port, 0);
        // Renumbering the server row from Id 1 to Id 2 checks that the window finds the row by its
        // mode and not by Id 1.
        using (var db = new AppDbContext())
            db.Database.ExecuteSqlRaw("UPDATE Connections SET Id = 2 WHERE Id = 1");
        try
        {
            await Ui.Run(async () =>
            {
                var window = await Open();
                await Connect(window, "Server Running");
                // A successful connect proves the server is really accepting on the port, not only
                // showing "Server Running".
                using var probe = new System.Net.Sockets.TcpClient();
                await probe.ConnectAsync(System.Net.IPAddress.Loopback, port);
                Ui.Click(Loopback.Find<Button>(window, "BtnDisconnect"));
                await WaitForLog(window, "Server stopped from UI");
                window.Close();
            });
        }
        finally
        {
            using var db = new AppDbContext();
            db.Database.ExecuteSqlRaw("UPDATE Connections SET Id = 1 WHERE Id = 2");
        }
    }

    [Fact]
    public async Task A_server_that_cannot_start_is_reported_and_not_shown_as_running()
    {
        Loopback.PrepareDatabase();
        // Port 0 lets the OS pick a port, and the listener keeps holding it, so the server
        // window's start on that port fails.
        var busy = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Any, 0);
        busy.Start();
        try
        {
            await Ui.Run(async () =>
            {
                SetConnection("S", ((System.Net.IPEndPoint)busy.LocalEndpoint).Port, 0);
                var window = await Open();
                // The button is clicked directly because no successful status is expected here.
                Ui.Click(Loopback.Find<Button>(window, "BtnConnect"));

                await WaitForLog(window, "Failed to start server");
                // After the failed start, the window stays disconnected, with Connect enabled and
                // Disconnect disabled.
                Loopback.Find<TextBlock>(window, "StatusText").Text.ShouldBe("Disconnected");
                Loopback.Find<Button>(window, "BtnConnect").IsEnabled.ShouldBeTrue();
                Loopback.Find<Button>(window, "BtnDisconnect").IsEnabled.ShouldBeFalse();
                window.Close();
            });
        }
        finally
        {
            // Frees the port whether or not the assertions passed.
            busy.Stop();
        }
    }
}
