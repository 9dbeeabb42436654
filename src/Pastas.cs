namespace Wizard.Nucleo;

/// <summary>
/// onde cada produto deixa o que guardou em disco. por padrao em AppData\Local\NomeDoApp\dados.
/// </summary>
public sealed class Pastas
{
    public string Dados { get; }
    public string WebView { get; }
    public string Logs { get; }
    public string Atualizacao { get; }
    public string ArquivoEstado { get; }
    public string ArquivoConta { get; }
    public string ArquivoContas { get; }
    public string Contas { get; }

    public Pastas(string nomeDoApp)
        : this(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), nomeDoApp, "dados"), true) { }

    /// <summary>guarda dentro de uma pasta informada. usado quando o produto nao vive em AppData\Local\NomeDoApp.</summary>
    public static Pastas Em(string dados) => new(dados, true);

    Pastas(string dados, bool _)
    {
        Dados = dados;
        WebView = Path.Combine(Dados, "webview");
        Logs = Path.Combine(Dados, "logs");
        Atualizacao = Path.Combine(Dados, "atualizacao");
        // The files are only paths; Criar makes folders, so callers must create these files
        // themselves.
        ArquivoEstado = Path.Combine(Dados, "estado.json");
        ArquivoConta = Path.Combine(Dados, "conta.dat");
        ArquivoContas = Path.Combine(Dados, "contas.dat");
        Contas = Path.Combine(Dados, "contas");
    }

    /// <summary>cria o que ainda nao existe: WebView2 nao cria a pasta sozinho e da erro se nao houver onde gravar</summary>
    public void Criar()
    {
        // CreateDirectory does nothing for folders that exist, so Criar can run on every start;
        // Dados comes first but the children would create it anyway.
        foreach (var p in new[] { Dados, WebView, Logs, Atualizacao, Contas })
            Directory.CreateDirectory(p);
    }
}
