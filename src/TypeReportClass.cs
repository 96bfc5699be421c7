namespace JournalWork
{
    /// <summary>
    /// Анализ журнала по урокам: нарушения на уроках и статистика домашних заданий.
    /// </summary>
    public static class TypeReportClass
    {
    }
}
