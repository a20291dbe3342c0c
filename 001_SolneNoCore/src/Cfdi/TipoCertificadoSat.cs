/*
 * Enumerates SAT certificate kinds: Csd, Fiel or Desconocido.
 */
namespace SolneNo.Core.Cfdi;

public enum TipoCertificadoSat
{
  Csd,
  Fiel,
  Desconocido
}
