// Substituto do registro do Windows (Microsoft.Win32.Registry.LocalMachine e null fora dele),
// compilado na biblioteca apenas fora do Windows. So responde o que o codigo le:
// SOFTWARE\Microsoft\Cryptography / MachineGuid, tirado do machine-id que o sistema guarda,
// escrito como GUID. Qualquer outra chave ou valor, ou maquina sem id, da null.
namespace Microsoft.Win32;

internal static class Registry
{
    public static readonly RegistryKey LocalMachine = new(null);
}

internal sealed class RegistryKey(string? machineGuid) : IDisposable
{
    public RegistryKey? OpenSubKey(string name) =>
        name.Equals(@"SOFTWARE\Microsoft\Cryptography", StringComparison.OrdinalIgnoreCase) ? new RegistryKey(LerMachineId()) : null;

    public object? GetValue(string name) =>
        name.Equals("MachineGuid", StringComparison.OrdinalIgnoreCase) ? machineGuid : null;

    public void Dispose() { }

    static string? LerMachineId()
    {
        const string arquivo = "/etc/machine-id";
        return File.Exists(arquivo) && Guid.TryParseExact(File.ReadAllText(arquivo).Trim(), "N", out var g) ? g.ToString("D") : null;
    }
}
