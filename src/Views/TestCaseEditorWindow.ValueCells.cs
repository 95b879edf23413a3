/*
 * Builds the controls for three cells of a field row: an editable value box, a button that opens a
 * parent field's subfields, and a wrapped description. Every binding path is resolved against the
 * control's DataContext, so the cells show data only once hosted where a row object is that
 * context. All three bind Opacity to RowOpacity, and IsParentField drives the value box's
 * read-only state, background and placeholder as well as the button's visibility.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;

namespace GalmeVik.Views;

public partial class TestCaseEditorWindow : Window
{
    /// <summary>
    /// Value cell: monospaced text box bound to the field value. Parent fields are
    /// read-only and get their own background and placeholder.
    /// </summary>
    private Control BuildValueCell()
    {
        var textBox = new TextBox
        {
            BorderThickness = new Thickness(0),
            Padding = new Thickness(8),
            FontFamily = new FontFamily("Consolas,Courier New,monospace"),
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center
        };

        // Avalonia binds TextBox.Text two-way by default, so typed text is written back to the
        // row's Value.
        textBox.Bind(TextBox.TextProperty, new Binding("Value"));
        textBox.Bind(TextBox.IsReadOnlyProperty, new Binding("IsParentField"));
        textBox.Bind(TextBox.MaxLengthProperty, new Binding("MaxLength"));
        textBox.Bind(TextBox.OpacityProperty, new Binding("RowOpacity"));
        // The converter turns the IsParentField bool into a brush; if the key is not found, the
        // converter is null.
        textBox.Bind(TextBox.BackgroundProperty, new Binding("IsParentField")
        {
            Converter = FindConverter("ParentFieldBackgroundConverter")
        });
        textBox.Bind(TextBox.PlaceholderTextProperty, new Binding("IsParentField")
        {
            Converter = FindConverter("ParentFieldWatermarkConverter")
        });

        return textBox;
    }

    /// <summary>
    /// Subfields cell: button shown only for parent fields; its Tag carries the row.
    /// </summary>
    private Control BuildSubfieldsButton()
    {
        var button = new Button
        {
            Content = "Edit...",
            Padding = new Thickness(12, 4, 12, 4),
            CornerRadius = new CornerRadius(6),
            FontSize = 12,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };

        button.Click += BtnSubfields_Click;
        // A path-less binding stores the row object itself in Tag, so the click handler can tell
        // which row was clicked.
        button.Bind(Button.TagProperty, new Binding());
        button.Bind(Button.IsVisibleProperty, new Binding("IsParentField"));
        button.Bind(Button.OpacityProperty, new Binding("RowOpacity"));
        // A resource observable refreshes the brush whenever the resource changes, such as on a
        // theme switch.
        button.Bind(Button.BackgroundProperty, button.GetResourceObservable("BgMuted"));
        button.Bind(Button.ForegroundProperty, button.GetResourceObservable("Slate"));
        ToolTip.SetTip(button, "Edit this field's subfields in their own window");

        return button;
    }

    /// <summary>
    /// Description cell: wrapped text bound to the field description.
    /// </summary>
    private Control BuildDescriptionCell()
    {
        var textBlock = new TextBlock
        {
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(12, 8, 12, 8),
            TextWrapping = TextWrapping.Wrap
        };

        textBlock.Bind(TextBlock.TextProperty, new Binding("Description"));
        textBlock.Bind(TextBlock.OpacityProperty, new Binding("RowOpacity"));

        return textBlock;
    }

    /// <summary>
    /// Returns null when the key is not found or the resource is not a value converter.
    /// </summary>
    private IValueConverter? FindConverter(string key) => this.FindResource(key) as IValueConverter;
}
