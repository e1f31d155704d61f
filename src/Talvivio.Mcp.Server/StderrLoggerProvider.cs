using Microsoft.Extensions.Logging;

namespace Talvivio.Mcp.Server;

/// <summary>
/// Proveedor de logs que escribe solo en stderr: stdout lleva JSON-RPC (stdio) o los
/// eventos. De Information para arriba; las categorias "Microsoft" las filtra aparte
/// quien lo instala (FrameworkLogLevel).
/// </summary>
public sealed class StderrLoggerProvider : ILoggerProvider
{
    private const LogLevel MINIMO = LogLevel.Information;

    public ILogger CreateLogger(string categoryName) => new Registro(categoryName);

    public void Dispose()
    {
    }

    private sealed class Registro : ILogger
    {
        private readonly string _categoria;

        public Registro(string categoria)
        {
            _categoria = categoria;
        }

        public IDisposable BeginScope<TState>(TState state) where TState : notnull => null;

        public bool IsEnabled(LogLevel logLevel) => logLevel != LogLevel.None && logLevel >= MINIMO;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
        {
            if (!IsEnabled(logLevel))
            {
                return;
            }

            string linea = "[" + logLevel + "] " + _categoria + ": " + formatter(state, exception);
            if (exception != null)
            {
                linea += " (" + exception.GetType().Name + ": " + exception.Message + ")";
            }

            Console.Error.WriteLine(linea);
        }
    }
}
