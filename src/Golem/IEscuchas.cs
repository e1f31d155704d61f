using System.Collections.Generic;

namespace Golem;

/// <summary>Los puertos TCP en los que ya escucha algo en esta maquina.</summary>
public interface IEscuchas
{
    ISet<int> Ocupados();
}
