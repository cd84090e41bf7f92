/*
 * Runs a three-step uninstall window: confirm, removing, then done. On a normal launch, the Next
 * button starts the visible removal phase on a worker thread and copies the exe to the temp folder
 * in parallel. Closing the window after that hands the rest to a final sweep started from the temp
 * copy. In cleanup mode the window skips confirmation and runs the full removal as soon as it
 * loads.
 */
using System;
using System.Threading.Tasks;
using System.Windows;

namespace LannoNo.Uninstall;

public partial class MainWindow : Wpf.Ui.Controls.FluentWindow
{
    private readonly bool _cleanupMode;
    private readonly string _dir;
    private readonly bool _purgeArg;
    /// <summary>
    /// Next_Click reads this to pick its action, and the window's own Next button is hidden in step
    /// 1, so that button cannot start removal a second time.
    /// </summary>
    private int _step; // 0 = confirm, 1 = removing, 2 = done

    public MainWindow(bool cleanupMode, string dir, bool purge)
    {
        InitializeComponent();
        _cleanupMode = cleanupMode;
        _dir = dir;
        _purgeArg = purge;

        DirText.Text = "O jogo será removido de:\n" + dir;

        if (_cleanupMode)
        {
            // Cleanup launch: jump straight to the removing step and run.
            UpdateStep(1);
            // The removal waits for Loaded, so the removing screen is on display before work
            // begins.
            Loaded += async (_, _) => await RunCleanupWindowedAsync();
        }
        else
        {
            UpdateStep(0);
        }
    }

    private void UpdateStep(int s)
    {
        _step = s;
        ConfirmPanel.Visibility = s == 0 ? Visibility.Visible : Visibility.Collapsed;
        RemovePanel.Visibility = s == 1 ? Visibility.Visible : Visibility.Collapsed;
        FinishPanel.Visibility = s == 2 ? Visibility.Visible : Visibility.Collapsed;
        StepTitle.Text = s == 0 ? "Desinstalar" : s == 1 ? "Desinstalando" : s == 2 ? "Concluído" : "";

        CancelBtn.Visibility = s == 0 ? Visibility.Visible : Visibility.Collapsed;
        NextBtn.Visibility = s == 1 ? Visibility.Collapsed : Visibility.Visible;
        NextBtn.Content = s == 0 ? "Desinstalar" : "Fechar";
    }

    private async void Next_Click(object sender, RoutedEventArgs e)
    {
        switch (_step)
        {
            case 0: await StartUninstallAsync(); break;
            case 2: Close(); break;
        }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => Close();

    private async Task StartUninstallAsync()
    {
        // The checkbox is read here on the UI thread because the worker thread below cannot touch
        // WPF controls.
        bool purge = PurgeChk.IsChecked == true;
        UpdateStep(1);

        var tempTask = Task.Run(() => Uninstaller.PrepareTempCopy());

        bool ok = await Task.Run(() => Uninstaller.RunVisiblePhase(_dir, purge,
            s => Dispatcher.Invoke(() => StatusText.Text = s)));

        _tempExe = await tempTask;
        // This flag is set only after the temp copy task has finished. If the copy failed,
        // _tempExe is null and StartFinalSweep falls back to a delayed rmdir.
        _sweepReady = true;

        if (!ok)
        {
            FinishText.Text = "Desinstalação concluída, mas alguns arquivos não puderam ser removidos.";
            FinishHint.Text = "Você pode apagar a pasta manualmente:\n" + _dir;
        }
        UpdateStep(2);
    }

    private string? _tempExe;
    private bool _sweepReady;

    protected override void OnClosed(EventArgs e)
    {
        base.OnClosed(e);
        // The flag is cleared first so the sweep starts at most once. Cleanup-mode windows never
        // set it, so the temp copy never launches another sweep.
        if (_sweepReady)
        {
            _sweepReady = false;
            Uninstaller.StartFinalSweep(_tempExe, _dir);
        }
    }

    private async Task RunCleanupWindowedAsync()
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        bool ok = await Task.Run(() => Uninstaller.Run(_dir, _purgeArg,
            s => Dispatcher.Invoke(() => StatusText.Text = s)));

        // Hold the "Removing" screen a minimum time so it is actually seen
        // even when the uninstall finishes quickly.
        int remaining = 1800 - (int)sw.ElapsedMilliseconds;
        // For example, if removal takes 500 ms the screen waits another 1300 ms. If it takes 1800
        // ms or more, there is no wait.
        if (remaining > 0)
            await Task.Delay(remaining);

        if (!ok)
        {
            FinishText.Text = "Desinstalação concluída, mas alguns arquivos não puderam ser removidos.";
            FinishHint.Text = "Você pode apagar a pasta manualmente:\n" + _dir;
        }
        UpdateStep(2);
    }
}
