using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Wizard.Nucleo;

/// <summary>Os arquivos .js do bot, vindos do painel, prontos para o executor.</summary>
public sealed record PacoteDoBot(
    string Produto,
    string Versao,
    IReadOnlyDictionary<string, string> Arquivos);

/// <summary>
/// O bot mora no servidor. Ele chega assinado com a chave que o binario ja traz e
/// fica guardado em cache: com o servidor fora do ar o bot segue com o que tem.
/// </summary>
public sealed class BotDoServidor
{
    /// <summary>
    /// Bumping this prefix makes every existing signature fail, so a cached package is dropped and
    /// the bot only runs again after a new download.
    /// </summary>
    public const string Prefixo = "bot-v1";

    private readonly Produto produto;
    private readonly Conta conta;
    private readonly string arquivoCache;
    private readonly string chavePem;
    private PacoteDoBot? atual;

    public BotDoServidor(Produto produto, Conta conta, Pastas pastas, string? chavePem = null)
    {
        this.produto = produto;
        this.conta = conta;
        // Without an explicit key the package must be signed by the release key built into the
        // binary.
        this.chavePem = chavePem ?? Chaves.ReleasePem;
        arquivoCache = Path.Combine(pastas.Dados, "bot.dat");

        var guardado = LerCache(arquivoCache);
        // A cached package is checked again at startup just like a download; if it fails, nothing
        // is loaded and Versao stays empty.
        if (guardado is not null && Conferir(guardado, produto.Chave, this.chavePem, out var p) is null)
            atual = p;
    }

    public string Versao => atual?.Versao ?? "";

    public string Arquivo(string nome) =>
        atual is not null && atual.Arquivos.TryGetValue(nome, out var texto) ? texto : "";

    public string Bundle() => atual is null ? "" : MontarBundle(atual.Arquivos);

    /// <summary>
    /// Pede ao servidor. A mensagem vem pronta para virar status na tela; sem conta,
    /// sem fio ou com o bot ja atualizado a mensagem e vazia e o cache segue de pe.
    /// </summary>
    public async Task<string> AtualizarAsync()
    {
        if (!conta.Logada) return "";

        try
        {
            // An empty Versao means nothing valid is loaded, so the server should answer with the
            // full package.
            var cabecalhos = new Dictionary<string, string> { ["x-zenvizo-tenho"] = Versao };
            var maquina = Licencas.ImpressaoDaMaquina(Licencas.MachineGuid());
            if (maquina is not null) cabecalhos["x-zenvizo-maquina"] = maquina;

            using var resposta = await conta.ComCrachaAsync(
                HttpMethod.Get, "/api/bot/" + produto.Chave, null, cabecalhos);

            if (resposta.StatusCode == HttpStatusCode.Forbidden) return "o servidor so entrega o bot com a licenca ativa";
            if (resposta.StatusCode == HttpStatusCode.NotFound) return "o bot ainda nao foi publicado no servidor";
            if (!resposta.IsSuccessStatusCode) return $"o servidor do bot respondeu {(int)resposta.StatusCode}";

            var corpo = await resposta.Content.ReadAsStringAsync();
            // This checks for the "already up to date" reply before Conferir would reject it as
            // "formato".
            if (JaAtualizado(corpo)) return "";

            var recusa = Conferir(corpo, produto.Chave, chavePem, out var novo);
            if (recusa is not null) return MensagemDeRecusa(recusa);

            // This is read before atual is replaced, so the message can tell a first load from an
            // upgrade.
            var antes = Versao;
            atual = novo;
            // The cache is written only after the package passes, so bot.dat always holds a body
            // that Conferir accepted.
            GravarCache(arquivoCache, corpo);

            return antes.Length == 0
                ? "bot " + novo!.Versao + " carregado do servidor"
                : "bot atualizado de " + antes + " para " + novo!.Versao;
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or InvalidOperationException)
        {
            Log.Info("bot do servidor nao respondeu: " + e.GetType().Name);
            // Network failures and timeouts stay silent, and the current package and cache are
            // left as they are.
            return "";
        }
    }

    /// <summary>Linha da recusa. O detalhe de cada uma e para suporte, nao para a tela.</summary>
    public static string MensagemDeRecusa(string motivo) =>
        "o bot recebido nao passou na conferencia, sigo com o que tenho";

    private static bool JaAtualizado(string corpo)
    {
        try
        {
            using var doc = JsonDocument.Parse(corpo);
            return doc.RootElement.ValueKind == JsonValueKind.Object &&
                doc.RootElement.TryGetProperty("atualizado", out var el) &&
                el.ValueKind == JsonValueKind.True;
        }
        catch (JsonException) { return false; }
    }

    // ---------- conferencia ----------

    /// <summary>
    /// Devolve o motivo da recusa, ou null quando o pacote passou. O motivo nao e
    /// texto de tela.
    /// </summary>
    public static string? Conferir(string json, string produtoEsperado, string chavePem, out PacoteDoBot? p)
    {
        p = null;
        try
        {
            using var doc = JsonDocument.Parse(json);
            var raiz = doc.RootElement;
            if (raiz.ValueKind != JsonValueKind.Object) return "formato";

            if (!raiz.TryGetProperty("v", out var vEl) || vEl.ValueKind != JsonValueKind.Number ||
                !vEl.TryGetInt32(out var v)) return "formato";
            // Only version 1 of the package format is accepted.
            if (v != 1) return "versao-do-pacote";

            var produto = Manifestos.Texto(raiz, "produto");
            var versao = Manifestos.Texto(raiz, "versao");
            var sha = Manifestos.Texto(raiz, "sha256");
            var assinatura = Manifestos.Texto(raiz, "assinatura");
            if (produto is null || string.IsNullOrEmpty(versao) || sha is null || assinatura is null)
                return "formato";
            // A validly signed package for another product is still refused, since the product
            // name is part of the signed text.
            if (produto != produtoEsperado) return "outro-produto";

            if (!raiz.TryGetProperty("arquivos", out var arquivosEl) || arquivosEl.ValueKind != JsonValueKind.Object)
                return "formato";

            var arquivos = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var arquivo in arquivosEl.EnumerateObject())
            {
                if (arquivo.Value.ValueKind != JsonValueKind.String) return "formato";
                if (!NomeValido(arquivo.Name)) return "nome-invalido";
                // Duplicate names in the JSON keep the last value, and the hash below covers only
                // what ends up in the dictionary.
                arquivos[arquivo.Name] = arquivo.Value.GetString()!;
            }
            if (arquivos.Count == 0) return "vazio";
            // The hash joins names and contents with line breaks, so a content line that reads as
            // a file name would let another grouping of the same text pass under the same hash.
            if (arquivos.Values.Any(c => c.Split('\n').Any(NomeValido))) return "formato";

            // The comparison is ordinal, so the hash in the JSON must be lowercase hex to match.
            if (Sha256(arquivos) != sha) return "sha256";
            // The signature covers only prefix, product, version and hash; the files are bound to
            // it through the hash.
            if (!Chaves.Confere(chavePem, TextoAssinado(produto, versao, sha), assinatura)) return "assinatura";

            p = new PacoteDoBot(produto, versao, arquivos);
            return null;
        }
        catch (JsonException) { return "formato"; }
    }

    /// <summary>
    /// Nome vira caminho no executor: extensao fixa (.js ou .md) e nada que escape da pasta.
    /// </summary>
    public static bool NomeValido(string nome) =>
        nome.Length > 3 &&
        nome.IndexOfAny(new[] { '/', '\\', ':', '\n' }) < 0 &&
        (nome.EndsWith(".js", StringComparison.Ordinal) || nome.EndsWith(".md", StringComparison.Ordinal));

    /// <summary>Soma do pacote: nome, quebra de linha, conteudo, quebra de linha, em ordem ordinal.</summary>
    public static string Sha256(IReadOnlyDictionary<string, string> arquivos)
    {
        var sb = new StringBuilder();
        // Ordinal ordering gives the same hash on any culture, e.g. "10-b.js" sorts before
        // "2-a.js".
        foreach (var nome in arquivos.Keys.OrderBy(n => n, StringComparer.Ordinal))
            sb.Append(nome).Append('\n').Append(arquivos[nome]).Append('\n');
        // The lowercase hex matches the format expected in the package's "sha256" field.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(sb.ToString()))).ToLowerInvariant();
    }

    /// <summary>Prefixo, produto, versao e soma, um por linha.</summary>
    public static byte[] TextoAssinado(string produto, string versao, string sha) =>
        Encoding.UTF8.GetBytes(Prefixo + "\n" + produto + "\n" + versao + "\n" + sha);

    // ---------- executor ----------

    /// <summary>Submodulo numerado que entra no bundle: <c>NN-nome.js</c>.</summary>
    public static bool EhDoBundle(string nome) =>
        nome.Length > 5 && char.IsAsciiDigit(nome[0]) && char.IsAsciiDigit(nome[1]) &&
        nome.EndsWith(".js", StringComparison.Ordinal);

    /// <summary>
    /// Os NN-*.js viram um texto so, em ordem ordinal dos nomes, com um separador antes de cada um.
    /// </summary>
    public static string MontarBundle(IReadOnlyDictionary<string, string> arquivos)
    {
        var sb = new StringBuilder();
        // Files that are not NN-*.js, such as .md files, stay out of the bundle but can still be
        // read through Arquivo.
        foreach (var nome in arquivos.Keys.Where(EhDoBundle).OrderBy(n => n, StringComparer.Ordinal))
            sb.Append("\n// ===== ").Append(nome).Append(" =====\n").Append(arquivos[nome]);
        return sb.ToString();
    }

    // ---------- cache ----------

    /// <summary>Guarda o pacote com o DPAPI do usuario, gravando num temporario e trocando depois.</summary>
    public static void GravarCache(string arquivo, string json)
    {
        try
        {
            var cofre = ProtectedData.Protect(Encoding.UTF8.GetBytes(json), null, DataProtectionScope.CurrentUser);
            var temporario = arquivo + ".novo";
            File.WriteAllBytes(temporario, cofre);
            // The temp file is written and then moved over bot.dat, so an interrupted write never
            // leaves a half-written cache.
            File.Move(temporario, arquivo, true);
        }
        catch (Exception e) when (e is IOException or CryptographicException or UnauthorizedAccessException)
        {
            Log.Info("nao deu para guardar o bot: " + e.GetType().Name);
        }
    }

    public static string? LerCache(string arquivo)
    {
        try
        {
            if (!File.Exists(arquivo)) return null;
            // CurrentUser scope means only the same Windows user can decrypt the cache; anything
            // else throws CryptographicException and the file is deleted.
            var aberto = ProtectedData.Unprotect(File.ReadAllBytes(arquivo), null, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(aberto);
        }
        catch (Exception e) when (e is IOException or CryptographicException or UnauthorizedAccessException)
        {
            // Outra maquina, outro usuario ou arquivo estragado: descarta.
            try { File.Delete(arquivo); } catch (IOException) { }
            return null;
        }
    }
}
