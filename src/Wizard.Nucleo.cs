/*
 * Keeps a signed-in account and a license decision for a desktop product. Conta signs in over
 * HTTP, stores the session encrypted for the current Windows user, and attaches its bearer token
 * to requests made through ComCrachaAsync. LicencaDoPainel uses that account to fetch a signed
 * license token, keeps it in Estado, and asks Licencas.Verificar for a Veredito. That check runs
 * against a clock that Relogio never lets move backwards. Estado is a JSON file of local state
 * that is written to disk only after Carregar has given it a path. Http holds the two shared
 * clients, and Identificar stamps both with the product's headers.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Wizard.Nucleo;

/// <summary>
/// Holds at most one session in guardada, where null means signed out; the authorized calls return
/// early or throw when it is null.
/// </summary>
public sealed class Conta
{
    readonly Produto produto;
    readonly Pastas pastas;
    ContaGuardada? guardada;

    public Conta(Produto produto, Pastas pastas)
    {
        this.produto = produto;
        this.pastas = pastas;
        // Restores the last session at construction, so a missing or unreadable file just leaves
        // the account signed out.
        guardada = Carregar(pastas.ArquivoConta);
    }

    /// <summary>
    /// A stored session counts only while its expiry, in Unix milliseconds, is still ahead of the
    /// PC clock. An expired session stays in guardada and still feeds Email and UsuarioId.
    /// </summary>
    public bool Logada => guardada is not null && guardada.ExpiraEmMs > DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    public string? Email => guardada?.Email;

    public long? UsuarioId => guardada?.UsuarioId;

    /// <summary>
    /// Returns null on success and a user-facing message otherwise, so callers test for null
    /// instead of catching exceptions.
    /// </summary>
    public async Task<string?> EntrarAsync(string email, string senha)
    {
        if (email.Length == 0 || senha.Length == 0) { return "preencha e-mail e senha"; }
        try
        {
            using var r = await Http.Cliente.PostAsJsonAsync("https://painel.example/api/entrar", new { email, senha });
            var corpo = await r.Content.ReadAsStringAsync();
            // A non-2xx reply prefers the server's own erro text; for example, a 403 whose body
            // has no such field yields "o servidor respondeu 403".
            if (!r.IsSuccessStatusCode) { return MotivoDe(corpo, $"o servidor respondeu {(int)r.StatusCode}"); }

            var lida = LerEntrada(corpo);
            if (lida is null) { return "resposta inesperada do servidor"; }
            // The old session is replaced and written to disk only after the body has parsed
            // completely, so a malformed reply leaves the previous state untouched.
            guardada = new ContaGuardada(lida.Value.token, email, lida.Value.expiraEm, lida.Value.usuarioId);
            Salvar(pastas.ArquivoConta, guardada);
            Log.Info($"conta entrou: {email} ({produto.Nome})");
            return null;
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            return "sem conexao com painel.example";
        }
    }

    /// <summary>
    /// Accepts only an object with a string token and numeric expiraEm and usuarioId. Malformed
    /// JSON, or any missing or wrongly typed field, gives null.
    /// </summary>
    public static (string token, long expiraEm, long usuarioId)? LerEntrada(string corpo)
    {
        try
        {
            using var doc = JsonDocument.Parse(corpo);
            var raiz = doc.RootElement;
            if (raiz.ValueKind != JsonValueKind.Object || !raiz.TryGetProperty("token", out var token) || token.ValueKind != JsonValueKind.String)
            {
                return null;
            }
            if (!raiz.TryGetProperty("expiraEm", out var expiraEm) || expiraEm.ValueKind != JsonValueKind.Number)
            {
                return null;
            }
            if (!raiz.TryGetProperty("usuarioId", out var usuarioId) || usuarioId.ValueKind != JsonValueKind.Number)
            {
                return null;
            }
            return (token.GetString()!, expiraEm.GetInt64(), usuarioId.GetInt64());
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// A 401 signs out locally, and so does a usuarioId different from the stored one. Any other
    /// failure status or network error leaves the session as it is.
    /// </summary>
    public async Task ReconferirAsync()
    {
        if (guardada is null) { return; }
        try
        {
            using var r = await ComCrachaAsync(HttpMethod.Get, "/api/eu");
            if (r.StatusCode == HttpStatusCode.Unauthorized) { Sair(); return; }
            if (!r.IsSuccessStatusCode) { return; }

            using var doc = JsonDocument.Parse(await r.Content.ReadAsStringAsync());
            if (doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty("usuarioId", out var usuarioId)
                && usuarioId.ValueKind == JsonValueKind.Number
                && usuarioId.GetInt64() != guardada.UsuarioId)
            {
                Log.Erro("o /api/eu respondeu outro usuarioId; saindo");
                Sair();
            }
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException)
        {
            Log.Info("nao deu para reconferir a conta: " + e.GetType().Name);
        }
    }

    /// <summary>
    /// Tells the server first but ignores network failures, so the local sign-out below happens
    /// even when offline.
    /// </summary>
    public async Task SairAsync()
    {
        if (guardada is not null)
        {
            try
            {
                using var r = await ComCrachaAsync(HttpMethod.Post, "/api/sair");
            }
            catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
            {
            }
        }
        Sair();
    }

    /// <summary>
    /// Local-only sign-out: forgets the session and deletes its file, and an IO error on delete
    /// does not stop it.
    /// </summary>
    void Sair()
    {
        guardada = null;
        try
        {
            File.Delete(pastas.ArquivoConta);
        }
        catch (IOException)
        {
        }
        Log.Info("conta saiu");
    }

    /// <summary>
    /// Checks only that a session exists, not that it is unexpired. Extra headers are added without
    /// validation, and the caller disposes the returned response.
    /// </summary>
    public Task<HttpResponseMessage> ComCrachaAsync(HttpMethod metodo, string caminho, HttpContent? conteudo = null, IDictionary<string, string>? cabecalhos = null)
    {
        if (guardada is null) { throw new InvalidOperationException("sem conta"); }
        var req = new HttpRequestMessage(metodo, "https://painel.example" + caminho) { Content = conteudo };
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", guardada.Token);
        if (cabecalhos is not null)
        {
            foreach (var (k, v) in cabecalhos)
            {
                req.Headers.TryAddWithoutValidation(k, v);
            }
        }
        return Http.Cliente.SendAsync(req);
    }

    /// <summary>
    /// Uses the string field erro when the body is a JSON object that has one; for example,
    /// {"erro":"x"} gives "x", while plain text or {} gives padrao.
    /// </summary>
    public static string? MotivoDe(string corpo, string padrao)
    {
        try
        {
            using var doc = JsonDocument.Parse(corpo);
            if (doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty("erro", out var erro)
                && erro.ValueKind == JsonValueKind.String)
            {
                return erro.GetString();
            }
        }
        catch (JsonException)
        {
        }
        return padrao;
    }

    static ContaGuardada? Carregar(string arquivo)
    {
        try
        {
            if (!File.Exists(arquivo)) { return null; }
            var protegido = File.ReadAllBytes(arquivo);
            // Decrypts under the current-user data-protection scope, so only the same Windows user
            // can open the file. IO, decryption and JSON failures are logged and treated as signed
            // out.
            return JsonSerializer.Deserialize<ContaGuardada>(System.Text.Encoding.UTF8.GetString(ProtectedData.Unprotect(protegido, null, DataProtectionScope.CurrentUser)));
        }
        catch (Exception e) when (e is IOException or CryptographicException or JsonException)
        {
            Log.Erro("conta.dat ilegivel, pedindo login de novo: " + e.GetType().Name);
            return null;
        }
    }

    static void Salvar(string arquivo, ContaGuardada c)
    {
        // The session is serialized to JSON, encoded as UTF-8 and encrypted under the current-user
        // scope before it is written.
        var protegido = ProtectedData.Protect(System.Text.Encoding.UTF8.GetBytes(JsonSerializer.Serialize(c)), null, DataProtectionScope.CurrentUser);
        File.WriteAllBytes(arquivo, protegido);
    }
}

/// <summary>
/// Mutable local state saved as indented camelCase JSON; only the public properties are persisted.
/// </summary>
public sealed class Estado
{
    public string? TokenLicenca { get; set; }
    public string TemperoHex { get; set; } = "";
    public long InstanteConfiavelMs { get; set; }

    public int AvisoOcultoAteId { get; set; }
    public Dictionary<string, int> TentativasDeInstalar { get; set; } = new();
    public string? BloqueioDoProduto { get; set; }

    /// <summary>
    /// Set only by Carregar; without it Salvar does nothing, so instances made by De or new stay in
    /// memory.
    /// </summary>
    string? arquivo;

    /// <summary>
    /// Returns a stable 32-byte random value as 64 lowercase hex characters. Any other stored
    /// length, such as the empty string on first run, makes it draw a new value and save it.
    /// </summary>
    public string TemperoOuSorteia()
    {
        if (TemperoHex.Length == 64) { return TemperoHex; }
        TemperoHex = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
        Salvar();
        return TemperoHex;
    }

    public static Estado Carregar(string arquivo)
    {
        // A missing file gives fresh state; an unreadable one yields an empty string, which De
        // also turns into fresh state.
        var e = File.Exists(arquivo) ? De(LerOuVazio(arquivo)) : new Estado();
        e.arquivo = arquivo;
        return e;
    }

    public static Estado De(string json)
    {
        try
        {
            // A JSON null literal deserializes to null, hence the fallback.
            return JsonSerializer.Deserialize<Estado>(json, Opcoes) ?? new Estado();
        }
        catch (JsonException)
        {
            return new Estado();
        }
    }

    public void Salvar()
    {
        if (arquivo is null) { return; }
        File.WriteAllText(arquivo, JsonSerializer.Serialize(this, Opcoes));
    }

    static string LerOuVazio(string arquivo)
    {
        try { return File.ReadAllText(arquivo); }
        catch (IOException) { return ""; }
    }

    static readonly JsonSerializerOptions Opcoes = new JsonSerializerOptions
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };
}

public static class Http
{
    /// <summary>
    /// The 20-second client carries every request made in this file; Longo allows 15 minutes for
    /// slower requests.
    /// </summary>
    public static readonly HttpClient Cliente = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };

    public static readonly HttpClient Longo = new HttpClient { Timeout = TimeSpan.FromMinutes(15) };

    public static void Identificar(Produto p)
    {
        foreach (var cliente in new[] { Cliente, Longo })
        {
            // Clearing and removing before adding means repeated calls replace the values instead
            // of piling up duplicates.
            cliente.DefaultRequestHeaders.UserAgent.Clear();
            cliente.DefaultRequestHeaders.UserAgent.ParseAdd(p.Nome + "/" + p.Versao);
            cliente.DefaultRequestHeaders.Remove("x-zenvizo-produto");
            cliente.DefaultRequestHeaders.Add("x-zenvizo-produto", p.Chave);
        }
    }
}

public sealed class LicencaDoPainel
{
    /// <summary>
    /// Public key in PEM form that Licencas.Verificar uses to check the token signature.
    /// </summary>
    const string PublicaPem = "-----BEGIN PUBLIC KEY-----\nMCowBQYDK2VwAyEAZQZasQnu7L9WGL7KJ9+h21WCGZ/1sZbwYV4aREIMOpQ=\n-----END PUBLIC KEY-----";

    readonly Conta cq;
    readonly Estado cr;
    readonly string? impressao;

    public LicencaDoPainel(Conta conta, Estado estado)
    {
        cq = conta;
        cr = estado;
        // Computed once; when the machine ID cannot be read it is null, and RevalidarAsync then
        // sends no machine header.
        impressao = Licencas.ImpressaoDaMaquina(Licencas.MachineGuid());
    }

    public DateTimeOffset AgoraConfiavel()
    {
        // Ratchet: suppose the stored instant is 1,000,000. A PC clock at 900,000 returns
        // 1,000,000 with no write, and a PC clock at 1,200,000 stores and returns 1,200,000.
        var dt = Relogio.Confiavel(DateTimeOffset.UtcNow, cr.InstanteConfiavelMs);
        if (dt.ToUnixTimeMilliseconds() > cr.InstanteConfiavelMs)
        {
            cr.InstanteConfiavelMs = dt.ToUnixTimeMilliseconds();
            cr.Salvar();
        }
        return dt;
    }

    public Veredito Atual()
    {
        // Logada guarantees a stored session, so UsuarioId has a value on the next line.
        if (!cq.Logada) { return new Veredito(false, "sem-conta", null); }
        var v = Licencas.Verificar(cr.TokenLicenca, PublicaPem, AgoraConfiavel(), cq.UsuarioId!.Value);
        return ComBloqueio(v, cr.BloqueioDoProduto);
    }

    /// <summary>
    /// A block overrides only an active verdict and keeps its license details; an inactive verdict
    /// keeps its own reason.
    /// </summary>
    public static Veredito ComBloqueio(Veredito v, string? bloqueio)
    {
        if (!v.Ativa || bloqueio is null) { return v; }
        return new Veredito(false, "produto-bloqueado", v.Licenca);
    }

    /// <summary>
    /// Fetches a fresh license token. A failed status or a network error keeps the stored token and
    /// block unchanged.
    /// </summary>
    public async Task RevalidarAsync()
    {
        if (!cq.Logada) { return; }
        try
        {
            var cabecalhos = impressao is null ? null : new Dictionary<string, string> { ["x-zenvizo-maquina"] = impressao };
            using var r = await cq.ComCrachaAsync(HttpMethod.Get, "/api/licenca", null, cabecalhos);
            if (!r.IsSuccessStatusCode)
            {
                Log.Info($"/api/licenca respondeu {(int)r.StatusCode}");
                return;
            }

            using var doc = JsonDocument.Parse(await r.Content.ReadAsStringAsync());
            if (doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty("token", out var token)
                && token.ValueKind == JsonValueKind.String)
            {
                cr.TokenLicenca = token.GetString()!;
                // Token and block are replaced together, so a reply without bloqueio clears an
                // earlier block.
                cr.BloqueioDoProduto = LerBloqueio(doc.RootElement);
                cr.Salvar();
                Log.Info("licenca revalidada: " + Atual().Motivo + (cr.BloqueioDoProduto is null ? "" : " (" + cr.BloqueioDoProduto + ")"));
            }
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException)
        {
            Log.Info("nao deu para revalidar a licenca: " + e.GetType().Name);
        }
    }

    /// <summary>
    /// No bloqueio object means null. {"bloqueio":{}} or an empty motivo gives the default text,
    /// and {"bloqueio":{"motivo":"x"}} gives "x".
    /// </summary>
    public static string? LerBloqueio(JsonElement raiz)
    {
        if (raiz.ValueKind != JsonValueKind.Object || !raiz.TryGetProperty("bloqueio", out var b) || b.ValueKind != JsonValueKind.Object)
        {
            return null;
        }
        return b.TryGetProperty("motivo", out var motivo) && motivo.ValueKind == JsonValueKind.String && motivo.GetString()!.Length > 0
            ? motivo.GetString()
            : "bloqueado pelo admin";
    }

    public string MotivoDoBloqueio => cr.BloqueioDoProduto ?? "";

    /// <summary>
    /// Clears only the token; a stored block stays in place.
    /// </summary>
    public void Esquecer()
    {
        cr.TokenLicenca = null;
        cr.Salvar();
    }
}

public sealed record LicencaLida(string Id, string ClienteId, DateTimeOffset ExpiraEm, DateTimeOffset RenovarAte, int Vagas);

public sealed record Veredito(bool Ativa, string Motivo, LicencaLida? Licenca);

public static class Licencas
{
    const int VersaoDoToken = 1;

    /// <summary>
    /// Checks run in a fixed order and the first failure names the reason. For example, a validly
    /// signed token that is both expired and from another account reports expirada.
    /// </summary>
    public static Veredito Verificar(string? token, string chavePem, DateTimeOffset agora, long usuarioId)
    {
        if (string.IsNullOrWhiteSpace(token)) { return Nao("sem-licenca"); }

        // The token is payload.signature. The signature covers the payload text's ASCII bytes
        // exactly as received and is checked before any decoding.
        var partes = token.Split('.');
        if (partes.Length != 2 || partes[0].Length == 0 || partes[1].Length == 0) { return Nao("formato-invalido"); }
        if (!Chaves.Confere(chavePem, Encoding.ASCII.GetBytes(partes[0]), partes[1])) { return Nao("assinatura-invalida"); }

        int v;
        LicencaLida licenca;
        try
        {
            using var doc = JsonDocument.Parse(Chaves.DeBase64Url(partes[0]));
            var r = doc.RootElement;
            // A missing field throws KeyNotFoundException, a wrong JSON type throws
            // InvalidOperationException and a bad date throws FormatException; each maps to
            // formato-invalido.
            v = r.GetProperty("v").GetInt32();
            var vagas = r.GetProperty("vagas").GetInt32();
            // A negative seat count is malformed; zero passes here and becomes sem-vaga at the
            // end.
            if (vagas < 0) { return Nao("formato-invalido"); }
            licenca = new LicencaLida(r.GetProperty("licenca").GetString() ?? "", r.GetProperty("usuarioId").GetString() ?? "", Instante(r.GetProperty("exp").GetString()), Instante(r.GetProperty("ren").GetString()), vagas);
            if (licenca.Id.Length == 0 || licenca.ClienteId.Length == 0) { return Nao("formato-invalido"); }
        }
        catch (Exception e) when (e is JsonException or FormatException or KeyNotFoundException or InvalidOperationException)
        {
            return Nao("formato-invalido");
        }

        if (v != VersaoDoToken) { return Nao("versao-desconhecida"); }
        // An expiry at the Unix epoch is read as no license rather than as an expired one.
        if (licenca.ExpiraEm == DateTimeOffset.UnixEpoch) { return Nao("sem-licenca"); }
        if (licenca.ExpiraEm <= agora) { return Nao("expirada"); }
        if (licenca.RenovarAte <= agora) { return Nao("precisa-revalidar"); }
        // The payload's usuarioId is a string compared with invariant digits, so account 42 must
        // appear as "42".
        if (licenca.ClienteId != usuarioId.ToString(System.Globalization.CultureInfo.InvariantCulture)) { return Nao("de-outra-conta"); }
        if (licenca.Vagas == 0) { return Nao("sem-vaga"); }

        return new Veredito(true, "ativa", licenca);
    }

    /// <summary>
    /// A null date throws FormatException so that it joins the formato-invalido path; RoundtripKind
    /// keeps the offset written in the string.
    /// </summary>
    static DateTimeOffset Instante(string? iso) => DateTimeOffset.Parse(iso ?? throw new FormatException(), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind);

    static Veredito Nao(string motivo) => new Veredito(false, motivo, null);

    /// <summary>
    /// The trimmed, lowercased ID is prefixed with a fixed label, hashed with SHA-256 and cut to
    /// its first 32 hex characters (16 bytes). Case and surrounding spaces do not change the
    /// result, and blank input gives null.
    /// </summary>
    public static string? ImpressaoDaMaquina(string? guid)
    {
        var g = (guid ?? "").Trim().ToLowerInvariant();
        if (g.Length == 0) { return null; }
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes("zenvizo-licenca-v1|" + g));
        return Convert.ToHexString(hash).ToLowerInvariant()[..32];
    }

    /// <summary>
    /// Reads the Windows machine ID from the registry. A missing key, a non-string value or an
    /// access error gives null.
    /// </summary>
    public static string? MachineGuid()
    {
        try
        {
            using var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            return k?.GetValue("MachineGuid") as string;
        }
        catch (Exception e) when (e is System.Security.SecurityException or IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}

public static class Relogio
{
    /// <summary>
    /// Returns whichever instant is later; when the two are equal, the PC clock is returned.
    /// </summary>
    public static DateTimeOffset Confiavel(DateTimeOffset relogioDoPc, long guardadoMs)
    {
        if (relogioDoPc.ToUnixTimeMilliseconds() < guardadoMs) { return DateTimeOffset.FromUnixTimeMilliseconds(guardadoMs); }
        return relogioDoPc;
    }
}
