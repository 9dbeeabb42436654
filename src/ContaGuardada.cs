namespace Wizard.Nucleo;

/// <summary>
/// O que sobrevive ao fechar da conta.
/// </summary>
public sealed record ContaGuardada(
    string Token,
    string Email,
    long ExpiraEmMs,
    long UsuarioId);
