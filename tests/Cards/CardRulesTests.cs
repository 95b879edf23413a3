using System.Security.Cryptography;
using GalmeVik.Core.Crypto;
using GalmeVik.Data.Context;
using GalmeVik.Data.Repositories;
using GalmeVik.Data.Services;
using static GalmeVik.Tests.Cards.CardsTestKit;

namespace GalmeVik.Tests.Cards;

/// <summary>
/// The calculations behind the card form. Expected values were worked out apart from the program
/// (3DES-ECB over the clear blocks named in each case).
/// </summary>
public class CardRulesTests
{
    [Theory]
    // Clear block 041225EEEEEEEEEE: PIN field 041234FFFFFFFFFF XOR PAN field 0000111111111111.
    [InlineData("1234", "4111111111111111", Cvk, "2A3D408A1977DDE9")]
    // Clear block 0612A575BA9876FE, triple-length key.
    [InlineData("123456", "5399123456789012", "0123456789ABCDEFFEDCBA98765432100011223344556677", "7B9462436121A5F9")]
    // The first clear block under a single-length key (single DES).
    [InlineData("1234", "4111111111111111", "0123456789ABCDEF", "C30C31411AA3D043")]
    public void Pin_block_format_0_matches_known_values(string pin, string pan, string key, string expected)
    {
        PinBlockHelper.BuildFormat0PinBlock(pin, pan, key).ShouldBe(expected);
        PinBlockHelper.DecodeFormat0PinBlock(Convert.FromHexString(expected), pan, key).ShouldBe(pin);
    }

    [Fact]
    public void Pin_block_formats_3_and_4_fill_and_encipher_as_iso_9564_sets_out()
    {
        var format3 = Convert.ToHexString(PinBlockHelper.BuildFormat3PinBlock("1234"));
        format3[..6].ShouldBe("341234");
        format3[6..].ShouldAllBe(c => c >= 'A' && c <= 'F');

        // Format 4 is undone by deciphering, XORing the PAN field (PAN length less 12, the PAN,
        // '0' fill) and deciphering again; the random half makes each block differ.
        using var aes = Aes.Create();
        aes.Key = Convert.FromHexString(Cvk);
        var panField = Convert.FromHexString("44111111111111111".PadRight(32, '0'));
        var blocks = new[] { 0, 1 }.Select(_ => PinBlockHelper.BuildFormat4PinBlock("1234", "4111111111111111", Cvk)).ToArray();
        blocks[0].ShouldNotBe(blocks[1]);
        foreach (var block in blocks)
        {
            var middle = aes.DecryptEcb(Convert.FromHexString(block), PaddingMode.None).Zip(panField, (a, b) => (byte)(a ^ b)).ToArray();
            Convert.ToHexString(aes.DecryptEcb(middle, PaddingMode.None))[..16].ShouldBe("441234AAAAAAAAAA");
        }
    }

    [Theory]
    [InlineData("123", "4111111111111111", Cvk, "PIN must be 4")]
    [InlineData("12a4", "4111111111111111", Cvk, "digits only")]
    [InlineData("1234", "411111111111", Cvk, "PAN must be at least 13")]
    [InlineData("1234", "4111111111111111", "0123456789ABCDEF0123", "16, 32, or 48")]
    public void Pin_block_refuses_bad_input(string pin, string pan, string key, string mentions)
    {
        Should.Throw<ArgumentException>(() => PinBlockHelper.BuildFormat0PinBlock(pin, pan, key)).Message.ShouldContain(mentions);
    }

    [Theory]
    // TSP 1111111111111234 encrypts to 946B41C3A8F83E68: digits 9,4,6,4.
    [InlineData("4111111111111111", "1", "1234", "9464")]
    // TSP 4567890123411234 encrypts to 189E41ACA69078E5: digits 1,8,9,4.
    [InlineData("4123456789012345", "1", "1234", "1894")]
    // TSP 1234567890129876 encrypts to 1D26DD9535B72F69; only the first four PIN digits count.
    [InlineData("5399123456789012", "2", "98765", "1269")]
    public void Pvv_matches_known_values(string pan, string pvki, string pin, string expected)
    {
        PvvHelper.ComputePvv(pan, pvki, pin, Cvk).ShouldBe(expected);
    }

    [Theory]
    // Validation data 1111111111101234 and 1111111111101999 under DES with the left PVK half:
    // CFA9D7F7A689F476 and 2FCAABB5C05D179E.
    [InlineData("1234", "9776")]
    [InlineData("1999", "2505")]
    public void Emv_pvv_takes_four_pin_digits(string pin, string expected)
    {
        EmvCryptoHelper.ComputePvv(Cvk, "4111111111111111", pin).ShouldBe(expected);
    }

    [Theory]
    [InlineData("41111111111", "1", "1234", Cvk, "PAN")]
    [InlineData("4111111111111111", "7", "1234", Cvk, "PVKI")]
    [InlineData("4111111111111111", "1", "12", Cvk, "PIN")]
    [InlineData("4111111111111111", "1", "1234", "0123456789ABCDEF", "PVK must be exactly 32")]
    [InlineData("4111111111111111", "1", "1234", "0123456789ABCDEFFEDCBA987654321G", "hex characters only")]
    public void Pvv_refuses_bad_input(string pan, string pvki, string pin, string pvk, string mentions)
    {
        Should.Throw<ArgumentException>(() => PvvHelper.ComputePvv(pan, pvki, pin, pvk)).Message.ShouldContain(mentions);
    }

    [Theory]
    [InlineData("7", "9", "ab", "07", "1", "000000AB")]
    [InlineData("A123", " 3 ", "0011223344", "23", "3", "11223344")]
    [InlineData("", "12", "", "00", "1", "")]
    public async Task A_saved_profile_keeps_sequence_number_pvki_and_csu_in_shape(string seq, string pvki, string csu, string seqOut, string pvkiOut, string csuOut) => await Ui.Run(async () =>
    {
        PrepareDatabase();
        var name = Unique("Shape");
        using (var db = new AppDbContext())
            await new CardProfileRepository(db, KeyStore.Current).SaveAsync(new CardProfileDto { Name = name, Pan = "412345", PanSeqNo = seq, Pvki = pvki, Csu = csu });

        var saved = (await LoadProfileAsync(name)).ShouldNotBeNull();
        saved.PanSeqNo.ShouldBe(seqOut);
        saved.Pvki.ShouldBe(pvkiOut);
        saved.Csu.ShouldBe(csuOut);
        saved.PanMasked.ShouldBe("****");
    });
}
