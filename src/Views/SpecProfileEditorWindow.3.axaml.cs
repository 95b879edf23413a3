using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using GalmeVik.ViewModels;

namespace GalmeVik.Views;

public partial class SpecProfileEditorWindow : Window
{
    public SpecProfileEditorWindow()
    {
        // Loads the markup, which also creates this window's view model as its DataContext.
        InitializeComponent();
    }
}
