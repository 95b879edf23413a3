/*
 * Runs suites through TestRunWindow and TestCaseExecutor against a Loopback.Host, using a
 * TcpIsoClient wrapped in a ClientTransport. Case builds a 0200 purchase with static fields in the
 * fields/fieldNumber/allowDE/generateMethod/value layout and one rule on DE 39;
 * MainWindowSuiteTests reuses it. One test stops a run partway and checks counters and rows. The
 * other calls the executor directly with an unknown and a missing spec id.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Avalonia.Controls;
using GalmeVik.Core.Iso8583.Specs;
using GalmeVik.Data.Models;
using GalmeVik.Engine.Execution;
using GalmeVik.Network;
using GalmeVik.Network.Client;
using GalmeVik.Views;
using Microsoft.Extensions.Logging.Abstractions;

namespace GalmeVik.Tests.MainWindow;

/// <summary>A suite run in the run window against a TcpIsoServer answering on loopback.</summary>
public class SuiteRunTests
{
    /// <summary>
    /// A null specId means the case is built with the executor's own spec, if it was given one.
    /// </summary>
    internal static TestCase Case(string name, string stan, int? specId, string expectedCode) => new()
    {
        Name = name,
        Mti = "0200",
        SpecId = specId,
        FieldValuesJson = JsonSerializer.Serialize(new
        {
            fields = new object[]
            {
                new { fieldNumber = 3, allowDE = true, generateMethod = "Static", value = "000000" },
                new { fieldNumber = 4, allowDE = true, generateMethod = "Static", value = "000000001000" },
                new { fieldNumber = 11, allowDE = true, generateMethod = "Static", value = stan },
                new { fieldNumber = 41, allowDE = true, generateMethod = "Static", value = "TERM0001" },
            }
        }),
        ValidationRulesJson = JsonSerializer.Serialize(new List<ValidationRule> { new(39, ValidationOperator.Equals, expectedCode) }),
    };

    [Fact]
    public async Task A_run_shows_a_pass_and_a_fail_and_stop_ends_it_after_the_case_on_the_wire()
    {
        Loopback.PrepareDatabase();
        var (spec, specId) = Loopback.SeedSpec();
        int port = Loopback.FreePort();
        var received = new ConcurrentQueue<string>();
        // The host records DE 11 and answers "00". The second callback gives "Slow host" (DE 11
        // "000003") 1500 where every other request gets 0, so that case is still in progress when
        // Stop is pressed.
        await using var host = Loopback.Host(spec, port, 0, request =>
        {
            received.Enqueue(request.Fields[11]);
            return "00";
        }, request => request.Fields[11] == "000003" ? 1500 : 0);
        await host.StartAsync();
        // The client's two-byte framer matches frame 0 on the host.
        await using var client = new TcpIsoClient(new TwoByteHeaderFramer(), NullLogger<TcpIsoClient>.Instance) { Host = "127.0.0.1", Port = port };
        await client.ConnectAsync();

        // The second case has no spec id: it is built with the active spec, as Send does.
        var cases = new List<TestCase>
        {
            Case("Approved", "000001", specId, "00"),
            Case("Expects a decline", "000002", null, "05"),
            Case("Slow host", "000003", specId, "00"),
            Case("Not reached", "000004", specId, "00"),
        };
        // The trailing spec is the one used for cases without a spec id, such as "Expects a
        // decline".
        var executor = new TestCaseExecutor(Loopback.Engine(),
            new SpecProfileLoader(NullLogger<SpecProfileLoader>.Instance),
            new TestCaseValueResolver(NullLogger.Instance), NullLogger.Instance, spec);

        await Ui.Run(async () =>
        {
            var window = new TestRunWindow(executor, new ClientTransport(client), cases, "Loopback suite");
            window.Show();
            // Stop is pressed only after the third request reaches the host. The window finishes
            // that case and does not send "Not reached".
            await Loopback.WaitUntil(() => received.Count == 3);
            Ui.Click(Loopback.Find<Button>(window, "BtnStop"));
            await Loopback.WaitUntil(() => !Loopback.Find<Button>(window, "BtnStop").IsEnabled);

            // Approved and Slow host pass, the decline-expecting case fails, and no row exists for
            // the fourth case.
            Loopback.Find<TextBlock>(window, "TxtPassed").Text.ShouldBe("2");
            Loopback.Find<TextBlock>(window, "TxtFailed").Text.ShouldBe("1");
            Loopback.Find<TextBlock>(window, "TxtErrors").Text.ShouldBe("0");
            Loopback.Find<TextBlock>(window, "TxtStatus").Text.ShouldBe("Stopped before the end of the suite.");
            var rows = ((IEnumerable<ResultRow>)Loopback.Find<DataGrid>(window, "ResultsGrid").ItemsSource!).ToList();
            rows.Select(r => r.Outcome).ShouldBe(["Pass", "Fail", "Pass"]);
            rows[1].Summary.ShouldBe("DE-39: expected '05', got '00'");
            Loopback.Find<Button>(window, "BtnExportCsv").IsEnabled.ShouldBeTrue();
            window.Close();
        });
        // DE 11 "000004" never reaches the host.
        received.ShouldBe(["000001", "000002", "000003"]);
    }

    [Fact]
    public async Task A_case_whose_spec_is_unknown_or_missing_ends_in_an_error()
    {
        Loopback.PrepareDatabase();
        // This executor gets no fallback spec, and its client never connects, so these cases reach
        // only the spec lookup.
        var executor = new TestCaseExecutor(Loopback.Engine(),
            new SpecProfileLoader(NullLogger<SpecProfileLoader>.Instance),
            new TestCaseValueResolver(NullLogger.Instance), NullLogger.Instance);
        var transport = new ClientTransport(new TcpIsoClient(new TwoByteHeaderFramer(), NullLogger<TcpIsoClient>.Instance));

        (await executor.ExecuteAsync(Case("Unknown spec", "000001", 9999, "00"), transport)).ErrorMessage.ShouldBe("Spec profile 9999 not found.");
        (await executor.ExecuteAsync(Case("No spec", "000001", null, "00"), transport)).ErrorMessage.ShouldBe("Test case 'No spec' is not linked to a spec profile.");
    }
}
