using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace Wizard.Nucleo;

/// <summary>Base64url e a chave Ed25519 da licenca, sem depender do <c>openssl</c> do Windows.</summary>
public static class Chaves
{
    /// <summary>Chave publica Ed25519 em PEM da licenca.</summary>
    public const string LicencaPem =
        "-----BEGIN PUBLIC KEY-----\n" +
        "MCowBQYDK2VwAyEAZQZasQnu7L9WGL7KJ9+h21WCGZ/1sZbwYV4aREIMOpQ=\n" +
        "-----END PUBLIC KEY-----";

    /// <summary>Chave publica Ed25519 em PEM que assina pacote de bot e fonte na Release.</summary>
    public const string ReleasePem =
        "-----BEGIN PUBLIC KEY-----\n" +
        "MCowBQYDK2VwAyEAieCZhOGQXfiznmtbU1Z1HXQ8t4NProU/nZPErOxWKo0=\n" +
        "-----END PUBLIC KEY-----";

    public static byte[] DeBase64Url(string s)
    {
        var t = s.Trim().Replace('-', '+').Replace('_', '/');
        // This restores the padding that base64url drops, e.g. a length of 10 gets 2 '=' added to
        // reach 12.
        var padded = t.PadRight(t.Length + (4 - t.Length % 4) % 4, '=');
        return Convert.FromBase64String(padded);
    }

    public static string ParaBase64Url(byte[] b) =>
        Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>Le um PEM de chave publica e devolve a chave da BouncyCastle.</summary>
    public static Ed25519PublicKeyParameters LerPublica(string pem)
    {
        var pura = string.Concat(pem.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith("-----")));
        var der = Convert.FromBase64String(pura);
        // The raw Ed25519 key is the last 32 bytes of the DER SubjectPublicKeyInfo, so the header
        // is skipped by offset.
        return new Ed25519PublicKeyParameters(der, der.Length - 32);
    }

    /// <summary>
    /// Confere uma assinatura em base64url contra uma chave publica em PEM.
    /// </summary>
    public static bool Confere(string chavePem, byte[] mensagem, string assinaturaBase64Url)
    {
        if (string.IsNullOrEmpty(assinaturaBase64Url)) return false;
        try
        {
            var assinatura = DeBase64Url(assinaturaBase64Url);
            // An Ed25519 signature is always 64 bytes; any other length is refused before
            // verifying.
            if (assinatura.Length != 64) return false;
            var conferidor = new Ed25519Signer();
            conferidor.Init(false, LerPublica(chavePem));
            conferidor.BlockUpdate(mensagem, 0, mensagem.Length);
            return conferidor.VerifySignature(assinatura);
        }
        catch (Exception) { return false; }
    }
}
