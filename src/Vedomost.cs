/*
 * Flat row holding a student's mark with its class, tutor, subject, period and academic debt,
 * keeping the mark as text and integer.
 */
namespace JournalWork
{
    public class Vedomost
    {
        public string Class_ { get; set; }
        public int ClassNum { get; set; }
        public string Student { get; set; }
        public string Tutor { get; set; }
        public string Subj { get; set; }
        public string Period { get; set; }
        public string Mark { get; set; }
        public int MarkValue { get; set; }
        public string AcademicDebt { get; set; }
    }
}
