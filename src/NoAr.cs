using System.Net.Http.Json;
using System.Text.Json;

namespace Wizard.Nucleo;

/// <summary>
/// o que cada produto tem pra dizer pro backend: qual voz ele fala e qual a versao dele.
/// </summary>
public sealed record Produto(string Chave, string Nome, string Versao)
{
    /// <summary>o backend e o mesmo dos tres, entao a base mora aqui e nao se repete no hub, no neo nem no desk.</summary>
    public const string BaseDaApi = "https://portal.example";
}

/// <summary>o censo e o aviso, os dois na ida do backend.</summary>
public sealed class NoAr(Produto produto, Conta conta, Func<int> ligadas)
{
    /// <summary>em memoria. se fechar, perdeu: busca de novo na proxima vez que for ao ar.</summary>
    public Aviso? AvisoAtual { get; private set; }

    /// <summary>a conta manda o que tem, nunca le. so manda se a pessoa tem cracha, sem cracha a chamada nem sai.</summary>
    /// <param name="contas">quantas contas o app tem, do disco: em todas, nao so na aberta.</param>
    public async Task MandarCensoAsync(int contas)
    {
        // Without a session no request is built at all, so ligadas is not even called.
        if (!conta.Logada) return;
        try
        {
            // abertasMedia and abertasPico always go as zero; only contas and abertasAgora carry
            // real numbers.
            var corpo = JsonContent.Create(new
            {
                contas,
                abertasAgora = ligadas(),
                abertasMedia = 0,
                abertasPico = 0,
                produto = produto.Versao,
                canal = produto.Chave,
            });
            // A non-success status is logged with just the code, never the body, and the app
            // carries on.
            using var r = await conta.ComCrachaAsync(HttpMethod.Post, "/api/painel", corpo);
            if (!r.IsSuccessStatusCode) Log.Info($"censo respondeu {(int)r.StatusCode}");
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or InvalidOperationException)
        { Log.Info("censo nao foi: " + ex.GetType().Name); }
    }

    public async Task BuscarAvisoAsync()
    {
        // On a network failure AvisoAtual keeps whatever it held before instead of being cleared.
        try { AvisoAtual = LerAviso(await Http.Cliente.GetStringAsync($"{Produto.BaseDaApi}/api/aviso")); }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException) { /* sem aviso, o programa segue */ }
    }

    /// <summary>o corpo do /api/aviso, ou null se nao houver aviso ou se a leitura falhar.</summary>
    public static Aviso? LerAviso(string json)
    {
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != System.Text.Json.JsonValueKind.Object) return null;
            if (!doc.RootElement.TryGetProperty("aviso", out var a) || a.ValueKind != System.Text.Json.JsonValueKind.Object) return null;
            // id must be a positive int32; 0, negatives, fractions or numbers beyond int range
            // drop the whole notice, since Visivel compares against the hidden id.
            if (!a.TryGetProperty("id", out var id) || id.ValueKind != System.Text.Json.JsonValueKind.Number || !id.TryGetInt32(out var numeroDoAviso) || numeroDoAviso <= 0) return null;
            var texto = (Manifestos.Texto(a, "texto") ?? "").Trim();
            if (texto.Length == 0) return null;
            var titulo = (Manifestos.Texto(a, "titulo") ?? "").Trim();
            // Tom is matched case-sensitively against Tons; "Info" falls back to "atencao".
            var tom = Manifestos.Texto(a, "tom");
            var url = Manifestos.Texto(a, "url");
            return new Aviso(numeroDoAviso, titulo.Length == 0 ? "Importante" : titulo,
                texto, tom != null && Tons.Contains(tom) ? tom : "atencao",
                url != null && url.StartsWith("https://", StringComparison.Ordinal) ? url : null);
        }
        catch (JsonException) { return null; }
    }

    /// <summary>o aviso so aparece se o numero dele for maior que o que a pessoa ja escondeu</summary>
    public static Aviso? Visivel(Aviso? aviso, int ocultoAteId) => aviso is not null && aviso.Id > ocultoAteId ? aviso : null;

    /// <summary>os tons do /api/aviso que o app aceita</summary>
    static readonly string[] Tons = ["info", "atencao", "erro"];
}
