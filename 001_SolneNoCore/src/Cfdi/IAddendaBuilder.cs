/*
 * Contract for builders that turn key/value data into addenda content, each identified by Nombre.
 */
namespace SolneNo.Core.Cfdi;

/// <summary>Construye el contenido de una addenda a partir de datos clave/valor.</summary>
public interface IAddendaBuilder
{
  string Nombre { get; }

  string Construir(IReadOnlyDictionary<string, string> datos);
}
