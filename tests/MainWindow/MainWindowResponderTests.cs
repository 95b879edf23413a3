/*
 * Runs the main window as a server with a suite of three responder rules, driven by a TcpIsoClient
 * that acts as the terminal. Requests go out one at a time, and each reply is parsed into a queue.
 * The test then checks the log lines for the matched rule, the ARQC verification and the fallback,
 * and compares the EMV reply's tag 91 with EmvReference's ARPC method 1 result. The card that
 * links the EMV rule to its AC key is saved through repositories given KeyStore.Current, and
 * SeededSuites deletes the suite afterwards.
 */
using System.Collections.Concurrent;
using Avalonia.Controls;
using Avalonia.LogicalTree;
using GalmeVik.Core.Crypto;
using GalmeVik.Core.Iso8583.Models;
using GalmeVik.Data.Context;
using GalmeVik.Data.Models;
using GalmeVik.Data.Repositories;
using GalmeVik.Data.Services;
using GalmeVik.Network.Client;
using GalmeVik.Tests.Crypto;
using Microsoft.Extensions.Logging.Abstractions;
using static GalmeVik.Tests.MainWindow.MainKit;

namespace GalmeVik.Tests.MainWindow;

/// <summary>The main window listening in server mode and answering with the suite's responder rules.</summary>
public class MainWindowResponderTests : SeededSuites
{
    private const string Imk = "0123456789ABCDEFFEDCBA9876543210";
    private const string Pan = "4761739001010119";

    private const string EmvResponse = """
        {"fields":[
          {"fieldNumber":11,"allowDE":true,"generateMethod":"Echo"},
          {"fieldNumber":39,"allowDE":true,"generateMethod":"Static","value":"00"},
          {"fieldNumber":55,"allowDE":true,"composition":"Tlv","subFields":[
            {"name":"91 - Issuer Authentication Data","allowDE":true,"generateMethod":"Auto","order":1}]}]}
        """;

    /// <summary>
    /// Saves the IMK as an AC-type key and a card that refers to it by id, so the rule reaches the
    /// key only through the linked card profile.
    /// </summary>
    private static async Task<int> CardWithAcKey()
    {
        using var db = new AppDbContext();
        var key = await new CryptoKeyRepository(db, KeyStore.Current).SaveAsync(new CryptoKeyDto { KeyType = KeyTypes.Ac, Description = "Issuer IMK-AC", Value = Imk });
        var card = await new CardProfileRepository(db, KeyStore.Current).SaveAsync(new CardProfileDto { Name = "EMV test card", Pan = Pan, PanSeqNo = "00", AcKeyId = key.Id });
        return card.Id;
    }

    [Fact]
    public async Task The_responder_answers_two_rules_and_an_unmatched_request_with_the_arpc_in_tag_91()
    {
        Loopback.PrepareDatabase();
        var (spec, specId) = Loopback.SeedSpec();
        int cardId = await CardWithAcKey();
        await SeedSuite("Acquirer rules", specId,
            new TestCase
            {
                Name = "Balance inquiry", Mti = "0100", ResponseEnabled = true, ResponseMti = "0110",
                FieldValuesJson = Fields((3, "Static", "310000")),
                ResponseFieldValuesJson = Fields((11, "Echo", ""), (39, "Static", "00")),
            },
            new TestCase
            {
                Name = "EMV purchase", Mti = "0200", ResponseEnabled = true, ResponseMti = "0210", LinkedCardProfileId = cardId,
                FieldValuesJson = Fields((3, "Static", "000000")),
                ResponseFieldValuesJson = EmvResponse,
            },
            // Matches none of the requests below; its row shows the reply MTI the responder works out.
            new TestCase { Name = "Advice", Mti = "0190", ResponseEnabled = true, FieldValuesJson = Fields((3, "Static", "990000")) });
        int port = Loopback.FreePort();
        var engine = Loopback.Engine();
        // The ARQC the terminal sends is computed for ATC 000A and unpredictable number 12345678,
        // the same values the first request's DE 55 carries.
        string arqc = ArqcBuilder.Compute(new Dictionary<string, string> { ["9F36"] = "000A", ["9F37"] = "12345678" }, Imk, Pan, "00").Arqc;
        var replies = new ConcurrentQueue<IsoMessage>();

        await Ui.Run(async () =>
        {
            // Row 1 is set to server mode with framer 0 before the window opens, so Connect starts
            // listening; the terminal uses TwoByteHeaderFramer to match.
            SetConnection("S", port, 0);
            var window = await Open();
            await Connect(window, "Server Running");
            window.GetLogicalDescendants().OfType<Button>().Select(b => ToolTip.GetTip(b) as string).ShouldContain("Advice: 0190 ← 0100");
            await using var terminal = new TcpIsoClient(new TwoByteHeaderFramer(), NullLogger<TcpIsoClient>.Instance) { Host = "127.0.0.1", Port = port };
            terminal.MessageReceived += bytes => replies.Enqueue(engine.Parse(bytes, spec));
            await terminal.ConnectAsync();
            await WaitForLog(window, "Client connected");

            Select(window, "Balance inquiry");
            await Loopback.WaitUntil(() => Loopback.Find<TextBlock>(window, "SendButtonLabel").Text == "Listen for Request");
            // Three iterations make the window wait for three requests before it stops listening.
            await Send(window, iterations: 3);
            await WaitForLog(window, "Listening as acquirer with 3 rule(s) from the suite. Waiting for 3 request(s)");

            async Task Request(string mti, params (int Field, string Value)[] fields)
            {
                // Each request waits for its own reply before the next one is sent, so the queue
                // order matches the send order.
                int before = replies.Count;
                var message = new IsoMessage { Mti = mti, Fields = fields.ToDictionary(f => f.Field, f => f.Value) };
                await terminal.SendAsync(engine.Build(message, spec));
                await Loopback.WaitUntil(() => replies.Count == before + 1);
            }
            // The 0200 request with processing code 000000 selects the EMV purchase rule, whose
            // response adds tag 91.
            await Request("0200", (3, "000000"), (11, "000001"), (55, "9F2608" + arqc + "9F3602000A9F370412345678"));
            await Request("0100", (3, "310000"), (11, "000002"));
            // The 0800 matches no rule, so the window answers with the selected Balance inquiry
            // rule, which gives 0110 with the echoed STAN.
            await Request("0800", (11, "000003"), (70, "301"));
            await WaitForLog(window, "Stopped listening: all requests answered");

            var log = Log(window);
            log.ShouldContain("Rule 'EMV purchase' answers this request");
            log.ShouldContain("ARQC verified: the card's 9F26 matches.");
            log.ShouldContain("Rule 'Balance inquiry' answers this request");
            log.ShouldContain("No rule matched this request; answering with 'Balance inquiry'.");
            Loopback.Find<TextBlock>(window, "SendButtonLabel").Text.ShouldBe("Listen for Request");
            Loopback.Find<Button>(window, "BtnStop").IsEnabled.ShouldBeFalse();
            window.Close();
        });

        var answers = replies.ToList();
        byte[] sessionKey = EmvReference.SessionKey(EmvReference.Udk(Imk, Pan, "00"), "000A");
        // The ARC passed is 3030, the ASCII form of "00", and these bytes also end the expected
        // tag 91 value.
        string arpc = Convert.ToHexString(EmvReference.ArpcMethod1(sessionKey, Convert.FromHexString(arqc), [0x30, 0x30]));
        (answers[0].Mti, answers[0].Fields[11], answers[0].Fields[39], answers[0].Fields[55]).ShouldBe(("0210", "000001", "00", "910A" + arpc + "3030"));
        (answers[1].Mti, answers[1].Fields[11], answers[1].Fields[39]).ShouldBe(("0110", "000002", "00"));
        (answers[2].Mti, answers[2].Fields[11]).ShouldBe(("0110", "000003"));
    }
}
