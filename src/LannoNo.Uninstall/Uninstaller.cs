using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Microsoft.Win32;

namespace LannoNo.Uninstall;

public static class Uninstaller
{
    /// <summary>
    /// Names are given without ".exe", as GetProcessesByName expects.
    /// </summary>
    private static readonly string[] GameProcesses =
        { "Heroes", "start_protected_game", "Launcher", "wzvoice", "wzphotopick" };

    private const string EacProductId = "YOUR_EAC_PRODUCT_ID";
    private const string EacSetupRelPath = @"EasyAntiCheat\EasyAntiCheat_EOS_Setup.exe";
    private const string UninstallRegSubKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\LannoNo";
    private const string ShortcutName = "Bomb Heroes 2.lnk";

    /// <summary>
    /// Closes the game, removes the anti-cheat service and every per-user entry
    /// (shortcuts, Add/Remove registration, optionally local app data), then the
    /// game files one by one (this exe excepted), keeping each step on screen ~3s.
    /// Returns true when every entry was removed.
    /// </summary>
    public static bool RunVisiblePhase(string installDir, bool purge, Action<string>? status)
    {
        var sw = Stopwatch.StartNew();
        long shownAt = 0;          // when the step currently on screen appeared
        bool any = false;

        void Step(string text)
        {
            // The previous step must have stayed up for at least 3s before
            // the next one replaces it.
            if (any)
            {
                // For example, a step shown at 1000 ms and replaced at 2200 ms sleeps another 1800
                // ms.
                int rest = 3000 - (int)(sw.ElapsedMilliseconds - shownAt);
                if (rest > 0) Thread.Sleep(rest);
            }
            status?.Invoke(text);
            shownAt = sw.ElapsedMilliseconds;
            any = true;
        }

        Step("Fechando o jogo...");
        KillGameProcesses(installDir);
        Thread.Sleep(600);

        Step("Removendo o serviço anti-cheat (pode pedir permissão)...");
        TryUninstallEac(installDir);

        Step("Removendo atalhos...");
        TryDeleteShortcut(Environment.SpecialFolder.DesktopDirectory);
        TryDeleteShortcut(Environment.SpecialFolder.Programs);
        try { Registry.CurrentUser.DeleteSubKeyTree(UninstallRegSubKey, throwOnMissingSubKey: false); }
        catch { }

        if (purge)
        {
            Step("Apagando dados locais...");
            string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // The game's local data folder.
            TryDeleteTree(Path.Combine(localAppData, "Heroes"));
        }

        // File-by-file removal so progress can be shown per item.
        string selfPath = Environment.ProcessPath ?? "";
        bool complete = true;
        string[] entries;
        // If the folder cannot be listed, this returns false even though the earlier per-user
        // entries are already gone.
        try { entries = Directory.GetFileSystemEntries(installDir); }
        catch { return false; }

        int total = entries.Length, current = 0;
        Step($"Removendo arquivos do jogo... (0/{total})");
        foreach (var entry in entries)
        {
            current++;
            // Per-item updates bypass Step, so each file does not add a 3-second pause.
            status?.Invoke($"Removendo arquivos do jogo... ({current}/{total})");
            // The running exe is skipped here and counted neither as failed nor as removed.
            if (string.Equals(entry, selfPath, StringComparison.OrdinalIgnoreCase))
                continue; // remove ourselves last, by the final sweep process
            bool done = false;
            // Up to three tries per entry, 700 ms apart, killing game processes again before each
            // retry.
            for (int attempt = 0; attempt < 3 && !done; attempt++)
            {
                if (attempt > 0)
                {
                    Thread.Sleep(700);
                    KillGameProcesses(installDir); // something may have re-spawned
                }
                // File.Exists is false for folders, so folders go to TryDeleteTree, which also
                // reports an entry that has already vanished as removed.
                done = File.Exists(entry) ? TryDeleteFile(entry) : TryDeleteTree(entry);
            }
            complete &= done;
        }

        // Guarantee the final step the full pause too.
        int rest2 = 3000 - (int)(sw.ElapsedMilliseconds - shownAt);
        if (rest2 > 0) Thread.Sleep(rest2);

        return complete;
    }

    /// <summary>
    /// Kills leftover processes, uninstalls the EAC drivers, deletes shortcuts
    /// and registry entries, and removes <paramref name="installDir"/>.
    /// Must be run from OUTSIDE <paramref name="installDir"/> (a copy in %TEMP%).
    /// Invokes <paramref name="status"/> with a short description of each step.
    /// Returns true when the directory was fully removed.
    /// </summary>
    public static bool Run(string installDir, bool purge, Action<string>? status)
    {
        status?.Invoke("Fechando o jogo...");
        KillGameProcesses(installDir);
        Thread.Sleep(800); // give the kernel drivers a moment to release handles

        status?.Invoke("Removendo o serviço anti-cheat...");
        TryUninstallEac(installDir);

        status?.Invoke("Removendo atalhos...");
        TryDeleteShortcut(Environment.SpecialFolder.DesktopDirectory);
        TryDeleteShortcut(Environment.SpecialFolder.Programs);
        try { Registry.CurrentUser.DeleteSubKeyTree(UninstallRegSubKey, throwOnMissingSubKey: false); }
        catch { }

        if (purge)
        {
            status?.Invoke("Apagando dados locais...");
            string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // The game's local data folder.
            TryDeleteTree(Path.Combine(localAppData, "Heroes"));
        }

        status?.Invoke("Removendo arquivos do jogo...");
        // Handles may still be open for a while after the anti-cheat uninstall;
        // retry, killing the game processes again between attempts.
        bool removed = false;
        // Up to six tries, 900 ms apart, so this adds at most 4.5 s of pauses plus the kills.
        for (int i = 0; i < 6 && !removed; i++)
        {
            if (i > 0)
            {
                Thread.Sleep(900);
                KillGameProcesses(installDir);
            }
            removed = TryDeleteTree(installDir);
        }
        return removed;
    }

    /// <summary>
    /// Copies the running exe into the OS temp dir so it can delete
    /// <paramref name="installDir"/> without holding its own file handle.
    /// Returns the temp copy path, or null on failure.
    /// </summary>
    public static string? PrepareTempCopy()
    {
        try
        {
            string self = Environment.ProcessPath!;
            string tempExe = Path.Combine(Path.GetTempPath(), "BH2Uninstall.exe");
            // Uses a fixed name in the temp folder; if that file cannot be written, a second name
            // is tried once.
            try { File.Copy(self, tempExe, overwrite: true); }
            catch
            {
                tempExe = Path.Combine(Path.GetTempPath(), "BH2Uninstall2.exe");
                File.Copy(self, tempExe, overwrite: true);
            }
            return tempExe;
        }
        catch { return null; }
    }

    /// <summary>
    /// Fire-and-forget: starts the temp copy silently in cleanup mode so it
    /// removes whatever is still left in <paramref name="installDir"/> (this exe
    /// included). Without a temp copy, falls back to a delayed rmdir.
    /// </summary>
    public static void StartFinalSweep(string? tempExe, string installDir)
    {
        try
        {
            if (!string.IsNullOrEmpty(tempExe) && File.Exists(tempExe))
            {
                var psi = new ProcessStartInfo
                {
                    FileName = tempExe,
                    WorkingDirectory = Path.GetTempPath(),
                    UseShellExecute = false,
                };
                // ArgumentList quotes each item, so a folder with spaces arrives as one argument.
                // --purge is never passed here, because local data was already handled in the
                // visible phase.
                psi.ArgumentList.Add("--cleanup");
                psi.ArgumentList.Add(installDir);
                psi.ArgumentList.Add("--silent");
                Process.Start(psi);
            }
            else if (installDir.IndexOf('%') < 0)
            {
                // Fallback: ping-based delay then rmdir with no visible window.
                Process.Start(new ProcessStartInfo
                {
                    FileName = "cmd.exe",
                    Arguments = $"/c ping -n 4 127.0.0.1 >nul & rd /s /q \"{installDir}\"",
                    WorkingDirectory = Path.GetTempPath(),
                    UseShellExecute = false,
                    CreateNoWindow = true,
                });
            }
        }
        catch { }
    }

    /// <summary>
    /// Launcher/installer path: start a detached temp copy that cleans up
    /// <paramref name="installDir"/>. Returns true if it was launched.
    /// The caller must close itself afterwards.
    /// </summary>
    public static bool RelaunchFromTemp(string installDir, bool purge, bool silent)
    {
        string? tempExe = PrepareTempCopy();
        // Without a temp copy nothing is launched and the caller keeps running.
        if (tempExe == null) return false;
        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = tempExe,
                WorkingDirectory = Path.GetTempPath(),
                UseShellExecute = false,
            };
            psi.ArgumentList.Add("--cleanup");
            psi.ArgumentList.Add(installDir);
            if (purge) psi.ArgumentList.Add("--purge");
            if (silent) psi.ArgumentList.Add("--silent");
            Process.Start(psi);
            return true;
        }
        catch { return false; }
    }

    private static void KillGameProcesses(string installDir)
    {
        int selfPid = Environment.ProcessId; // never kill the running uninstaller
        foreach (string name in GameProcesses)
        {
            foreach (var p in Process.GetProcessesByName(name))
            {
                try
                {
                    if (p.Id == selfPid) continue;
                    // Reading MainModule can throw for processes this one cannot open; the catch
                    // skips them.
                    string? path = p.MainModule?.FileName;
                    if (path == null) continue;
                    // The trailing separator stops a folder such as C:\Game from matching
                    // processes under C:\Games.
                    if (!path.StartsWith(installDir.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase))
                        continue; // spawned outside this install — leave it alone
                    p.Kill(entireProcessTree: true);
                    // Waits for a bounded time, so one stuck process cannot hang the uninstall.
                    p.WaitForExit(4000);
                }
                catch { }
                finally { p.Dispose(); }
            }
        }
    }

    private static void TryUninstallEac(string installDir)
    {
        try
        {
            string exe = Path.Combine(installDir, EacSetupRelPath);
            if (!File.Exists(exe)) return;
            using var p = Process.Start(new ProcessStartInfo
            {
                FileName = exe,
                Arguments = $"uninstall {EacProductId}",
                WorkingDirectory = Path.GetDirectoryName(exe),
                UseShellExecute = true, // needed for the "runas" elevation prompt
                Verb = "runas",
                WindowStyle = ProcessWindowStyle.Hidden,
            });
            // Declining the elevation prompt makes Process.Start throw, which the catch absorbs.
            // Otherwise this waits up to 90 s for the setup to finish.
            p?.WaitForExit(90_000);
        }
        catch { }
    }

    private static void TryDeleteShortcut(Environment.SpecialFolder folder)
    {
        try
        {
            string lnk = Path.Combine(Environment.GetFolderPath(folder), ShortcutName);
            if (File.Exists(lnk)) File.Delete(lnk);
        }
        catch { }
    }

    private static bool TryDeleteFile(string path)
    {
        try
        {
            // Clearing read-only first, because File.Delete refuses read-only files.
            File.SetAttributes(path, FileAttributes.Normal);
            File.Delete(path);
            return true;
        }
        catch { return false; }
    }

    private static bool TryDeleteTree(string dir)
    {
        try
        {
            // A folder that is already missing counts as removed.
            if (!Directory.Exists(dir)) return true;
            foreach (var f in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories))
            {
                // Clears read-only on every nested file so the recursive delete is not blocked by
                // them.
                try { File.SetAttributes(f, FileAttributes.Normal); } catch { }
            }
            Directory.Delete(dir, recursive: true);
            // Reports success only if the folder is really gone afterwards.
            return !Directory.Exists(dir);
        }
        catch { return false; }
    }
}
