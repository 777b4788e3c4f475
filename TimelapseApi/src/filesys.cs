/*
 * Provides a file-system abstraction with a System.IO-backed implementation, a forwarding wrapper
 * and an in-app Eto file picker that browses any implementation. TimelapseFileSystem defines
 * primitives whose listing hooks return full paths, which the public GetFiles and GetDirectories
 * cut down to bare names, so CombinePath is used throughout to rebuild full '/'-separated paths.
 * The base ShowOpenDialog, ShowSaveDialog and ShowDirectoryDialog run OpenDialog modally against
 * the calling file system. NativeFileSystem overrides them to use the platform's dialogs unless
 * its Api model asks for the custom picker. Protect forwards every primitive and dialog call to
 * the file system it wraps.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace TimelapseApi {

    /// <summary>
    /// Modal picker that browses a TimelapseFileSystem and returns the chosen paths as its Result.
    /// The current folder is held only in the path text box, and the grid is rebuilt from it by
    /// ListDirectory. Filters must be filled before the dialog is shown, because OnShown copies
    /// them into the extension drop-down.
    /// </summary>
    internal class OpenDialog : Eto.Forms.Dialog<string[]>
    {
        /// <summary>
        /// Raw resource streams for the two icons; kept so OnClosed can dispose them after the
        /// bitmaps built from them.
        /// </summary>
        Stream[] Icons ;
        Eto.Forms.Button upBtn;
        Eto.Forms.TextBox path;
        private Eto.Forms.GridView<OpenFile> view;
        private Eto.Forms.DropDown extPick;
        /// <summary>
        /// Data store of the grid; clearing and refilling it is what refreshes the visible listing.
        /// </summary>
        System.Collections.ObjectModel.ObservableCollection<OpenFile> Files;
        /// <summary>
        /// Index 0 is the folder bitmap and index 1 the file bitmap, as ListDirectory uses them.
        /// </summary>
        private Eto.Drawing.Image[] imgs;
        private DialogType Type;

        /// <summary>
        /// Loads the folder icon into slot 0 and the file icon into slot 1; a slot stays null when
        /// its resource is not found.
        /// </summary>
        static Stream[] GetIcons()
        {
            var iconlist = new Stream[2];
            var assembly = System.Reflection.Assembly.GetExecutingAssembly();
            if (assembly != null)
            {
                Stream s = null;

                s = assembly.GetManifestResourceStream("TimelapseApi.Assets.directory.png");
                if (s != null) iconlist[0] = s;

                s = assembly.GetManifestResourceStream("TimelapseApi.Assets.file.png");
                if (s != null) iconlist[1] = s;


            }

            return iconlist;
        }

        public List<Eto.Forms.FileFilter> Filters { get; set; }

        public OpenDialog(TimelapseFileSystem fs, OpenDialog.DialogType type)
        {
            Icons = GetIcons();

            upBtn = new Eto.Forms.Button();
            path = new Eto.Forms.TextBox();
            view = new Eto.Forms.GridView<OpenFile>();
            Files = new System.Collections.ObjectModel.ObservableCollection<OpenFile>();
            imgs = new Eto.Drawing.Image[2];

            Eto.Forms.Button cancelbtn = new Eto.Forms.Button() { Text = "Cancel" };
            // Cancel returns an empty array, which the ShowSave and ShowDirectory helpers turn
            // into null.
            cancelbtn.Click += delegate { Result = new string[] { }; Close(); };

            Eto.Forms.TextBox filename = new Eto.Forms.TextBox();
            filename.PlaceholderText = "Filename";
            Eto.Forms.Button createbtn = new Eto.Forms.Button() { Text = "Create Folder" };
            // Creates a subfolder named by the filename box inside the current folder, then
            // relists so the new folder appears.
            createbtn.Click += delegate
            {
                if (string.IsNullOrWhiteSpace(filename.Text))
                {
                    Eto.Forms.MessageBox.Show("Please type Filename", Eto.Forms.MessageBoxType.Information);
                    return;
                }
                fs.CreateDirectory(TimelapseFileSystem.CombinePath(Directory, filename.Text));
                ListDirectory();
            };

            extPick = new Eto.Forms.DropDown();

            Type = type;
            Filters = new List<Eto.Forms.FileFilter>();
            Title = Type switch
            {
                DialogType.Open => "Open File",
                DialogType.Save => "Save File",
                _ => "Open Directory"
            };
            // Typing in the path box changes Directory at once but the grid only follows after
            // Enter.
            path.KeyDown += (object sender, Eto.Forms.KeyEventArgs e) =>
            {
                if (e.Key == Eto.Forms.Keys.Enter) ListDirectory();
            };
            upBtn.Text = "Up";

            // When the current folder has no parent, GetDirectoryName gives null or an empty
            // string and the dialog stays where it is.
            upBtn.Click += delegate {
                var up = Path.GetDirectoryName(Directory);
                if (!string.IsNullOrWhiteSpace(up))
                {
                    Directory = up;
                    ListDirectory();
                }
            };
            Resizable = true;
            Width = 640;
            Height = 480;

            imgs[0] = new Eto.Drawing.Bitmap(Icons[0]);
            imgs[1] = new Eto.Drawing.Bitmap(Icons[1]);

            // Starts at the root; callers set Directory after construction to begin elsewhere.
            Directory = "/";
            // Stays the Result if the dialog is closed without any button, so callers get an empty
            // array rather than null.
            this.Result = Array.Empty<string>();

            FileSystem = fs;

            this.MultiSelect = false;

            view.DataStore = Files;
            // The cells bind to the OpenFile properties "Icon" and "Name" by string, so renaming
            // those properties breaks the grid silently.
            view.Columns.Add(new Eto.Forms.GridColumn()
            {
                DataCell = new Eto.Forms.ImageViewCell("Icon")
            });
            view.Columns.Add(new Eto.Forms.GridColumn()
            {
                HeaderText = "Name",
                DataCell = new Eto.Forms.TextBoxCell("Name"),
                Editable = false
            });
            // Mirrors the selection into the filename box, joining several names with commas; the
            // OK handler prefers the selection over that text.
            view.SelectedItemsChanged += delegate
            {

                List<string> filenames = new();
                foreach (var v in view.SelectedItems) filenames.Add(v.Name);
                filename.Text = string.Join(',', filenames);
            };

            // Double-clicking a file picks it at once (after an overwrite prompt in Save mode);
            // double-clicking a folder opens it, even in Directory mode.
            view.CellDoubleClick += (object sender, Eto.Forms.GridCellMouseEventArgs e) =>
            {
                var openFile = (OpenFile)e.Item;
                if (openFile.IsFile)
                {
                    if (this.Type == DialogType.Save && Eto.Forms.MessageBox.Show($"Do you want to overwrite {openFile.Path}", Eto.Forms.MessageBoxButtons.OKCancel, Eto.Forms.MessageBoxType.Question, Eto.Forms.MessageBoxDefaultButton.OK) != Eto.Forms.DialogResult.Ok) return;

                    Result = new string[] { openFile.Path };
                    this.Close();
                    return;
                }
                Directory = openFile.Path;
                ListDirectory();
            };

            var ok = new Eto.Forms.Button { Text = Type == DialogType.Save ? "Save" : "Open" };
            // Chooses a result in priority order: the grid selection, then the typed name, then
            // (Directory mode only) the current folder. Any path that cannot be satisfied returns
            // without closing, so the dialog stays open.
            ok.Click += delegate
            {
                if (Type == DialogType.Directory)
                {
                    // In Directory mode the grid holds only folders, so a selected item is always
                    // a folder.
                    if (view.SelectedItems.Any())
                    {
                        Result = new string[] { view.SelectedItem.Path };
                        this.Close();
                        return;
                    }

                    // A typed name that is not an existing subfolder falls through to choosing the
                    // current folder itself.
                    if (!string.IsNullOrWhiteSpace(filename.Text))
                    {
                        if (!FileSystem.DirectoryExists(Directory)) return;
                        var p = TimelapseFileSystem.CombinePath(Directory, filename.Text);
                        if (FileSystem.DirectoryExists(p)) {
                            Result = new string[] { p };
                            this.Close();
                            return;
                        }
                    }

                    if (FileSystem.DirectoryExists(Directory))
                    {
                        Result = new string[] { Directory };
                        this.Close();
                        return;
                    }
                }
                else
                {
                    if (view.SelectedItems.Any())
                    {
                        // A single folder in the selection, or a declined overwrite prompt for any
                        // file, cancels the whole choice.
                        List<string> selectedItems = new();
                        foreach (var vs in view.SelectedItems) {
                            if (!vs.IsFile) return;
                            if (Type == DialogType.Save && FileSystem.FileExists(vs.Path) && Eto.Forms.MessageBox.Show($"Do you want to overwrite {vs.Path}", Eto.Forms.MessageBoxButtons.OKCancel, Eto.Forms.MessageBoxType.Question, Eto.Forms.MessageBoxDefaultButton.OK) != Eto.Forms.DialogResult.Ok) return;
                            selectedItems.Add(vs.Path);
                        }

                        Result = selectedItems.ToArray();
                        this.Close();
                        return;
                    }
                    // For example Directory "/videos" and typed "clip.mp4" give
                    // "/videos/clip.mp4"; Open needs that file to exist, Save asks before
                    // replacing it.
                    if (!string.IsNullOrWhiteSpace(filename.Text))
                    {
                        var path = TimelapseFileSystem.CombinePath(Directory, filename.Text);
                        
                        if (!FileSystem.DirectoryExists(Directory)) return;

                        if (Type == DialogType.Open)
                        {
                            if (FileSystem.FileExists(path))
                            {
                                Result = new string[] { path };
                                this.Close();
                            }
                        }
                        else if(Type == DialogType.Save)
                        {
                            if (FileSystem.FileExists(path) && Eto.Forms.MessageBox.Show($"Do you want to overwrite {path}", Eto.Forms.MessageBoxButtons.OKCancel, Eto.Forms.MessageBoxType.Question, Eto.Forms.MessageBoxDefaultButton.OK) != Eto.Forms.DialogResult.Ok) return;

                            Result = new string[] { path };
                            this.Close();
                        }
                        
                    }
                }
            };

            // Rows from top to bottom: Up and path; Create Folder, filename and the extension
            // picker (left out in Directory mode); Cancel and OK; then the grid, which takes the
            // spare space.
            var layout = new Eto.Forms.DynamicLayout();
            layout.BeginVertical();
            layout.BeginHorizontal();
            layout.Add(upBtn);
            layout.Add(path, xscale: true);
            layout.EndHorizontal();
            layout.EndBeginVertical();
            layout.BeginHorizontal();
            layout.Add(createbtn);
            layout.Add(filename,xscale:true);
            if(Type != DialogType.Directory)layout.Add(extPick);
            layout.EndHorizontal();
            layout.EndBeginVertical();
            layout.BeginHorizontal();
            layout.AddSpace(xscale:true);
            layout.Add(cancelbtn);
            layout.Add(ok);
            layout.EndBeginVertical();
            layout.BeginHorizontal();
            layout.Add(view,xscale:true,yscale:true);
            layout.EndHorizontal();
            layout.EndVertical();

            Content = layout;
        }

        /// <summary>
        /// Folders are always listed, whatever the filter. Files are kept only if their extension
        /// is in the selected filter, or if no filter applies. A folder that does not exist is
        /// reported and the listing is left as it was.
        /// </summary>
        private void ListDirectory()
        {
            if (!FileSystem.DirectoryExists(Directory))
            {
                Eto.Forms.MessageBox.Show($"The folder \"{Directory}\" does not exist", Eto.Forms.MessageBoxType.Error);
                return;
            }
            Files.Clear();
            // Folders are added first, so they sort above files; each row keeps the bare name for
            // display and the combined path for results.
            foreach (var directory in FileSystem.GetDirectories(Directory, "*"))
            {
                Files.Add(new OpenFile(imgs[0], directory, TimelapseFileSystem.CombinePath(Directory, directory), false));
            }
            if(Type != DialogType.Directory)
            {
                // Stays empty when there are no filters or none is selected, and an empty list
                // lets every file through.
                List<string> allowedExts = new();
                if (Filters.Count > 0)
                {
                    if (extPick.SelectedIndex > -1)
                    {
                        foreach (var v in Filters[extPick.SelectedIndex].Extensions)
                        {
                            allowedExts.Add(v);
                        }
                    }
                }
                foreach (var file in FileSystem.GetFiles(Directory, "*"))
                {
                    // GetExtension keeps the leading dot, so "clip.mp4" gives ".mp4", and
                    // List.Contains compares it exactly; filter extensions must use the same form
                    // and case to match.
                    var extension = Path.GetExtension(file);
                    bool allowed = true;
                    if(allowedExts.Count > 0)
                    {
                        allowed = allowedExts.Contains(extension);
                    }
                    if(allowed)Files.Add(new OpenFile(imgs[1], file, TimelapseFileSystem.CombinePath(Directory, file), true));
                }

            }
        }
        /// <summary>
        /// Filters are read only here, so ones added after the dialog appears are not offered. The
        /// handler is attached after choosing the first filter, so that choice does not trigger a
        /// second listing.
        /// </summary>
        protected override void OnShown(EventArgs e)
        {
            foreach (var v in Filters) extPick.Items.Add(v.Name);
            if(extPick.Items.Count > 0)extPick.SelectedIndex = 0;
            view.AllowMultipleSelection = MultiSelect;
            ListDirectory();
            extPick.SelectedIndexChanged += (object sender, EventArgs p) => ListDirectory();
        }
        /// <summary>
        /// Bitmaps are disposed before the streams they were created from.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {

            foreach (var v in imgs)
            {
                if (v != null && !v.IsDisposed) v.Dispose();
            }

            foreach (var v in Icons) {
                if(v != null) v.Dispose();
            }
        }

        /// <summary>
        /// One grid row: Name is what the user sees, Path the full path returned as a result, and
        /// IsFile separates files from folders.
        /// </summary>
        public class OpenFile
        {
            public OpenFile(Eto.Drawing.Image icon, string name, string path, bool file)
            {
                Icon = icon;
                Name = name;
                Path = path;
                IsFile = file;
            }
            public bool IsFile { get; set; }
            public string Path { get; set; }
            public string Name { get; set; }
            public Eto.Drawing.Image Icon { get; set; }
        }

        /// <summary>
        /// Stored on the grid itself, so setting it before the dialog is shown takes effect
        /// directly.
        /// </summary>
        public bool MultiSelect { get => view.AllowMultipleSelection; set => view.AllowMultipleSelection = value; }
        /// <summary>
        /// Backed by the path text box, so reading it returns whatever the user has typed, whether
        /// or not it has been listed.
        /// </summary>
        public string Directory { get => path.Text; set => path.Text = value; }
        public TimelapseFileSystem FileSystem { get; set; }

        public enum DialogType
        {
            Open = 0,
            Save = 1,
            Directory = 2,
        }
    }

    /// <summary>
    /// Forwards every operation to the wrapped file system. Its listing hooks rebuild full paths
    /// from the inner bare names so the base GetFiles and GetDirectories can strip them again.
    /// Dialogs are run by the inner file system, so they browse that one directly rather than this
    /// wrapper.
    /// </summary>
    public class Protect : TimelapseFileSystem
    {
        TimelapseFileSystem fs;
        public Protect(TimelapseFileSystem fs) : base()
        {
            this.fs = fs;
        }

        public override void CreateDirectory(string path) => fs.CreateDirectory(path);

        public override void DeleteDirectory(string path) => fs.DeleteDirectory(path);

        public override void DeleteFile(string path) => fs.DeleteFile(path);

        public override bool DirectoryExists(string path) => fs.DirectoryExists(path);

        public override bool FileExists(string path) => fs.FileExists(path);

        public override Stream Open(string path, FileMode mode, FileAccess access, FileShare share) => fs.Open(path, mode, access, share);

        /// <summary>
        /// For example path "/a" with inner name "b" yields "/a/b".
        /// </summary>
        protected override IEnumerable<string> GetDirectoriesImpl(string path, string filter = "*")
        {
            foreach (var i in fs.GetDirectories(path, filter))
            {
                yield return TimelapseFileSystem.CombinePath(path, i);
            }
        }
        public override string ShowSaveDialog(Eto.Forms.Window? parent, Eto.Forms.FileFilter[] filters, string startDir = "") => fs.ShowSaveDialog(parent, filters, startDir);
        public override string[] ShowOpenDialog(Eto.Forms.Window? parent, Eto.Forms.FileFilter[] filters, bool multi, string startDir = "") => fs.ShowOpenDialog(parent, filters, multi, startDir);
        public override string ShowDirectoryDialog(Eto.Forms.Window? parent, string startDir = "") => fs.ShowDirectoryDialog(parent, startDir);
        protected override IEnumerable<string> GetFilesImpl(string path, string filter = "*")
        {
            foreach (var v in fs.GetFiles(path, filter))
            {
                yield return TimelapseFileSystem.CombinePath(path, v);
            }
        }
    }

    /// <summary>
    /// Maps each operation straight onto System.IO, so paths are host paths. The listing hooks
    /// return the full paths given by Directory.Enumerate*, which GetFiles and GetDirectories then
    /// reduce to names.
    /// </summary>
    public class NativeFileSystem : TimelapseFileSystem
    {
        /// <summary>
        /// When set and its model asks for the custom picker, the three dialog methods fall back to
        /// the in-app OpenDialog; when null, the native dialogs are always used.
        /// </summary>
        internal Api api;
        public override void CreateDirectory(string path) => Directory.CreateDirectory(path);

        /// <summary>
        /// Directory.Delete without the recursive flag throws if the folder still holds anything.
        /// </summary>
        public override void DeleteDirectory(string path) => Directory.Delete(path);

        public override void DeleteFile(string path) => File.Delete(path);

        public override bool DirectoryExists(string path) => Directory.Exists(path);

        public override bool FileExists(string path) => File.Exists(path);

        public override Stream Open(string path, FileMode mode, FileAccess access, FileShare share) => File.Open(path, mode, access, share);

        protected override IEnumerable<string> GetDirectoriesImpl(string path, string filter = "*")
        {
            return Directory.EnumerateDirectories(path, filter);
        }

        public override string ShowDirectoryDialog(Eto.Forms.Window? parent, string startDir = "")
        {
            if(api != null)
            {
                if (api.Model.useCustomFilePickerForNativeFS)
                {
                    return base.ShowDirectoryDialog(parent, startDir);
                }
            }

            using (var selectDirectoryDialog = new Eto.Forms.SelectFolderDialog())
            {
                if (!string.IsNullOrWhiteSpace(startDir)) selectDirectoryDialog.Directory = startDir;
                // Cancelling returns null, matching the base version.
                return (selectDirectoryDialog.ShowDialog(parent) == Eto.Forms.DialogResult.Ok) ? selectDirectoryDialog.Directory : null;
            }
        }

        public override string[] ShowOpenDialog(Eto.Forms.Window? parent, Eto.Forms.FileFilter[] filters, bool multi, string startDir = "")
        {
            if(api != null)
            {
                if (api.Model.useCustomFilePickerForNativeFS)
                {
                    return base.ShowOpenDialog(parent, filters, multi, startDir);
                }
            }
            using (var openFileDialog = new Eto.Forms.OpenFileDialog())
            {
                openFileDialog.MultiSelect = multi;
                // The start folder must form a valid absolute Uri here, unlike the in-app dialog,
                // which takes the string as is.
                if (!string.IsNullOrWhiteSpace(startDir)) openFileDialog.Directory = new Uri(startDir);
                foreach (var vf in filters) openFileDialog.Filters.Add(vf);
                // Cancelling yields an empty array, never null, so callers can test Length.
                return (openFileDialog.ShowDialog(parent) == Eto.Forms.DialogResult.Ok) ? openFileDialog.Filenames.ToArray() : new string[0];
            }

        }

        public override string ShowSaveDialog(Eto.Forms.Window? parent, Eto.Forms.FileFilter[] filters, string startDir = "")
        {
            if(api != null)
            {
                if (api.Model.useCustomFilePickerForNativeFS)
                {
                    return base.ShowSaveDialog(parent, filters, startDir);
                }
            }
            using (var saveFileDialog = new Eto.Forms.SaveFileDialog())
            {
                if (!string.IsNullOrWhiteSpace(startDir)) saveFileDialog.Directory = new Uri(startDir);
                foreach (var vf in filters) saveFileDialog.Filters.Add(vf);
                return (saveFileDialog.ShowDialog(parent) == Eto.Forms.DialogResult.Ok) ? saveFileDialog.FileName : null;
            }

        }

        /// <summary>
        /// Lets System.IO do the recursion instead of the base class walking the tree through
        /// GetDirectories and GetFiles.
        /// </summary>
        public override void DeleteDirectory(string path, bool recursive) => Directory.Delete(path, recursive);

        protected override IEnumerable<string> GetFilesImpl(string path, string filter = "*")
        {
            return Directory.EnumerateFiles(path, filter);
        }
    }

    /// <summary>
    /// Storage abstraction used by the picker and helpers. Subclasses supply the primitives and two
    /// listing hooks that return full paths; the text, count, listing and recursive-delete helpers
    /// here are built only from those.
    /// </summary>
    public abstract class TimelapseFileSystem
    {
        public abstract void DeleteFile(string path);
        public abstract void DeleteDirectory(string path);

        public abstract void CreateDirectory(string path);
        public abstract bool FileExists(string path);
        public abstract bool DirectoryExists(string path);
        public abstract Stream Open(string path, FileMode mode, FileAccess access, FileShare share);
        public string ReadAllText(string path)
        {
            // FileShare.Read lets other readers open the file at the same time; StreamReader
            // detects the encoding from a byte-order mark and otherwise reads UTF-8.
            using (Stream s = Open(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                using (StreamReader sr = new StreamReader(s))
                {
                    return sr.ReadToEnd();
                }
            }
        }
        public void WriteAllText(string path, string contents)
        {
            // FileMode.Create makes the file or truncates an existing one; disposing the writer
            // first flushes its buffer before the stream closes.
            using (Stream s = Open(path, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                using (StreamWriter sr = new StreamWriter(s))
                {
                    sr.Write(contents);
                }
            }
        }
        /// <summary>
        /// Single-file convenience over the multi-select overload: returns null when nothing or
        /// more than one path comes back.
        /// </summary>
        public string ShowOpenDialog(Eto.Forms.Window? parent, Eto.Forms.FileFilter[] filters, string startDir = "")
        {
            var results = ShowOpenDialog(parent, filters, false, startDir);
            if (results.Length == 1) return results[0];
            return null;
        }

        public virtual string[] ShowOpenDialog(Eto.Forms.Window? parent, Eto.Forms.FileFilter[] filters, bool multi, string startDir = "")
        {
            // Filters and start folder are set before ShowModal because OnShown reads the filters
            // and lists Directory as the dialog appears.
            using (OpenDialog d = new OpenDialog(this, OpenDialog.DialogType.Open))
            {
                d.MultiSelect = multi;
                foreach (var vf in filters) d.Filters.Add(vf);
                if (!string.IsNullOrWhiteSpace(startDir)) d.Directory = startDir;
                return d.ShowModal(parent);
            }
        }
        public virtual string ShowSaveDialog(Eto.Forms.Window? parent, Eto.Forms.FileFilter[] filters, string startDir = "")
        {
            using (OpenDialog d = new OpenDialog(this, OpenDialog.DialogType.Save))
            {
                foreach (var vf in filters) d.Filters.Add(vf);
                if (!string.IsNullOrWhiteSpace(startDir)) d.Directory = startDir;
                string[] files = d.ShowModal(parent);
                // Cancel gives an empty array, which becomes null here.
                return files.Length == 1 ? files[0] : null;
            }
        }

        public virtual string ShowDirectoryDialog(Eto.Forms.Window? parent, string startDir = "")
        {
            using (OpenDialog d = new OpenDialog(this, OpenDialog.DialogType.Directory))
            {
                if (!string.IsNullOrWhiteSpace(startDir)) d.Directory = startDir;
                var files = d.ShowModal(parent);
                return files.Length == 1 ? files[0] : null;
            }

        }

        /// <summary>
        /// Implementations must return full paths; the public GetFiles relies on this to extract
        /// names with Path.GetFileName.
        /// </summary>
        protected abstract IEnumerable<string> GetFilesImpl(string path, string filter = "*");
        protected abstract IEnumerable<string> GetDirectoriesImpl(string path, string filter = "*");

        /// <summary>
        /// Counts by enumerating the whole listing, so the cost grows with the folder size.
        /// </summary>
        public int GetNumberOfFiles(string path, string filter = "*") => GetFilesImpl(path, filter).Count();
        public int GetNumberOfDirectories(string path, string filter = "*") => GetDirectoriesImpl(path, filter).Count();
        public IEnumerable<string> GetFiles(string path, string filter = "*")
        {
            // Returns names only, for example "/videos/clip.mp4" becomes "clip.mp4"; callers join
            // them back with CombinePath.
            foreach (var file in GetFilesImpl(path, filter)) yield return Path.GetFileName(file);
        }
        public IEnumerable<string> GetDirectories(string path, string filter = "*")
        {
            foreach (var file in GetDirectoriesImpl(path, filter)) yield return Path.GetFileName(file);
        }
        /// <summary>
        /// Folds the parts left to right: ("a", "b", "c") becomes "a/b/c", a single part comes back
        /// unchanged and no parts give "/". The two-string call inside binds to the overload below,
        /// not back to this one.
        /// </summary>
        public static string CombinePath(params string[] path)
        {
            if(path.Length == 0)return "/";
            string s = path[0];
            foreach(var p in path.Skip(1))
            {
                s = CombinePath(s, p);
            }
            return s;
        }
        /// <summary>
        /// Base recursion: subfolders are cleared depth-first, then the files, and only then the
        /// now empty folder is removed through the non-recursive primitive. Without recursive, only
        /// that final removal runs.
        /// </summary>
        public virtual void DeleteDirectory(string path,bool recursive)
        {
            if (recursive)
            {
                foreach (var v in GetDirectories(path))
                {
                    DeleteDirectory(CombinePath(path, v), recursive);
                }
                foreach (var v in GetFiles(path))
                {
                    DeleteFile(CombinePath(path, v));
                }
            }
            DeleteDirectory(path);
        }

        /// <summary>
        /// Leading slashes are stripped from p2 so Path.Combine does not treat it as rooted and
        /// discard p1: ("/videos", "/clip.mp4") gives "/videos/clip.mp4". Host separators,
        /// including any already in p1, are turned into '/'.
        /// </summary>
        public static string CombinePath(string p1,string p2)
        {
            return Path.Combine(p1,p2.TrimStart('/')).Replace(Path.DirectorySeparatorChar,'/');
        }

        /// <summary>
        /// Builds a SubFileSystem from this file system and the name, so "fs + name" reads as a
        /// nested file system.
        /// </summary>
        public static SubFileSystem operator +(TimelapseFileSystem fs, string name) => new SubFileSystem(fs, name);
    }
}
