using System.Text.Json;

namespace Wizard.Nucleo.Testes;

public class AtualizadorTestes
{
    static readonly Produto App = new("app", "App", "1.2.0");

    [Fact]
    public void LimparVelhos_apaga_o_que_nao_e_mais_novo_e_poda_as_tentativas()
    {
        using var pasta = new PastaTemporaria();
        var estado = Estado.Carregar(pasta.Pastas.ArquivoEstado);
        estado.TentativasDeInstalar["1.1.0"] = 2;
        estado.TentativasDeInstalar["1.3.0"] = 1;
        string[] somem = ["App-Setup-1.1.0.exe", "App-Setup-1.1.0.exe.json", "App-Setup-1.2.0.exe", "App-Setup-1.3.0.exe.part"];
        string[] ficam = ["App-Setup-1.3.0.exe", "app-setup-1.3.0.exe.json", "App-Setup-1.0.0-beta.exe", "Outro-Setup-1.0.0.exe"];
        foreach (var nome in somem.Concat(ficam))
            File.WriteAllText(Path.Combine(pasta.Pastas.Atualizacao, nome), "x");

        new Atualizador(App, pasta.Pastas, estado).LimparVelhos();

        Assert.Equal(ficam.Order(), Directory.GetFiles(pasta.Pastas.Atualizacao).Select(Path.GetFileName).Order());
        Assert.Equal(["1.3.0"], Estado.Carregar(pasta.Pastas.ArquivoEstado).TentativasDeInstalar.Keys);
    }

    [Fact]
    public void Instalador_guardado_cujo_manifesto_nao_confere_e_apagado()
    {
        using var pasta = new PastaTemporaria();
        var estado = Estado.Carregar(pasta.Pastas.ArquivoEstado);
        var exe = Path.Combine(pasta.Pastas.Atualizacao, Atualizador.NomeDoInstalador("App", "1.3.0"));
        File.WriteAllText(exe, "instalador");
        File.WriteAllText(exe + ".json", JsonSerializer.Serialize(new
        {
            versao = "1.3.0", url = Manifestos.PrefixoDoInstalador("app") + "App-Setup-1.3.0.exe", sha256 = Atualizador.Sha256DoArquivo(exe),
            produto = "app", assinaturaV2 = Chaves.ParaBase64Url(new byte[64]),
        }));
        var avisos = new List<string>();
        var atualizador = new Atualizador(App, pasta.Pastas, estado);

        Assert.False(atualizador.InstalarPendenteNaAbertura(avisos.Add));

        Assert.Equal(["instalador 1.3.0 guardado nao confere mais; apagado"], avisos);
        Assert.Empty(Directory.GetFiles(pasta.Pastas.Atualizacao));
        Assert.Null(atualizador.Pronta);
        Assert.False(atualizador.InstalarAgora());
        Assert.Empty(estado.TentativasDeInstalar);
    }

    [Fact]
    public void Sem_instalador_mais_novo_nada_acontece()
    {
        using var pasta = new PastaTemporaria();
        var exe = Path.Combine(pasta.Pastas.Atualizacao, Atualizador.NomeDoInstalador("App", "1.3.0-beta"));
        File.WriteAllText(exe, "x");
        var avisos = new List<string>();
        Assert.False(new Atualizador(App, pasta.Pastas, Estado.De("{}")).InstalarPendenteNaAbertura(avisos.Add));
        Assert.Empty(avisos);
        Assert.True(File.Exists(exe));
    }
}
