namespace Golem;

/// <summary>
/// Quien arranca el ayudante del escritorio. En el arranque real es un <see cref="LanzadorEnSesion"/>;
/// las pruebas ponen el suyo en <c>AgenteDelGuardian.LanzadorDePrueba</c>.
/// </summary>
public interface ILanzadorDelAyudante {
    /// <summary>
    /// Arranca un ayudante. Por <paramref name="entrada"/> se le escriben las peticiones, una por linea,
    /// y por <paramref name="salida"/> contesta, una por linea. Lo que devuelve, al soltarlo, lo para.
    /// </summary>
    IDisposable Lanzar(out Stream entrada, out Stream salida);
}
