// Substituto dos servidores painel.example e portal.example, para rodar o nucleo fora da rede do
// fornecedor. Na partida faz uma autoridade certificadora e um certificado para os dois nomes,
// grava a autoridade em ca.pem na pasta dada, serve HTTPS no 127.0.0.1 e aceita CONNECT so para
// esses dois nomes numa porta de loopback (gravada em proxy.porta), ligando cada tunel ao HTTPS.
// A entrada e de mentira (contas de contas.json, crachas em memoria) e a licenca sempre e recusada.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;

var pasta = args.Length > 0 ? Path.GetFullPath(args[0]) : throw new ArgumentException("uso: Servidor <pasta>");
string[] nomes = ["painel.example", "portal.example"];
var certificado = Certificados(pasta, nomes);

var builder = WebApplication.CreateSlimBuilder();
builder.Logging.ClearProviders();
builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, 0, l => l.UseHttps(certificado)));
var app = builder.Build();

var contas = JsonSerializer.Deserialize<Conta[]>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "contas.json")), JsonSerializerOptions.Web)!;
var crachas = new ConcurrentDictionary<string, long>();
var trava = new object();

string Cracha(HttpRequest r) => r.Headers.Authorization.ToString() is var a && a.StartsWith("Bearer ") ? a[7..] : "";
long? Dono(HttpRequest r) => crachas.TryGetValue(Cracha(r), out var id) ? id : null;
IResult Recusa(int status, string erro) => Results.Json(new { erro }, statusCode: status);

app.Use(async (ctx, proximo) =>
{
    Console.WriteLine($"{ctx.Request.Method} {ctx.Request.Host} {ctx.Request.Path}");
    await proximo();
});

var painel = app.MapGroup("/api").RequireHost("painel.example");
painel.MapPost("/entrar", (Entrada e) =>
{
    var conta = contas.FirstOrDefault(c => c.Email == e.Email && c.Senha == e.Senha);
    if (conta is null) return Recusa(401, "e-mail ou senha incorretos");
    var token = "wpro_" + Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
    crachas[token] = conta.UsuarioId;
    return Results.Json(new { token, expiraEm = DateTimeOffset.UtcNow.AddHours(24).ToUnixTimeMilliseconds(), usuarioId = conta.UsuarioId });
});
painel.MapGet("/eu", (HttpRequest r) => Dono(r) is long id ? Results.Json(new { usuarioId = id }) : Recusa(401, "cracha desconhecido"));
painel.MapPost("/sair", (HttpRequest r) =>
{
    crachas.TryRemove(Cracha(r), out _);
    return Results.NoContent();
});
painel.MapGet("/licenca", () => Recusa(403, "sem licenca ativa"));
painel.MapGet("/bot/{produto}", (HttpRequest r, string produto) =>
    Dono(r) is null ? Recusa(401, "cracha desconhecido") : Recusa(403, "o bot so sai para licenca ativa"));
painel.MapPost("/painel", async (HttpRequest r) =>
{
    if (Dono(r) is null) return Recusa(401, "cracha desconhecido");
    var censo = await JsonSerializer.DeserializeAsync<JsonElement>(r.Body);
    var linha = JsonSerializer.Serialize(new { userAgent = r.Headers.UserAgent.ToString(), produto = r.Headers["x-zenvizo-produto"].ToString(), censo });
    lock (trava) File.AppendAllText(Path.Combine(pasta, "censo.jsonl"), linha + "\n");
    return Results.NoContent();
});

app.MapGet("/api/aviso", () =>
{
    var arquivo = Path.Combine(pasta, "aviso.json");
    return Results.Text(File.Exists(arquivo) ? File.ReadAllText(arquivo) : "{\"aviso\":null}", "application/json");
}).RequireHost("portal.example");
app.MapGet("/baixar/{produto}/versao.json", (string produto) =>
{
    var arquivo = Path.Combine(pasta, "baixar", produto, "versao.json");
    return File.Exists(arquivo) ? Results.Text(File.ReadAllText(arquivo), "application/json") : Results.NotFound();
}).RequireHost("portal.example");

await app.StartAsync();
var https = new Uri(app.Urls.First()).Port;

var proxy = new TcpListener(IPAddress.Loopback, 0);
proxy.Start();
File.WriteAllText(Path.Combine(pasta, "proxy.porta"), ((IPEndPoint)proxy.LocalEndpoint).Port.ToString());
Console.WriteLine($"servidor: HTTPS em {https}, CONNECT em {((IPEndPoint)proxy.LocalEndpoint).Port}");
try
{
    while (true)
        _ = Tunel(await proxy.AcceptTcpClientAsync(app.Lifetime.ApplicationStopping), https, nomes);
}
catch (OperationCanceledException) { }
await app.StopAsync();

static async Task Tunel(TcpClient cliente, int https, string[] nomes)
{
    using var _ = cliente;
    var fluxo = cliente.GetStream();
    // Le o pedido ate a linha em branco, byte a byte, para nao engolir o comeco do TLS.
    var pedido = new StringBuilder();
    var b = new byte[1];
    while (!pedido.ToString().EndsWith("\r\n\r\n") && await fluxo.ReadAsync(b) == 1)
        pedido.Append((char)b[0]);
    var partes = pedido.ToString().Split(' ', 3);
    if (partes.Length < 3 || partes[0] != "CONNECT" || !nomes.Any(n => partes[1] == n + ":443"))
    {
        await fluxo.WriteAsync("HTTP/1.1 403 Forbidden\r\nContent-Length: 0\r\n\r\n"u8.ToArray());
        return;
    }
    using var destino = new TcpClient();
    await destino.ConnectAsync(IPAddress.Loopback, https);
    await fluxo.WriteAsync("HTTP/1.1 200 Connection Established\r\n\r\n"u8.ToArray());
    var outro = destino.GetStream();
    await Task.WhenAny(fluxo.CopyToAsync(outro), outro.CopyToAsync(fluxo));
}

static X509Certificate2 Certificados(string pasta, string[] nomes)
{
    using var chaveDaAc = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    var pedidoDaAc = new CertificateRequest("CN=Substituto Wizard AC", chaveDaAc, HashAlgorithmName.SHA256);
    pedidoDaAc.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
    pedidoDaAc.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
    pedidoDaAc.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(pedidoDaAc.PublicKey, false));
    var agora = DateTimeOffset.UtcNow;
    using var ac = pedidoDaAc.CreateSelfSigned(agora.AddDays(-1), agora.AddDays(30));
    File.WriteAllText(Path.Combine(pasta, "ca.pem"), ac.ExportCertificatePem());

    var chave = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    var pedido = new CertificateRequest("CN=" + nomes[0], chave, HashAlgorithmName.SHA256);
    var san = new SubjectAlternativeNameBuilder();
    foreach (var n in nomes) san.AddDnsName(n);
    pedido.CertificateExtensions.Add(san.Build());
    pedido.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
    pedido.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromCertificate(ac, true, false));
    using var folha = pedido.Create(ac, agora.AddDays(-1), agora.AddDays(29), RandomNumberGenerator.GetBytes(16));
    return folha.CopyWithPrivateKey(chave);
}

record Conta(string Email, string Senha, long UsuarioId);
record Entrada(string? Email, string? Senha);
