/*
 * Loads one stored connection record (Id 1) into this settings window and writes the edited values
 * back to it. The constructor fills the form before it returns, and ApplyMode sets which fields
 * are enabled from the client/server choice. Saving parses each numeric box with zero as the
 * fallback and then shows a modal confirmation. When the record is missing, loading and saving
 * only log a message. CreateFramer turns the stored framer index into a framer instance.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using GalmeVik.Data.Context;
using GalmeVik.Data.Models;
using GalmeVik.Network.Framing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System.Linq;
using System.Threading.Tasks;

namespace GalmeVik;

public partial class ConnectionView : Window
{
    /// <summary>
    /// Only LoadData uses this factory; onLoad and the save handler create AppDbContext directly.
    /// </summary>
    private readonly GalmeVik.Data.DbContextFactory _dbFactory = new();
    private readonly ILogger<ConnectionView> _logger;
    public ConnectionView(ILogger<ConnectionView> logger)
    {
        InitializeComponent();
        _logger = logger;
        // Runs after InitializeComponent because it writes into the named controls, and after the
        // logger is set because it may call AddLog.
        onLoad();
    }
    /// <summary>
    /// The framer for a saved Frame value, in the order of the framer choice: 0 two-byte header,
    /// 1 four-byte header, 2 TPDU, 3 raw (no header). Any other value gets the two-byte header.
    /// </summary>
    public static IMessageFramer CreateFramer(int frame) => frame switch
    {
        1 => new FourByteHeaderFramer(),
        2 => new TpduHeaderFramer(),
        3 => new RawFramer(),
        _ => new TwoByteHeaderFramer()
    };
    private void AddLog(string message)
    {
        _logger.LogInformation(message);
    }
    public void LoadData()
    {
        using var db = _dbFactory.CreateDbContext();
        // Include fetches each suite's TestCases in the same query, while the context is still
        // open.
        var testSuites = db.TestSuites
            .Include(ts => ts.TestCases)
            .ToList();
    }
    private void OnModeChanged(object sender, RoutedEventArgs e)
    {
        ApplyMode();
    }
    private void ApplyMode()
    {
        // IsChecked is a nullable bool, so a null (indeterminate) state counts as server mode.
        if (RadioClient.IsChecked == true)
        {
            //  CLIENT MODE: host is editable
            TxtHost.IsEnabled = true;
            TxtSetting.Text = "CLIENT SETTINGS";
        }
        else
        {
            //  SERVER MODE: only port matters
            TxtHost.IsEnabled = false;
            TxtSetting.Text = "SERVER SETTINGS";
        }
    }
    private void onLoad()
    {
        using (var _context = new AppDbContext())
        {
            var firstConnection = _context.Connections.FirstOrDefault(c => c.Id == 1);
            if (firstConnection != null)
            {
                // Any Mode other than "C", including null, selects server mode.
                if (firstConnection.Mode == "C")
                {
                    RadioClient.IsChecked = true;
                }
                else
                {
                    RadioServer.IsChecked = true;
                }
                TxtHost.Text = firstConnection.Host;
                TxtPort.Text = firstConnection.Port.ToString();
                TxtReconnectDelay.Text = firstConnection.ReconnectDelay.ToString();
                TxtConnectTimeout.Text = firstConnection.Timeout.ToString();
                ChkTls.IsChecked = firstConnection.UseSsl;
                TxtTlsPath.Text = firstConnection.SslPath;
                ChkAutoReconnect.IsChecked = firstConnection.AutoConnect;
                // A stored index outside the combo's range falls back to 0; for example, -1
                // selects index 0, which is also CreateFramer's default of a two-byte header.
                CboFramer.SelectedIndex = firstConnection.Frame >= 0 && firstConnection.Frame < CboFramer.ItemCount ? firstConnection.Frame : 0;

                // Applies the host enabling and the heading text for the mode that was just
                // loaded.
                ApplyMode();
            }
            else
            {
                AddLog("Connection not found.");
            }
        }

    }

    private async void BtnSave_Click(object sender, RoutedEventArgs e)
    {
        using (var db = new AppDbContext())
        {
            var existingConnection = db.Connections.FirstOrDefault(c => c.Id == 1);
            if (existingConnection != null)
            {
                existingConnection.Mode = RadioClient.IsChecked == true ? "C" : "S";
                existingConnection.Host = TxtHost.Text;
                // Text that does not parse is stored as 0; for example, an empty box or "abc"
                // gives Port 0.
                existingConnection.Port = int.TryParse(TxtPort.Text, out int port) ? port : 0;
                existingConnection.ReconnectDelay = int.TryParse(TxtReconnectDelay.Text, out int reconnectDelay) ? reconnectDelay : 0;
                existingConnection.Timeout = int.TryParse(TxtConnectTimeout.Text, out int timeout) ? timeout : 0;
                existingConnection.UseSsl = ChkTls.IsChecked == true;
                // A blank path is stored as null; any other path is trimmed first.
                existingConnection.SslPath = string.IsNullOrWhiteSpace(TxtTlsPath.Text) ? null : TxtTlsPath.Text.Trim();
                existingConnection.AutoConnect = ChkAutoReconnect.IsChecked == true;
                // SelectedIndex is -1 when nothing is selected, so that case is stored as framer
                // 0.
                existingConnection.Frame = CboFramer.SelectedIndex >= 0 ? CboFramer.SelectedIndex : 0;
                
                // The row is written before the dialog is awaited, so the success message appears
                // only after SaveChanges returns.
                db.SaveChanges();
                await ShowMessage("Success", "Connection settings saved successfully.");
                _logger.LogInformation("Connection settings saved successfully.");
            }
            else
            {
                AddLog("Connection not found.");
            }
        }
    }

    private async Task ShowMessage(string title, string message)
    {
        var dialog = new Window
        {
            Title = title,
            Width = 400,
            Height = 150,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            CanResize = false
        };

        var panel = new StackPanel
        {
            Margin = new Avalonia.Thickness(20),
            Spacing = 20
        };

        panel.Children.Add(new TextBlock
        {
            Text = message,
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            FontSize = 14
        });

        var okButton = new Button
        {
            Content = "OK",
            IsDefault = true,
            IsCancel = true,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
            Padding = new Avalonia.Thickness(20, 8),
            Background = Avalonia.Media.Brushes.DodgerBlue,
            Foreground = Avalonia.Media.Brushes.White
        };
        // With IsDefault and IsCancel set, Enter or Escape also triggers the button, and closing
        // the dialog completes ShowDialog.
        okButton.Click += (s, e) => dialog.Close();

        panel.Children.Add(okButton);
        dialog.Content = panel;

        // Passing this as the owner makes the dialog modal and centres it on this window; the
        // await ends when the dialog closes.
        await dialog.ShowDialog(this);
    }
}
