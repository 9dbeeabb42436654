/*
 * Runs a fixed self-test of the core's parsing, signature and policy helpers and prints one ok or
 * FALHA line per case to a chosen writer. Rodar points the shared writer at its argument, zeroes
 * the shared failure counter, then calls seven case groups in a fixed order. Each case goes
 * through Confere, which bumps the counter on a false result and writes the line. Signature cases
 * use either manifests and a publisher package embedded as constants or data freshly signed with a
 * throwaway Ed25519 pair from ParDeTeste. The bot group also writes, reads and corrupts a
 * temporary cache file and deletes it afterwards.
 */
using System.Text.Json;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;

namespace Wizard.Nucleo;

/// <summary>
/// Os casos do núcleo: cada Confere é um nome e um bool, escrito na saída como
/// ok ou FALHA, e a contagem de falhas é o resultado.
/// </summary>
public static class Autoteste
{
    /// <summary>
    /// Read-only view of the counter, so callers can see the result of the last Rodar without being
    /// able to reset or bump it.
    /// </summary>
    public static int Falhas => falhas;
    /// <summary>
    /// Shared by every case group. Only Confere increments it, and only Rodar sets it back to zero,
    /// so calling Confere on its own keeps adding to the previous total.
    /// </summary>
    static int falhas;

    /// <summary>
    /// Starts as the console, so a Confere call made before any Rodar still prints somewhere. Rodar
    /// replaces it, and the new writer stays in place after Rodar returns.
    /// </summary>
    static TextWriter saida = Console.Out;

    /// <summary>O manifesto que o servidor publica hoje — pokeidle 0.1.4, assinado de verdade.</summary>
    public const string ManifestoPokeidle014 = "{\"versao\":\"0.1.4\",\"url\":\"https://downloads.example/baixar/pokeidle/WizardPIW-Setup-0.1.4.exe\",\"sha256\":\"c0a662ff858430dacc7ca2a661bd0d60156cecdeda0b8b4deec37a8864838bb2\",\"notas\":\"Painel novo\",\"publicado_em\":\"2026-09-15\",\"minima\":null,\"produto\":\"pokeidle\",\"assinaturaV2\":\"CnpGcRd1T2DfVAbnykNHWtdIpa5aAvgACA1gNd08NwHH71WVSi6Kt5kB8I4hENvNDg2MrMnLvG8Wh7KOcVV-Dw\"}";
    /// <summary>
    /// Carries both an assinatura and an assinaturaV2 field. The cases below use only the V2 one,
    /// to show that a manifest for another product fails as pokeidle yet verifies under its own
    /// product name.
    /// </summary>
    public const string ManifestoHuntera192 = "{\"versao\":\"1.9.2\",\"url\":\"https://downloads.example/baixar/WizardHT-Setup-1.9.2.exe\",\"sha256\":\"7d72a49cc72fbb95b9a0e7d2d694ab2a74da632056918b1ed8a327502020b6a7\",\"minima\":null,\"produto\":\"huntera\",\"assinatura\":\"HdWgs19nEd-M_ojHW3ZLPnuvsWEU1i-py6pt5lklkWQ38CGjNM8iRy--NKWdJPz7DINOU_savqs31at3XSlqCQ\",\"assinaturaV2\":\"OIKpSGhP--vbzl-k3lKgUqOhTEG2lxiNreSs8A-nOmfu7g4tgVV2wzDGfPVa9uuJgyKH62tk2qqzIqXj1lTBBw\"}";

    /// <summary>A resposta crua do /api/pokeidle/no-ar de 10 de outubro de 2026.</summary>
    const string AvisoReal = "{\"aviso\":{\"id\":4,\"titulo\":\"Novo discord\",\"texto\":\"Por favor acessem o novo discord do produto\",\"tom\":\"atencao\",\"url\":\"https://discord.gg/exemplo\",\"publicado_em\":\"2026-09-16\"}}";

    /// <summary>A chave pública do publicador de teste.</summary>
    const string ChaveDoPublicadorDeTeste = "-----BEGIN PUBLIC KEY-----\nMCowBQYDK2VwAyEA+7ZeceS5a9RoQSfLMKtpWG/5KRwIj+UoL7c8BUAr1NY=\n-----END PUBLIC KEY-----";

    /// <summary>
    /// O arquivo que scripts/publicar-bot.mjs grava de verdade — de um bundle que
    /// casa a acentuação: se o utf8 do JS e o UTF8Encoding do C# discordassem num
    /// byte, o sha256 recalculado aqui e o do pacote já não bateriam.
    /// </summary>
    const string PacoteDoPublicadorDeTeste = "{\"v\":1,\"produto\":\"teste\",\"versao\":\"v9.99\",\"arquivos\":{\"00-nucleo.js\":\"const AH_VERSAO = 'v9.99';\\nconsole.log('ola');\",\"01-acento.js\":\"// ação, coração\",\"NOTAS.md\":\"# notas\"},\"sha256\":\"23744b372b26cea6de120f2b05e2eb52d27bd77bd190f5c424a8bd1ed517f64c\",\"assinatura\":\"mj11u_xVu96m9SCI6-OTOHFDWVeV0OdNalsqsxMqTbOt4u9-MbDd3tJbAJfdMok3zG-UESG2bWxEuIIciqniCw\"}";

    /// <summary>Roda tudo e escreve ok/FALHA na saída dada. Devolve a contagem.</summary>
    public static int Rodar(TextWriter para)
    {
        // The writer and counter must be set before any case group runs, because every Confere
        // call reads them.
        saida = para;
        falhas = 0;
        EstadoCasos();
        ManifestoCasos();
        LicencaCasos();
        ContaCasos();
        AvisoCasos();
        LogCasos();
        BotCasos();
        // The summary line comes after all groups, so the total it prints includes every case. The
        // same count is the return value, and zero means everything passed.
        saida.WriteLine(falhas == 0 ? "nucleo: PASSOU" : $"nucleo: {falhas} FALHA(S)");
        return falhas;
    }

    /// <summary>
    /// Public, so code outside this class can add its own cases, which count toward the same tally
    /// and print to the same writer.
    /// </summary>
    public static void Confere(string nome, bool ok)
    {
        // The counter is bumped before the line is written. A throwing writer therefore still
        // leaves the failure counted.
        if (!ok) falhas++;
        saida.WriteLine((ok ? "ok   " : "FALHA") + " " + nome);
    }

    /// <summary>
    /// Json lixo nunca apaga o estado, e campo que o núcleo não conhece não trava.
    /// </summary>
    static void EstadoCasos()
    {
        // Broken JSON, empty text and unknown fields must all produce a usable state object rather
        // than an exception. Here that shows up as defaults (0, null) or as the known field still
        // being read.
        Confere("estado: json lixo vira estado novo",
            Estado.De("{nao e json").InstanteConfiavelMs == 0L);
        Confere("estado: json vazio vira estado novo",
            Estado.De("").TokenLicenca == null);
        Confere("estado: campo desconhecido e ignorado",
            Estado.De("{\"futuro\":1,\"avisoOcultoAteId\":4}").AvisoOcultoAteId == 4);
        // Checks that a nested object maps into the dictionary field, keyed by the version string.
        var dic = Estado.De("{\"tentativasDeInstalar\":{\"0.3.0\":2}}");
        Confere("estado: dicionario de tentativas le", dic.TentativasDeInstalar["0.3.0"] == 2);
    }

    static void ManifestoCasos()
    {
        // Ler returns null on unreadable input (see the cases further down). The null-forgiving
        // operator here assumes the embedded manifest always parses.
        var m = Manifestos.Ler(ManifestoPokeidle014);
        Confere("manifesto real do 0.1.4 vale como pokeidle",
            Manifestos.Vale(m!, "pokeidle", Chaves.ReleasePem));
        // The same signed manifest is rejected when checked under another product name, so the
        // product name must be part of what is verified.
        Confere("o mesmo conferido como huntera nao vale",
            !Manifestos.Vale(m!, "huntera", Chaves.ReleasePem));
        // Each `with` copy changes a single field of the valid manifest. Version, URL and
        // signature must each be able to make Vale fail by themselves, and malformed or short
        // signatures must return false instead of throwing.
        Confere("versao trocada nao vale", !Manifestos.Vale(m! with { Versao = "0.1.5" }, "pokeidle", Chaves.ReleasePem));
        Confere("url fora da pasta do produto nao vale", !Manifestos.Vale(m! with { Url = "https://downloads.example/baixar/x.exe" }, "pokeidle", Chaves.ReleasePem));
        Confere("sem assinatura nao vale", !Manifestos.Vale(m! with { AssinaturaV2 = null }, "pokeidle", Chaves.ReleasePem));
        Confere("assinatura lixo nao vale e nao explode", !Manifestos.Vale(m! with { AssinaturaV2 = "@@@" }, "pokeidle", Chaves.ReleasePem));
        Confere("assinatura curta nao vale e nao explode", !Manifestos.Vale(m! with { AssinaturaV2 = "AAAA" }, "pokeidle", Chaves.ReleasePem));

        // Vale rejects this manifest as pokeidle, while its V2 signature verifies over the
        // canonical text built with "huntera" under the same release key. The key alone does not
        // separate products; the product name in the signed text does.
        var h = Manifestos.Ler(ManifestoHuntera192)!;
        Confere("manifesto real do Huntera nao vale como pokeidle", !Manifestos.Vale(h, "pokeidle", Chaves.ReleasePem));
        Confere("assinatura do Huntera confere com a mesma chave de release",
            Chaves.Confere(Chaves.ReleasePem, System.Text.Encoding.UTF8.GetBytes(Manifestos.TextoCanonico(h, "huntera")), h.AssinaturaV2!));

        // Ler refuses input without a version and any non-object JSON or HTML body. A sha256 value
        // that is not a valid digest is dropped to null rather than failing the whole manifest.
        Confere("Ler recusa json sem versao", Manifestos.Ler("{\"url\":\"x\"}") == null);
        Confere("Ler recusa html", Manifestos.Ler("<html>502</html>") == null);
        Confere("Ler recusa array", Manifestos.Ler("[]") == null);
        Confere("Ler ignora sha256 torto", Manifestos.Ler("{\"versao\":\"1\",\"url\":\"u\",\"sha256\":\"zz\"}")!.Sha256 == null);
        Confere("Ler aceita minima ausente", Manifestos.Ler("{\"versao\":\"1\",\"url\":\"u\"}")!.Minima == null);

        // Comparar returns -1, 0, 1 or null. "0.10.0" vs "0.9.9" gives 1, so fields are compared
        // as numbers (10 > 9), not as text. A missing third field counts as 0, and a leading v is
        // ignored.
        Confere("0.1.4 < 0.2.0", Manifestos.Comparar("0.1.4", "0.2.0") == -1);
        Confere("0.10.0 > 0.9.9", Manifestos.Comparar("0.10.0", "0.9.9") == 1);
        Confere("0.3 == 0.3.0", Manifestos.Comparar("0.3", "0.3.0") == 0);
        Confere("v0.2.0 == 0.2.0", Manifestos.Comparar("v0.2.0", "0.2.0") == 0);
        // Null means "not comparable". Pre-release suffixes, a fourth field and non-numeric text
        // all land here, and callers must handle null separately from the three ordered results.
        Confere("pre-release e null", Manifestos.Comparar("0.4.0-beta", "0.4.0") == null);
        Confere("quatro campos e null", Manifestos.Comparar("0.2.0.0", "0.2.0") == null);
        Confere("lixo e null", Manifestos.Comparar("abc", "0.1.0") == null);

        // The minimum-version gate blocks only when a manifest exists, has a Minima, that Minima
        // is readable, and the current version is strictly lower. Any missing or unreadable piece
        // lets the app through.
        Confere("piso: sem manifesto nao bloqueia", !Manifestos.PisoBloqueia("0.1.0", null));
        Confere("piso: sem minima nao bloqueia", !Manifestos.PisoBloqueia("0.1.0", m));
        Confere("piso: 0.1.0 < 0.2.0 bloqueia", Manifestos.PisoBloqueia("0.1.0", m! with { Minima = "0.2.0" }));
        Confere("piso: 0.2.0 >= 0.2.0 nao bloqueia", !Manifestos.PisoBloqueia("0.2.0", m! with { Minima = "0.2.0" }));
        Confere("piso: minima ilegivel nao bloqueia", !Manifestos.PisoBloqueia("0.1.0", m! with { Minima = "abc" }));

        // The signed text is five newline-terminated lines: the literal v2, the product, the
        // version, the URL and the sha256.
        Confere("texto canonico v2", Manifestos.TextoCanonico(m!, "pokeidle") == "v2\npokeidle\n0.1.4\n" + m!.Url + "\n" + m!.Sha256 + "\n");
        // The sample includes both '_' and '-', the characters that differ from standard base64,
        // and has no padding, so the round trip must keep both unchanged.
        Confere("base64url ida e volta", Chaves.ParaBase64Url(Chaves.DeBase64Url("AQID_-8")) == "AQID_-8");
    }

    /// <summary>Par ed25519 de teste, com a pública em PEM no formato SubjectPublicKeyInfo.</summary>
    static (string Publica, Ed25519PrivateKeyParameters Privada) ParDeTeste()
    {
        // A new random pair is made on every call. No signature produced with it can verify
        // against the fixed keys used elsewhere.
        var gerador = new Ed25519KeyPairGenerator();
        gerador.Init(new Ed25519KeyGenerationParameters(new SecureRandom()));
        var par = gerador.GenerateKeyPair();
        var bruta = ((Ed25519PublicKeyParameters)par.Public).GetEncoded();
        // Prepends a fixed DER header to the 32 raw public-key bytes so the result can be wrapped
        // as PEM, the same shape as the embedded keys.
        var spki = Convert.FromHexString("302a300506032b6570032100").Concat(bruta).ToArray();
        return ("-----BEGIN PUBLIC KEY-----\n" + Convert.ToBase64String(spki) + "\n-----END PUBLIC KEY-----", (Ed25519PrivateKeyParameters)par.Private);
    }

    /// <summary>
    /// Signs the exact bytes given and returns base64url, the encoding Chaves.Confere and the
    /// verifiers below decode.
    /// </summary>
    static string Assinar(Ed25519PrivateKeyParameters privada, byte[] msg)
    {
        var sinalizador = new Ed25519Signer();
        sinalizador.Init(true, privada);
        sinalizador.BlockUpdate(msg, 0, msg.Length);
        return Chaves.ParaBase64Url(sinalizador.GenerateSignature());
    }

    /// <summary>Token no jeito do ecossistema Wizard: base64url(corpo) + "." + assinatura.</summary>
    static string TokenDeTeste(Ed25519PrivateKeyParameters privada, object payload)
    {
        var corpo = Chaves.ParaBase64Url(System.Text.Encoding.UTF8.GetBytes(JsonSerializer.Serialize(payload)));
        // The signature covers the ASCII bytes of the base64url body, not the JSON itself.
        // Changing the body text, even to an equivalent encoding, breaks verification.
        return corpo + "." + Assinar(privada, System.Text.Encoding.ASCII.GetBytes(corpo));
    }

    static void LicencaCasos()
    {
        // A local factory returns a fresh valid payload each time. With agora as now, exp and ren
        // both lie ahead, vagas is 20 and usuarioId is "42", so the verdict is ativa for account
        // 42.
        object Bom() => new { v = 1, licenca = "L1", usuarioId = "42", exp = "2027-01-01T00:00:00.000Z", ren = "2026-12-01T00:00:00.000Z", vagas = 20, emitidoEm = "2026-10-01T00:00:00.000Z" };
        var agora = DateTimeOffset.Parse("2026-10-10T12:00:00Z");
        var (chave, privada) = ParDeTeste();

        // Missing token, token without a dot and an undecodable signature each get their own
        // reason code. This shows that the format is checked before the signature.
        Confere("licenca: token nulo e sem-licenca", Licencas.Verificar(null, chave, agora, 42).Motivo == "sem-licenca");
        Confere("licenca: sem ponto e formato-invalido", Licencas.Verificar("abc", chave, agora, 42).Motivo == "formato-invalido");
        Confere("licenca: assinatura lixo e assinatura-invalida", Licencas.Verificar("abc.def", chave, agora, 42).Motivo == "assinatura-invalida");
        var boa = Licencas.Verificar(TokenDeTeste(privada, Bom()), chave, agora, 42);
        // An active verdict also exposes the parsed license, here with the 20 seats from the
        // payload.
        Confere("licenca: token bom e ativa", boa.Ativa && boa.Motivo == "ativa" && boa.Licenca!.Vagas == 20);
        // o bloqueio entra por cima do que o token diz
        Confere("licenca: bloqueio do produto fecha o veredito bom com produto-bloqueado",
            LicencaDoPainel.ComBloqueio(boa, "pausa") is Veredito p && !p.Ativa && p.Motivo == "produto-bloqueado");
        // Without a block reason, the verdict must come back equal to the input. Only a non-null
        // reason turns an active verdict into produto-bloqueado, and an already inactive one keeps
        // its own reason.
        Confere("licenca: sem bloqueio o veredito passa igual", LicencaDoPainel.ComBloqueio(boa, null) == boa);
        Confere("licenca: bloqueio nao muda veredito ja inativo",
            LicencaDoPainel.ComBloqueio(Licencas.Verificar(null, chave, agora, 42), "x").Motivo == "sem-licenca");
        // LerBloqueio reads bloqueio.motivo from the response root and returns null when there is
        // no bloqueio object.
        using (var doc = JsonDocument.Parse("{\"token\":\"a.b\",\"bloqueio\":{\"produto\":\"pokeidle\",\"motivo\":\"pausa\"}}"))
            Confere("licenca: le o motivo do bloqueio", LicencaDoPainel.LerBloqueio(doc.RootElement) == "pausa");
        using (var doc = JsonDocument.Parse("{\"token\":\"a.b\"}"))
            Confere("licenca: sem bloqueio le null", LicencaDoPainel.LerBloqueio(doc.RootElement) == null);
        // A token signed by the throwaway pair fails against a different fixed public key, so
        // verification depends on the key passed in.
        Confere("licenca: token bom com a chave real do app e assinatura-invalida", Licencas.Verificar(TokenDeTeste(privada, Bom()), "-----BEGIN PUBLIC KEY-----\nMCowBQYDK2VwAyEAZQZasQnu7L9WGL7KJ9+h21WCGZ/1sZbwYV4aREIMOpQ=\n-----END PUBLIC KEY-----", agora, 42).Motivo == "assinatura-invalida");

        // Puts a different body in front of the original signature. The signature no longer
        // matches, so the result must be assinatura-invalida and not a reason derived from the new
        // body's content.
        var corpo = "eyJ2IjoxfQ." + TokenDeTeste(privada, Bom()).Split('.')[1];
        Confere("licenca: corpo adulterado e assinatura-invalida", Licencas.Verificar(corpo, chave, agora, 42).Motivo == "assinatura-invalida");
        // An exp at the epoch is treated as having no license, while a real past exp (before
        // agora) gives expirada. The two cases must stay distinct.
        Confere("licenca: exp na epoca e sem-licenca",
            Licencas.Verificar(TokenDeTeste(privada, new { v = 1, licenca = "L1", usuarioId = "42", exp = "1970-01-01T00:00:00.000Z", ren = "2026-12-01T00:00:00.000Z", vagas = 20, emitidoEm = "x" }), chave, agora, 42).Motivo == "sem-licenca");
        Confere("licenca: exp passado e expirada",
            Licencas.Verificar(TokenDeTeste(privada, new { v = 1, licenca = "L1", usuarioId = "42", exp = "2026-10-01T00:00:00.000Z", ren = "2026-12-01T00:00:00.000Z", vagas = 20, emitidoEm = "x" }), chave, agora, 42).Motivo == "expirada");
        // With exp still ahead but ren already past, the license is not expired but must be
        // renewed online.
        Confere("licenca: ren passado e precisa-revalidar",
            Licencas.Verificar(TokenDeTeste(privada, new { v = 1, licenca = "L1", usuarioId = "42", exp = "2027-01-01T00:00:00.000Z", ren = "2026-10-01T00:00:00.000Z", vagas = 20, emitidoEm = "x" }), chave, agora, 42).Motivo == "precisa-revalidar");
        // The token names user 42, but the caller passes 43, so a valid token from another account
        // is refused.
        Confere("licenca: cli de outro e de-outra-conta", Licencas.Verificar(TokenDeTeste(privada, Bom()), chave, agora, 43).Motivo == "de-outra-conta");
        // Zero seats is a valid token with no seats left (sem-vaga). A negative count is treated
        // as a malformed token.
        Confere("licenca: vagas 0 e sem-vaga",
            Licencas.Verificar(TokenDeTeste(privada, new { v = 1, licenca = "L1", usuarioId = "42", exp = "2027-01-01T00:00:00.000Z", ren = "2026-12-01T00:00:00.000Z", vagas = 0, emitidoEm = "x" }), chave, agora, 42).Motivo == "sem-vaga");
        Confere("licenca: vagas negativas e formato-invalido",
            Licencas.Verificar(TokenDeTeste(privada, new { v = 1, licenca = "L1", usuarioId = "42", exp = "2027-01-01T00:00:00.000Z", ren = "2026-12-01T00:00:00.000Z", vagas = -1, emitidoEm = "x" }), chave, agora, 42).Motivo == "formato-invalido");
        // Any payload version other than 1 is refused with its own reason, even when it is
        // correctly signed.
        Confere("licenca: v 2 e versao-desconhecida",
            Licencas.Verificar(TokenDeTeste(privada, new { v = 2, licenca = "L1", usuarioId = "42", exp = "2027-01-01T00:00:00.000Z", ren = "2026-12-01T00:00:00.000Z", vagas = 20, emitidoEm = "x" }), chave, agora, 42).Motivo == "versao-desconhecida");
        Confere("licenca: exp ilegivel e formato-invalido",
            Licencas.Verificar(TokenDeTeste(privada, new { v = 1, licenca = "L1", usuarioId = "42", exp = "ontem", ren = "2026-12-01T00:00:00.000Z", vagas = 20, emitidoEm = "x" }), chave, agora, 42).Motivo == "formato-invalido");
        Confere("licenca: sem campo id e formato-invalido",
            Licencas.Verificar(TokenDeTeste(privada, new { v = 1, usuarioId = "42", exp = "2027-01-01T00:00:00.000Z", ren = "2026-12-01T00:00:00.000Z", vagas = 20, emitidoEm = "x" }), chave, agora, 42).Motivo == "formato-invalido");

        // o número que a fórmula do código dá para o guid, calculado fora dele: sha256sum de
        // "zenvizo-licenca-v1|" e do guid em minúsculas, os 32 primeiros hex
        Confere("impressao: igual ao WizardHT para o guid de exemplo",
            Licencas.ImpressaoDaMaquina("12345678-1234-1234-1234-123456789abc") == "f48592f174ca21bd5840297ab8c0ebb0");
        // Upper- and lower-case forms of the same guid must give the same fingerprint. Null or
        // blank input gives null instead of hashing an empty value.
        Confere("impressao: maiusculo da o mesmo",
            Licencas.ImpressaoDaMaquina("12345678-1234-1234-1234-123456789ABC") == "f48592f174ca21bd5840297ab8c0ebb0");
        Confere("impressao: sem guid e null", Licencas.ImpressaoDaMaquina(null) == null && Licencas.ImpressaoDaMaquina("  ") == null);

        // o instante guardado segura o pc atrasado:
        var hora = DateTimeOffset.Parse("2026-10-10T12:00:00Z");
        // The result is the later of the machine clock and the stored instant. A stored value of 0
        // leaves the clock as is, while a stored instant one hour ahead (hora + 1h in ms) returns
        // hora + 1h.
        Confere("relogio: pc adiantado vale o pc", Relogio.Confiavel(hora, 0) == hora);
        Confere("relogio: pc atrasado vale o guardado", Relogio.Confiavel(hora, hora.AddHours(1).ToUnixTimeMilliseconds()) == hora.AddHours(1));
    }

    static void ContaCasos()
    {
        // LerEntrada returns a (token, expiry, userId) tuple or null. The user id must be a JSON
        // number, so a missing field, the string "7" or an HTML body all give null.
        Confere("entrada: resposta boa", Conta.LerEntrada("{\"token\":\"wpro_x\",\"expiraEm\":1760000000000,\"usuarioId\":7}") is (var t, long exp, long u) && t == "wpro_x" && u == 7);
        Confere("entrada: sem usuarioId e null", Conta.LerEntrada("{\"token\":\"wpro_x\",\"expiraEm\":1}") == null);
        Confere("entrada: html e null", Conta.LerEntrada("<html>entrar</html>") == null);
        Confere("entrada: usuarioId texto e null", Conta.LerEntrada("{\"token\":\"t\",\"expiraEm\":1,\"usuarioId\":\"7\"}") == null);
        // MotivoDe takes the erro field when the body is JSON that has it, and otherwise returns
        // the fallback passed in, such as an HTTP status text.
        Confere("motivo: le o campo erro", Conta.MotivoDe("{\"erro\":\"senha-incorreta\"}", "x") == "senha-incorreta");
        Confere("motivo: sem erro usa o padrao", Conta.MotivoDe("<html>", "HTTP 502") == "HTTP 502");
    }

    static void AvisoCasos()
    {
        // The embedded response has id 4, which the Visivel cases below reuse.
        var a = NoAr.LerAviso(AvisoReal)!;
        Confere("aviso: o real de 2026-10-10 le", a.Id == 4 && a.Titulo == "Novo discord" && a.Url == "https://discord.gg/exemplo" && a.Tom == "atencao");
        Confere("aviso: null quando nao ha", NoAr.LerAviso("{\"aviso\":null}") == null);
        Confere("aviso: html e null", NoAr.LerAviso("<html>") == null);
        // An aviso needs an id and non-blank text, or it is dropped. Unknown tones become atencao,
        // a missing title becomes Importante, and a plain http URL is removed.
        Confere("aviso: sem id e null", NoAr.LerAviso("{\"aviso\":{\"texto\":\"x\"}}") == null);
        Confere("aviso: texto vazio e null", NoAr.LerAviso("{\"aviso\":{\"id\":1,\"texto\":\"  \"}}") == null);
        Confere("aviso: tom desconhecido vira atencao", NoAr.LerAviso("{\"aviso\":{\"id\":1,\"texto\":\"x\",\"tom\":\"roxo\"}}")!.Tom == "atencao");
        Confere("aviso: titulo vazio vira Importante", NoAr.LerAviso("{\"aviso\":{\"id\":1,\"texto\":\"x\"}}")!.Titulo == "Importante");
        Confere("aviso: url http nao sobrevive", NoAr.LerAviso("{\"aviso\":{\"id\":1,\"texto\":\"x\",\"url\":\"http://a\"}}")!.Url == null);
        // With the aviso at id 4, a hidden-up-to value of 4 or 9 hides it, while 3 or 0 shows it.
        // Only an id strictly greater than the stored one is displayed.
        Confere("visivel: id menor ou igual ao oculto some", NoAr.Visivel(a, 4) == null && NoAr.Visivel(a, 9) == null);
        Confere("visivel: id maior que o oculto aparece", NoAr.Visivel(a, 3) == a && NoAr.Visivel(a, 0) == a);
        Confere("visivel: sem aviso e null", NoAr.Visivel(null, 0) == null);
    }

    static void LogCasos()
    {
        // Each pattern keeps its label (senha:, the token key, Bearer, Password=) and swaps only
        // the value for [segredo]. Loose wpro_ badges and three-part eyJ tokens are replaced
        // whole.
        Confere("log: senha: x some", Log.SemSegredo("entrou com senha: abc123 ok") == "entrou com senha: [segredo] ok");
        Confere("log: \"token\":\"x\" some", Log.SemSegredo("{\"token\":\"wpro_abc\",\"usuarioId\":7}") == "{\"token\":\"[segredo]\",\"usuarioId\":7}");
        Confere("log: Bearer some", Log.SemSegredo("Authorization: Bearer wpro_x1y2") == "Authorization: Bearer [segredo]");
        Confere("log: cracha solto some", Log.SemSegredo("veio wpro_abcDEF-123 na url") == "veio [segredo] na url");
        Confere("log: jwt some", Log.SemSegredo("par eyJhbGciOiJIUzI1NiJ9.eyJzdWIiOiI0MiJ9.YQ fim") == "par [segredo] fim");
        // A line with none of the patterns must come back unchanged, so masking does not touch
        // ordinary log text.
        Confere("log: linha comum passa intacta", Log.SemSegredo("licenca revalidada: ativa") == "licenca revalidada: ativa");
        Confere("log: Password= tambem", Log.SemSegredo("Password=Secreta1;Server=x") == "Password=[segredo];Server=x");
    }

    /// <summary>Pacote assinado do mesmo jeito que o publicar do dono faz.</summary>
    static string PacoteJson(Ed25519PrivateKeyParameters privada, string produto, string versao, Dictionary<string, string> arquivos, string? shaForcado = null, string prefixo = BotDoServidor.Prefixo)
    {
        // The digest comes from the files unless one is forced. A forced value lets a case sign a
        // digest that does not match the content.
        var sha = shaForcado ?? BotDoServidor.Sha256(arquivos);
        // The signed message is prefix, product, version and digest joined by newlines, in UTF-8.
        // Passing another prefix gives a validly signed package from a different signing context.
        var sinal = Assinar(privada, System.Text.Encoding.UTF8.GetBytes($"{prefixo}\n{produto}\n{versao}\n{sha}"));
        // Field names match what Conferir and the publisher file use. With System.Text.Json, v is
        // written first, and the "{\"v\":1," replacement further down relies on that.
        return JsonSerializer.Serialize(new { v = 1, produto, versao, arquivos, sha256 = sha, assinatura = sinal });
    }

    static void BotCasos()
    {
        var (chave, privada) = ParDeTeste();
        // The keys are out of order and include a script without a number prefix plus a markdown
        // file. This lets the bundle case check both sorting and filtering.
        var arquivos = new Dictionary<string, string> { ["01-b.js"] = "b();", ["00-a.js"] = "a();", ["anti-idle.js"] = "x();", ["NOTAS.md"] = "# notas", ["10-c.js"] = "c();" };
        var pacote = PacoteJson(privada, "stonegy", "v3.00", arquivos);

        // A null return means accepted and fills p. Any other return is a reason code, and the
        // package cannot be used.
        Confere("bot: pacote bom e aceito", BotDoServidor.Conferir(pacote, "stonegy", chave, out var p) == null && p!.Versao == "v3.00");
        // Only files named with a two-digit prefix and ending in .js go into the bundle,
        // concatenated by name order: 00-a, then 01-b, then 10-c.
        var bundle = BotDoServidor.MontarBundle(p!.Arquivos);
        Confere("bot: bundle so com os NN-*.js, em ordem", bundle.IndexOf("a();") < bundle.IndexOf("b();") && bundle.IndexOf("b();") < bundle.IndexOf("c();") && !bundle.Contains("x();") && !bundle.Contains("# notas"));
        Confere("bot: outro produto e recusado", BotDoServidor.Conferir(pacote, "pokeidle", chave, out _) == "outro-produto");
        // The package was signed with the throwaway pair, so checking it against the release key
        // fails on the signature even though the digest matches.
        Confere("bot: chave de outra pessoa e recusada", BotDoServidor.Conferir(pacote, "stonegy", Chaves.ReleasePem, out _) == "assinatura");
        Confere("bot: sha256 trocado e recusado", BotDoServidor.Conferir(PacoteJson(privada, "stonegy", "v3.00", arquivos, new string('0', 64)), "stonegy", chave, out _) == "sha256");
        var adulterado = pacote.Replace("c();", "roubar();");
        // Editing a file after signing makes the recomputed digest disagree with the stored one,
        // and the refusal reason is sha256.
        Confere("bot: conteudo trocado depois de assinar e recusado", BotDoServidor.Conferir(adulterado, "stonegy", chave, out _) == "sha256");
        // o prefixo que separa os dois universos de assinatura do Wizard: com o mesmo
        // conteúdo, um pacote assinado com "v2\n" não vale na conferência do bot
        Confere("bot: assinatura de versao.json (prefixo v2) nao vale", BotDoServidor.Conferir(PacoteJson(privada, "stonegy", "v3.00", arquivos, null, "v2"), "stonegy", chave, out _) == "assinatura");
        // Copies the good files and adds a name containing a path. The package is signed
        // correctly, so the rejection can only come from the name check.
        var comCaminho = new Dictionary<string, string>(arquivos) { ["..\\fora.js"] = "y();" };
        Confere("bot: nome com caminho recusa o pacote", BotDoServidor.Conferir(PacoteJson(privada, "stonegy", "v3.00", comCaminho), "stonegy", chave, out _) == "nome-invalido");
        // Only the version marker is changed. Version 2 is refused with its own reason, even
        // though the files and digest are intact.
        Confere("bot: v diferente de 1 e recusado", BotDoServidor.Conferir(pacote.Replace("{\"v\":1,", "{\"v\":2,"), "stonegy", chave, out _) == "versao-do-pacote");
        Confere("bot: lixo e recusado", BotDoServidor.Conferir("{nao e json", "stonegy", chave, out _) == "formato");

        // o arquivo real do publicar do dono passa aqui, e com um byte trocado não
        Confere("bot: pacote do publicar-bot.mjs e aceito pelo C#",
            BotDoServidor.Conferir(PacoteDoPublicadorDeTeste, "teste", ChaveDoPublicadorDeTeste, out var doPublicador) == null
            && doPublicador!.Arquivos["01-acento.js"].Contains("coração"));
        // Changing one character in a file's content changes the recomputed digest, so the
        // embedded publisher package fails with sha256.
        Confere("bot: o mesmo pacote com um byte trocado nao passa",
            BotDoServidor.Conferir(PacoteDoPublicadorDeTeste.Replace("ola", "olb"), "teste", ChaveDoPublicadorDeTeste, out _) == "sha256");

        // a mensagem de recusa que vai para o log não conta qual proteção barrou
        Confere("bot: recusa no log nao explica a protecao",
            new[] { "formato", "versao-do-pacote", "outro-produto", "nome-invalido", "vazio", "sha256", "assinatura" }
                .Select(BotDoServidor.MensagemDeRecusa).All(m => m.Length > 0 && !m.Contains("assinatura") && !m.Contains("sha256") && !m.Contains("produto") && !m.Contains("nome")));
        // Only a known set of names passes: a numbered script and NOTAS.md do, an executable does
        // not.
        Confere("bot: nome .exe nao vale", !BotDoServidor.NomeValido("a.exe") && BotDoServidor.NomeValido("00-nucleo.js") && BotDoServidor.NomeValido("NOTAS.md"));

        // A random name in the temp folder keeps runs from colliding with each other or with a
        // real cache.
        var cache = Path.Combine(Path.GetTempPath(), $"wizard-bot-{Guid.NewGuid():N}.dat");
        try
        {
            // A write followed by a read must return the same text, while the file on disk must
            // not contain the plain script content.
            BotDoServidor.GravarCache(cache, pacote);
            Confere("bot: cache DPAPI ida e volta", BotDoServidor.LerCache(cache) == pacote);
            Confere("bot: cache nao e texto claro", !File.ReadAllText(cache).Contains("a();"));
            // Three arbitrary bytes cannot be decrypted. LerCache must return null and also delete
            // the file, so a bad cache does not linger.
            File.WriteAllBytes(cache, new byte[] { 1, 2, 3 });
            Confere("bot: cache ilegivel vira null e some", BotDoServidor.LerCache(cache) == null && !File.Exists(cache));
        }
        finally { try { File.Delete(cache); } catch (IOException) { } }
    }
}
