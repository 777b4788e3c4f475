using System.IO.Compression;
using System.Reflection;
using System.Reflection.Emit;
using Eto.Forms;
using Newtonsoft.Json.Linq;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using TimelapseApi;
using Xunit;

namespace Timelapse.Tests
{
    /// <summary>
    /// Drives the example add-on, packed by its own build; each test starts with it installed and
    /// leaves it removed.
    /// </summary>
    public class AddOnTests : IDisposable
    {
        static readonly string Package = Path.Combine(Root(new DirectoryInfo(AppContext.BaseDirectory)), "examples", "SampleExtension", "bin", "Sample.tle");
        /// <summary>
        /// The last folder name is the add-on's id: the config's deniedOverlayExtensions and the
        /// project's ExtensionData paths below use it.
        /// </summary>
        static readonly string Folder = Path.Combine(Ui.Data, "ExtensionData", "5a3c1d2e-7b4f-4e8a-9c6d-1f2e3a4b5c6d");

        /// <summary>
        /// Climbs from the test output folder to the first parent holding Timelapse.slnx, where the
        /// example's packed Sample.tle is found.
        /// </summary>
        static string Root(DirectoryInfo dir) => File.Exists(Path.Combine(dir.FullName, "Timelapse.slnx")) ? dir.FullName : Root(dir.Parent);

        /// <summary>
        /// xUnit makes a new instance for each test and disposes it after, so every test begins
        /// with Sample installed.
        /// </summary>
        public AddOnTests()
        {
            Directory.CreateDirectory(Path.Combine(Ui.Data, "ExtensionBinaries"));
            ExtensionLoader.InstallExtension(Package).Wait();
        }

        /// <summary>
        /// Directory.Delete throws on a missing folder, so every call needs an install of Sample
        /// before it.
        /// </summary>
        public void Dispose() => Directory.Delete(Path.Combine(Ui.Data, "ExtensionBinaries", "Sample"), true);

        /// <summary>
        /// The add-on counts as loaded when its "Sample Folder" file system is listed.
        /// </summary>
        static bool Has(MainForm form) => Ui.Do(() => form.Gui.FileSystems.Any(f => f.Item2 == "Sample Folder"));

        /// <summary>
        /// Settings > Frame Handler Settings, changed by change, then OK and Save.
        /// </summary>
        static void FrameHandlerSettings(MainForm form, Action<Dialog> change) => Ui.Settings(form, dialog =>
        {
            Ui.Answer(o =>
            {
                change((Dialog)o);
                return DialogResult.Ok;
            });
            Ui.Button(dialog, "Frame Handler Settings").PerformClick();
            Ui.Button(dialog, "Save").PerformClick();
            return DialogResult.Ok;
        });

        [Fact]
        public void InstallFromSettingsAddsTheAddOnAtOnceOrAtTheNextStart()
        {
            foreach (var atOnce in new[] { true, false })
            {
                Dispose();
                // With addExtensionOnInstall false, this form must not gain the add-on, yet the
                // fresh start at the end must load it.
                var form = Ui.Start(config: $"{{\"addExtensionOnInstall\":{atOnce.ToString().ToLower()}}}");
                Assert.False(Has(form));
                Ui.Settings(form, dialog =>
                {
                    Ui.Answer(o => o is OpenFileDialog open ? Ui.Do(() => { open.FileName = Package; return DialogResult.Ok; }) : DialogResult.Cancel);
                    Ui.Button(dialog, "Install Extension").PerformClick();
                    return DialogResult.Cancel;
                });
                // Checked first because, with atOnce false, Has is already false before the
                // install runs.
                Ui.Until(() => File.Exists(Path.Combine(Ui.Data, "ExtensionBinaries", "Sample", "Sample.dll")));
                Ui.Until(() => Has(form) == atOnce);
            }
            Assert.True(Has(Ui.Start()));
        }

        [Fact]
        public void AnAbstractAddOnTypeIsSkippedOnInstallAndAtTheNextStart()
        {
            Ui.Start();
            // The package's one type derives from TimelapseExtension but is abstract, so it cannot
            // be instantiated. Install and the next start must go past it and still load Sample.
            var builder = new PersistedAssemblyBuilder(new AssemblyName("Abstract"), typeof(object).Assembly);
            builder.DefineDynamicModule("Abstract").DefineType("Abstract.Base", TypeAttributes.Public | TypeAttributes.Abstract, typeof(TimelapseExtension)).CreateType();
            var package = Path.Combine(Directory.CreateTempSubdirectory("package").FullName, "abstract.tle");
            using (var zip = ZipFile.Open(package, ZipArchiveMode.Create))
            {
                // 438 deletes ExtensionBinaries/Abstract, the name given in this info file.
                using (var info = new StreamWriter(zip.CreateEntry("extension_info.json").Open()))
                    info.Write("{\"name\":\"Abstract\"}");
                using (var dll = zip.CreateEntry("extension/extension.dll").Open())
                    builder.Save(dll);
            }
            try
            {
                ExtensionLoader.InstallExtension(package, true).Wait();
                Assert.True(Has(Ui.Start()));
            }
            finally
            {
                Directory.Delete(Path.Combine(Ui.Data, "ExtensionBinaries", "Abstract"), true);
            }
        }

        [Fact]
        public void ItsSettingsDialogOpensFromExtensionSettings()
        {
            var form = Ui.Start();
            string title = null;
            Ui.Answer(o => { title = ((Dialog)o).Title; return DialogResult.Ok; });
            Ui.Do(() => Ui.Menu(form, "&Options", "Extension Settings", "Sample", "Sample Settings").PerformClick());
            Ui.Until(() => title == "Sample Settings");
        }

        [Fact]
        public void FrameHandlersMarkAndBlockFramesAsTheSavedPermissionsAllow()
        {
            var form = Ui.Start();
            var tlnp = Ui.NewProject(form);
            var saved = Path.Combine(Path.ChangeExtension(tlnp, null), "Sections", "Default");
            Ui.Check(form, "Real Time", true);
            Ui.Check(form, "Record", true);
            Thread.Sleep(1000);
            // Nothing is saved after a second while the add-on may block frames.
            Assert.Empty(Directory.GetFiles(saved));

            FrameHandlerSettings(form, handlers => Ui.Find<CheckBox>(handlers, c => c.Text == "Allow Block from Recording frame").Checked = false);
            Ui.Until(() => Directory.GetFiles(saved).Length > 0);
            var marked = Image.Load<Rgb24>(Path.Combine(saved, "0.png"));
            // The add-on's mark makes pixel (0,0) white and (1,1) black.
            Assert.Equal((new Rgb24(255, 255, 255), new Rgb24(0, 0, 0)), (marked[0, 0], marked[1, 1]));

            FrameHandlerSettings(form, handlers =>
            {
                var row = Ui.Find<GridView>(handlers).DataStore.Cast<object>().Single();
                row.GetType().GetProperty("OverlayChecked").SetValue(row, false);
            });
            var config = JObject.Parse(File.ReadAllText(Path.Combine(Ui.Data, "config.json")));
            Assert.Equal(Path.GetFileName(Folder), (string)config["deniedOverlayExtensions"].Single());
            // Frames are numbered from 0. With 4 files (0–3), 4.png may still predate the change,
            // so 5.png is awaited.
            var next = Directory.GetFiles(saved).Length + 1;
            Ui.Until(() => File.Exists(Path.Combine(saved, $"{next}.png")));
            Ui.Check(form, "Record", false);
            // With the overlay denied, the frame is left unmarked, so pixel (0,0) is black.
            Assert.Equal(new Rgb24(0, 0, 0), Image.Load<Rgb24>(Path.Combine(saved, $"{next}.png"))[0, 0]);
        }

        [Fact]
        public void ShareExportsWithTheAddOnAndHandsTheFileToItsShareTarget()
        {
            // canBlockFrames false keeps the add-on from blocking the recording.
            var form = Ui.Start(config: "{\"canBlockFrames\":false,\"blankCameraWidth\":8,\"blankCameraHeight\":6}");
            var tlnp = Ui.NewProject(form);
            Ui.Check(form, "Real Time", true);
            Ui.Check(form, "Record", true);
            Ui.Until(() => form.Instance.Project.FrameCount >= 3);
            Ui.Check(form, "Record", false);
            var frames = Ui.Do(() => form.Instance.Project.FrameCount);
            Ui.Answer(o =>
            {
                if (o is SaveFileDialog save)
                {
                    save.FileName = Path.Combine(Path.GetDirectoryName(tlnp), "frames.zip");
                }
                else if (o is Dialog { Title: "Export and Share" } dialog)
                {
                    var lists = dialog.Children.OfType<DropDown>().ToList();
                    lists[0].SelectedIndex = lists[0].DataStore.Cast<object>().ToList().FindIndex(e => e.ToString() == "Export frames (zip)");
                    // The add-on offers exactly one share target.
                    Assert.Equal(new[] { "Copy into the project" }, lists[1].DataStore.Cast<object>().Select(s => s.ToString()));
                    lists[1].SelectedIndex = 0;
                    Ui.Button(dialog, "Export and Share").PerformClick();
                }
                return DialogResult.Ok;
            });
            Ui.Click(form, "Share");
            var shared = Path.Combine(Path.ChangeExtension(tlnp, null), "ExtensionData", Path.GetFileName(Folder), "frames.zip");
            Ui.Until(() => File.Exists(shared));
            // The zip can appear before it is fully written.
            Thread.Sleep(500);
            // Expects one zip entry per recorded frame.
            Assert.Equal(frames, ZipFile.OpenRead(shared).Entries.Count);
        }

        [Fact]
        public void ItsFileSystemClosesTheProjectOnSwitchAndHoldsNewAndOpenedProjects()
        {
            var form = Ui.Start();
            Ui.NewProject(form);
            Ui.Do(() => Ui.Menu(form, "&Options", "File System").Items.OfType<RadioMenuItem>().First(i => i.Text == "Sample Folder").Checked = true);
            // Switching the file system closes the project right away.
            Assert.Null(form.Instance.Project);

            var tlnp = Path.Combine(Folder, "Trip.tlnp");
            Ui.Answer(o =>
            {
                if (o is FileDialog file)
                {
                    file.FileName = tlnp;
                }
                return DialogResult.Ok;
            });
            Ui.Click(form, "New");
            Ui.Until(() => File.Exists(tlnp));
            // Cleared so that Open has to load the project back from the add-on's folder.
            Ui.Do(() => form.Instance.Project = null);
            Ui.Click(form, "Open");
            Ui.Until(() => form.Instance.Project != null);
            // The project directory is the .tlnp path without its extension.
            Assert.Equal(Path.Combine(Folder, "Trip"), form.Instance.Project.ProjectLocation.CurrentDirectory);
        }
    }
}
