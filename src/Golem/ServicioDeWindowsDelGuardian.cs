using System;
using System.Diagnostics;
using System.IO;

namespace Golem
{
    /// <summary>
    /// Lo que el guardián necesita de Windows: registrarse como servicio,
    /// arrancar, parar, borrarse y dar su estado.
    /// </summary>
    public class ServicioDeWindowsDelGuardian : IServicioDelGuardian
    {
        public bool Existe() { return Servicios.Estado("GolemGuardian") != null; }

        public string Estado() { return Servicios.Estado("GolemGuardian"); }

        public string Crear(string rutaDelExe)
        {
            // The quotes keep a path with spaces as one binPath token, so the service command line
            // ends in "guardian run".
            string exe = "\"" + rutaDelExe + "\" guardian run";
            string fallo = Sc("create", "GolemGuardian", "binPath=", exe, "start=", "auto", "obj=", "LocalSystem",
                "DisplayName=", "Golem Guardián");
            // Only a failed create aborts; description, failure actions and failure flag are
            // best-effort and their errors are dropped.
            if (fallo != null) return fallo;
            Sc("description", "GolemGuardian",
                "Golem 1.4: abre una sesion de Golem solo cuando llama un tecnico con credencial valida. golem guardian remove lo quita.");
            // Si el proceso muere: se reinicia al minuto las dos primeras veces y a
            // los cinco minutos las siguientes; a las 24 horas el contador vuelve a empezar.
            Sc("failure", "GolemGuardian", "reset=", "86400", "actions=", "restart/60000/restart/60000/restart/300000");
            Sc("failureflag", "GolemGuardian", "1"); // también cuando el proceso sale con error
            return null;
        }

        public string Arrancar()
        {
            try
            {
                string s = Servicios.Operar("GolemGuardian", "start");
                // A start that returns any state other than Running counts as failure, and that
                // state text becomes the reason.
                return s == "Running" ? null : s;
            }
            catch (Exception e) { return e.Message; }
        }

        public string Parar()
        {
            try { Servicios.Operar("GolemGuardian", "stop"); return null; }
            catch (Exception e) { return e.Message; }
        }

        public string Borrar() { return Sc("delete", "GolemGuardian"); }

        /// <summary>
        /// Returns null on exit code 0, otherwise "sc &lt;verb&gt; -&gt; code: output"; an
        /// exception while launching becomes "sc &lt;verb&gt;: message".
        /// </summary>
        private static string Sc(params string[] argumentos)
        {
            try
            {
                var psi = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "sc.exe"));
                foreach (string a in argumentos) psi.ArgumentList.Add(a);
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                psi.RedirectStandardOutput = true;
                psi.RedirectStandardError = true;
                using Process p = Process.Start(psi);
                // Stdout is read to the end before stderr; a large stderr output could fill its
                // pipe while stdout is still being read.
                string salida = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
                p.WaitForExit();
                return p.ExitCode == 0 ? null : "sc " + argumentos[0] + " -> " + p.ExitCode + ": " + salida.Trim();
            }
            catch (Exception e) { return "sc " + argumentos[0] + ": " + e.Message; }
        }
    }
}
