using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Shapes;

namespace tabletka.Services;

/// <summary>Small shared pieces of the settings views.</summary>
public static class AppServices
{
    /// <summary>The release date shown in the changelog title.</summary>
    public static string ReleaseDate() => ReleaseInfoService.ReleasedAt;

    /// <summary>
    /// A drawn minus sign for a remove button. It takes the button's foreground, and being a
    /// shape rather than a "−" text it is not mistaken for a window-control button.
    /// </summary>
    public static object CreateMinusIcon()
    {
        var bar = new Rectangle { Width = 8, Height = 2, RadiusX = 1, RadiusY = 1 };
        bar.SetBinding(Shape.FillProperty, new Binding(nameof(Control.Foreground))
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(Control), 1)
        });
        return bar;
    }
}
