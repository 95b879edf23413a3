/*
 * Builds the cells of the test-case field grid, each bound by property path to the row object in
 * the cell's data context. Text cells share one helper that binds both their text and a common
 * RowOpacity value, so a whole row dims together. Two converters turn a row's parent-field flag
 * into a background brush and a watermark, so parent fields look different from fields the user
 * edits. The generation cell is a themed button whose presence and enabled state follow the row's
 * CanGenerate value.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace GalmeVik.Views
{
    public partial class TestCaseEditorWindow : Window
    {
        /// <summary>
        /// ToString returns only Name, so any control that shows items through ToString displays
        /// the name and never the Id; Id is nullable, so a choice can carry no id.
        /// </summary>
        private sealed record Choice(int? Id, string Name)
        {
            public override string ToString() => Name;
        }

        /// <summary>
        /// Maps true to the theme's BgMuted brush and false to Transparent.
        /// </summary>
        public class ParentFieldBackgroundConverter : FuncValueConverter<bool, IBrush>
        {
            public ParentFieldBackgroundConverter()
                : base(isParent =>
                    isParent ? ThemeBrush("BgMuted") : Brushes.Transparent)
            {
            }

            /// <summary>
            /// Looks the key up under the application's current theme variant each time the
            /// converter runs. It returns Transparent when there is no application, the key is
            /// missing, or the resource is not a brush.
            /// </summary>
            private static IBrush ThemeBrush(string key)
            {
                if (Application.Current is { } app &&
                    app.TryGetResource(key, app.ActualThemeVariant, out var resource) &&
                    resource is IBrush brush)
                    return brush;
                return Brushes.Transparent;
            }
        }

        /// <summary>
        /// Parent rows get a watermark saying the value is calculated; other rows get a prompt to
        /// enter one.
        /// </summary>
        public class ParentFieldWatermarkConverter : FuncValueConverter<bool, string>
        {
            public ParentFieldWatermarkConverter()
                : base(isParent => isParent
                    ? "Calculated from subfields"
                    : "Enter value...")
            {
            }
        }

        private Control BuildAllowDeCell()
        {
            var checkBox = new CheckBox();
            // Checked state follows the row's AllowDE property.
            checkBox.Bind(ToggleButton.IsCheckedProperty, new Binding("AllowDE"));
            checkBox.HorizontalAlignment = HorizontalAlignment.Center;
            checkBox.VerticalAlignment = VerticalAlignment.Center;
            return checkBox;
        }

        /// <summary>
        /// The path is resolved against the row object, and the opacity binding makes every text
        /// cell fade along with the rest of its row.
        /// </summary>
        private static TextBlock CreateRowTextBlock(string path)
        {
            var textBlock = new TextBlock();
            textBlock.Bind(TextBlock.TextProperty, new Binding(path));
            textBlock.Bind(Visual.OpacityProperty, new Binding("RowOpacity"));
            return textBlock;
        }

        private Control BuildFieldNumberCell()
        {
            var textBlock = CreateRowTextBlock("FieldNumber");
            textBlock.VerticalAlignment = VerticalAlignment.Center;
            textBlock.Margin = new Thickness(12, 0, 12, 0);
            return textBlock;
        }

        private Control BuildDisplayNameCell()
        {
            var textBlock = CreateRowTextBlock("DisplayName");
            textBlock.VerticalAlignment = VerticalAlignment.Center;
            textBlock.Margin = new Thickness(12, 0, 12, 0);
            return textBlock;
        }

        private Control BuildDataTypeCell()
        {
            var textBlock = CreateRowTextBlock("DataType");
            // Comma-separated families act as fallbacks, tried in order until one is installed.
            textBlock.FontFamily = new FontFamily("Consolas,Courier New,monospace");
            textBlock.FontSize = 12;
            textBlock.VerticalAlignment = VerticalAlignment.Center;
            textBlock.Margin = new Thickness(12, 0, 12, 0);
            return textBlock;
        }

        private Control BuildMaxLengthCell()
        {
            var textBlock = CreateRowTextBlock("MaxLength");
            textBlock.FontSize = 12;
            textBlock.VerticalAlignment = VerticalAlignment.Center;
            textBlock.HorizontalAlignment = HorizontalAlignment.Center;
            return textBlock;
        }

        /// <summary>
        /// Visibility and enabled state are both bound to CanGenerate, so rows that cannot generate
        /// show no button at all.
        /// </summary>
        private Control BuildGenerationCell()
        {
            var button = new Button();
            button.Click += OnGenerateMethodMenu_Click;
            button.Bind(ContentControl.ContentProperty, new Binding("GenerationLabel"));
            button.Bind(InputElement.IsEnabledProperty, new Binding("CanGenerate"));
            button.Bind(Visual.IsVisibleProperty, new Binding("CanGenerate"));
            button.Bind(Visual.OpacityProperty, new Binding("RowOpacity"));
            // Resource observables re-push the brushes when the theme resources change, so the
            // button keeps up with theme switches.
            button.Bind(TemplatedControl.BackgroundProperty, button.GetResourceObservable("BgMuted"));
            button.Bind(TemplatedControl.ForegroundProperty, button.GetResourceObservable("Slate"));
            button.Bind(TemplatedControl.BorderBrushProperty, button.GetResourceObservable("InputBorder"));
            button.BorderThickness = new Thickness(1, 1, 1, 1);
            button.Padding = new Thickness(8, 4, 8, 4);
            button.CornerRadius = new CornerRadius(4, 4, 4, 4);
            button.FontSize = 12;
            button.HorizontalContentAlignment = HorizontalAlignment.Left;
            button.VerticalAlignment = VerticalAlignment.Center;
            button.HorizontalAlignment = HorizontalAlignment.Stretch;
            button.Margin = new Thickness(6, 0, 6, 0);
            ToolTip.SetTip(button, "How this field's value is produced. Card Data opens the linked card's values.");
            return button;
        }
    }
}
