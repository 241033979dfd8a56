namespace AlmeZo.CALLEDOR.LogProcessor.OfflineBatch
{
    /// <summary>tb_AD_UserSyncJournal.Status of the AD group sync (1 is OU/computer, 2 user sync).</summary>
    public enum EnumJournalCategory
    {
        ADSync = 3,
    }

    /// <summary>tb_AD_UserSyncJournal.Status of the AD group member sync.</summary>
    public enum enumDBLogCode
    {
        JournalCode = 4,
    }
}
