/*
 * Tests project handling in the main window. A new project's .tlnp file sits beside a folder of
 * the same name and stores SectionName. Opening a file brings back its section and interval. The
 * Project dialog saves a fixed interval, shows it again and uses it to pace recording. Frames are
 * numbered from 0.png, and the numbering carries on after reopening. TimelapseInterval converts to
 * and from a pair of lengths. One static MainForm serves all the tests.
 */
using Eto.Forms;
using Newtonsoft.Json.Linq;
using Timelapse.Desktop;
using TimelapseApi;
using Xunit;

namespace Timelapse.Tests
{
    public class ProjectTests
    {
        static readonly MainForm Form = Ui.Start();

        /// <summary>
        /// Frames are stored under the project folder in Sections/&lt;section&gt;; for example,
        /// /t/Trip.tlnp with the default section gives /t/Trip/Sections/Default.
        /// </summary>
        static string Frames(string tlnp, string section = "Default") =>
            Path.Combine(Path.ChangeExtension(tlnp, null), "Sections", section);

        [Fact]
        public void NewProjectWritesItsFileBesideTheProjectFolderAndOpensIt()
        {
            var tlnp = Ui.NewProject(Form);
            Assert.Equal(Path.ChangeExtension(tlnp, null), Form.Instance.Project.ProjectLocation.CurrentDirectory);
            Assert.Equal("Default", (string)JObject.Parse(File.ReadAllText(tlnp))["SectionName"]);
        }

        [Fact]
        public void OpenProjectOpensTheChosenFileWithItsSectionAndInterval()
        {
            // The first project gets the section Evening. Creating a second project in between
            // makes the later Open a real switch back to the first.
            var tlnp = Ui.NewProject(Form, d => Ui.Find<ComboBox>(d).Text = "Evening");
            Ui.NewProject(Form);
            Ui.Answer(o => o is OpenFileDialog open ? Ui.Do(() => { open.FileName = tlnp; return DialogResult.Ok; }) : DialogResult.Cancel);
            Ui.Click(Form, "Open");
            Ui.Until(() => Form.Instance.Project.SectionName == "Evening");
            // The interval was not changed when the project was created, and it reads back as one
            // second.
            Assert.Equal(TimeSpan.FromSeconds(1), (TimeSpan)Form.Instance.Project.Interval);
        }

        [Fact]
        public void AFixedIntervalFromProjectSettingsIsSavedShownAgainAndSetsTheRecordingPace()
        {
            var tlnp = Ui.NewProject(Form);
            TimeSpan shown = TimeSpan.Zero;
            Ui.Answer(o =>
            {
                var dialog = (Dialog)o;
                // The TimeSpanControl is picked by its parent, the Interval tab. "shown" keeps the
                // value the dialog opened with, so the second opening can check that 60 s came
                // back.
                var interval = Ui.Find<TimeSpanControl>(dialog, c => c.Parent is TabPage { Text: "Interval" });
                shown = interval.Value;
                // The stepper value is set before tab 1 is chosen and the interval is set to 60 s.
                // The assertions below expect 60 s, so that is what must be saved.
                Ui.Find<NumericStepper>(interval).Value = 20_000_000;
                Ui.Find<ComboBox>(dialog).Text = "Noon";
                Ui.Find<TabControl>(dialog).SelectedIndex = 1;
                interval.Value = TimeSpan.FromSeconds(60);
                Ui.Button(dialog, "Save").PerformClick();
                return DialogResult.Ok;
            });
            Ui.Click(Form, "Project");
            Ui.Until(() => Form.Instance.Project.SectionName == "Noon");
            Assert.Equal(TimeSpan.FromSeconds(60), Form.Instance.Project.Interval.GetTimeSpan());
            // Opening the project folder from disk through NativeFileSystem checks that the saved
            // file holds 60 seconds, read as a double.
            Assert.Equal(60, (double)TimelapseProject.Open(new NativeFileSystem() + Path.ChangeExtension(tlnp, null)).Interval);
            Ui.Click(Form, "Project");
            Ui.Until(() => shown == TimeSpan.FromSeconds(60));

            // With Real Time off and a 60 s interval, about 1.5 s of recording must leave exactly
            // one frame in the Noon section.
            Ui.Check(Form, "Real Time", false);
            Ui.Check(Form, "Record", true);
            Thread.Sleep(1500);
            Ui.Check(Form, "Record", false);
            Assert.Single(Directory.GetFiles(Frames(tlnp, "Noon")));
        }

        [Fact]
        public void RecordingSavesNumberedFramesAndResumesTheNumberingAfterReopening()
        {
            var tlnp = Ui.NewProject(Form);
            Ui.Check(Form, "Real Time", true);
            Ui.Check(Form, "Record", true);
            // With Real Time on, recording runs continuously. After three frames appear, one more
            // second passes, and any count from 3 to 16 is accepted to allow for the pace.
            Ui.Until(() => Directory.GetFiles(Frames(tlnp)).Length >= 3);
            Thread.Sleep(1000);
            var count = Directory.GetFiles(Frames(tlnp)).Length;
            Assert.InRange(count, 3, 16);

            // Reopening the same file must stop recording and uncheck Record. New frames then
            // carry on from the current count: if there are 7 files, the next one must be 7.png.
            Ui.Answer(o => o is OpenFileDialog open ? Ui.Do(() => { open.FileName = tlnp; return DialogResult.Ok; }) : DialogResult.Cancel);
            Ui.Click(Form, "Open");
            Ui.Until(() => !Form.Instance.Recording);
            Assert.False(Ui.Do(() => Form.ToolBar.Items.OfType<CheckToolItem>().First(i => i.Text == "Record").Checked));
            count = Directory.GetFiles(Frames(tlnp)).Length;
            Ui.Check(Form, "Record", true);
            Ui.Until(() => File.Exists(Path.Combine(Frames(tlnp), $"{count}.png")));
            Ui.Check(Form, "Record", false);
            // Sorted by number, the names must run exactly from 0.png to n-1.png, so no number was
            // skipped or used twice across the reopen.
            Assert.Equal(Enumerable.Range(0, Directory.GetFiles(Frames(tlnp)).Length).Select(i => $"{i}.png"),
                Directory.GetFiles(Frames(tlnp)).Select(Path.GetFileName).OrderBy(n => int.Parse(n.Split('.')[0])));
        }

        [Fact]
        public void AnIntervalKeepsBothLengthsThroughTheTupleRoundTrip()
        {
            // The test converts to and from a tuple of two lengths. For 2 h and 1 min it expects
            // GetTimeSpan to give 120 s, which is 7200 s divided by 60.
            TimelapseInterval interval = (TimeSpan.FromHours(2), TimeSpan.FromMinutes(1));
            (TimeSpan project, TimeSpan video) back = interval;
            Assert.Equal((TimeSpan.FromHours(2), TimeSpan.FromMinutes(1)), back);
            Assert.Equal(TimeSpan.FromSeconds(120), interval.GetTimeSpan());
        }
    }
}
