/*
 * Rebuilds the monitoring grid whenever the grouping choice changes. It finds the current
 * category, groups that category's detail rows by class, by teacher or by name alone, and computes
 * a Value, Total and Percent for each group. Some categories at teacher and name level ignore the
 * summed detail rows and recount from the form's data sets (dsSpisok, dsSemestr, dsLesson,
 * dsStudents, dsGroup, dsAttendance). The result is bound to monitoringDataGridView, headers are
 * filled, and the menu is closed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace JournalWork
{
	public partial class FormSkin : MaterialSkin.Controls.MaterialForm
	{
		private void monitoringGroupBy_SelectedIndexChanged(object sender, EventArgs e)
		{
			// The category is found by the code stored in tabMonitoring.Tag; if no category matches,
			// category is null and the next line throws.
			MonitoringCategory category = MonitoringCategories.Categories.FirstOrDefault((MonitoringCategory c) => c.Code == (string)tabMonitoring.Tag);
			// The rows are dynamic, so their members are resolved at runtime. Each row must expose
			// Name, Tutor, Subj, Value and Total, and the class grouping also needs ClassNum and
			// Class_.
			IEnumerable<dynamic> list = category.metric.detail;
			// The headers are read now but applied only after the grid is rebound.
			Tuple<string, string> tuple = category.GetColumnHeaders();
			object dataSource;
			if (monitoringGroupBy.Text == "Класс")
			{
				var byClass = list.GroupBy(x => new
					{
						Name = x.Name,
						ClassNum = x.ClassNum,
						Class_ = x.Class_,
						Tutor = x.Tutor,
						Subj = x.Subj
					})
					.Select(b =>
					{
						double value_ = b.Sum(m => (double)m.Value);
						double total_ = b.Sum(m => (double)m.Total);
						// For avg_mark, Value becomes the mean of the group's values and Total is
						// fixed at 5. For example, 4.2 and 3.8 give 8.0 / 2 = 4.0, and the percent
						// is 80.
						if (category.Code == "avg_mark")
						{
							value_ /= b.Count();
							total_ = 5.0;
						}
						// A Total of 0 gives 0 percent, a Value above Total is capped at 100, and
						// anything else is rounded to two decimals. For example, 7 of 20 gives 35.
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
				// The anonymous rows are converted to a table so the grid can auto-generate its
				// columns.
				dataSource = ToDataTableDynamic(byClass);
			}
			else if (monitoringGroupBy.Text == "Учитель")
			{
				var byTeacher = list.GroupBy(x => new
					{
						Name = x.Name,
						Tutor = x.Tutor
					})
					.Select(b =>
					{
						double value_ = b.Sum(m => (double)m.Value);
						double total_ = b.Sum(m => (double)m.Total);
						switch (category.Code)
						{
						case "avg_mark":
						{
							value_ /= b.Count();
							total_ = 5.0;
							break;
						}
						case "knowledge_quality":
						{
							// subjNames limits the student count to the subjects that appear in
							// this teacher's detail rows.
							List<dynamic> subjNames = b.Select(x => x.Subj).Distinct().ToList();
							// Knowledge quality counts distinct students, not marks: a student
							// with only 4s and 5s in the group's subjects counts once, out of all
							// distinct students graded in those subjects.
							var byStudent = dsSpisok.Where((Spisok m) => m.Name == b.Key.Name && m.Tutor == b.Key.Tutor && subjNames.Contains(m.Subj)).GroupBy(x => new
							{
								Student = x.Student
							}).ToList();
							// For example, if three students are graded and two have only 4s and
							// 5s, Value is 2, Total is 3 and Percent is 66.67.
							value_ = byStudent.Count(g => g.All(m => m.ball == 4 || m.ball == 5));
							total_ = byStudent.Count;
							break;
						}
						case "system_fail":
						{
							List<dynamic> subjNames = b.Select(x => x.Subj).Distinct().ToList();
							// Value counts distinct students in class 5 or above who have a
							// KodManyTwos record for this name and tutor. Total counts distinct
							// students in class 5 or above for this name and tutor in the subjects
							// listed in subjNames.
							value_ = dsSemestr.Where((Semestr_ m) => m.kod == SemestrPIAS.KodManyTwos && m.ClassNum >= 5 && m.Name == b.Key.Name && m.Tutor == b.Key.Tutor).GroupBy(x => new
							{
								Student = x.Student
							}).Count();
							total_ = dsSemestr.Where((Semestr_ m) => m.Name == b.Key.Name && m.ClassNum >= 5 && m.Tutor == b.Key.Tutor && subjNames.Contains(m.Subj)).GroupBy(x => new
							{
								Student = x.Student
							}).Count();
							break;
						}
						case "system_absence":
						{
							// The week comes from the position selected in monitorWeek.
							WeekPeriod weekPeriod = WeekPeriodsGenerator.weeks[monitorWeek.SelectedIndex];
							// The filter fixes the teacher, so grouping by TeacherName yields at
							// most one group. If the week has no lessons, p is empty and both sums
							// are 0.
							var p = dsLesson.Where((Lesson m) => m.IsoDateTime >= weekPeriod.StartDate && m.IsoDateTime <= weekPeriod.EndDate && m.TeacherName == b.Key.Tutor)
								.GroupBy(x => new
								{
									TeacherName = x.TeacherName
								})
								.Select(m =>
								{
									List<long> lessonIds = m.Select((Lesson x) => x.Id).ToList();
									List<long> groupIds = m.Select((Lesson x) => x.GroupId).Distinct().ToList();
									// Total is the number of distinct non-deleted students listed
									// in any group that had a lesson in the week.
									total_ = dsStudents.Where((Students x) => !x.Deleted && dsGroup.Where((Group g) => groupIds.Contains(g.Id)).Any((Group g) => g.StudentIds != null && g.StudentIds.Contains(x.Id))).Select((Students x) => x.Id).Distinct().Count();
									// Value is the number of distinct student profiles with an
									// absence record of reason 3 in those lessons.
									value_ = dsAttendance.Where((Attendance sl) => lessonIds.Contains(sl.ScheduleLessonId) && sl.AbsenceReasonId == 3).GroupBy(x => new
									{
										StudentProfileId = x.StudentProfileId
									}).Count();
									return new
									{
										Value = value_,
										Total = total_
									};
								})
								.ToList();
							// The lambda above also writes value_ and total_, but these sums
							// overwrite those writes.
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
				dataSource = ToDataTableDynamic(byTeacher);
			}
			else
			{
				// The school-level grouping uses Name only, so each category name becomes a single
				// row.
				var bySchool = list.GroupBy(x => new
					{
						Name = x.Name
					})
					.Select(b =>
					{
						double value_ = b.Sum(m => (double)m.Value);
						double total_ = b.Sum(m => (double)m.Total);
						switch (category.Code)
						{
						case "avg_mark":
						{
							value_ /= b.Count();
							total_ = 5.0;
							break;
						}
						case "knowledge_quality":
						{
							List<dynamic> subjNames = b.Select(x => x.Subj).Distinct().ToList();
							var byStudent = dsSpisok.Where((Spisok m) => m.Name == b.Key.Name && subjNames.Contains(m.Subj)).GroupBy(x => new
							{
								Student = x.Student
							}).ToList();
							value_ = byStudent.Count(g => g.All(m => m.ball == 4 || m.ball == 5));
							total_ = byStudent.Count;
							break;
						}
						case "system_fail":
						{
							List<dynamic> subjNames = b.Select(x => x.Subj).Distinct().ToList();
							value_ = dsSemestr.Where((Semestr_ m) => m.kod == SemestrPIAS.KodManyTwos && m.ClassNum >= 5 && m.Name == b.Key.Name).GroupBy(x => new
							{
								Student = x.Student
							}).Count();
							total_ = dsSemestr.Where((Semestr_ m) => m.Name == b.Key.Name && m.ClassNum >= 5 && subjNames.Contains(m.Subj)).GroupBy(x => new
							{
								Student = x.Student
							}).Count();
							break;
						}
						case "system_absence":
						{
							WeekPeriod weekPeriod = WeekPeriodsGenerator.weeks[monitorWeek.SelectedIndex];
							// Unlike the teacher level, this takes every lesson in the week with
							// no teacher filter.
							List<Lesson> weekLessons = dsLesson.Where((Lesson m) => m.IsoDateTime >= weekPeriod.StartDate && m.IsoDateTime <= weekPeriod.EndDate).ToList();
							List<long> lessonIds = (from x in weekLessons
								select x.Id).ToList();
							List<long> groupIds = (from x in weekLessons
								select x.GroupId).Distinct().ToList();
							total_ = dsStudents.Where((Students m) => !m.Deleted && dsGroup.Where((Group g) => groupIds.Contains(g.Id)).Any((Group g) => g.StudentIds != null && g.StudentIds.Contains(m.Id))).Select((Students x) => x.Id).Distinct().Count();
							value_ = dsAttendance.Where((Attendance sl) => lessonIds.Contains(sl.ScheduleLessonId) && sl.AbsenceReasonId == 3).GroupBy(x => new
							{
								StudentProfileId = x.StudentProfileId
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
				dataSource = ToDataTableDynamic(bySchool);
			}
			// Columns are cleared and DataSource is reset to null so that columns are regenerated
			// for the new row shape, since the three groupings expose different fields.
			monitoringDataGridView.Columns.Clear();
			monitoringDataGridView.CleanFilter();
			monitoringDataGridView.AutoGenerateColumns = true;
			monitoringDataGridView.DataSource = null;
			monitoringDataGridView.DataSource = dataSource;
			// Headers are filled after binding because the generated columns exist only from that
			// point.
			monitoringFillHeader(tuple, category);
			monitoringDataGridView.CleanFilter();
			monitoringDataGridView.Refresh();
			// Only a ToolStripComboBox sender has its dropdown closed; any other sender skips
			// straight to closing the menu.
			ToolStripComboBox comboBox = sender as ToolStripComboBox;
			if (comboBox != null)
			{
				comboBox.ComboBox.DroppedDown = false;
			}
			monitoringMenu.Close();
		}
	}
}
