/*
 * Checks three rules with the shared Ui data folder: an extension package whose info names
 * "../Escape", ".." or an empty name leaves the data folder's entry count unchanged, a
 * NativeFileSystem narrowed with + and - reports paths below its folder and refuses save-dialog
 * choices outside it, and a TimelapseInterval made from one minute and one hour gives sixty
 * seconds while a zero first span gives zero.
 */
using System.IO.Compression;
using Eto.Forms;
using TimelapseApi;
using Xunit;

namespace Timelapse.Tests
{
    /// <summary>
    /// The rules under the jobs: package names, sub file system paths and estimated intervals.
    /// </summary>
    public class RulesTests
    {
        [Fact]
        public void APackageWhoseNameIsNotAPlainFileNameIsNotInstalled()
        {
            // Created before counting, so whether the install would create this folder cannot
            // change the count.
            Directory.CreateDirectory(Path.Combine(Ui.Data, "ExtensionBinaries"));
            foreach (var name in new[] { "../Escape", "..", "" })
            {
                // Each name gets its own temporary folder, so the packages never overwrite one
                // another.
                var package = Path.Combine(Directory.CreateTempSubdirectory("package").FullName, "bad.tle");
                using (var zip = ZipFile.Open(package, ZipArchiveMode.Create))
                {
                    using (var info = new StreamWriter(zip.CreateEntry("extension_info.json").Open()))
                        info.Write($"{{\"name\":\"{name}\"}}");
                    // An empty dll entry beside the info, so the name is the only thing that
                    // differs between cases.
                    zip.CreateEntry("extension/extension.dll").Open().Dispose();
                }
                // Every file and folder under Ui.Data, at any depth, is counted before and after;
                // the install must leave that count as it was.
                var before = Directory.GetFileSystemEntries(Ui.Data, "*", SearchOption.AllDirectories).Length;
                // InstallExtension returns a task; Wait blocks until it has finished.
                ExtensionLoader.InstallExtension(package).Wait();
                Assert.Equal(before, Directory.GetFileSystemEntries(Ui.Data, "*", SearchOption.AllDirectories).Length);
                // "../Escape" joined below ExtensionBinaries would resolve to Ui.Data/Escape, so
                // that folder must not appear.
                Assert.False(Directory.Exists(Path.Combine(Ui.Data, "Escape")));
            }
        }

        [Fact]
        public void ASubFileSystemKeepsItsPathsAndItsDialogsBelowItsFolder()
        {
            var root = Directory.CreateTempSubdirectory("sub").FullName;
            // Adding "a/b" to a NativeFileSystem narrows it to root/a/b.
            var sub = new NativeFileSystem() + root + "a/b";
            Assert.Equal(root + "/a/b", sub.CurrentDirectory);
            Assert.Equal(root + "/a", (sub - 1).CurrentDirectory);
            // Going up 100 levels stops at "/" rather than failing.
            Assert.Equal("/", (sub - 100).CurrentDirectory);
            sub.CreateDirectory("c");
            Assert.True(Directory.Exists(Path.Combine(root, "a", "b", "c")));

            var messages = new List<string>();
            var chosen = Path.Combine(root, "a", "b", "c", "p.tlnp");
            // Save dialogs get the current value of chosen; anything else shown is taken as a
            // message string and collected.
            Ui.Answer(o =>
            {
                if (o is SaveFileDialog save)
                    save.FileName = chosen;
                else
                    messages.Add((string)o);
                return DialogResult.Ok;
            });
            // The chosen file lies inside root/a/b, so it comes back relative to that folder as
            // "/c/p.tlnp".
            Assert.Equal("/c/p.tlnp", Ui.Do(() => sub.ShowSaveDialog(null, new FileFilter[0])));
            // The second path shares the text root/a/b but lies in the sibling folder bc, so it
            // must be refused as well.
            var outside = new[] { Path.Combine(root, "p.tlnp"), Path.Combine(root, "a", "bc", "p.tlnp") };
            foreach (var name in outside)
            {
                chosen = name;
                Assert.Null(Ui.Do(() => sub.ShowSaveDialog(null, new FileFilter[0])));
            }
            // Each refused path adds exactly one message, in the order tried.
            Assert.Equal(outside.Select(o => $"You can't save file \"{o}\" because it exists outside of \"{root}/a/b\""), messages);
        }

        [Fact]
        public void AnEstimatedIntervalIsTheProjectLengthOverTheVideoLength()
        {
            Assert.Equal(TimeSpan.FromSeconds(60), new TimelapseInterval(TimeSpan.FromMinutes(1), TimeSpan.FromHours(1)).GetTimeSpan());
            Assert.Equal(TimeSpan.Zero, new TimelapseInterval(TimeSpan.Zero, TimeSpan.FromHours(1)).GetTimeSpan());
        }
    }
}
