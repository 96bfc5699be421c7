namespace JournalWork
{
    /// <summary>
    /// Анализ журнала по аттестационным периодам: периоды, итоги учеников, нарушения за период.
    /// </summary>
    public static class SemestrPIAS
    {
    }
}
