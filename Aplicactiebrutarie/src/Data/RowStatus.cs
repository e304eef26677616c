namespace Aplicactie_brutarie.Data
{
    /// <summary>
    /// Per-row outcome of validation and duplicate detection before import.
    /// </summary>
    public enum RowStatus
    {
        Valid,      // Gata de import
        Error,      // Validare esuata
        Warning,    // Potential duplicat
        Duplicate   // Duplicat confirmat, in asteptarea rezolutiei
    }
}
