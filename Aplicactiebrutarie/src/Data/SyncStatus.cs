namespace Aplicactie_brutarie.Data
{
    /// <summary>
    /// Progress of syncing an item; Failed means the sync did not complete.
    /// </summary>
    public enum SyncStatus
    {
        Pending,    // In asteptare de sincronizare
        Syncing,    // Se sincronizeaza
        Synced,     // Sincronizat cu succes
        Failed      // Sincronizare esuata
    }
}
