// Stand-in for the Golem portal: the guardian's slots and the credential renewal, as
// PortalDelGuardian.cs, SondeoDelGuardian.cs and TecnicoDelGuardian.Toque.cs call them.
// A guardian registers a slot (8 digits and a secret); a technician leaves a knock on it; the guardian,
// polling with the secret, takes the knock and publishes its answer; the technician claims the answer by
// the knock's nonce. The portal only carries the messages: the guardian judges every knock itself.
// Renewal always refuses: this stand-in is no credential server and holds no credential it issued.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace PortalDePrueba;

public class Guardianes
{
    public const string CABECERA_SECRETO = "X-Golem-Slot-Secret";
    // El guardián acepta un toque por el portal hasta 240 s después de su ts: más no espera nadie.
    public const int SEGUNDOS_DEL_TOQUE = 240;
    public const int MINUTOS_DE_LA_RESPUESTA = 10;

    private class Ranura
    {
        public string Secreto;
        public string Toque;
        public string Nonce;
        public bool Entregado;
        public DateTimeOffset Desde;
        public readonly Dictionary<string, (string Blob, DateTimeOffset Desde)> Respuestas = new Dictionary<string, (string, DateTimeOffset)>();
    }

    private readonly Dictionary<string, Ranura> _ranuras = new Dictionary<string, Ranura>();

    public static void Mapear(WebApplication app)
    {
        Guardianes guardianes = new Guardianes();
        app.MapPost("/guardian/slots", (HttpRequest peticion) => guardianes.RegistrarAsync(peticion));
        app.MapGet("/guardian/slots/{slot}/toque", (string slot, HttpRequest peticion) => guardianes.Sondear(slot, peticion));
        app.MapPost("/guardian/slots/{slot}/toque", (string slot, HttpRequest peticion) => guardianes.TocarAsync(slot, peticion));
        app.MapPost("/guardian/slots/{slot}/blob", (string slot, HttpRequest peticion) => guardianes.PublicarAsync(slot, peticion));
        app.MapPost("/guardian/slots/{slot}/reclamar", (string slot, HttpRequest peticion) => guardianes.ReclamarAsync(slot, peticion));
        app.MapPost("/guardian/credentials/renew", () => Asistencia.Fallo(403, "renovar_desconocida"));
    }

    private async Task<IResult> RegistrarAsync(HttpRequest peticion)
    {
        if (Asistencia.Texto(await Asistencia.Cuerpo(peticion), "credential") == "") return Asistencia.Fallo(400, "falta_credencial");
        string ranura;
        string secreto = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
        lock (_ranuras)
        {
            do ranura = RandomNumberGenerator.GetInt32(100_000_000).ToString("D8");
            while (_ranuras.ContainsKey(ranura));
            _ranuras[ranura] = new Ranura { Secreto = secreto };
        }
        return Asistencia.Datos(new JsonObject { ["slot"] = ranura, ["secret"] = secreto });
    }

    // GET: lo que el guardián tiene pendiente, una sola vez; 204 si nada.
    private IResult Sondear(string slot, HttpRequest peticion)
    {
        lock (_ranuras)
        {
            Ranura r = ConSecreto(slot, peticion);
            if (r == null) return Results.StatusCode(401);
            if (!Pendiente(r) || r.Entregado) return Results.StatusCode(204);
            r.Entregado = true;
            return Asistencia.Datos(new JsonObject { ["toque"] = Convert.ToBase64String(Encoding.UTF8.GetBytes(r.Toque)) });
        }
    }

    // POST del técnico, sin secreto: el toque tal cual.
    private async Task<IResult> TocarAsync(string slot, HttpRequest peticion)
    {
        string texto = await new StreamReader(peticion.Body, Encoding.UTF8).ReadToEndAsync();
        string nonce = Asistencia.Texto(Objeto(texto), "nonce");
        lock (_ranuras)
        {
            Ranura r;
            if (!_ranuras.TryGetValue(slot, out r)) return Asistencia.Fallo(404, "ranura_desconocida");
            if (Pendiente(r)) return Asistencia.Fallo(409, "ranura_ocupada");
            if (nonce == "") return Asistencia.Fallo(400, "toque_sin_nonce");
            r.Toque = texto;
            r.Nonce = nonce;
            r.Entregado = false;
            r.Desde = DateTimeOffset.UtcNow;
        }
        return Asistencia.Datos(new JsonObject { ["slot"] = slot });
    }

    // POST del guardián con su secreto: la respuesta firmada, guardada por su nonce.
    private async Task<IResult> PublicarAsync(string slot, HttpRequest peticion)
    {
        string texto = await new StreamReader(peticion.Body, Encoding.UTF8).ReadToEndAsync();
        string nonce = Asistencia.Texto(Objeto(texto), "nonce");
        lock (_ranuras)
        {
            Ranura r = ConSecreto(slot, peticion);
            if (r == null) return Results.StatusCode(401);
            if (nonce == "") return Asistencia.Fallo(400, "respuesta_sin_nonce");
            r.Respuestas[nonce] = (texto, DateTimeOffset.UtcNow);
            if (r.Nonce == nonce) r.Toque = null;
        }
        return Asistencia.Datos(new JsonObject { ["nonce"] = nonce });
    }

    // POST del técnico: la respuesta a su toque, una sola vez; 404 mientras no la haya.
    private async Task<IResult> ReclamarAsync(string slot, HttpRequest peticion)
    {
        string nonce = Asistencia.Texto(await Asistencia.Cuerpo(peticion), "nonce");
        lock (_ranuras)
        {
            Ranura r;
            (string Blob, DateTimeOffset Desde) respuesta;
            if (!_ranuras.TryGetValue(slot, out r) || !r.Respuestas.Remove(nonce, out respuesta)
                || DateTimeOffset.UtcNow - respuesta.Desde > TimeSpan.FromMinutes(MINUTOS_DE_LA_RESPUESTA))
                return Asistencia.Fallo(404, "sin_respuesta");
            return Asistencia.Datos(new JsonObject { ["blob"] = Convert.ToBase64String(Encoding.UTF8.GetBytes(respuesta.Blob)) });
        }
    }

    private Ranura ConSecreto(string slot, HttpRequest peticion)
    {
        Ranura r;
        string secreto = peticion.Headers[CABECERA_SECRETO].ToString();
        return _ranuras.TryGetValue(slot, out r) && secreto != "" && secreto == r.Secreto ? r : null;
    }

    private static bool Pendiente(Ranura r)
    {
        return r.Toque != null && DateTimeOffset.UtcNow - r.Desde < TimeSpan.FromSeconds(SEGUNDOS_DEL_TOQUE);
    }

    private static JsonObject Objeto(string texto)
    {
        try { return JsonNode.Parse(texto) as JsonObject; }
        catch (Exception) { return null; }
    }
}
