// A partida de uma casca, e nada mais: uso `Exemplo <e-mail> <senha>`.
using Wizard.Nucleo;

if (args.Length != 2) { Console.WriteLine("uso: Exemplo <e-mail> <senha>"); return 2; }

using var instancia = Casca.InstanciaUnica("Wizard.Exemplo");
Console.WriteLine("instancia unica: " + (instancia is null ? "ja existe outra" : "esta e a primeira"));

var produto = new Produto("exemplo", "Exemplo", "1.0.0");
var pastas = Pastas.Em(Path.Combine(Path.GetTempPath(), "wizard-exemplo"));
pastas.Criar();
Log.Iniciar(pastas.Logs);
var estado = Estado.Carregar(pastas.ArquivoEstado);
Http.Identificar(produto);

var conta = new Conta(produto, pastas);
Console.WriteLine("entrar: " + (await conta.EntrarAsync(args[0], args[1]) ?? $"ok, {conta.Email} ({conta.UsuarioId})"));

var licenca = new LicencaDoPainel(conta, estado);
await licenca.RevalidarAsync();
Console.WriteLine("licenca: " + licenca.Atual().Motivo);

var noAr = new NoAr(produto, conta, () => 1);
await noAr.BuscarAvisoAsync();
Console.WriteLine("aviso: " + (NoAr.Visivel(noAr.AvisoAtual, estado.AvisoOcultoAteId) is Aviso a ? $"{a.Id} {a.Titulo}: {a.Texto}" : "nenhum"));
await noAr.MandarCensoAsync(1);
Console.WriteLine("censo: " + (conta.Logada ? "mandado" : "sem conta, nao sai"));

var atualizador = new Atualizador(produto, pastas, estado);
Console.WriteLine("atualizacao: " + await atualizador.ConferirAsync());

var bot = new BotDoServidor(produto, conta, pastas);
Console.WriteLine("bot: " + (await bot.AtualizarAsync() is { Length: > 0 } m ? m : "nada (sem conta)"));

Casca.ManterAcordado(true);
Console.WriteLine("manter acordado: ligado");

await conta.SairAsync();
Console.WriteLine("sair: " + (conta.Logada ? "ainda na conta" : "fora da conta"));
return 0;
