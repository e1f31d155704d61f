// Stand-in for the Golem portal: the assistance numbers (/assist/publish, /assist/claim) as
// Portal.cs and Cita.cs use them. It keeps each published blob for ten minutes and hands it out
// once, only to the right verifier; five wrong verifiers burn the slot.
using System.Text.Json.Nodes;

namespace PortalDePrueba;

public class Asistencia
{
    public const int MINUTOS = 10;
    public const int FALLOS_HASTA_QUEMAR = 5;

    private class Publicada
    {
        public string Blob;
        public string Sal;
        public string Verificador;
        public DateTimeOffset Desde;
        public int Fallos;
    }

    private readonly Dictionary<string, Publicada> _ranuras = new Dictionary<string, Publicada>();

    public static void Mapear(WebApplication app)
    {
        Asistencia asistencia = new Asistencia();
        app.MapPost("/assist/publish", (HttpRequest peticion) => asistencia.PublicarAsync(peticion));
        app.MapPost("/assist/claim", (HttpRequest peticion) => asistencia.ReclamarAsync(peticion));
    }

    private async Task<IResult> PublicarAsync(HttpRequest peticion)
    {
        JsonObject cuerpo = await Cuerpo(peticion);
        string ranura = Texto(cuerpo, "slot");
        Publicada nueva = new Publicada
        {
            Blob = Texto(cuerpo, "blob"),
            Sal = Texto(cuerpo, "salt"),
            Verificador = Texto(cuerpo, "verif"),
            Desde = DateTimeOffset.UtcNow,
        };
        if (ranura == "" || nueva.Blob == "" || nueva.Sal == "" || nueva.Verificador == "")
        {
            return Fallo(400, "faltan_campos");
        }
        lock (_ranuras)
        {
            Publicada vieja;
            if (_ranuras.TryGetValue(ranura, out vieja) && Viva(vieja))
            {
                return Fallo(409, "ocupada");
            }
            _ranuras[ranura] = nueva;
        }
        return Datos(new JsonObject { ["slot"] = ranura });
    }

    private async Task<IResult> ReclamarAsync(HttpRequest peticion)
    {
        JsonObject cuerpo = await Cuerpo(peticion);
        string ranura = Texto(cuerpo, "slot");
        lock (_ranuras)
        {
            Publicada publicada;
            if (!_ranuras.TryGetValue(ranura, out publicada) || !Viva(publicada))
            {
                _ranuras.Remove(ranura);
                return Fallo(404, "no_existe");
            }
            if (publicada.Fallos >= FALLOS_HASTA_QUEMAR)
            {
                return Fallo(403, "quemada");
            }
            if (!string.Equals(publicada.Verificador, Texto(cuerpo, "verif"), StringComparison.OrdinalIgnoreCase))
            {
                publicada.Fallos++;
                return Fallo(403, publicada.Fallos >= FALLOS_HASTA_QUEMAR ? "quemada" : "verificador");
            }
            // Se entrega una sola vez.
            _ranuras.Remove(ranura);
            return Datos(new JsonObject { ["slot"] = ranura, ["blob"] = publicada.Blob, ["salt"] = publicada.Sal });
        }
    }

    private static bool Viva(Publicada publicada)
    {
        return DateTimeOffset.UtcNow - publicada.Desde < TimeSpan.FromMinutes(MINUTOS);
    }

    public static async Task<JsonObject> Cuerpo(HttpRequest peticion)
    {
        try { return await JsonNode.ParseAsync(peticion.Body) as JsonObject; }
        catch (Exception) { return null; }
    }

    public static string Texto(JsonObject cuerpo, string clave)
    {
        JsonNode nodo = cuerpo?[clave];
        return nodo == null ? "" : nodo.ToString().Trim();
    }

    // Las respuestas del portal: {"data":…} si va bien, {"message":codigo} si no.
    public static IResult Datos(JsonObject datos)
    {
        return Results.Text(new JsonObject { ["data"] = datos }.ToJsonString(), "application/json");
    }

    public static IResult Fallo(int estado, string codigo)
    {
        return Results.Text(new JsonObject { ["message"] = codigo }.ToJsonString(), "application/json", statusCode: estado);
    }
}
