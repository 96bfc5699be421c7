/*
 * Holds one student's fields for the OVZ report as settable properties with no logic. Dates and
 * period lists are kept as ready strings, while ClassNum and StudentId are integers.
 */
namespace JournalWork.Services
{
    /// <summary>Строка отчёта OVZ.</summary>
    public class OvzRow
    {
        public string Name { get; set; }
        public string Class_ { get; set; }
        public int ClassNum { get; set; }
        public string BirthDate { get; set; }
        public string Sex { get; set; }
        public string EnlistedOn { get; set; }
        public string Status { get; set; }
        public string HomeBasedPeriods { get; set; }
        public string PhysGroup { get; set; }
        public string Mentor { get; set; }
        public int StudentId { get; set; }
    }
}
