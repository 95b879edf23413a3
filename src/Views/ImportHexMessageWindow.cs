using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using GalmeVik.Core.Iso8583.Engine;
using GalmeVik.Core.Iso8583.Models;
using Microsoft.Extensions.Logging.Abstractions;

namespace GalmeVik.Views;

/// <summary>
/// Lets the user paste a raw ISO8583 message as hex, parses it with the active spec and hands the
/// resulting <see cref="IsoMessage"/> back to the caller.
/// </summary>
public partial class ImportHexMessageWindow : Window
{
    private readonly SpecProfile _spec;
    private readonly IsoMessageEngine _engine;

    /// <summary>True once the message parsed successfully and the user accepted it.</summary>
    public bool IsValidated { get; private set; }

    /// <summary>The message produced from the hex input (null when cancelled or parsing failed).</summary>
    public IsoMessage? ParsedMessage { get; private set; }

    public ImportHexMessageWindow(SpecProfile spec)
    {
        InitializeComponent();
        _spec = spec;
        // The null logger discards engine logging; failures reach the user only through the
        // exception message shown in TxtStatus.
        _engine = new IsoMessageEngine(NullLogger<IsoMessageEngine>.Instance);
        TxtSubtitle.Text = $"Paste a raw ISO8583 message; it will be parsed with spec \"{spec.Name}\".";
    }

    private void BtnValidate_Click(object? sender, RoutedEventArgs e)
    {
        TxtStatus.Text = string.Empty;

        byte[] bytes;
        try
        {
            bytes = ParseHex(TxtHex.Text);
        }
        catch (Exception ex)
        {
            TxtStatus.Text = ex.Message;
            return;
        }

        // Input with no hex digits at all, whitespace only or separators only, ends up here as
        // zero bytes rather than as a parse error.
        if (bytes.Length == 0)
        {
            TxtStatus.Text = "Please enter the message hex.";
            return;
        }

        try
        {
            ParsedMessage = _engine.Parse(bytes, _spec);
            // IsValidated is set only after Parse returns, so a failed parse leaves it false and
            // the dialog open for another try.
            IsValidated = true;
            Close();
        }
        catch (Exception ex)
        {
            TxtStatus.Text = "Parse failed: " + ex.Message;
        }
    }

    private void BtnCancel_Click(object? sender, RoutedEventArgs e)
    {
        IsValidated = false;
        Close();
    }

    /// <summary>
    /// Converts a free-form hex string into bytes. Every character that is not a hex digit
    /// (spaces, dashes, colons, newlines, ...) is ignored.
    /// </summary>
    private static byte[] ParseHex(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return Array.Empty<byte>();

        // Uri.IsHexDigit accepts 0-9, a-f and A-F only, so any other character, including a stray
        // "0x" prefix's x, is dropped silently.
        var digits = new string(text.Where(Uri.IsHexDigit).ToArray());
        // Odd digit counts are rejected rather than padded, because a leading or trailing nibble
        // would shift every later byte.
        if (digits.Length % 2 != 0)
            throw new FormatException("Hex length must be even (a whole number of bytes).");

        var bytes = new byte[digits.Length / 2];
        for (var i = 0; i < bytes.Length; i++)
            bytes[i] = Convert.ToByte(digits.Substring(i * 2, 2), 16);
        return bytes;
    }
}
