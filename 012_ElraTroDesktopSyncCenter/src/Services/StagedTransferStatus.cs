namespace ElraTro.Desktop.SyncCenter.Services
{
    /// <summary>
    /// Счётная статусная моделька для StagedTransfer.
    /// </summary>
    public enum StagedTransferStatus
    {
        /// <summary>Выгружен в ЭРП, но еще не загружен, только сделана запись о том, что выгрузился.</summary>
        Received = 0,

        /// <summary>Загружен в ЭРП, но еще не сохранен.</summary>
        ImportedToErp = 1,

        /// <summary>Сохранен в ЭРП, но еще не отправлен в учетную базу 1С.</summary>
        SavedInErp = 2,

        /// <summary>Завершен: в учетной базе 1С создан соответствующий документ.</summary>
        Completed = 3,

        /// <summary>Отозван пользователем (из очереди выгрузки в ЭРП, или на доработку).</summary>
        Withdrawn = 4
    }
}
