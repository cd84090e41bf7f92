/*
 * Runs the four-step setup wizard: welcome, options, installing and done. _step chooses the
 * visible panel and buttons, and Next acts according to the current step. The install step runs an
 * Installer on the typed folder, sends its reports to the UI thread and, on failure, shows the
 * error and returns to the options step. Finish can start the launcher from the recorded folder
 * and then shuts the app down.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Win32;
using Wpf.Ui.Controls;

namespace LannoNo.Setup;

public partial class MainWindow : FluentWindow
{
    /// <summary>
    /// Step 2 hides Next, so the install cannot be started twice while it runs.
    /// </summary>
    private int _step; // 0 = bem-vindo, 1 = opções, 2 = instalando, 3 = concluído
    /// <summary>
    /// Set only after a successful install, so Finish never launches from a failed or partial
    /// folder.
    /// </summary>
    private string _installDir = "";

    public MainWindow()
    {
        InitializeComponent();
        PathBox.Text = DefaultInstallDir();
        UpdateStep(0);
    }

    /// <summary>
    /// A per-user folder under LocalApplicationData.
    /// </summary>
    private static string DefaultInstallDir() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                     "Programs", "Bomb Heroes 2");

    private void UpdateStep(int s)
    {
        _step = s;
        WelcomePanel.Visibility = s == 0 ? Visibility.Visible : Visibility.Collapsed;
        OptionsPanel.Visibility = s == 1 ? Visibility.Visible : Visibility.Collapsed;
        InstallPanel.Visibility = s == 2 ? Visibility.Visible : Visibility.Collapsed;
        FinishPanel.Visibility = s == 3 ? Visibility.Visible : Visibility.Collapsed;

        StepTitle.Text = s switch { 0 => "Bem-vindo(a)", 1 => "Opções de instalação", 2 => "Instalando", 3 => "Concluído", _ => "" };
        BackBtn.Visibility = s == 1 ? Visibility.Visible : Visibility.Collapsed;
        CancelBtn.Visibility = (s == 0 || s == 1) ? Visibility.Visible : Visibility.Collapsed;
        NextBtn.Visibility = s == 2 ? Visibility.Collapsed : Visibility.Visible;
        NextBtn.Content = s switch { 0 => "Avançar", 1 => "Instalar", 3 => "Concluir", _ => "Avançar" };
    }

    /// <summary>
    /// Step 2 has no case because Next is hidden then.
    /// </summary>
    private async void Next_Click(object sender, RoutedEventArgs e)
    {
        switch (_step)
        {
            case 0:
                UpdateStep(1);
                break;
            case 1:
                await StartInstallAsync();
                break;
            case 3:
                Finish();
                break;
        }
    }

    private void Back_Click(object sender, RoutedEventArgs e)
    {
        if (_step == 1) UpdateStep(0);
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => Application.Current.Shutdown();

    private void Browse_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFolderDialog { Title = "Escolha onde instalar o Bomb Heroes 2" };
        if (dlg.ShowDialog() == true)
            PathBox.Text = Path.Combine(dlg.FolderName, "Bomb Heroes 2");
    }

    private async Task StartInstallAsync()
    {
        // Trimmed before the emptiness check, so a path made only of spaces is rejected.
        string dir = PathBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(dir))
        {
            ShowMsg("Escolha uma pasta de instalação.");
            return;
        }

        UpdateStep(2);
        InstallStatus.Text = "Preparando...";
        InstallBar.IsIndeterminate = true;
        // Progress<T> captures the UI synchronization context here, so OnInstallProgress runs on
        // the UI thread even for reports made from worker threads.
        var progress = new Progress<InstallProgress>(OnInstallProgress);

        try
        {
            var installer = new Installer(dir);
            await installer.RunAsync(progress, DesktopChk.IsChecked == true, StartMenuChk.IsChecked == true);
            _installDir = dir;
            UpdateStep(3);
        }
        catch (Exception ex)
        {
            ShowMsg("Não foi possível concluir a instalação:\n\n" + ex.Message +
                    "\n\nVerifique sua conexão e o espaço em disco e tente novamente.");
            // Goes back to the options step so the user can retry; files already written stay in
            // the folder.
            UpdateStep(1);
        }
    }

    private void OnInstallProgress(InstallProgress p)
    {
        InstallStatus.Text = p.Status;
        InstallDetail.Text = p.Detail;
        InstallDetail.Visibility = string.IsNullOrEmpty(p.Detail) ? Visibility.Collapsed : Visibility.Visible;
        // Negative values switch the bar to indeterminate; otherwise the int cast truncates, so
        // 99.7 shows as "99%".
        if (p.Percent < 0)
        {
            InstallBar.IsIndeterminate = true;
            InstallPercent.Text = "";
        }
        else
        {
            InstallBar.IsIndeterminate = false;
            InstallBar.Value = p.Percent;
            InstallPercent.Text = ((int)p.Percent) + "%";
        }
    }

    private void Finish()
    {
        // Launches only when the box is checked and an install has succeeded; a failed start is
        // ignored and the app still closes.
        if (LaunchChk.IsChecked == true && !string.IsNullOrEmpty(_installDir))
        {
            try
            {
                string exe = Path.Combine(_installDir, Installer.LauncherExeName);
                if (File.Exists(exe))
                    Process.Start(new ProcessStartInfo { FileName = exe, WorkingDirectory = _installDir, UseShellExecute = false });
            }
            catch { /* se não abrir, segue */ }
        }
        Application.Current.Shutdown();
    }

    private static void ShowMsg(string message) =>
        new Wpf.Ui.Controls.MessageBox
        {
            Title = "Bomb Heroes 2 — Instalador",
            Content = message,
            CloseButtonText = "OK",
        }.ShowDialogAsync();
}
