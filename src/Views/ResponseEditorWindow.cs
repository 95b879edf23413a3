using Avalonia.Controls;
using System.Linq;
using System.Text.Json;
using GalmeVik.Core.Iso8583.Models;

namespace GalmeVik.Views;

/// <summary>
/// Defines the reply a test case sends when it listens as the responder.
///
/// It is the reversal editor's screen - the same headers, the same data elements, the same
/// Auto / Static / Card Data / Echo from request / Copy from request field generation - except
/// that Echo and Copy take their values from the incoming request the test case answers, and
/// there is no delay. ResponderEngine.BuildResponse reads the JSON it produces.
/// </summary>
public class ResponseEditorWindow : ReversalEditorWindow
{
    /// <summary>The response MTI. Blank means it is derived from the request.</summary>
    public string ResponseMti => ReversalMti;
    public bool ResponseEnabled => ReversalEnabled;

    /// <summary>The response's headers and fields, serialised as JSON.</summary>
    public string ResponseFieldValuesJson => ReversalFieldValuesJson;

    public ResponseEditorWindow(SpecProfile spec, bool enabled, string mti, string fieldValuesJson)
        : base(spec, null, enabled, mti, fieldValuesJson, 0, SpecFieldsJson(spec))
    {
        Title = "Response";
        TxtHeading.Text = "Response";
        TxtSubtitle.Text = "Sent back when this test case answers an incoming request - the same fields, headers and generation methods as the request itself";
        ChkReversalEnabled.Content = "Response active - running this test case listens for a matching request and answers it with this message";
        TxtMtiLabel.Text = "Response MTI";
        TxtReversalMti.PlaceholderText = "0210";
        ToolTip.SetTip(BtnImportHex, "Parse a captured response and fill this screen from it: the MTI, the data elements it carried and their subfields, every one of them set to Static");
        TxtMtiHint.Text = "Leave the MTI blank to derive it from the request - the function digit goes up by one, so 0200 is answered as 0210 and 0100 as 0110. Echo and Copy take their values from the incoming request.";
        // A response goes out as soon as it is built, and Card Data reads the card linked to the
        // test case when it answers.
        if (NumReversalDelay.Parent is Control delayPanel) delayPanel.IsVisible = false;
        if (TxtLinkedCard.Parent is Control cardPanel) cardPanel.IsVisible = false;
        UpdateStatus();
    }

    /// <summary>
    /// Any data element of the spec from DE 2 onwards may arrive in the request, so each is offered
    /// as a Copy source.
    /// </summary>
    private static string SpecFieldsJson(SpecProfile spec)
        => JsonSerializer.Serialize(new
        {
            fields = spec.Fields.Select(field => new { fieldNumber = field.FieldNumber, name = field.Name, allowDE = true })
        });

    protected override void UpdateStatus()
    {
        // Checked changes can fire while InitializeComponent is still running, before the status
        // text exists.
        if (TxtStatus == null) return;

        var inResponse = _allFields.Count(f => f.AllowDE);
        var echoed = _allFields.Count(f => f.AllowDE && f.GenerateMethod == GenerationMethod.Echo);
        var copied = _allFields.Count(f => f.AllowDE && f.GenerateMethod == GenerationMethod.Copy && f.CopyFromField > 0);
        var unresolved = _allFields.Count(f => f.AllowDE && f.GenerateMethod == GenerationMethod.Copy && f.CopyFromField == 0);

        var copiedText = copied == 0 ? "" : $", {copied} copied from another field";
        var unresolvedText = unresolved == 0
            ? ""
            : $" {unresolved} field(s) are set to copy but have no source field chosen - they will be left out.";

        TxtStatus.Text = ChkReversalEnabled.IsChecked == true
            ? $"Active. {inResponse} field(s) in the response, {echoed} echoed from the incoming request{copiedText}.{unresolvedText}"
            : "Inactive - this test case sends its request rather than answering one.";
    }
}
