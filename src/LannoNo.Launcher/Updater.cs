using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace LannoNo.Launcher;

/// <summary>Progresso do auto-update — 100% on-the-fly (baixa, verifica SHA, aplica).</summary>
public sealed class UpdateProgress
{
    public UpdatePhase Phase;
    public string Status = "";
    public double Percent = -1;   // -1 = indeterminado
}

/// <summary>
/// Success is false only when RunAsync caught an exception. NeedsLauncherRestart is only set
/// together with Success = true.
/// </summary>
public sealed class UpdateResult
{
    public bool Success;
    /// <summary>true quando um arquivo do próprio launcher foi baixado:
    /// o processo atual não consegue substituir seus próprios arquivos, então o caller deve reiniciar
    /// para concluir a aplicação.</summary>
    public bool NeedsLauncherRestart;
}

/// <summary>
/// Size is -1 when the manifest's size attribute is missing or not a number, and Sha256 may be
/// empty. RunAsync rejects either one unless the path is assets.wzp.
/// </summary>
internal sealed record UpdateFile(string Path, long Size, string Sha256, bool IsLauncher);

/// <summary>Entrada <c>&lt;Pack&gt;</c> do manifest: um pacote WZP cumulativo novo (#version) a ser
/// incorporado ao <c>assets.wzp</c>. Apenas packs com versão maior que a do cliente são aplicados.</summary>
internal sealed record UpdatePack(string Version, string Path, long Size, string Sha256);

internal sealed class UpdateManifest
{
    public string Version = "";
    public List<UpdateFile> Files = new();
    /// <summary>Versão de conteúdo (#version) base do release — usada quando não há versão local.</summary>
    public string ContentBase = "";
    /// <summary>Packs cumulativos — o cliente aplica os que estão acima da sua versão local, em ordem.</summary>
    public List<UpdatePack> Packs = new();
}

/// <summary>
/// Auto-update do launcher. Lê o manifest XML (HTTPS): compara tamanho e SHA256 dos arquivos,
/// baixa apenas os divergentes de files/ (ao lado do manifest) e substitui on-the-fly.
/// Arquivos do launcher são marcados launcher="true" e ficam como .new até o reinício.
/// </summary>
public sealed class Updater
{
    /// <summary>
    /// One client is shared by every Updater. Its 60-minute timeout has to fit large files, so the
    /// manifest fetch gets its own 20-second token instead.
    /// </summary>
    private static readonly HttpClient Http = CreateClient();
    /// <summary>
    /// Non-launcher files above 64 MiB (67,108,864 bytes) are checked by size only, so a changed
    /// file of the same size is not detected.
    /// </summary>
    private const long HashLimitBytes = 64L * 1024 * 1024;

    private readonly string _manifestUrl;
    private readonly string _installDir;
    private readonly Uri _filesBase;

    private static HttpClient CreateClient()
    {
        var c = new HttpClient { Timeout = TimeSpan.FromMinutes(60) };
        c.DefaultRequestHeaders.UserAgent.ParseAdd("LannoNoLauncher/1.0");
        return c;
    }

    public Updater(string manifestUrl, string installDir)
    {
        // Hardening: o manifest DECLARA os hashes, então ele tem que chegar autenticado/integro —
        // exige HTTPS (qualquer outro esquema estaria abrindo caminho pra MITM trocar o manifest).
        var mu = new Uri(manifestUrl);
        if (mu.Scheme != Uri.UriSchemeHttps)
            throw new Exception("manifest precisa ser HTTPS");

        _manifestUrl = manifestUrl;
        _installDir = installDir;
        var path = mu.GetLeftPart(UriPartial.Path);
        var slash = path.LastIndexOf('/');
        if (slash >= 0) path = path[..(slash + 1)];
        _filesBase = new Uri(path + "files/");
    }

    /// <summary>
    /// Wiped and recreated before every download round and deleted afterwards, so nothing kept here
    /// survives a run.
    /// </summary>
    private string TmpDir => Path.Combine(_installDir, ".bh2_update_tmp");

    private string Local(string rel) => Path.Combine(_installDir, rel.Replace('/', Path.DirectorySeparatorChar));

    public async Task<UpdateResult> RunAsync(IProgress<UpdateProgress> p)
    {
        // Any exception below ends in an Error report and Success = false. Files replaced before
        // the failure stay replaced.
        try
        {
            if (File.Exists(Path.Combine(_installDir, "no_autoupdate.flag")))
            {
                p.Report(new UpdateProgress { Phase = UpdatePhase.Done, Status = "Auto-update desativado (modo dev).", Percent = 100 });
                return new UpdateResult { Success = true };
            }

            p.Report(new UpdateProgress { Phase = UpdatePhase.Checking, Status = "Verificando atualização...", Percent = -1 });
            var manifest = await DownloadManifestAsync();

            p.Report(new UpdateProgress { Phase = UpdatePhase.Verifying, Status = "Verificando arquivos...", Percent = -1 });
            var toDownload = new List<UpdateFile>();
            // assets.wzp sai SEMPRE da cadeia de packs (aplicado mais abaixo) — nunca é baixado de
            // manifest.Files mesmo que algum manifest o liste.
            await Task.Run(() =>
            {
                // Checks go from cheapest to dearest: existence, then length, then a full hash.
                foreach (var f in manifest.Files)
                {
                    // assets.wzp is skipped before validation, so a malformed assets entry never
                    // fails the run.
                    if (IsAssetsPack(f.Path)) continue;
                    // One bad entry aborts the whole update before anything is downloaded.
                    if (string.IsNullOrEmpty(f.Sha256) || f.Size < 0)
                        throw new Exception("entrada inválida no manifest: " + f.Path);
                    var l = Local(f.Path);
                    if (!File.Exists(l)) { toDownload.Add(f); continue; }
                    if (new FileInfo(l).Length != f.Size) { toDownload.Add(f); continue; }
                    if (f.Size > HashLimitBytes && !f.IsLauncher) continue; // arquivos grandes não verificados por hash
                    if (!string.Equals(Sha256File(l), f.Sha256, StringComparison.OrdinalIgnoreCase))
                        toDownload.Add(f);
                }
            });

            // doneBytes counts bytes actually received. With files of 10, 20 and 70 MB, finishing
            // the first shows 10%. A file longer than declared can push this past 100%, and the
            // size check below then fails it.
            long totalBytes = toDownload.Sum(f => f.Size), doneBytes = 0;
            bool launcherChanged = false;
            if (toDownload.Count > 0)
            {
                // Leftovers from an interrupted run are removed. If the delete fails,
                // CreateDirectory simply reuses the folder.
                if (Directory.Exists(TmpDir))
                { try { Directory.Delete(TmpDir, true); } catch { } }
                Directory.CreateDirectory(TmpDir);

                int idx = 0;
                foreach (var f in toDownload)
                {
                    idx++;
                    string label = $"Baixando atualização ({idx}/{toDownload.Count})...";
                    // Separators are flattened so every temp file sits directly in TmpDir:
                    // "data/x.dll" becomes "data_x.dll.part".
                    var tmp = Path.Combine(TmpDir, f.Path.Replace('/', '_').Replace('\\', '_') + ".part");
                    await DownloadFileAsync(new Uri(_filesBase, f.Path), tmp,
                        add =>
                        {
                            doneBytes += add;
                            double pct = totalBytes > 0 ? doneBytes * 100.0 / totalBytes : -1;
                            p.Report(new UpdateProgress { Phase = UpdatePhase.Downloading, Status = label, Percent = pct });
                        });

                    // Valida tamanho + SHA256 antes de aplicar (nada corrompido pode ser aplicado)
                    if (new FileInfo(tmp).Length != f.Size)
                        throw new Exception("tamanho divergente em " + f.Path);
                    var sha = await Task.Run(() => Sha256File(tmp));
                    if (!string.Equals(sha, f.Sha256, StringComparison.OrdinalIgnoreCase))
                        throw new Exception("hash divergente em " + f.Path);

                    // Launcher files are never overwritten in place. The ".new" copy goes next to
                    // the target, and the content packs wait for the next run.
                    if (f.IsLauncher)
                    {
                        // Arquivo do launcher está em uso pelo próprio processo — staged como .new,
                        // aplicado no reinício do launcher
                        SafeReplace(tmp, Local(f.Path) + ".new");
                        launcherChanged = true;
                    }
                    else
                    {
                        ApplyFile(tmp, Local(f.Path));
                    }
                }

                try { Directory.Delete(TmpDir, true); } catch { }
                // Launcher baixado: o caller reinicia o launcher (aplica o .new) ANTES de atualizar
                // o conteúdo, para o conteúdo não ficar misturado ao exe antigo.
                if (launcherChanged)
                {
                    p.Report(new UpdateProgress { Phase = UpdatePhase.LauncherRestart, Status = "Concluindo atualização do launcher...", Percent = 100 });
                    return new UpdateResult { Success = true, NeedsLauncherRestart = true };
                }
            }

            // Conteúdo do jogo: assets.wzp atualiza INCREMENTALMENTE via packs cumulativos
            // #version aplicados em ordem, cada um validado por SHA e fundido no arquivo local.
            await ApplyContentUpdatesAsync(manifest, p);

            p.Report(new UpdateProgress { Phase = UpdatePhase.Done, Status = "Pronto para jogar.", Percent = 100 });
            return new UpdateResult { Success = true };
        }
        catch (Exception)
        {
            // Update é best-effort: mensagem amigável na tela, sem Message técnica.
            p.Report(new UpdateProgress { Phase = UpdatePhase.Error, Status = "Não foi possível verificar a atualização.\nVerifique sua conexão e tente novamente.", Percent = 0 });
            return new UpdateResult { Success = false };
        }
    }

    /// <summary>
    /// Throws on bad XML or a traversal path anywhere in the manifest, which fails the whole
    /// update.
    /// </summary>
    private async Task<UpdateManifest> DownloadManifestAsync()
    {
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        string xml = await Http.GetStringAsync(_manifestUrl, cts.Token);
        var root = XDocument.Parse(xml).Root ?? throw new Exception("manifest sem raiz");
        var m = new UpdateManifest
        {
            // Version é informativo — SEM efeito na verificação (só os SHA256 decidem).
            Version = (string?)root.Attribute("version") ?? "",
        };
        foreach (var fe in root.Elements("File"))
        {
            // An entry with a blank or missing path is dropped without error. The check below
            // rejects ".." anywhere, even inside a name like "a..b", as well as any colon or
            // leading slash.
            string path = ((string?)fe.Attribute("path") ?? "").Trim();
            if (path.Length == 0) continue;
            // Hardening: path do manifest é relativo e sandboxado à instalação (impede path traversal
            // via manifest, ex: "../../Windows/xxx" — não pode escapar do _installDir).
            if (path.Contains("..") || path.Contains(':') || path.StartsWith("/") || path.StartsWith("\\"))
                throw new Exception("path inválido no manifest: " + path);
            long size = long.TryParse((string?)fe.Attribute("size"), out long parsedSize) ? parsedSize : -1;
            string sha = ((string?)fe.Attribute("sha256") ?? "").Trim();
            string lv = ((string?)fe.Attribute("launcher") ?? "").Trim();
            // Only "1" or "true" (in any case) mark a launcher file. Any other value means false.
            bool launcher = lv == "1" || lv.ToLowerInvariant() == "true";
            m.Files.Add(new UpdateFile(path, size, sha, launcher));
        }

        // <Content base>: versão de conteúdo base + packs cumulativos.
        var content = root.Element("Content");
        if (content != null)
        {
            m.ContentBase = ((string?)content.Attribute("base") ?? "").Trim();
            foreach (var pe in content.Elements("Pack"))
            {
                string pv = ((string?)pe.Attribute("version") ?? "").Trim();
                string ppath = ((string?)pe.Attribute("path") ?? "").Trim();
                // A pack missing its version or path is dropped silently. A missing size or sha256
                // is rejected later in ApplyContentUpdatesAsync.
                if (pv.Length == 0 || ppath.Length == 0) continue;
                // Mesma higiene de path do <File>: sem traversal
                if (ppath.Contains("..") || ppath.Contains(':') || ppath.StartsWith("/") || ppath.StartsWith("\\"))
                    throw new Exception("path inválido no manifest (Pack): " + ppath);
                long psize = long.TryParse((string?)pe.Attribute("size"), out long parsedPsize) ? parsedPsize : -1;
                string psha = ((string?)pe.Attribute("sha256") ?? "").Trim();
                m.Packs.Add(new UpdatePack(pv, ppath, psize, psha));
            }
        }
        return m;
    }

    private static async Task DownloadFileAsync(Uri url, string dest, Action<long> onBytes)
    {
        // ResponseHeadersRead streams the body in 1 MiB chunks instead of buffering it. A non-2xx
        // status throws, and a partial file is left for the next TmpDir wipe.
        using var resp = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
        resp.EnsureSuccessStatusCode();
        using var src = await resp.Content.ReadAsStreamAsync();
        using var dst = new FileStream(dest, FileMode.Create, FileAccess.Write, FileShare.None, 1024 * 1024);
        var buf = new byte[1 << 20];
        int n;
        while ((n = await src.ReadAsync(buf, 0, buf.Length)) > 0)
        {
            await dst.WriteAsync(buf, 0, n);
            onBytes(n);
        }
    }

    private static string Sha256File(string path)
    {
        using var sha = SHA256.Create();
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024);
        // Returns uppercase hex. Callers compare ignoring case, so the manifest may use either
        // case.
        return Convert.ToHexString(sha.ComputeHash(fs));
    }

    private static void ApplyFile(string tmp, string dest)
    {
        var d = Path.GetDirectoryName(dest);
        // Creates parent folders for files that are new in a subfolder.
        if (!string.IsNullOrEmpty(d)) Directory.CreateDirectory(d);
        SafeReplace(tmp, dest);
    }

    /// <summary>
    /// Tries delete-then-move three times, sleeping 150 ms after each of the first two failures. If
    /// the delete succeeded but the move failed, dest is already gone and later tries just move.
    /// The final Copy throws if it fails too.
    /// </summary>
    private static void SafeReplace(string tmp, string dest)
    {
        for (int i = 0; i < 3; i++)
        {
            try
            {
                if (File.Exists(dest)) File.Delete(dest);
                File.Move(tmp, dest);
                return;
            }
            catch { if (i < 2) Thread.Sleep(150); }
        }
        // último recurso: sobrescrever
        File.Copy(tmp, dest, true);
        try { File.Delete(tmp); } catch { }
    }

    /// <summary>
    /// Incorpora packs cumulativos (#version) ao assets.wzp do cliente. Os packs são baixados e
    /// aplicados em ORDEM DE VERSÃO (apenas os com versão maior que a local). Cada pack é
    /// validado por tamanho+SHA256 antes de ser fundido ao assets.wzp.
    ///
    /// Versão local: gameresources/content.ver. Se ausente, usa a versão base do release
    /// (ContentBase) — a partir daí os packs cobrem a diferença.
    /// </summary>
    private async Task ApplyContentUpdatesAsync(UpdateManifest m, IProgress<UpdateProgress> p)
    {
        // Returns before the assets.wzp check, so an install without that file passes when the
        // manifest has no packs.
        if (m.Packs.Count == 0) return; // manifest sem <Content> — nada a aplicar

        var assets = Local("gameresources/assets.wzp");
        if (!File.Exists(assets))
            throw new Exception("assets.wzp ausente — instalação incompleta");

        var verFile = Local("gameresources/content.ver");
        // The local version comes from content.ver, then ContentBase, then 0.0.0, in that order.
        // With 0.0.0, every parseable pack applies.
        var localVer = ReadContentVersion(verFile) ?? ParseVer(m.ContentBase) ?? new Version(0, 0, 0);

        var pending = new List<UpdatePack>();
        foreach (var pk in m.Packs)
        {
            // All packs are validated, including ones older than the local version, so one bad old
            // pack aborts the content update.
            if (string.IsNullOrEmpty(pk.Sha256) || pk.Size < 0)
                throw new Exception("pack inválido no manifest: " + pk.Version);
            var v = ParseVer(pk.Version);
            // A pack whose version doesn't parse is skipped. Version needs at least two parts, so
            // "15" is skipped. With local 0.0.9 and packs 0.0.8, 0.0.10 and 0.0.15, only the last
            // two are pending.
            if (v != null && v > localVer) pending.Add(pk);
        }
        if (pending.Count == 0) return;                       // já está na versão corrente

        // The ! is sound because only packs with a parseable version were added. Version ranks
        // "1.0" below "1.0.0", so a pack "1.0.0" applies over a local "1.0".
        pending.Sort((a, b) => ParseVer(a.Version)!.CompareTo(ParseVer(b.Version)!));   // ordem de versão

        if (Directory.Exists(TmpDir))
        { try { Directory.Delete(TmpDir, true); } catch { } }
        Directory.CreateDirectory(TmpDir);

        int idx = 0;
        foreach (var pk in pending)
        {
            idx++;
            p.Report(new UpdateProgress { Phase = UpdatePhase.Downloading,
                Status = $"Atualizando conteúdo {pk.Version} ({idx}/{pending.Count})...", Percent = -1 });
            // "0.0.15" gives "pack_0_0_15.wzp".
            var tmp = Path.Combine(TmpDir, "pack_" + pk.Version.Replace('.', '_') + ".wzp");
            await DownloadFileAsync(new Uri(_filesBase, pk.Path), tmp, _ => { });
            if (new FileInfo(tmp).Length != pk.Size) throw new Exception("tamanho divergente no pack " + pk.Version);
            if (!string.Equals(await Task.Run(() => Sha256File(tmp)), pk.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new Exception("hash divergente no pack " + pk.Version);

            await Task.Run(() => WzpStore.MergeUpdateInto(assets, tmp));
            try { File.Delete(tmp); } catch { }
            // Written after each pack, so a failure mid-chain leaves the last merged version and
            // the next run resumes from the pack after it.
            WriteContentVersion(verFile, pk.Version);          // só após o merge bem-sucedido
        }
        try { Directory.Delete(TmpDir, true); } catch { }
    }

    /// <summary>assets.wzp é atualizado apenas via packs de conteúdo — fica fora da lista de
    /// arquivos do manifest.</summary>
    private static bool IsAssetsPack(string relPath)
    {
        var n = relPath.Replace('\\', '/').ToLowerInvariant();
        // Matches in any folder and in any case. A bare "assets.wzp" at the root, with no folder,
        // does not match.
        return n == "gameresources/assets.wzp" || n.EndsWith("/assets.wzp");
    }

    /// <summary>"0.0.15" → Version compara NUMERICAMENTE (0.0.9 &lt; 0.0.15 — string não).</summary>
    private static Version? ParseVer(string s)
        => Version.TryParse((s ?? "").Trim(), out var v) ? v : null;

    /// <summary>Versão de conteúdo aplicada localmente. Null se ausente/ilegível.</summary>
    private static Version? ReadContentVersion(string path)
    {
        // A missing, unreadable or unparseable file gives null, which falls back to ContentBase.
        try { return File.Exists(path) ? ParseVer(File.ReadAllText(path)) : null; }
        catch { return null; }
    }

    private static void WriteContentVersion(string path, string ver)
    {
        var d = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(d)) Directory.CreateDirectory(d);
        File.WriteAllText(path, ver.Trim());
    }
}
