using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;

namespace SmartInput.WinUI.Views;

/// <summary>The theme brushes a note is drawn in: a warning, or the quiet secondary text.</summary>
internal static class HelpStyle
{
    public static Brush Warning => (Brush)Application.Current.Resources["SystemFillColorCautionBrush"];

    public static Brush Muted => (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"];
}
