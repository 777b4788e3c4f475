/*
 * Exercises the file picker that the native file system uses when useCustomFilePickerForNativeFS
 * is on. New and Open go through it, and it asks before overwriting an existing project file. It
 * lists folders and filtered files, creates a folder only when one is named, and returns a chosen
 * folder. Both tests share one MainForm that is started once, so whichever test runs second sees
 * the project state the other left. Each test sets its own dialog callback before clicking.
 */
using System.Reflection;
using Eto.Forms;
using Xunit;

namespace Timelapse.Tests
{
    /// <summary>
    /// The built-in file picker, used for the native file system when the setting is on.
    /// </summary>
    public class PickerTests
    {
        /// <summary>
        /// xUnit makes a new instance for every test, so the Lazy makes sure the form is started
        /// only once. The config turns the picker on and uses an 8 by 6 blank camera.
        /// </summary>
        static readonly Lazy<MainForm> Started = new(() => Ui.Start(config: "{\"useCustomFilePickerForNativeFS\":true,\"blankCameraWidth\":8,\"blankCameraHeight\":6}"));

        readonly MainForm Form = Started.Value;

        /// <summary>
        /// Types the folder into the path box and presses Enter, as a person would.
        /// </summary>
        static void GoTo(Dialog picker, string folder)
        {
            var path = Ui.Find<TextBox>(picker);
            path.Text = folder;
            // OnKeyDown is protected on Eto's Control, so reflection calls it with an Enter
            // key-down; this runs the handler that a real key press would.
            typeof(Control).GetMethod("OnKeyDown", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(path, new object[] { new KeyEventArgs(Keys.Enter, KeyEventType.KeyDown) });
        }

        /// <summary>
        /// The name box is told apart from the path box by its "Filename" placeholder.
        /// </summary>
        static TextBox FileName(Dialog picker) => Ui.Find<TextBox>(picker, t => t.PlaceholderText == "Filename");

        [Fact]
        public void NewAndOpenProjectGoThroughThePickerWhichAsksBeforeOverwriting()
        {
            var folder = Directory.CreateTempSubdirectory("picker").FullName;
            var messages = new List<string>();
            // The callback returns this value for every message. It starts as Cancel, so the
            // second New refuses to overwrite and Project stays null; it is then set to Ok, so the
            // third New overwrites.
            var overwrite = DialogResult.Cancel;
            Ui.Answer(o =>
            {
                if (o is string message)
                {
                    messages.Add(message);
                    return overwrite;
                }
                var dialog = (Dialog)o;
                if (dialog.Title is "Save File" or "Open File")
                {
                    GoTo(dialog, folder);
                    FileName(dialog).Text = "Trip.tlnp";
                    Ui.Button(dialog, dialog.Title == "Save File" ? "Save" : "Open").PerformClick();
                }
                return DialogResult.Ok;
            });
            Ui.Click(Form, "New");
            var tlnp = Path.Combine(folder, "Trip.tlnp");
            Ui.Until(() => Form.Instance.Project != null && File.Exists(tlnp));
            // The first New found no Trip.tlnp, so nothing was asked.
            Assert.Empty(messages);

            // Clearing Project lets the next New or Open be seen by Project becoming non-null
            // again.
            Ui.Do(() => Form.Instance.Project = null);
            Ui.Click(Form, "New");
            Assert.Equal(new[] { $"Do you want to overwrite {tlnp}" }, messages);
            Assert.Null(Form.Instance.Project);
            overwrite = DialogResult.Ok;
            Ui.Click(Form, "New");
            Ui.Until(() => Form.Instance.Project != null);

            Ui.Do(() => Form.Instance.Project = null);
            Ui.Click(Form, "Open");
            // Opening Trip.tlnp gives a project whose directory is the file's path without its
            // extension, the Trip folder beside it.
            Ui.Until(() => Form.Instance.Project?.ProjectLocation.CurrentDirectory == Path.Combine(folder, "Trip"));
        }

        [Fact]
        public void ThePickerListsFoldersAndFilteredFilesCreatesNamedFoldersOnlyAndPicksFolders()
        {
            var folder = Directory.CreateTempSubdirectory("picker").FullName;
            File.WriteAllText(Path.Combine(folder, "a.tlnp"), "{}");
            File.WriteAllText(Path.Combine(folder, "b.txt"), "");
            Directory.CreateDirectory(Path.Combine(folder, "Shots"));
            var messages = new List<string>();
            IEnumerable<string> listed = null, filters = null;
            Ui.Answer(o =>
            {
                if (o is string message)
                {
                    messages.Add(message);
                    return DialogResult.Ok;
                }
                var picker = (Dialog)o;
                // Going to the missing folder first produces the "does not exist" message. The
                // first Create Folder click, with no name typed, produces "Please type Filename"
                // and creates nothing; the second click creates New.
                GoTo(picker, Path.Combine(folder, "Missing"));
                GoTo(picker, folder);
                listed = Ui.Find<GridView>(picker).DataStore.Cast<object>().Select(f => (string)f.GetType().GetProperty("Name").GetValue(f)).ToList();
                filters = Ui.Find<DropDown>(picker).Items.Select(i => i.Text).ToList();
                Ui.Button(picker, "Create Folder").PerformClick();
                FileName(picker).Text = "New";
                Ui.Button(picker, "Create Folder").PerformClick();
                return DialogResult.Cancel;
            });
            Ui.Click(Form, "Open");
            // b.txt is left out because the only filter is Timelapse Project.
            Assert.Equal(new[] { "Shots", "a.tlnp" }, listed);
            Assert.Equal(new[] { "Timelapse Project" }, filters);
            Assert.Equal(new[] { $"The folder \"{folder}/Missing\" does not exist", "Please type Filename" }, messages);
            // Only Shots and the named New exist, so the click with no name made no folder.
            Assert.Equal(new[] { "New", "Shots" }, Directory.GetDirectories(folder).Select(Path.GetFileName).Order());

            Ui.Answer(o =>
            {
                var picker = (Dialog)o;
                GoTo(picker, folder);
                listed = Ui.Find<GridView>(picker).DataStore.Cast<object>().Select(f => (string)f.GetType().GetProperty("Name").GetValue(f)).ToList();
                FileName(picker).Text = "Shots";
                Ui.Button(picker, "Open").PerformClick();
                return DialogResult.Ok;
            });
            // ShowDirectoryDialog returns the current folder joined with the name typed. Its
            // listing holds only the folders New and Shots, with neither file.
            Assert.Equal(Path.Combine(folder, "Shots"), Ui.Do(() => Form.Gui.CurrentFileSystem.ShowDirectoryDialog(Form)));
            Assert.Equal(new[] { "New", "Shots" }, listed.Order());
        }
    }
}
