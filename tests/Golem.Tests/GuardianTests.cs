using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;

namespace Golem.Tests;

// The guardian and the technician's commands. The licence stand-in refuses every credential, so the
// commands that check one stop there; what lies behind the check starts behind it, with the guardian's
// own classes built as ServicioGuardian builds them.
public class GuardianTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for every test, so each test gets its own folder and never sees
    /// another test's key, credential or lock.
    /// </summary>
    private readonly string _carpeta = Directory.CreateTempSubdirectory("golem-guardian-").FullName;
    private readonly Textos _textos = Textos.De("en");

    public void Dispose()
    {
        // Cleanup failures, such as a file still held open, are swallowed so that deleting the
        // folder can never fail a test that passed.
        try { Directory.Delete(_carpeta, true); } catch (Exception) { }
    }

    // The Windows service manager, which these machines lack: no service yet, and it notes what was asked of it.
    private class ServicioDePrueba : IServicioDelGuardian
    {
        /// <summary>
        /// Records each call in order, so a test can prove that nothing at all was asked of the
        /// service manager.
        /// </summary>
        public readonly List<string> Pedido = new List<string>();
        /// <summary>
        /// Always reports that no service exists, so every path takes the first-install branch.
        /// </summary>
        public bool Existe() { return false; }
        public string Estado() { return null; }
        public string Crear(string rutaDelExe) { Pedido.Add("crear"); return null; }
        public string Arrancar() { Pedido.Add("arrancar"); return null; }
        public string Parar() { Pedido.Add("parar"); return null; }
        public string Borrar() { Pedido.Add("borrar"); return null; }
    }


    /// <summary>
    /// Base64url as JWT uses it: no padding, '+' becomes '-' and '/' becomes '_'. For example,
    /// bytes FB FF give "+/8=" in plain Base64 and "-_8" here.
    /// </summary>
    private static string Base64Url(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    // A credential in the form the company issues (a signed JWT), for a given key fingerprint.
    private string CredencialEscrita(string huella)
    {
        // "machine" binds the credential to a key fingerprint. "exp" lies 30 days ahead so expiry
        // is never the reason for a refusal. The "cred-1" jti reappears in the message a knock
        // signs.
        string carga = new JsonObject
        {
            ["kind"] = "Guardian", ["isv"] = "ISV-7", ["holder"] = "Ana", ["machine"] = huella,
            ["exp"] = DateTimeOffset.UtcNow.AddDays(30).ToUnixTimeSeconds(), ["jti"] = "cred-1",
        }.ToJsonString();
        // The signature is 64 random bytes, the length of an ES256 r||s pair, so the token has the
        // right shape but never verifies.
        string jwt = Base64Url(Encoding.UTF8.GetBytes("{\"alg\":\"ES256\",\"typ\":\"JWT\"}")) + "." +
            Base64Url(Encoding.UTF8.GetBytes(carga)) + "." + Base64Url(RandomNumberGenerator.GetBytes(64));
        string ruta = Path.Combine(_carpeta, "tecnico.cred");
        // The trailing newline means readers must trim the file, as the knock below does.
        File.WriteAllText(ruta, jwt + "\n");
        return ruta;
    }

    // What --guardian-key prints last: the fingerprint that the credential must carry.
    private static string Huella(TextWriter salida) => Regex.Match(salida.ToString().Trim().Split('\n').Last(), "[0-9A-F]{16}").Value;

    /// <summary>
    /// The portal is started before it is returned, so the first request can reach it. Callers
    /// dispose it with await using.
    /// </summary>
    private async Task<WebApplication> Portal(int puerto)
    {
        WebApplication portal = PortalDePrueba.Servidor.Construir(puerto);
        await portal.StartAsync();
        return portal;
    }

    private Cerradura CerraduraDePrueba(string portal)
    {
        var cerradura = new Cerradura
        {
            Isv = "ISV-7", InstaladaPor = "Ana", Instalada = "2026-12-14T08:00:00Z", Portal = portal,
            Modo = Cerradura.MODO_TUNEL, MinutosDeInactividad = 30, MinutosDeCesion = 5, Puerto = McpLibraryTests.PuertoLibre(),
            SegundosDeSondeo = 10, HostPublico = "",
        };
        // The lock must validate here, or a later failure would come from a bad lock and not from
        // the behaviour under test.
        Assert.Null(cerradura.Validar(_textos, out _));
        return cerradura;
    }

    // As ServicioGuardian.OnStart in tunnel mode: loopback, no certificate of its own, the identity signs.
    private AgenteDelGuardian AgenteEnMarcha(Cerradura cerradura, Auditoria log)
    {
        var agente = new AgenteDelGuardian(cerradura, _carpeta, log, _textos, "127.0.0.1", cerradura.Puerto, null);
        agente.Identidad = CertificadoDelGuardian.Cargar(_carpeta, log);
        // Arrancar returns null on success. The identity is assigned before it runs, in the order
        // the service uses.
        Assert.Null(agente.Arrancar());
        return agente;
    }

    [Fact]
    public void GuardianKey_CreatesTheKeyAndShowsTheSameFingerprintAgain()
    {
        var primera = new StringWriter();
        var segunda = new StringWriter();
        // Running the command twice on one folder must reuse the key, not make a new one, so both
        // runs print the same fingerprint.
        Assert.Equal(0, TecnicoDelGuardian.ComandoClave(_carpeta, primera, TextWriter.Null, _textos));
        Assert.Equal(0, TecnicoDelGuardian.ComandoClave(_carpeta, segunda, TextWriter.Null, _textos));

        string ruta = Path.Combine(_carpeta, TecnicoDelGuardian.FICHERO_CLAVE);
        Assert.StartsWith(_textos.T("tecnico.clave_creada", ruta), primera.ToString());
        Assert.StartsWith(_textos.T("tecnico.clave_existente", ruta), segunda.ToString());
        // The fingerprint is 16 uppercase hex characters taken from the last output line.
        Assert.Matches("^[0-9A-F]{16}$", Huella(primera));
        Assert.EndsWith(_textos.T("tecnico.huella", Huella(primera)) + Environment.NewLine, primera.ToString());
        Assert.Equal(Huella(primera), Huella(segunda));
    }

    [Fact]
    public void GuardianCred_RefusesTheCredential()
    {
        var clave = new StringWriter();
        TecnicoDelGuardian.ComandoClave(_carpeta, clave, TextWriter.Null, _textos);
        var errores = new StringWriter();

        // A refusal exits with 3, and its error line joins "guardian_" to the rejection code. The
        // credential is never saved.
        Assert.Equal(3, TecnicoDelGuardian.ComandoCredencial(_carpeta, CredencialEscrita(Huella(clave)), TextWriter.Null, errores, _textos));
        Assert.StartsWith("[GOLEM] guardian_" + Credencial.RECHAZO_SIN_CLAVE + ": ", errores.ToString());
        Assert.False(File.Exists(Path.Combine(_carpeta, TecnicoDelGuardian.FICHERO_CREDENCIAL)));
    }

    [Fact]
    public async Task GuardianRenew_IsRefusedByThePortal()
    {
        int puerto = McpLibraryTests.PuertoLibre();
        await using WebApplication portal = await Portal(puerto);
        // Behind the check: the credential as --guardian-cred would have saved it.
        string guardada = Path.Combine(_carpeta, TecnicoDelGuardian.FICHERO_CREDENCIAL);
        // Any fingerprint serves here, because the saved file is copied in without a check.
        File.Copy(CredencialEscrita("0123456789ABCDEF"), guardada);
        string antes = File.ReadAllText(guardada);
        var errores = new StringWriter();

        Assert.Equal(3, TecnicoDelGuardian.ComandoRenovar(_carpeta, "http://127.0.0.1:" + puerto, TextWriter.Null, errores, _textos));
        Assert.Equal("[GOLEM] guardian_renovar_desconocida: " + _textos.T("tecnico.renovar.desconocida"), errores.ToString().Trim());
        // After a refused renewal the saved credential must stay exactly as it was.
        Assert.Equal(antes, File.ReadAllText(guardada));
    }

    [Fact]
    public void GuardianStatus_WithoutALockAndWithAnInvalidOne()
    {
        // Through the program's own entry, on this machine's service manager: no lock beside the exe, no service.
        Assert.False(File.Exists(Cerradura.Ruta(Arranque.CarpetaDelExe())));
        // Precondition: this runs against the real exe folder, so a lock left there would change
        // what status reports.
        Assert.Equal(Guardian.SALIDA_OK, Guardian.Ejecutar(new[] { "guardian", "status" }));

        var salida = new StringWriter();
        var guardian = new Guardian(_carpeta, "golem", new ServicioDePrueba(), false, null, _textos, salida, TextWriter.Null);
        Assert.Equal(Guardian.SALIDA_OK, guardian.Estado());
        Assert.Contains(_textos.T("guardian.status.sin_cerradura", guardian.RutaDeLaCerradura), salida.ToString());

        // JSON with no closing brace must produce SALIDA_CERRADURA and print the reason Leer
        // gives.
        File.WriteAllText(guardian.RutaDeLaCerradura, "{\"version\": 1");
        // The output is cleared so the check below sees only the second run.
        salida.GetStringBuilder().Clear();
        Assert.Equal(Guardian.SALIDA_CERRADURA, guardian.Estado());
        LecturaDeCerradura lectura = Cerradura.Leer(guardian.RutaDeLaCerradura, _textos);
        Assert.Contains(_textos.T("guardian.status.cerradura_invalida", guardian.RutaDeLaCerradura, lectura.Motivo), salida.ToString());
    }

    [Fact]
    public void GuardianInstall_RefusesTheCredentialBeforeAnythingIsWritten()
    {
        var servicio = new ServicioDePrueba();
        var errores = new StringWriter();
        // With ConPortal set, install reaches the credential check that must refuse.
        var guardian = new Guardian(_carpeta, "golem", servicio, true, null, _textos, TextWriter.Null, errores) { ConPortal = true };
        OpcionesDelGuardian opciones = OpcionesDelGuardian.Leer(new[] { "guardian", "install", "--credential", CredencialEscrita("0123456789ABCDEF"),
            "--portal", "http://127.0.0.1:" + McpLibraryTests.PuertoLibre() }, _textos);

        Assert.Equal(Guardian.SALIDA_CREDENCIAL, guardian.Instalar(opciones));
        Assert.StartsWith("[GOLEM] " + _textos.T("guardian.credencial_rechazada", Credencial.Leer(opciones.RutaDeLaCredencial, _textos).Motivo), errores.ToString());
        // The credential is checked before anything else, so neither the service manager nor the
        // lock file is touched.
        Assert.Empty(servicio.Pedido);
        Assert.False(File.Exists(guardian.RutaDeLaCerradura));
    }

    [Fact]
    public async Task GuardianAgent_AnswersSessionNotesAndEvents_AndListenPrintsThem()
    {
        Cerradura cerradura = CerraduraDePrueba("http://127.0.0.1:1");
        AgenteDelGuardian agente = AgenteEnMarcha(cerradura, new Auditoria(Path.Combine(_carpeta, "golem-audit.log"), "guardian"));
        string base_ = "http://127.0.0.1:" + cerradura.Puerto;
        using var http = new HttpClient();
        // Every request carries its token as Bearer. An empty body becomes null, so status-only
        // answers don't throw in JsonNode.Parse.
        async Task<(HttpStatusCode, JsonNode)> Pedir(HttpMethod metodo, string ruta, string token, string cuerpo = null)
        {
            var peticion = new HttpRequestMessage(metodo, base_ + ruta);
            peticion.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            if (cuerpo != null) peticion.Content = new StringContent(cuerpo, Encoding.UTF8, "application/json");
            using HttpResponseMessage r = await http.SendAsync(peticion);
            string texto = await r.Content.ReadAsStringAsync();
            return (r.StatusCode, texto == "" ? null : JsonNode.Parse(texto));
        }
        try
        {
            // Behind the check: the session a valid knock would have opened.
            string titular = agente.Sesion.Abrir("0123456789ABCDEF", "Ana").Token;
            var (estado, cuerpo) = await Pedir(HttpMethod.Get, "/guardian/session", titular);
            Assert.Equal(HttpStatusCode.OK, estado);
            Assert.Equal("open", (string)cuerpo["state"]);
            // A fresh random token is refused on both routes. The events request asks for no wait,
            // so the refusal comes back at once.
            Assert.Equal(HttpStatusCode.Unauthorized, (await Pedir(HttpMethod.Get, "/guardian/session", Secreto.Nuevo().Token)).Item1);
            Assert.Equal(HttpStatusCode.Unauthorized, (await Pedir(HttpMethod.Get, "/guardian/events?wait_s=0", Secreto.Nuevo().Token)).Item1);

            // --guardian-listen on the file golem_listen writes for the holder.
            string fichero = EscuchaDelTecnico.GuardarFichero(_carpeta,
                new PuntoDelBuzon { Base = base_, Token = titular, Rol = PuntoDelBuzon.ROL_TITULAR }, null);
            var oido = new StringWriter();
            Task<int> escucha = EscuchaDelTecnico.EscucharAsync(fichero, oido, 2, 100, CancellationToken.None);

            // A second technician waits, and leaves the holder a note.
            EsperanteDelGuardian otro = agente.Sesion.Apuntar("FEDCBA9876543210", "Luis", null, DateTimeOffset.UtcNow);
            (estado, cuerpo) = await Pedir(HttpMethod.Post, "/guardian/notes", otro.WaitToken.Token, "{\"text\":\"I need the machine\"}");
            Assert.Equal(HttpStatusCode.Accepted, estado);
            Assert.Matches("^[0-9A-F]{8}$", (string)cuerpo["id"]);
            // An unknown recipient in "to" is a 404, not an accepted note.
            Assert.Equal(HttpStatusCode.NotFound, (await Pedir(HttpMethod.Post, "/guardian/notes", otro.WaitToken.Token, "{\"to\":\"nobody\",\"text\":\"x\"}")).Item1);
            (estado, cuerpo) = await Pedir(HttpMethod.Get, "/guardian/notes", titular);
            Assert.Equal("I need the machine", (string)cuerpo["notes"][0]["text"]);
            Assert.Equal("Luis", (string)cuerpo["notes"][0]["from"]);

            // Waits up to 100 × 100 ms = 10 s for the note to reach the listener, so closing the
            // session cannot race ahead of it.
            for (int i = 0; i < 100 && !oido.ToString().Contains("\"type\":\"note\""); i++) await Task.Delay(100);
            // Closing the session voids the holder's token. The listener then ends on
            // token_rejected with exit 0 and deletes its file.
            agente.Sesion.Cerrar(SesionDelGuardian.MOTIVO_INACTIVIDAD);
            // The 30 s bound makes a hung listener fail the test instead of hanging it.
            Assert.Equal(0, await escucha.WaitAsync(TimeSpan.FromSeconds(30)));

            // The listener writes one JSON event per line.
            List<JsonNode> eventos = oido.ToString().Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(l => JsonNode.Parse(l)).ToList();
            Assert.Contains(eventos, e => (string)e["type"] == "waiting" && (string)e["waiting"][0]["technician"] == "Luis");
            Assert.Contains(eventos, e => (string)e["type"] == "note" && (string)e["text"] == "I need the machine");
            Assert.Contains(eventos, e => (string)e["type"] == "session_closed" && (string)e["reason"] == SesionDelGuardian.MOTIVO_INACTIVIDAD);
            Assert.Equal("token_rejected", (string)eventos.Last()["reason"]);
            Assert.False(File.Exists(fichero));
        }
        finally { agente.Parar("test"); }
    }

    [Fact]
    public async Task Guardian_PollsThePortalForAKnock_AndAnswersItSigned()
    {
        int puertoDelPortal = McpLibraryTests.PuertoLibre();
        await using WebApplication portal = await Portal(puertoDelPortal);
        var log = new Auditoria(Path.Combine(_carpeta, "golem-audit.log"), "guardian");
        Cerradura cerradura = CerraduraDePrueba("http://127.0.0.1:" + puertoDelPortal);
        // Install's step behind the check: the slot and its secret, sealed for the machine.
        var instalador = new Guardian(_carpeta, "golem", new ServicioDePrueba(), true, log, _textos, TextWriter.Null, TextWriter.Null);
        // RegistrarRanura returns null on success and fills in Ranura with 8 digits.
        Assert.Null(instalador.RegistrarRanura(cerradura, CredencialEscrita("0123456789ABCDEF")));
        Assert.Matches("^[0-9]{8}$", cerradura.Ranura);
        AgenteDelGuardian agente = AgenteEnMarcha(cerradura, log);
        try
        {
            SondeoDelGuardian sondeo = ServicioGuardian.MontarSondeo(cerradura, agente, log, _carpeta);
            Assert.NotNull(sondeo);

            // A technician's knock left at the portal; the licence stand-in will refuse its credential.
            using var clave = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            string nonce = Base64Url(RandomNumberGenerator.GetBytes(16));
            long ts = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // The knock signs "jti|nonce|ts" with the technician's own key. The jti matches the
            // "cred-1" inside the credential.
            string toque = new JsonObject
            {
                ["v"] = 1, ["credential"] = File.ReadAllText(Path.Combine(_carpeta, "tecnico.cred")).Trim(),
                ["pubkey"] = Convert.ToBase64String(clave.ExportSubjectPublicKeyInfo()), ["nonce"] = nonce, ["ts"] = ts,
                ["sig"] = Convert.ToBase64String(clave.SignData(Encoding.UTF8.GetBytes("cred-1|" + nonce + "|" + ts), HashAlgorithmName.SHA256)),
            }.ToJsonString();
            var tecnico = new PortalDelGuardian(cerradura.Portal);
            Assert.True(tecnico.Tocar(cerradura.Ranura, toque).Ok());

            // One poll round fetches the knock and leaves the answer, so the claim right after
            // expects to find it.
            sondeo.Vuelta();

            RespuestaDelGuardian reclamo = tecnico.Reclamar(cerradura.Ranura, nonce);
            Assert.Equal(200, reclamo.Estado);
            JsonNode respuesta = JsonNode.Parse(reclamo.Decodificado("blob"));
            Assert.Equal(Credencial.RECHAZO_SIN_CLAVE, (string)respuesta["error"]);
            Assert.Equal(nonce, (string)respuesta["nonce"]);
            Assert.Equal(Convert.ToBase64String(agente.Identidad.PublicKey.ExportSubjectPublicKeyInfo()), (string)respuesta["guardian"]);
            using ECDsa firmante = agente.Identidad.GetECDsaPublicKey();
            // The guardian signs the nonce, four empty fields and the rejection code, joined by
            // "|".
            Assert.True(firmante.VerifyData(Encoding.UTF8.GetBytes(nonce + "||||" + Credencial.RECHAZO_SIN_CLAVE),
                Convert.FromBase64String((string)respuesta["gsig"]), HashAlgorithmName.SHA256));
            // A refused knock opens no session.
            Assert.False(agente.Sesion.Viva());
            Assert.Equal(EstadoDelPortal.OK, sondeo.Estado);
        }
        finally { agente.Parar("test"); }
    }
}
