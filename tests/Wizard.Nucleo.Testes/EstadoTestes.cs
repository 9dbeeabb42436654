namespace Wizard.Nucleo.Testes;

public class EstadoTestes
{
    [Fact]
    public void Estado_guarda_em_estado_json_e_o_tempero_e_feito_uma_vez()
    {
        using var pasta = new PastaTemporaria();
        var arquivo = pasta.Pastas.ArquivoEstado;
        var estado = Estado.Carregar(arquivo);
        Assert.Null(estado.TokenLicenca);

        estado.AvisoOcultoAteId = 7;
        estado.Salvar();
        var tempero = estado.TemperoOuSorteia();
        Assert.Matches("^[0-9a-f]{64}$", tempero);

        var relido = Estado.Carregar(arquivo);
        Assert.Equal(7, relido.AvisoOcultoAteId);
        Assert.Equal(tempero, relido.TemperoOuSorteia());
    }

    [Fact]
    public void Arquivo_ilegivel_vira_estado_novo_e_estado_de_texto_nao_grava()
    {
        using var pasta = new PastaTemporaria();
        var arquivo = pasta.Pastas.ArquivoEstado;
        File.WriteAllText(arquivo, "{\"avisoOcultoAteId\":");
        var estado = Estado.Carregar(arquivo);
        Assert.Equal(0, estado.AvisoOcultoAteId);
        estado.AvisoOcultoAteId = 3;
        estado.Salvar();
        Assert.Equal(3, Estado.Carregar(arquivo).AvisoOcultoAteId);

        var solto = Estado.De("{}");
        solto.TemperoOuSorteia();
        Assert.Equal(3, Estado.Carregar(arquivo).AvisoOcultoAteId);
        Assert.Single(Directory.GetFiles(pasta.Caminho));
    }
}
