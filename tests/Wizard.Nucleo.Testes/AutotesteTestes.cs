namespace Wizard.Nucleo.Testes;

public class AutotesteTestes
{
    [Fact]
    public void Rodar_falha_so_nos_dois_manifestos_fixos()
    {
        var saida = new StringWriter();
        var falhas = Autoteste.Rodar(saida);
        var linhas = saida.ToString().Split('\n', StringSplitOptions.TrimEntries);

        // Os manifestos fixos do topo do Autoteste trazem assinaturas de verdade que nao conferem
        // com Chaves.ReleasePem sobre o texto que eles guardam, e ninguem aqui pode assina-los de novo.
        Assert.Equal(
            ["FALHA manifesto real do 0.1.4 vale como pokeidle", "FALHA assinatura do Huntera confere com a mesma chave de release"],
            linhas.Where(l => l.StartsWith("FALHA")));
        Assert.Equal(2, falhas);
        Assert.Contains("nucleo: 2 FALHA(S)", linhas);
        Assert.True(linhas.Count(l => l.StartsWith("ok")) > 80);
    }
}
