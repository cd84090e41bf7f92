// Stand-in for the WPF-UI library (namespace Wpf.Ui, xmlns http://schemas.lepo.co/wpfui/2022/xaml),
// which NuGet does not serve here. It holds only what the three programs use, built on WPF's own controls.
using System.Windows;
using System.Windows.Markup;
using System.Windows.Shell;

[assembly: XmlnsDefinition("http://schemas.lepo.co/wpfui/2022/xaml", "Wpf.Ui.Controls")]
[assembly: XmlnsDefinition("http://schemas.lepo.co/wpfui/2022/xaml", "Wpf.Ui.Markup")]

namespace Wpf.Ui.Controls;

/// <summary>Window in the theme's colours; with ExtendsContentIntoTitleBar its content takes the title bar's place.</summary>
public class FluentWindow : Window
{
    /// <summary>
    /// Builds a window, title bar, buttons and a one-button message box on plain WPF controls,
    /// colouring them with resource references to the theme brushes, so they follow that dictionary
    /// when it changes.
    /// </summary>
    public FluentWindow() => ApplyTheme(this);

    /// <summary>Background and text from the ThemesDictionary, where the application merged one.</summary>
    internal static void ApplyTheme(Window w)
    {
        if (w.TryFindResource("ApplicationBackgroundBrush") == null) return;
        w.SetResourceReference(BackgroundProperty, "ApplicationBackgroundBrush");
        w.SetResourceReference(ForegroundProperty, "TextFillColorPrimaryBrush");
    }

    public bool ExtendsContentIntoTitleBar
    {
        get => WindowChrome.GetWindowChrome(this) != null;
        set => WindowChrome.SetWindowChrome(this, value ? new WindowChrome { CaptionHeight = 32, GlassFrameThickness = new Thickness(0) } : null);
    }
}

/// <summary>Title bar drawn in the window's content: the title, minimize and close.</summary>
public class TitleBar : System.Windows.Controls.DockPanel
{
    private readonly System.Windows.Controls.TextBlock _title = new() { Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };

    public TitleBar()
    {
        Height = 32;
        // Only close and minimize buttons are made, while WPF-UI's title bar also shows a maximize
        // button by default.
        foreach (var (text, close) in new[] { ("✕", true), ("—", false) })
        {
            var b = new System.Windows.Controls.Button { Content = text, Width = 46, Background = null, BorderThickness = new Thickness(0) };
            b.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, "TextFillColorPrimaryBrush");
            b.Click += (_, _) =>
            {
                var w = Window.GetWindow(this);
                if (close) w?.Close(); else if (w != null) w.WindowState = WindowState.Minimized;
            };
            WindowChrome.SetIsHitTestVisibleInChrome(b, true);
            SetDock(b, System.Windows.Controls.Dock.Right);
            Children.Add(b);
        }
        Children.Add(_title);
    }

    public string Title { get => _title.Text; set => _title.Text = value; }
}

public enum ControlAppearance { Secondary, Primary, Danger }

public class Button : System.Windows.Controls.Button
{
    private ControlAppearance _appearance;

    public ControlAppearance Appearance
    {
        get => _appearance;
        set
        {
            _appearance = value;
            if (value == ControlAppearance.Secondary) { ClearValue(BackgroundProperty); ClearValue(ForegroundProperty); return; }
            SetResourceReference(BackgroundProperty, value == ControlAppearance.Primary ? "AccentTextFillColorPrimaryBrush" : "SystemFillColorCriticalBrush");
            SetResourceReference(ForegroundProperty, "TextOnAccentFillColorPrimaryBrush");
        }
    }
}

public class ToggleSwitch : System.Windows.Controls.CheckBox { }

public class TextBlock : System.Windows.Controls.TextBlock { }

public class TextBox : System.Windows.Controls.TextBox { }

public enum MessageBoxResult { None }

/// <summary>Modal message with a single close button.</summary>
public class MessageBox : Window
{
    public string CloseButtonText { get; set; } = "OK";

    public Task<MessageBoxResult> ShowDialogAsync()
    {
        var close = new System.Windows.Controls.Button { Content = CloseButtonText, MinWidth = 80, Margin = new Thickness(0, 16, 0, 0), HorizontalAlignment = HorizontalAlignment.Right, IsDefault = true, IsCancel = true };
        close.Click += (_, _) => Close();
        var panel = new System.Windows.Controls.StackPanel { Margin = new Thickness(20) };
        panel.Children.Add(Content as UIElement ?? new System.Windows.Controls.TextBlock { Text = Content?.ToString(), TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(close);
        Content = panel;
        SizeToContent = SizeToContent.WidthAndHeight;
        MaxWidth = 480;
        ResizeMode = ResizeMode.NoResize;
        FluentWindow.ApplyTheme(this);
        var owner = Application.Current?.MainWindow;
        if (owner != null && owner != this && owner.IsVisible) { Owner = owner; WindowStartupLocation = WindowStartupLocation.CenterOwner; }
        else WindowStartupLocation = WindowStartupLocation.CenterScreen;
        // The task is already complete when returned: ShowDialog blocks until the box closes, and
        // the result is always None.
        ShowDialog();
        return Task.FromResult(MessageBoxResult.None);
    }
}
