/*
 * Recomputes each tool's output in place whenever its inputs change, through text-change handlers
 * plus four buttons that generate keys of fixed sizes. Each handler reads its own text boxes,
 * trims or cleans them, calls into the core helpers and writes one result control, so no state is
 * kept between calls beyond the controls themselves. Empty input clears the output, and exceptions
 * from the helpers are caught and shown as their message instead of propagating. The card-value
 * handler routes every derived value through Derive, and the key tools append a KCV only when one
 * can be computed.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using GalmeVik.Core.Crypto;
using GalmeVik.Core.Iso8583.Engine;

namespace GalmeVik.Views
{
    /// <summary>
    /// Working tools for an EMV implementer. Every tool calls straight into
    /// GalmeVik.Core.
    /// </summary>
    public partial class ToolsWindow : Window
    {
        public ToolsWindow()
        {
            InitializeComponent();
        }

        #region Card values

        /// <summary>
        /// Every card-value box shares this handler, so one keystroke refreshes all six outputs at
        /// once. Each output checks its own required inputs, which lets a CVV2 appear while the PVV
        /// still reports a missing PVKI.
        /// </summary>
        private void CardValue_Changed(object? sender, TextChangedEventArgs e)
        {
            var pan = TxtCvPan.Text?.Trim() ?? string.Empty;
            var expiry = TxtCvExpiry.Text?.Trim() ?? string.Empty;
            var service = TxtCvService.Text?.Trim() ?? string.Empty;
            var pin = TxtCvPin.Text?.Trim() ?? string.Empty;
            var pvki = TxtCvPvki.Text?.Trim() ?? string.Empty;
            var cvk = TxtCvCvk.Text?.Trim() ?? string.Empty;
            var pvk = TxtCvPvk.Text?.Trim() ?? string.Empty;
            var pinKey = TxtCvPinKey.Text?.Trim() ?? string.Empty;

            TxtCvCvv.Text = Derive(
                () => CvvHelper.ComputeCvv(pan, expiry, cvk, service),
                (pan, "PAN"), (expiry, "expiry"), (service, "service code"), (cvk, "CVK"));

            TxtCvCvv2.Text = Derive(
                () => CvvHelper.ComputeCvv2(pan, expiry, cvk),
                (pan, "PAN"), (expiry, "expiry"), (cvk, "CVK"));

            TxtCvIcvv.Text = Derive(
                () => CvvHelper.ComputeIcvv(pan, expiry, cvk),
                (pan, "PAN"), (expiry, "expiry"), (cvk, "CVK"));

            TxtCvPvv.Text = Derive(
                () => PvvHelper.ComputePvv(pan, pvki, pin, pvk),
                (pan, "PAN"), (pvki, "PVKI"), (pin, "PIN"), (pvk, "PVK"));

            // The TSP line is left blank until PAN, PVKI and PIN are all present, so it never
            // shows a "needs" message the PVV field already gives.
            TxtCvPvvSource.Text = pan.Length > 0 && pvki.Length > 0 && pin.Length > 0
                ? Derive(() => "PVV input (TSP): " + PvvHelper.BuildTsp(pan, pvki, pin), (pan, "PAN"), (pvki, "PVKI"), (pin, "PIN"))
                : string.Empty;

            // With no PIN key the clear format 0 block comes back as bytes and is hex-encoded
            // here. With a key, the overload's string result is shown as it stands, and the PIN
            // key is then also reported as missing input.
            TxtCvPinBlock.Text = pinKey.Length == 0
                ? Derive(() => Convert.ToHexString(PinBlockHelper.BuildFormat0PinBlock(pin, pan)) + "   (clear)", (pin, "PIN"), (pan, "PAN"))
                : Derive(() => PinBlockHelper.BuildFormat0PinBlock(pin, pan, pinKey) + "   (encrypted, format 0)", (pin, "PIN"), (pan, "PAN"), (pinKey, "PIN key"));
        }

        /// <summary>
        /// Reports every empty input before computing, listing labels in the order passed. For
        /// example, a blank PAN and CVK give "needs PAN, CVK". Whitespace-only values count as
        /// missing. A thrown exception's message becomes the displayed value, so the output field
        /// always receives text.
        /// </summary>
        private static string Derive(Func<string> compute, params (string value, string label)[] inputs)
        {
            var missing = inputs.Where(input => string.IsNullOrWhiteSpace(input.value)).Select(input => input.label).ToList();
            if (missing.Count > 0)
            {
                return "needs " + string.Join(", ", missing);
            }

            try
            {
                return compute();
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        #endregion

        #region Conversion

        /// <summary>
        /// Looks the key up in the application resources and falls back to gray when there is no
        /// application, the key is absent or the resource is not a brush.
        /// </summary>
        private static IBrush ThemeBrush(string key)
        {
            return Application.Current?.TryFindResource(key, out var resource) == true && resource is IBrush brush
                ? brush
                : Brushes.Gray;
        }

        private void Convert_Changed(object? sender, TextChangedEventArgs e)
        {
            var raw = (TxtConvertInput.Text ?? string.Empty).Trim();
            if (raw.Length == 0)
            {
                TxtConvertOutput.Text = string.Empty;
                return;
            }

            var builder = new System.Text.StringBuilder();
            // Input is read as hex only if it has at least two hex digits, nothing else except
            // whitespace, and an even count. "41 42" gives four digits and four non-space
            // characters, so it decodes to two bytes. "ABC" is odd and "4G" has a non-hex
            // character, so both go to the text section only.
            var digits = new string(raw.Where(Uri.IsHexDigit).ToArray());
            if (digits.Length >= 2 && digits.Length == raw.Count(c => !char.IsWhiteSpace(c)) && digits.Length % 2 == 0)
            {
                byte[] bytes;
                try
                {
                    bytes = Convert.FromHexString(digits);
                }
                catch (FormatException)
                {
                    TxtConvertOutput.Text = "Not valid hex.";
                    return;
                }

                // The hex section comes first and is followed by the text section, because valid
                // hex such as "CAFE" is also valid text and both readings are shown.
                builder.AppendLine($"As hex        {digits.ToUpperInvariant()}   ({bytes.Length} bytes)");
                builder.AppendLine($"  -> ASCII    {Printable(EncodingHelper.DecodeAscii(bytes, 0, bytes.Length))}");
                builder.AppendLine($"  -> EBCDIC   {Printable(EncodingHelper.DecodeEbcdic(bytes, 0, bytes.Length))}");
                builder.AppendLine();
            }

            builder.AppendLine($"As text       {raw}");
            builder.AppendLine($"  -> ASCII    {EncodingHelper.BytesToHex(EncodingHelper.EncodeAscii(raw))}");
            builder.AppendLine($"  -> EBCDIC   {EncodingHelper.BytesToHex(EncodingHelper.EncodeEbcdic(raw))}");

            TxtConvertOutput.Text = builder.ToString();
        }

        /// <summary>
        /// Control characters become dots so decoded bytes such as 0x00 or 0x0A cannot break the
        /// one-line layout.
        /// </summary>
        private static string Printable(string value)
        {
            return new string(value.Select(c => char.IsControl(c) ? '.' : c).ToArray());
        }

        #endregion

        #region TLV

        private void Tlv_Changed(object? sender, TextChangedEventArgs e)
        {
            var raw = (TxtTlvInput.Text ?? string.Empty).Trim();
            if (raw.Length == 0)
            {
                TlvGrid.ItemsSource = null;
                TxtTlvStatus.Text = string.Empty;
                return;
            }

            try
            {
                // A parse that returns no items is reported as a likely incomplete or non-BER
                // value, while an exception clears the grid so stale rows from the previous input
                // never stay visible.
                var items = TlvParser.Parse(raw);
                TlvGrid.ItemsSource = items;
                TxtTlvStatus.Text = items.Count == 0
                    ? "Nothing decoded - check the value is BER-TLV and complete."
                    : $"{items.Count} tag(s) decoded.";
            }
            catch (Exception ex)
            {
                TlvGrid.ItemsSource = null;
                TxtTlvStatus.Text = "Could not decode: " + ex.Message;
            }
        }

        #endregion

        #region Keys

        private void KcvKey_Changed(object? sender, TextChangedEventArgs e)
        {
            // The parity check and the byte count run only after the KCV succeeds. The count is
            // the cleaned hex length halved, so 32 hex characters report 16 bytes.
            if (EmvCryptoHelper.TryComputeKcv(TxtKcvKey.Text, out var kcv, out var error))
            {
                var parity = KeyTools.HasOddParity(TxtKcvKey.Text) ? "odd parity" : "parity not odd";
                TxtKcvResult.Text = $"KCV {kcv}    ({KeyTools.Clean(TxtKcvKey.Text).Length / 2} bytes, {parity})";
            }
            else
            {
                TxtKcvResult.Text = error ?? string.Empty;
            }
        }

        private void Components_Changed(object? sender, TextChangedEventArgs e)
        {
            // One component per line. Blank and whitespace-only lines are dropped, so trailing
            // newlines do not change the count shown in the result.
            var lines = (TxtComponents.Text ?? string.Empty)
                .Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(l => l.Trim())
                .Where(l => l.Length > 0)
                .ToArray();

            if (lines.Length == 0)
            {
                TxtComponentResult.Text = string.Empty;
                return;
            }

            try
            {
                var combined = KeyTools.CombineComponents(lines);
                // A combined value that cannot yield a KCV still shows, just without the KCV
                // suffix.
                var kcv = EmvCryptoHelper.TryComputeKcv(combined, out var kcvValue, out _) ? "    KCV " + kcvValue : "";
                TxtComponentResult.Text = $"{combined}{kcv}    ({lines.Length} component(s))";
            }
            catch (Exception ex)
            {
                TxtComponentResult.Text = ex.Message;
            }
        }

        private void BtnGenerate8_Click(object? sender, RoutedEventArgs e) => Generate(8);
        private void BtnGenerate16_Click(object? sender, RoutedEventArgs e) => Generate(16);
        private void BtnGenerate24_Click(object? sender, RoutedEventArgs e) => Generate(24);
        private void BtnGenerate32_Click(object? sender, RoutedEventArgs e) => Generate(32);

        /// <summary>
        /// Key length comes from the button: 8, 16, 24 or 32 bytes. The KCV is appended only when
        /// computable.
        /// </summary>
        private void Generate(int bytes)
        {
            try
            {
                var key = KeyTools.GenerateKey(bytes, true);
                var kcv = EmvCryptoHelper.TryComputeKcv(key, out var kcvValue, out _) ? "    KCV " + kcvValue : "";
                TxtGenerated.Text = key + kcv;
            }
            catch (Exception ex)
            {
                TxtGenerated.Text = ex.Message;
            }
        }

        private void Wrap_Changed(object? sender, TextChangedEventArgs e)
        {
            var kek = KeyTools.Clean(TxtKek.Text);
            var key = KeyTools.Clean(TxtWrapKey.Text);

            // Both the KEK and the key must be non-empty after cleaning before either direction is
            // attempted.
            if (kek.Length == 0 || key.Length == 0)
            {
                TxtWrapResult.Text = string.Empty;
                return;
            }

            try
            {
                // The same key text is run through both wrap and unwrap under the KEK, so one
                // input shows both results. A failure in either direction replaces the whole
                // output with the exception message.
                TxtWrapResult.Text = $"encrypted  {KeyTools.WrapUnderKek(kek, key)}{Environment.NewLine}decrypted  {KeyTools.UnwrapUnderKek(kek, key)}";
            }
            catch (Exception ex)
            {
                TxtWrapResult.Text = ex.Message;
            }
        }

        #endregion

        #region DUKPT

        private void Dukpt_Changed(object? sender, TextChangedEventArgs e)
        {
            var bdk = KeyTools.Clean(TxtBdk.Text);
            var ksn = KeyTools.Clean(TxtKsn.Text);

            if (bdk.Length == 0 || ksn.Length == 0)
            {
                TxtDukptResult.Text = string.Empty;
                return;
            }

            try
            {
                var derivation = DukptHelper.Derive(bdk, ksn);
                // A PIN key that cannot produce a KCV shows "-" rather than hiding the line, so
                // the four-row layout stays fixed.
                var pinKcv = EmvCryptoHelper.TryComputeKcv(derivation.PinKey, out var pinKcvValue, out _) ? pinKcvValue : "-";

                TxtDukptResult.Text =
                    $"IPEK             {derivation.Ipek}{Environment.NewLine}" +
                    $"counter          {derivation.Counter}{Environment.NewLine}" +
                    $"transaction key  {derivation.TransactionKey}{Environment.NewLine}" +
                    $"PIN key          {derivation.PinKey}    KCV {pinKcv}";
            }
            catch (Exception ex)
            {
                TxtDukptResult.Text = ex.Message;
            }
        }

        #endregion
    }
}
