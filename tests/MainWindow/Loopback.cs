using System.Net;
using System.Net.Sockets;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using GalmeVik.Core.Iso8583.Engine;
using GalmeVik.Core.Iso8583.Models;
using GalmeVik.Core.Iso8583.Specs;
using GalmeVik.Data;
using GalmeVik.Data.Repositories;
using GalmeVik.Data.Services;
using GalmeVik.Network.Server;
using Microsoft.Extensions.Logging.Abstractions;

namespace GalmeVik.Tests.MainWindow;

/// <summary>The database, the seed's spec, a loopback port and waiting on the UI thread.</summary>
internal static class Loopback
{
    private static bool _prepared;

    /// <summary>The start-up steps the program runs before its main window, once per test run.</summary>
    public static void PrepareDatabase()
    {
        if (_prepared) return;
        _prepared = true;
        DatabaseInitializer.Initialize();
        SettingsStore.EnsureSchema();
        MessageLogRepository.EnsureCreated();
        TestSuiteRepository.EnsureSchema();
        CardProfileRepository.EnsureSchema();
        CounterStore.EnsureCreated();
        KeyStore.Initialize();
        CryptoKeyRepository.EnsureSchema(KeyStore.Current);
    }

    public const string SeedSpecName = "ISO 8583:1987 ASCII";

    /// <summary>The seed database's spec profile (other tests add their own).</summary>
    public static (SpecProfile Spec, int Id) SeedSpec()
    {
        var loader = new SpecProfileLoader(NullLogger<SpecProfileLoader>.Instance);
        loader.LoadAll();
        var spec = loader.GetProfile(SeedSpecName)!;
        return (spec, loader.GetProfileId(spec.Name)!.Value);
    }

    public static IsoMessageEngine Engine() => new(NullLogger<IsoMessageEngine>.Instance);

    public static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    /// <summary>Gives the dispatcher time until the condition holds (10 s at most).</summary>
    public static async Task WaitUntil(Func<bool> condition, int timeoutMs = 10000)
    {
        for (int waited = 0; !condition(); waited += 20)
        {
            if (waited > timeoutMs) throw new TimeoutException("The condition did not hold in time.");
            await Task.Delay(20);
        }
    }

    public static T Find<T>(Control root, string name) where T : Control =>
        root.FindControl<T>(name) ?? throw new InvalidOperationException($"No control {name}.");

    /// <summary>
    /// A host on loopback: answers each request with MTI + 10, the request's fields and DE 39 as
    /// <paramref name="responseCode"/> gives it; <paramref name="delay"/> holds back chosen answers.
    /// </summary>
    public static TcpIsoServer Host(SpecProfile spec, int port, int frame,
        Func<IsoMessage, string> responseCode, Func<IsoMessage, int>? delay = null)
    {
        var engine = Engine();
        var server = new TcpIsoServer(GalmeVik.ConnectionView.CreateFramer(frame), NullLogger<TcpIsoServer>.Instance) { Port = port };
        server.MessageReceived += (clientId, payload) => _ = Task.Run(async () =>
        {
            var request = engine.Parse(payload, spec);
            var response = new IsoMessage { Mti = (int.Parse(request.Mti) + 10).ToString("D4"), Fields = new(request.Fields) };
            response.Fields[39] = responseCode(request);
            await Task.Delay(delay?.Invoke(request) ?? 0);
            await server.SendAsync(clientId, engine.Build(response, spec));
        });
        return server;
    }
}
