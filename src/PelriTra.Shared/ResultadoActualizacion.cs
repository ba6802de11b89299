/*
 * Update outcome: whether anything changed, downloaded and removed file counts, downloaded bytes,
 * and final state.
 */
namespace PelriTra.Shared;

public sealed record ResultadoActualizacion(
    bool Actualizado,
    int Descargados,
    int Eliminados,
    long BytesDescargados,
    EstadoInstalacion Estado);
