using System.Text.Json;

namespace Wizard.Nucleo.Testes;

/// <summary>
/// Os trabalhos que vao ao painel e ao portal, pelo servidor substituto que o stubs/rodar sobe.
/// Numa classe so: Http.Identificar e o censo.jsonl sao de todos.
/// </summary>
public class ServidorTestes
{
    static readonly string PastaDoServidor = Environment.GetEnvironmentVariable("WIZARD_PASTA_DO_SERVIDOR")
        ?? throw new InvalidOperationException("rode pelo stubs/rodar");
    static readonly Produto Produto = new("exemplo", "Exemplo", "1.0.0");

    static async Task<Conta> Entrar(PastaTemporaria pasta)
    {
        var conta = new Conta(Produto, pasta.Pastas);
        Assert.Null(await conta.EntrarAsync("ana@exemplo.com", "senha-da-ana"));
        return conta;
    }

    static JsonElement UltimoCenso() =>
        JsonDocument.Parse(File.ReadLines(Path.Combine(PastaDoServidor, "censo.jsonl")).Last()).RootElement;

    [Fact]
    public async Task Entrar_guarda_a_conta_para_a_proxima_Conta_e_cada_erro_tem_sua_mensagem()
    {
        using var pasta = new PastaTemporaria();
        await Entrar(pasta);
        var relida = new Conta(Produto, pasta.Pastas);
        Assert.True(relida.Logada);
        Assert.Equal("ana@exemplo.com", relida.Email);
        Assert.Equal(42, relida.UsuarioId);
        Assert.DoesNotContain("ana@exemplo.com", File.ReadAllText(pasta.Pastas.ArquivoConta));

        using var outra = new PastaTemporaria();
        var conta = new Conta(Produto, outra.Pastas);
        Assert.Equal("preencha e-mail e senha", await conta.EntrarAsync("ana@exemplo.com", ""));
        Assert.Equal("e-mail ou senha incorretos", await conta.EntrarAsync("ana@exemplo.com", "senha-da-bia"));
        Assert.False(conta.Logada);
        Assert.False(File.Exists(outra.Pastas.ArquivoConta));
    }

    [Fact]
    public async Task Reconferir_mantem_a_sessao_viva_e_sai_da_que_o_servidor_esqueceu()
    {
        using var pasta = new PastaTemporaria();
        var conta = await Entrar(pasta);
        await conta.ReconferirAsync();
        Assert.True(conta.Logada);

        await new Conta(Produto, pasta.Pastas).SairAsync();
        await conta.ReconferirAsync();
        Assert.False(conta.Logada);
    }

    [Fact]
    public async Task Sair_apaga_conta_dat()
    {
        using var pasta = new PastaTemporaria();
        var conta = await Entrar(pasta);
        await conta.SairAsync();
        Assert.False(conta.Logada);
        Assert.False(File.Exists(pasta.Pastas.ArquivoConta));
        Assert.False(new Conta(Produto, pasta.Pastas).Logada);
    }

    [Fact]
    public async Task Cada_pedido_leva_o_produto_nos_cabecalhos()
    {
        using var pasta = new PastaTemporaria();
        Http.Identificar(Produto);
        Http.Identificar(Produto);
        await new NoAr(Produto, await Entrar(pasta), () => 1).MandarCensoAsync(1);
        var censo = UltimoCenso();
        Assert.Equal("Exemplo/1.0.0", censo.GetProperty("userAgent").GetString());
        Assert.Equal("exemplo", censo.GetProperty("produto").GetString());
    }

    [Fact]
    public async Task O_censo_chega_ao_painel()
    {
        using var pasta = new PastaTemporaria();
        await new NoAr(Produto, await Entrar(pasta), () => 2).MandarCensoAsync(5);
        var censo = UltimoCenso().GetProperty("censo");
        Assert.Equal(5, censo.GetProperty("contas").GetInt32());
        Assert.Equal(2, censo.GetProperty("abertasAgora").GetInt32());
        Assert.Equal("1.0.0", censo.GetProperty("produto").GetString());
        Assert.Equal("exemplo", censo.GetProperty("canal").GetString());
    }

    [Fact]
    public async Task Licenca_recusada_nao_guarda_token_e_Esquecer_apaga_o_antigo()
    {
        using var pasta = new PastaTemporaria();
        var estado = Estado.Carregar(pasta.Pastas.ArquivoEstado);
        var licenca = new LicencaDoPainel(await Entrar(pasta), estado);
        await licenca.RevalidarAsync();
        Assert.Equal("sem-licenca", licenca.Atual().Motivo);
        Assert.Null(estado.TokenLicenca);
        Assert.Equal("", licenca.MotivoDoBloqueio);

        estado.TokenLicenca = "a.b";
        await licenca.RevalidarAsync();
        Assert.Equal("assinatura-invalida", licenca.Atual().Motivo);
        licenca.Esquecer();
        Assert.Null(Estado.Carregar(pasta.Pastas.ArquivoEstado).TokenLicenca);
    }

    [Fact]
    public async Task Atualizacao_sem_versao_json_ou_com_uma_sem_a_assinatura_de_release()
    {
        using var pasta = new PastaTemporaria();
        var produto = new Produto("atualiza", "Atualiza", "1.0.0");
        var atualizador = new Atualizador(produto, pasta.Pastas, Estado.De("{}"));
        Assert.Equal("versao.json respondeu 404", await atualizador.ConferirAsync());

        var (_, privada) = ParDeChaves.Novo();
        var m = new Manifesto("2.0.0", Manifestos.PrefixoDoInstalador("atualiza") + "Atualiza-Setup-2.0.0.exe", new string('a', 64), "1.5.0", "notas", "atualiza", null);
        m = m with { AssinaturaV2 = ParDeChaves.Assinar(privada, System.Text.Encoding.UTF8.GetBytes(Manifestos.TextoCanonico(m, "atualiza"))) };
        Directory.CreateDirectory(Path.Combine(PastaDoServidor, "baixar", "atualiza"));
        File.WriteAllText(Path.Combine(PastaDoServidor, "baixar", "atualiza", "versao.json"), JsonSerializer.Serialize(m, JsonSerializerOptions.Web));

        Assert.Equal("versao.json nao vale; tratado como ausente", await atualizador.ConferirAsync());
        Assert.Null(atualizador.Valido);
        Assert.False(atualizador.PisoBloqueia());
        Assert.Null(atualizador.Pronta);
        Assert.Empty(Directory.GetFiles(pasta.Pastas.Atualizacao));
    }

    [Fact]
    public async Task O_aviso_do_portal_aparece_ate_ser_escondido()
    {
        using var pasta = new PastaTemporaria();
        var noAr = new NoAr(Produto, new Conta(Produto, pasta.Pastas), () => 0);
        File.WriteAllText(Path.Combine(PastaDoServidor, "aviso.json"), "{\"aviso\":{\"id\":5,\"texto\":\"Manutencao hoje\",\"tom\":\"info\"}}");
        try
        {
            await noAr.BuscarAvisoAsync();
            Assert.Equal(new Aviso(5, "Importante", "Manutencao hoje", "info", null), noAr.AvisoAtual);
            var estado = Estado.De("{\"avisoOcultoAteId\":4}");
            Assert.Equal(noAr.AvisoAtual, NoAr.Visivel(noAr.AvisoAtual, estado.AvisoOcultoAteId));
            estado.AvisoOcultoAteId = 5;
            Assert.Null(NoAr.Visivel(noAr.AvisoAtual, estado.AvisoOcultoAteId));
        }
        finally { File.Delete(Path.Combine(PastaDoServidor, "aviso.json")); }
        await noAr.BuscarAvisoAsync();
        Assert.Null(noAr.AvisoAtual);
    }

    [Fact]
    public async Task O_bot_so_sai_com_licenca_e_sem_conta_nada_acontece()
    {
        using var pasta = new PastaTemporaria();
        using var semConta = new PastaTemporaria();
        var bot = new BotDoServidor(Produto, await Entrar(pasta), pasta.Pastas);
        Assert.Equal("o servidor so entrega o bot com a licenca ativa", await bot.AtualizarAsync());
        Assert.Equal("", await new BotDoServidor(Produto, new Conta(Produto, semConta.Pastas), pasta.Pastas).AtualizarAsync());
        Assert.Equal("", bot.Versao);
        Assert.False(File.Exists(Path.Combine(pasta.Pastas.Dados, "bot.dat")));
    }
}
