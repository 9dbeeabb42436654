/*
 * Builds signed bot packages in memory and checks how BotDoServidor accepts or rejects them.
 * Pacote produces the JSON a server would send: it hashes the file map, signs the product, version
 * and hash, and serializes everything. The tests then read that JSON from the cache at
 * construction or pass it straight to Conferir, and assert on the result codes.
 */
using System.Text.Json;

namespace Wizard.Nucleo.Testes;

public class BotTestes
{
    static readonly Produto Stonegy = new("stonegy", "Stonegy", "1.0.0");

    /// <summary>
    /// The signed text is built by BotDoServidor.TextoAssinado from the same product, version and
    /// digest written into the JSON, so any edit to the file map after this point changes nothing
    /// in the signature.
    /// </summary>
    static string Pacote(Org.BouncyCastle.Crypto.Parameters.Ed25519PrivateKeyParameters privada, Dictionary<string, string> arquivos)
    {
        var sha = BotDoServidor.Sha256(arquivos);
        var assinatura = ParDeChaves.Assinar(privada, BotDoServidor.TextoAssinado("stonegy", "v3.00", sha));
        return JsonSerializer.Serialize(new { v = 1, produto = "stonegy", versao = "v3.00", arquivos, sha256 = sha, assinatura });
    }

    [Fact]
    public void O_bot_guardado_e_carregado_na_abertura_so_com_a_chave_que_o_assinou()
    {
        using var pasta = new PastaTemporaria();
        var (publica, privada) = ParDeChaves.Novo();
        // The keys are out of order and one file is not a script, so the Bundle assertion below
        // checks both the name sort and the .js filter.
        var pacote = Pacote(privada, new() { ["01-b.js"] = "b();", ["00-a.js"] = "a();", ["NOTAS.md"] = "# notas" });
        BotDoServidor.GravarCache(Path.Combine(pasta.Pastas.Dados, "bot.dat"), pacote);
        var conta = new Conta(Stonegy, pasta.Pastas);

        var bot = new BotDoServidor(Stonegy, conta, pasta.Pastas, publica);
        Assert.Equal("v3.00", bot.Versao);
        Assert.Equal("# notas", bot.Arquivo("NOTAS.md"));
        Assert.Equal("", bot.Arquivo("nao-existe.js"));
        // Only the .js entries are joined, in name order (00-a before 01-b). Each one is preceded
        // by a newline and a header line carrying its name.
        Assert.Equal("\n// ===== 00-a.js =====\na();\n// ===== 01-b.js =====\nb();", bot.Bundle());

        // A key pair other than the signer makes the cached package count as absent, leaving
        // version and bundle empty instead of throwing.
        var comOutraChave = new BotDoServidor(Stonegy, conta, pasta.Pastas, ParDeChaves.Novo().Publica);
        Assert.Equal("", comOutraChave.Versao);
        Assert.Equal("", comOutraChave.Bundle());
        Assert.Equal("", new BotDoServidor(Stonegy, conta, pasta.Pastas).Versao);
    }

    [Fact]
    public void Arquivos_reagrupados_nas_quebras_de_linha_sao_recusados_mesmo_com_a_soma_assinada()
    {
        var (publica, privada) = ParDeChaves.Novo();
        var pacote = Pacote(privada, new() { ["00-a.js"] = "a();", ["NOTAS.md"] = "# notas" });
        const string arquivos = "\"00-a.js\":\"a();\",\"NOTAS.md\":\"# notas\"";
        Assert.Contains(arquivos, pacote);
        // Both rewrites shift the NOTAS.md entry across a newline boundary. Per the test's
        // premise, the signed SHA-256 still matches, so only Conferir's structural checks can
        // reject them.
        var notasNoScript = pacote.Replace(arquivos, "\"00-a.js\":\"a();\\nNOTAS.md\\n# notas\"");
        var scriptNoNome = pacote.Replace(arquivos, "\"00-a.js\\na();\\nNOTAS.md\":\"# notas\"");
        Assert.Equal("formato", BotDoServidor.Conferir(notasNoScript, "stonegy", publica, out _));
        Assert.Equal("nome-invalido", BotDoServidor.Conferir(scriptNoNome, "stonegy", publica, out _));
    }

    [Fact]
    public void Pacote_sem_arquivos_e_recusado_e_cache_ausente_e_null()
    {
        var (publica, privada) = ParDeChaves.Novo();
        Assert.Equal("vazio", BotDoServidor.Conferir(Pacote(privada, []), "stonegy", publica, out var p));
        Assert.Null(p);
        Assert.Null(BotDoServidor.LerCache(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))));
    }
}
