// Substituto do DPAPI (System.Security.Cryptography.ProtectedData, so existe no Windows), compilado
// na biblioteca apenas fora do Windows. Cifra com AES-GCM sob uma chave do usuario atual, sorteada
// uma vez e guardada na pasta dele, legivel so por ele; a entropia, quando vem, entra como dado
// autenticado. Qualquer outra coisa no Unprotect da CryptographicException, como no Windows.
namespace System.Security.Cryptography;

internal enum DataProtectionScope { CurrentUser }

internal static class ProtectedData
{
    const int TamanhoDoNonce = 12;
    const int TamanhoDaTag = 16;

    static readonly Lazy<byte[]> chave = new(LerOuCriarChave);

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        var saida = new byte[TamanhoDoNonce + TamanhoDaTag + userData.Length];
        var nonce = saida.AsSpan(0, TamanhoDoNonce);
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(chave.Value, TamanhoDaTag);
        aes.Encrypt(nonce, userData, saida.AsSpan(TamanhoDoNonce + TamanhoDaTag), saida.AsSpan(TamanhoDoNonce, TamanhoDaTag), optionalEntropy);
        return saida;
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        if (encryptedData.Length < TamanhoDoNonce + TamanhoDaTag) throw new CryptographicException("dado protegido curto demais");
        var claro = new byte[encryptedData.Length - TamanhoDoNonce - TamanhoDaTag];
        using var aes = new AesGcm(chave.Value, TamanhoDaTag);
        aes.Decrypt(encryptedData.AsSpan(0, TamanhoDoNonce), encryptedData.AsSpan(TamanhoDoNonce + TamanhoDaTag),
            encryptedData.AsSpan(TamanhoDoNonce, TamanhoDaTag), claro, optionalEntropy);
        return claro;
    }

    static byte[] LerOuCriarChave()
    {
        var pasta = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "Wizard.Nucleo");
        var arquivo = Path.Combine(pasta, "dpapi.chave");
        if (File.Exists(arquivo)) return File.ReadAllBytes(arquivo);
        Directory.CreateDirectory(pasta, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var nova = RandomNumberGenerator.GetBytes(32);
        using (var f = new FileStream(arquivo, new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write, UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite }))
            f.Write(nova);
        return nova;
    }
}
