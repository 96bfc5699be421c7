using System;
using System.Collections.Generic;
using System.Linq;

namespace JournalWork
{
    /// <summary>Чистая логика «Отсутствия в периоде»: кто из учеников не имел
    /// итоговой оценки в периоде, вычисляется как множество.</summary>
    public static class PeriodPresence
    {
        /// <summary>Ученики, не имеющие итоговой строки за <paramref name="periodId"/>
        /// и не имеющие ни одной предметной оценки (<paramref name="studentIdsWithMarks"/> —
        /// их Students.id). Если итоговых за период нет ни у кого — множество пустое.</summary>
        public static HashSet<int> StudentsNotInPeriod(
            IEnumerable<Students> students, int periodId,
            ICollection<long> studentIdsWithMarks)
        {
            HashSet<int> result = new HashSet<int>();

            List<Students> list = (students ?? Enumerable.Empty<Students>()).Where(s => s != null).ToList();

            // Если ни у кого нет этой итоговой — загрузка не дошла, не ругаемся на всех.
            if (!list.Any(s => HasFinal(s, periodId)))
                return result;

            foreach (Students s in list)
            {
                if (HasFinal(s, periodId))
                    continue;

                // Students with at least one subject mark are not counted as absent even without a
                // final mark.
                if (studentIdsWithMarks != null && studentIdsWithMarks.Contains(s.Id))
                    continue;

                result.Add(s.Id);
            }

            return result;
        }

        /// <summary>Показываемый итог ученика за период: если итоговой нет и она не
        /// помечена как «без оценки» — в открытом периоде при наличии оценок
        /// берётся расчётный балл (1–5). Иначе — итоговая как есть.</summary>
        public static int SpisokBall(int finalBall, bool isNoMark, int calcBall,
            int marksCount, bool periodOpen)
        {
            // A set final mark, or one flagged as no mark, is returned unchanged, even when it is
            // 0.
            if (finalBall != 0 || isNoMark)
                return finalBall;

            // The calculated mark is shown only in an open period, with marks present and a value
            // 1–5; otherwise 0 stays.
            if (periodOpen && marksCount > 0 && calcBall >= 1 && calcBall <= 5)
                return calcBall;

            return finalBall;
        }

        /// <summary>Триместр ли период: "ТР" в названии — триместр, "СЕМ"/"ПОЛУГОД" —
        /// нет; иначе по длине периода (меньше 110 дней).</summary>
        public static bool IsTrimester(string name, DateTime begin, DateTime end)
        {
            string n = (name ?? "").ToUpperInvariant();

            // Name checks run before the length check, so a name containing "ТР" is a trimester
            // whatever its dates, unless it names a semester ("СЕМЕСТР" itself ends in "ТР").
            if (n.Contains("ТР") && !n.Contains("СЕМ"))
                return true;

            if (n.Contains("СЕМ") || n.Contains("ПОЛУГОД"))
                return false;

            if (begin == DateTime.MinValue || end <= begin)
                return false;

            // E.g. a 90-day period is a trimester, a 120-day one is not.
            return (end - begin).TotalDays < 110;
        }

        static bool HasFinal(Students s, int periodId)
        {
            return s.FinalMarks != null &&
                s.FinalMarks.Any(fm => fm.AttestationPeriodId == periodId);
        }
    }
}
