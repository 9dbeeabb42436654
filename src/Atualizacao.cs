/*
 * Keeps a newer installer of the product downloaded, checked and ready to launch. ConferirAsync
 * fetches the signed manifest and checks it, and BaixarAsync streams the installer into a ".part"
 * file, checks its SHA-256, renames it and writes the manifest beside it as ".json". At startup,
 * InstalarPendenteNaAbertura clears out old files, picks the highest stored version, checks that
 * sidecar and the hash again, and launches it. Valido, Pronta and Baixando hold the in-memory
 * state, while estado.TentativasDeInstalar keeps a per-version launch count across runs, saved
 * after each change.
 */
using Microsoft.Win32;

using System.Diagnostics;
using System.IO;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace Wizard.Nucleo;

/// <summary>
/// Caminho points at an installer whose hash matched its manifest when this record was built.
/// </summary>
public sealed record AtualizacaoPronta(string Versao, string Notas, string Caminho);

public sealed class Atualizador
{
    /// <summary>
    /// Cap of 250 MiB (262,144,000 bytes), applied both to the declared Content-Length and to the
    /// bytes actually read.
    /// </summary>
    public const long TetoBytes = 250L * 1024 * 1024;
    /// <summary>
    /// Launches are counted before each start, so with 2 a version gets two automatic launches
    /// (count 0→1, 1→2) and then stops once the count reaches 2.
    /// </summary>
    public const int TentativasMaximas = 2;
    public const string ArgumentosDoInstalador = "/SILENT /SUPPRESSMSGBOXES /NORESTART /RELANCAR=1";

    private readonly Produto produto;
    private readonly Pastas pastas;
    private readonly Estado estado;

    public Manifesto? Valido { get; private set; }
    public AtualizacaoPronta? Pronta { get; private set; }
    public bool Baixando { get; private set; }

    public Atualizador(Produto produto, Pastas pastas, Estado estado)
    {
        this.produto = produto;
        this.pastas = pastas;
        this.estado = estado;
    }

    public bool PisoBloqueia() => Manifestos.PisoBloqueia(produto.Versao, Valido);

    /// <summary>
    /// False when nothing is ready, so it only reports exhaustion for the pending version.
    /// </summary>
    public bool TentativasEsgotadas =>
        Pronta is not null && estado.TentativasDeInstalar.GetValueOrDefault(Pronta.Versao) >= TentativasMaximas;

    public string LinkManual => $"https://updates.example/download/{produto.Chave}/windows";

    public static string NomeDoInstalador(string nomeDoApp, string versao) =>
        nomeDoApp + "-Setup-" + versao + ".exe";

    /// <summary>
    /// For app "Wizard", "wizard-setup-1.4.0.exe" yields "1.4.0" (case-insensitive). A capture that
    /// Manifestos.Comparar cannot compare against "0" returns null, so unparseable versions are
    /// ignored.
    /// </summary>
    public static string? VersaoDoArquivo(string nomeDoApp, string nome)
    {
        var casa = Regex.Match(nome, "^" + Regex.Escape(nomeDoApp) + @"-Setup-(.+)\.exe$", RegexOptions.IgnoreCase);
        return casa.Success && Manifestos.Comparar(casa.Groups[1].Value, "0") is not null ? casa.Groups[1].Value : null;
    }

    /// <summary>Confere a nuvem; retorna o aviso para o log, ou vazio quando nada aconteceu.</summary>
    public async Task<string> ConferirAsync()
    {
        Manifesto? m;
        try
        {
            using var pedido = new HttpRequestMessage(HttpMethod.Get, Manifestos.UrlDoManifesto(produto.Chave));
            // Asks caches not to serve a stored copy, so a newly published manifest is seen.
            pedido.Headers.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue { NoCache = true };
            using var r = await Http.Cliente.SendAsync(pedido);
            if (!r.IsSuccessStatusCode)
                return $"versao.json respondeu {(int)r.StatusCode}";
            m = Manifestos.Ler(await r.Content.ReadAsStringAsync());
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or IOException)
        {
            return "versao.json fora do ar: " + e.Message;
        }

        // An unreadable or invalid manifest clears Valido, so PisoBloqueia then sees no manifest.
        if (m is null || !Manifestos.Vale(m, produto.Chave, Chaves.ReleasePem))
        {
            Valido = null;
            return "versao.json nao vale; tratado como ausente";
        }
        Valido = m;
        // Only a result of exactly 1 (remote newer) goes on; equal, older or incomparable versions
        // stop here.
        if (Manifestos.Comparar(m.Versao, produto.Versao) != 1)
            return "";
        // Skips downloading again when this same version is already ready on disk.
        if (Pronta is not null && Pronta.Versao == m.Versao && File.Exists(Pronta.Caminho))
            return "";
        if (Baixando)
            return "";
        return await BaixarAsync(m);
    }

    private async Task<string> BaixarAsync(Manifesto m)
    {
        Baixando = true;
        var destino = Path.Combine(pastas.Atualizacao, NomeDoInstalador(produto.Nome, m.Versao));
        var parte = destino + ".part";
        try
        {
            Directory.CreateDirectory(pastas.Atualizacao);
            // ResponseHeadersRead lets the size checks run before the body is buffered.
            using (var r = await Http.Longo.GetAsync(m.Url, HttpCompletionOption.ResponseHeadersRead))
            {
                if (!r.IsSuccessStatusCode)
                    return $"download da versao {m.Versao} respondeu {(int)r.StatusCode}";
                // When Content-Length is absent the lifted comparison is false, so only the
                // running total in the loop enforces the cap.
                if (r.Content.Headers.ContentLength > TetoBytes)
                    return "instalador maior que 250 MB; descartado";
                await using var entrada = await r.Content.ReadAsStreamAsync();
                await using var saida = File.Create(parte);
                var buffer = new byte[81920];
                long total = 0;
                int e;
                while ((e = await entrada.ReadAsync(buffer)) > 0)
                {
                    total += e;
                    // Checked before writing, so the ".part" file never holds more than the cap.
                    if (total > TetoBytes)
                        return "instalador maior que 250 MB; descartado";
                    await saida.WriteAsync(buffer.AsMemory(0, e));
                }
            }
            // The hash is lowercase hex, so the manifest's value must also be lowercase to match.
            // A manifest without a hash is discarded too.
            if (m.Sha256 is null || Sha256DoArquivo(parte) != m.Sha256)
            {
                Apagar(parte);
                return $"sha256 do instalador {m.Versao} nao bate; descartado";
            }
            // The rename happens only after the hash matches, so a ".exe" in the folder only ever
            // comes from a checked download.
            File.Move(parte, destino, overwrite: true);
            // This sidecar is what InstalarPendenteNaAbertura re-reads and re-checks on the next
            // startup.
            File.WriteAllText(destino + ".json",
                System.Text.Json.JsonSerializer.Serialize(
                    new { versao = m.Versao, url = m.Url, sha256 = m.Sha256, minima = m.Minima, notas = m.Notas,
                          produto = m.Produto, assinaturaV2 = m.AssinaturaV2 }));
            Pronta = new AtualizacaoPronta(m.Versao, m.Notas, destino);
            return $"versao {m.Versao} baixada e conferida; pronta para instalar";
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or IOException or UnauthorizedAccessException)
        {
            Apagar(parte);
            return $"download da versao {m.Versao} falhou: " + e.Message;
        }
        finally
        {
            // Cleared on every exit path, including early returns and caught exceptions, so a
            // later check can download again.
            Baixando = false;
        }
    }

    public bool InstalarAgora()
    {
        if (Pronta is null || !File.Exists(Pronta.Caminho))
            return false;
        // Counted before launching, so a launch that never leaves the current version still uses
        // up an attempt.
        ContarTentativa(Pronta.Versao);
        return Executar(Pronta.Caminho);
    }

    /// <summary>Na abertura, confere o instalador de versao nova guardado contra o manifesto salvo ao lado dele.</summary>
    public bool InstalarPendenteNaAbertura(Action<string> log)
    {
        LimparVelhos();
        // Missing folder yields an empty list and the method returns false.
        var lista = Directory.Exists(pastas.Atualizacao) ? Directory.GetFiles(pastas.Atualizacao, "*.exe") : [];
        // Keeps only stored installers newer than the running version and takes the highest.
        // Incomparable pairs sort as equal.
        var (caminho, guardada) = lista.Select(c => (caminho: c, versao: VersaoDoArquivo(produto.Nome, Path.GetFileName(c))))
            .Where(x => x.versao is not null && Manifestos.Comparar(x.versao!, produto.Versao) == 1)
            .OrderByDescending(x => x.versao, Comparer<string?>.Create((a, b) => Manifestos.Comparar(a!, b!) ?? 0))
            .FirstOrDefault();
        if (caminho is null)
            return false;
        var m = LerManifestoGuardado(caminho);
        // Re-checks the signature and the file hash, since the files may have changed on disk
        // since the download.
        if (m is null || !Manifestos.Vale(m, produto.Chave, Chaves.ReleasePem) || m.Sha256 is null
            || Sha256DoArquivo(caminho) != m.Sha256)
        {
            log($"instalador {guardada} guardado nao confere mais; apagado");
            Apagar(caminho);
            Apagar(caminho + ".json");
            return false;
        }
        // Fills Valido and Pronta even when the attempt limit then stops the launch, so
        // InstalarAgora and TentativasEsgotadas still see the version.
        Valido = m;
        Pronta = new AtualizacaoPronta(m.Versao, m.Notas, caminho);
        if (estado.TentativasDeInstalar.GetValueOrDefault(m.Versao) >= TentativasMaximas)
        {
            log($"versao {m.Versao}: {TentativasMaximas} tentativas sem sair da {produto.Versao}; instalacao automatica parada");
            return false;
        }
        ContarTentativa(m.Versao);
        log($"instalando a versao {m.Versao} guardada");
        return Executar(caminho);
    }

    public void LimparVelhos()
    {
        if (!Directory.Exists(pastas.Atualizacao))
            return;
        foreach (var caminho in Directory.GetFiles(pastas.Atualizacao))
        {
            var nome = Path.GetFileName(caminho);
            if (nome.EndsWith(".part", StringComparison.OrdinalIgnoreCase))
            {
                Apagar(caminho);
                continue;
            }
            // Strips ".json" so a sidecar ("X-Setup-1.0.exe.json") is judged by its installer's
            // version. Files not matching the pattern are kept.
            var casa = VersaoDoArquivo(produto.Nome, nome.EndsWith(".json", StringComparison.OrdinalIgnoreCase) ? nome[..^5] : nome);
            // Removes installers and sidecars that are not newer than the running version, for
            // example after the update was installed.
            if (casa is not null && Manifestos.Comparar(casa, produto.Versao) != 1)
                Apagar(caminho);
        }
        // Tentativas de versoes que ja nao sao mais novas que a atual: poda do estado.
        var peso = estado.TentativasDeInstalar.Keys.Where(v => Manifestos.Comparar(v, produto.Versao) != 1).ToList();
        // Saves state only when something was pruned.
        if (peso.Count == 0)
            return;
        foreach (var v in peso)
            estado.TentativasDeInstalar.Remove(v);
        estado.Salvar();
    }

    private void ContarTentativa(string versao)
    {
        estado.TentativasDeInstalar[versao] = estado.TentativasDeInstalar.GetValueOrDefault(versao) + 1;
        estado.Salvar();
    }

    /// <summary>JSON guardado ao lado do instalador pelo proprio atualizador; fora isso desconfia.</summary>
    private static Manifesto? LerManifestoGuardado(string exe)
    {
        try
        {
            // Missing sidecar gives null, which the caller treats as a failed check.
            return File.Exists(exe + ".json") ? Manifestos.Ler(File.ReadAllText(exe + ".json")) : null;
        }
        catch (IOException)
        {
            return null;
        }
    }

    private static bool Executar(string exe)
    {
        try
        {
            // Returns true as soon as the process starts, not when installation finishes. The
            // shell starts it in the installer's own folder.
            Process.Start(new ProcessStartInfo(exe, ArgumentosDoInstalador)
            {
                UseShellExecute = true,
                WorkingDirectory = Path.GetDirectoryName(exe),
            });
            return true;
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or IOException)
        {
            return false;
        }
    }

    public static string Sha256DoArquivo(string caminho)
    {
        using var entrada = File.OpenRead(caminho);
        // Reads the file as a stream and returns 64 lowercase hex characters.
        return Convert.ToHexString(SHA256.HashData(entrada)).ToLowerInvariant();
    }

    private static void Apagar(string caminho)
    {
        try
        {
            // A missing file is a no-op. IO errors are swallowed so cleanup never stops the
            // caller.
            if (File.Exists(caminho))
                File.Delete(caminho);
        }
        catch (IOException)
        {
        }
    }
}
