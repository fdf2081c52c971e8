/*
 * Builds a small WPF label from a named stroke icon and optional text, for use from code or from
 * XAML through IconLabelExtension. Each icon is a path-data string drawn as a 16 × 16 outline
 * whose color follows the hosting control's Foreground.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Shapes;
using Path = System.Windows.Shapes.Path;

namespace DaltaVo;

/// <summary>Lightweight coherent vector icons for WPF without copied third-party artwork.</summary>
public static class UiIcons
{
    public static UIElement ButtonLabel(string icon, string label)
    {
        // Unknown names, including IconLabelExtension's default "info", fall through to the last
        // arm.
        string data = icon switch
        {
            "monitor" => "M3,4 L21,4 21,16 3,16 Z M8,21 L16,21 M12,16 L12,21",
            "bell" => "M6,10 C6,2 18,2 18,10 L18,15 21,18 3,18 6,15 Z M9,21 L15,21",
            "trophy" => "M7,3 L17,3 17,10 C17,17 7,17 7,10 Z M7,5 L3,5 3,9 C3,12 6,12 7,12 M17,5 L21,5 21,9 C21,12 18,12 17,12 M12,15 L12,21 M7,21 L17,21",
            "target" => "M21,12 A9,9 0 1 1 12,3 M17,12 A5,5 0 1 1 12,7 M12,12 L21,3 M17,3 L21,3 21,7",
            "music" => "M9,17 L9,4 21,2 21,15 M9,8 L21,6 M9,17 A3,3 0 1 1 8.9,16.9 M21,15 A3,3 0 1 1 20.9,14.9",
            "save" => "M4,3 L17,3 21,7 21,21 3,21 3,3 Z M7,3 L7,9 16,9 16,3 M7,21 L7,14 17,14 17,21",
            "close" => "M5,5 L19,19 M19,5 L5,19",
            "lock" => "M5,10 L19,10 19,22 5,22 Z M8,10 L8,6 C8,0 16,0 16,6 L16,10 M12,14 L12,18",
            "timer" => "M20,13 A8,8 0 1 1 4,13 A8,8 0 1 1 20,13 M9,2 L15,2 M12,2 L12,5 M12,9 L12,14 16,16",
            "copy" => "M8,7 L21,7 21,21 8,21 Z M16,7 L16,3 3,3 3,17 8,17",
            "check" => "M4,12 L9,17 21,5",
            "play" => "M6,3 L21,12 6,21 Z",
            "stop" => "M4,4 L20,4 20,20 4,20 Z",
            "palette" => "M21,12 C21,5 16,2 11,3 C1,4 1,17 10,21 C15,23 12,16 16,16 C19,17 21,15 21,12 M7,8 L7,8.1 M12,6 L12,6.1 M17,9 L17,9.1 M6,13 L6,13.1",
            _ => "M21,12 A9,9 0 1 1 3,12 A9,9 0 1 1 21,12 M12,10 L12,17 M12,7 L12,7.1"
        };
        Geometry geometry = Geometry.Parse(data);
        // Freezing makes the parsed geometry read-only, which lets WPF skip change tracking and
        // share it across threads.
        geometry.Freeze();
        // No Fill is set, so only the stroke is drawn. Uniform stretch scales each shape's own
        // bounds into the 16 × 16 box, with round caps and joins.
        Path path = new()
        {
            Data = geometry,
            Width = 16,
            Height = 16,
            Stretch = Stretch.Uniform,
            StrokeThickness = 1.8,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            StrokeLineJoin = PenLineJoin.Round,
            VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false
        };
        // Stroke binds to the Foreground of the nearest ancestor Control, so the icon takes the
        // same color as that control's text.
        path.SetBinding(Shape.StrokeProperty, new System.Windows.Data.Binding("Foreground")
        {
            RelativeSource = new System.Windows.Data.RelativeSource(
                System.Windows.Data.RelativeSourceMode.FindAncestor,
                typeof(System.Windows.Controls.Control),
                1)
        });

        var panel = new System.Windows.Controls.StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center
        };
        panel.Children.Add(path);
        // An empty label gives an icon-only panel; otherwise the text sits 9 units to the right of
        // the icon.
        if (label.Length > 0)
        {
            panel.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = label,
                Margin = new System.Windows.Thickness(9, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center
            });
        }
        return panel;
    }
}

/// <summary>
/// Lets XAML assign an icon-and-text label directly as a property value.
/// </summary>
[System.Windows.Markup.MarkupExtensionReturnType(typeof(UIElement))]
public sealed class IconLabelExtension : System.Windows.Markup.MarkupExtension
{
    public string Icon { get; set; } = "info";
    public string Text { get; set; } = "";

    /// <summary>
    /// Builds a new element on every evaluation, because a WPF UIElement can have only one parent
    /// and cannot be shared between controls.
    /// </summary>
    public override object ProvideValue(IServiceProvider serviceProvider) => UiIcons.ButtonLabel(Icon, Text);
}
