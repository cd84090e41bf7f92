/*
 * Installs the game into a chosen folder in a fixed sequence. It extracts a bundled zip payload,
 * streams a large resource file over HTTP into a ".part" file and moves it into place, writes a
 * content-version marker, runs the anti-cheat setup elevated if it is present, creates the
 * optional shortcuts, and registers an uninstall entry under the current user. Every stage reports
 * through IProgress<InstallProgress>. Payload and download failures propagate to the caller, while
 * the anti-cheat, shortcut and registry steps swallow their exceptions so the install still
 * completes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace LannoNo.Setup;

/// <summary>
/// Each Report call in this code builds a fresh instance, so a report the UI thread has not yet
/// handled is never changed by a later one.
/// </summary>
public sealed class InstallProgress
{
    public string Status = "";
    public string Detail = "";
    /// <summary>
    /// The window reads any negative value as "switch the bar to indeterminate"; otherwise the
    /// value is a 0–100 percentage.
    /// </summary>
    public double Percent = -1; // -1 = indeterminado
}

/// <summary>Baixa e instala o Bomb Heroes 2 numa pasta escolhida pelo usuário.</summary>
public sealed class Installer
{
    // --- o que é baixado depois do app (assets.wzp) ---
    public const string WzpUrl =
        "https://downloads.example/update/windows/files/gameresources/assets.wzp";
    /// <summary>
    /// Relative paths use '/' and are converted to the OS separator with Replace before they are
    /// combined with the install folder.
    /// </summary>
    private const string WzpRelPath = "gameresources/assets.wzp";

    public const string LauncherExeName = "Launcher.exe";
    public const string EacProductId = "YOUR_EAC_PRODUCT_ID"; // produto do EasyAntiCheat do jogo

    // pasta do EAC que vem dentro do jogo instalado (precisa rodar como admin para registrar o serviço)
    private const string EacSetupRelPath = "EasyAntiCheat/EasyAntiCheat_EOS_Setup.exe";

    // versão BASE do conteúdo baixado pelo app
    public const string BaseContentVersion = "2.0.0";
    private const string ContentVerRelPath = "gameresources/content.ver";

    public const string DisplayVersion = "2.0.2"; // versão do setup em si (display do desinstalador)
    /// <summary>
    /// Written under HKEY_CURRENT_USER (see TryRegisterUninstall), so registering needs no
    /// elevation.
    /// </summary>
    private const string UninstallRegSubKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\LannoNo";
    private const string UninstallExeName = "Uninstall.exe";

    private readonly string _installDir;
    private static readonly HttpClient Http = CreateClient();
    /// <summary>
    /// Used for pt-BR number formatting, so sizes and speeds show a decimal comma, for example "1,5
    /// GB".
    /// </summary>
    private static readonly System.Globalization.CultureInfo Br =
        System.Globalization.CultureInfo.GetCultureInfo("pt-BR");

    private static HttpClient CreateClient()
    {
        var c = new HttpClient { Timeout = TimeSpan.FromHours(6) };
        c.DefaultRequestHeaders.UserAgent.ParseAdd("LannoNoSetup/1.0");
        return c;
    }

    public Installer(string installDir) => _installDir = installDir;

    public async Task RunAsync(IProgress<InstallProgress> p, bool desktopShortcut, bool startMenuShortcut)
    {
        Directory.CreateDirectory(_installDir);

        // 1) jogo leve (payload do instalador)
        p.Report(new InstallProgress { Status = "Instalando arquivos do jogo...", Percent = -1 });
        // Runs on the thread pool to keep the UI responsive; a missing payload throws here and
        // aborts the whole install before any download.
        await Task.Run(ExtractPayload);

        // 2) os dados do jogo — download único
        string wzpDest = Path.Combine(_installDir, WzpRelPath.Replace('/', Path.DirectorySeparatorChar));
        Directory.CreateDirectory(Path.GetDirectoryName(wzpDest)!);
        // The download goes to a temporary file, so the real path only appears once the body has
        // been fully read; FileMode.Create overwrites a leftover ".part" file on retry.
        string tmp = wzpDest + ".part";
        long total = 0, done = 0;
        // ResponseHeadersRead lets the body be streamed in 1 MiB chunks instead of being buffered
        // whole in memory.
        using (HttpResponseMessage resp = await Http.GetAsync(WzpUrl, HttpCompletionOption.ResponseHeadersRead))
        {
            resp.EnsureSuccessStatusCode();
            // Without a Content-Length the total is -1, so the percentage stays indeterminate and
            // the detail shows only the downloaded amount.
            total = resp.Content.Headers.ContentLength ?? -1;
            using Stream src = await resp.Content.ReadAsStreamAsync();
            using FileStream dst = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20);
            byte[] buf = new byte[1 << 20];
            Stopwatch sw = Stopwatch.StartNew();
            long lastMs = 0, lastBytes = 0;
            double speedBps = 0;
            int n;
            // Throttles reports to one every 400 ms unless forced; the speed is recomputed only
            // over windows longer than 0.1 s, and otherwise the previous speed is reused.
            void Emit(bool force)
            {
                long now = sw.ElapsedMilliseconds;
                if (!force && now - lastMs < 400) return;
                double dt = (now - lastMs) / 1000.0;
                // Example: 8 MiB received over a 0.5 s window gives 16 MiB/s, shown as "16,0
                // MB/s".
                if (dt > 0.1) { speedBps = (done - lastBytes) / dt; lastBytes = done; lastMs = now; }
                double pct = total > 0 ? done * 100.0 / total : -1;
                string detail = total > 0
                    ? $"{HumanSize(done)} de {HumanSize(total)}"
                    : HumanSize(done);
                if (speedBps > 0) detail += $"   •   {HumanSpeed(speedBps)}";
                if (total > 0 && speedBps > 1)
                {
                    string eta = Eta(total - done, speedBps);
                    if (eta.Length > 0) detail += $"   •   {eta}";
                }
                p.Report(new InstallProgress { Status = "Baixando recursos do jogo…", Detail = detail, Percent = pct });
            }
            while ((n = await src.ReadAsync(buf, 0, buf.Length)) > 0)
            {
                await dst.WriteAsync(buf, 0, n);
                done += n;
                Emit(false);
            }
            // The forced emit makes the last report show the full byte count even when the final
            // chunk arrived within the 400 ms throttle.
            Emit(true);
        }
        // File.Move does not overwrite here, so a file from an earlier install is deleted first.
        if (File.Exists(wzpDest)) File.Delete(wzpDest);
        File.Move(tmp, wzpDest);

        // 3) marca a versão base do conteúdo
        WriteContentVersion();

        // 4) instala o anti-cheat (EAC) que veio dentro do jogo, se existir
        TryInstallEac(p);

        // 5) atalhos (opcionais, escolhidos na tela de Opções)
        p.Report(new InstallProgress { Status = "Criando atalhos...", Percent = -1 });
        string launcherExe = Path.Combine(_installDir, LauncherExeName);
        if (desktopShortcut)
            TryCreateShortcut(Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Bomb Heroes 2.lnk"), launcherExe);
        if (startMenuShortcut)
            TryCreateShortcut(Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Bomb Heroes 2.lnk"), launcherExe);

        // 6) registra o jogo em "Aplicativos instalados" (desinstalação pelo Windows)
        TryRegisterUninstall(launcherExe);

        p.Report(new InstallProgress { Status = "Instalação concluída.", Percent = 100 });
    }

    /// <summary>
    /// Returns without writing anything if Uninstall.exe was not extracted, and swallows every
    /// other failure, since registration is not needed for the game to run.
    /// </summary>
    private void TryRegisterUninstall(string launcherExe)
    {
        try
        {
            string uninstExe = Path.Combine(_installDir, UninstallExeName);
            if (!File.Exists(uninstExe)) return; // só deve acontecer se a cópia do payload falhou
            long bytes = 0;
            try
            {
                // The sum includes the downloaded resource file, because this runs after the move
                // into place.
                foreach (string f in Directory.EnumerateFiles(_installDir, "*", SearchOption.AllDirectories))
                    bytes += new FileInfo(f).Length;
            }
            catch { /* só a estimativa de tamanho */ }
            using RegistryKey? key = Registry.CurrentUser.CreateSubKey(UninstallRegSubKey);
            if (key == null) return;
            key.SetValue("DisplayName", "Bomb Heroes 2");
            key.SetValue("DisplayVersion", DisplayVersion);
            key.SetValue("Publisher", "Bomb Heroes 2");
            key.SetValue("DisplayIcon", launcherExe + ",0");
            key.SetValue("InstallLocation", _installDir);
            key.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd"));
            key.SetValue("UninstallString", "\"" + uninstExe + "\"");
            key.SetValue("QuietUninstallString", "\"" + uninstExe + "\" --silent");
            if (bytes > 0)
                key.SetValue("EstimatedSize", (int)Math.Min(bytes / 1024, int.MaxValue), RegistryValueKind.DWord);
            // These flags hide the Modify and Repair options in Windows' installed-apps list.
            key.SetValue("NoModify", 1, RegistryValueKind.DWord);
            key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
        }
        catch { /* silencioso */ }
    }

    /// <summary>
    /// Entries with an empty Name are directory records and are skipped; overwrite is true, so
    /// reinstalling over an existing folder replaces the files.
    /// </summary>
    private void ExtractPayload()
    {
        using Stream? s = OpenPayload();
        if (s == null) throw new Exception("payload do instalador ausente");
        using ZipArchive zip = new ZipArchive(s, ZipArchiveMode.Read);
        foreach (ZipArchiveEntry e in zip.Entries)
        {
            if (string.IsNullOrEmpty(e.Name)) continue; // diretório
            string dest = Path.Combine(_installDir, e.FullName.Replace('/', Path.DirectorySeparatorChar));
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            e.ExtractToFile(dest, true);
        }
    }

    /// <summary>
    /// Prefers a payload.zip next to the executable and falls back to a resource embedded in the
    /// assembly; returns null if neither exists.
    /// </summary>
    private static Stream? OpenPayload()
    {
        // 1º: payload.zip ao lado do .exe
        string side = Path.Combine(AppContext.BaseDirectory, "payload.zip");
        if (File.Exists(side)) return File.OpenRead(side);
        // 2º: embutido como recurso no próprio .exe (distribuição de um arquivo só)
        return Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.zip");
    }

    /// <summary>
    /// Records the base content version as plain text, overwriting any existing marker.
    /// </summary>
    private void WriteContentVersion()
    {
        string verFile = Path.Combine(_installDir, ContentVerRelPath.Replace('/', Path.DirectorySeparatorChar));
        Directory.CreateDirectory(Path.GetDirectoryName(verFile)!);
        File.WriteAllText(verFile, BaseContentVersion);
    }

    /// <summary>
    /// Skipped silently if the setup file is absent; the "runas" verb with UseShellExecute triggers
    /// the elevation prompt, and declining it throws and is swallowed.
    /// </summary>
    private void TryInstallEac(IProgress<InstallProgress> p)
    {
        string setup = Path.Combine(_installDir, EacSetupRelPath.Replace('/', Path.DirectorySeparatorChar));
        if (!File.Exists(setup)) return;
        p.Report(new InstallProgress { Status = "Instalando o serviço anti-cheat (pode pedir permissão)...", Percent = -1 });
        try
        {
            // elevado (o registro do serviço EAC exige admin); instalação via product-id do jogo
            var psi = new ProcessStartInfo
            {
                FileName = setup,
                Arguments = "install " + EacProductId,
                WorkingDirectory = Path.GetDirectoryName(setup)!,
                UseShellExecute = true,
                Verb = "runas",
            };
            using Process? proc = Process.Start(psi);
            // Waits for the setup to exit, so shortcuts and registration happen only after it
            // finishes.
            proc?.WaitForExit();
        }
        catch { /* o jogo ainda pode abrir (sem EAC, mas tenta) */ }
    }

    // --- atalho .lnk via WScript.Shell (COM, sem dependência de lib) ---
    private static void TryCreateShortcut(string lnkPath, string targetExe)
    {
        try
        {
            // Returns null when the ProgID is not registered, in which case no shortcut is made.
            Type? t = Type.GetTypeFromProgID("WScript.Shell");
            if (t == null) return;
            dynamic shell = Activator.CreateInstance(t)!;
            dynamic sc = shell.CreateShortcut(lnkPath);
            sc.TargetPath = targetExe;
            sc.WorkingDirectory = Path.GetDirectoryName(targetExe)!;
            sc.IconLocation = targetExe + ",0";
            sc.Description = "Bomb Heroes 2";
            sc.Save();
        }
        catch { /* atalho é opcional */ }
    }

    // --- helpers de formatação ---
    private static string HumanSize(long bytes)
    {
        // Sizes of 1 GiB or more show one decimal in GB; 524,288,000 bytes shows as "500 MB".
        double gb = bytes / (1024.0 * 1024 * 1024);
        if (gb >= 1) return gb.ToString("0.0", Br) + " GB";
        return (bytes / (1024.0 * 1024)).ToString("0", Br) + " MB";
    }

    private static string HumanSpeed(double bps)
    {
        // Example: 512,000 B/s is below 1 MiB/s and shows as "500 KB/s".
        double mbps = bps / (1024.0 * 1024);
        if (mbps >= 1) return mbps.ToString("0.0", Br) + " MB/s";
        return (bps / 1024.0).ToString("0", Br) + " KB/s";
    }

    private static string Eta(long remainingBytes, double bps)
    {
        if (bps < 1) return "";
        // The integer cast truncates; for example, 7,500 s becomes "~2 h 5 min restantes".
        long secs = (long)(remainingBytes / bps);
        if (secs >= 3600) return $"~{secs / 3600} h {secs % 3600 / 60} min restantes";
        if (secs >= 60) return $"~{secs / 60} min restantes";
        return $"~{secs} s restantes";
    }
}
