// Stand-in for the Golem portal that GOLEM_PORTAL points at, which these machines cannot reach:
// one small HTTP server on 127.0.0.1 doing the real work of the routes the program calls.
// Start: dotnet run --project stubs/portal -- <port>   (then GOLEM_PORTAL=http://127.0.0.1:<port>)
// Each family of routes lives in its own class with a Mapear(app); add a line below for a new one.
namespace PortalDePrueba;

public static class Servidor
{
    public static int Main(string[] args)
    {
        int puerto;
        if (args.Length < 1 || !int.TryParse(args[0], out puerto))
        {
            Console.Error.WriteLine("usage: golem-portal <port>");
            return 2;
        }
        Construir(puerto).Run();
        return 0;
    }

    // El servidor listo para arrancar, solo en 127.0.0.1.
    public static WebApplication Construir(int puerto)
    {
        WebApplicationBuilder constructor = WebApplication.CreateSlimBuilder();
        constructor.WebHost.UseUrls("http://127.0.0.1:" + puerto);
        constructor.Logging.ClearProviders();
        WebApplication app = constructor.Build();
        Asistencia.Mapear(app);
        Guardianes.Mapear(app);
        return app;
    }
}
