namespace Golem;

using System;
using System.Diagnostics;
using System.Threading;
using Golem.Comun;

/// <summary>
/// Writes the guardian's milestones to the Windows Application log, source <see cref="EscritorDeWindows.ORIGEN"/>.
///
/// The service the guardian runs on has no window, and the log lives under the project's own folder, which
/// the help desk operator cannot read without admin permissions. The event log is where a local administrator
/// can see that a guardian was installed, a session opened or a touch was refused.
/// The source is created by the installer, because the service's account has no permission to create it
/// (see <see cref="EscritorDeWindows.RegistrarOrigen"/>).
/// </summary>
public class RegistroDeEventos
{
    public const int INSTALADO = 1000;
    public const int QUITADO = 1001;
    public const int SESION_ABIERTA = 1100;
    public const int SESION_CERRADA = 1101;
    public const int TOQUE_RECHAZADO = 1200;

    /// <summary>Where the entries are written.</summary>
    private IEscritorDeEventos _escritor;

    /// <summary>The audit trail: it is what says it when the event log refuses.</summary>
    private Auditoria _log;

    /// <summary>Provides the wording of the entries.</summary>
    private Textos _textos;

    /// <summary>Whether the refusal has already been told: it says it once.</summary>
    private int _avisado;
    /// <param name="escritor">Where the entries are written.</param>
    /// <param name="log">The audit trail: it is what says it when the event log refuses.</param>
    public RegistroDeEventos(IEscritorDeEventos escritor, Auditoria log, Textos textos)
    {
        _escritor = escritor;
        _log = log;
        _textos = textos;
    }
    public void Instalado(string isv, string tecnico, string modo, string identidad) =>
        Escribir(INSTALADO, EventLogEntryType.Information,
            _textos.T("eventos.instalado", isv, tecnico, modo, string.IsNullOrEmpty(identidad) ? "-" : identidad));

    public void Quitado() => Escribir(QUITADO, EventLogEntryType.Information, _textos.T("eventos.quitado"));

    public void SesionAbierta(string tecnico, string isv, string via, string id) =>
        Escribir(SESION_ABIERTA, EventLogEntryType.Information, _textos.T("eventos.sesion_abierta", tecnico, isv, via, id));
    public void SesionCerrada(string id, string motivo) =>
        Escribir(SESION_CERRADA, EventLogEntryType.Information, _textos.T("eventos.sesion_cerrada", id, motivo ?? ""));
    public void ToqueRechazado(string codigo, string quien) =>
        Escribir(TOQUE_RECHAZADO, EventLogEntryType.Warning, _textos.T("eventos.toque_rechazado", codigo, string.IsNullOrEmpty(quien) ? "-" : quien));

    /// <summary>The log is not a reason to fail: a server that will not accept touches over a source it could not
    /// write to would be worse than one that notes it elsewhere.</summary>
    private void Escribir(int id, EventLogEntryType tipo, string texto)
    {
        try
        {
            // A null writer writes nothing and reports nothing.
            _escritor?.Escribir(id, tipo, texto);
        }
        catch (Exception e)
        {
            // Interlocked makes sure only one thread reports the failure, even when several writes
            // fail at once; the flag is never reset while the process runs.
            if (Interlocked.Exchange(ref _avisado, 1) == 0)
                _log?.Nota($"no se puede escribir en el registro de eventos de Windows ({e.Message}); el guardian sigue, y esto no se volvera a decir hasta que arranque otra vez");
        }
    }
}

/// <summary>
/// Writes to the Windows event log under the guardian's own source.
/// </summary>
public class EscritorDeWindows : IEscritorDeEventos
{
    /// <summary>The source the guardian's entries are under. Writing under it needs only the process's own
    /// account; creating it needs an administrator, so the installer does it.</summary>
    public const string ORIGEN = "GolemGuardian";

    /// <summary>The log the source is created in.</summary>
    public const string REGISTRO = "Application";

    /// <summary>Fails when the source is not registered, so that the caller notes it.</summary>
    public void Escribir(int id, EventLogEntryType tipo, string texto)
    {
        // Checked before each write so a missing source shows up as an exception the caller notes
        // once, rather than each write attempting to create the source under an account that
        // cannot.
        if (!EventLog.SourceExists(ORIGEN))
            throw new InvalidOperationException("el origen GolemGuardian no esta registrado");
        EventLog.WriteEntry(ORIGEN, texto, tipo, id);
    }

    /// <summary>Creates the source, for the installer, which runs as administrator.</summary>
    /// <returns>null, or the error's message.</returns>
    public static string RegistrarOrigen()
    {
        try
        {
            // Creating or deleting only when needed makes install and uninstall repeatable; any
            // error comes back as text instead of stopping the installer.
            if (!EventLog.SourceExists(ORIGEN))
                EventLog.CreateEventSource(ORIGEN, REGISTRO);
            return null;
        }
        catch (Exception e)
        {
            return e.Message;
        }
    }

    /// <summary>Removes the source when the guardian is uninstalled.</summary>
    /// <returns>null, or the error's message.</returns>
    public static string QuitarOrigen()
    {
        try
        {
            if (EventLog.SourceExists(ORIGEN))
                EventLog.DeleteEventSource(ORIGEN);
            return null;
        }
        catch (Exception e)
        {
            return e.Message;
        }
    }
}
