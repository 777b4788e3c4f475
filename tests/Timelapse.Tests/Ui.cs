/*
 * Test helpers around one Eto application shared by every test. The static constructor points
 * XDG_CONFIG_HOME at a temporary folder, starts the application on a background thread and waits
 * for Initialized. Do runs work on that thread and hands back the result. Start writes config.json
 * and calls Program.Start there, with dialogs answered through StandIn.Answer. Until polls from
 * the test thread. Since the application and data folder are shared, parallel test runs are turned
 * off for the whole assembly.
 */
using Eto.Forms;
using Xunit;
using StandIn = Eto.GtkSharp.Platform;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Timelapse.Tests
{
    /// <summary>
    /// Runs the stand-in platform's application on a thread of its own, with the data folder in a
    /// temporary folder, and starts the real MainForm on it as Program does.
    /// </summary>
    static class Ui
    {
        public static readonly string Temp = Directory.CreateTempSubdirectory("timelapse-tests").FullName;
        /// <summary>
        /// Data sits directly under Temp, the folder XDG_CONFIG_HOME is set to.
        /// </summary>
        public static readonly string Data = Path.Combine(Temp, "TimelapseNow");
        static Application app;

        static Ui()
        {
            // Set before the application is created, so anything read while it starts sees Temp.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Temp);
            Directory.CreateDirectory(Data);
            var ready = new ManualResetEventSlim();
            Application? created = null;
            new Thread(() =>
            {
                // The application is built on this thread, so its Run loop and every Invoke use
                // it.
                created = new Application(Eto.Platform.Detect);
                created.Initialized += (_, _) => ready.Set();
                created.Run();
            }) { IsBackground = true }.Start();
            // Waiting here ensures created was assigned on the other thread before it is read.
            ready.Wait();
            app = created!;
        }

        public static T Do<T>(Func<T> work)
        {
            // Invoke blocks until work has run, so result is always overwritten before it is
            // returned.
            T result = default!;
            app.Invoke(() => result = work());
            return result;
        }

        public static void Do(Action work) => app.Invoke(work);

        /// <summary>
        /// Writes config.json (tiny blank frames unless given) and starts the window; answer plays
        /// the person at the screen.
        /// </summary>
        public static MainForm Start(Func<object, DialogResult>? answer = null, string? config = null)
        {
            // Without a config, blank frames are 8×6.
            File.WriteAllText(Path.Combine(Data, "config.json"), config ?? "{\"blankCameraWidth\":8,\"blankCameraHeight\":6}");
            // The answer is set before Program.Start so that dialogs shown during start are
            // answered too.
            StandIn.Answer = answer;
            return Do(() =>
            {
                var form = Program.Start(Array.Empty<string>());
                form.Show();
                return form;
            });
        }

        public static void Answer(Func<object, DialogResult>? answer) => StandIn.Answer = answer;

        public static void Until(Func<bool> done, int seconds = 30)
        {
            // Polls every 50 ms and fails with "timed out" once the deadline (30 seconds by
            // default) passes; done is called on the test thread, not through Do.
            var end = DateTime.Now.AddSeconds(seconds);
            while (!done())
            {
                Assert.True(DateTime.Now < end, "timed out");
                Thread.Sleep(50);
            }
        }

        /// <summary>
        /// First throws when no child matches.
        /// </summary>
        public static T Find<T>(Container window, Func<T, bool>? match = null) where T : Control =>
            window.Children.OfType<T>().First(c => match == null || match(c));

        public static Button Button(Container window, string text) => Find<Button>(window, b => b.Text == text);

        /// <summary>
        /// OnClick raises the toolbar item's click as if it were pressed.
        /// </summary>
        public static void Click(MainForm form, string toolbarText) => Do(() =>
            form.ToolBar.Items.First(i => i.Text == toolbarText).OnClick(EventArgs.Empty));

        public static void Check(MainForm form, string toolbarText, bool value) => Do(() =>
            form.ToolBar.Items.OfType<CheckToolItem>().First(i => i.Text == toolbarText).Checked = value);

        /// <summary>
        /// path[0] picks a top-level menu and each further text goes one level deeper; a missing
        /// level throws. It is not wrapped in Do, so callers run it on the UI thread.
        /// </summary>
        public static ButtonMenuItem Menu(MainForm form, params string[] path)
        {
            var item = form.Menu.Items.OfType<ButtonMenuItem>().First(i => i.Text == path[0]);
            foreach (var text in path.Skip(1))
            {
                item = item.Items.OfType<ButtonMenuItem>().First(i => i.Text == text);
            }
            return item;
        }

        /// <summary>
        /// Options > Extension Settings > Timelapse > Settings, its dialog handed to answer.
        /// </summary>
        public static void Settings(MainForm form, Func<Dialog, DialogResult> answer)
        {
            // Every dialog shown is cast to Dialog, so any other kind of object would throw.
            Answer(o => answer((Dialog)o));
            Do(() => Menu(form, "&Options", "Extension Settings", "Timelapse", "Settings").PerformClick());
        }

        /// <summary>
        /// A new project through the toolbar's New, its save dialog and its settings answered.
        /// </summary>
        public static string NewProject(MainForm form, Action<Dialog>? settings = null)
        {
            // Each project gets a fresh temporary folder.
            var tlnp = Path.Combine(Directory.CreateTempSubdirectory("project").FullName, "Timelapse.tlnp");
            Answer(o =>
            {
                if (o is SaveFileDialog save)
                {
                    save.FileName = tlnp;
                    return DialogResult.Ok;
                }
                // Anything that is not the save dialog is treated as the settings dialog.
                settings?.Invoke((Dialog)o);
                return DialogResult.Ok;
            });
            Click(form, "New");
            // Waits for both the instance's project and the written file.
            Until(() => form.Instance.Project != null && File.Exists(tlnp));
            return tlnp;
        }
    }
}
