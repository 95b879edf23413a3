using Avalonia.Controls;
using GalmeVik.Core.Iso8583.Engine;
using GalmeVik.Core.Iso8583.Models;
using GalmeVik.Core.Iso8583.Specs;
using GalmeVik.Data;
using GalmeVik.Data.Context;
using GalmeVik.Data.Models;
using GalmeVik.Data.Repositories;
using GalmeVik.Engine.Converter;
using GalmeVik.Logger;
using GalmeVik.Network;
using GalmeVik.Network.Server;
using GalmeVik.Views;
using Volatile=System.Threading.Volatile;
using System;
using System.Linq;
using System.Threading;
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Automation;
using Avalonia.Markup.Xaml;
using Avalonia.Media.TextFormatting;

namespace GalmeVik;

public partial class MainWindow : Window
{
    // Side windows are singletons, one per type: re-opening an open window lifts it
    // and focuses it instead of creating another, and the entry is dropped once the
    // window closes. Opened non-modal so the main window stays usable beside them.
    private void BtnCardData_Click(object? sender, RoutedEventArgs e)
    {
        _logger.LogInformation("Opening card profiles...");
        ShowSideWindow(() => new EditCardProfiles());
    }


    private void BtnTools_Click(object? sender, RoutedEventArgs e)
    {
        _logger.LogInformation("Opening reference tools...");
        ShowSideWindow(() => new ToolsWindow());
    }

    private void BtnManageKeys_Click(object? sender, RoutedEventArgs e)
    {
        _logger.LogInformation("Opening key manager...");
        ShowSideWindow(() => new KeyManagerWindow());
    }

    private void BtnDatabase_Click(object? sender, RoutedEventArgs e)
    {
        _logger.LogInformation("Opening database connection Setup...");
        ShowSideWindow(() => new ConnectionView(_loggerFactory.CreateLogger<ConnectionView>()));
    }

    private async void BtnSettings_Click(object? sender, RoutedEventArgs e)
    {
        _logger.LogInformation("Opening settings...");
        // Settings open as a modal dialog, unlike the side windows, so the main window is blocked
        // until it closes.
        await new SettingsWindow().ShowDialog(this);
    }

    private void BtnMessageLog_Click(object? sender, RoutedEventArgs e)
    {
        _logger.LogInformation("Opening message log...");
        ShowSideWindow(() => new MessageLogWindow(ActiveProfileId, _spec.Name));
    }

    private void BtnParsedDetail_Changed(object? sender, RoutedEventArgs e)
    {
        // The setting is saved as soon as it changes. The button icon and tooltip are then redrawn
        // from the stored value, not from the checkbox.
        SettingsStore.LogParsedDetail = BtnParsedDetail.IsChecked == true;
        SettingsStore.SaveLogParsedDetail();
        ApplyParsedDetailButtonState();
    }

    private void ApplyParsedDetailButtonState()
    {
        bool on = SettingsStore.LogParsedDetail;
        IcoParsedDetail.Data = IconGeometry(on ? "IconDetailOn" : "IconDetailOff");
        string state = on
            ? "Parsed detail on - each message logs its field-by-field breakdown"
            : "Parsed detail off - messages log hex and ASCII only. The saved Message Log keeps the breakdown";
        ToolTip.SetTip(BtnParsedDetail, state);
        AutomationProperties.SetName(BtnParsedDetail, state);
    }

    private void BtnClearLog_Click(object? sender, RoutedEventArgs e)
    {
        _log.Clear();
        LogTextBlock.Text = string.Empty;
        // The shared LogSink buffer is cleared as well, so cleared entries do not come back when
        // the view is refreshed from the sink.
        LogSink.Logs.Clear();   
        _logger.LogInformation("Log cleared");
    }

    private void LoadConnectionSettings()
    {
        using var db = new AppDbContext();
        _DBconnection = db.Connections.FirstOrDefault();
        if (_DBconnection != null)
        {
            _logger.LogInformation($"Loaded connection settings: Host={_DBconnection.Host}, Port={_DBconnection.Port}");
        }
    }

    // (Re)load which spec profile is active and parse it into _spec for the ISO
    // tooling.
    private void ReloadActiveSpec()
    {
        try
        {
            // The cache is cleared before reloading, so specs parsed from the previous profile set
            // are never reused after an edit.
            _specCache.Clear();
            var loader = new SpecProfileLoader(_loggerFactory.CreateLogger<SpecProfileLoader>());
            loader.LoadAll();

            // Falls back to the first profile when the saved id is stale
            var spec = ActiveProfileId is int id ? loader.GetProfileById(id) : null;
            spec ??= loader.GetAll().FirstOrDefault();

            // With no profiles at all, the previous _spec, id and label are left as they were.
            if (spec == null) return;

            _spec = spec;
            // The id is read back by name, because the fallback profile may differ from the saved
            // id. This keeps ActiveProfileId in step with _spec.
            ActiveProfileId = loader.GetProfileId(_spec.Name);
            ActiveSpecLabel.Text = _spec.Name;
            _logger.LogInformation("Reloaded active profile: {ProfileName} (ID: {ProfileId})",
                _spec.Name, ActiveProfileId);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to reload active spec profile");
        }
    }

    /// <summary>
    /// Windows are keyed by type, so only one window of each type T is open at a time. The Closed
    /// handler frees the slot, so the next call creates a fresh window.
    /// </summary>
    private void ShowSideWindow<T>(Func<T> create) where T : Window
    {
        if (_sideWindows.TryGetValue(typeof(T), out var existing))
        {
            existing.Activate();
            return;
        }

        var window = create();
        _sideWindows[typeof(T)] = window;
        window.Closed += (_, _) => _sideWindows.Remove(typeof(T));
        window.Show(this);
    }

    /// <summary>
    /// Returns null when no window of that type is open, or when the stored window is not a T.
    /// </summary>
    private T? OpenSideWindow<T>() where T : Window
    {
        return _sideWindows.TryGetValue(typeof(T), out var existing) ? existing as T : null;
    }

    /// <summary>
    /// Starts the TCP server on the port and framer of the connection row that Connect loaded, the
    /// one whose mode chose the server. A port that cannot be bound throws to the awaiting caller.
    /// </summary>
    private async Task InitServer()
    {
        using var db = new AppDbContext();
        var connection = db.Connections.FirstOrDefault();
        _server = new TcpIsoServer(ConnectionView.CreateFramer(connection!.Frame), _loggerFactory.CreateLogger<TcpIsoServer>());
        _server.Port = connection!.Port;
        // The handlers are attached before StartAsync, so a connection or message that arrives
        // while the server is starting reaches them.
        _server.ClientConnectionChanged += OnClientConnectionChanged;
        _server.MessageReceived += OnServerMessageReceived;
        await _server.StartAsync();
    }

    private void OnClientConnectionChanged(string clientId, bool connected)
    {
        if (connected)
        {
            _logger.LogInformation("Client connected: {ClientId}", clientId);
            return;
        }

        _logger.LogWarning("Client disconnected: {ClientId}", clientId);
    }

    private void OnServerMessageReceived(string clientId, byte[] payload)
    {
        // Raised on the server's receive thread; the log and state below belong to the window.
        if (!Dispatcher.UIThread.CheckAccess())
        {
            Dispatcher.UIThread.Post(() => OnServerMessageReceived(clientId, payload));
            return;
        }

        if (payload == null || payload.Length <= 0)
        {
            _logger.LogError("Payload is empty");
            return;
        }

        // A test-case responder is armed: build the simulated response.
        if (_armedResponder != null)
        {
            // Building the response is posted to the UI thread because the responder state and the
            // log belong to the window. The server's receive path returns without waiting for the
            // reply.
            Dispatcher.UIThread.Post(() => RespondToRequestAsync(payload, clientId));
            return;
        }

        LogUnarmedRequestHint();

        // When the message spec engine is loaded, parse the received frame and log the
        // tree; otherwise fall back to the raw hex dump.
        var parseSpec = _lastRequestSpec ?? _spec;
        if (_isoEngine != null && parseSpec != null)
        {
            try
            {
                var parsed = _isoEngine.Parse(payload, parseSpec);
                LogMessageBlock("<<", "Received response", payload, parsed, parseSpec);
                LogResponseValidation(parsed);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Could not parse received message.");
                LogRawMessage("<<", payload);
            }
        }
        else
        {
            LogRawMessage("<<", payload);
        }
    }

    private byte[] BuildIsoResponse(byte[] request) => request;

    /// <summary>
    /// Works on the ASCII text of the frame: 0200 is answered with the bare bytes of 0210 and 0800
    /// with those of 0810. Any other type is echoed back unchanged.
    /// </summary>
    private byte[] HandleIsoMessage(byte[] request)
    {
        string ascii = _converters.ToAscii(request);
        _logger.LogInformation("PROCESSING MESSAGE: " + ascii);

        if (ascii.StartsWith("0200"))
            return _converters.FromAscii("0210");

        if (ascii.StartsWith("0800"))
            return _converters.FromAscii("0810");

        return request;
    }
}
