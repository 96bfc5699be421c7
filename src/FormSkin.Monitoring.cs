using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace JournalWork
{
	public partial class FormSkin : MaterialSkin.Controls.MaterialForm
	{
		/// <summary>
		/// Regroups the selected monitoring category's detail rows by class, teacher or school (any
		/// combo text other than "Класс" or "Учитель"), recomputes Value, Total and Percent per
		/// group, rebinds the grid and closes the menu.
		/// </summary>
		private void toolStripComboBox2_SelectedIndexChanged(object sender, EventArgs e)
		{
			// The category is found by the code stored in tabPage26.Tag; if no category matches,
			// val is null and the next line throws.
			MonitoringCategory val = MonitoringCategories.Categories.FirstOrDefault((MonitoringCategory c) => c.Code == (string)tabPage26.Tag);
			IEnumerable<dynamic> list = val.metric.datail;
			Tuple<string, string> tuple = val.GetColumnHeaders();
			object dataSource;
			if (toolStripComboBox2.Text == "Класс")
			{
				var source = list.GroupBy(pet => new
					{
						Name = pet.Name,
						ClassNum = pet.ClassNum,
						Class_ = pet.Class_,
						Tutor = pet.Tutor,
						Subj = pet.Subj
					})
					.Select(b =>
					{
						double value_ = b.Sum(m => (double)m.Value);
						double total_ = b.Sum(m => (double)m.Total);
						if (val.Code == "avg_mark")
						{
							// For average mark the summed marks are averaged over the rows in the
							// group and compared against a maximum of 5, e.g. 4.2 + 3.8 over 2
							// rows gives 4.0 of 5, or 80%.
							value_ /= b.Count();
							total_ = 5.0;
						}
						// Percent is 0 when Total is 0 and capped at 100 when Value exceeds Total,
						// e.g. Value 18, Total 24 gives 75.
						double percent = (total_ == 0.0) ? 0.0 : ((value_ <= total_) ? Math.Round(value_ / total_ * 100.0, 2) : 100.0);
						return new
						{
							Name = b.Key.Name,
							Tutor = b.Key.Tutor,
							Subj = b.Key.Subj,
							Class_ = b.Key.Class_,
							ClassNum = b.Key.ClassNum,
							Value = value_,
							Total = total_,
							Percent = percent
						};
					})
					.OrderBy(x => x.Tutor)
					.ToList<object>();
				dataSource = ToDataTableDynamic(source);
			}
			else if (toolStripComboBox2.Text == "Учитель")
			{
				var source2 = list.GroupBy(pet => new
					{
						Name = pet.Name,
						Tutor = pet.Tutor
					})
					.Select(b =>
					{
						double value_ = b.Sum(m => (double)m.Value);
						double total_ = b.Sum(m => (double)m.Total);
						switch (val.Code)
						{
						case "avg_mark":
						{
							value_ /= b.Count();
							total_ = 5.0;
							break;
						}
						case "knowledge_quality":
						{
							List<dynamic> SubjIds = b.Select(x => x.Subj).Distinct().ToList();
							// Knowledge quality counts distinct students, not marks: a student
							// with only 4s and 5s in the group's subjects counts once, out of all
							// distinct students graded in those subjects.
							value_ = dsSpisok.Where((Spisok m) => m.Name == b.Key.Name && m.Tutor == b.Key.Tutor && SubjIds.Contains(m.Subj)).GroupBy(pet => new
							{
								Student = pet.Student
							}).Count(g => g.All(m => m.ball == 4 || m.ball == 5));
							total_ = dsSpisok.Where((Spisok m) => m.Name == b.Key.Name && m.Tutor == b.Key.Tutor && b.Select(x => x.Subj).ToList().Contains(m.Subj)).GroupBy(pet => new
							{
								Student = pet.Student
							}).Count();
							break;
						}
						case "system_fail":
						{
							List<dynamic> SubjIds = b.Select(x => x.Subj).Distinct().ToList();
							// Unlike the total, the failure count is not limited to the group's
							// subjects; only classes from 5 up are counted on both sides.
							value_ = dsSemestr.Where((Semestr_ m) => m.kod == 11 && m.ClassNum >= 5 && m.Name == b.Key.Name && m.Tutor == b.Key.Tutor).GroupBy(pet => new
							{
								Student = pet.Student
							}).Count();
							total_ = dsSemestr.Where((Semestr_ m) => m.Name == b.Key.Name && m.ClassNum >= 5 && m.Tutor == b.Key.Tutor && SubjIds.Contains(m.Subj)).GroupBy(pet => new
							{
								Student = pet.Student
							}).Count();
							break;
						}
						case "system_absence":
						{
							WeekPeriod weekPeriod = WeekPeriodsGenerator.weeks[monitorWeek.SelectedIndex];
							// Absences are counted for the week chosen in monitorWeek; its
							// SelectedIndex must be a valid index into WeekPeriodsGenerator.weeks
							// or this throws.
							var p = dsLesson.Where((Lesson m) => m.IsoDateTime >= weekPeriod.StartDate && m.IsoDateTime <= weekPeriod.EndDate && m.TeacherName == b.Key.Tutor)
								.GroupBy(pet => new
								{
									TeacherName = pet.TeacherName
								})
								.Select(m =>
								{
									List<long> lessonIds = m.Select((Lesson x) => x.Id).ToList();
									List<long> groupIds = m.Select((Lesson x) => x.GroupId).Distinct().ToList();
									// Total is the number of distinct non-deleted students
									// belonging to any group taught in that week's lessons; groups
									// with null StudentIds are skipped.
									int num = dsStudents.Where((Students x) => !x.Deleted && dsGroup.Where((Group g) => groupIds.Contains(g.Id)).Any((Group g) => g.StudentIds != null && g.StudentIds.Contains(x.Id))).Select((Students x) => x.Id).Distinct().Count();
									total_ = num;
									// Value is the number of distinct students with at least one
									// attendance record of reason 3 on those lessons.
									int num2 = dsAttendance.Where((Attendance sl) => lessonIds.Contains(sl.ScheduleLessonId) && sl.AbsenceReasonId == 3).GroupBy(pet => new
									{
										StudentProfileId = pet.StudentProfileId
									}).Count();
									value_ = num2;
									return new
									{
										Value = value_,
										Total = total_
									};
								})
								.ToList();
							// The per-teacher results are summed back into this group's Value and
							// Total; with no lessons that week both stay 0 and Percent becomes 0.
							value_ = p.Sum(x => x.Value);
							total_ = p.Sum(x => x.Total);
							break;
						}
						}
						double percent = (total_ == 0.0) ? 0.0 : ((value_ <= total_) ? Math.Round(value_ / total_ * 100.0, 2) : 100.0);
						return new
						{
							Name = b.Key.Name,
							Tutor = b.Key.Tutor,
							Value = value_,
							Total = total_,
							Percent = percent
						};
					})
					.OrderBy(x => x.Tutor)
					.ToList<object>();
				dataSource = ToDataTableDynamic(source2);
			}
			else
			{
				var source3 = list.GroupBy(pet => new
					{
						Name = pet.Name
					})
					.Select(b =>
					{
						double value_ = b.Sum(m => (double)m.Value);
						double total_ = b.Sum(m => (double)m.Total);
						switch (val.Code)
						{
						case "avg_mark":
						{
							value_ /= b.Count();
							total_ = 5.0;
							break;
						}
						case "knowledge_quality":
						{
							List<dynamic> SubjIds = b.Select(x => x.Subj).Distinct().ToList();
							value_ = dsSpisok.Where((Spisok m) => m.Name == b.Key.Name && SubjIds.Contains(m.Subj)).GroupBy(pet => new
							{
								Student = pet.Student
							}).Count(g => g.All(m => m.ball == 4 || m.ball == 5));
							total_ = dsSpisok.Where((Spisok m) => m.Name == b.Key.Name && SubjIds.Contains(m.Subj)).GroupBy(pet => new
							{
								Student = pet.Student
							}).Count();
							break;
						}
						case "system_fail":
						{
							List<dynamic> SubjIds = b.Select(x => x.Subj).Distinct().ToList();
							value_ = dsSemestr.Where((Semestr_ m) => m.kod == 11 && m.ClassNum >= 5 && m.Name == b.Key.Name).GroupBy(pet => new
							{
								Student = pet.Student
							}).Count();
							total_ = dsSemestr.Where((Semestr_ m) => m.Name == b.Key.Name && m.ClassNum >= 5 && SubjIds.Contains(m.Subj)).GroupBy(pet => new
							{
								Student = pet.Student
							}).Count();
							break;
						}
						case "system_absence":
						{
							WeekPeriod weekPeriod = WeekPeriodsGenerator.weeks[monitorWeek.SelectedIndex];
							// At school level the week's lessons are not filtered by teacher or by
							// the group key.
							List<Lesson> list2 = dsLesson.Where((Lesson m) => m.IsoDateTime >= weekPeriod.StartDate && m.IsoDateTime <= weekPeriod.EndDate).ToList();
							List<long> lessonIds = (from x in list2
								select x.Id).ToList();
							List<long> groupIds = (from x in list2
								select x.GroupId).Distinct().ToList();
							total_ = dsStudents.Where((Students m) => !m.Deleted && dsGroup.Where((Group g) => groupIds.Contains(g.Id)).Any((Group g) => g.StudentIds != null && g.StudentIds.Contains(m.Id))).Select((Students x) => x.Id).Distinct().Count();
							value_ = dsAttendance.Where((Attendance sl) => lessonIds.Contains(sl.ScheduleLessonId) && sl.AbsenceReasonId == 3).GroupBy(pet => new
							{
								StudentProfileId = pet.StudentProfileId
							}).Count();
							break;
						}
						}
						double percent = (total_ == 0.0) ? 0.0 : ((value_ <= total_) ? Math.Round(value_ / total_ * 100.0, 2) : 100.0);
						return new
						{
							Name = b.Key.Name,
							Value = value_,
							Total = total_,
							Percent = percent
						};
					})
					.ToList<object>();
				dataSource = ToDataTableDynamic(source3);
			}
			monitoringDataGridView.Columns.Clear();
			monitoringDataGridView.CleanFilter();
			monitoringDataGridView.AutoGenerateColumns = true;
			monitoringDataGridView.DataSource = null;
			monitoringDataGridView.DataSource = dataSource;
			// Headers are applied after binding because the columns only exist once the data
			// source is set.
			monitoringFillHeader(tuple, val);
			monitoringDataGridView.CleanFilter();
			monitoringDataGridView.Refresh();
			ToolStripComboBox comboBox = sender as ToolStripComboBox;
			if (comboBox != null)
			{
				// Closes the dropdown explicitly before closing the menu that hosts it.
				comboBox.ComboBox.DroppedDown = false;
			}
			monitoringMenu.Close();
		}
	}
}
