namespace Wizard.Nucleo;

/// <summary>
/// o json das releases publicas. os campos que nao aparecem aqui chegam null: por isso sha256 e minima sao
/// opcionais e viram null.
///
/// produto e assinaturaV2 tambem podem faltar: so as versoes novas trazem.
/// </summary>
public sealed record Manifesto(
    string Versao,
    string Url,
    string? Sha256,
    string? Minima,
    string? Notas,
    string? Produto,
    string? AssinaturaV2);

public static class Manifestos
{
    /// <summary>onde fica o manifesto de cada produto: a pasta de download dele, em <c>/versao.json</c>.</summary>
    public static string UrlDoManifesto(string produto) => "https://portal.example/baixar/" + produto + "/versao.json";

    /// <summary>o prefixo que o instalador de um produto tem de ter: um manifesto que indique um instalador fora
    /// dele nao vale como assinado.</summary>
    public static string PrefixoDoInstalador(string produto) => "https://portal.example/baixar/" + produto + "/";

    /// <summary>null se o nucleo nao le (corpo que nao e objeto). versao e url sao o minimo pra confiar.</summary>
    public static Manifesto? Ler(string json)
    {
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(json);
            var r = doc.RootElement;
            if (r.ValueKind != System.Text.Json.JsonValueKind.Object) return null;
            var versao = Texto(r, "versao");
            var url = Texto(r, "url");
            if (versao is null || url is null) return null;
            var sha = Texto(r, "sha256");
            // Only exactly 64 hex characters are kept, lowercased; anything else, including a
            // shorter or padded digest, becomes null rather than failing the whole manifest.
            sha = sha is { Length: 64 } && sha.All(Uri.IsHexDigit) ? sha.ToLowerInvariant() : null;
            // The lowercased sha is what enters TextoCanonico, so the backend must sign the
            // lowercase form.
            return new Manifesto(versao, url, sha, Texto(r, "minima"), Texto(r, "notas"), Texto(r, "produto"), Texto(r, "assinaturaV2"));
        }
        catch (System.Text.Json.JsonException) { return null; }   // corpo que nao e json: nao existe manifesto
    }

    internal static string? Texto(System.Text.Json.JsonElement r, string nome)
        => r.TryGetProperty(nome, out var v) && v.ValueKind == System.Text.Json.JsonValueKind.String ? v.GetString() : null;

    /// <summary>
    /// o que se assina, campo a campo, um por linha. quem mudar este formato muda tambem o do backend.
    /// </summary>
    public static string TextoCanonico(Manifesto m, string produto)
        => string.Join("\n", "v2", produto, m.Versao, m.Url, m.Sha256 ?? "", m.Minima ?? "");

    /// <summary>
    /// a assinatura do manifesto v2. confere produto e onde ele aponta antes de confiar nas chaves, pra um
    /// manifesto que indique instalador de outro lugar nao passar por assinado.
    /// </summary>
    public static bool Vale(Manifesto m, string produto, string chavePem)
    {
        // A manifest without produto (older format) has Produto null and never matches, so it is
        // never treated as signed.
        if (m.Produto != produto) return false;
        // Ordinal StartsWith with the trailing slash stops a look-alike such as
        // ".../baixar/hubextra/" from passing as product "hub".
        if (!m.Url.StartsWith(PrefixoDoInstalador(produto), StringComparison.Ordinal)) return false;
        return Chaves.Confere(chavePem, System.Text.Encoding.UTF8.GetBytes(TextoCanonico(m, produto)), m.AssinaturaV2);
    }

    /// <summary>compara ate tres numeros, tirando o v da frente. null quando nao for numero ou tiver sufixo
    /// (- ou +), que e quando o app nao manda aviso nenhum.</summary>
    public static int? Comparar(string a, string b)
    {
        // Example: Comparar("v1.2", "1.2.0") is 0, since missing parts count as zero;
        // Comparar("1.10", "1.9") is 1 because parts compare as numbers.
        var pa = Separar(a); var pb = Separar(b);
        if (pa is null || pb is null) return null;
        for (var i = 0; i < 3; i++)
        {
            var da = i < pa.Length ? pa[i] : 0;
            var db = i < pb.Length ? pb[i] : 0;
            if (da != db) return da < db ? -1 : 1;
        }
        return 0;
    }

    static int[]? Separar(string v)
    {
        var n = (v.StartsWith('v') ? v[1..] : v);
        // Any - or + makes the version uncomparable, so "1.2.0-beta" yields null instead of being
        // ordered against a release.
        if (n.Length == 0 || n.Contains('-') || n.Contains('+')) return null;
        var partes = n.Split('.');
        if (partes.Length > 3) return null;
        var nums = new int[partes.Length];
        for (var i = 0; i < partes.Length; i++)
            if (partes[i].Length == 0 || !partes[i].All(char.IsAsciiDigit) || !int.TryParse(partes[i], out nums[i])) return null;
        return nums;
    }

    /// <summary>piso so vale depois do manifesto chegar assinado.</summary>
    public static bool PisoBloqueia(string versaoLocal, Manifesto? valido)
        => valido is { Minima.Length: > 0 } && Comparar(versaoLocal, valido.Minima!) == -1;
}

/// <summary>o aviso do /api/aviso com os defaults ja postos (titulo vazio vira "Importante", tom fora da lista vira
/// "atencao", link que nao e https some). o que sobra aqui o app so pinta. id vazio ou texto vazio viram null: aviso
/// sem o que dizer e sem dono nao existe.</summary>
public sealed record Aviso(int Id, string Titulo, string Texto, string Tom, string? Url);
