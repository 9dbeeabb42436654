using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;

namespace Wizard.Nucleo.Testes;

/// <summary>Pasta temporaria de dados e um par Ed25519 feito no teste.</summary>
sealed class PastaTemporaria : IDisposable
{
    public string Caminho { get; } = Path.Combine(Path.GetTempPath(), "wizard-teste-" + Guid.NewGuid().ToString("N"));
    public Pastas Pastas { get; }

    public PastaTemporaria()
    {
        Pastas = Pastas.Em(Caminho);
        Pastas.Criar();
    }

    public void Dispose() => Directory.Delete(Caminho, true);
}

static class ParDeChaves
{
    public static (string Publica, Ed25519PrivateKeyParameters Privada) Novo()
    {
        var gerador = new Ed25519KeyPairGenerator();
        gerador.Init(new Ed25519KeyGenerationParameters(new SecureRandom()));
        var par = gerador.GenerateKeyPair();
        var spki = Convert.FromHexString("302a300506032b6570032100").Concat(((Ed25519PublicKeyParameters)par.Public).GetEncoded());
        return ("-----BEGIN PUBLIC KEY-----\n" + Convert.ToBase64String(spki.ToArray()) + "\n-----END PUBLIC KEY-----", (Ed25519PrivateKeyParameters)par.Private);
    }

    public static string Assinar(Ed25519PrivateKeyParameters privada, byte[] mensagem)
    {
        var assinador = new Ed25519Signer();
        assinador.Init(true, privada);
        assinador.BlockUpdate(mensagem, 0, mensagem.Length);
        return Chaves.ParaBase64Url(assinador.GenerateSignature());
    }
}
