/*
 * Gathers what the agent knows about its machine and session, and decides whether it may start
 * under a license. Escritorio reports a locked session from a test flag, an environment variable
 * or a WTS query, and reports whether any monitor is connected. Terminal runs query.exe and
 * tscon.exe with a timeout. Consola parses the 'query session' table, takes the row marked '>',
 * checks it against the process session and elevation, and only then runs tscon and queries again
 * to record where the session ended up. Maquina builds a hashed machine id and the normalizing
 * helpers that Licencia uses to compare it with a validated license, which sets licensed,
 * expired-maintenance or evaluation mode, or refuses to start.
 */
using Talvivio;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.NetworkInformation;
using System.Security.Principal;
using System.Threading.Tasks;

namespace Golem {
    // Si la sesion esta bloqueada y si hay algo que se pinte en pantalla.
    public class Escritorio : IEscritorio {
        /// <summary>
        /// Bloqueado reports a locked session without asking Windows when this environment variable
        /// is exactly "1". Any other value, or no variable, falls through to the WTS query.
        /// </summary>
        public const string VARIABLE_BLOQUEADA = "GOLEM_UI_LOCKED";
        /// <summary>
        /// Passed as the session argument, so the query is about the calling process's own session
        /// rather than a numbered one.
        /// </summary>
        const int WTS_CURRENT_SESSION = -1;
        /// <summary>
        /// Information class passed to WTSQuerySessionInformationW. Bloqueado reads the buffer it
        /// returns at fixed offsets.
        /// </summary>
        const int WTS_SESSION_INFO_EX = 25;
        /// <summary>
        /// Both of these constants are 0, so the final test in Bloqueado is true only when the ints
        /// read at offsets 12 and 16 are both zero.
        /// </summary>
        const int WTS_ACTIVA = 0;
        const int WTS_SESSIONSTATE_LOCK = 0;

        /// <summary>
        /// The value is held per async flow, so setting it in one flow does not change what
        /// unrelated flows read.
        /// </summary>
        static AsyncLocal<bool> _bloqueoDePrueba = new AsyncLocal<bool>();

        public static bool BloqueoDePrueba {
            get => _bloqueoDePrueba.Value;
            set => _bloqueoDePrueba.Value = value;
        }

        [System.Runtime.InteropServices.DllImport ("wtsapi32.dll", SetLastError = true)]
        static extern bool WTSQuerySessionInformationW (
            IntPtr servidor, int sesion, int clase, out IntPtr buffer, out int bytes);

        [System.Runtime.InteropServices.DllImport ("wtsapi32.dll")]
        static extern void WTSFreeMemory (IntPtr memoria);

        /// <summary>
        /// Returns true at once for the test flag or the environment variable, and otherwise asks
        /// Windows. A false return from the call, a buffer shorter than 20 bytes, a first int other
        /// than 1, or any exception such as wtsapi32.dll failing to load all give false, so any
        /// doubt is reported as unlocked.
        /// </summary>
        public static bool Bloqueado () {
            if (BloqueoDePrueba || Environment.GetEnvironmentVariable (VARIABLE_BLOQUEADA) == "1") {
                return true;
            }
            try {
                IntPtr buffer;
                int bytes;
                // IntPtr.Zero as the server handle means the local machine.
                if (!WTSQuerySessionInformationW (IntPtr.Zero, WTS_CURRENT_SESSION,
                        WTS_SESSION_INFO_EX, out buffer, out bytes)) {
                    return false;
                }
                try {
                    // The 20-byte minimum covers the ints read at offsets 12 and 16 (16 + 4 = 20).
                    // The first int must equal 1, or nothing else is read.
                    if (bytes < 20 || System.Runtime.InteropServices.Marshal.ReadInt32 (buffer, 0) != 1) {
                        return false;
                    }
                    int estado = System.Runtime.InteropServices.Marshal.ReadInt32 (buffer, 12);
                    int bloqueada = System.Runtime.InteropServices.Marshal.ReadInt32 (buffer, 16);
                    return estado == WTS_ACTIVA && bloqueada == WTS_SESSIONSTATE_LOCK;
                } finally {
                    // Runs on every path after a successful query, including the early false for a
                    // short buffer, so the memory Windows allocated is released exactly once.
                    WTSFreeMemory (buffer);
                }
            } catch (Exception) { return false; }
        }

        // Sin monitores, o con todos desconectados, no hay nada que se pinte.
        public bool Renderizado () {
            try {
                // A null list and an empty list are handled alike, and an exception while listing
                // monitors also gives false.
                List<Monitor> lista = Pantalla.Monitores ();
                if (lista == null || lista.Count == 0) { return false; }
                return !ToolsDelAgente.TodosDesconectados (lista);
            } catch (Exception) { return false; }
        }
    }

    // Una fila de "query session". La que lleva ">" es la sesion propia.
    public class SesionDeWindows {
        public string Nombre { get; set; }
        public string Usuario { get; set; }
        /// <summary>
        /// Taken from the first word of the row that parses as an int (see Fila).
        /// </summary>
        public int Id { get; set; }
        public string Estado { get; set; }
        public bool Propia { get; set; }
        /// <summary>
        /// Strings start empty rather than null, so a row without a user or a state still has
        /// usable fields.
        /// </summary>
        public SesionDeWindows () { Nombre = ""; Usuario = ""; Estado = ""; }
    }

    // Lo que paso al pedirle a Windows que lleve la sesion del agente a la
    // consola, con todo lo necesario para escribirlo en el log y en la vuelta.
    public class ResultadoDeConsola {
        public string Decision { get; set; }
        public int Id { get; set; }
        public string Antes { get; set; }
        public string Despues { get; set; }
        public string Salida { get; set; }
        public string Nota { get; set; }
        public bool EnLaConsola { get; set; }
        /// <summary>
        /// Id stays -1 for outcomes that set no session id: missing tools, no marked row, or
        /// another session. Antes, Despues, Salida and EnLaConsola keep their defaults unless the
        /// caller fills them.
        /// </summary>
        public ResultadoDeConsola (string decision, string nota) {
            Decision = decision;
            Nota = nota;
            Id = -1;
            Antes = "";
            Despues = "";
            Salida = "";
        }
    }

    // Corre query.exe y tscon.exe: lee su salida como flujo de bytes y espera
    // con un tope.
    public class Terminal : ITerminal {
        /// <summary>
        /// Timeout used by Correr, passed to WaitForExit as 10 * 1000 = 10000 ms.
        /// </summary>
        public const int SEGUNDOS = 10;
        public const string QUERY = "query.exe";
        public const string TSCON = "tscon.exe";

        /// <summary>
        /// Both tools must be found. If only one is on PATH the answer is false.
        /// </summary>
        public bool Existe () { return Hay (QUERY) && Hay (TSCON); }

        /// <summary>
        /// Looks only in the PATH folders, split on ';', for a file with exactly this name. The
        /// current directory and PATHEXT are not consulted. Blank entries are skipped, an entry
        /// whose check throws is ignored, and the first match returns true.
        /// </summary>
        public static bool Hay (string exe) {
            try {
                string ruta = Environment.GetEnvironmentVariable ("PATH") ?? "";
                foreach (string carpeta in ruta.Split (';')) {
                    if (string.IsNullOrWhiteSpace (carpeta)) { continue; }
                    try {
                        if (File.Exists (Path.Combine (carpeta.Trim (), exe))) {
                            return true;
                        }
                    } catch (Exception) { }
                }
            } catch (Exception) { }
            return false;
        }

        /// <summary>
        /// Runs 'query session' and returns its exit code. The text goes to salida for
        /// Consola.Analizar.
        /// </summary>
        public int Consultar (out string salida) {
            List<string> argumentos = new List<string> ();
            argumentos.Add ("session");
            return Correr (QUERY, argumentos, out salida);
        }

        /// <summary>
        /// Builds the arguments with Consola.ArgumentosDeReasignacion, so id 3 runs 'tscon.exe 3
        /// /dest:console'.
        /// </summary>
        public int Reasignar (int id, out string salida) {
            return Correr (TSCON, Consola.ArgumentosDeReasignacion (id), out salida);
        }

        // La espera no es infinita: un exe que no termina se mata y se
        // devuelve -1.
        public static int Correr (string exe, List<string> argumentos, out string salida) {
            // Set first, so every return path, including the exception path, leaves a non-null
            // string.
            salida = "";
            try {
                ProcessStartInfo si = new ProcessStartInfo ();
                si.FileName = exe;
                // ArgumentList passes each item as a separate argument and quotes it as needed, so
                // no command line is built by hand.
                foreach (string a in argumentos) { si.ArgumentList.Add (a); }
                // Redirecting the streams requires UseShellExecute to be false, and CreateNoWindow
                // keeps a console window from appearing for the child.
                si.UseShellExecute = false;
                si.CreateNoWindow = true;
                si.RedirectStandardOutput = true;
                si.RedirectStandardError = true;

                using (Process p = Process.Start (si)) {
                    // Both streams are read to the end beside the wait, so the child is never left
                    // blocked on a full pipe, and one that never closes them is still killed at 10 s.
                    Task<string> s = Task.Run (() => Codificaciones.DecodificarFlujo (p.StandardOutput.BaseStream));
                    Task<string> e = Task.Run (() => Codificaciones.DecodificarFlujo (p.StandardError.BaseStream));

                    // On timeout the whole process tree is killed and -1 is returned with a
                    // message naming the exe. The reading tasks are not awaited on this path.
                    if (!p.WaitForExit (SEGUNDOS * 1000)) {
                        try { p.Kill (true); } catch (Exception) { }
                        salida = exe + " no termino en " + SEGUNDOS + " s";
                        return -1;
                    }
                    // Stdout comes first and stderr is appended with no separator. Each Result
                    // blocks until its reader has finished.
                    salida = (s.Result ?? "") + (e.Result ?? "");
                    return p.ExitCode;
                }
            } catch (Exception ex) {
                // A start failure, such as the exe not being found, ends here with its message as
                // the output and -1 as the code, the same code a timeout gives.
                salida = ex.Message;
                return -1;
            }
        }
    }

    // Pide a Windows que lleve la sesion del agente a la consola con
    // tscon /dest:console, solo si la sesion marcada es la del proceso y el
    // agente corre elevado.
    public class Consola {
        public const string CONSOLA = "console";

        /// <summary>
        /// Outcome codes stored in ResultadoDeConsola.Decision. Decidir returns the first five.
        /// SIN_HERRAMIENTA and TSCON_FALLO are produced only inside Reasignar.
        /// </summary>
        public const string REASIGNAR = "reasignar";
        public const string YA_EN_CONSOLA = "ya_en_consola";
        public const string SIN_PERMISO = "sin_permiso";
        public const string SIN_SESION = "sin_sesion";
        public const string OTRA_SESION = "otra_sesion";
        public const string SIN_HERRAMIENTA = "sin_herramienta";
        public const string TSCON_FALLO = "tscon_fallo";

        /// <summary>
        /// Either field may be null. A null terminal is reported as SIN_HERRAMIENTA, and a null log
        /// makes Anotar do nothing.
        /// </summary>
        ITerminal _terminal;
        Auditoria _log;

        public Consola (ITerminal terminal, Auditoria log) { _terminal = terminal; _log = log; }

        /// <summary>
        /// Splits on CRLF or LF and keeps only the rows Fila accepts, so the header, blank lines
        /// and unparsable rows drop out. Null or empty input gives an empty list, never null.
        /// </summary>
        public static List<SesionDeWindows> Analizar (string salida) {
            List<SesionDeWindows> lista = new List<SesionDeWindows> ();
            if (string.IsNullOrEmpty (salida)) { return lista; }
            foreach (string linea in salida.Split (new string[] { "\r\n", "\n" }, StringSplitOptions.None)) {
                SesionDeWindows sesion = Fila (linea);
                if (sesion != null) { lista.Add (sesion); }
            }
            return lista;
        }

        public static SesionDeWindows Fila (string linea) {
            if (string.IsNullOrWhiteSpace (linea)) { return null; }

            // Tabs become spaces and leading blanks are removed, so a '>' marker, if present, is
            // the first character.
            string t = linea.Replace ("\t", " ").TrimStart ();
            bool propia = false;
            if (t.StartsWith (">", StringComparison.Ordinal)) {
                propia = true;
                t = t.Substring (1);
            }
            // Splitting on spaces and dropping empty entries turns column padding into single
            // separators. Column positions themselves are not used.
            string[] campos = t.Split (new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (campos.Length == 0) { return null; }

            // El nombre y el usuario pueden faltar: "Id" es la primera palabra
            // que sea un numero.
            int sitio = -1;
            // id is the parsed Id and sitio is its word index. For ">console  Admin  1  Active" sitio
            // is 2, so Nombre "console", Usuario "Admin", Id 1, Estado "Active".
            int id = 0;
            // TryParse sets id to 0 on every failed word, but the break keeps the value parsed
            // from the matching word.
            for (int i = 0; i < campos.Length; i++) {
                if (int.TryParse (campos[i], out id)) { sitio = i; break; }
            }
            // The header row has no number, so sitio stays -1. A row that starts with a number (index
            // 0) has no name. Both are dropped.
            if (sitio <= 0) { return null; }

            SesionDeWindows s = new SesionDeWindows ();
            s.Nombre = campos[0];
            // With sitio 1, only the name comes before the id, so Usuario is empty: 'services 0
            // Disc' gives Nombre 'services', Id 0, Estado 'Disc'. With sitio above 2, the words
            // between campos[1] and the id are dropped.
            s.Usuario = sitio >= 2 ? campos[1] : "";
            s.Id = id;
            // The state is the word after the id. A row that ends at the id gets an empty state.
            s.Estado = sitio + 1 < campos.Length ? campos[sitio + 1] : "";
            s.Propia = propia;
            return s;
        }

        // La de la fila con ">".
        public static SesionDeWindows Propia (List<SesionDeWindows> sesiones) {
            // Returns the first marked row, or null for a null list or when no row is marked.
            if (sesiones == null) { return null; }
            foreach (SesionDeWindows s in sesiones) {
                if (s.Propia) { return s; }
            }
            return null;
        }

        // Comparar en minusculas: "Console" y "CONSOLE" son la misma sesion.
        public static bool EsConsola (string nombre) {
            return string.Equals (nombre ?? "", CONSOLA, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Each item becomes its own argument in Correr, so id 5 gives the two arguments '5' and
        /// '/dest:console'.
        /// </summary>
        public static List<string> ArgumentosDeReasignacion (int id) {
            List<string> argumentos = new List<string> ();
            argumentos.Add (id.ToString ());
            argumentos.Add ("/dest:console");
            return argumentos;
        }

        /// <summary>
        /// The checks run in a fixed order and the first one that fails decides: no marked row,
        /// then a marked Id different from the process session, then missing elevation, then
        /// already on the console. A marked row with Id 2 and name 'rdp-tcp#0', process session 2,
        /// elevated, gives REASIGNAR. The same row with process session 1 gives OTRA_SESION, even
        /// when not elevated.
        /// </summary>
        public static string Decidir (SesionDeWindows propia, int idDelProceso, bool elevado) {
            if (propia == null) {
                return SIN_SESION;
            }
            if (propia.Id != idDelProceso) {
                return OTRA_SESION;
            }
            if (!elevado) {
                return SIN_PERMISO;
            }
            if (EsConsola (propia.Nombre)) {
                return YA_EN_CONSOLA;
            }
            return REASIGNAR;
        }

        /// <summary>
        /// Returns -1 when the session id of the current process cannot be read.
        /// </summary>
        public static int SesionDelProceso () {
            try {
                return Process.GetCurrentProcess ().SessionId;
            } catch (Exception) { return -1; }
        }

        /// <summary>
        /// Queries, decides, and only for REASIGNAR runs tscon and then queries again. The first
        /// query's exit code is ignored: only the rows parsed from its text matter.
        /// </summary>
        public ResultadoDeConsola Reasignar (bool elevado) {
            if (_terminal == null || !_terminal.Existe ()) {
                return new ResultadoDeConsola (SIN_HERRAMIENTA, "query.exe and tscon.exe are not on this machine: without them there is no way to know which session I am in, nor to reassign it");
            }

            string salida;
            _terminal.Consultar (out salida);
            List<SesionDeWindows> sesiones = Analizar (salida);
            SesionDeWindows propia = Propia (sesiones);
            int sesionDelProceso = SesionDelProceso ();
            string decision = Decidir (propia, sesionDelProceso, elevado);

            // Every decision except REASIGNAR returns inside this switch, so the code after it
            // runs only when a reassignment is wanted.
            switch (decision) {
                case SIN_SESION:
                    return new ResultadoDeConsola (decision, "'query session' marked no row with '>': there is no way to tell which session is mine, and somebody else's is not to be touched");
                case OTRA_SESION:
                    // propia is non-null in every case after SIN_SESION, because Decidir returns
                    // SIN_SESION only for a null row.
                    return new ResultadoDeConsola (decision, "the marked row says session " + propia.Id + " and this process runs in " + sesionDelProceso + ": they do not match, so nothing is touched") {
                        Antes = propia.Nombre
                    };
                case SIN_PERMISO:
                    return new ResultadoDeConsola (decision, "tscon needs an elevated console, and this agent is not") {
                        Id = propia.Id,
                        Antes = propia.Nombre
                    };
                case YA_EN_CONSOLA:
                    return new ResultadoDeConsola (decision, "session " + propia.Id + " is already on the console: there is nothing to do") {
                        Id = propia.Id,
                        Antes = propia.Nombre,
                        Despues = propia.Nombre,
                        EnLaConsola = true
                    };
            }

            // Only exit code 0 counts as success. A timeout or start failure returns -1 and also
            // takes the failure branch.
            int codigo = _terminal.Reasignar (propia.Id, out salida);
            if (codigo != 0) {
                ResultadoDeConsola fallo = new ResultadoDeConsola (TSCON_FALLO, "tscon answered " + codigo + ": " + (salida ?? "").Trim ());
                fallo.Id = propia.Id;
                fallo.Antes = propia.Nombre;
                fallo.Salida = (salida ?? "").Trim ();
                Anotar ("tscon fallo para la sesion " + propia.Id + ": " + fallo.Salida);
                return fallo;
            }

            // Donde queda despues.
            string salidaDespues;
            // A second query shows where the marked row ended up. If no row is marked now, Despues
            // is empty and EnLaConsola is false, even though tscon returned 0.
            _terminal.Consultar (out salidaDespues);
            SesionDeWindows despues = Propia (Analizar (salidaDespues));
            string despuesDe = despues != null ? despues.Nombre : "";
            ResultadoDeConsola reasignada = new ResultadoDeConsola (REASIGNAR, "session " + propia.Id + " went from '" + propia.Nombre + "' to '" + despuesDe + "'");
            reasignada.Id = propia.Id;
            reasignada.Antes = propia.Nombre;
            reasignada.Despues = despuesDe;
            // Salida keeps tscon's output, not the second query's, because that query wrote to
            // salidaDespues.
            reasignada.Salida = (salida ?? "").Trim ();
            reasignada.EnLaConsola = EsConsola (despuesDe);
            Anotar ("sesion " + propia.Id + " reasignada a la consola (antes '" + propia.Nombre + "', ahora '" + despuesDe + "')");
            return reasignada;
        }

        /// <summary>
        /// Logging never interrupts the caller: a missing log is skipped and an exception from Nota
        /// is swallowed.
        /// </summary>
        private void Anotar (string texto) {
            if (_log == null) { return; }
            try { _log.Nota (texto); } catch (Exception) { }
        }
    }

    // Lo que se sabe de este ordenador.
    public static class Maquina {
        /// <summary>
        /// Indices passed to GetSystemMetrics by Monitores and PorEscritorioRemoto.
        /// </summary>
        const int SM_CMONITORS = 80;
        const int SM_REMOTESESSION = 0x1000;
        /// <summary>
        /// Cached for the life of the process. Once set, including to 'desconocida', later calls
        /// return it without running PowerShell again.
        /// </summary>
        static string _versionPs;

        [System.Runtime.InteropServices.DllImport ("user32.dll")]
        static extern int GetSystemMetrics (int indice);

        /// <summary>
        /// Checks whether the current Windows identity is in the Administrators role. Any exception
        /// counts as not elevated.
        /// </summary>
        public static bool Elevado () {
            try {
                WindowsIdentity id = WindowsIdentity.GetCurrent ();
                WindowsPrincipal principal = new WindowsPrincipal (id);
                return principal.IsInRole (WindowsBuiltInRole.Administrator);
            } catch (Exception) { return false; }
        }

        /// <summary>
        /// Returns 0 if the call throws, for example when user32.dll cannot be loaded.
        /// </summary>
        public static int Monitores () {
            try {
                return GetSystemMetrics (SM_CMONITORS);
            } catch (Exception) { return 0; }
        }

        // Si el proceso corre en una sesion de escritorio remoto.
        public static bool PorEscritorioRemoto () {
            try {
                return GetSystemMetrics (SM_REMOTESESSION) != 0;
            } catch (Exception) { return false; }
        }

        /// <summary>
        /// Session 2 over remote desktop gives 'RDP 2', and session 1 locally gives 'consola 1'. An
        /// unreadable id gives 'desconocida' without the RDP check.
        /// </summary>
        public static string Sesion () {
            int id;
            try {
                id = Process.GetCurrentProcess ().SessionId;
            } catch (Exception) { return "desconocida"; }
            if (PorEscritorioRemoto ()) { return "RDP " + id; }
            return "consola " + id;
        }

        // Un tropezon de lectura no puede tumbar el diagnostico.
        public static int Scripts () {
            try {
                string carpeta = Path.Combine (Arranque.CarpetaDelExe (), "scripts");
                if (!Directory.Exists (carpeta)) { return 0; }
                // Counts .ps1 files directly inside the scripts folder next to the exe. Subfolders
                // are not searched.
                return Directory.GetFiles (carpeta, "*.ps1", SearchOption.TopDirectoryOnly).Length;
            } catch (Exception) { return 0; }
        }

        /// <summary>
        /// A run that throws, or prints only whitespace, stores 'desconocida', so a failed read is
        /// cached as well.
        /// </summary>
        public static async Task<string> VersionDePowershellAsync (Powershell ps, CancellationToken ct) {
            if (!string.IsNullOrEmpty (_versionPs)) { return _versionPs; }
            try {
                Ejecucion r = await ps.EjecutarAsync ("$PSVersionTable.PSVersion.ToString()", null, 20, ct);
                _versionPs = r.Stdout.Trim ();
            } catch (Exception) { _versionPs = "desconocida"; }
            if (string.IsNullOrEmpty (_versionPs)) { _versionPs = "desconocida"; }
            return _versionPs;
        }

        // Sin el id de Windows (MachineGuid) se queda solo el nombre.
        public static string IdDeEstaMaquina () {
            return CalcularId (LeerMachineGuid (), System.Environment.MachineName);
        }

        // De donde sale el id: guid de Windows o solo el nombre.
        public static string OrigenDelId () {
            // Reads the registry again on each call, and gives 'solo-nombre' in exactly the cases
            // where IdDeEstaMaquina hashes an empty guid.
            if (string.IsNullOrEmpty (LeerMachineGuid ())) { return "solo-nombre"; }
            return "registro";
        }

        // Solo por el nombre dos equipos o un clon colisionan en el mismo
        // identificador: por eso va tambien el guid.
        public static string CalcularId (string machineGuid, string nombre) {
            if (machineGuid == null) { machineGuid = ""; }
            if (nombre == null) { nombre = ""; }
            string fuente = machineGuid.Trim ().ToUpperInvariant () + "|" + nombre.Trim ().ToUpperInvariant ();
            using (var sha = System.Security.Cryptography.SHA256.Create ()) {
                byte[] hash = sha.ComputeHash (System.Text.Encoding.UTF8.GetBytes (fuente));
                var sb = new System.Text.StringBuilder ();
                for (int i = 0; i < 8; i++) { sb.Append (hash[i].ToString ("X2")); }
                return sb.ToString ();
            }
        }

        // 1234ABCD5678EF90 -> 1234-ABCD-5678-EF90.
        public static string ConGuiones (string id) {
            string solo = NormalizarId (id);
            // A value that is not 16 characters after normalizing is returned normalized but
            // without dashes.
            if (solo.Length != 16) { return solo; }
            return solo.Substring (0, 4) + "-" + solo.Substring (4, 4) + "-" +
                solo.Substring (8, 4) + "-" + solo.Substring (12, 4);
        }

        // Quita los guiones y los espacios y pasa a mayusculas.
        public static string NormalizarId (string id) {
            if (id == null) { return ""; }
            // The spaces are already gone, so Trim only removes other whitespace, such as tabs, at
            // the ends.
            return id.Replace ("-", "").Replace (" ", "").Trim ().ToUpperInvariant ();
        }

        /// <summary>
        /// Compares the normalized forms ordinally, so '1234-abcd-5678-ef90' matches
        /// '1234ABCD5678EF90'.
        /// </summary>
        public static bool IdsCasan (string claim, string esta) {
            return string.Equals (NormalizarId (claim), NormalizarId (esta), StringComparison.Ordinal);
        }

        static string LeerMachineGuid () {
            try {
                // The 64-bit registry view is read even from a 32-bit process. A missing key or
                // value, or any exception, gives an empty string, which makes CalcularId depend on
                // the name alone.
                Microsoft.Win32.RegistryKey baseKey = Microsoft.Win32.RegistryKey.OpenBaseKey (
                    Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64);
                Microsoft.Win32.RegistryKey k = baseKey.OpenSubKey (@"SOFTWARE\Microsoft\Cryptography", false);
                if (k == null) { return ""; }
                object v = k.GetValue ("MachineGuid");
                if (v == null) { return ""; }
                return v.ToString ();
            } catch (Exception) { return ""; }
        }
    }

    // Comprueba la licencia al arrancar. Sin fichero se arranca en
    // evaluacion; un fichero que no vale no deja arrancar.
    public class Licencia {
        /// <summary>
        /// Name Buscar looks for, first next to the exe and then under LocalApplicationData\Golem.
        /// </summary>
        public const string FICHERO = "golem.lic";
        /// <summary>
        /// Limit MaxConexiones returns for every mode other than Licenciado.
        /// </summary>
        public const int CONEXIONES_EN_EVALUACION = 1;
        public const string DONDE_SE_COMPRA = "https://irwinmelralio.dev";

        // Cabeceras que el cliente le manda al servidor.
        public const string CABECERA_ID = "X-Golem-License-Id";
        public const string CABECERA_HASH = "X-Golem-License-Hash";
        public const string CABECERA_MODO = "X-Golem-License-Mode";
        public const string CABECERA_TITULAR = "X-Golem-License-Holder";

        public const string PREFIJO_UTF8 = "UTF-8''";

        // El titular va en una cabecera y las cabeceras son ASCII: se manda
        // escapado en UTF-8 detras del prefijo.
        public static string CodificarTitular (string titular) {
            // 'José' becomes "UTF-8''Jos%C3%A9". Null or empty input gives an empty string, with
            // no prefix.
            if (string.IsNullOrEmpty (titular)) { return ""; }
            return PREFIJO_UTF8 + Uri.EscapeDataString (titular);
        }

        // Y a la inversa. Un valor sin el prefijo se devuelve tal cual.
        public static string DecodificarTitular (string valor) {
            if (string.IsNullOrWhiteSpace (valor)) { return ""; }
            string v = valor.Trim ();
            // The prefix match ignores case. If unescaping throws, the result is an empty string.
            if (!v.StartsWith (PREFIJO_UTF8, StringComparison.OrdinalIgnoreCase)) { return v; }
            try {
                return Uri.UnescapeDataString (v.Substring (PREFIJO_UTF8.Length));
            } catch (Exception) { return ""; }
        }

        /// <summary>
        /// ComprobarEn sets the mode, Arranca and the messages. Motivo and Salida are filled only
        /// by NoArranca, and Detalle holds the validator's exception message.
        /// </summary>
        public ModoDeLicencia Modo { get; private set; }
        public bool Arranca { get; private set; }
        public string Motivo { get; private set; }
        public string Salida { get; private set; }
        public string Detalle { get; private set; }

        /// <summary>
        /// Set only for expired maintenance on this build or for an ended trial. Start is still
        /// allowed in both cases.
        /// </summary>
        public string Aviso { get; private set; }

        // Lo que se muestra de la licencia.
        public string Titular { get; private set; }
        public string Correo { get; private set; }
        public string Clase { get; private set; }
        public string IdDeLicencia { get; private set; }
        public int Puestos { get; private set; }
        public string Mantenimiento { get; private set; }
        public string HashCorto { get; private set; }
        public string MaquinaDeLaLicencia { get; private set; }
        public string MaquinaDeAqui { get; private set; }
        public string FechaDeBuild { get; private set; }

        // Para el mensaje y la pantalla: sin la ruta el cliente se pone a
        // buscar el fichero a ciegas en cada rincón del disco.
        public string Ruta { get; private set; }

        // Hasta cuando dura la prueba, si se sabe.
        public string FinDeLaPrueba { get; private set; }

        /// <summary>
        /// These defaults are what ComprobarEn returns unchanged when no file is found: evaluation,
        /// start allowed, placeholder holder and license id.
        /// </summary>
        public Licencia () {
            Modo = ModoDeLicencia.Evaluacion;
            Arranca = true;
            Motivo = "";
            Salida = "";
            Detalle = "";
            Aviso = "";
            Titular = "(sin licencia)";
            Correo = "";
            Clase = "Evaluacion";
            IdDeLicencia = "(ninguna)";
            Puestos = 0;
            Mantenimiento = "";
            HashCorto = "";
            MaquinaDeLaLicencia = "";
            MaquinaDeAqui = "";
            FechaDeBuild = "";
            Ruta = "";
            FinDeLaPrueba = "";
        }

        // Todo lo que no es licenciado cuenta como evaluacion.
        public bool EsEvaluacion () {
            return Modo != ModoDeLicencia.Licenciado;
        }

        /// <summary>
        /// True only for Evaluacion, so MantenimientoCaducado counts as evaluation for EsEvaluacion
        /// but not for SoloMirar.
        /// </summary>
        public bool SoloMirar () {
            return Modo == ModoDeLicencia.Evaluacion;
        }

        // Las conexiones a la vez que se permiten.
        public int MaxConexiones () {
            // Evaluacion and MantenimientoCaducado both give 1. Licenciado gives int.MaxValue,
            // which in practice means no cap.
            if (EsEvaluacion ()) { return CONEXIONES_EN_EVALUACION; }
            return int.MaxValue;
        }

        public string NombreDelModo () {
            switch (Modo) {
                case ModoDeLicencia.Licenciado: return "licenciado";
                case ModoDeLicencia.MantenimientoCaducado: return "mantenimiento-caducado";
                // Any mode other than the two named above maps to 'evaluacion'.
                default: return "evaluacion";
            }
        }

        public string EtiquetaDelModo (Textos textos) {
            string clave = Modo == ModoDeLicencia.Licenciado ? "licencia.modo.licenciado"
                : Modo == ModoDeLicencia.MantenimientoCaducado ? "licencia.modo.mantenimiento_caducado"
                : "licencia.modo.evaluacion";
            // A null Textos falls back to the active one.
            return textos != null ? textos.T (clave) : Textos.Activa ().T (clave);
        }

        // Si golem.lic no esta, Golem arranca igual como evaluacion.
        public static Licencia Comprobar (string carpetaDelExe, string estaMaquina, string fechaDeBuild) {
            return Comprobar (carpetaDelExe, estaMaquina, fechaDeBuild, Textos.Activa ());
        }

        public static Licencia Comprobar (string carpetaDelExe, string estaMaquina, string fechaDeBuild, Textos textos) {
            // Buscar returns an empty string when nothing is found, and ComprobarEn treats that as
            // evaluation.
            return ComprobarEn (Buscar (carpetaDelExe), estaMaquina, fechaDeBuild, textos);
        }

        public static Licencia ComprobarEn (string rutaDelLic, string estaMaquina, string fechaDeBuild) {
            return ComprobarEn (rutaDelLic, estaMaquina, fechaDeBuild, Textos.Activa ());
        }

        /// <summary>
        /// Records the normalized local id and the build date, then: no file gives the evaluation
        /// default, and an unreadable file refuses start. A valid license bound to another machine
        /// refuses start. Otherwise the identity is copied, and a build later than the maintenance
        /// date gives MantenimientoCaducado with a warning. MaintenanceExpired falls back to
        /// evaluation, using identity from the unverified payload. Every other failure refuses
        /// start.
        /// </summary>
        public static Licencia ComprobarEn (string rutaDelLic, string estaMaquina, string fechaDeBuild, Textos textos) {
            Licencia lic = new Licencia ();
            lic.MaquinaDeAqui = Maquina.NormalizarId (estaMaquina);
            lic.FechaDeBuild = fechaDeBuild ?? "";
            string bundle;

            // Sin fichero: evaluacion.
            string rutaDelLicResuelta = rutaDelLic ?? "";
            // Ruta stays empty when no file is found, so only a file that exists is shown.
            if (string.IsNullOrEmpty (rutaDelLicResuelta) || !File.Exists (rutaDelLicResuelta)) {
                return lic;
            }
            lic.Ruta = rutaDelLicResuelta;
            try {
                // Trimming removes surrounding whitespace and line breaks, so a trailing newline
                // left by an editor does not reach the validator.
                bundle = File.ReadAllText (rutaDelLicResuelta).Trim ();
            } catch (Exception e) {
                return NoArranca (lic, textos.T ("licencia.no_se_puede_leer", rutaDelLicResuelta, e.Message), textos.T ("licencia.no_se_puede_leer_salida"));
            }

            try {
                // Validation failures come back as LicenseException, with a Reason that the catch
                // below maps to messages.
                LicenseInfo info = LicenseValidator.Validate (bundle, "Golem");
                // Only a machine-bound license is checked against this machine. The comparison
                // goes through NormalizarId, so dashes and case do not matter.
                if (info.IsMachineBound && !Maquina.IdsCasan (info.Machine, estaMaquina)) {
                    return NoArranca (lic, textos.T ("licencia.otra_maquina", Maquina.ConGuiones (info.Machine), Maquina.ConGuiones (estaMaquina)), textos.T ("licencia.otra_maquina_salida", DONDE_SE_COMPRA));
                }
                lic.Titular = info.Holder;
                lic.Correo = info.Email;
                lic.Clase = info.Kind;
                lic.IdDeLicencia = info.LicenseId;
                lic.Puestos = info.Seats;
                // Written as yyyy-MM-dd so that BuildPosteriorA can compare it as text with the
                // build date.
                lic.Mantenimiento = info.MaintenanceExpiry.ToString ("yyyy-MM-dd");
                lic.HashCorto = HashDe (bundle);
                lic.MaquinaDeLaLicencia = Maquina.NormalizarId (info.Machine);
                // Start is still allowed here. Only the mode and the warning change.
                if (BuildPosteriorA (lic.FechaDeBuild, lic.Mantenimiento)) {
                    lic.Modo = ModoDeLicencia.MantenimientoCaducado;
                    lic.Aviso = textos.T ("licencia.mantenimiento_vencido", lic.Mantenimiento, lic.FechaDeBuild, DONDE_SE_COMPRA, FICHERO);
                    return lic;
                }
                lic.Modo = ModoDeLicencia.Licenciado;
                return lic;
            } catch (LicenseException e) {
                lic.Detalle = e.Message;
                // The identity comes from the payload read without verification, and FinDeLaPrueba
                // from its exp claim. With no end date, the message without a date is used.
                if (e.Reason == LicenseFailure.MaintenanceExpired) {
                    lic.Modo = ModoDeLicencia.Evaluacion;
                    lic.HashCorto = HashDe (bundle);
                    PonerIdentidad (lic, bundle);
                    lic.FinDeLaPrueba = lic.Mantenimiento;
                    if (string.IsNullOrEmpty (lic.FinDeLaPrueba)) { lic.Aviso = textos.T ("licencia.prueba_terminada", CONEXIONES_EN_EVALUACION, DONDE_SE_COMPRA); } else { lic.Aviso = textos.T ("licencia.prueba_terminada_el", lic.FinDeLaPrueba, CONEXIONES_EN_EVALUACION, DONDE_SE_COMPRA); }
                    return lic;
                }
                if (e.Reason == LicenseFailure.Incompatible)
                    return NoArranca (lic, textos.T ("licencia.sin_clave"), textos.T ("licencia.sin_clave_salida", DONDE_SE_COMPRA));
                if (e.Reason == LicenseFailure.WrongProduct)
                    return NoArranca (lic, textos.T ("licencia.otro_producto"), textos.T ("licencia.otro_producto_salida", DONDE_SE_COMPRA));
                if (e.Reason == LicenseFailure.Empty)
                    return NoArranca (lic, textos.T ("licencia.vacia"), textos.T ("licencia.vacia_salida"));
                if (e.Reason == LicenseFailure.BadSignature)
                    return NoArranca (lic, textos.T ("licencia.firma"), textos.T ("licencia.firma_salida", DONDE_SE_COMPRA));
                // Any reason not listed above gets the 'sin_forma' messages.
                return NoArranca (lic, textos.T ("licencia.sin_forma"), textos.T ("licencia.sin_forma_salida"));
            } catch (Exception e) {
                lic.Detalle = e.Message;
                return NoArranca (lic, textos.T ("licencia.no_se_pudo_comprobar"), textos.T ("licencia.no_se_pudo_comprobar_salida", FICHERO, DONDE_SE_COMPRA));
            }
        }

        // Junto al ejecutable o en la carpeta de datos del usuario.
        public static string Buscar (string carpetaDelExe) {
            // The exe folder wins over the per-user data folder. An exception returns an empty
            // string even if a later location would have matched.
            try {
                if (!string.IsNullOrEmpty (carpetaDelExe)) {
                    string aqui = Path.Combine (carpetaDelExe, FICHERO);
                    if (File.Exists (aqui)) { return aqui; }
                }
                string datos = System.Environment.GetFolderPath (System.Environment.SpecialFolder.LocalApplicationData);
                if (!string.IsNullOrEmpty (datos)) {
                    string enDatos = Path.Combine (datos, "Golem", FICHERO);
                    if (File.Exists (enDatos)) { return enDatos; }
                }
            } catch (Exception) { return ""; }
            return "";
        }

        // El candado de la fecha: AAAA-MM-DD se ordena como texto, asi que
        // basta comparar.
        public static bool BuildPosteriorA (string fechaDeBuild, string mantenimiento) {
            // Both strings must be exactly 10 characters, or the check does not apply. Equal
            // strings do not count as later.
            if (string.IsNullOrEmpty (fechaDeBuild) || fechaDeBuild.Length != 10) { return false; }
            if (string.IsNullOrEmpty (mantenimiento) || mantenimiento.Length != 10) { return false; }
            return string.CompareOrdinal (fechaDeBuild, mantenimiento) > 0;
        }

        /// <summary>
        /// The first 4 bytes of the SHA-256 of the UTF-8 text, as 8 lowercase hex digits. If
        /// hashing throws, a fixed string of the same length is returned.
        /// </summary>
        public static string HashDe (string texto) {
            try {
                using (System.Security.Cryptography.SHA256 sha = System.Security.Cryptography.SHA256.Create ()) {
                    byte[] hash = sha.ComputeHash (System.Text.Encoding.UTF8.GetBytes (texto ?? ""));
                    System.Text.StringBuilder sb = new System.Text.StringBuilder ();
                    for (int i = 0; i < 4; i++) { sb.Append (hash[i].ToString ("x2")); }
                    return sb.ToString ();
                }
            } catch (Exception) { return "00000000"; }
        }

        // Hasta cuando dura la prueba, del "exp" del JWT. Se lee del texto,
        // sin verificarlo: es solo para decirlo.
        public static string FinDeLaPruebaDe (string jwt) {
            try {
                System.Text.Json.Nodes.JsonNode carga = CargaDe (jwt);
                if (carga == null || carga["exp"] == null) { return ""; }
                long exp = carga["exp"].GetValue<long> ();
                // exp is read as Unix seconds. DateTimeOffset gives a UTC date, so near midnight
                // it can differ from the local date. A missing or non-integer exp gives an empty
                // string.
                return DateTimeOffset.FromUnixTimeSeconds (exp).ToString ("yyyy-MM-dd");
            } catch (Exception) { return ""; }
        }

        public static System.Text.Json.Nodes.JsonNode CargaDe (string jwt) {
            try {
                // Only the middle part of three dot-separated parts is decoded. The header and
                // signature are not checked here. A wrong part count, bad base64 or bad JSON gives
                // null.
                string[] partes = (jwt ?? "").Trim ().Split ('.');
                if (partes.Length != 3) { return null; }
                return System.Text.Json.Nodes.JsonNode.Parse (System.Text.Encoding.UTF8.GetString (DeBase64Url (partes[1])));
            } catch (Exception) { return null; }
        }

        /// <summary>
        /// Each field keeps its current value when its claim is missing, blank or not a string.
        /// Mantenimiento is replaced by the exp date, which may be empty. A seats claim that is not
        /// an int leaves Puestos unchanged.
        /// </summary>
        static void PonerIdentidad (Licencia lic, string jwt) {
            System.Text.Json.Nodes.JsonNode carga = CargaDe (jwt);
            if (carga == null) { return; }
            lic.Titular = Texto (carga, "holder", lic.Titular);
            lic.Correo = Texto (carga, "email", lic.Correo);
            lic.Clase = Texto (carga, "kind", lic.Clase);
            lic.IdDeLicencia = Texto (carga, "jti", lic.IdDeLicencia);
            lic.Mantenimiento = FinDeLaPruebaDe (jwt);
            try {
                if (carga["seats"] != null) { lic.Puestos = carga["seats"].GetValue<int>(); }
            } catch (Exception) { }
        }

        /// <summary>
        /// GetValue&lt;string&gt; throws for a non-string claim such as a number, which also gives
        /// the fallback.
        /// </summary>
        static string Texto (System.Text.Json.Nodes.JsonNode nodo, string clave, string siNoHay) {
            try {
                if (nodo[clave] == null) { return siNoHay; }
                string v = nodo[clave].GetValue<string> ();
                return string.IsNullOrWhiteSpace (v) ? siNoHay : v;
            } catch (Exception) { return siNoHay; }
        }

        static byte[] DeBase64Url (string texto) {
            // Converts the URL-safe alphabet back and restores the padding: a length of 2 mod 4
            // needs '==' and 3 mod 4 needs '=', so 'eyJ' becomes 'eyJ='. A length of 1 mod 4 is
            // left for FromBase64String to reject.
            string t = (texto ?? "").Replace ('-', '+').Replace ('_', '/');
            switch (t.Length % 4) {
                case 2: t += "=="; break;
                case 3: t += "="; break;
            }
            return Convert.FromBase64String (t);
        }

        /// <summary>
        /// Keeps every field already set, such as Ruta and Detalle, and only turns off start and
        /// sets the two messages.
        /// </summary>
        static Licencia NoArranca (Licencia lic, string motivo, string salida) {
            lic.Arranca = false;
            lic.Motivo = motivo;
            lic.Salida = salida;
            return lic;
        }
    }

    public class LecturaDeCerradura {
        public bool Existe { get; set; }
        public Cerradura Cerradura { get; set; }
        public string Codigo { get; set; }
        public string Motivo { get; set; }
        /// <summary>
        /// All three conditions must hold: Existe, no Codigo, and a Cerradura present. Any non-null
        /// Codigo, even an empty one, makes the reading invalid.
        /// </summary>
        public bool Vale () { return Existe && Codigo == null && Cerradura != null; }
        public LecturaDeCerradura () { }
    }
}
