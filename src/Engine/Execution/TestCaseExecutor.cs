using GalmeVik.Core.Iso8583.Engine;
using GalmeVik.Core.Iso8583.Models;
using GalmeVik.Core.Iso8583.Specs;
using GalmeVik.Data.Models;
using GalmeVik.Network;
using Microsoft.Extensions.Logging;
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace GalmeVik.Engine.Execution;

/// <summary>
/// Runs a single test case against a live connection.
/// </summary>
public class TestCaseExecutor
{
    private readonly IsoMessageEngine _engine;
    private readonly SpecProfileLoader _specLoader;
    private readonly TestCaseValueResolver _resolver;
    private readonly ILogger _logger;
    private readonly SpecProfile? _activeSpec;

    private const int Stan = 11;

    /// <summary>How long to wait for the acquirer's answer.</summary>
    public TimeSpan ResponseTimeout { get; set; } = TimeSpan.FromSeconds(30);

    public TestCaseExecutor(
        IsoMessageEngine engine,
        SpecProfileLoader specLoader,
        TestCaseValueResolver resolver,
        ILogger logger,
        SpecProfile? activeSpec = null)
    {
        _engine = engine;
        _specLoader = specLoader;
        _resolver = resolver;
        _logger = logger;
        // A case with no spec id is built with the active spec, as a single Send does.
        _activeSpec = activeSpec;
        // Loaded once here, so a loader made for a run sees the profiles saved before it.
        _specLoader.LoadAll();
    }

    public async Task<TestCaseResult> ExecuteAsync(
        TestCase testCase,
        IIsoTransport transport,
        CancellationToken ct = default)
    {
        _logger.LogInformation("Running test case '{Name}'.", testCase.Name);
        var executedAt = DateTime.UtcNow;
        var stopwatch = Stopwatch.StartNew();

        try
        {
            var spec = (testCase.SpecId is int specId ? _specLoader.GetProfileById(specId) : _activeSpec)
                ?? throw new InvalidOperationException(
                    testCase.SpecId is int id
                        ? $"Spec profile {id} not found."
                        : $"Test case '{testCase.Name}' is not linked to a spec profile.");

            // Resolution happens before subscribing, so any failure here is reported by the outer
            // catch with no request hex.
            var card = await _resolver.LoadLinkedCardAsync(testCase.LinkedCardProfileId);
            var (fields, headers) = _resolver.ResolveTestCaseValues(testCase.FieldValuesJson, card, testCase.Id);

            var message = new IsoMessage
            {
                Mti = testCase.Mti,
                Fields = fields,
                Headers = headers,
                SpecProfileName = spec.Name
            };

            var requestBytes = _engine.Build(message, spec);
            var requestHex = Convert.ToHexString(requestBytes);

            // Subscribe before sending so a fast response can't beat us.
            var responseTcs = new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously);

            // Note the STAN of this request. Reversals and advices are observed
            // on the same connection, and accepting a message that belongs to one
            // of them here would turn a broken response into a passing test.
            fields.TryGetValue(Stan, out var requestStan);

            void Handler(byte[] data)
            {
                // Runs on whatever thread raises MessageReceived; TrySetResult keeps only the
                // first accepted message, so later matches are dropped without error.
                if (AnswersRequest(data, spec, requestStan))
                    responseTcs.TrySetResult(data);
            }

            transport.MessageReceived += Handler;
            try
            {
                await transport.SendAsync(requestBytes, ct);

                // Linked to the caller's token so a caller cancel still ends the wait; the timeout
                // only starts after the send has completed, so a slow send does not eat into it.
                using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                timeoutCts.CancelAfter(ResponseTimeout);

                byte[] responseBytes;
                try
                {
                    responseBytes = await responseTcs.Task.WaitAsync(timeoutCts.Token);
                }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                {
                    // Stopped here so the elapsed time covers the build, the send and the full
                    // timeout wait.
                    stopwatch.Stop();
                    return new TestCaseResult(
                        testCase, false, requestHex, "", null, new List<ValidationResult>(),
                        stopwatch.Elapsed, $"No response within {ResponseTimeout.TotalSeconds:0}s.",
                        executedAt);
                }

                stopwatch.Stop();
                var responseHex = Convert.ToHexString(responseBytes);

                IsoMessage? parsed = null;
                try
                {
                    // A parse failure leaves parsed null so the rules still run against empty
                    // values and the raw hex is still reported.
                    parsed = _engine.Parse(responseBytes, spec);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Could not parse the response to '{Name}'.", testCase.Name);
                }

                // Evaluate declared expectations. Empty rule set = pass when a
                // response arrived at all.
                var rules = testCase.ValidationEnabled
                    ? ParseRules(testCase.ValidationRulesJson)
                    : new List<ValidationRule>();

                var validationResults = ValidateResponse(parsed, rules);
                // The reply must parse, and with rules every rule must pass. An unparseable reply
                // fails even when its empty values would satisfy the rules.
                var passed = parsed is not null && validationResults.All(v => v.Passed);

                return new TestCaseResult(
                    testCase, passed, requestHex, responseHex, parsed, validationResults,
                    stopwatch.Elapsed, null, executedAt);
            }
            finally
            {
                // Unsubscribed on every path, including timeouts and send failures, so a handler
                // from a finished case never completes a later case's wait.
                transport.MessageReceived -= Handler;
            }
        }
        catch (Exception ex)
        {
            stopwatch.Stop();
            _logger.LogError(ex, "Test case '{Name}' failed with an exception.", testCase.Name);
            return new TestCaseResult(
                testCase, false, "", "", null, new List<ValidationResult>(),
                stopwatch.Elapsed, ex.Message, executedAt);
        }
    }

    /// <summary>
    /// Work out whether <paramref name="data"/> is the answer to a request that
    /// carried <paramref name="requestStan"/>, or some other message (a reversal,
    /// an advice, a delayed response to an earlier exchange) that also arrives on
    /// this connection.
    /// </summary>
    /// <remarks>
    /// A <c>true</c> result (including "can't tell") means "treat it as the
    /// answer". Only a message that demonstrably carries a different STAN is
    /// ignored, so this can never turn a working exchange into a timeout; it just
    /// stops a stray message from being misreported as the response.
    /// </remarks>
    private bool AnswersRequest(byte[] data, SpecProfile spec, string? requestStan)
    {
        // With no STAN on the request there is nothing to compare, so every message is taken as
        // the answer.
        var expected = NormaliseStan(requestStan);
        if (expected.Length == 0)
            return true;

        string actual;
        try
        {
            var parsed = _engine.Parse(data, spec);
            // The message is parsed a second time here and again in the main flow; a reply with no
            // STAN field normalises to "" and is accepted.
            actual = NormaliseStan(parsed.Fields.TryGetValue(Stan, out var raw) ? raw : null);
        }
        catch
        {
            // Couldn't parse it; let the main flow judge it rather than guessing.
            return true;
        }

        if (actual.Length == 0 || actual == expected)
            return true;

        _logger.LogWarning(
            "Ignoring a message with STAN {Actual}; this case is waiting for {Expected}.",
            actual, expected);
        return false;
    }

    /// <summary>
    /// STANs are compared as numbers: an echoed "000123" and a sent "123" are the
    /// same message.
    /// </summary>
    private static string NormaliseStan(string? value)
    {
        // Non-digits are stripped before leading zeros, so " 000123" and "123" both become "123".
        // An all-zero STAN such as "000000" becomes "" and disables matching.
        var digits = new string((value ?? string.Empty).Where(char.IsDigit).ToArray());
        return digits.TrimStart('0');
    }

    /// <summary>
    /// Run multiple test cases sequentially (batch).
    /// </summary>
    public async IAsyncEnumerable<TestCaseResult> ExecuteSuiteAsync(
        IEnumerable<TestCase> testCases,
        IIsoTransport transport,
        int delayBetweenMs = 0,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct = default)
    {
        foreach (var tc in testCases)
        {
            // A cancel raised during the delay surfaces as an exception from Task.Delay rather
            // than ending the loop quietly.
            if (ct.IsCancellationRequested) break;
            // Cases share one transport and run one at a time, so each case's handler is the only
            // one listening while it waits. The case on the wire is not given the token: a stop
            // lets it finish and ends the run after it.
            yield return await ExecuteAsync(tc, transport);
            if (delayBetweenMs > 0)
                await Task.Delay(delayBetweenMs, ct);
        }
    }

    public static List<ValidationRule> ParseRules(string json)
    {
        // Null, empty or whitespace JSON and malformed JSON all give no rules, which the executor
        // then treats as "pass if the reply parsed".
        if (string.IsNullOrWhiteSpace(json)) return new List<ValidationRule>();
        try
        {
            return System.Text.Json.JsonSerializer.Deserialize<List<ValidationRule>>(json) ?? new List<ValidationRule>();
        }
        catch (System.Text.Json.JsonException)
        {
            return new List<ValidationRule>();
        }
    }

    public static List<ValidationResult> ValidateResponse(IsoMessage? response, List<ValidationRule> rules)
    {
        var results = new List<ValidationResult>();

        foreach (var rule in rules)
        {
            // A missing field or an unparsed reply reads as "", so Equals "" passes and Absent
            // passes when no reply could be parsed.
            var actual = response?.GetField(rule.FieldNumber) ?? "";
            bool passed;
            string message;

            switch (rule.Operator)
            {
                case ValidationOperator.Equals:
                    // Ordinal, case-insensitive, so hex or alphabetic response codes match
                    // regardless of case.
                    passed = string.Equals(actual, rule.ExpectedValue, StringComparison.OrdinalIgnoreCase);
                    message = passed ? "Match" : $"DE-{rule.FieldNumber}: expected '{rule.ExpectedValue}', got '{actual}'";
                    break;
                case ValidationOperator.NotEquals:
                    passed = !string.Equals(actual, rule.ExpectedValue, StringComparison.OrdinalIgnoreCase);
                    message = passed ? "Match (not equal)" : $"DE-{rule.FieldNumber}: expected NOT '{rule.ExpectedValue}'";
                    break;
                case ValidationOperator.Contains:
                    passed = actual.Contains(rule.ExpectedValue, StringComparison.OrdinalIgnoreCase);
                    message = passed ? "Contains match" : $"DE-{rule.FieldNumber}: '{actual}' does not contain '{rule.ExpectedValue}'";
                    break;
                case ValidationOperator.StartsWith:
                    passed = actual.StartsWith(rule.ExpectedValue, StringComparison.OrdinalIgnoreCase);
                    message = passed ? "StartsWith match" : $"DE-{rule.FieldNumber}: '{actual}' does not start with '{rule.ExpectedValue}'";
                    break;
                case ValidationOperator.Regex:
                    try
                    {
                        // Unlike the other operators this is case-sensitive and unanchored, so
                        // "00" matches "1005"; a pattern that cannot be built gives a failed rule
                        // rather than an exception.
                        passed = Regex.IsMatch(actual, rule.ExpectedValue);
                        message = passed ? "Regex match" : $"DE-{rule.FieldNumber}: '{actual}' does not match /{rule.ExpectedValue}/";
                    }
                    catch (ArgumentException ex)
                    {
                        passed = false;
                        message = $"DE-{rule.FieldNumber}: invalid regex - {ex.Message}";
                    }
                    break;
                case ValidationOperator.Present:
                    // Present and Absent only test for a non-empty value; a field that is there
                    // but empty counts as absent.
                    passed = !string.IsNullOrEmpty(actual);
                    message = passed ? "Field is present" : $"DE-{rule.FieldNumber} is absent";
                    break;
                case ValidationOperator.Absent:
                    passed = string.IsNullOrEmpty(actual);
                    message = passed ? "Field is absent" : $"DE-{rule.FieldNumber} is unexpectedly present ('{actual}')";
                    break;
                default:
                    passed = false;
                    message = $"Unknown operator {rule.Operator}";
                    break;
            }

            results.Add(new ValidationResult(rule, passed, actual, message));
        }

        return results;
    }
}
