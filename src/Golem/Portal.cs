using System;
using System.Text.Json.Nodes;

namespace Golem;

/// <summary>
/// Lo que viene de vuelta del portal tras publicar (<c>/assist/publish</c>) o
/// reclamar (<c>/assist/claim</c>).
/// </summary>
public class RespuestaDelPortal
{
    /// <summary>Si <c>true</c>, el portal respondió bien; si
    /// <c>false</c>, falló o no respondió.</summary>
    public bool Ok { get; set; }

    /// <summary>
    /// Solo si no dio OK: "sin_portal", "sin_respuesta", "respuesta_rara",
    /// <c>http_XXX</c> o el mensaje que traiga el portal.
    /// Vacío si todo fue bien.
    /// </summary>
    public string Error { get; set; }

    /// <summary>La ranura del paquete.</summary>
    public string Ranura { get; set; }

    /// <summary>El blob (paquete cifrado en base64).</summary>
    public string Blob { get; set; }

    /// <summary>La arena que viene con el blob, para descifrarlo.</summary>
    public string Sal { get; set; }

    /// <summary>Empieza sin noticia ninguna.</summary>
    public RespuestaDelPortal()
    {
        Ok = false;
        Error = "";
        Ranura = "";
        Blob = "";
        Sal = "";
    }

    /// <summary>Una respuesta fallida con su motivo. Ok se queda a false.</summary>
    public static RespuestaDelPortal Mal(string motivo)
    {
        RespuestaDelPortal r = new RespuestaDelPortal();
        r.Error = motivo;
        return r;
    }
}

/// <summary>
/// Las llamadas al portal: publicar y reclamar paquetes.
/// </summary>
public class Portal
{
    /// <summary>
    /// La dirección del portal por defecto.
    /// </summary>
    public const string BASE = "https://portal.example/api";

    /// <summary>Los segundos que esperamos antes de dar por perdido al portal
    /// si no se pone otro plazo.</summary>
    public const int SEGUNDOS = 3;

    /// <summary>El plazo vigente, que se pone desde fuera con <see cref="Segundos"/>.</summary>
    private static int _segundos = SEGUNDOS;

    /// <summary>La ruta para publicar.</summary>
    public const string RUTA_PUBLICAR = "/assist/publish";

    /// <summary>La ruta para reclamar.</summary>
    public const string RUTA_RECLAMAR = "/assist/claim";

    /// <summary>Si la ruta nueva contesta 404 se prueba esta.</summary>
    public const string RUTA_PUBLICAR_VIEJA = "/asis/publicar";

    /// <summary>El alias viejo de reclamar.</summary>
    public const string RUTA_RECLAMAR_VIEJA = "/asis/reclamar";

    /// <summary>El plazo vigente.</summary>
    public static int Segundos
    {
        get { return _segundos; }
        set { _segundos = value > 0 ? value : SEGUNDOS; }
    }

    /// <summary>La dirección del portal: la variable GOLEM_PORTAL si existe,
    /// si no <see cref="BASE"/>.</summary>
    public static string Donde()
    {
        try
        {
            string v = Environment.GetEnvironmentVariable("GOLEM_PORTAL");
            if (!string.IsNullOrWhiteSpace(v))
            {
                return v.Trim().TrimEnd('/');
            }
        }
        catch (Exception)
        {
        }
        return BASE;
    }

    /// <summary>
    /// Publica el blob con su arena y su verificador en la ranura.
    /// </summary>
    public static RespuestaDelPortal Publicar(string ranura, string blob, string sal, string verificador)
    {
        JsonObject cuerpo = new JsonObject();
        cuerpo["slot"] = ranura;
        cuerpo["blob"] = blob;
        cuerpo["salt"] = sal;
        cuerpo["verif"] = verificador;
        // The same body goes to the current route and, on a 404 only, to the older alias.
        RespuestaDelPortal respuesta = LlamarConAlias(RUTA_PUBLICAR, RUTA_PUBLICAR_VIEJA, cuerpo);
        // Si el portal no devolvió la ranura se pone la que se mandó.
        if (respuesta.Ok && string.IsNullOrWhiteSpace(respuesta.Ranura))
        {
            respuesta.Ranura = ranura;
        }
        return respuesta;
    }

    /// <summary>
    /// Reclama el blob de la ranura presentando el verificador.
    /// </summary>
    public static RespuestaDelPortal Reclamar(string ranura, string verificador)
    {
        JsonObject cuerpo = new JsonObject();
        cuerpo["slot"] = ranura;
        cuerpo["verif"] = verificador;
        RespuestaDelPortal respuesta = LlamarConAlias(RUTA_RECLAMAR, RUTA_RECLAMAR_VIEJA, cuerpo);
        if (!respuesta.Ok)
        {
            return respuesta;
        }
        // Ok sin blob es una respuesta rara y no se acepta.
        if (string.IsNullOrWhiteSpace(respuesta.Blob))
        {
            return RespuestaDelPortal.Mal("respuesta_rara");
        }
        return respuesta;
    }

    /// <summary>
    /// Llama a la ruta y, si contesta 404, a su alias viejo.
    /// </summary>
    private static RespuestaDelPortal LlamarConAlias(string ruta, string vieja, JsonObject cuerpo)
    {
        RespuestaDelPortal respuesta = Llamar(ruta, cuerpo);
        // El 404 es el único que nos lleva al alias; otro fallo se queda tal
        // cual y sin nuevos intentos.
        if (!respuesta.Ok && respuesta.Error == "http_404")
        {
            return Llamar(vieja, cuerpo);
        }
        return respuesta;
    }

    /// <summary>
    /// La llamada al portal.
    ///
    /// -> Si contesta bien:  devuelve Ok, con la ranura, el blob y la arena si los hay.
    /// -> Si contesta con error:  el <c>message</c> del portal o <c>http_XXX</c>.
    /// -> Si contesta algo que no es un objeto JSON:  <c>respuesta_rara</c>.
    /// -> Si se agota el plazo:  <c>sin_respuesta</c>.
    /// -> Si no se llega:  <c>sin_portal</c>.
    /// </summary>
    private static RespuestaDelPortal Llamar(string ruta, JsonObject cuerpo)
    {
        try
        {
            HttpClient http = new HttpClient();
            // Each call creates its own client with the current timeout, so a change to Segundos
            // applies from the next call on.
            http.Timeout = TimeSpan.FromSeconds(Segundos);
            StringContent contenido = new StringContent(
                cuerpo.ToJsonString(), System.Text.Encoding.UTF8, "application/json");
            // The async calls are blocked on synchronously; a timeout shows up as
            // TaskCanceledException, caught below as "sin_respuesta".
            HttpResponseMessage resp = http.PostAsync(Donde() + ruta, contenido).GetAwaiter().GetResult();
            string texto = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            http.Dispose();

            JsonObject respJson = null;
            try
            {
                // The body is parsed before the status is checked, so an error reply can still
                // supply its "message" field.
                JsonNode nodo = JsonNode.Parse(texto ?? "");
                if (nodo is JsonObject obj)
                {
                    respJson = obj;
                }
            }
            catch (Exception)
            {
                respJson = null;
            }

            if (!resp.IsSuccessStatusCode)
            {
                // The portal's message wins over the numeric code; "http_500" appears only when
                // the body has no usable message.
                return RespuestaDelPortal.Mal(Texto(respJson, "message", "http_" + ((int)resp.StatusCode)));
            }
            if (respJson == null)
            {
                return RespuestaDelPortal.Mal("respuesta_rara");
            }
            // A missing or non-object "data" leaves datos null, and Texto then returns empty
            // values while Ok stays true.
            JsonObject datos = respJson["data"] as JsonObject;
            RespuestaDelPortal r = new RespuestaDelPortal();
            r.Ok = true;
            r.Ranura = Texto(datos, "slot", "");
            r.Blob = Texto(datos, "blob", "");
            r.Sal = Texto(datos, "salt", "");
            return r;
        }
        catch (TaskCanceledException)
        {
            // El plazo agotado.
            return RespuestaDelPortal.Mal("sin_respuesta");
        }
        catch (Exception)
        {
            return RespuestaDelPortal.Mal("sin_portal");
        }
    }

    /// <summary>El texto del campo, o <paramref name="siNo"/> si no está
    /// o no se puede leer.</summary>
    private static string Texto(JsonObject json, string clave, string siNo)
    {
        if (json == null)
        {
            return siNo;
        }
        try
        {
            if (!json.TryGetPropertyValue(clave, out JsonNode nodo) || nodo == null)
            {
                return siNo;
            }
            // ToString on a non-string node returns its JSON text, so a numeric slot such as 42
            // comes back as "42".
            return nodo.ToString();
        }
        catch (Exception)
        {
            return siNo;
        }
    }
}
