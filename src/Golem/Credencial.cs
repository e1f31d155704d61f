using System;
using System.Text.Json.Nodes;
using Talvivio;

namespace Golem;

/// <summary>
/// La credencial Guardian: el JWT que viaja en cada enlace remoto.
///
/// Aquí se evalúa — forma, firma, caducidad, clase, Isv y huella. El Isv sale de la credencial,
/// no de la cerradura.
///
/// Un rechazo no es una excepción: se devuelve con su código, su motivo y, si hubo, el
/// mensaje crudo de la librería en <see cref="Detalle"/>.
/// </summary>
public class Credencial
{
    /// <summary>La clase que tiene que traer.</summary>
    public const string CLASE = "Guardian";

    // Los motivos son constantes: el consumidor puede hacer switch en el código, y el
    // mensaje en lenguaje humano va aparte.
    public const string RECHAZO_ILEGIBLE = "credencial_ilegible";
    public const string RECHAZO_VACIA = "credencial_vacia";
    public const string RECHAZO_FIRMA = "credencial_firma";
    public const string RECHAZO_CADUCADA = "credencial_caducada";
    public const string RECHAZO_OTRO_PRODUCTO = "credencial_otro_producto";
    public const string RECHAZO_SIN_CLAVE = "credencial_sin_clave";
    public const string RECHAZO_SIN_FORMA = "credencial_sin_forma";
    public const string RECHAZO_NO_ES_GUARDIAN = "credencial_no_es_de_guardian";
    public const string RECHAZO_PERPETUA = "credencial_perpetua";
    public const string RECHAZO_SIN_EXP = "credencial_sin_exp";
    public const string RECHAZO_SIN_ISV = "credencial_sin_isv";
    public const string RECHAZO_SIN_HUELLA = "credencial_sin_huella";

    public bool Valida { get; private set; }
    public string Codigo { get; private set; }
    /// <summary>El motivo en lenguaje humano, para la consola.</summary>
    public string Motivo { get; private set; }
    /// <summary>El mensaje crudo de la excepción, si hubo.</summary>
    public string Detalle { get; private set; }
    /// <summary>El Isv que fija la línea.</summary>
    public string Isv { get; private set; }
    public string Titular { get; private set; }
    public string Correo { get; private set; }
    public string Huella { get; private set; }
    public string Id { get; private set; }
    /// <summary>Caducidad en ISO 8601 (<c>yyyy-MM-dd</c>). Vacía si la credencial no es válida.</summary>
    public string Caduca { get; private set; }

    /// <summary>
    /// Private: instances come only from Leer or Comprobar, so every instance starts out invalid
    /// until all checks pass.
    /// </summary>
    private Credencial()
    {
        Valida = false; Codigo = null; Motivo = ""; Detalle = ""; Isv = "";
        Titular = ""; Correo = ""; Huella = ""; Id = ""; Caduca = "";
    }

    /// <summary>Lee el fichero y lo evalúa. Si no se puede leer, se rechaza.</summary>
    public static Credencial Leer(string ruta, Textos textos)
    {
        string texto;
        // The file is trimmed so a trailing newline does not become part of the token.
        try { texto = System.IO.File.ReadAllText(ruta).Trim(); }
        catch (Exception e)
        {
            var rechazo = new Credencial { Detalle = e.Message };
            return rechazo.Rechazar(RECHAZO_ILEGIBLE, textos.T("credencial.ilegible", ruta ?? "", e.Message));
        }
        return Comprobar(texto, textos);
    }

    /// <summary>Evalúa un JWT ya en memoria: firma y producto, clase, caducidad, Isv y huella, en este orden.</summary>
    public static Credencial Comprobar(string jwt, Textos textos)
    {
        var todo = new Credencial();
        // Null, empty and whitespace-only tokens all give RECHAZO_VACIA, before the library is
        // called.
        if (string.IsNullOrWhiteSpace(jwt)) return todo.Rechazar(RECHAZO_VACIA, textos.T("credencial.vacia"));

        LicenseInfo licencia;
        // Signature, product and expiry are judged by the library; the checks below rely on it
        // having accepted the token.
        try { licencia = LicenseValidator.Validate(jwt.Trim(), "Golem"); }
        catch (LicenseException excepcion)
        {
            todo.Detalle = excepcion.Message;
            switch (excepcion.Reason)
            {
                case LicenseFailure.Expired:
                    // The trial end date is read from the token itself, because there is no
                    // LicenseInfo after the exception.
                    return todo.Rechazar(RECHAZO_CADUCADA, textos.T("credencial.caducada", Licencia.FinDeLaPruebaDe(jwt)));
                case LicenseFailure.BadSignature:
                    return todo.Rechazar(RECHAZO_FIRMA, textos.T("credencial.firma"));
                case LicenseFailure.WrongProduct:
                    return todo.Rechazar(RECHAZO_OTRO_PRODUCTO, textos.T("credencial.otro_producto"));
                case LicenseFailure.NoKey:
                    // No es la licencia quien falla sino la clave para comprobarla: se reporta aparte.
                    return todo.Rechazar(RECHAZO_SIN_CLAVE, textos.T("credencial.sin_clave"));
                // Any other library reason is reported as a shape failure.
                default:
                    return todo.Rechazar(RECHAZO_SIN_FORMA, textos.T("credencial.sin_forma"));
            }
        }
        catch (Exception excepcion)
        {
            // Exceptions other than LicenseException are also reported as shape failures, with the
            // raw message kept in Detalle.
            todo.Detalle = excepcion.Message;
            return todo.Rechazar(RECHAZO_SIN_FORMA, textos.T("credencial.sin_forma"));
        }

        // Ordinal comparison: "guardian" in lower case is not the Guardian kind.
        if (!string.Equals(licencia.Kind, CLASE, StringComparison.Ordinal))
            return todo.Rechazar(RECHAZO_NO_ES_GUARDIAN, textos.T("credencial.no_es_de_guardian", licencia.Kind ?? ""));

        // Una credencial sin caducidad no se acepta.
        if (licencia.Perpetual)
            return todo.Rechazar(RECHAZO_PERPETUA, textos.T("credencial.perpetua"));

        // Checking "exp" directly on the payload makes sure a token without that claim is refused,
        // whatever the library does.
        var carga = Licencia.CargaDe(jwt);
        // Sin exp en la carga, se rechaza.
        if (carga == null || carga["exp"] == null)
            return todo.Rechazar(RECHAZO_SIN_EXP, textos.T("credencial.sin_exp"));

        // El Isv viaja en el JWT.
        var isv = Texto(carga, "isv");
        if (string.IsNullOrWhiteSpace(isv)) return todo.Rechazar(RECHAZO_SIN_ISV, textos.T("credencial.sin_isv"));

        // La huella de la máquina a la que está atada la credencial.
        var huella = Maquina.NormalizarId(licencia.Machine);
        // The normalized machine id must be exactly 16 hex digits; anything else means the token
        // is not bound to a machine.
        if (!EsHuella(huella)) return todo.Rechazar(RECHAZO_SIN_HUELLA, textos.T("credencial.sin_huella"));

        todo.Valida = true;
        todo.Isv = isv;
        todo.Titular = licencia.Holder ?? "";
        todo.Correo = licencia.Email ?? "";
        todo.Huella = huella;
        todo.Id = licencia.LicenseId ?? "";
        // The date comes from MaintenanceExpiry and is formatted yyyy-MM-dd.
        todo.Caduca = licencia.MaintenanceExpiry.ToString("yyyy-MM-dd");
        return todo;
    }

    /// <summary>La huella de máquina: 16 caracteres hexadecimales. Lo que no encaje no es una.</summary>
    public static bool EsHuella(string texto)
    {
        // Length is BYTES*2 = 16: each byte gives two hex digits. Hex digits are accepted in both
        // upper and lower case.
        if (texto is null || texto.Length != Golem.Huella.BYTES * 2) return false;
        foreach (var caracter in texto) if (!Uri.IsHexDigit(caracter)) return false;
        return true;
    }

    /// <summary>Un campo de texto del JWT. No se cae por un campo que falte o que sea de otro tipo.</summary>
    private static string Texto(JsonNode raiz, string campo)
    {
        try
        {
            // A missing key gives "". A non-string value throws inside GetValue and is caught
            // below, also giving "".
            return raiz[campo] is null ? "" : raiz[campo].GetValue<string>() ?? "";
        }
        catch (Exception) { return ""; }
    }

    private Credencial Rechazar(string codigo, string motivo)
    {
        Valida = false; Codigo = codigo; Motivo = motivo; return this;
    }
}
