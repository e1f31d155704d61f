using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Text.Json.Nodes;
using System.Threading;
using System.Text.Json;
using System.Text;
using System.IO;
using Talvivio;
using Talvivio.Mcp.Server;
using System.Linq;
using Golem.Comun;
using Golem;
using System.Security.Principal;

namespace Golem;

// Lo que un agente deja escrito a oídos de otro y los puntos que unen dos
// direcciones. Todo en memoria: si el guardián se reinicia, los que estaban
// esperando reintentan solos y recuperan su fila apuntando de nuevo.
//
// NOTA SUELTA. Lo que se dice va en prosa, el guardián no la interpreta;
// dejarla es poner una en su buzón y avisar, recogerla es pedir lo que haya.
public class NotaDelGuardian
{
    public string Id { get; set; }
    public string De { get; set; }
    public string DeId { get; set; }
    public DateTimeOffset Hora { get; set; }
    public string Texto { get; set; }
    public string Emisor { get; set; }
    // Que ya se le entregó: pase lo que pase con la conexión.
    public bool Entregada { get; set; }

    /// <summary>
    /// Emisor and Entregada never appear in the output. Only the fields the reader is meant to see
    /// are written.
    /// </summary>
    public JsonObject ParaFuera()
    {
        JsonObject o = new JsonObject();
        o["id"] = Id;
        o["from"] = De;
        o["from_id"] = DeId;
        o["at"] = BuzonDelGuardian.Iso(Hora);
        o["text"] = Texto;
        return o;
    }
}

// La respuesta a dejar una nota. Juntos para no sumar un parámetro que
// solo se entiende de memoria, y con Fallo ya hecho para no montar el
// cuerpo de error tres veces.
public class ResultadoDeNota
{
    public int Estado { get; set; }
    public string Error { get; set; }
    public NotaDelGuardian Nota { get; set; }
    public static ResultadoDeNota Fallo(int estado, string error)
    {
        ResultadoDeNota r = new ResultadoDeNota();
        r.Estado = estado;
        r.Error = error;
        return r;
    }
    public string Cuerpo()
    {
        JsonObject o = new JsonObject();
        if (Error == null)
        {
            o["id"] = Nota.Id;
        }
        else
        {
            o["error"] = Error;
        }
        return o.ToJsonString();
    }
}

// Un punto del buzón.
public class PuntoDelBuzon
{
    public string Base { get; set; }
    public string Token { get; set; }
    public string Huella { get; set; }

    // Los roles de un punto.
    public const string ROL_TITULAR = "holder";
    public const string ROL_ESPERA = "waiting";

    // La huella pública del guardián de ese punto y si se exige: si está,
    // además de su certificado se comprueba su huella pública. Null si el
    // guardián no la mandó, y entonces no se comprueba.
    public string Spki { get; set; }
    public bool Estricto { get; set; }
    // A quién pertenece el punto: holder es el del titular; waiting es el de
    // la espera.
    public string Rol { get; set; }

    public string UrlDeEventos()
    {
        return Base + PuertaDelGuardian.RUTA_EVENTOS;
    }

    // Lo que va antes de la ruta. Un punto de espera trae una URL larga hasta
    // ella, pero a esta se llama con "/guardian/...".
    public static string BaseDe(string url)
    {
        try
        {
            Uri u = new Uri((url ?? "").Trim());
            return u.GetLeftPart(UriPartial.Authority);
        }
        catch (Exception)
        {
            return null;
        }
    }

    public static PuntoDelBuzon DeConexion(Conexion c)
    {
        string valor;
        PuntoDelBuzon punto = new PuntoDelBuzon();
        punto.Base = BaseDe(c.Url);
        punto.Token = "";
        if (c.Cabeceras != null && c.Cabeceras.TryGetValue("Authorization", out valor) && valor != null)
        {
            // A "Bearer " prefix of 7 characters is stripped in any letter case. Any other value
            // is stored as the token unchanged.
            punto.Token = valor.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)
                ? valor.Substring(7) : valor;
        }
        punto.Huella = c.Huella ?? "";
        punto.Rol = ROL_TITULAR;
        return punto;
    }

    // El punto de espera que da una espera del guardián: su dirección base y
    // su secreto. Null si falta alguno de los dos.
    public static PuntoDelBuzon DeEspera(EsperaDelGuardian e)
    {
        if (e == null || string.IsNullOrEmpty(e.WaitToken) || string.IsNullOrEmpty(e.EventsUrl))
        {
            return null;
        }
        PuntoDelBuzon punto = new PuntoDelBuzon();
        punto.Base = BaseDe(e.EventsUrl);
        if (punto.Base == null)
        {
            return null;
        }
        punto.Token = e.WaitToken;
        punto.Huella = "";
        punto.Spki = e.Spki;
        // Strict mode applies only when Confianza is exactly "tls", compared case-sensitively.
        punto.Estricto = string.Equals(e.Confianza, "tls", StringComparison.Ordinal);
        punto.Rol = ROL_ESPERA;
        return punto;
    }

    // ¿Es el guardián del otro lado el mismo del que este punto guarda la
    // huella? La huella del certificado o, si trae huella pública, esa.
    public bool Vale(System.Security.Cryptography.X509Certificates.X509Certificate2 cert,
                     System.Net.Security.SslPolicyErrors errores)
    {
        // Si hay huella del certificado, manda esa
        if (!string.IsNullOrEmpty(Huella))
        {
            // When a certificate fingerprint is present, it alone decides. A mismatch is rejected
            // even if standard TLS validation passed, and a matching pinned certificate is
            // accepted despite policy errors.
            return cert != null &&
                   string.Equals(EphemeralCertificate.Fingerprint(cert),
                                 Huella,
                                 StringComparison.OrdinalIgnoreCase);
        }

        // Si hay huella pública SPKI, se compara con la del certificado recibido
        if (!string.IsNullOrEmpty(Spki))
        {
            try
            {
                if (cert != null &&
                    System.Convert.ToBase64String(cert.PublicKey.ExportSubjectPublicKeyInfo()) == Spki)
                {
                    return true;
                }
            }
            catch (Exception) { }
            
            // Si la huella pública no coincide, solo vale si no hay modo estricto Y pasó validación de certificado estándar
            return !Estricto && errores == System.Net.Security.SslPolicyErrors.None;
        }

        // Sin huella ni SPKI, vale si el certificado pasó la validación estándar
        return errores == System.Net.Security.SslPolicyErrors.None;
    }

    // Lo que va al fichero, con la huella pública del guardián si la trae.
    public JsonObject ParaElFichero()
    {
        JsonObject o = new JsonObject();
        o["v"] = 1;
        o["events_url"] = UrlDeEventos();
        o["token"] = Token;
        o["cert_sha256"] = Huella ?? "";
        // A missing SPKI is written as JSON null rather than an empty string, so that DelFichero
        // reads it back as null and skips the SPKI check.
        o["guardian_spki"] = Spki == null ? (JsonNode)null : Spki;
        o["strict"] = Estricto;
        o["role"] = Rol;
        return o;
    }

    public static PuntoDelBuzon DelFichero(string ruta)
    {
        try
        {
            if (!File.Exists(ruta))
            {
                return null;
            }
            // Any read, parse or type error comes back as null, just like a missing file. Callers
            // cannot tell a corrupt file from an absent one.
            JsonObject o = JsonNode.Parse(File.ReadAllText(ruta, Encoding.UTF8)) as JsonObject;
            if (o == null || o["events_url"] == null || o["token"] == null)
            {
                return null;
            }
            PuntoDelBuzon punto = new PuntoDelBuzon();
            // Only the scheme and authority of events_url are kept. UrlDeEventos rebuilds the
            // path, so a different path stored in the file is discarded.
            punto.Base = BaseDe(o["events_url"].GetValue<string>());
            punto.Token = o["token"].GetValue<string>();
            punto.Huella = o["cert_sha256"] == null ? "" : o["cert_sha256"].GetValue<string>();
            punto.Spki = o["guardian_spki"] == null ? null : o["guardian_spki"].GetValue<string>();
            punto.Estricto = o["strict"] != null && o["strict"].GetValue<bool>();
            punto.Rol = o["role"] == null ? "" : o["role"].GetValue<string>();
            return punto.Base == null ? null : punto;
        }
        catch (Exception)
        {
            return null;
        }
    }
}

// Lo que contestó el buzón: el estado y el cuerpo ya leídos.
public class RespuestaDelBuzon
{
    public int Estado { get; set; }
    public JsonObject Cuerpo { get; set; }
    public string Motivo { get; set; }

    // El error que trae el cuerpo, o null.
    public string Error()
    {
        try
        {
            return Cuerpo == null || Cuerpo["error"] == null ? null : Cuerpo["error"].GetValue<string>();
        }
        catch (Exception)
        {
            return null;
        }
    }
}

// Quien está al otro lado del buzón, visto desde el guardián: lo que
// identificó al lector y para lo que lo pidió.
public class LectorDelBuzon
{
    public string Clave { get; set; }
    public string Titular { get; set; }
    public string Id { get; set; }
    public bool EsTitular { get; set; }
}

public class BuzonDelGuardian
{
    public const int TOPE_TEXTO = 2048;
    public const int TOPE_PENDIENTES = 20;
    public const int SEGUNDOS_DE_ESPERA = 25;
    public const int TOPE_POR_BUZON = 100;
    public const int MINUTOS_DEL_LECTOR = 10;

    public const string ERROR_SIN_TEXTO = "text_required";
    public const string ERROR_GRANDE = "note_too_large";
    public const string ERROR_DEMASIADAS = "too_many_notes";
    public const string ERROR_DESTINATARIO = "unknown_recipient";
    public const string ERROR_FORMA = "bad_request";

    // Para quién es lo que se deja o lo que se pide.
    public const string PARA_TITULAR = "holder";

    // Los eventos que todavía no se han entregado, por buzón.
    private Dictionary<string, List<JsonObject>> _eventos;
    // Las notas, aparte, para contarlas y para vaciar la cola.
    private Dictionary<string, List<NotaDelGuardian>> _notas;
    // La señal con que se despierta al que está esperando en cada buzón.
    private Dictionary<string, TaskCompletionSource<bool>> _senales;
    // Los esperantes que leen de un buzón, para reconocerlos por su secreto.
    private List<EsperanteDelGuardian> _lectores;
    private object _candado;

    public BuzonDelGuardian()
    {
        _eventos = new Dictionary<string, List<JsonObject>>(StringComparer.Ordinal);
        _notas = new Dictionary<string, List<NotaDelGuardian>>(StringComparer.Ordinal);
        _senales = new Dictionary<string, TaskCompletionSource<bool>>(StringComparer.Ordinal);
        _lectores = new List<EsperanteDelGuardian>();
        _candado = new object();
    }

    // El buzón de un titular.
    public static string ClaveDelTitular(string idDeSesion)
    {
        return "holder:" + idDeSesion;
    }

    // El buzón de un esperante.
    public static string ClaveDelEsperante(string id)
    {
        return "wait:" + id;
    }

    // La hora en ISO, como la muestra el resto del producto.
    public static string Iso(DateTimeOffset cuando)
    {
        return cuando.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
    }

    // El tiempo que se le pide al guardián que aguante el turno: el del sondeo,
    // acotado. Si no se entiende, el de siempre.
    public static int PlazoPedido(string texto)
    {
        int segundos;
        if (string.IsNullOrWhiteSpace(texto) ||
            !int.TryParse(texto.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out segundos))
        {
            return SEGUNDOS_DE_ESPERA;
        }
        // The result always lies within [0, 25]. Example: "90" gives 25, "-5" gives 0, and "abc"
        // or empty gives 25.
        return Math.Max(0, Math.Min(segundos, SEGUNDOS_DE_ESPERA));
    }

    // Anota un lector nuevo, si no estaba ya.
    public void Registrar(EsperanteDelGuardian e)
    {
        lock (_candado)
        {
            if (!_lectores.Contains(e))
            {
                _lectores.Add(e);
            }
        }
    }

    // El lector del buzón que lleva ese secreto, o null si nadie lo lleva. La
    // comparación es por el secreto, no por el nombre.
    public EsperanteDelGuardian EsperantePorToken(string presentado, DateTimeOffset ahora)
    {
        if (string.IsNullOrEmpty(presentado))
        {
            return null;
        }
        EsperanteDelGuardian elegido = null;
        lock (_candado)
        {
            PurgarLectores(ahora);
            // The loop does not stop at the first match. If several readers share a token, the
            // last one in the list wins.
            foreach (EsperanteDelGuardian e in _lectores)
            {
                if (e.WaitToken != null && e.WaitToken.Coincide(presentado))
                {
                    elegido = e;
                }
            }
        }
        return elegido;
    }

    // Se borra a los lectores que no se han dejado ver en MINUTOS_DEL_LECTOR
    // minutos, y con ellos su buzón.
    private void PurgarLectores(DateTimeOffset ahora)
    {
        for (int i = _lectores.Count - 1; i >= 0; i--)
        {
            EsperanteDelGuardian l = _lectores[i];
            // Removing a lapsed reader also clears its mailbox and wakes anyone waiting on it, so
            // that long poll ends early with nothing.
            if ((ahora - l.Ultimo).TotalMinutes >= MINUTOS_DEL_LECTOR)
            {
                _lectores.RemoveAt(i);
                OlvidarSinCandado(ClaveDelEsperante(l.Id));
            }
        }
    }

    // Cuántas notas sin recoger ha dejado un emisor en todos los buzones.
    public int PendientesDe(string emisor)
    {
        int cuantas = 0;
        lock (_candado)
        {
            foreach (KeyValuePair<string, List<NotaDelGuardian>> entrada in _notas)
            {
                foreach (NotaDelGuardian n in entrada.Value)
                {
                    if (!n.Entregada && string.Equals(n.Emisor, emisor, StringComparison.Ordinal))
                    {
                        cuantas++;
                    }
                }
            }
        }
        return cuantas;
    }

    // Deja una nota en el buzón de ese lector; el guardián no la lee ni la
    // interpreta. Se anota y se avisa a quien estuviera esperando.
    public void Dejar(string para, NotaDelGuardian nota)
    {
        lock (_candado)
        {
            // Notes and events each have their own cap of 100. Once full, the oldest entries are
            // dropped first, and a dropped note is no longer counted as pending.
            List<NotaDelGuardian> lista = NotasDe(para);
            lista.Add(nota);
            while (lista.Count > TOPE_POR_BUZON)
            {
                lista.RemoveAt(0);
            }
            JsonObject evento = new JsonObject();
            evento["type"] = "note";
            foreach (KeyValuePair<string, JsonNode> pareja in nota.ParaFuera())
            {
                // Each value is deep-cloned so the event gets its own JSON nodes. A JsonNode can
                // have only one parent, and attaching the same node twice would throw.
                evento[pareja.Key] = pareja.Value == null ? null : pareja.Value.DeepClone();
            }
            AvisarSinCandado(para, evento);
        }
    }

    // Deja un evento en el buzón de ese lector y despierta ya a quien espera.
    public void Avisar(string para, JsonObject evento)
    {
        lock (_candado)
        {
            AvisarSinCandado(para, evento);
        }
    }

    // Sin candado: quien llama ya lo tiene.
    private void AvisarSinCandado(string para, JsonObject evento)
    {
        // si no trae hora, la lleva el buzón.
        if (evento["at"] == null)
        {
            evento["at"] = Iso(DateTimeOffset.UtcNow);
        }
        List<JsonObject> lista;
        if (!_eventos.TryGetValue(para, out lista))
        {
            lista = new List<JsonObject>();
            _eventos[para] = lista;
        }
        lista.Add(evento);
        while (lista.Count > TOPE_POR_BUZON)
        {
            lista.RemoveAt(0);
        }
        TaskCompletionSource<bool> senal;
        if (_senales.TryGetValue(para, out senal))
        {
            // The signal is removed before it is completed, so the next waiter creates a fresh one
            // instead of finding one that has already fired.
            _senales.Remove(para);
            senal.TrySetResult(true);
        }
    }

    private List<NotaDelGuardian> NotasDe(string clave)
    {
        List<NotaDelGuardian> lista;
        if (!_notas.TryGetValue(clave, out lista))
        {
            lista = new List<NotaDelGuardian>();
            _notas[clave] = lista;
        }
        return lista;
    }

    // Se saca lo que hubiera para una clave, vaciando la cola.
    public List<NotaDelGuardian> TomarNotas(string clave)
    {
        lock (_candado)
        {
            List<NotaDelGuardian> lista;
            if (!_notas.TryGetValue(clave, out lista) || lista.Count == 0)
            {
                return new List<NotaDelGuardian>();
            }
            _notas.Remove(clave);
            foreach (NotaDelGuardian n in lista)
            {
                n.Entregada = true;
            }
            return lista;
        }
    }

    // Se comprueba sin crearlo, para que pedirlo un desconocido no llene la tabla
    // de listas que nadie vacía.
    public List<JsonObject> TomarEventos(string clave)
    {
        lock (_candado)
        {
            List<JsonObject> cola;
            // Note that the note list stays in _notas. Only the matching notes are marked as
            // delivered, so they stop counting toward PendientesDe.
            if (!_eventos.TryGetValue(clave, out cola) || cola.Count == 0)
            {
                return new List<JsonObject>();
            }
            _eventos.Remove(clave);
            foreach (JsonObject evento in cola)
            {
                MarcarNotaEntregada(clave, evento);
            }
            return cola;
        }
    }

    // Para la cuenta de pendientes.
    private void MarcarNotaEntregada(string clave, JsonObject evento)
    {
        if (evento["type"] == null || evento["type"].ToString() != "note" || evento["id"] == null)
        {
            return;
        }
        List<NotaDelGuardian> lista;
        if (_notas.TryGetValue(clave, out lista))
        {
            string id = evento["id"].ToString();
            foreach (NotaDelGuardian n in lista)
            {
                if (n.Id == id)
                {
                    n.Entregada = true;
                }
            }
        }
    }

    // Espera hasta que haya algo para esa clave o se acabe el plazo. El lector
    // vuelve a preguntar acabado cada turno, así que perder alguna señal por el
    // camino no deja a nadie sin recoger.
    public async Task<List<JsonObject>> EsperarAsync(string clave, int segundos, CancellationToken ct)
    {
        DateTimeOffset limite = DateTimeOffset.UtcNow.AddSeconds(segundos);

        while (true)
        {
            List<JsonObject> listos;
            TaskCompletionSource<bool> senal;

            lock (_candado)
            {
                if (_eventos.TryGetValue(clave, out listos) && listos.Count > 0)
                {
                    // This call re-enters the lock, which is allowed because C# lock is reentrant
                    // on the same thread.
                    return TomarEventos(clave);
                }

                if (!_senales.TryGetValue(clave, out senal))
                {
                    // Continuations run asynchronously, so TrySetResult, which is called while
                    // holding the lock, does not run the waiter's code inline under that lock.
                    senal = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                    _senales[clave] = senal;
                }
            }

            // The deadline is checked outside the lock. A signal created just above may be left in
            // _senales, to be reused by the next wait on this key.
            TimeSpan espera = limite - DateTimeOffset.UtcNow;
            if (espera <= TimeSpan.Zero || ct.IsCancellationRequested)
            {
                return new List<JsonObject>();
            }

            try
            {
                // Whichever finishes first wins: the signal, the deadline, or cancellation. After
                // a signal the loop goes round again and picks up the events under the lock.
                await Task.WhenAny(senal.Task, Task.Delay(espera, ct));
            }
            catch (OperationCanceledException)
            {
                return new List<JsonObject>();
            }
        }
    }

    // Se borra el buzón de una clave y se despierta a quien esperaba en él.
    public void Olvidar(string clave)
    {
        lock (_candado)
        {
            OlvidarSinCandado(clave);
        }
    }

    private void OlvidarSinCandado(string clave)
    {
        _eventos.Remove(clave);
        _notas.Remove(clave);
        TaskCompletionSource<bool> senal;
        if (_senales.TryGetValue(clave, out senal))
        {
            _senales.Remove(clave);
            senal.TrySetResult(true);
        }
    }

    // Un identificador corto y sin miga.
    public static string IdNuevo()
    {
        // The ID is 4 random bytes shown as 8 hex characters. Uniqueness is not checked anywhere.
        return Convert.ToHexString(RandomNumberGenerator.GetBytes(4));
    }
}
