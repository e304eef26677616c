/*
 * Three options for resolving a duplicate: skip it, overwrite it, or create new.
 */
namespace Aplicactie_brutarie.Data
{
    public enum DuplicateResolution
    {
        Skip,
        Overwrite,
        CreateNew
    }
}
