/*
 * Checks the Message Log window against rows written straight to the MessageLogs table. LogAsync
 * adds rows in the shape the main window writes, and CountAsync counts rows per spec id. Together
 * they let each test compare what the window shows, and what Clear removes, with the stored rows
 * of the active profile and of another spec id. The second test writes rows from several threads
 * while another loop keeps reading, and checks that none are lost.
 */
using Avalonia.Controls;
using GalmeVik.Data.Context;
using GalmeVik.Data.Models;
using GalmeVik.Data.Repositories;
using GalmeVik.Views;
using Microsoft.EntityFrameworkCore;
using static GalmeVik.Tests.Tools.ToolsTestKit;
using static GalmeVik.Tests.Ui;

namespace GalmeVik.Tests.Tools;

/// <summary>The Message Log as the toolbar opens it: for the active profile's id and name.</summary>
public class MessageLogWindowTests
{
    /// <summary>A row as MainWindow.SaveMessageLog writes it for a message sent or received.</summary>
    private static async Task LogAsync(int specId, string specName, string title, string mti, byte[] payload)
    {
        // Each call uses its own context, so the concurrent calls in the second test share none.
        using var db = new AppDbContext();
        await new MessageLogRepository(db).AddAsync(new MessageLog
        {
            Direction = "Request", Mode = "CLIENT", Title = title, Mti = mti,
            SpecId = specId, SpecProfileName = specName, Length = payload.Length,
            RawHex = Convert.ToHexString(payload), Ascii = System.Text.Encoding.ASCII.GetString(payload),
            Details = "DE(2) : 4242424242424242", CreatedAt = DateTime.Now,
        });
    }

    private static async Task<int> CountAsync(int specId)
    {
        using var db = new AppDbContext();
        return await db.MessageLogs.CountAsync(m => m.SpecId == specId);
    }

    [Fact]
    public Task Rows_of_the_active_profile_are_shown_refreshed_and_cleared() => Ui.Run(async () =>
    {
        PrepareDatabase();
        Spec spec;
        using (var db = new AppDbContext()) spec = await db.Specs.FirstAsync();
        // A spec id other than the active one, whose rows must stay hidden and survive Clear.
        const int otherSpec = 990001;
        await LogAsync(spec.Id, spec.Name, "Purchase", "0200", System.Text.Encoding.ASCII.GetBytes("0200F23A"));
        // An unparsed message is saved under the spec it was read with (_lastRequestSpec ?? _spec).
        await LogAsync(spec.Id, spec.Name, "(unparsed)", "", new byte[] { 0x01, 0x02 });
        await LogAsync(otherSpec, "Other", "Other profile", "0800", new byte[] { 0x30 });

        var window = new MessageLogWindow(spec.Id, spec.Name);
        window.Show();
        var grid = window.FindControl<DataGrid>("LogGrid")!;
        // The grid is bound to the window's row collection, so the test watches that collection
        // fill and empty.
        var rows = (System.Collections.ObjectModel.ObservableCollection<MessageLogRow>)grid.ItemsSource!;
        await Until(() => rows.Count > 0, "the rows to load");

        window.Title.ShouldBe($"Message Log — {spec.Name}");
        rows.Select(r => r.Title).ShouldContain("Purchase");
        rows.Select(r => r.Title).ShouldContain("(unparsed)");
        rows.Select(r => r.Title).ShouldNotContain("Other profile");
        window.FindControl<TextBlock>("TxtSummary")!.Text.ShouldBe($"{rows.Count} message(s) for profile \"{spec.Name}\" · oldest first");

        // The list runs oldest first, so Last takes the newest Purchase row if more than one is
        // present.
        grid.SelectedItem = rows.Last(r => r.Title == "Purchase");
        var detail = window.FindControl<SelectableTextBlock>("TxtDetail")!.Text!;
        detail.ShouldContain("MTI 0200");
        // The detail shows the payload's bytes as hex: the ASCII text 0200F23A is 30 32 30 30 46
        // 32 33 41.
        detail.ShouldContain("HEX\n  30 32 30 30 46 32 33 41");
        detail.ShouldContain("ASCII\n  0200F23A");
        detail.ShouldContain("DE(2) : 4242424242424242");

        await LogAsync(spec.Id, spec.Name, "Reversal", "0400", new byte[] { 0x34 });
        // Rows added after opening show only once Refresh reloads them.
        Click(ButtonWith(window, "Refresh"));
        await Until(() => rows.Any(r => r.Title == "Reversal"), "the refresh");

        // Cancel keeps the rows; Clear removes this profile's rows, the unparsed one included, only.
        Click(ButtonWith(window, "Clear Log"));
        await AnswerDialog(window, "Cancel");
        (await CountAsync(spec.Id)).ShouldBeGreaterThan(0);

        Click(ButtonWith(window, "Clear Log"));
        await AnswerDialog(window, "Clear");
        // The count on this spec reaches zero while the other spec's single row remains.
        await Until(() => rows.Count == 0, "the clear");
        (await CountAsync(spec.Id)).ShouldBe(0);
        (await CountAsync(otherSpec)).ShouldBe(1);
        window.FindControl<TextBlock>("TxtSummary")!.Text.ShouldBe($"No messages logged yet for profile \"{spec.Name}\".");
        window.Close();
    });

    [Fact]
    public async Task Rows_written_together_while_the_log_is_read_are_all_kept()
    {
        PrepareDatabase();
        const int archiveSpec = 990002;
        var payload = System.Text.Encoding.ASCII.GetBytes("0210F23A");
        // SaveMessageLog writes each request and reply from the thread pool, beside the program's reads.
        using var stop = new CancellationTokenSource();
        // A background loop keeps opening contexts and reading Specs while rows are written 3 at a
        // time for 50 rounds, 150 in all.
        var reads = Task.Run(async () =>
        {
            while (!stop.IsCancellationRequested)
            {
                using (var db = new AppDbContext()) db.Specs.ToList();
                // Yield hands back the loop's thread between reads so the writers get to run.
                await Task.Yield();
            }
        });
        for (var round = 0; round < 50; round++)
        {
            await Task.WhenAll(Enumerable.Range(0, 3).Select(_ => Task.Run(() => LogAsync(archiveSpec, "Archive", "Received response", "0210", payload))));
        }
        // The reader is stopped and awaited before counting, so any exception it raised surfaces
        // here.
        stop.Cancel();
        await reads;
        (await CountAsync(archiveSpec)).ShouldBe(150);
    }
}
