/*
 * Starts FormSkin through Application.Run as Program does, or calls OpenArchive on an unshown
 * form, and checks what reaches the lists and grids. With SkipAuth and JournalFilePath set, the
 * window opens without the login form and loads the archive named in the options. Without them, a
 * login form appears and fails to authorize against an unreachable endpoint, and closing it
 * disposes the main window. Both Run tests end their own window so Application.Run returns, and
 * options are reset in finally blocks because they live in Program's static state.
 */
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace JournalWork.Tests
{
    /// <summary>The main window, started as Program starts it.</summary>
    public class WindowTests
    {
        [Fact]
        public void SkipAuth_OpensTheMainWindowWithTheArchiveFromTheCommandLine()
        {
            string zip = TestArchive.Write(TestArchive.School());
            TestArchive.SetOption("SkipAuth", true);
            TestArchive.SetOption("JournalFilePath", zip);
            try
            {
                var form = new FormSkin();
                bool loginSeen = false;
                int studentsShown = -1;
                form.Shown += (s, e) =>
                {
                    loginSeen = Application.OpenForms.OfType<FormShow>().Any();
                    studentsShown = form.dsStudents.Count;
                    // Closing is posted rather than done here, so it runs after the Shown handlers
                    // finish and then ends Application.Run.
                    form.BeginInvoke(new MethodInvoker(form.Close));
                };
                Application.Run(form);

                Assert.False(loginSeen);
                // Three students, the deleted one included, show that the archive from
                // JournalFilePath was loaded before Shown.
                Assert.Equal(3, studentsShown);
            }
            finally
            {
                TestArchive.SetOption("SkipAuth", false);
                TestArchive.SetOption("JournalFilePath", null);
            }
        }

        [Fact]
        public void WithoutSkipAuth_LoginRefusesAndTheMainWindowCloses()
        {
            var form = new FormSkin();
            FormShow login = null;
            string status = null;
            var timer = new Timer { Interval = 100 };
            timer.Tick += async (s, e) =>
            {
                // The timer polls every 100 ms until the login form exists; once it is found,
                // later ticks return at once.
                if (login != null || (login = Application.OpenForms.OfType<FormShow>().FirstOrDefault()) == null)
                    return;
                timer.Stop();
                // No licence server here: a closed port on this machine stands for it.
                login.API = "http://127.0.0.1:9/api/userinfo";
                login.AcceptButton.PerformClick();
                // Waits at most 100 × 100 ms = 10 s while the login form shows the wait cursor.
                for (int i = 0; i < 100 && login.Cursor == Cursors.WaitCursor; i++)
                    await System.Threading.Tasks.Task.Delay(100);
                status = login.Controls.OfType<Label>().Single(l => l.Name == "lStatus").Text;
                login.Close();
            };
            timer.Start();
            Application.Run(form);
            timer.Dispose();

            Assert.NotNull(login);
            Assert.False(FormShow.Autorized);
            Assert.StartsWith("Ошибка авторизации", status);
            // Closing the login form without authorization ends the run by disposing the main
            // window.
            Assert.True(form.IsDisposed);
        }

        [Fact]
        public void OpenArchive_FillsTheListsFromEveryFileOfTheArchive()
        {
            var form = new FormSkin();
            // The form is never shown, so it is disposed by hand at the end.
            form.OpenArchive(TestArchive.Write(TestArchive.School()));

            Assert.Equal(new System.DateTime(2024, 9, 10), form.AnalysisDate);
            // The deleted pupil is still in dsStudents.
            Assert.Equal(3, form.dsStudents.Count);
            Assert.Equal(100, form.dsStudents[0].Groups.Single().Id);
            Assert.Equal(3, form.dsStudents[0].FinalMarks.Count);
            Assert.Equal(3, form.dsMarks.Count);
            Assert.Equal(5, form.dsLesson.Count);
            Assert.Single(form.dsGroup);
            Assert.Equal(new[] { "АП1", "АП2", "АП3" }, form.dsAttestation.Single().Periods.Select(p => p.Name));
            Assert.Single(form.dsAttendance);
            Assert.Equal(2, form.dsControl.Count);
            Assert.Single(form.Archive.Homework);
            Assert.Single(form.Archive.HomeworkAbsences);
            Assert.Single(form.Archive.Classes);
            Assert.Equal(6, form.Archive.Curricula.Single().Subjects.Single().Hours.Single());
            form.Dispose();
        }

        [Fact]
        public void OpenArchive_AnalysesItAndShowsTheFaultsOfTheCurrentPeriod()
        {
            var form = new FormSkin();
            form.OpenArchive(TestArchive.Write(TestArchive.School()));

            Assert.Equal("АП1", form.CurrentPeriod.ID);
            Assert.Equal(new[] { "АП1" }, form.dsSpisok.Select(s => s.Name).Distinct());
            Assert.Equal(2, form.dsSpisok.Count);
            Assert.Equal(6, form.dsEvent.Count);
            Assert.Empty(form.dsSemestr);
            Assert.Equal(1, form.dsHomework.Single().ball);
            // All five lessons share one building name, so one tutor entry and one building
            // result.
            Assert.Equal("Главный корпус", form.dsTutor.Single().Building);
            Assert.Equal("Главный корпус", form.dsBuilding.Single().Name);
            var grid = (DataGridView)form.Controls.Find("faultsGrid", true).Single();
            // In this data the faults grid has as many rows as dsEvent has entries, 6 each.
            Assert.Equal(6, ((System.Data.DataTable)grid.DataSource).Rows.Count);
            form.Dispose();
        }
    }
}
