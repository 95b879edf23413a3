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
    public void Pin_block_format_0_matches_known_values(string pin, string pan, string key, string expected)
    {
        PinBlockHelper.BuildFormat0PinBlock(pin, pan, key).ShouldBe(expected);
        PinBlockHelper.DecodeFormat0PinBlock(Convert.FromHexString(expected), pan, key).ShouldBe(pin);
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
