// Stand-in for WPF-UI's theme dictionaries and ThemeResource markup extension (see Controls.cs).
using System.Windows;
using System.Windows.Media;

namespace Wpf.Ui.Markup;

public enum ApplicationTheme { Light, Dark }

/// <summary>The theme's brushes, under the keys that the XAML names.</summary>
public class ThemesDictionary : ResourceDictionary
{
    private ApplicationTheme _theme;

    public ApplicationTheme Theme
    {
        get => _theme;
        set
        {
            _theme = value;
            bool dark = value == ApplicationTheme.Dark;
            void Set(string key, uint darkArgb, uint lightArgb)
            {
                uint c = dark ? darkArgb : lightArgb;
                var brush = new SolidColorBrush(Color.FromArgb((byte)(c >> 24), (byte)(c >> 16), (byte)(c >> 8), (byte)c));
                brush.Freeze();
                this[key] = brush;
            }
            Set("ApplicationBackgroundBrush", 0xFF202020, 0xFFF3F3F3);
            Set("TextFillColorPrimaryBrush", 0xFFFFFFFF, 0xE4000000);
            Set("TextFillColorSecondaryBrush", 0xC5FFFFFF, 0x9E000000);
            Set("ControlElevationBorderBrush", 0x18FFFFFF, 0x29000000);
            Set("CardBackgroundFillColorDefaultBrush", 0x0DFFFFFF, 0xB3FFFFFF);
            Set("ControlFillColorSecondaryBrush", 0x15FFFFFF, 0x80F9F9F9);
            Set("AccentTextFillColorPrimaryBrush", 0xFF99EBFF, 0xFF003E92);
            Set("TextOnAccentFillColorPrimaryBrush", 0xFF000000, 0xFFFFFFFF);
            Set("SystemFillColorCriticalBrush", 0xFFFF99A4, 0xFFC42B1C);
        }
    }
}

/// <summary>Styles of the controls: WPF's own templates serve here, so it holds nothing of its own.</summary>
public class ControlsDictionary : ResourceDictionary { }

/// <summary>A dynamic resource of the given key, as {ui:ThemeResource Key}.</summary>
public class ThemeResourceExtension : DynamicResourceExtension
{
    public ThemeResourceExtension() { }
    public ThemeResourceExtension(object resourceKey) : base(resourceKey) { }
}
