using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;
// REGISTRO DE OBJETOS COM
//
// Lee las clases COM registradas. Solo mira las dos colmenas que importan:
// HKLM y HKCU, que gana si hay una clase igual.
//
// POR QUÉ NO USO HKEY_CLASSES_ROOT. Es una vista fusionada: enumerarla no
// dice de qué colmena viene cada clase.
//
// 32/64 POR VISTA. El bit no viaja en la ruta de la clase, así que cada
// colmena se abre dos veces, una por vista.
//
// LO QUE IMPORTA ES EL BINARIO. En una clase de código (CodeBase) la ruta
// vive en InprocServer32\CodeBase y el valor por defecto solo apunta a
// mscoree.dll: se anota dónde estaba el dato y se resuelve por el CodeBase
// cuando lo hay.
namespace Golem
{
    // =====================================================================
    // Enumeración del registro: el marco del COM.
    // =====================================================================
    public static class RegistroCom
    {
        // la lista de vistas a recorrer, en orden de bits
        public static List<int> Vistas()
        {
            List<int> vistas = new List<int>();
            vistas.Add(32);
            vistas.Add(64);
            return vistas;
        }
        // La ruta tal como viene del registro se aterriza en una sola forma
        // antes de guardarla o de compararla.
        public static string RutaNormalizada(string valor)
        {
            if (string.IsNullOrWhiteSpace(valor))
            {
                return "";
            }
            // Surrounding quotes are removed after trimming, so a value written as "\"C:\x.dll\""
            // compares like the bare path.
            string texto = valor.Trim().Trim('"');
            // CodeBase es una URL "file://c:/ruta/x.dll", no una ruta: la
            // forma cruda nunca casaría con una ruta de disco.
            if (texto.StartsWith("file:", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    // A URL that fails to parse is kept as text and compared as such.
                    texto = new Uri(texto).LocalPath;
                }
                catch (Exception)
                {
                }
            }
            try
            {
                // Only rooted paths are canonicalized. Relative ones are compared as written.
                if (Path.IsPathRooted(texto))
                {
                    texto = Path.GetFullPath(texto);
                }
            }
            catch (Exception)
            {
                // una ruta que no se puede normalizar se compara tal cual
            }
            // Lowercasing makes equality and the cache case-insensitive.
            return texto.ToLowerInvariant();
        }
        // LocalServer32 lleva la ruta y a veces argumentos detrás. Se quitan
        // los argumentos antes de decidir el fichero.
        public static string FicheroDeLaLinea(string valor)
        {
            if (string.IsNullOrWhiteSpace(valor))
            {
                return "";
            }
            string texto = valor.Trim();
            // A quoted line ends at the next quote. Anything after it is treated as arguments.
            if (texto.StartsWith("\""))
            {
                int cierre = texto.IndexOf("\"", 1);
                // With no closing quote, everything after the opening quote is kept.
                if (cierre <= 0)
                {
                    return texto.Substring(1);
                }
                return texto.Substring(1, cierre - 1);
            }
            int corte = texto.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
            while (corte >= 0)
            {
                // A ".exe" counts only when the line ends there or whitespace follows, so a folder
                // such as "c:\a.exe.d\srv.exe /x" is not cut at the first match. Here the result
                // is "c:\a.exe.d\srv.exe".
                if (corte + 4 == texto.Length || char.IsWhiteSpace(texto, corte + 4))
                {
                    return texto.Substring(0, corte + 4);
                }
                // The search resumes past the rejected match, so every later ".exe" is still
                // tried.
                corte = texto.IndexOf(".exe", corte + 4, StringComparison.OrdinalIgnoreCase);
            }
            // A line with no quotes and no ".exe" boundary is returned whole, arguments included.
            return texto;
        }
        public static List<RaizCom> RaicesReales()
        {
            List<RaizCom> raices = new List<RaizCom>();
            foreach (int vista in Vistas())
            {
                // las dos colmenas: la de máquina y la de usuario
                raices.Add(new RaizCom(RegistryHive.LocalMachine, vista, "SOFTWARE\\Classes\\CLSID", "machine"));
                raices.Add(new RaizCom(RegistryHive.CurrentUser, vista, "Software\\Classes\\CLSID", "user"));
            }
            return raices;
        }
        public static EnumeracionCom Enumera()
        {
            return Enumera(RaicesReales());
        }
        public static EnumeracionCom Enumera(IEnumerable<RaizCom> raices)
        {
            EnumeracionCom resultado = new EnumeracionCom();
            // A null list of roots gives an empty result, not an error.
            if (raices == null)
            {
                return resultado;
            }
            foreach (RaizCom raiz in raices)
            {
                // Each root that could not be read is listed by name. Entries from the roots that
                // were read are kept.
                if (!Recorrer(raiz, resultado.Entradas))
                {
                    resultado.Ilegibles.Add(raiz.Nombre());
                }
            }
            return resultado;
        }
        // Qué entradas apuntan a un fichero. Dos comparaciones, en este
        // orden: contra el servidor del valor por defecto (el fichero de la
        // línea si es local) y contra el CodeBase. "Donde" dice de cuál de
        // las dos viene cada una.
        public static List<EntradaCom> EntradasDe(string ruta)
        {
            string clave = ClaveDeBusqueda(ruta);
            if (clave == null)
            {
                return new List<EntradaCom>();
            }
            // The key is only used as a guard here. The overload below recomputes it.
            return EntradasDe(ruta, Enumera().Entradas);
        }
        public static List<EntradaCom> EntradasDe(string ruta, IEnumerable<EntradaCom> todas)
        {
            List<EntradaCom> hallazgos = new List<EntradaCom>();
            string clave = ClaveDeBusqueda(ruta);
            if (clave == null || todas == null)
            {
                return hallazgos;
            }
            List<EntradaCom> visibles = ComoLasVeHkcr(todas);
            foreach (EntradaCom entrada in visibles)
            {
                // Local server lines may carry arguments, so only the file part is compared.
                // Inproc values are compared whole.
                string servidor = entrada.TipoServidor == "local"
                    ? FicheroDeLaLinea(entrada.ServidorExpandido)
                    : entrada.ServidorExpandido;
                // The default-value server is checked first. An entry that matches both the
                // default and the CodeBase is reported as "default".
                if (RutaNormalizada(servidor) == clave)
                {
                    // This overwrites the Donde that LeeServidor set, so after a search it names
                    // the field that matched.
                    entrada.Donde = "default";
                    hallazgos.Add(entrada);
                }
                else if (RutaNormalizada(entrada.CodeBase) == clave)
                {
                    entrada.Donde = "CodeBase";
                    hallazgos.Add(entrada);
                }
            }
            return hallazgos;
        }
        // La comparación se abandona, sin consultar el registro, cuando la
        // ruta no es una ruta absoluta.
        private static string ClaveDeBusqueda(string ruta)
        {
            string clave = RutaNormalizada(ruta);
            // A relative or empty path gives no key, and no search runs.
            if (clave.Length == 0 || !Path.IsPathRooted(clave))
            {
                return null;
            }
            return clave;
        }
        // El HKCR como lo ve el sistema: una entrada de HKCU siempre es
        // visible, y una de HKLM solo si no la sombrea ninguna de HKCU con la
        // misma clave (vista, clsid, tipo de servidor).
        private static List<EntradaCom> ComoLasVeHkcr(IEnumerable<EntradaCom> todas)
        {
            // Keys compare case-insensitively, so CLSIDs written in different case still shadow
            // each other.
            HashSet<string> sombreadas = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (EntradaCom entrada in todas)
            {
                if (entrada.Ambito == "user")
                {
                    sombreadas.Add(ClaveDeServidor(entrada));
                }
            }
            List<EntradaCom> visibles = new List<EntradaCom>();
            foreach (EntradaCom entrada in todas)
            {
                // A machine entry is dropped when any user entry has the same view, CLSID and
                // server type. User entries always pass, so a 32-bit user entry never hides a
                // 64-bit machine entry.
                if (entrada.Ambito == "user" || !sombreadas.Contains(ClaveDeServidor(entrada)))
                {
                    visibles.Add(entrada);
                }
            }
            return visibles;
        }
        private static string ClaveDeServidor(EntradaCom e)
        {
            // The server type is part of the key, so a user InprocServer32 leaves the machine
            // LocalServer32 of the same class visible.
            return e.Vista + "|" + e.Clsid + "|" + e.TipoServidor;
        }
        private static bool Recorrer(RaizCom raiz, List<EntradaCom> destino)
        {
            try
            {
                RegistryView vista = raiz.Vista == 32 ? RegistryView.Registry32 : RegistryView.Registry64;
                using (RegistryKey colmena = RegistryKey.OpenBaseKey(raiz.Colmena, vista))
                using (RegistryKey clsid = colmena.OpenSubKey(raiz.Camino))
                {
                    if (clsid == null)
                    {
                        // A missing CLSID key counts as unreadable, the same as an access failure.
                        return false;
                    }
                    foreach (string id in clsid.GetSubKeyNames())
                    {
                        MiraUnaClase(clsid, id, raiz, destino);
                    }
                    return true;
                }
            }
            catch (Exception)
            {
                // sin permiso o registro dañado: esa vista cuenta como no
                // leída, sin tumbar la enumeración entera
                return false;
            }
        }
        private static void MiraUnaClase(RegistryKey clsid, string id, RaizCom raiz, List<EntradaCom> destino)
        {
            try
            {
                using (RegistryKey clase = clsid.OpenSubKey(id))
                {
                    if (clase == null)
                    {
                        return;
                    }
                    EntradaCom inproc = LeeServidor(clase, "InprocServer32", "inproc");
                    EntradaCom local = LeeServidor(clase, "LocalServer32", "local");
                    // Classes with neither server key are skipped. A class with both yields two
                    // entries that share its CLSID and names.
                    if (inproc == null && local == null)
                    {
                        return;
                    }
                    // The class values are read once and copied into each server entry.
                    string descripcion = Texto(clase.GetValue(""));
                    string progId = ValorDe(clase, "ProgID");
                    string sinVersion = ValorDe(clase, "VersionIndependentProgID");
                    string typeLib = ValorDe(clase, "TypeLib");
                    foreach (EntradaCom entrada in new EntradaCom[] { inproc, local })
                    {
                        if (entrada == null)
                        {
                            continue;
                        }
                        entrada.Clsid = id;
                        entrada.Vista = raiz.Vista;
                        entrada.Ambito = raiz.Ambito;
                        entrada.Descripcion = descripcion;
                        entrada.ProgId = progId;
                        entrada.ProgIdSinVersion = sinVersion;
                        // An empty TypeLib is stored as null, while the other text fields stay as
                        // empty strings.
                        entrada.TypeLib = typeLib.Length == 0 ? null : typeLib;
                        destino.Add(entrada);
                    }
                }
            }
            catch (Exception)
            {
            }
        }
        // Cuando hay CodeBase, la entrada anota que el dato viene de ahí.
        private static EntradaCom LeeServidor(RegistryKey clase, string nombre, string tipo)
        {
            using (RegistryKey host = clase.OpenSubKey(nombre))
            {
                if (host == null)
                {
                    return null;
                }
                EntradaCom entrada = new EntradaCom();
                entrada.TipoServidor = tipo;
                // el valor por defecto sin expandir y expandido
                entrada.Servidor = Texto(host.GetValue("", null, RegistryValueOptions.DoNotExpandEnvironmentNames));
                entrada.ServidorExpandido = Texto(host.GetValue(""));
                entrada.CodeBase = Texto(host.GetValue("CodeBase"));
                entrada.Ensamblado = Texto(host.GetValue("Assembly"));
                entrada.ThreadingModel = Texto(host.GetValue("ThreadingModel"));
                // The initial value follows the resolution rule: CodeBase when present, else the
                // default value.
                entrada.Donde = entrada.CodeBase.Length > 0 ? "CodeBase" : "default";
                return entrada;
            }
        }
        private static string Texto(object valor)
        {
            return valor as string ?? "";
        }
        private static string ValorDe(RegistryKey padre, string camino)
        {
            try
            {
                using (RegistryKey hijo = padre.OpenSubKey(camino))
                {
                    if (hijo == null)
                    {
                        return "";
                    }
                    return hijo.GetValue("") as string ?? "";
                }
            }
            catch (Exception)
            {
                return "";
            }
        }
        // =====================================================================
        // CONFIRMAR.
        // =====================================================================
        // Tras quitar no debe quedar ninguna entrada; tras registrar debe
        // haber alguna.
        public static bool Confirma(List<EntradaCom> despues, bool quitar)
        {
            int cuantas = despues == null ? 0 : despues.Count;
            if (quitar)
            {
                // A null list counts as zero entries, so it confirms a removal and fails a
                // registration.
                return cuantas == 0;
            }
            return cuantas > 0;
        }
        // Los ProgId de las entradas, sin repetidos y ordenados.
        public static List<string> ProgIdsDe(List<EntradaCom> entradas)
        {
            List<string> progIds = new List<string>();
            if (entradas == null)
            {
                return progIds;
            }
            foreach (EntradaCom entrada in entradas)
            {
                // Contains is case-sensitive, so names differing only in case are both kept.
                if (!string.IsNullOrEmpty(entrada.ProgId) && !progIds.Contains(entrada.ProgId))
                {
                    progIds.Add(entrada.ProgId);
                }
            }
            // Sort uses the current culture's comparer.
            progIds.Sort();
            return progIds;
        }
        // =====================================================================
        // HERRAMIENTAS DE REGISTRO.
        // =====================================================================
        // regsvr32 de la vista pedida: el de 32 bits vive en SysWOW64 en un
        // Windows de 64 bits.
        public static string Regsvr32(int bits)
        {
            string windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            // On a 32-bit system there is no SysWOW64, so System32 serves both requests.
            if (bits == 32 && Environment.Is64BitOperatingSystem)
            {
                return Path.Combine(windows, "SysWOW64", "regsvr32.exe");
            }
            return Path.Combine(windows, "System32", "regsvr32.exe");
        }
        // El RegAsm.exe más reciente de la versión 4 del marco de los bits
        // pedidos. Si no está, null.
        public static string Regasm(int bits)
        {
            string windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            // Framework64 is used only for exactly 64; any other value means Framework.
            string marco = Path.Combine(windows, "Microsoft.NET", bits == 64 ? "Framework64" : "Framework");
            if (!Directory.Exists(marco))
            {
                return null;
            }
            string hallado = null;
            try
            {
                foreach (string carpeta in Directory.GetDirectories(marco, "v4*"))
                {
                    string candidato = Path.Combine(carpeta, "RegAsm.exe");
                    if (File.Exists(candidato))
                    {
                        // Ordinal comparison keeps the greatest full path, so the highest "v4…"
                        // folder name wins whenever the names sort the same way as their versions.
                        if (hallado == null || string.CompareOrdinal(candidato, hallado) > 0)
                        {
                            hallado = candidato;
                        }
                    }
                }
            }
            catch (Exception)
            {
                // marco ilegible: lo hallado hasta ahí
            }
            return hallado;
        }
    }
    // =====================================================================
    // FICHERO: lo que pesa en el estado.
    // =====================================================================
    // La fecha lleva el desfase explícito (zzz).
    public class FicheroCom
    {
        public bool Existe { get; set; }
        public string VersionDeFichero { get; set; }
        public string Fecha { get; set; }
        // lo que dice la cabecera PE
        public bool PeValido { get; set; }
        public bool EsDotNet { get; set; }
        public int Bits { get; set; }
        public FicheroCom()
        {
            VersionDeFichero = "";
            Fecha = null;
        }
    }
    // =====================================================================
    // ESTADO: del registro y el disco a la forma final.
    // =====================================================================
    // El registro llega hecho y los ficheros se miran por un delegado
    // inyectable.
    public class EstadoDeEntrada
    {
        public EntradaCom Entrada { get; set; }
        public string Ruta { get; set; }
        public bool Existe { get; set; }
        public string VersionDeFichero { get; set; }
        public string FechaDeFichero { get; set; }
        public int BitsPe { get; set; }
        // dotnet | native | unknown
        public string Tipo { get; set; }
        // las etiquetas de los problemas hallados, en orden estable
        public List<string> Problemas { get; set; }
        // la ruta cae bajo el Windows del proceso
        public bool EsDelSistema { get; set; }
        public EstadoDeEntrada(EntradaCom entrada)
        {
            Entrada = entrada;
            Ruta = null;
            VersionDeFichero = "";
            FechaDeFichero = null;
            Tipo = "unknown";
            Problemas = new List<string>();
        }
    }
    public class EstadoCom
    {
        // las variables de entorno que expanden las rutas
        private Dictionary<string, string> _vars;
        // la vista de 32: ProgramFiles y CommonProgramFiles toman los
        // valores de sus variantes (x86)
        private Dictionary<string, string> _vars32;
        private string _windows;
        private string _windowsNormalizado;
        // lector de ficheros inyectable: un test puede servir uno falso sin
        // tocar el disco
        private Func<string, FicheroCom> _lector;
        private Dictionary<string, FicheroCom> _cache;
        // para deshacer las rutas abreviadas con ~
        [DllImport("kernel32.dll", EntryPoint = "GetLongPathNameW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int GetLongPathName(string corta, StringBuilder larga, int tope);
        public int Lecturas { get; private set; }
        public EstadoCom(IDictionary<string, string> entorno, string windows, Func<string, FicheroCom> lector)
        {
            _vars = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (entorno != null)
            {
                foreach (KeyValuePair<string, string> par in entorno)
                {
                    _vars[par.Key] = par.Value;
                }
            }
            // The 32-bit table starts as a copy of the full table. Only the two Program Files
            // names are replaced, and only when their (x86) variants exist.
            _vars32 = new Dictionary<string, string>(_vars, StringComparer.OrdinalIgnoreCase);
            string valor;
            if (_vars.TryGetValue("ProgramFiles(x86)", out valor))
            {
                _vars32["ProgramFiles"] = valor;
            }
            if (_vars.TryGetValue("CommonProgramFiles(x86)", out valor))
            {
                _vars32["CommonProgramFiles"] = valor;
            }
            // A trailing separator is removed so that the later joins produce a single backslash.
            _windows = Path.TrimEndingDirectorySeparator(windows ?? "");
            _windowsNormalizado = RegistroCom.RutaNormalizada(_windows);
            _lector = lector;
            _cache = new Dictionary<string, FicheroCom>();
        }
        public static EstadoCom DelProceso()
        {
            Dictionary<string, string> entorno = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (DictionaryEntry par in Environment.GetEnvironmentVariables())
            {
                // Process environment keys and values are strings, so these casts hold.
                entorno[(string)par.Key] = (string)par.Value;
            }
            // The null reader selects LeerFichero, which reads the real disk.
            return new EstadoCom(entorno, Environment.GetFolderPath(Environment.SpecialFolder.Windows), null);
        }
        // Cada entrada se completa (ruta, fecha, bits del PE, existencia,
        // versión) y luego se marcan los problemas:
        //   - orphan: hay ruta y el fichero no existe.
        //   - bits_mismatch: servidor inproc cuyo PE no es de los bits de
        //     su vista. Un PE que no se deja leer no cuenta.
        //   - only_64: servidor inproc de 64 cuyo nombre no tiene línea
        //     inproc de 32.
        //   - duplicate_progid: el mismo nombre apunta a varios ficheros en
        //     una misma vista.
        //   - user_scope: la entrada viene de HKCU.
        public List<EstadoDeEntrada> Derivar(EnumeracionCom enumeracion)
        {
            return Derivar(enumeracion == null ? null : enumeracion.Entradas);
        }
        public List<EstadoDeEntrada> Derivar(IEnumerable<EntradaCom> entradas)
        {
            List<EstadoDeEntrada> resultado = new List<EstadoDeEntrada>();
            if (entradas == null)
            {
                return resultado;
            }
            foreach (EntradaCom entrada in entradas)
            {
                resultado.Add(DerivarUna(entrada));
            }
            HashSet<string> inprocDe32 = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            HashSet<string> inprocDe64 = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // los ficheros de cada nombre, por vista
            Dictionary<string, HashSet<string>> servidoresPorProgId = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
            foreach (EstadoDeEntrada entrada in resultado)
            {
                string nombre = NombreDeProgId(entrada.Entrada);
                // Entries with no name take part in neither only_64 nor duplicate_progid.
                if (nombre.Length == 0)
                {
                    continue;
                }
                if (entrada.Entrada.TipoServidor == "inproc")
                {
                    if (entrada.Entrada.Vista == 32)
                    {
                        inprocDe32.Add(nombre);
                    }
                    else
                    {
                        inprocDe64.Add(nombre);
                    }
                }
                if (entrada.Ruta != null)
                {
                    // Groups are per view, so the same name pointing at different 32- and 64-bit
                    // files is not a duplicate.
                    string grupo = entrada.Entrada.Vista + "|" + nombre;
                    HashSet<string> servidores;
                    if (!servidoresPorProgId.TryGetValue(grupo, out servidores))
                    {
                        servidores = new HashSet<string>();
                        servidoresPorProgId[grupo] = servidores;
                    }
                    // Paths are normalized so that case or spelling differences of the same file
                    // do not count as two servers.
                    servidores.Add(RegistroCom.RutaNormalizada(entrada.Ruta));
                }
            }
            foreach (EstadoDeEntrada entrada in resultado)
            {
                EntradaCom fuente = entrada.Entrada;
                string nombre = NombreDeProgId(fuente);
                // An entry with no resolvable path is never orphan, however its registry value
                // reads.
                if (entrada.Ruta != null && !entrada.Existe)
                {
                    entrada.Problemas.Add("orphan");
                }
                if (fuente.TipoServidor == "inproc" && entrada.BitsPe != 0 && entrada.BitsPe != fuente.Vista)
                {
                    entrada.Problemas.Add("bits_mismatch");
                }
                // inprocDe64 collects 64-bit inproc names and inprocDe32 collects 32-bit ones. A
                // 64-bit inproc entry is flagged only when no 32-bit inproc entry shares its name.
                if (fuente.TipoServidor == "inproc" && fuente.Vista == 64 && nombre.Length > 0 && inprocDe64.Contains(nombre) && !inprocDe32.Contains(nombre))
                {
                    entrada.Problemas.Add("only_64");
                }
                if (entrada.Ruta != null && nombre.Length > 0)
                {
                    // The group always exists here, because the first pass builds one for every
                    // entry with a path and a name. Two entries of one view count as a duplicate
                    // only when their normalized paths differ.
                    if (servidoresPorProgId[fuente.Vista + "|" + nombre].Count > 1)
                    {
                        entrada.Problemas.Add("duplicate_progid");
                    }
                }
                if (fuente.Ambito == "user")
                {
                    entrada.Problemas.Add("user_scope");
                }
            }
            return resultado;
        }
        private EstadoDeEntrada DerivarUna(EntradaCom fuente)
        {
            EstadoDeEntrada servidor = new EstadoDeEntrada(fuente);
            servidor.Ruta = Resolver(fuente);
            FicheroCom fichero;
            if (servidor.Ruta == null)
            {
                fichero = new FicheroCom();
            }
            else
            {
                fichero = Fichero(servidor.Ruta);
            }
            servidor.Existe = fichero.Existe;
            servidor.VersionDeFichero = fichero.VersionDeFichero;
            servidor.FechaDeFichero = fichero.Fecha;
            // los bits del PE solo cuentan cuando el fichero existe y es PE
            servidor.BitsPe = fichero.Existe && fichero.PeValido ? fichero.Bits : 0;
            servidor.Tipo = TipoDe(fuente, fichero);
            servidor.EsDelSistema = EsDelSistema(servidor.Ruta);
            return servidor;
        }
        // De la entrada a la ruta del binario del servidor: el CodeBase si lo
        // hay y, si no, el valor por defecto. Lo que no se deja resolver da
        // null.
        public string Resolver(EntradaCom entrada)
        {
            if (entrada == null)
            {
                return null;
            }
            string ruta;
            if (!string.IsNullOrWhiteSpace(entrada.CodeBase))
            {
                // Unlike RutaNormalizada, a CodeBase URL that does not parse makes the whole entry
                // unresolvable.
                ruta = entrada.CodeBase.Trim().Trim('"');
                if (ruta.StartsWith("file:", StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        ruta = new Uri(ruta).LocalPath;
                    }
                    catch (Exception)
                    {
                        return null;
                    }
                }
            }
            else
            {
                // la vista de 32 expande con su propia tabla de variables
                if (entrada.Vista == 32)
                {
                    // The raw unexpanded value is used for 32-bit entries, because the expansion
                    // done by the registry API reflects this process's own variables. Those can
                    // differ for the 32-bit view.
                    ruta = Expandir(entrada.Servidor ?? "", _vars32);
                }
                else
                {
                    ruta = entrada.ServidorExpandido ?? "";
                }
                if (entrada.TipoServidor == "local")
                {
                    ruta = RegistroCom.FicheroDeLaLinea(ruta);
                }
                ruta = ruta.Trim().Trim('"');
            }
            if (ruta.Length == 0)
            {
                return null;
            }
            // un nombre suelto se busca en el directorio de sistema de su vista
            if (ruta.IndexOf("\\") < 0 && ruta.IndexOf("/") < 0)
            {
                // A bare file name is accepted only if it exists in the system folder of its view
                // (on a 32-bit system there is no SysWOW64: System32 is the 32 view's). Otherwise
                // it resolves to nothing.
                string delSistema = Path.Combine(_windows, entrada.Vista == 32 && Environment.Is64BitOperatingSystem ? "SysWOW64" : "System32", ruta);
                if (Fichero(delSistema).Existe)
                {
                    return delSistema;
                }
                return null;
            }
            // Relative paths that contain a separator are not resolved.
            if (!Path.IsPathRooted(ruta))
            {
                return null;
            }
            try
            {
                ruta = Path.GetFullPath(ruta);
            }
            catch (Exception)
            {
                return null;
            }
            if (entrada.Vista == 32 && Environment.Is64BitOperatingSystem)
            {
                // Redirection runs after GetFullPath, so the prefix comparison sees a canonical
                // path. A 32-bit system has no SysWOW64 and redirects nothing.
                ruta = Redirigir32(ruta);
            }
            // Short names are expanded only for files that exist. The check also fills the cache
            // under the short form.
            if (ruta.IndexOf("~") >= 0 && Fichero(ruta).Existe)
            {
                ruta = NombreLargo(ruta);
            }
            return ruta;
        }
        public bool EsDelSistema(string ruta)
        {
            // With no known Windows folder, nothing is system.
            if (string.IsNullOrEmpty(ruta) || _windowsNormalizado.Length == 0)
            {
                return false;
            }
            // The separator is appended so that a sibling such as "c:\windows2" does not count as
            // system.
            return RegistroCom.RutaNormalizada(ruta).StartsWith(_windowsNormalizado + "\\", StringComparison.Ordinal);
        }
        // Expande %VARIABLE% con la tabla dada; lo que no está en la tabla
        // se deja tal cual.
        private string Expandir(string texto, Dictionary<string, string> vars)
        {
            StringBuilder salida = new StringBuilder();
            int posicion = 0;
            while (posicion < texto.Length)
            {
                int abre = texto.IndexOf("%", posicion, StringComparison.Ordinal);
                int cierra = abre < 0 ? -1 : texto.IndexOf("%", abre + 1, StringComparison.Ordinal);
                // A lone percent sign with no partner ends the expansion, and the rest is copied
                // verbatim.
                if (cierra < 0)
                {
                    salida.Append(texto.Substring(posicion));
                    break;
                }
                string nombre = texto.Substring(abre + 1, cierra - abre - 1);
                string valor;
                // An empty name ("%%") is never looked up and is treated like an unknown one.
                if (nombre.Length > 0 && vars.TryGetValue(nombre, out valor))
                {
                    salida.Append(texto.Substring(posicion, abre - posicion)).Append(valor);
                    posicion = cierra + 1;
                }
                else
                {
                    // An unknown name is copied through its closing percent sign, and scanning
                    // restarts on that sign. It can then open the next variable. With A unknown
                    // and B known, "%A%B%" becomes "%A" followed by the value of B.
                    salida.Append(texto.Substring(posicion, cierra - posicion));
                    posicion = cierra;
                }
            }
            return salida.ToString();
        }
        // Un proceso de 32 bits que pide System32 recibe SysWOW64.
        private string Redirigir32(string ruta)
        {
            // The prefix includes the trailing separator, so "System32x" is not rewritten.
            string system32 = _windows + "\\System32\\";
            if (ruta.StartsWith(system32, StringComparison.OrdinalIgnoreCase))
            {
                return _windows + "\\SysWOW64\\" + ruta.Substring(system32.Length);
            }
            return ruta;
        }
        private FicheroCom Fichero(string ruta)
        {
            FicheroCom resultado;
            string clave = RegistroCom.RutaNormalizada(ruta);
            // The cache key is the normalized path, so different spellings of one file share a
            // single read.
            if (_cache.TryGetValue(clave, out resultado))
            {
                // varias entradas apuntan al mismo binario: se lee una sola
                // vez, y la cuenta de lecturas lo deja ver
                return resultado;
            }
            if (_lector == null)
            {
                resultado = LeerFichero(ruta);
            }
            else
            {
                resultado = _lector(ruta);
            }
            // A reader returning null is treated as a missing file.
            if (resultado == null)
            {
                resultado = new FicheroCom();
            }
            // Only cache misses are counted, including reads that returned null and were replaced
            // by an empty record.
            Lecturas += 1;
            _cache[clave] = resultado;
            return resultado;
        }
        private static string TipoDe(EntradaCom entrada, FicheroCom fichero)
        {
            bool localizado = !string.IsNullOrEmpty(entrada.CodeBase) || !string.IsNullOrEmpty(entrada.Ensamblado);
            if (localizado)
            {
                // una clase de código cuyo valor por defecto está vacío o
                // apunta a mscoree.dll es .NET
                string ficheroDeLaLinea = RegistroCom.FicheroDeLaLinea(entrada.Servidor ?? "").Trim('"');
                // A class with CodeBase or Assembly is .NET when its default value is empty or
                // names mscoree.dll, without reading the file.
                if (ficheroDeLaLinea.Length == 0 || string.Equals(Path.GetFileName(ficheroDeLaLinea), "mscoree.dll", StringComparison.OrdinalIgnoreCase))
                {
                    return "dotnet";
                }
            }
            // If that check does not settle it, the PE header decides. An unreadable or missing
            // file is "unknown".
            if (fichero.Existe && fichero.PeValido)
            {
                if (!fichero.EsDotNet)
                {
                    return "native";
                }
                return "dotnet";
            }
            return "unknown";
        }
        // el ProgID sin versión si lo hay; si no, el ProgID
        private static string NombreDeProgId(EntradaCom entrada)
        {
            if (!string.IsNullOrWhiteSpace(entrada.ProgIdSinVersion))
            {
                return entrada.ProgIdSinVersion.Trim();
            }
            return (entrada.ProgId ?? "").Trim();
        }
        public static FicheroCom LeerFichero(string ruta)
        {
            FicheroCom resultado = new FicheroCom();
            try
            {
                if (!File.Exists(ruta))
                {
                    return resultado;
                }
                resultado.Existe = true;
                // The zzz specifier writes the local offset, for example +02:00, so the time is
                // unambiguous.
                resultado.Fecha = new DateTimeOffset(File.GetLastWriteTime(ruta)).ToString("yyyy-MM-ddTHH:mm:sszzz", CultureInfo.InvariantCulture);
                try
                {
                    // Only the version step may fail on its own. The existence check and the date
                    // stay set.
                    resultado.VersionDeFichero = FileVersionInfo.GetVersionInfo(ruta).FileVersion ?? "";
                }
                catch (Exception)
                {
                    // un fichero sin versión deja cadena vacía
                }
                Pe cabecera = Pe.Leer(ruta);
                resultado.PeValido = cabecera.Valido;
                resultado.EsDotNet = cabecera.EsDotNet;
                // A .NET image marked 32-bit reports 0 bits. A zero is never compared in
                // bits_mismatch, so such servers are not flagged in the 64-bit view.
                resultado.Bits = cabecera.EsDotNet && cabecera.Bits == 32 ? 0 : cabecera.Bits;
            }
            catch (Exception)
            {
            }
            return resultado;
        }
        public static string NombreLargo(string ruta)
        {
            if (string.IsNullOrEmpty(ruta))
            {
                return ruta;
            }
            try
            {
                StringBuilder buffer = new StringBuilder(1024);
                int longitud = GetLongPathName(ruta, buffer, buffer.Capacity);
                // A result at or above the capacity is the size that would be needed, not a filled
                // buffer. The input is then returned unchanged.
                if (longitud > 0 && longitud < buffer.Capacity)
                {
                    return buffer.ToString();
                }
            }
            catch (Exception)
            {
            }
            return ruta;
        }
    }
    // =====================================================================
    // FILA: un estado con su clave.
    // =====================================================================
    // La clave es la ruta normalizada del fichero resuelto, o null cuando
    // no hay fichero.
    internal class FilaCom
    {
        public EstadoDeEntrada Estado { get; set; }
        public string Clave { get; set; }
        public FilaCom(EstadoDeEntrada estado)
        {
            Estado = estado;
            if (estado.Ruta == null)
            {
                // A state with no resolved file gets no key, so it cannot be matched by path.
                Clave = null;
                return;
            }
            Clave = RegistroCom.RutaNormalizada(estado.Ruta);
        }
    }
}
