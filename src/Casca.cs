using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Wizard.Nucleo;

/// <summary>
/// O que e igual em toda casca: instancia unica, trazer a outra instancia, manter acordado,
/// anexar console e registro de crash.
/// </summary>
public static class Casca
{
    private const uint EsContinuous = 0x80000000;
    private const uint EsSystemRequired = 0x00000001;
    private const int SwRestore = 9;

    [DllImport("kernel32.dll")]
    private static extern uint SetThreadExecutionState(uint esFlags);

    [DllImport("kernel32.dll")]
    private static extern bool AttachConsole(int pid);

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr hWnd);

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

    /// <summary>
    /// Mutex com nome. Null quando ja existe outra instancia: quem recebe null fecha e
    /// manda <see cref="TrazerOutraInstancia"/> para a janela de quem ja esta aberto.
    /// A referencia tem que morrer junto do processo, que o Windows larga na hora.
    /// </summary>
    public static Mutex? InstanciaUnica(string nome)
    {
        // The "Local\" prefix limits the mutex to the current session, so other logged-in users
        // can run their own instance.
        var mutex = new Mutex(true, @"Local\" + nome, out var primeira);
        if (primeira) return mutex;

        // The second instance does not own the mutex, so it releases its handle and reports that
        // it is not the first.
        mutex.Dispose();
        return null;
    }

    /// <summary>
    /// Outra instancia e qualquer processo com esse nome que nao seja este.
    /// </summary>
    public static void TrazerOutraInstancia(string nomeDoProcesso)
    {
        var outra = Process.GetProcessesByName(nomeDoProcesso)
            .FirstOrDefault(p => p.Id != Environment.ProcessId);
        // A process with no main window, such as one still starting up or hidden, is left alone.
        if (outra is null || outra.MainWindowHandle == IntPtr.Zero) return;

        // Restoring first brings a minimized window back before it is brought to the front.
        ShowWindow(outra.MainWindowHandle, SwRestore);
        SetForegroundWindow(outra.MainWindowHandle);
    }

    public static void ManterAcordado(bool ligado) =>
        SetThreadExecutionState(ligado ? EsContinuous | EsSystemRequired : EsContinuous);

    /// <summary>
    /// O exe tem subsistema de janela: o stdout do dotnet nao chega no terminal de onde
    /// ele foi chamado. Com o console anexado a saida aparece. Sem TTY isso e no-op.
    /// </summary>
    public static void AnexarConsole() => AttachConsole(-1);

    /// <summary>
    /// <paramref name="gravar"/> recebe a excecao formatada e decide o arquivo de crash
    /// de cada casca.
    /// </summary>
    public static void RegistrarCrash(Action<string> gravar)
    {
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            gravar($"excecao fatal: {e.ExceptionObject}");

        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            gravar($"task sem dono: {e.Exception}");
            // Marking the exception as observed keeps it from reaching the runtime's default
            // handling after it has been written out.
            e.SetObserved();
        };
    }
}
