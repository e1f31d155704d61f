using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Nodes;
using Talvivio.Mcp.Server;

namespace Golem;

/// <summary>
/// El lado del técnico del guardián: su clave y su credencial, el toque al guardián de un
/// servidor (directo por guardian:URL o por el portal con la ranura), la comprobación de la
/// firma y de la identidad de quien contesta, y el cierre de la sesión que abre el toque.
/// </summary>
public static partial class TecnicoDelGuardian
{
    /// <summary>
    /// Text a pasted line must start with, compared case-insensitively; TocarAsync strips exactly
    /// this many characters, so changing it changes what is cut off the front.
    /// </summary>
    public const string PREFIJO = "guardian:";
    /// <summary>La clave EC P-256 de este usuario, DPAPI. Su huella es lo que va en la cédula
    /// del técnico.</summary>
    public const string FICHERO_CLAVE = "guardian.key";
    /// <summary>La cédula del técnico: titular y huella de su clave.</summary>
    public const string FICHERO_CREDENCIAL = "guardian.cred";
    /// <summary>Cuánto se espera la respuesta del guardián al toque directo.</summary>
    public const int SEGUNDOS        = 30;

    /// <summary>Cuánto espera por defecto un toque por el portal a que el guardián conteste.</summary>
    public const int SEGUNDOS_DE_RECLAMO = 120;
    /// <summary>Descanso por defecto entre dos reclamos al portal.</summary>
    public const int MS_ENTRE_RECLAMOS   = 2000;
    /// <summary>
    /// Not read anywhere.
    /// </summary>
    public const int SEGUNDOS_DE_DNS     = 45;
    /// <summary>A menos de esto de caducar se renueva la credencial.</summary>
    public const int DIAS_DE_RENOVACION  = 7;
    /// <summary>Plazo de un intento de renovación.</summary>
    public const int SEGUNDOS_DE_RENOVACION = 15;

    /// <summary>wait tri-estado del toque: sin decir (el campo no va), sí (wait=true) y
    /// no (wait=false).</summary>
    public const int ESPERA_SIN_DECIR = 0;
    /// <summary>
    /// ESPERA_SI and ESPERA_NO must stay distinct from ESPERA_SIN_DECIR (0): Armar only sends the
    /// wait field when the value differs from it, and any other value ends up as wait=false.
    /// </summary>
    public const int ESPERA_SI        = 1;
    public const int ESPERA_NO        = 2;

    /// <summary>De dónde vino la identidad del guardián en la que se confía: la huella
    /// tecleada; la que ya estaba anclada; la del certificado TLS del toque directo; o la
    /// primera vez, sin nada con que contrastarla.</summary>
    public const string CONFIANZA_PIN     = "pin";
    /// <summary>
    /// CONFIANZA_PORTAL means an identity that was already pinned here matched; it is also the
    /// value ParaElEstado receives for every successful knock through the portal.
    /// </summary>
    public const string CONFIANZA_PORTAL  = "portal";
    public const string CONFIANZA_TLS     = "tls";
    /// <summary>
    /// The same text as the "first_seen" field of the identity returned after a knock through the
    /// portal.
    /// </summary>
    public const string CONFIANZA_PRIMERA_VEZ = "first_seen";

    /// <summary>Cuánto se espera a que el guardián diga por qué cerró la sesión.</summary>
    public const int SEGUNDOS_POR_QUE    = 5;
    /// <summary>Cuánto se espera a que el guardián atienda la petición de cierre.</summary>
    public const int SEGUNDOS_CIERRE     = 10;

    /// <summary>Motivos que se le dan al guardián al pedirle el cierre.</summary>
    public const string MOTIVO_DESCONEXION = "disconnect";
    /// <summary>
    /// Reason SoltarSesionAsync gives when the identity that answered did not match.
    /// </summary>
    public const string MOTIVO_IDENTIDAD   = "identity";
}
