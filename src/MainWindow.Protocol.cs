using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GalmeVik.Core.Iso8583.Engine;
using GalmeVik.Core.Iso8583.Models;
using GalmeVik.Data.Context;
using GalmeVik.Data.Models;
using GalmeVik.Data.Repositories;
using GalmeVik.Engine.Execution;
using GalmeVik.Network;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace GalmeVik;

public partial class MainWindow
{
    // ================================================================
    //  Suite run - drives every sendable test case of a suite, in
    //  SortOrder.
    // ================================================================

    /// <summary>
    /// Runs every sendable test case of the suite chosen in the tree, in SortOrder.
    /// </summary>
    private async Task RunSelectedSuiteAsync(TestSuites selectedSuite)
    {
        if (!EnsureConnectionReady(out var mode)) return;

        // Any other mode was already rejected by EnsureConnectionReady. The null case covers a
        // mode whose client or server object is missing.
        IIsoTransport? transport = mode switch
        {
            "C" when _client != null => new ClientTransport(_client),
            "S" when _server != null => new ServerTransport(_server),
            _                        => null
        };
        if (transport is not { IsReady: true })
        {
            _logger.LogWarning("No usable connection for a suite run. Connect (or accept a client) first.");
            return;
        }

        TestSuites? suite;
        using (var db = new AppDbContext())
        {
            // Read again, so cases edited since the tree was drawn run as saved.
            suite = db.TestSuites.FirstOrDefault(s => s.Id == selectedSuite.Id);
            if (suite != null)
                suite.TestCases = db.TestCases.Where(tc => tc.TestSuiteId == suite.Id).ToList();
        }

        if (suite == null)
        {
            _logger.LogWarning("Could not find the suite '{Suite}'.", selectedSuite.Name);
            return;
        }

        // Responder cases listen rather than send - skipped in a suite run.
        var sendable = suite.TestCases.Where(tc => !tc.ResponseEnabled).OrderBy(tc => tc.SortOrder).ToList();
        var skipped = suite.TestCases.Count - sendable.Count;
        if (skipped > 0)
            _logger.LogInformation("Skipping {Count} responder test case(s) - a suite run sends, it does not listen.", skipped);

        if (sendable.Count == 0)
        {
            _logger.LogWarning("Suite '{Suite}' has no sendable test cases.", suite.Name);
            return;
        }

        // A fresh spec loader is created for each run, so profile changes saved before the run are
        // picked up by the executor.
        var executor = new TestCaseExecutor(
            _isoEngine,
            new GalmeVik.Core.Iso8583.Specs.SpecProfileLoader(_loggerFactory.CreateLogger<GalmeVik.Core.Iso8583.Specs.SpecProfileLoader>()),
            _resolver,
            _logger,
            _spec);

        _logger.LogInformation("Running suite '{Suite}': {Count} test case(s) over the {Transport}.",
            suite.Name, sendable.Count, transport.Description);

        // The run window judges each reply; the live log must not judge them by the rules, nor
        // read them with the spec, of the last single Send.
        _lastRequestRules = new List<ValidationRule>();
        _lastRequestSpec = null;

        var runWindow = new GalmeVik.Views.TestRunWindow(executor, transport, sendable, suite.Name);
        await runWindow.ShowDialog(this);
    }


    // ================================================================
    //  Stop - halts a launch in progress, or disarms a responder.
    // ================================================================

    private void BtnStop_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // If a responder is armed, Stop only disarms it and leaves any run token untouched, so a
        // second press is needed to stop a run.
        if (_armedResponder != null)
        {
            DisarmResponder("stopped by the user");
            return;
        }

        // Cancels between messages: a message already in flight is allowed to
        // resolve, because cutting its send short would leave the line half-used.
        if (_runCts is null || _runCts.IsCancellationRequested) return;
        // Cancellation is checked only at the top of each iteration and in the response and
        // reversal waits. A SendAsync call already in progress is not interrupted.
        _logger.LogWarning("Stop requested - finishing the message in flight, then halting.");
        _runCts.Cancel();
    }

    private async Task RunIterationsAsync(string mode, int iterations, CancellationToken ct)
    {
        if (iterations > 1)
        {
            _logger.LogInformation("Starting run of {Total} iterations.", iterations);
            if (mode == "S")
                _logger.LogInformation("Server mode - nothing to wait for, iterations are sent back to back.");
        }

        int completed = 0;
        for (int i = 1; i <= iterations; i++)
        {
            // Checked before the connection check and the build, so a Stop during the previous
            // iteration sends nothing more.
            if (ct.IsCancellationRequested)
            {
                _logger.LogWarning("Run stopped before iteration {Iteration}.", i);
                break;
            }

            // Connection can drop mid-run (server crash, user disconnect).
            // Bail out cleanly rather than spamming exceptions for every
            // remaining iteration.
            if (!EnsureConnectionReady(out _))
            {
                _logger.LogError("Connection lost - stopping the run.");
                break;
            }

            if (iterations > 1)
                _logger.LogInformation("--- Iteration {Iteration} of {Total} ---", i, iterations);

            // The selected test case is read again on every iteration, so an edit saved during a
            // run takes effect on the next iteration. A null result, which has already been
            // logged, ends the run.
            var payload = await BuildPayloadFromSelectedTestCaseAsync();
            if (payload == null) break;

            try
            {
                if (mode == "C")
                {
                    await SendAndAwaitResponseAsync(payload, ct);
                }
                else if (mode == "S")
                {
                    // Server mode always sends to the first connected client only. The check for
                    // at least one client is made by EnsureConnectionReady just above.
                    var primaryClientId = _server!.GetFirstClientId();
                    await _server.SendAsync(primaryClientId, payload);
                }

                // Runs only after the send, and in client mode after the response, has succeeded;
                // a timeout or failure above skips the reversal for that iteration.
                await SendReversalIfEnabledAsync(mode, ct);
            }
            catch (TimeoutException)
            {
                // Bail out - no point hammering the server with another
                // message if it just proved unresponsive.
                _logger.LogError(
                    "Iteration {Iteration} timed out after {Seconds}s with no response - stopping the run.",
                    i, ResponseTimeoutMs / 1000);
                break;
            }
            catch (OperationCanceledException)
            {
                _logger.LogWarning("Iteration {Iteration} cancelled - run stopped.", i);
                break;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Iteration {Iteration} failed - stopping the run.", i);
                break;
            }

            completed++;
        }

        if (iterations > 1)
            _logger.LogInformation("Run finished: {Completed} of {Total} iterations completed.", completed, iterations);
    }

    /// <summary>
    /// Sends the reversal stored with the test case that just went out, if that case has one enabled.
    ///
    /// It goes out after the request has been sent (and, in client mode, answered), built at this
    /// moment from the stored reversal values plus the request that was sent.
    /// </summary>
    private async Task SendReversalIfEnabledAsync(string mode, CancellationToken ct)
    {
        var testCase = _lastRequestTestCase;
        var original = _lastRequestMessage;
        // The test case, message and card are the ones BuildPayloadFromSelectedTestCaseAsync
        // stored after its last successful build, so the reversal always pairs with the request
        // that actually went out.
        if (testCase == null || !testCase.ReversalEnabled || original == null) return;

        var spec = _lastRequestSpec ?? _spec;

        try
        {
            // A negative stored delay is treated as zero, so the reversal is sent with no wait.
            var delay = Math.Max(0, testCase.ReversalDelaySeconds);
            if (delay > 0)
            {
                _logger.LogInformation("  REVERSAL  waiting {Seconds}s before reversing '{Name}'.",
                    delay, testCase.Name);
                // Passing the run token means a Stop during this wait ends up in the
                // OperationCanceledException handler below, and no reversal is sent.
                await Task.Delay(TimeSpan.FromSeconds(delay), ct);
            }

            var build = ReversalBuilder.Build(
                testCase.ReversalFieldValuesJson ?? "{}",
                testCase.ReversalMti ?? string.Empty,
                original,
                _resolver,
                _lastRequestCard,
                testCase.Id);

            foreach (var note in build.Notes)
                _logger.LogWarning("  REVERSAL  {Note}", note);

            // If the builder returns no fields there is nothing worth sending; an empty message
            // would still go out as a bare MTI.
            if (build.Message.Fields.Count == 0)
            {
                _logger.LogWarning("  REVERSAL  '{Name}' has nothing to send - no field is enabled.", testCase.Name);
                return;
            }

            // Built with the request's own spec profile, not the active one, so the reversal
            // matches the layout of the message it reverses.
            var payload = _isoEngine.Build(build.Message, spec);

            _logger.LogInformation("  REVERSAL  {Mti} for '{Name}' - {Fields} field(s), {Echoed} echoed and {Copied} copied from the request.",
                build.Message.Mti, testCase.Name, build.Message.Fields.Count, build.Echoed, build.Copied);
            LogMessageBlock(">>", $"{testCase.Name} (reversal)", payload, build.Message, spec);

            if (mode == "C")
                await _client!.SendAsync(payload);
            else if (mode == "S")
                await _server!.SendAsync(_server.GetFirstClientId(), payload);
        }
        catch (OperationCanceledException)
        {
            _logger.LogWarning("  REVERSAL  stopped before the reversal for '{Name}' was sent.", testCase.Name);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to send the reversal for '{Name}'.", testCase.Name);
        }
    }

    /// <summary>
    /// Registers the response TCS BEFORE sending, so a daemon that replies
    /// fast (sub-millisecond on loopback) can't answer before anyone is waiting.
    /// </summary>
    private async Task SendAndAwaitResponseAsync(byte[] payload, CancellationToken ct)
    {
        // RunContinuationsAsynchronously keeps whoever completes this source, the receive path,
        // from running this method's continuation inline on its own thread, so a reply cannot
        // stall the reader that delivered it.
        var pending = new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Set before the send on purpose: a reply that lands between SendAsync and the wait below
        // still finds this source to complete. Each call replaces the previous one, so only one
        // request is awaited at a time.
        _pendingResponse = pending;

        await _client!.SendAsync(payload);

        // Linked to the run token so a Stop ends the delay at once; the extra Cancel below then
        // releases the timer when the response wins the race.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var raceWinner = await Task.WhenAny(pending.Task, Task.Delay(ResponseTimeoutMs, timeout.Token));
        timeout.Cancel();

        // Losing the race has two causes: the run was cancelled, which surfaces as
        // OperationCanceledException, or the timeout elapsed, which surfaces as TimeoutException.
        // The caller treats each differently.
        if (raceWinner != pending.Task)
        {
            ct.ThrowIfCancellationRequested();
            throw new TimeoutException("No response received");
        }

        // Awaited rather than read through .Result so that a fault or cancellation set on the
        // source is rethrown here as-is.
        await pending.Task;
    }

    // ================================================================
    //  Button / connection helpers
    // ================================================================

    private void SetSendingState(bool sending)
    {
        _isSending = sending;
        BtnSend.IsEnabled = !sending;
        BtnStop.IsEnabled = sending;
        NumIterations.IsEnabled = !sending;
    }

    private bool EnsureConnectionReady(out string mode)
    {
        // A missing connection and an empty mode are both treated as not configured.
        mode = _DBconnection?.Mode ?? "";

        if (string.IsNullOrEmpty(mode))
        {
            _logger.LogWarning("No connection configured. Open Database setup and connect first.");
            return false;
        }
        if (mode == "C")
        {
            if (_client == null || _client.State != GalmeVik.Network.Client.ConnectionState.Connected)
            {
                _logger.LogWarning("Client is not connected. Please connect before sending.");
                return false;
            }
        }
        else if (mode == "S")
        {
            if (_server == null || !_server.IsListening)
            {
                _logger.LogWarning("Server is not running.");
                return false;
            }
            // In server mode, sending needs at least one client, because the sends go to
            // GetFirstClientId.
            if (!_server.HasClients())
            {
                _logger.LogWarning("No connected clients.");
                return false;
            }
        }
        else
        {
            _logger.LogWarning($"Unknown connection mode '{mode}'.");
            return false;
        }

        return true;
    }

    // ================================================================
    //  Payload builder
    // ================================================================

    /// <summary>
    /// Loads the currently selected test case + its linked card profile from the DB,
    /// resolves placeholder values against the card, and serialises the result as an
    /// ISO8583 binary payload ready for the wire.
    ///
    /// Returns null and logs a warning if there's no test case selected, the test case
    /// can't be read, or the build fails. Caller decides whether to abort or skip.
    /// </summary>
    private async Task<byte[]?> BuildPayloadFromSelectedTestCaseAsync()
    {
        if (_selectedTestCaseId == null)
        {
            _logger.LogWarning("No test case selected. Click a test case in the tree first.");
            return null;
        }

        TestCase? testCase;
        using (var db = new AppDbContext())
        {
            testCase = await db.TestCases.FindAsync(_selectedTestCaseId.Value);
        }

        if (testCase == null)
        {
            _logger.LogWarning("The selected test case no longer exists.");
            return null;
        }

        // The spec profile the builder and validation use for THIS test case - its own
        // (a test case can be created under a different profile than the active one).
        var spec = ResolveSpec(testCase.SpecId);
        if (spec == null)
        {
            _logger.LogError("Spec profile {Spec} not found for test case '{Name}'.",
                testCase.SpecId, testCase.Name);
            return null;
        }

        // Validation rules to check the response against when it comes back.
        _lastRequestSpec  = spec;
        _lastRequestRules = testCase.ValidationEnabled
            ? TestCaseExecutor.ParseRules(testCase.ValidationRulesJson)
            : new List<ValidationRule>();

        var card = await _resolver.LoadLinkedCardAsync(testCase.LinkedCardProfileId);

        _logger.LogInformation(card == null
            ? "No card profile linked to this test case."
            : $"Linked card: {card.Name} (PAN {(string.IsNullOrWhiteSpace(card.Pan) ? "none" : "set")}, " +
              $"PIN block {(string.IsNullOrWhiteSpace(card.PinBlock) ? "none" : "set")}, " +
              $"AC key {(string.IsNullOrWhiteSpace(card.AcKey) ? "none" : "set")})");

        // 1. Resolve the test case's stored values against the card into the message's
        //    fields and headers.
        var (fields, headers) = _resolver.ResolveTestCaseValues(
            testCase.FieldValuesJson, card, testCase.Id, null);

        var message = new IsoMessage
        {
            Mti            = testCase.Mti,
            Fields         = fields,
            Headers        = headers,
            SpecProfileName = spec.Name
        };

        // 2. Build the wire bytes from it
        try
        {
            var payload = _isoEngine.Build(message, spec);
            LogMessageBlock(">>", testCase.Name, payload, message, spec);

            // Remember what just went out, for the response check and for the reversal - the
            // reversal reverses THIS message, so it is the request, not the response, that matters.
            _lastRequestMessage    = message;
            _lastRequestTestCase   = testCase;
            _lastRequestCard       = card;

            return payload;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to build ISO message for '{Name}'.", testCase.Name);
            return null;
        }
    }

    /// <summary>
    /// Prints, next to a received response, whether it matched the validation rules of the
    /// test case that asked for it.
    /// </summary>
    private void LogResponseValidation(IsoMessage response)
    {
        // No rules to check against (validation switched off, or nothing sent yet this run).
        if (_lastRequestRules.Count == 0) return;

        var results = TestCaseExecutor.ValidateResponse(response, _lastRequestRules);
        var failed  = results.Where(r => !r.Passed).ToList();

        // The line is neutral on purpose: EXPECTED says whether the answer met the
        // expectation set by the tester, not whether anything here is broken.
        if (failed.Count == 0)
        {
            _logger.LogInformation("  EXPECTED  PASS - all {Count} rule(s) matched.", results.Count);
        }
        else
        {
            _logger.LogWarning(
                "  EXPECTED  FAIL - {Failed} of {Count} rule(s) did not match:\n    {Detail}",
                failed.Count, results.Count,
                string.Join("\n    ", failed.Select(f => f.Message)));
        }
    }

    /// <summary>
    /// Produces the 3-section log block every send / receive logs:
    ///
    ///   ════════════════════════════════════════════════
    ///     CLIENT >>   Title   MTI 0820   64 bytes
    ///   ════════════════════════════════════════════════
    ///     HEX
    ///       30 38 32 30 ...
    ///     ASCII
    ///       0820000000000000000078313536363......
    ///     HEADERS
    ///       HDR    :   File action                     :  0500000021
    ///       HDR    :   Card Acceptor Terminal ID       :  87654321
    ///     DATA ELEMENTS
    ///       DE(2)  :   Primary Account Number (PAN)    :  4242424242424242
    ///   ════════════════════════════════════════════════
    ///
    /// Parsed-details block is optional (toggled by SettingsStore.LogParsedDetail).
    /// </summary>
    private void LogMessageBlock(string direction, string title, byte[] payload, IsoMessage message, SpecProfile spec)
    {
        // The side label depends on the current connection mode, not on the message, so changing
        // mode later does not relabel entries already logged.
        var side = _DBconnection?.Mode == "S" ? "SERVER" : "CLIENT";
        var ascii = _converters.ToAscii(payload);
        var details = BuildParsedDetails(message, spec);

        var sb = new System.Text.StringBuilder();
        sb.Append('\n').Append(LogBar).Append('\n');
        sb.Append($"  {side} {direction}   {title}   MTI {message.Mti}   {payload.Length} bytes\n");
        sb.Append(LogBar).Append('\n');
        sb.Append("  HEX\n");
        AppendHex(sb, payload, 30, "    ");
        sb.Append("  ASCII\n    ").Append(ascii).Append('\n');
        if (GalmeVik.Data.Repositories.SettingsStore.LogParsedDetail)
            sb.Append(details);
        sb.Append(LogBar);

        _logger.LogInformation(sb.ToString());

        // The parsed details are always saved with the log entry, even when the on-screen block
        // leaves them out.
        SaveMessageLog(direction, side, title, message.Mti, spec, payload, ascii, details);
    }

    private static string BuildParsedDetails(IsoMessage message, SpecProfile spec)
    {
        // Pad the name column to the longest header or field name,
        // kept between 8 and 34 chars.
        var maxLabel = 8;
        foreach (var h in message.Headers.Keys)
            maxLabel = Math.Max(maxLabel, h.Length);
        foreach (var fno in message.Fields.Keys)
            maxLabel = Math.Max(maxLabel, spec.GetField(fno)?.Name.Length ?? 0);
        // With names shorter than 8 the column stays 8 wide. Names longer than 34 are cut to 33
        // characters followed by an ellipsis; for example, a 40-character name prints as its first
        // 33 characters plus "…".
        maxLabel = Math.Clamp(maxLabel, 8, 34);

        // Requires w >= 1. The width is always at least 8 here, so Substring never gets a negative
        // length.
        string Fit(string s, int w) =>
            s.Length <= w ? s.PadRight(w) : s.Substring(0, w - 1) + "…";

        var sb = new System.Text.StringBuilder();

        // ---- HEADERS ----
        if (message.Headers.Count > 0)
        {
            sb.Append("  HEADERS\n");
            foreach (var kv in message.Headers)
                sb.Append("    ")
                  .Append("HDR".PadRight(7))
                  .Append(" : ")
                  .Append(Fit(kv.Key, maxLabel))
                  .Append(" : ")
                  .Append(kv.Value)
                  .Append('\n');
        }

        // ---- DATA ELEMENTS ----
        if (message.Fields.Count > 0)
        {
            sb.Append("  DATA ELEMENTS\n");
            foreach (var kv in message.Fields.OrderBy(kv => kv.Key))
            {
                var fieldNo = kv.Key;
                var def = spec.GetField(fieldNo);
                var displayName = def?.Name ?? "";

                sb.Append("    ")
                  .Append($"DE({fieldNo})".PadRight(7))
                  .Append(" : ")
                  .Append(Fit(displayName, maxLabel))
                  .Append(" : ")
                  .Append(kv.Value)
                  .Append('\n');

                // EMV / TLV rows are nested under the DE row
                if (IsTlvField(def, displayName))
                {
                    // Tags are sorted by TlvParser's own sort key, not by their order in the
                    // value, so the printed order may differ from the order on the wire.
                    foreach (var tlv in TlvParser.Parse(kv.Value).OrderBy(t => TlvParser.TagSortKey(t.Tag)))
                    {
                        sb.Append("      ")
                          .Append(("[" + tlv.Tag + "]").PadRight(7))
                          .Append(" : ")
                          .Append(Fit(tlv.Name, maxLabel))
                          .Append(" : ")
                          .Append(tlv.Value)
                          .Append('\n');
                    }
                }
            }
        }

        return sb.ToString();
    }

    /// <summary>
    /// Detects fields whose value is a TLV-encoded blob (EMV): the field is binary-encoded,
    /// or its name contains EMV or ICC.
    /// </summary>
    private static bool IsTlvField(FieldDefinition? def, string name)
    {
        // Any binary-encoded field is treated as TLV, even one that is not EMV data, and its value
        // is then handed to the TLV parser.
        return (def?.Encoding == FieldEncoding.BINARY)
            || name.Contains("EMV",  StringComparison.OrdinalIgnoreCase)
            || name.Contains("ICC",  StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Fallback for incoming bytes that failed to parse as ISO8583. Same 3-section block,
    /// but no MTI / fields / headers because we don't have any.
    /// </summary>
    private void LogRawMessage(string direction, byte[] payload)
    {
        var side = _DBconnection?.Mode == "S" ? "SERVER" : "CLIENT";
        var ascii = _converters.ToAscii(payload);

        var sb = new System.Text.StringBuilder();
        sb.Append('\n').Append(LogBar).Append('\n');
        sb.Append($"  {side} {direction}   (unparsed)   {payload.Length} bytes\n");
        sb.Append(LogBar).Append('\n');
        sb.Append("  HEX\n");
        AppendHex(sb, payload, 30, "    ");
        sb.Append("  ASCII\n    ").Append(ascii).Append('\n');
        sb.Append(LogBar);
        _logger.LogInformation(sb.ToString());

        SaveMessageLog(direction, side, "(unparsed)", "", _lastRequestSpec ?? _spec, payload, ascii, "");
    }

    /// <summary>
    /// Stores the wire bytes in the message log table.
    ///
    /// Fire and forget, on purpose: this runs on the send/receive hot path, and a slow or failing
    /// archive must never hold up - or fail - an actual transaction. The logger has already put
    /// exactly this block in front of the operator; this copy is best-effort storage behind it.
    /// </summary>
    private void SaveMessageLog(string direction, string mode, string title, string mti,
        SpecProfile? spec, byte[] payload, string ascii, string details)
    {
        // The entry is built here, on the calling thread, so the background task never reads form
        // state that may change later.
        var log = new MessageLog
        {
            Direction       = direction == ">>" ? "Request" : "Response",
            Mode            = mode,
            Title           = title,
            Mti             = mti,
            SpecId          = SpecIdOf(spec),
            SpecProfileName = spec?.Name ?? string.Empty,
            Length          = payload.Length,
            RawHex          = Convert.ToHexString(payload),
            Ascii           = ascii,
            Details         = details,
            CreatedAt       = DateTime.Now
        };

        // This runs on the thread pool with its own context per write, so archive writes may
        // complete out of order relative to one another.
        _ = Task.Run(async () =>
        {
            try
            {
                using var db = new AppDbContext();
                await new MessageLogRepository(db).AddAsync(log);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to persist message log.");
            }
        });
    }

    /// Two HEX chars per byte, <paramref name="perRow"/> bytes per row, space-separated.
    /// Each row is prefixed with <paramref name="indent"/> (4 spaces = top-level).
    private static void AppendHex(System.Text.StringBuilder sb, byte[] data, int perRow, string indent)
    {
        for (int i = 0; i < data.Length; i += perRow)
        {
            sb.Append(indent);
            // The last row holds the leftover bytes. For example, 64 bytes at 30 per row give rows
            // of 30, 30 and 4. An empty payload writes no rows at all.
            var end = Math.Min(perRow, data.Length - i);
            for (int j = 0; j < end; j++)
            {
                if (j > 0) sb.Append(' ');
                sb.Append(data[i + j].ToString("X2"));
            }
            sb.Append('\n');
        }
    }

    /// <summary>
    /// The Spec Profile ID a message went out under - resolved back to the loaded profile object
    /// the message holds. Null when the object is not one this form knows (which would mean the
    /// message was built under an ad-hoc profile); the name is stored regardless, so the log is
    /// still labelled.
    /// </summary>
    private int? SpecIdOf(SpecProfile? profile)
    {
        if (profile == null)                  return null;
        // The active profile is checked first. Through the ResolveSpec fallback, the same object
        // can also appear in the cache under other IDs.
        if (ReferenceEquals(profile, _spec))  return ActiveProfileId;
        foreach (var (id, p) in _specCache)
            if (ReferenceEquals(p, profile))  return id;
        return null;
    }


    /// <summary>
    /// Picks the spec profile for a spec ID: the active one when no ID or the active ID is given,
    /// otherwise the profile loaded once and cached, falling back to the active one.
    /// </summary>
    private GalmeVik.Core.Iso8583.Models.SpecProfile? ResolveSpec(int? specId)
    {
        // A test case with no spec ID uses the active profile.
        if (specId is not int id) return _spec;
        if (id == ActiveProfileId) return _spec;
        if (_specCache.TryGetValue(id, out var cached)) return cached;

        var loader = new GalmeVik.Core.Iso8583.Specs.SpecProfileLoader(
            _loggerFactory.CreateLogger<GalmeVik.Core.Iso8583.Specs.SpecProfileLoader>());
        // Every profile is loaded just to pick one. Each ID is done once, because the result is
        // cached.
        loader.LoadAll();

        // An unknown ID is cached against the active profile object. SpecIdOf then maps that
        // object back to ActiveProfileId, not to the ID that was asked for.
        var profile = loader.GetProfileById(id) ?? _spec;
        _specCache[id] = profile;
        return profile;
    }

    // ================================================================
    //  Toolbar buttons
    // ================================================================

    private bool _testCaseEditorOpen;

    private async void BtnNewTest_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Guards against re-entry: async void click handlers can fire again while the dialog is
        // open. The flag is reset in finally even if the editor throws.
        if (_testCaseEditorOpen) return;
        _testCaseEditorOpen = true;

        try
        {
            var editorWindow = new GalmeVik.Views.TestCaseEditorWindow(_spec, ActiveProfileId);
            await editorWindow.ShowDialog(this);

            if (editorWindow.IsSaved)
            {
                var enabledFields = editorWindow.EnabledFields;
                _logger.LogInformation($"Created test case: {editorWindow.TestCaseName}");
                _logger.LogInformation($"Enabled {enabledFields.Count} ISO8583 fields");

                // Log the first few fields
                foreach (var field in enabledFields.Take(5))
                {
                    _logger.LogInformation($"  Field {field.FieldNumber}: {field.Name} = {field.Value}");
                }

                if (enabledFields.Count > 5)
                {
                    _logger.LogInformation($"  ... and {enabledFields.Count - 5} more fields");
                }

                // Refresh tree to show the new test case + any new test suite node
                await LoadTestSuitesAsync();
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Could not open the test case editor.");
        }
        finally
        {
            _testCaseEditorOpen = false;
        }
    }

    /// <summary>
    /// Opens the spec profile editor, then reloads the active profile.
    /// </summary>
    private async void BtnProfile_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        var editor = new GalmeVik.Views.SpecProfileEditorWindow(_loggerFactory);
        await editor.ShowDialog(this);

        // The editor may have created or changed profiles; reload the active one.
        ReloadActiveSpec();
    }

    private async void BtnActiveSpec_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Refuse to switch the active profile while a run or an armed responder is using it.
        if (_isSending || _armedResponder != null)
        {
            _logger.LogWarning("Stop the current run before switching profile.");
            return;
        }

        var picker = new GalmeVik.Views.SelectActiveProfileWindow(
            _loggerFactory, _spec.Name, chooseOnly: true);
        await picker.ShowDialog(this);

        if (!picker.IsConfirmed || picker.SelectedProfile == null) return;

        var chosen = picker.SelectedProfile;
        // Names are compared ignoring case, so two profiles whose names differ only in case count
        // as the same profile and no switch happens.
        if (string.Equals(chosen.Name, _spec.Name, StringComparison.OrdinalIgnoreCase))
        {
            _logger.LogInformation("Active profile unchanged: {Name}", chosen.Name);
            return;
        }

        _spec            = chosen;
        ActiveProfileId  = picker.SelectedProfileId;
        ActiveSpecLabel.Text = chosen.Name;
        // The cache can hold the previous active profile as a fallback for unknown IDs, so it is
        // cleared on every switch, and replies are read with the new active spec.
        _specCache.Clear();
        _lastRequestSpec = null;
        // The previous selection belonged to the old profile's tree, which is reloaded below, so
        // the selection and Send button are reset.
        _selectedTestCaseId     = null;
        _selectedResponderName  = null;
        BtnSend.IsEnabled       = false;
        SendButtonLabel.Text    = "Send Message";
        await LoadTestSuitesAsync();

        // The message log window is keyed to a profile too - retarget it if it is open.
        var logWindow = this.OpenSideWindow<GalmeVik.Views.MessageLogWindow>();
        if (logWindow != null) await logWindow.RetargetProfileAsync(ActiveProfileId, _spec.Name);

        _logger.LogInformation("Active profile: {Name} (ID: {Id})", _spec.Name, ActiveProfileId);
    }
}
