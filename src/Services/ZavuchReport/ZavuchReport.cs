using System;
using System.Collections.Generic;

namespace JournalWork.Services.ZavuchReport {
    public class ZavuchRow {
        public string ClassUnitName { get; set; }
        public string SubjectName { get; set; }
        public string TeacherName { get; set; }
        public string Building { get; set; }
        public bool IsNdo { get; set; }
        /// <summary>
        /// Each instance starts with its own empty list, so callers can add remarks without a null
        /// check.
        /// </summary>
        public List<string> Remarks { get; set; } = new List<string>();
    }

    public class ZavuchReport {
        public int Parallel { get; set; }
        public string Building { get; set; }
        public List<string> ClassUnits { get; set; } = new List<string>();
        /// <summary>
        /// Set when the object is constructed: the local date with the time at midnight.
        /// </summary>
        public DateTime ReportDate { get; set; } = DateTime.Today;
        public string ReviewerName { get; set; } = "Петрова А.А.";
        public string SchoolName { get; set; } = "Образовательное учреждение «Пример»";
        public List<ZavuchRow> Rows { get; set; } = new List<ZavuchRow>();
        public List<ZavuchRow> NdoRows { get; set; } = new List<ZavuchRow>();
        /// <summary>
        /// Each category maps to a set, so adding the same conclusion twice keeps one copy; keys
        /// use the default case-sensitive string comparer.
        /// </summary>
        public Dictionary<string, HashSet<string>> ConclusionsByCategory { get; set; } = new Dictionary<string, HashSet<string>>();
    }
}
