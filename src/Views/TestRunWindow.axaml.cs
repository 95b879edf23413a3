/*
 * Runs the given test cases one by one through the executor over the supplied transport, adding
 * each result to the grid and the counters as soon as the executor yields it. The run starts when
 * the window opens, and either the Stop button or closing the window cancels the single shared
 * token. A 200 ms timer shows the stopwatch while the run lasts. After the run ends, the collected
 * results can be written out as CSV or as an HTML report through a save-file picker.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using GalmeVik.Data.Models;
using GalmeVik.Engine.Execution;
using GalmeVik.Network;

namespace GalmeVik.Views;

/// <summary>
/// Executes a set of test cases for one suite against the open terminal connection, shows
/// each result as it comes back, and exports the run as a report.
/// </summary>
public partial class TestRunWindow : Window
{
    private readonly TestCaseExecutor _executor;
    private readonly IIsoTransport _transport;
    private readonly IReadOnlyList<TestCase> _testCases;
    private readonly string _suiteName;

    /// <summary>
    /// Grid rows and raw results are added together in RunAsync, so the row at position n shows the
    /// result at position n; the exports number from _results in the same way.
    /// </summary>
    private readonly ObservableCollection<ResultRow> _rows = new();
    private readonly List<TestCaseResult> _results = new();
    /// <summary>
    /// Shared by the Stop button, the Closing handler and the executor call, so any of the first
    /// two ends the same run.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    private readonly Stopwatch _stopwatch = new();
    private readonly DispatcherTimer _elapsedTimer;

    private bool _finished;

    public TestRunWindow(
        TestCaseExecutor executor,
        IIsoTransport transport,
        IReadOnlyList<TestCase> testCases,
        string suiteName)
    {
        InitializeComponent();

        _executor = executor;
        _transport = transport;
        _testCases = testCases;
        _suiteName = suiteName;

        Title = "Run - " + suiteName;
        TxtTitle.Text = suiteName;
        TxtSubtitle.Text = $"{testCases.Count} test case(s)";
        ResultsGrid.ItemsSource = _rows;

        // Only refreshes the label; the stopwatch keeps the real time, so a slow tick only delays
        // the display. For example, 3.46 s shows as "3.5s".
        _elapsedTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
        _elapsedTimer.Tick += (_, _) => TxtElapsed.Text = $"{_stopwatch.Elapsed.TotalSeconds:0.0}s";

        // Closing the window by the title bar is the same as Stop.
        Closing += (_, _) => _cts.Cancel();
        // The run is started from Opened rather than from the constructor, so the controls already
        // exist when results begin to arrive.
        Opened += async (_, _) => await RunAsync();
    }

    private async Task RunAsync()
    {
        _stopwatch.Start();
        _elapsedTimer.Start();
        TxtStatus.Text = "Running...";

        int index = 0;
        try
        {
            // Each yielded result is handled on this await's context, so the grid and counters are
            // updated one case at a time while the run goes on.
            await foreach (var result in _executor.ExecuteSuiteAsync(
                               _testCases, _transport, ct: _cts.Token))
            {
                index++;
                _results.Add(result);
                _rows.Add(ResultRow.From(result, index));
                UpdateCounts();
                // Keeps the newest row in view as the list grows.
                ResultsGrid.ScrollIntoView(_rows[^1], null);
            }

            // The executor can also end the sequence quietly when cancelled instead of throwing,
            // so the token is checked here to tell a full run from a cut-short one.
            TxtStatus.Text = _cts.IsCancellationRequested
                ? "Stopped before the end of the suite."
                : "Finished.";
        }
        catch (OperationCanceledException)
        {
            TxtStatus.Text = "Stopped.";
        }
        catch (Exception ex)
        {
            // Any other failure ends the whole run, but results already received stay in the grid
            // and can still be exported.
            TxtStatus.Text = "Run aborted: " + ex.Message;
        }
        finally
        {
            _stopwatch.Stop();
            _elapsedTimer.Stop();
            // The final elapsed time is written here because the timer was just stopped and its
            // last tick can be up to 200 ms old.
            TxtElapsed.Text = $"{_stopwatch.Elapsed.TotalSeconds:0.0}s";
            _finished = true;
            BtnStop.IsEnabled = false;
            // Export is offered only when at least one result came back, whether the run finished,
            // was stopped or aborted.
            BtnExportCsv.IsEnabled = _results.Count > 0;
            BtnExportHtml.IsEnabled = _results.Count > 0;
        }
    }

    /// <summary>
    /// Recounts all results on every call, so the labels never drift from _results. Outcomes other
    /// than these four exact strings appear in none of the counters.
    /// </summary>
    private void UpdateCounts()
    {
        TxtPassed.Text = _results.Count(r => r.Outcome == "Pass").ToString();
        TxtSent.Text = _results.Count(r => r.Outcome == "Sent").ToString();
        TxtFailed.Text = _results.Count(r => r.Outcome == "Fail").ToString();
        TxtErrors.Text = _results.Count(r => r.Outcome == "Error").ToString();
    }

    private void BtnStop_Click(object? sender, RoutedEventArgs e)
    {
        // The run stops after the test case currently on the wire.
        _cts.Cancel();
        TxtStatus.Text = "Stopping after the current test case...";
    }

    private void BtnClose_Click(object? sender, RoutedEventArgs e) => Close();

    // ---------------------------------------------------------------- export

    private async void BtnExportCsv_Click(object? sender, RoutedEventArgs e)
    {
        // A null path means the picker was cancelled or gave no local file, and nothing is
        // written.
        string? path = await PickSaveFile("CSV", "csv");
        if (path == null)
        {
            return;
        }

        var sb = new StringBuilder();
        sb.AppendLine("Index,TestCase,MTI,Outcome,ResponseCode,DurationMs,Detail");
        for (int i = 0; i < _results.Count; i++)
        {
            TestCaseResult r = _results[i];
            // The response column is field 39 of the parsed response, and it is empty when no
            // response was parsed.
            string response = r.ParsedResponse?.GetField(39) ?? "";
            sb.AppendLine(string.Join(",", new[]
            {
                (i + 1).ToString(System.Globalization.CultureInfo.InvariantCulture),
                Csv(r.TestCase.Name),
                Csv(r.TestCase.Mti),
                Csv(r.Outcome),
                Csv(response),
                (r.ResponseTime?.TotalMilliseconds ?? 0).ToString(
                    "0", System.Globalization.CultureInfo.InvariantCulture),
                Csv(r.Summary)
            }));
        }

        await WriteAsync(path, sb.ToString());
    }

    private async void BtnExportHtml_Click(object? sender, RoutedEventArgs e)
    {
        string? path = await PickSaveFile("HTML report", "html");
        if (path == null)
        {
            return;
        }

        await WriteAsync(path, BuildHtmlReport());
    }

    /// <summary>
    /// The report carries the request and the response, in hex, for every case that failed
    /// or ended in an error, so the reader can reproduce it.
    /// </summary>
    private string BuildHtmlReport()
    {
        // Same four counts as UpdateCounts, taken again from _results at export time.
        int passed = _results.Count(r => r.Outcome == "Pass");
        int sent = _results.Count(r => r.Outcome == "Sent");
        int failed = _results.Count(r => r.Outcome == "Fail");
        int errors = _results.Count(r => r.Outcome == "Error");

        var sb = new StringBuilder();
        sb.AppendLine("<!doctype html><html><head><meta charset=\"utf-8\">");
        sb.AppendLine($"<title>GalmeVik run - {Escape(_suiteName)}</title><style>");
        sb.AppendLine("body{font:14px system-ui,Segoe UI,sans-serif;margin:32px;color:#0f172a}");
        sb.AppendLine("h1{font-size:20px;margin:0 0 4px}.sub{color:#64748b;margin-bottom:24px}");
        sb.AppendLine(".cards{display:flex;gap:16px;margin-bottom:24px}");
        sb.AppendLine(".card{border:1px solid #e2e8f0;border-radius:8px;padding:12px 20px;min-width:90px}");
        sb.AppendLine(".card .n{font-size:22px;font-weight:600}.card .l{color:#64748b;font-size:12px}");
        sb.AppendLine("table{border-collapse:collapse;width:100%}");
        sb.AppendLine("th,td{text-align:left;padding:8px 10px;border-bottom:1px solid #e2e8f0;vertical-align:top}");
        sb.AppendLine("th{background:#f8fafc;font-size:12px;text-transform:uppercase;color:#475569}");
        sb.AppendLine(".pill{display:inline-block;padding:2px 8px;border-radius:4px;color:#fff;font-size:12px}");
        sb.AppendLine(".pass{background:#16a34a}.fail{background:#dc2626}.err{background:#475569}");
        sb.AppendLine(".sent{background:#94a3b8}");
        sb.AppendLine("code{font:12px ui-monospace,Consolas,monospace;color:#334155;word-break:break-all}");
        sb.AppendLine("</style></head><body>");

        sb.AppendLine($"<h1>{Escape(_suiteName)}</h1>");
        sb.AppendLine($"<div class=\"sub\">{DateTime.Now:yyyy-MM-dd HH:mm:ss} &middot; " +
                      $"{_results.Count} test case(s) &middot; " +
                      $"{_stopwatch.Elapsed.TotalSeconds:0.0}s</div>");

        sb.AppendLine("<div class=\"cards\">");
        sb.AppendLine($"<div class=\"card\"><div class=\"n\" style=\"color:#16a34a\">{passed}</div><div class=\"l\">Passed</div></div>");
        sb.AppendLine($"<div class=\"card\"><div class=\"n\" style=\"color:#dc2626\">{failed}</div><div class=\"l\">Failed</div></div>");
        sb.AppendLine($"<div class=\"card\"><div class=\"n\">{errors}</div><div class=\"l\">Errors</div></div>");
        // The "Not checked" card for Sent outcomes appears only when there is at least one.
        if (sent > 0)
        {
            sb.AppendLine($"<div class=\"card\"><div class=\"n\" style=\"color:#94a3b8\">{sent}</div><div class=\"l\">Not checked</div></div>");
        }
        sb.AppendLine("</div>");

        sb.AppendLine("<table><thead><tr><th>#</th><th>Result</th><th>Test case</th>" +
                      "<th>MTI</th><th>DE-39</th><th>Time</th><th>Detail</th></tr></thead><tbody>");

        for (int i = 0; i < _results.Count; i++)
        {
            TestCaseResult r = _results[i];
            // Any outcome other than Pass, Fail or Sent, including Error, gets the grey "err"
            // style.
            string pill = r.Outcome switch
            {
                "Pass" => "pass",
                "Fail" => "fail",
                "Sent" => "sent",
                _ => "err"
            };

            sb.AppendLine("<tr>");
            sb.AppendLine($"<td>{i + 1}</td>");
            sb.AppendLine($"<td><span class=\"pill {pill}\">{r.Outcome}</span></td>");
            sb.AppendLine($"<td>{Escape(r.TestCase.Name)}</td>");
            sb.AppendLine($"<td>{Escape(r.TestCase.Mti)}</td>");
            sb.AppendLine($"<td>{Escape(r.ParsedResponse?.GetField(39) ?? "")}</td>");
            sb.AppendLine($"<td>{r.ResponseTime?.TotalMilliseconds ?? 0:0} ms</td>");
            sb.AppendLine($"<td>{Escape(r.Summary)}</td>");
            sb.AppendLine("</tr>");

            // Failures and errors carry the bytes, so the case can be reproduced.
            if (r.Outcome is "Fail" or "Error")
            {
                sb.AppendLine("<tr><td></td><td colspan=\"6\">");
                sb.AppendLine($"<code>TX {Escape(r.RequestHex)}</code><br>");
                // An empty or null response is shown as "(none)" so the RX line is never blank.
                sb.AppendLine($"<code>RX {Escape(string.IsNullOrEmpty(r.ResponseHex) ? "(none)" : r.ResponseHex)}</code>");
                sb.AppendLine("</td></tr>");
            }
        }

        sb.AppendLine("</tbody></table></body></html>");
        return sb.ToString();
    }

    // ---------------------------------------------------------------- files

    private async Task<string?> PickSaveFile(string label, string extension)
    {
        // Suggested name example: a suite named "Smoke test 1" gives "Smoke-test-1" followed by
        // the local timestamp in yyyyMMdd-HHmmss form and the extension.
        IStorageProvider provider = StorageProvider;
        var options = new FilePickerSaveOptions
        {
            Title = "Export " + label,
            SuggestedFileName = $"GalmeVik-{Sanitize(_suiteName)}-{DateTime.Now:yyyyMMdd-HHmmss}.{extension}",
            DefaultExtension = extension
        };

        IStorageFile? file = await provider.SaveFilePickerAsync(options);
        // Null when the user cancels, or when the chosen item has no local file-system path.
        return file?.TryGetLocalPath();
    }

    /// <summary>
    /// A write error is reported in a dialog instead of being thrown; the status line then keeps
    /// its previous text.
    /// </summary>
    private async Task WriteAsync(string path, string content)
    {
        try
        {
            await File.WriteAllTextAsync(path, content, Encoding.UTF8);
            TxtStatus.Text = "Saved to " + path;
        }
        catch (Exception ex)
        {
            await Dialogs.MessageAsync(this, "Export failed", ex.Message);
        }
    }

    /// <summary>
    /// Quotes the value only when it contains a comma, a double quote or a line feed, and doubles
    /// inner quotes. For example, say "hi" becomes "say ""hi""" in quotes. Null is written as an
    /// empty cell.
    /// </summary>
    private static string Csv(string value)
    {
        value ??= string.Empty;
        if (!value.Contains(',') && !value.Contains('"') && !value.Contains('\n'))
        {
            return value;
        }
        return "\"" + value.Replace("\"", "\"\"") + "\"";
    }

    /// <summary>
    /// Replaces "&amp;" first, so the "&amp;" inside the entities added for "&lt;" and "&gt;" is
    /// not escaped a second time.
    /// </summary>
    private static string Escape(string value)
    {
        return (value ?? string.Empty)
            .Replace("&", "&amp;")
            .Replace("<", "&lt;")
            .Replace(">", "&gt;");
    }

    private static string Sanitize(string name)
    {
        // Every character that is not a letter or digit becomes "-", one for one, so the length
        // stays the same.
        return new string(name.Select(c => char.IsLetterOrDigit(c) ? c : '-').ToArray());
    }
}
