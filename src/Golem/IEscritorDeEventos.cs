using System.Diagnostics;

namespace Golem;

/// <summary>
/// Where <see cref="RegistroDeEventos"/> puts its entries: the Windows event log in
/// <see cref="EscritorDeWindows"/>. It may throw; the caller notes the first failure once.
/// </summary>
public interface IEscritorDeEventos
{
    void Escribir(int id, EventLogEntryType tipo, string texto);
}
