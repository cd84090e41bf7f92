/*
 * Runs the launcher's main window. On construction it loads the instance store and its settings,
 * starts a looping image slideshow, fetches a news bulletin to scroll, and runs an update check.
 * That check can restart the launcher through a helper script, reveal the play bar, or offer a
 * retry. The settings, instance list, rename and remove-confirmation dialogs are overlays in this
 * same window, and they share the _instances store, which is written back through
 * InstanceManager.Save after each change. Play either launches the main instance directly or opens
 * the instance picker, and launching hands the chosen instance to the game through process
 * environment variables.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Wpf.Ui.Controls;

namespace LannoNo.Launcher;

public partial class MainWindow : FluentWindow
{
    /// <summary>
    /// Win32 imports used only by GetMonitorResolution to read the primary desktop size through a
    /// screen device context.
    /// </summary>
    [DllImport("user32.dll")] private static extern IntPtr GetDC(IntPtr hWnd);
    [DllImport("user32.dll")] private static extern int ReleaseDC(IntPtr hWnd, IntPtr hDC);
    [DllImport("gdi32.dll")] private static extern int GetDeviceCaps(IntPtr hdc, int nIndex);
    /// <summary>
    /// GetDeviceCaps indices for the desktop's vertical and horizontal resolution in physical
    /// pixels, rather than DPI-scaled values.
    /// </summary>
    private const int DESKTOPVERTRES = 117, DESKTOPHORZRES = 118;

    /// <summary>
    /// Fixed 16:9 choices for the resolution combo. BuildResolutionList appends the monitor's own
    /// size when it is not among them.
    /// </summary>
    private static readonly (int W, int H)[] Presets =
        { (960, 540), (1280, 720), (1600, 900), (1920, 1080) };

    /// <summary>
    /// Rebuilt by BuildResolutionList, with indices that match ResCombo items one for one.
    /// ReadUiSettings and LoadSettingsToUi rely on that match.
    /// </summary>
    private readonly List<(int W, int H)> _resolutions = new();
    private readonly List<BitmapImage> _slides = new();
    /// <summary>
    /// Index of the slide currently visible.
    /// </summary>
    private int _slideIndex;
    /// <summary>
    /// Tells which of the two stacked images, SlideA or SlideB, holds the visible slide, so each
    /// transition fades in the other one.
    /// </summary>
    private bool _showingA = true;
    private DispatcherTimer? _slideTimer;

    // instâncias
    private InstanceStore _instances = new InstanceStore();
    /// <summary>
    /// Instance whose settings the settings overlay reads and saves. "1" is the main instance, and
    /// Config_Click retargets this to a row's instance.
    /// </summary>
    private string _settingsTargetId = "1";
    private string _renameId = "1";
    /// <summary>
    /// Id held between the remove button and the confirmation dialog. An empty string means nothing
    /// is pending.
    /// </summary>
    private string _pendingRemoveId = "";
    private string CurrentId => _instances.SelectedId;

    // ---- atualização ----
    private const string ManifestUrl = "https://updates.example/update/windows/update_windows.xml";
    /// <summary>
    /// True when the settings overlay was opened from an instance row, so closing it reopens the
    /// instances overlay.
    /// </summary>
    private bool _settingsFromInstances;

    // ---- instâncias ----
    private bool _suppressInstSel;

    // ---- Notícias ----
    private const string BulletinUrl = "https://news.example/bulletin.txt";
    /// <summary>
    /// Parsed bulletin. It is null after a failed fetch, and TryStartNews then replaces it with a
    /// single red error entry.
    /// </summary>
    private List<BulletinItem>? _bulletin;
    /// <summary>
    /// Index of the item to play next, not the one on screen, because PlayNextNews advances it
    /// before animating.
    /// </summary>
    private int _newsIndex;
    private string? _currentLink;
    private AnimationClock? _newsClock;
    private bool _newsHover;
    /// <summary>
    /// Scrolling starts only when both flags are set: the window has rendered, so widths can be
    /// measured, and the fetch has finished, whichever comes second.
    /// </summary>
    private bool _rendered, _fetched;

    public MainWindow()
    {
        InitializeComponent();
        // The store must be loaded before LoadSettingsToUi and ApplyFeatureVisibility, which both
        // read _instances. SetupNews and StartUpdateAsync are not awaited, so the window appears
        // while the network calls run.
        _instances = InstanceManager.Load();
        LoadSlides();
        LoadSettingsToUi();
        ApplyFeatureVisibility();
        SetupNews();
        _ = StartUpdateAsync();
    }

    // ---------------- slideshow ----------------
    private void LoadSlides()
    {
        // Probes embedded slide1.png, slide2.png and so on up to slide50, stopping at the first
        // one that fails to load, so slides must be numbered without gaps.
        for (int i = 1; i <= 50; i++)
        {
            try { _slides.Add(new BitmapImage(new Uri($"pack://application:,,,/Assets/slide{i}.png"))); }
            catch { break; }
        }
        if (_slides.Count == 0) return;
        SlideA.Source = _slides[0]; SlideA.Opacity = 1; SlideB.Opacity = 0;
        // A timer is created only with two or more slides. A single slide stays static.
        if (_slides.Count > 1)
        {
            _slideTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(4500) };
            _slideTimer.Tick += (_, _) => NextSlide();
            _slideTimer.Start();
        }
    }
    private void NextSlide() => GoToSlide(_slideIndex + 1);
    private void GoToSlide(int target)
    {
        if (_slides.Count == 0) return;
        // Wraps any index, including negative ones, into range. With 5 slides, 5 becomes 0 and -1
        // becomes 4.
        target = ((target % _slides.Count) + _slides.Count) % _slides.Count;
        // Skipping a same-index call keeps _showingA unchanged and avoids fading in a copy of the
        // visible slide.
        if (target == _slideIndex) return;
        var ease = TimeSpan.FromMilliseconds(450);
        var show = _showingA ? SlideB : SlideA;
        var hide = _showingA ? SlideA : SlideB;
        show.Source = _slides[target];
        // Both 450 ms fades run together. The flag flips afterwards so the next call fades the
        // other image back in.
        show.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, ease));
        hide.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(1, 0, ease));
        _showingA = !_showingA;
        _slideIndex = target;
    }
    private void SlideClip_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Rebuilds the clip to the new size on every resize, rounding the slideshow corners with
        // an 8-pixel radius.
        SlideClip.Clip = new RectangleGeometry(new Rect(0, 0, e.NewSize.Width, e.NewSize.Height), 8, 8);
    }

    // ---------------- Notícias ----------------
    private async void SetupNews()
    {
        try
        {
            // A short-lived client with a 15-second timeout. A timeout, a non-success status or
            // any other exception leaves _bulletin null.
            using var http = new HttpClient() { Timeout = TimeSpan.FromSeconds(15) };
            http.DefaultRequestHeaders.UserAgent.ParseAdd("LannoNoLauncher/1.0");
            var content = await http.GetStringAsync(BulletinUrl);
            _bulletin = ParseBulletin(content);
        }
        catch { _bulletin = null; }
        // Marked as fetched even on failure, so the ticker still starts and shows the error line.
        _fetched = true;
        TryStartNews();
    }
    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        // Hooks ContentRendered from Loaded. Each render sets the flag and starts the ticker once
        // the bulletin has also arrived.
        ContentRendered += (_, _) => { _rendered = true; TryStartNews(); };
    }
    private void TryStartNews()
    {
        if (!_rendered || !_fetched) return;
        _bulletin ??= new List<BulletinItem> { new BulletinItem { Text = "Falha ao conectar!", Bold = true, Color = new SolidColorBrush(Color.FromRgb(0xFF, 0x6B, 0x6B)) } };
        // A bulletin containing only blank or # lines parses to an empty list, and the ticker then
        // stays empty.
        if (_bulletin.Count == 0) return;
        _newsIndex = 0;
        PlayNextNews();
    }
    private void PlayNextNews()
    {
        if (_bulletin == null || _bulletin.Count == 0) return;
        var item = _bulletin[_newsIndex];
        NewsText.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
        NewsText.Text = item.Text;
        NewsText.FontWeight = item.Bold ? System.Windows.FontWeights.Bold : System.Windows.FontWeights.Normal;
        NewsText.Foreground = item.Color ?? new SolidColorBrush(Color.FromArgb(0xF2, 0xFF, 0xFF, 0xFF));
        _currentLink = item.Link;
        NewsClip.Cursor = string.IsNullOrEmpty(_currentLink) ? null : Cursors.Hand;
        // Forces layout so ActualWidth reflects the new text before the scroll distance is
        // computed.
        NewsText.UpdateLayout();
        double tw = NewsText.ActualWidth, cw = NewsClip.ActualWidth;
        // Before the clip area is measured its width is zero. In that case this retries at idle
        // priority, and because the index has not advanced yet, the same item is retried.
        if (cw <= 0) { Dispatcher.BeginInvoke(new Action(PlayNextNews), DispatcherPriority.ApplicationIdle); return; }
        _newsIndex = (_newsIndex + 1) % _bulletin.Count;
        // Scrolls from just past the right edge until the text's right end leaves the left edge,
        // at a steady 110 pixels per second. For example, a 400-pixel text in a 700-pixel area
        // travels 1100 pixels in 10 seconds.
        double from = cw, to = -tw;
        double speed = 110;
        var anim = new DoubleAnimation(from, to, new Duration(TimeSpan.FromSeconds((from - to) / speed)));
        _newsClock = anim.CreateClock();
        // On completion it waits 100 ms and then plays the next item. The one-shot timer stops
        // itself on its first tick.
        _newsClock.Completed += (_, _) =>
        {
            var t = new DispatcherTimer { Interval = TimeSpan.FromSeconds(0.1) };
            t.Tick += (_, _) => { t.Stop(); PlayNextNews(); };
            t.Start();
        };
        NewsTransform.ApplyAnimationClock(TranslateTransform.XProperty, _newsClock);
        // Starts the new item paused if the mouse is still over the ticker.
        if (_newsHover) _newsClock.Controller?.Pause();
    }
    private void News_MouseEnter(object sender, MouseEventArgs e)
    {
        _newsHover = true;
        _newsClock?.Controller?.Pause();
    }
    private void News_MouseLeave(object sender, MouseEventArgs e)
    {
        _newsHover = false;
        _newsClock?.Controller?.Resume();
    }
    private void News_Click(object sender, MouseButtonEventArgs e)
    {
        // Opens only absolute http or https links, through the shell's default handler. Malformed
        // links and launch errors are ignored.
        if (!string.IsNullOrEmpty(_currentLink)
            && Uri.TryCreate(_currentLink, UriKind.Absolute, out var uri)
            && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
        {
            try { Process.Start(new ProcessStartInfo { FileName = uri.AbsoluteUri, UseShellExecute = true }); }
            catch { }
        }
    }
    /// <summary>
    /// Each line that is neither empty nor a # comment becomes one item, and leading bracket tags
    /// set its style. For example, "[bold][color=Red][link=URL] Hello" gives bold red "Hello"
    /// carrying that link.
    /// </summary>
    private static List<BulletinItem> ParseBulletin(string content)
    {
        var list = new List<BulletinItem>();
        // Normalizes CRLF and lone CR to LF so a single split handles any line ending.
        var lines = content.Replace("\r\n", "\n").Replace("\r", "\n").Split('\n');
        foreach (var raw in lines)
        {
            var line = raw.Trim();
            if (line.Length == 0 || line.StartsWith("#")) continue;
            var item = new BulletinItem();
            while (line.StartsWith("["))
            {
                var end = line.IndexOf(']');
                // An unclosed bracket stops tag parsing, and the rest of the line, bracket
                // included, is kept as text.
                if (end < 0) break;
                var tag = line.Substring(1, end - 1).Trim();
                line = line.Substring(end + 1).TrimStart();
                int eq = tag.IndexOf('=');
                // Keys are case-insensitive. A tag without = gets an empty value, and unknown keys
                // have no effect.
                string key = (eq >= 0 ? tag.Substring(0, eq) : tag).Trim().ToLowerInvariant();
                string val = eq >= 0 ? tag.Substring(eq + 1).Trim() : "";
                switch (key)
                {
                    case "bold": item.Bold = true; break;
                    case "link": item.Link = val; break;
                    case "color":
                        // Accepts any string WPF's BrushConverter understands, such as named
                        // colors or #RRGGBB. An invalid value leaves Color null, which means the
                        // default color.
                        try { item.Color = (Brush)new BrushConverter().ConvertFromString(val)!; } catch { }
                        break;
                }
            }
            item.Text = line;
            // A line made only of tags has no text left and is skipped.
            if (item.Text.Length > 0) list.Add(item);
        }
        return list;
    }
    /// <summary>
    /// One ticker line. A null Color falls back to nearly opaque white in PlayNextNews.
    /// </summary>
    private sealed class BulletinItem { public string Text = ""; public Brush? Color; public bool Bold; public string? Link; }

    // ---------------- settings ----------------
    private void LoadSettingsToUi()
    {
        // Rebuilds the options first so the index search below matches the current monitor list.
        BuildResolutionList();
        var s = LauncherSettings.Load(_settingsTargetId);
        // A saved size that is not among the options falls back to index 0, the 960 x 540 preset.
        int selected = 0;
        for (int i = 0; i < _resolutions.Count; i++)
            if (_resolutions[i].W == s.Width && _resolutions[i].H == s.Height) { selected = i; break; }
        ResCombo.SelectedIndex = selected;
        FullscreenToggle.IsChecked = s.Fullscreen;
        SoundToggle.IsChecked = s.Sound;
        MusicToggle.IsChecked = s.Music;
        // The feature toggle comes from the instance store, not from the per-instance settings.
        InstancesToggle.IsChecked = _instances.FeatureEnabled;
    }
    private void BuildResolutionList()
    {
        var (monW, monH) = GetMonitorResolution();
        _resolutions.Clear();
        foreach (var (w, h) in Presets) _resolutions.Add((w, h));
        // On a 1920 x 1080 monitor nothing is appended and that preset gets the monitor label. On
        // 2560 x 1440 a fifth entry is added.
        if (!_resolutions.Contains((monW, monH)))
            _resolutions.Add((monW, monH));
        ResCombo.Items.Clear();
        foreach (var (w, h) in _resolutions)
        {
            bool isMon = (w == monW && h == monH);
            ResCombo.Items.Add(isMon ? $"{w} x {h}  (monitor)" : $"{w} x {h}");
        }
    }
    private static (int W, int H) GetMonitorResolution()
    {
        // A zero window handle requests the whole screen's device context. The context is released
        // in finally, passing back the same zero handle.
        IntPtr hdc = GetDC(IntPtr.Zero);
        if (hdc != IntPtr.Zero)
        {
            try
            {
                int w = GetDeviceCaps(hdc, DESKTOPHORZRES);
                int h = GetDeviceCaps(hdc, DESKTOPVERTRES);
                if (w > 0 && h > 0) return (w, h);
            }
            finally { ReleaseDC(IntPtr.Zero, hdc); }
        }
        // Fallback used when no device context is obtained or it reports a non-positive size.
        return (1920, 1080);
    }
    private LauncherSettings ReadUiSettings()
    {
        // Defaults used when no combo item is selected.
        int w = 1920, h = 1080;
        int idx = ResCombo.SelectedIndex;
        if (idx >= 0 && idx < _resolutions.Count) { w = _resolutions[idx].W; h = _resolutions[idx].H; }
        // Comparing with true treats an unset, null toggle as off.
        return new LauncherSettings
        {
            Width = w, Height = h,
            Fullscreen = FullscreenToggle.IsChecked == true,
            Sound = SoundToggle.IsChecked == true,
            Music = MusicToggle.IsChecked == true
        };
    }
    private void SettingsBtn_Click(object sender, RoutedEventArgs e)
    {
        // The main settings button always edits instance "1". It shows the global sections that
        // Config_Click hides.
        _settingsFromInstances = false;
        _settingsTargetId = "1";
        LoadSettingsToUi();
        InstancesTogglePanel.Visibility = Visibility.Visible;
        ShortcutsPanel.Visibility = Visibility.Visible;
        SettingsSubtitle.Visibility = Visibility.Collapsed;
        SettingsOverlay.Visibility = Visibility.Visible;
    }
    private void SaveSettings_Click(object sender, RoutedEventArgs e)
    {
        ReadUiSettings().Save(_settingsTargetId);
        // Saves both the target instance's settings and the feature flag. The visibility pass that
        // follows may reset the selection to "1" if the feature was just turned off.
        _instances.FeatureEnabled = InstancesToggle.IsChecked == true;
        InstanceManager.Save(_instances);
        ApplyFeatureVisibility();
        CloseSettingsOverlay();
    }
    private void CloseSettings_Click(object sender, RoutedEventArgs e)
    {
        // Cancelling reloads from storage, discarding unsaved control changes before the overlay
        // hides.
        LoadSettingsToUi();
        CloseSettingsOverlay();
    }
    private void CloseSettingsOverlay()
    {
        SettingsOverlay.Visibility = Visibility.Collapsed;
        // The flag is cleared before returning to the instance list, so a later close from the
        // main settings button does not reopen it.
        if (_settingsFromInstances)
        {
            _settingsFromInstances = false;
            RefreshInstanceList();
            InstancesOverlay.Visibility = Visibility.Visible;
        }
    }

    // ---------------- atualização ----------------
    private async Task StartUpdateAsync()
    {
        // Also serves as the retry path: it resets the panel to an indeterminate bar and hides the
        // play bar until the update ends.
        RetryBtn.Visibility = Visibility.Collapsed;
        UpdateBar.Visibility = Visibility.Visible;
        UpdateBar.IsIndeterminate = true;
        UpdatePanel.Visibility = Visibility.Visible;
        ActionBar.Visibility = Visibility.Collapsed;

        // A Progress created here on the UI thread posts OnUpdateProgress back to that thread, so
        // the handler can touch controls.
        var progress = new Progress<UpdateProgress>(OnUpdateProgress);
        // The updater works on the launcher's own directory, with the trailing separator removed.
        string dir = AppContext.BaseDirectory.TrimEnd('\\', '/');
        UpdateResult result;
        // Any exception from creating or running the updater is treated as a failed update.
        try
        {
            var updater = new Updater(ManifestUrl, dir);
            result = await updater.RunAsync(progress);
        }
        catch { result = new UpdateResult { Success = false }; }

        // A launcher restart takes precedence over Success. The swap either exits the app or falls
        // back to showing the play bar.
        if (result.NeedsLauncherRestart)
        {
            DoLauncherSelfSwapAndRestart();
            return;
        }
        if (result.Success)
        {
            await ReleaseToPlayAsync();
        }
        else
        {
            UpdateBar.Visibility = Visibility.Collapsed;
            UpdateBar.IsIndeterminate = false;
            RetryBtn.Visibility = Visibility.Visible;
            ActionBar.Visibility = Visibility.Collapsed;
        }
    }
    private void RetryBtn_Click(object sender, RoutedEventArgs e) { _ = StartUpdateAsync(); }
    private async Task ReleaseToPlayAsync()
    {
        await Task.CompletedTask;
        UpdatePanel.Visibility = Visibility.Collapsed;
        ActionBar.Visibility = Visibility.Visible;
    }
    private void OnUpdateProgress(UpdateProgress up)
    {
        UpdateStatus.Text = up.Status;
        // A negative percent means unknown progress and switches the bar to indeterminate.
        // Otherwise the value is shown as given.
        if (up.Percent < 0) { UpdateBar.IsIndeterminate = true; return; }
        UpdateBar.IsIndeterminate = false;
        UpdateBar.Value = up.Percent;
    }
    private void DoLauncherSelfSwapAndRestart()
    {
        string dir = AppContext.BaseDirectory.TrimEnd('\\', '/');
        string exe = Path.Combine(dir, "Launcher.exe");
        // The replacement is looked for as Launcher.exe.new beside the running executable. Without
        // it the launcher simply continues to the play bar.
        string newExe = exe + ".new";
        if (!File.Exists(newExe))
        {
            UpdatePanel.Visibility = Visibility.Collapsed;
            ActionBar.Visibility = Visibility.Visible;
            return;
        }
        int pid = Environment.ProcessId;
        string cmdPath = Path.Combine(Path.GetTempPath(), "quarefen_launcher_swap.cmd");
        // A running executable cannot be overwritten, so the script polls once a second until this
        // process id is gone from tasklist. It then moves the new file over the old one, starts
        // it, and deletes itself.
        string script =
            "@echo off\r\n" +
            ":wait\r\n" +
            $"tasklist /fi \"PID eq {pid}\" | find \"{pid}\" >nul 2>&1 && (timeout /t 1 /nobreak >nul & goto wait)\r\n" +
            $"move /y \"{newExe}\" \"{exe}\" >nul 2>&1\r\n" +
            "start \"\" \"" + exe + "\"\r\n" +
            "del \"%~f0\" >nul 2>&1\r\n";
        try
        {
            File.WriteAllText(cmdPath, script);
            // The script runs hidden through cmd /c. The app shuts down right after, which lets
            // the script's wait loop end.
            Process.Start(new ProcessStartInfo
            {
                FileName = "cmd.exe",
                Arguments = "/c \"" + cmdPath + "\"",
                UseShellExecute = false,
                CreateNoWindow = true
            });
            Application.Current.Shutdown();
        }
        catch
        {
            // If writing or starting the script fails, the launcher stays on its current version
            // and still lets the user play.
            UpdatePanel.Visibility = Visibility.Collapsed;
            ActionBar.Visibility = Visibility.Visible;
        }
    }

    // ---------------- jogar / instâncias ----------------
    private void PlayBtn_Click(object sender, RoutedEventArgs e)
    {
        // With the feature on, Play opens the picker. With it off, Play always selects and
        // launches the main instance.
        if (_instances.FeatureEnabled)
        {
            RefreshInstanceList();
            InstancesOverlay.Visibility = Visibility.Visible;
        }
        else
        {
            _instances.SelectedId = "1";
            InstanceManager.Save(_instances);
            LaunchGame();
        }
    }

    private void LaunchGame()
    {
        // Refuses to start an instance that InstanceManager reports as already running.
        if (CurrentId != null && InstanceManager.IsRunning(CurrentId))
        {
            ShowError("Essa instância já está aberta. Feche-a antes, ou abra outra.");
            return;
        }
        // Loads and re-saves the chosen instance's settings, then writes its beta flag. The flag
        // defaults to false when the id is not in the list.
        LauncherSettings.Load(CurrentId).Save(CurrentId);
        var cur = _instances.Instances.FirstOrDefault(x => x.Id == CurrentId);
        InstanceManager.SetBetaFlag(CurrentId, cur?.Beta ?? false);

        string dir = AppContext.BaseDirectory;
        string gatePath = Path.Combine(dir, "start_protected_game.exe");
        string gameExe = Path.Combine(dir, "Heroes.exe");
        // Prefers the gate executable when present, otherwise the game executable itself.
        string launchExe = File.Exists(gatePath) ? gatePath : gameExe;
        if (!File.Exists(launchExe))
        {
            ShowError("Executável do jogo não encontrado em:\n" + dir);
            return;
        }
        // Both variables are set on the launcher's own process so that the child started below
        // inherits them.
        Environment.SetEnvironmentVariable("WZ_INSTANCE_DIR", InstanceManager.EnvValue(CurrentId), EnvironmentVariableTarget.Process);
        Environment.SetEnvironmentVariable("QUAREFEN_LAUNCH", "LAUNCH_GATE_TOKEN", EnvironmentVariableTarget.Process);
        try
        {
            Process.Start(new ProcessStartInfo { FileName = launchExe, WorkingDirectory = dir, UseShellExecute = true });
            // With the feature off, the launcher closes after a successful start. With it on, the
            // launcher stays open so other instances can be started.
            if (!_instances.FeatureEnabled)
            {
                Application.Current.Shutdown();
            }
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            // cancelado no UAC
        }
        catch (Exception ex)
        {
            ShowError("Falha ao iniciar o jogo:\n" + ex.Message);
        }
    }

    private void InstancesBtn_Click(object sender, RoutedEventArgs e)
    {
        RefreshInstanceList();
        InstancesOverlay.Visibility = Visibility.Visible;
    }
    private void CloseInstances_Click(object sender, RoutedEventArgs e)
    {
        InstancesOverlay.Visibility = Visibility.Collapsed;
    }

    /// <summary>Com o recurso desligado, garante que o foco esteja na principal.</summary>
    private void ApplyFeatureVisibility()
    {
        // Saves and reloads the settings controls only when the selection actually has to move
        // back to "1".
        if (!_instances.FeatureEnabled && CurrentId != "1")
        {
            _instances.SelectedId = "1";
            InstanceManager.Save(_instances);
            LoadSettingsToUi();
        }
        UpdateInstanceButton();
    }

    private void RefreshInstanceList()
    {
        // Silences the selection handler while the list is rebound, so restoring the selection
        // does not save the store or reload settings.
        _suppressInstSel = true;
        var rows = _instances.Instances.Select(x => new InstanceRow
        {
            Inst = x,
            Display = InstanceManager.DisplayLabel(x),
            CanRemove = x.Id != "1"
        }).ToList();
        InstanceList.ItemsSource = rows;
        // Reselects the current instance, or the first row if that instance is missing.
        InstanceList.SelectedItem = rows.FirstOrDefault(r => r.Inst.Id == CurrentId) ?? rows.FirstOrDefault();
        _suppressInstSel = false;
        // The button is gated by CanCreate, while NewInstance_Click still handles a null result
        // from Create.
        NewInstanceBtn.IsEnabled = InstanceManager.CanCreate(_instances);
    }

    private void InstanceList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_suppressInstSel) return;
        // A user pick makes that instance current, persists it, and loads its settings into the
        // overlay controls.
        if (InstanceList.SelectedItem is InstanceRow row)
        {
            _instances.SelectedId = row.Inst.Id;
            InstanceManager.Save(_instances);
            LoadSettingsToUi();
            UpdateInstanceButton();
        }
    }

    private void NewInstance_Click(object sender, RoutedEventArgs e)
    {
        var inst = InstanceManager.Create(_instances);
        // Create returns null when no further instance can be made. The message states a cap of
        // four.
        if (inst == null)
        {
            ShowError("Máximo de 4 instâncias.");
            return;
        }
        _instances.SelectedId = inst.Id;
        InstanceManager.Save(_instances);
        LoadSettingsToUi();
        UpdateInstanceButton();
        RefreshInstanceList();
    }

    private void RemoveInstance_Click(object sender, RoutedEventArgs e)
    {
        // Row buttons carry their InstanceRow as DataContext. Any other sender is ignored.
        if ((sender as FrameworkElement)?.DataContext is not InstanceRow row) return;
        string id = row.Inst.Id;
        // The main instance is never removed, matching the row's CanRemove flag.
        if (id == "1") return;
        if (InstanceManager.IsRunning(id))
        {
            ShowError("Essa instância está ABERTA. Feche o jogo dela antes de remover.");
            return;
        }
        // Deletion waits for the confirmation overlay. The label's line breaks are flattened for
        // the one-line prompt.
        _pendingRemoveId = id;
        ConfirmRemoveText.Text = "Tem certeza que deseja apagar a instância \"" + InstanceManager.DisplayLabel(row.Inst).Replace("\n", " · ") + "\"?";
        ConfirmRemoveOverlay.Visibility = Visibility.Visible;
    }
    private void ConfirmRemoveYes_Click(object sender, RoutedEventArgs e)
    {
        ConfirmRemoveOverlay.Visibility = Visibility.Collapsed;
        // Rechecks the pending id, since the dialog acts only on whatever the last remove click
        // stored.
        if (_pendingRemoveId == "" || _pendingRemoveId == "1") return;
        InstanceManager.Remove(_instances, _pendingRemoveId);
        InstanceManager.Save(_instances);
        _pendingRemoveId = "";
        UpdateInstanceButton();
        RefreshInstanceList();
    }
    private void ConfirmRemoveNo_Click(object sender, RoutedEventArgs e)
    {
        ConfirmRemoveOverlay.Visibility = Visibility.Collapsed;
    }

    private void OpenSelected_Click(object sender, RoutedEventArgs e)
    {
        if (InstanceList.SelectedItem is not InstanceRow row) return;
        // Makes the highlighted row current and persists it, so LaunchGame starts that instance.
        _instances.SelectedId = row.Inst.Id;
        InstanceManager.Save(_instances);
        LaunchGame();
    }

    private void Config_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not InstanceRow row) return;
        // Editing from a row targets that instance and hides the global toggle and shortcuts. The
        // instance overlay closes until the settings overlay is closed again.
        _settingsFromInstances = true;
        _settingsTargetId = row.Inst.Id;
        LoadSettingsToUi();
        InstancesTogglePanel.Visibility = Visibility.Collapsed;
        ShortcutsPanel.Visibility = Visibility.Collapsed;
        SettingsSubtitle.Text = InstanceManager.DisplayLabel(row.Inst).Replace("\n", " · ");
        SettingsSubtitle.Visibility = Visibility.Visible;
        InstancesOverlay.Visibility = Visibility.Collapsed;
        SettingsOverlay.Visibility = Visibility.Visible;
    }

    private void EditInstance_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not InstanceRow row) return;
        _renameId = row.Inst.Id;
        // Only custom names prefill the box. Default names start with an empty box.
        RenameBox.Text = row.Inst.Custom ? row.Inst.Name : "";
        RenameOverlay.Visibility = Visibility.Visible;
        RenameBox.Focus();
    }
    private void SaveRename_Click(object sender, RoutedEventArgs e)
    {
        // The box text is passed to Rename as typed.
        InstanceManager.Rename(_instances, _renameId, RenameBox.Text);
        InstanceManager.Save(_instances);
        RenameOverlay.Visibility = Visibility.Collapsed;
        UpdateInstanceButton();
        RefreshInstanceList();
    }
    private void CancelRename_Click(object sender, RoutedEventArgs e)
    {
        RenameOverlay.Visibility = Visibility.Collapsed;
    }

    /// <summary>Com o recurso ligado, o botão ao lado de JOGAR mostra a instância selecionada.</summary>
    private void UpdateInstanceButton()
    {
        var cur = _instances.Instances.FirstOrDefault(x => x.Id == CurrentId);
        // Falls back to a generic label when the selected id is not in the list.
        InstancesBtn.Content = cur == null ? "Instâncias" : InstanceManager.DisplayLabel(cur).Replace("\n", " · ");
        InstancesBtn.Visibility = _instances.FeatureEnabled ? Visibility.Visible : Visibility.Collapsed;
    }

    private static void ShowError(string message)
    {
        var mb = new Wpf.Ui.Controls.MessageBox { Title = "Bomb Heroes 2", Content = message, CloseButtonText = "OK" };
        // The dialog is not awaited, so callers return at once while it stays open.
        _ = mb.ShowDialogAsync();
    }
}
