using System.Text.RegularExpressions;

namespace Wizard.Nucleo;

public static class Log
{
    static readonly object trava = new();
    static string? pasta;
    const int DiasGuardados = 3;

    // o ticket de 24h, a senha e os cookies nao podem cair no arquivo. se isso passar a vazar o de qualquer um,
    // a gente nao tem como sondar nem apagar.
    static readonly Regex PorChave = new(@"(?i)\b(ticket|senha|password|passwd|pwd|cookie|token|secret)\b(""?\s*[:=]\s*""?)([^\s"",;]+)", RegexOptions.Compiled);
    /// <summary>
    /// Runs before PorChave: PorChave stops a "ticket: Bearer x" value at the space, so x would stay
    /// in the clear; order only matters for text matched by both.
    /// </summary>
    static readonly Regex Bearer = new(@"Bearer\s+\S+", RegexOptions.Compiled);
    static readonly Regex Cracha = new(@"wpro_[A-Za-z0-9_\-]+", RegexOptions.Compiled);
    static readonly Regex Jwt = new(@"eyJ[A-Za-z0-9_\-]+\.[A-Za-z0-9_\-]+\.[A-Za-z0-9_\-]+", RegexOptions.Compiled);

    public static void Iniciar(string pastaDeLogs) => pasta = pastaDeLogs;

    public static void Info(string msg) => Escrever("INFO", msg);
    public static void Erro(string msg) => Escrever("ERRO", msg);

    public static string SemSegredo(string s)
    {
        // Keeps the key and separator ($1$2) so the line still shows which field was there; only
        // the value group becomes [segredo].
        s = Bearer.Replace(s, "Bearer [segredo]");
        s = PorChave.Replace(s, "$1$2[segredo]");
        s = Cracha.Replace(s, "[segredo]");
        return Jwt.Replace(s, "[segredo]");
    }

    static void Escrever(string nivel, string msg)
    {
        // Scrubbing happens before both the console and the file, so neither output ever sees the
        // raw message.
        var linha = $"{DateTime.Now:HH:mm:ss} {nivel} {SemSegredo(msg)}";
        Console.WriteLine(linha);
        if (pasta is null) return;
        // One lock for every writer keeps lines from interleaving when several threads append to
        // the same day's file.
        lock (trava)
        {
            // The file name uses the date at write time, so a run past midnight starts a new file
            // on its own.
            try { File.AppendAllText(Path.Combine(pasta, $"{DateTime.Now:yyyy-MM-dd}.log"), linha + Environment.NewLine); }
            catch (IOException) { /* log nao pode derrubar o app */ }
        }
    }

    /// <summary>apaga os logs de mais de 3 dias. fica so isso de conta.</summary>
    public static void ApagarAntigos()
    {
        // Before Iniciar nothing was ever written to disk, so there is nothing to purge.
        if (pasta is null || !Directory.Exists(pasta)) return;
        foreach (var arq in Directory.GetFiles(pasta, "*.log"))
            if (File.GetLastWriteTime(arq) < DateTime.Now.AddDays(-DiasGuardados))
                try { File.Delete(arq); } catch (IOException) { /* log aberto, deixa pra rodar de novo */ }
    }
}
