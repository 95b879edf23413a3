/*
 * Drives the Connection window on the UI thread: it sets server mode, port, framer index, TLS with
 * its path, and auto-reconnect, then saves and closes the confirmation dialog. A new window then
 * has to show every value again. Last, it reads row 1 of Connections directly to check how each
 * setting is stored.
 */
using Avalonia.Controls;
using GalmeVik.Data.Context;
using Microsoft.Extensions.Logging.Abstractions;

namespace GalmeVik.Tests.MainWindow;

/// <summary>The Connection window saves and reloads every setting of row 1.</summary>
public class ConnectionSetupTests
{
    [Fact]
    public async Task Every_setting_is_saved_and_shown_again()
    {
        // Runs the program's start-up database steps, once per test run, before the window loads
        // row 1.
        Loopback.PrepareDatabase();
        await Ui.Run(async () =>
        {
            var view = new GalmeVik.ConnectionView(NullLogger<GalmeVik.ConnectionView>.Instance);
            view.Show();
            Loopback.Find<RadioButton>(view, "RadioServer").IsChecked = true;
            Loopback.Find<TextBox>(view, "TxtPort").Text = "9001";
            Loopback.Find<ComboBox>(view, "CboFramer").SelectedIndex = 3;
            Loopback.Find<CheckBox>(view, "ChkTls").IsChecked = true;
            Loopback.Find<TextBox>(view, "TxtTlsPath").Text = "/etc/galmevik/host.pem";
            Loopback.Find<CheckBox>(view, "ChkAutoReconnect").IsChecked = false;
            Ui.Click(Loopback.Find<Button>(view, "BtnSave"));
            // The saved-confirmation box opens once the row is written.
            await Loopback.WaitUntil(() => view.OwnedWindows.Count == 1);
            view.OwnedWindows[0].Close();
            view.Close();

            // The reopened view is a new instance, so its values can come only from the saved row.
            var reopened = new GalmeVik.ConnectionView(NullLogger<GalmeVik.ConnectionView>.Instance);
            Loopback.Find<RadioButton>(reopened, "RadioServer").IsChecked.ShouldBe(true);
            // In server mode the host box is disabled, so loading the saved mode must also apply
            // this state.
            Loopback.Find<TextBox>(reopened, "TxtHost").IsEnabled.ShouldBeFalse();
            Loopback.Find<TextBox>(reopened, "TxtPort").Text.ShouldBe("9001");
            Loopback.Find<ComboBox>(reopened, "CboFramer").SelectedIndex.ShouldBe(3);
            Loopback.Find<CheckBox>(reopened, "ChkTls").IsChecked.ShouldBe(true);
            Loopback.Find<TextBox>(reopened, "TxtTlsPath").Text.ShouldBe("/etc/galmevik/host.pem");
            Loopback.Find<CheckBox>(reopened, "ChkAutoReconnect").IsChecked.ShouldBe(false);
        });

        using var db = new AppDbContext();
        var row = db.Connections.Single(c => c.Id == 1);
        (row.Mode, row.Port, row.Frame, row.UseSsl, row.SslPath, row.AutoConnect)
            .ShouldBe(("S", 9001, 3, true, "/etc/galmevik/host.pem", false));
    }
}
