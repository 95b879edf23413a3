/*
 * Drives the Tools window's calculators the way a user does, by setting text in named boxes or
 * clicking buttons and then reading the result text blocks or the TLV grid. WithWindow runs each
 * test inside the shared headless session from Ui.Run: it opens a fresh window, runs the checks
 * and closes it. Type sets the boxes and then drains the dispatcher queue, so a result is always
 * read after the window has recomputed it. Expected values come either from published or OpenSSL
 * reference vectors or from the same crypto helpers the window calls.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using GalmeVik.Core.Crypto;
using GalmeVik.Core.Iso8583.Engine;
using GalmeVik.Views;

namespace GalmeVik.Tests.Tools;

/// <summary>The Tools window as the toolbar opens it: values typed in, results read off the window.</summary>
public class ToolsWindowTests
{
    /// <summary>
    /// Double-length key used as CVK, PVK, PIN key, KEK and BDK, and as the component-XOR target.
    /// </summary>
    private const string Key = "0123456789ABCDEFFEDCBA9876543210";

    /// <summary>
    /// First throws if no control carries the name, so a renamed control fails the test at once
    /// instead of letting it read an empty value.
    /// </summary>
    private static T Find<T>(Window window, string name) where T : Control =>
        window.GetLogicalDescendants().OfType<T>().First(c => c.Name == name);

    /// <summary>
    /// A null Text becomes "", so ShouldBeEmpty can check a cleared result.
    /// </summary>
    private static string Shown(Window window, string name) => Find<TextBlock>(window, name).Text ?? "";

    /// <summary>Types into the named boxes, then lets the posted TextChanged handlers run.</summary>
    private static void Type(Window window, params (string box, string text)[] inputs)
    {
        foreach (var (box, text) in inputs)
            Find<TextBox>(window, box).Text = text;
        // Without this step the assertions would read text computed from the previous inputs,
        // because the handlers have not run yet.
        Dispatcher.UIThread.RunJobs();
    }

    private static Task WithWindow(Action<ToolsWindow> test) => Ui.Run(() =>
    {
        var window = new ToolsWindow();
        window.Show();
        // The finally block closes the window even when an assertion throws, so a failure does not
        // leave it open in the shared session.
        try { test(window); }
        finally { window.Close(); }
    });

    // CVV vector as in CvvHelperTests; PVV and the PIN block under the ZPK computed with OpenSSL 3DES.
    [Fact]
    public Task Card_values_are_computed_from_the_typed_card_and_keys() => WithWindow(w =>
    {
        Type(w, ("TxtCvPan", "4123456789012345"), ("TxtCvExpiry", "8701"), ("TxtCvService", "101"),
            ("TxtCvPin", "1234"), ("TxtCvCvk", Key), ("TxtCvPvk", Key));

        Shown(w, "TxtCvCvv").ShouldBe("561");
        Shown(w, "TxtCvCvv2").ShouldBe(CvvHelper.ComputeCvv("4123456789012345", "8701", Key, "000"));
        Shown(w, "TxtCvIcvv").ShouldBe(CvvHelper.ComputeCvv("4123456789012345", "8701", Key, "999"));
        Shown(w, "TxtCvPvv").ShouldBe("1894");
        // The PVV input is the 11 PAN digits before the check digit, then the digit 1, then the
        // PIN.
        Shown(w, "TxtCvPvvSource").ShouldBe("PVV input (TSP): 4567890123411234");
        // This is format 0 in the clear: 041234FFFFFFFFFF XOR 0000345678901234, the 12 PAN digits
        // left of the check digit, gives 041200A9876FEDCB.
        Shown(w, "TxtCvPinBlock").ShouldBe("041200A9876FEDCB   (clear)");

        Type(w, ("TxtCvPinKey", Key));
        Shown(w, "TxtCvPinBlock").ShouldBe("DDDED427C7FC1DC9   (encrypted, format 0)");
    });

    [Fact]
    public Task Card_values_name_the_inputs_still_missing() => WithWindow(w =>
    {
        // Only the PAN and the PIN key are filled in, so every result should name what it still
        // lacks.
        Type(w, ("TxtCvPan", "4123456789012345"), ("TxtCvPinKey", Key));

        Shown(w, "TxtCvCvv").ShouldBe("needs expiry, service code, CVK");
        Shown(w, "TxtCvPvv").ShouldBe("needs PIN, PVK");
        Shown(w, "TxtCvPinBlock").ShouldBe("needs PIN");
        Shown(w, "TxtCvPvvSource").ShouldBeEmpty();
    });

    [Theory]
    [InlineData("F0F2F0F0", "As hex        F0F2F0F0   (4 bytes)", "  -> EBCDIC   0200")]
    [InlineData("30 32 30 30", "As hex        30323030   (4 bytes)", "  -> ASCII    0200")]
    [InlineData("0200", "As text       0200", "  -> EBCDIC   F0F2F0F0")]
    [InlineData("4A4", "As text       4A4", "  -> ASCII    344134")]
    public Task Converter_shows_hex_and_text_readings(string input, string line, string otherLine) => WithWindow(w =>
    {
        Type(w, ("TxtConvertInput", input));

        var lines = Shown(w, "TxtConvertOutput").Split(Environment.NewLine);
        lines.ShouldContain(line);
        lines.ShouldContain(otherLine);
        // The test checks that an odd count of characters such as 4A4 gets only a text reading.
        if (input == "4A4") lines.ShouldNotContain(l => l.StartsWith("As hex"));
    });

    // 2-key TDES 0123456789ABCDEF FEDCBA9876543210 encrypts zeros to 08D7B4FB629D0885.
    [Theory]
    [InlineData(Key, "KCV 08D7B4    (16 bytes, odd parity)")]
    [InlineData("0123456789ABCDEF", "KCV D5D44F    (8 bytes, odd parity)")]
    [InlineData("0123", "4 hex characters - a key is 16, 32, 48 or 64.")]
    public Task Kcv_is_shown_for_the_typed_key(string key, string expected) => WithWindow(w =>
    {
        Type(w, ("TxtKcvKey", key));
        Shown(w, "TxtKcvResult").ShouldBe(expected);
    });

    [Fact]
    public Task Components_are_xored_into_the_key_with_its_kcv() => WithWindow(w =>
    {
        // Blank lines and the trailing newline are not counted as components. XOR of each digit
        // pair gives 1^1=0, 1^0=1, 1^3=2 and so on, which rebuilds Key.
        Type(w, ("TxtComponents", "11111111111111111111111111111111\n\n1032547698BADCFEEFCDAB8967452301\n"));
        Shown(w, "TxtComponentResult").ShouldBe(Key + "    KCV 08D7B4    (2 component(s))");

        // Components of 4 and 2 characters cannot be XORed together.
        Type(w, ("TxtComponents", "1111\n22"));
        Shown(w, "TxtComponentResult").ShouldContain("differ in length");
    });

    [Theory]
    [InlineData("Single (8)", 8)]
    [InlineData("Double (16)", 16)]
    [InlineData("Triple (24)", 24)]
    [InlineData("AES (32)", 32)]
    public Task Generate_makes_a_key_of_the_chosen_size_with_its_kcv(string button, int bytes) => WithWindow(w =>
    {
        w.GetLogicalDescendants().OfType<Button>().First(b => (b.Content as string) == button)
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

        // The generated line is the hex key, then "    KCV ", then the check value, so parts[0]
        // holds 2 hex characters per byte.
        var parts = Shown(w, "TxtGenerated").Split("    KCV ");
        parts[0].Length.ShouldBe(bytes * 2);
        parts[1].ShouldBe(EmvCryptoHelper.ComputeKcv(parts[0]));
        // Odd parity is checked only for the DES sizes. The 32-byte AES key is skipped.
        if (bytes < 32) KeyTools.HasOddParity(parts[0]).ShouldBeTrue();
    });

    // Reference values from OpenSSL des-ede ECB under the same KEK.
    [Fact]
    public Task Wrap_shows_the_key_encrypted_and_decrypted_under_the_kek() => WithWindow(w =>
    {
        Type(w, ("TxtKek", Key), ("TxtWrapKey", new string('0', 32)));

        // In ECB, both zero blocks encrypt to the same 8 bytes, so the pattern repeats. The
        // decrypted line repeats for the same reason.
        Shown(w, "TxtWrapResult").ShouldBe(
            "encrypted  08D7B4FB629D088508D7B4FB629D0885" + Environment.NewLine +
            "decrypted  C1E6E95D2166B5C4C1E6E95D2166B5C4");
    });

    // ANSI X9.24 test vectors: BDK 0123456789ABCDEFFEDCBA9876543210, KSN FFFF9876543210E0000n;
    // PIN 1234 with PAN 4012345678909 encrypts to the published PIN block under the PIN key.
    [Theory]
    [InlineData("FFFF9876543210E00001", 1, "042666B49184CFA368DE9628D0397BC9", "042666B49184CF5C68DE9628D0397B36", "1B9C1845EB993A7A")]
    [InlineData("FFFF9876543210E00002", 2, "C46551CEF9FD24B0AA9AD834130D3BC7", "C46551CEF9FD244FAA9AD834130D3B38", "10A01C8D02C69107")]
    public Task Dukpt_derives_the_published_keys(string ksn, int counter, string transactionKey, string pinKey, string pinBlock) => WithWindow(w =>
    {
        // This first confirms that the row's PIN key yields the published PIN block, so the
        // expected data is checked before the window is tested.
        PinBlockHelper.BuildFormat0PinBlock("1234", "4012345678909", pinKey).ShouldBe(pinBlock);
        Type(w, ("TxtBdk", Key), ("TxtKsn", ksn));

        Shown(w, "TxtDukptResult").Split(Environment.NewLine).ShouldBe(new[]
        {
            "IPEK             6AC292FAA1315B4D858AB3A3D7D5933A",
            $"counter          {counter}",
            $"transaction key  {transactionKey}",
            $"PIN key          {pinKey}    KCV {EmvCryptoHelper.ComputeKcv(pinKey)}",
        });
    });

    [Fact]
    public Task Dukpt_shows_why_a_bad_bdk_is_refused() => WithWindow(w =>
    {
        Type(w, ("TxtBdk", "0123"), ("TxtKsn", "FFFF9876543210E00001"));
        Shown(w, "TxtDukptResult").ShouldContain("BDK");
    });

    [Fact]
    public Task Tlv_decoder_lists_multi_byte_tags_and_lengths() => WithWindow(w =>
    {
        var longValue = string.Concat(Enumerable.Repeat("AB", 200));
        // The spaces between items are part of the input. DF8101 is a three-byte tag because DF's
        // low bits mark a continuation and 81 has its high bit set. The length 81C8 is the long
        // form: one following byte, C8, so 200 bytes.
        Type(w, ("TxtTlvInput", "9F2608A1B2C3D4E5F60718 DF810102BEEF 9F1081C8" + longValue + " 5F2A020978"));

        // ShouldBeAssignableTo returns the cast sequence, so the grid rows can be inspected
        // directly.
        var items = Find<DataGrid>(w, "TlvGrid").ItemsSource.ShouldBeAssignableTo<IEnumerable<TlvItem>>()!.ToList();
        items.Select(i => (i.Tag, i.Length)).ShouldBe(new[] { ("9F26", 8), ("DF8101", 2), ("9F10", 200), ("5F2A", 2) });
        items[0].Value.ShouldBe("A1B2C3D4E5F60718");
        items[2].Value.ShouldBe(longValue);
        items[3].Name.ShouldBe(EmvTagCatalog.Name("5F2A"));
        Shown(w, "TxtTlvStatus").ShouldBe("4 tag(s) decoded.");

        // This tag declares 8 value bytes but only 2 follow, so nothing is decoded and the grid is
        // left empty.
        Type(w, ("TxtTlvInput", "9F2608A1B2"));
        Find<DataGrid>(w, "TlvGrid").ItemsSource.ShouldBeAssignableTo<IEnumerable<TlvItem>>()!.ShouldBeEmpty();
        Shown(w, "TxtTlvStatus").ShouldBe("Nothing decoded - check the value is BER-TLV and complete.");
    });
}
