/*
 * Exercises the desktop shell helpers: log masking and rotation, per-product folder layout, the
 * single-instance lock, the kernel32 calls, and the crash hook for faulted tasks nobody observed.
 */
namespace Wizard.Nucleo.Testes;

public class CascaTestes
{
    [Fact]
    public void Log_mascara_segredos_no_arquivo_do_dia_e_apaga_os_antigos()
    {
        using var pasta = new PastaTemporaria();
        Log.Iniciar(pasta.Pastas.Logs);
        var antigo = Path.Combine(pasta.Pastas.Logs, "2020-01-01.log");
        File.WriteAllText(antigo, "velho");
        // The file is backdated four days while the next one is backdated two, so ApagarAntigos
        // must delete by age and keep the two-day-old file.
        File.SetLastWriteTime(antigo, DateTime.Now.AddDays(-4));
        var recente = Path.Combine(pasta.Pastas.Logs, "recente.log");
        File.WriteAllText(recente, "novo");
        File.SetLastWriteTime(recente, DateTime.Now.AddDays(-2));

        Log.Info("entrou com senha: abc123");
        Log.Erro("Authorization: Bearer wpro_x1");
        Log.Info("token: Bearer abc789");
        Log.ApagarAntigos();

        // Log lines go to a file named after the current day in yyyy-MM-dd form. Masking replaces
        // only the value after "senha:" or "Bearer" and keeps the label.
        var hoje = File.ReadAllText(Path.Combine(pasta.Pastas.Logs, $"{DateTime.Now:yyyy-MM-dd}.log"));
        Assert.Contains("INFO entrou com senha: [segredo]", hoje);
        Assert.Contains("ERRO Authorization: Bearer [segredo]", hoje);
        Assert.DoesNotContain("abc123", hoje);
        Assert.DoesNotContain("abc789", hoje);
        Assert.False(File.Exists(antigo));
        Assert.True(File.Exists(recente));
    }

    [Fact]
    public void Pastas_do_produto_e_Criar()
    {
        var padrao = new Pastas("Teste");
        Assert.Equal(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Teste", "dados", "conta.dat"), padrao.ArquivoConta);

        using var pasta = new PastaTemporaria();
        var pastas = pasta.Pastas;
        pastas.Criar();
        Assert.All(new[] { pastas.WebView, pastas.Logs, pastas.Atualizacao, pastas.Contas }, p => Assert.True(Directory.Exists(p)));
        Assert.Equal(Path.Combine(pasta.Caminho, "estado.json"), pastas.ArquivoEstado);
        // Criar creates only directories, so no loose file may appear in the root.
        Assert.Empty(Directory.GetFiles(pasta.Caminho));
    }

    [Fact]
    public void Uma_instancia_por_sessao()
    {
        var nome = "wizard-teste-" + Guid.NewGuid().ToString("N");
        using var primeira = Casca.InstanciaUnica(nome);
        Assert.NotNull(primeira);
        // While the first handle is held, a second claim on the same name yields null. Disposing
        // the first at the end of the scope releases the name.
        Assert.Null(Casca.InstanciaUnica(nome));
        Casca.TrazerOutraInstancia(System.Diagnostics.Process.GetCurrentProcess().ProcessName);
    }

    [Fact]
    public void Manter_acordado_e_anexar_console_acham_o_kernel32()
    {
        // This test has no assertions; it passes as long as the native calls resolve and do not
        // throw.
        Casca.ManterAcordado(true);
        Casca.ManterAcordado(false);
        Casca.AnexarConsole();
    }

    [Fact]
    public void Task_sem_dono_chega_no_registro_de_crash()
    {
        var gravados = new List<string>();
        Casca.RegistrarCrash(t => { lock (gravados) gravados.Add(t); });
        Falhar();
        // Unobserved task exceptions surface only when the faulted task is finalized. The loop
        // therefore forces collections, up to 20 times, until the callback has fired.
        for (var i = 0; i < 20 && !Lido(); i++)
        {
            GC.Collect();
            GC.WaitForPendingFinalizers();
        }
        Assert.True(Lido());

        // The lock is needed because the callback can run on the finalizer thread while this
        // method reads the list.
        bool Lido() { lock (gravados) return gravados.Any(t => t.StartsWith("task sem dono:") && t.Contains("falha-de-teste")); }
    }

    /// <summary>
    /// NoInlining keeps the faulted task's references inside this frame, so the task becomes
    /// collectable once Falhar returns. ContinueWith waits for the task without ever reading its
    /// exception.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    static void Falhar() => Task.Run(() => throw new InvalidOperationException("falha-de-teste")).ContinueWith(_ => { }).Wait();
}
