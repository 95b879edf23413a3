/*
 * Checks that a client window connects over TLS only when the saved connection points at the
 * host's certificate. SelfSigned makes a short-lived certificate for 127.0.0.1. ServeTls accepts
 * loopback connections, completes the server handshake and answers one two-byte-framed request per
 * connection. The test writes the certificate as PEM, connects once without it and expects
 * failure, then connects with it and expects a passing send.
 */
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Avalonia.Controls;
using GalmeVik.Core.Iso8583.Models;
using GalmeVik.Data.Models;
using static GalmeVik.Tests.MainWindow.MainKit;

namespace GalmeVik.Tests.MainWindow;

/// <summary>Connect over TLS as the saved connection asks, trusting the saved certificate.</summary>
public class MainWindowTlsTests : SeededSuites
{
    private static X509Certificate2 SelfSigned()
    {
        // The subject alternative name holds the loopback IP, and the certificate is valid from a
        // day before now to a day after. Round-tripping through PFX yields a certificate that
        // keeps its private key after the original is disposed.
        using var rsa = RSA.Create(2048);
        var request = new CertificateRequest("CN=127.0.0.1", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddIpAddress(IPAddress.Loopback);
        request.CertificateExtensions.Add(names.Build());
        using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        return X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pfx), null);
    }

    /// <summary>A TLS host on loopback answering each two-byte-framed request with DE 39 "00".</summary>
    private static async Task ServeTls(TcpListener listener, X509Certificate2 certificate, SpecProfile spec, CancellationToken ct)
    {
        var engine = Loopback.Engine();
        var framer = new TwoByteHeaderFramer();
        while (!ct.IsCancellationRequested)
        {
            // Each accepted connection is served on its own task, so the loop goes back to
            // accepting at once.
            var tcp = await listener.AcceptTcpClientAsync(ct);
            _ = Task.Run(async () =>
            {
                using var _ = tcp;
                using var tls = new SslStream(tcp.GetStream());
                try
                {
                    await tls.AuthenticateAsServerAsync(certificate);
                    var request = engine.Parse(await framer.ReadFrameAsync(tls, ct), spec);
                    // The reply copies every request field and sets DE 39 to "00" under MTI 0210,
                    // so the client's rule passes.
                    var response = new IsoMessage { Mti = "0210", Fields = new(request.Fields) { [39] = "00" } };
                    await tls.WriteAsync(framer.Frame(engine.Build(response, spec)), ct);
                    // Holds the connection open until cancellation, so the client is not dropped
                    // right after the reply.
                    await Task.Delay(Timeout.Infinite, ct);
                }
                catch (Exception) { }
            }, ct);
        }
    }

    [Fact]
    public async Task The_client_connects_over_tls_only_when_it_trusts_the_saved_certificate()
    {
        Loopback.PrepareDatabase();
        var (spec, specId) = Loopback.SeedSpec();
        await SeedSuite("Over TLS", specId, new TestCase
        {
            Name = "Secure purchase",
            Mti = "0200",
            FieldValuesJson = Fields((3, "Static", "000000"), (11, "Static", "000601")),
            ValidationRulesJson = JsonSerializer.Serialize(new List<ValidationRule> { new(39, ValidationOperator.Equals, "00") }),
        });
        using var certificate = SelfSigned();
        // Only the public certificate is written, in PEM, under the test's data home, and the
        // second connection row points at that file.
        string pem = Path.Combine(Ui.DataHome, "host.pem");
        File.WriteAllText(pem, certificate.ExportCertificatePem());
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        using var stop = new CancellationTokenSource();
        // Runs the host without awaiting it, and the finally block stops it.
        var host = ServeTls(listener, certificate, spec, stop.Token);

        try
        {
            await Ui.Run(async () =>
            {
                // Without the certificate the host's self-signed one is not trusted.
                SetConnection("C", port, 0, useSsl: true);
                var untrusting = await Open();
                Ui.Click(Loopback.Find<Button>(untrusting, "BtnConnect"));
                await WaitForLog(untrusting, "Connection failed");
                Loopback.Find<TextBlock>(untrusting, "StatusText").Text.ShouldBe("Disconnected");
                untrusting.Close();

                SetConnection("C", port, 0, useSsl: true, sslPath: pem);
                var window = await Open();
                await Connect(window, "Connected");
                Select(window, "Secure purchase");
                await Send(window);
                await WaitForLog(window, "EXPECTED  PASS - all 1 rule(s) matched.");
                window.Close();
            });
        }
        finally
        {
            // Cancelling ends the accept loop and the held connections, and stopping frees the
            // port.
            stop.Cancel();
            listener.Stop();
        }
    }
}
