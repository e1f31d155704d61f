namespace Golem
{
    /// <summary>
    /// Lo que el cliente declara de si mismo: el modo y sus datos de identificacion.
    /// </summary>
    public class DeclaracionDeCliente
    {
        /// <summary>El modo que declara el cliente.</summary>
        public string ModoDeclarado { get; set; } = "";

        /// <summary>
        /// Starts as empty text, so it is null only if it is set to null explicitly.
        /// </summary>
        public string Id { get; set; } = "";
        public string Hash { get; set; } = "";
        public string Titular { get; set; } = "";
    }
}
