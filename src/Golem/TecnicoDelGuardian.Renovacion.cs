// Guardián — renovar la credencial antes de que caduque.

using System;
using System.IO;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace Golem;

// :: Saber si a la credencial le queda poco, y pedir otra al portal.

public static partial class TecnicoDelGuardian
{
    /// <summary>Le quedan menos de siete días a esta cédula, o caducó hace menos de siete. Se
    /// mira el `exp` que viene firmado.</summary>
    public static bool NecesitaRenovar(string jwt, DateTimeOffset ahora)
    {
        try
        {
            var carga = Licencia.CargaDe(jwt);
            if (carga == null || carga["exp"] == null) return false;
            var caduca = DateTimeOffset.FromUnixTimeSeconds(carga["exp"].GetValue<long>());
            var quedan = caduca - ahora;
            // Window of ±7 days: 3 days left renews, and so does 3 days after expiry; 10 days
            // after expiry no longer tries.
            return quedan.TotalDays < DIAS_DE_RENOVACION && quedan.TotalDays > -DIAS_DE_RENOVACION;
        }
        catch (Exception) { return false; }
    }

    /// <summary>Renovar la cédula con el portal y ponerla en su sitio si la que llega es
    /// válida.</summary>
    public static async Task<ResultadoDeRenovacion> RenovarAsync(string carpeta, string portal, int segundos)
    {
        var fuera = new ResultadoDeRenovacion();
        try
        {
            var path = System.IO.Path.Combine(carpeta, FICHERO_CREDENCIAL);
            if (!File.Exists(path)) { fuera.Codigo = "guardian_sin_credencial"; return fuera; }

            var respuesta = await new PortalDelGuardian(portal) { Segundos = segundos }.RenovarAsync(File.ReadAllText(path).Trim());
            if (respuesta.Estado == 0)
            { fuera.Codigo = "guardian_portal_sin_respuesta"; return fuera; }
            if (!respuesta.Ok())
            {
                // El portal dice el motivo como renovar_*; si no, se da el estado.
                fuera.Codigo = respuesta.Mensaje.StartsWith("renovar_", StringComparison.Ordinal)
                    ? "guardian_" + respuesta.Mensaje : "guardian_portal_" + respuesta.Estado;
                return fuera;
            }

            var cedula = respuesta.Campo("credential");
            var cred = Credencial.Comprobar(cedula, Textos.De("en"));
            // The new credential is written only after it validates, so a bad answer never
            // overwrites the working one.
            if (!cred.Valida) { fuera.Codigo = "guardian_renovar_respuesta_rara"; return fuera; }

            // It does not check that the fingerprint matches this key, as ComandoCredencial does.
            File.WriteAllText(path, cedula);
            fuera.Ok = true; fuera.Codigo = ""; fuera.Credencial = cred;
            return fuera;
        }
        catch (Exception)
        {
            fuera.Codigo = "guardian_portal_sin_respuesta";
            return fuera;
        }
    }

    /// <summary>La salida de --guardian-renew.</summary>
    public static int ComandoRenovar(string carpeta, string portal, TextWriter salida, TextWriter errores, Textos textos)
    {
        // Blocks on purpose: this is the synchronous path of the --guardian-renew command.
        var r = RenovarAsync(carpeta, portal, SEGUNDOS_DE_RENOVACION).GetAwaiter().GetResult();
        if (r.Ok)
        {
            salida.WriteLine(textos.T("tecnico.credencial_renovada", r.Credencial.Titular, r.Credencial.Isv, r.Credencial.Caduca));
            return 0;
        }
        errores.WriteLine("[GOLEM] " + r.Codigo + ": " + textos.T(ClaveDeRenovacion(r.Codigo)));
        return 3;
    }

    /// <summary>
    /// Unknown codes, such as guardian_portal_&lt;status&gt;, fall back to the generic text.
    /// </summary>
    public static string ClaveDeRenovacion(string codigo)
        => codigo switch
        {
            "guardian_sin_credencial"       => "tecnico.renovar.sin_credencial",
            "guardian_renovar_baja"         => "tecnico.renovar.baja",
            "guardian_renovar_sin_licencia" => "tecnico.renovar.sin_licencia",
            "guardian_renovar_caducada"     => "tecnico.renovar.caducada",
            "guardian_renovar_firma"        => "tecnico.renovar.firma",
            "guardian_renovar_desconocida"  => "tecnico.renovar.desconocida",
            "guardian_portal_sin_respuesta" => "tecnico.renovar.sin_portal",
            _                               => "tecnico.renovar.otro"
        };
}
