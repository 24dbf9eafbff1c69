/*
 * A plain stand-in for MaterialDesignThemes, the theme library truNC's settings window is styled
 * with. It is not that library: it holds the attached property ColorZoneAssist.Mode, which a
 * group box sets to tint itself, and Theme, the resource dictionary with the keys the window
 * looks up (MaterialDesignPaper, MaterialDesignDivider, MaterialDesignOutlinedButton), in plain
 * light colours.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;

[assembly: XmlnsDefinition("https://github.com/ButchersBoy/MaterialDesignInXaml", "MaterialDesignThemes.Wpf")]

namespace MaterialDesignThemes.Wpf;

public enum ColorZoneMode { Standard, SecondaryLight }

/// <summary>The colour zone an element is drawn in; SecondaryLight gives a group box a light tint.</summary>
public static class ColorZoneAssist
{
    public static readonly DependencyProperty ModeProperty = DependencyProperty.RegisterAttached(
        "Mode", typeof(ColorZoneMode), typeof(ColorZoneAssist),
        new PropertyMetadata(ColorZoneMode.Standard, (d, e) =>
        {
            if (d is Control control && (ColorZoneMode)e.NewValue == ColorZoneMode.SecondaryLight)
                control.Background = new SolidColorBrush(Color.FromRgb(0xF3, 0xF6, 0xFB));
        }));

    public static ColorZoneMode GetMode(DependencyObject element) => (ColorZoneMode)element.GetValue(ModeProperty);
    public static void SetMode(DependencyObject element, ColorZoneMode value) => element.SetValue(ModeProperty, value);
}

/// <summary>The theme's resources, merged into the application's.</summary>
public class Theme : ResourceDictionary
{
    public Theme()
    {
        Add("MaterialDesignPaper", new SolidColorBrush(Colors.White));
        Add("MaterialDesignDivider", new SolidColorBrush(Color.FromRgb(0xDD, 0xDD, 0xDD)));
        var outlined = new Style(typeof(Button));
        outlined.Setters.Add(new Setter(Control.BackgroundProperty, Brushes.Transparent));
        outlined.Setters.Add(new Setter(Control.BorderBrushProperty, new SolidColorBrush(Color.FromRgb(0x67, 0x3A, 0xB7))));
        outlined.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(1)));
        outlined.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(12, 4, 12, 4)));
        Add("MaterialDesignOutlinedButton", outlined);
    }
}
