namespace Golem;

/// <summary>Si hay algo que se pinte en pantalla. <c>Bloqueado()</c> es estatico en <see cref="Escritorio"/> y no va aqui.</summary>
public interface IEscritorio {
    bool Renderizado();
}
