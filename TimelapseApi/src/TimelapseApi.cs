/*
 * Loads extension assemblies, gives each one the shared Api, and runs their creation, which fills
 * Api's lists of file systems, settings dialogs, frame handlers, exporters and share targets
 * through ExtensionFeatures. Those frame handlers are then sorted by priority. A frame passed to
 * SendFrame goes through the sorted handlers and, unless a handler allowed to block returns false,
 * on to RecordFrame, which saves frames into the open project at a throttled rate. Export shows a
 * save dialog and drives an exporter with ExportForm, which is both the progress window and the
 * enumerator that reads the project's saved frames. Settings persist as JSON under an app data
 * folder, which a local appdir.txt can replace.
 */
namespace TimelapseApi;

using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using Eto.Drawing;
using Eto.Forms;
using Newtonsoft.Json;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Png;
using SixLabors.ImageSharp.PixelFormats;
using TimelapseApi.ClassExtensions;

/// <summary>
/// Sits between the UI and the Api. The lists it exposes read straight through to Instance, so they
/// are null until Instance is set.
/// </summary>
public class GuiData {
    /// <summary>
    /// Does nothing without Instance. The built-in settings entry is added before any extension's,
    /// so it comes first. Data is handed to ExtensionLoader so a later InstallExtension with add
    /// can reach the same Api. Each extension gets Instance before _Create, because
    /// ExtensionFeatures drops registrations when its extension has no Instance. SetPriority runs
    /// once, after all extensions are created.
    /// </summary>
    public async Task Set() {
        if (Instance == null) {
            return;
        }

        Api.natfs.api = Instance;
        // The tuple holds a factory, so no TimelapseSettings dialog is built until the factory is
        // called; TimelapseExtension.Null marks the entry as built in.
        this.Instance._extSettings.Add(((() => new TimelapseSettings(this.Instance)), "Settings", TimelapseExtension.Null));
        ExtensionLoader.Data = this;
        // GetTimelapseExtensions yields lazily, so each extension's awaited _Create finishes
        // before the next extension folder is scanned and its assembly loaded.
        foreach (var ext in ExtensionLoader.GetTimelapseExtensions()) {
            ext.Instance = this.Instance;
            this.Instance.Extensions.Add(ext);
            await ext._Create();
        }

        this.Instance.SetPriority();
    }

    /// <summary>
    /// Setting Project to null goes through the setter, which raises ProjectClosed; when no project
    /// is open, nothing happens.
    /// </summary>
    public void FSChanged() {
        if (this.Instance != null && this.Instance.Project != null) {
            this.Instance.Project = null;
        }
    }

    public IEnumerable<(Func<IEnumerable<Image<Rgb24>>, string, System.Threading.CancellationToken, Task>, string text, TimelapseExtension, FileFilter[])> Export =>
        this.Instance?._export;
    public IEnumerable<(Func<Dialog> func, string name, TimelapseExtension extension)> ExtensionSettings =>
        this.Instance?._extSettings;

    public Api? Instance { get; set; }

    public List<(TimelapseFileSystem, string, TimelapseExtension)>? FileSystems => this.Instance?._fs;

    /// <summary>
    /// CurrentFSIndex is used as is, so it has to be within FileSystems. Index 0 is the native file
    /// system that CreateFileSystemList puts first.
    /// </summary>
    public TimelapseFileSystem? CurrentFileSystem {
        get {
            var v = FileSystems;
            return v?[CurrentFSIndex].Item1;
        }
    }

    public IEnumerable<(Func<Window, string, Task> show, string text, TimelapseExtension)> Share => this.Instance?._share;

    public int CurrentFSIndex { get; set; } = 0;
}

/// <summary>
/// Only the fourth item, the priority, is compared, so Sort puts lower numbers first. List.Sort is
/// not stable, so handlers with equal priority, such as two using the default 10000, may end up in
/// either order.
/// </summary>
class PriorityCompare : IComparer<(Func<Image<Rgb24>, Task<bool>>, string, TimelapseExtension, int)> {
    public int Compare((Func<Image<Rgb24>, Task<bool>>, string, TimelapseExtension, int) x,
        (Func<Image<Rgb24>, Task<bool>>, string, TimelapseExtension, int) y) => x.Item4.CompareTo(y.Item4);
}

public class Api {
    /// <summary>
    /// Static, so appdir.txt is read once for the config path when the type initializes; later
    /// changes to that file don't move config.json.
    /// </summary>
    internal static string ModelLocation = GetInternalFile("config.json");
    /// <summary>
    /// Loaded for each Api instance, which also creates the ExtensionBinaries and ExtensionData
    /// folders.
    /// </summary>
    public TimelapseSettingsModel Model = LoadModel();

    /// <summary>
    /// Starts with the native file system under the name "Native"; RegisterFileSystem appends after
    /// it.
    /// </summary>
    internal List<(TimelapseFileSystem, string, TimelapseExtension)> _fs = CreateFileSystemList();

    /// <summary>
    /// Shared by every Api instance; GuiData.Set points its api at the current instance.
    /// </summary>
    internal static NativeFileSystem natfs = new NativeFileSystem();

    internal List<IDisposable> Extensions = new();

    /// <summary>
    /// Each entry holds the handler, its name, the owning extension and its priority; SendFrame
    /// walks the entries in list order.
    /// </summary>
    internal List<(Func<Image<Rgb24>, Task<bool>>, string, TimelapseExtension, int)>
        _frameHandlers = new();

    /// <summary>
    /// Registration only appends, so a newly added handler sits at the end of the list until this
    /// runs again after an extension's _Create.
    /// </summary>
    internal void SetPriority() {
        this._frameHandlers.Sort(new PriorityCompare());
    }

    internal List<(Func<Dialog>, string, TimelapseExtension)> _extSettings = new();

    /// <summary>
    /// Begins with the built-in FFmpeg exporter, so exportId 0 always selects it.
    /// </summary>
    internal List<(Func<IEnumerable<Image<Rgb24>>, string, System.Threading.CancellationToken, Task>, string,
        TimelapseExtension, FileFilter[])> _export = GetExports();

    internal List<(Func<Window, string, Task>, string, TimelapseExtension)> _share = new();

    private TimelapseProject? _proj;

    private bool _rec;
    private bool _real;
    public bool HasCamera { get; set; } = false;

    GuiData Gui;

    /// <summary>
    /// When config.json is missing or deserializes to null, for example when it contains just null,
    /// a default model is returned. Malformed JSON makes JsonConvert throw out of the Api
    /// constructor.
    /// </summary>
    private static TimelapseSettingsModel LoadModel() {
        Directory.CreateDirectory(GetInternalFile("ExtensionBinaries"));
        Directory.CreateDirectory(GetInternalFile("ExtensionData"));
        if (File.Exists(ModelLocation)) {
            var mdl = JsonConvert.DeserializeObject<TimelapseSettingsModel>(File.ReadAllText(ModelLocation));
            if (mdl != null) {
                return mdl;
            }
        }

        return new TimelapseSettingsModel();
    }

    /// <summary>
    /// The app folder is created first because WriteAllText fails when the directory is missing;
    /// the whole file is overwritten.
    /// </summary>
    public void SaveModel() {
        Directory.CreateDirectory(GetInternalFile());
        File.WriteAllText(ModelLocation, JsonConvert.SerializeObject(this.Model));
    }

    /// <summary>
    /// appdir.txt is looked up relative to the current working directory, and its full text,
    /// including any trailing newline, becomes the root. This runs on every GetInternalFile call,
    /// so the file is read each time.
    /// </summary>
    static string Get() {
        if (File.Exists("appdir.txt")) {
            return File.ReadAllText("appdir.txt");
        }

        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TimelapseNow");
    }

    /// <summary>
    /// GetInternalFile("ExtensionBinaries", "Foo") gives root/ExtensionBinaries/Foo, and no
    /// arguments give the root itself. Path.Combine lets an absolute part replace the parts before
    /// it.
    /// </summary>
    public static string GetInternalFile(params string[] paths) {
        if (paths.Length == 0) {
            return Get();
        }

        return Path.Combine(Get(), Path.Combine(paths));
    }

    public event EventHandler<EventArgs> ProjectClosed;
    public event EventHandler<EventArgs> ProjectOpened;

    public Api(GuiData data) {
        this.Gui = data;
    }


    /// <summary>
    /// Replacing an open project raises ProjectClosed while the old project is still set, then
    /// ProjectOpened after the swap. Setting null raises ProjectClosed even when no project is
    /// open.
    /// </summary>
    public TimelapseProject? Project {
        get => this._proj;
        set {
            if (value != null) {
                if (this._proj != null)
                    this.ProjectClosed?.Invoke(this, EventArgs.Empty);
                this._proj = value;
                this.ProjectOpened?.Invoke(this, EventArgs.Empty);
            }
            else {
                this.ProjectClosed?.Invoke(this, EventArgs.Empty);
                this._proj = value;
            }
        }
    }

    public event EventHandler<EventArgs>? RecordingChanged;
    public event EventHandler<EventArgs>? RealTimeChanged;

    /// <summary>
    /// Reads false whenever no project is open, but _rec is kept, so opening a project later can
    /// make Recording true without setting it again. The event fires on every set, even when the
    /// value doesn't change.
    /// </summary>
    public bool Recording {
        get => this.Project != null && this._rec;
        set {
            this._rec = value;
            this.RecordingChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public bool RealTime {
        get => this.Project != null && this._real;
        set {
            this._real = value;
            this.RealTimeChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// The interval is 1 s in RealTime and otherwise the project's Interval. A frame is saved once
    /// a tenth of that has passed since LastFrameTaken: a 10 s interval saves a frame when 1 s has
    /// passed, and real time saves at most about ten a second. LastFrameTaken is updated before
    /// Save is awaited, so a call that overlaps the save sees the new time.
    /// </summary>
    public async Task RecordFrame(Image<Rgb24> img) {
        if (this.Project != null && this.Recording) {
            var interval = this.RealTime ? TimeSpan.FromSeconds(1) : (TimeSpan)this.Project.Interval;
            var dt = DateTime.Now;
            if (this.Project.LastFrameTaken + interval / 10 <=
                dt)
            {
                this.Project.LastFrameTaken = dt;
                await this.Project.Save(img);
            }
        }
    }

    /// <summary>
    /// Handlers run one after another in sorted order, each awaited, and all get the same image, so
    /// a drawing handler changes what later handlers and RecordFrame see. A false result blocks
    /// recording only for extensions allowed to block, and the remaining handlers still run.
    /// Handlers of extensions not allowed as frame handlers are skipped entirely.
    /// </summary>
    public async Task SendFrame(Image<Rgb24> img) {
        bool canRecordFrame = true;
        foreach (var (handler, extName, ext, priority) in this._frameHandlers) {
            if (ExtensionAllowedToBeFrameHandler(ext))
                if (handler != null && !await (handler(img))) {
                    if (ExtensionsCanBlockFrames(ext)) {
                        canRecordFrame = false;
                    }
                }
        }

        if (canRecordFrame) {
            await this.RecordFrame(img);
        }
    }

    /// <summary>
    /// With canBlockFrames off, no extension can block; otherwise only extensions whose Id is in
    /// deniedBlockExtensions are kept from blocking.
    /// </summary>
    internal bool ExtensionsCanBlockFrames(TimelapseExtension ext) {
        if (!this.Model.canBlockFrames)
            return false;
        return !this.Model.deniedBlockExtensions.Contains(ext.Id);
    }

    /// <summary>
    /// With canOverlayVideo off, SendFrame skips every handler, so every frame reaches RecordFrame.
    /// </summary>
    internal bool ExtensionAllowedToBeFrameHandler(TimelapseExtension ext) {
        if (!this.Model.canOverlayVideo)
            return false;
        return !this.Model.deniedOverlayExtensions.Contains(ext.Id);
    }

    public int CurrentFileSystemIndex => this.Gui.CurrentFSIndex;

    static List<(TimelapseFileSystem, string, TimelapseExtension)> CreateFileSystemList() =>
        new List<(TimelapseFileSystem, string, TimelapseExtension)>() { (natfs, "Native", TimelapseExtension.Null) };

    /// <summary>
    /// Returns the chosen file name on success. It returns null when no project is open, when the
    /// dialog is cancelled, or when the exporter throws, since the exception is caught and dropped.
    /// exportId indexes _export directly, so an out-of-range id throws before any dialog opens. An
    /// exporter that stops on cancellation and returns normally still yields the file name.
    /// </summary>
    public async Task<string?> Export(Window w, int exportId) {
        if (this.Project == null)
            return null;
        var exp = this._export[exportId];
        using (SaveFileDialog sfd = new SaveFileDialog()) {
            foreach (var i in exp.Item4) {
                sfd.Filters.Add(i);
            }

            if (sfd.ShowDialog(w) == DialogResult.Ok) {
                try {
                    using System.Threading.CancellationTokenSource cts = new();
                    using (var frm = new ExportForm(Project, cts)) {
                        frm.Show();
                        await exp.Item1(frm, sfd.FileName, cts.Token);
                    }

                    return sfd.FileName;
                }
                catch (Exception) {

                }
            }

            return null;
        }
    }

    /// <summary>
    /// The built-in exporter disposes each image after adding it, because ExportForm loads a new
    /// image for every frame. Cancellation is checked after each frame, so the frame in progress is
    /// written and the using block then closes the file.
    /// </summary>
    static List<(Func<IEnumerable<Image<Rgb24>>, string, System.Threading.CancellationToken, Task>, string,
        TimelapseExtension, FileFilter[])> GetExports() {
        List<(Func<IEnumerable<Image<Rgb24>>, string, System.Threading.CancellationToken, Task>, string,
            TimelapseExtension, FileFilter[])> exports = new();

        Func<IEnumerable<Image<Rgb24>>, string, System.Threading.CancellationToken, Task> f =
            async (images, fname, token) => {
                using (var vfc = new VideoFileCreator(fname, 10, 30, true)) {
                    foreach (var i in images) {
                        await vfc.AddAsync(i);
                        i.Dispose();
                        if (token.IsCancellationRequested) {
                            break;
                        }
                    }
                }
            };
        exports.Add((f, "Export (FFmpeg)", TimelapseExtension.Null, new FileFilter[]
            { new FileFilter("MPEG-4", ".mp4"), new FileFilter("MKV", ".mkv") }));
        return exports;
    }
}

/// <summary>
/// The form is its own enumerator, since GetEnumerator returns this, so it can be walked once
/// before Reset is needed. The progress bar moves as MoveNext raises FrameIndex.
/// </summary>
class ExportForm : Form, IEnumerator<Image<Rgb24>>, IEnumerable<Image<Rgb24>> {
    /// <summary>
    /// Holds FrameCount as it was at construction; frames saved later are not exported.
    /// </summary>
    int count;
    ProgressBar bar;
    Button cancel;
    System.Threading.CancellationTokenSource src;

    private int FrameIndex {
        get => this._frameIndex;
        set {
            // FrameIndex starts at -1, so the bar shows value + 1. After the first MoveNext it
            // shows 1 of FrameCount, and the last MoveNext, which passes the end, leaves it at
            // FrameCount.
            bar.Value = Math.Min(value + 1, count);
            bar.Invalidate();
            this._frameIndex = value;
        }
    }

    
    private int _frameIndex = -1;

    TimelapseProject _proj;
    public ExportForm(TimelapseProject proj, System.Threading.CancellationTokenSource token) {
        Width = 258;
        Height = 73;
        Title = "Exporting";
        _proj = proj;
        src = token;
        // The bar runs from 0 to FrameCount, the same range the FrameIndex setter clamps to.
        bar = new ProgressBar() { MaxValue = proj.FrameCount, MinValue = 0 };
        cancel = new Button() { Text = "Cancel" };
        // Cancel only signals the token; the window stays open until Export's using disposes it.
        cancel.Click += (sender, e) => src.Cancel();
        count = proj.FrameCount;
        DynamicLayout res = new DynamicLayout();
        res.BeginVertical();
        res.BeginHorizontal();
        res.Add(bar, true);
        res.EndHorizontal();
        res.EndBeginVertical();
        res.AddSpace(true, true);
        res.BeginHorizontal();
        res.AddSpace(true);
        res.Add(cancel);
        res.EndHorizontal();
        res.EndVertical();
        this.Content = res;
    }

    /// <summary>
    /// A project without a storage location yields blank 1280x720 frames. Otherwise, frame
    /// FrameIndex is read from Sections/{SectionName}/{FrameIndex}.png.
    /// </summary>
    private Image<Rgb24> GetImage() {
        if (_proj.ProjectLocation == null)
            return new Image<Rgb24>(1280, 720);
        using (var f = _proj.ProjectLocation.Open($"Sections/{_proj.SectionName}/{this.FrameIndex}.png", FileMode.Open,
            FileAccess.Read, FileShare.Read)) {
            return SixLabors.ImageSharp.Image.Load<Rgb24>(f);
        }
    }

    /// <summary>
    /// Each read of Current loads the frame from disk again and returns a new image that the caller
    /// must dispose. MoveNext has to come first, since FrameIndex starts at -1.
    /// </summary>
    public Image<Rgb24> Current => GetImage();
    object System.Collections.IEnumerator.Current => Current;

    public IEnumerator<Image<Rgb24>> GetEnumerator() => this;

    /// <summary>
    /// This makes FrameIndex go 0, 1, … up to count - 1. When FrameCount is 0, nothing is
    /// produced.
    /// </summary>
    public bool MoveNext() => ++FrameIndex < count;

    /// <summary>
    /// Going through the property also sets the bar back to 0.
    /// </summary>
    public void Reset() => FrameIndex = -1;

    /// <summary>
    /// An exporter's foreach disposes the form as its enumerator before Export's using does, and a
    /// second dispose throws, so only the first is passed on.
    /// </summary>
    protected override void Dispose(bool disposing) {
        if (!IsDisposed)
            base.Dispose(disposing);
    }

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}

/// <summary>
/// Given to an extension only for the length of its _Create. Each Register method returns this so
/// calls can be chained, and does nothing once Close has run or when the extension has no Instance.
/// </summary>
public sealed class ExtensionFeatures {
    internal Api Instance => this.Extension.Instance;
    internal TimelapseExtension Extension { get; private set; }
    internal bool Valid { get; private set; }

    internal ExtensionFeatures(TimelapseExtension ext) {
        Extension = ext;
        Valid = true;
    }

    // Timelapse Features
    public ExtensionFeatures RegisterSettingsDialog(Func<Dialog> dialog, string text) {
        if (!this.Valid || this.Instance == null)
            return this;
        this.Instance._extSettings.Add((dialog, text, Extension));
        return this;
    }

    /// <summary>
    /// Uses priority 10000, so handlers registered with smaller numbers run before it.
    /// </summary>
    public ExtensionFeatures RegisterAsyncFrameHandler(Func<Image<Rgb24>, Task<bool>> handler, string handlerName) =>
        RegisterAsyncFrameHandler(handler, handlerName, 10000);

    /// <summary>
    /// Registers a File System.
    /// </summary>
    /// <param name="fs">The FileSystem</param>
    /// <param name="name">The Name for UI</param>
    public ExtensionFeatures RegisterFileSystem(TimelapseFileSystem fs, string name) {
        if (!this.Valid || this.Instance == null)
            return this;
        this.Instance._fs.Add((fs, name, Extension));
        return this;
    }
    
    /// <summary>
    /// Registers a frame handler that may be async. 
    /// </summary>
    /// <param name="handler"> The frame handler. </param>
    /// <param name="handlerName">The name of the handler. Not really used yet.</param>
    /// <param name="priority">Priority (lower priority executes first and should be used more for drawing handlers while higher should be used for blocking handlers)</param>
    public ExtensionFeatures RegisterAsyncFrameHandler(Func<Image<Rgb24>, Task<bool>> handler, string handlerName,
        int priority) {
        if (!this.Valid || this.Instance == null)
            return this;
        this.Instance._frameHandlers.Add((handler, handlerName, Extension, priority));
        return this;
    }

    /// <summary>
    /// Registers a frame handler that may be blocking. 
    /// </summary>
    /// <param name="handler"> The frame handler. </param>
    /// <param name="handlerName">The name of the handler. Not really used yet.</param>
    public ExtensionFeatures RegisterFrameHandler(Func<Image<Rgb24>, bool> handler, string handlerName) {
        if (!this.Valid)
            return this;
        // The sync handler runs on the thread pool through Task.Run, and a null handler counts as
        // true, so it never blocks. The null Instance check happens in the async overload this
        // calls.
        RegisterAsyncFrameHandler(async (e) =>
            handler == null || await Task.Run(() => handler.Invoke(e)), handlerName);
        return this;
    }

    /// <param name="priority"> Priority (lower priority executes first and should be used more for drawing handlers while higher should be used for blocking handlers)</param>
    public ExtensionFeatures RegisterFrameHandler(Func<Image<Rgb24>, bool> handler, string handlerName,
        int priority) {
        if (!this.Valid)
            return this;
        RegisterAsyncFrameHandler(async (e) =>
                handler == null || await Task.Run(() => handler.Invoke(e)),
            handlerName, priority);
        return this;
    }

    public ExtensionFeatures RegisterExport(Func<IEnumerable<Image<Rgb24>>, string, System.Threading.CancellationToken, Task> export,
        FileFilter[] filter, string text) {
        if (!this.Valid || this.Instance == null)
            return this;
        // A null exporter is ignored; the filters are stored as given.
        if (export != null) {
            this.Instance._export.Add((export, text, Extension, filter));
        }

        return this;
    }

    public ExtensionFeatures RegisterAsyncShareTarget(Func<Window, string, Task> share, string text) {
        if (!this.Valid || this.Instance == null)
            return this;
        if (share != null) {
            this.Instance._share.Add((share, text, Extension));
        }

        return this;
    }

    public ExtensionFeatures RegisterShareTarget(Action<Window, string> share, string text) {
        if (!this.Valid)
            return this;
        // A null share callback still registers an entry, which does nothing when invoked.
        return RegisterAsyncShareTarget(async (s, e) => { await Task.Run(() => { share?.Invoke(s, e); }); }, text);
    }

    /// <summary>
    /// _Create calls this after OnCreateAsync and OnCreate, so a features object an extension keeps
    /// can't register anything later.
    /// </summary>
    public void Close() => this.Valid = false;
}

/// <summary>
/// Newtonsoft calls this constructor and then sets only the properties present in the JSON, so
/// fields the JSON leaves out keep these defaults.
/// </summary>
public class ExtensionInfo {
    public string name { get; set; }
    public string author { get; set; }
    public string version { get; set; }
    public string description { get; set; }

    public ExtensionInfo() {
        this.name = "N/A";
        this.author = "N/A";
        this.version = "0.0.0";
        this.description = "";
    }
}

public class ExtensionLoader {
    static GuiData? _data;
    /// <summary>
    /// Write-only; GuiData.Set assigns it so InstallExtension can activate new extensions against
    /// the live Api.
    /// </summary>
    public static GuiData? Data {
        set { ExtensionLoader._data = value; }
    }

    /// <summary>
    /// Clears ExtTMP, unzips into it, and reads extension_info.json. If the name is plain, it
    /// copies the info to ExtensionInfo/name.json, replaces ExtensionBinaries/name with the
    /// archive's extension folder, and renames extension.dll so GetTimelapseExtensions finds it:
    /// name Overlay gives ExtensionBinaries/Overlay/Overlay.dll. If a step throws, ExtTMP stays
    /// until the next install clears it.
    /// </summary>
    public static async Task InstallExtension(string path, bool add = false) {
        string dirTmp = Api.GetInternalFile("ExtTMP");
        if (Directory.Exists(dirTmp)) {
            Directory.Delete(dirTmp, true);
        }

        System.IO.Compression.ZipFile.ExtractToDirectory(path, dirTmp);
        var info = GetExtensionInfo(Path.Combine(dirTmp, "extension_info.json"));
        // A plain name keeps the folder delete and moves to one entry directly under
        // ExtensionBinaries and ExtensionInfo.
        if (info != null && IsPlainName(info.name)) {
            Directory.CreateDirectory(Api.GetInternalFile("ExtensionInfo"));
            if (Directory.Exists(Api.GetInternalFile("ExtensionBinaries", info.name))) {
                Directory.Delete(Api.GetInternalFile("ExtensionBinaries", info.name), true);
            }

            File.Copy(Path.Combine(dirTmp, "extension_info.json"),
                Api.GetInternalFile("ExtensionInfo", info.name + ".json"), true);
            Directory.Move(Path.Combine(dirTmp, "extension"),
                Api.GetInternalFile("ExtensionBinaries", info.name));
            File.Move(Api.GetInternalFile("ExtensionBinaries", info.name, "extension.dll"),
                Api.GetInternalFile("ExtensionBinaries", info.name, info.name + ".dll"));
            // Loads the new assembly right away. Each eligible type is created, gets the Api, runs
            // _Create, and then triggers a re-sort. Without Data or its Instance, the types are
            // still created but then dropped.
            if (add) {
                var folder = Api.GetInternalFile("ExtensionBinaries", info.name);
                var dirname = Path.GetFileName(folder);
                var asm = Assembly.LoadFrom(Path.Combine(folder, dirname + ".dll"));
                foreach (var type in asm.GetExportedTypes()) {
                    if (type.IsAssignableTo(typeof(TimelapseExtension)) && !type.IsAbstract && type.GetConstructor(Type.EmptyTypes) != null) {
                        if (Activator.CreateInstance(type) is TimelapseExtension extension) {
                            if (_data != null && _data.Instance != null) {
                                var instance = _data.Instance;
                                extension.FileName = dirname;
                                extension.Instance = instance;
                                instance.Extensions.Add(extension);
                                await extension._Create();
                                instance.SetPriority();
                            }
                        }
                    }
                }
            }
        }

        Directory.Delete(dirTmp, true);
    }

    /// <summary>
    /// Rejects null, empty, "." and "..", any name holding a directory part, and invalid file name
    /// characters. For "a/b", GetFileName returns "b", which differs from the name.
    /// </summary>
    private static bool IsPlainName(string? name) =>
        !string.IsNullOrEmpty(name) && name != "." && name != ".." &&
        Path.GetFileName(name) == name && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;

    /// <summary>
    /// Accepts a path or a bare extension name; a path that doesn't exist is tried as
    /// ExtensionInfo/name.json. Returns null when neither exists, and malformed JSON throws.
    /// </summary>
    public static ExtensionInfo? GetExtensionInfo(string filename) {
        if (!File.Exists(filename)) {
            filename = Api.GetInternalFile("ExtensionInfo", filename + ".json");
            if (!File.Exists(filename)) {
                return null;
            }
        }

        return JsonConvert.DeserializeObject<ExtensionInfo>(File.ReadAllText(filename));
    }

    /// <summary>
    /// Every folder under ExtensionBinaries needs a DLL named after the folder, and folders without
    /// one are skipped. Each public, non-abstract TimelapseExtension type with a public
    /// parameterless constructor yields one extension, so one assembly can yield several, each
    /// given the folder name as FileName.
    /// </summary>
    public static IEnumerable<TimelapseExtension> GetTimelapseExtensions() {
        var folder = Api.GetInternalFile("ExtensionBinaries");
        if (!Directory.Exists(folder))
            yield break;
        foreach (var dir in Directory.GetDirectories(folder)) {
            var dirname = Path.GetFileName(dir);
            var currentPath = Path.Combine(dir, dirname + ".dll");
            if (File.Exists(currentPath)) {
                var asm = Assembly.LoadFrom(currentPath);
                foreach (var type in asm.GetExportedTypes()) {
                    if (type.IsAssignableTo(typeof(TimelapseExtension)) && !type.IsAbstract && type.GetConstructor(Type.EmptyTypes) != null) {
                        if (Activator.CreateInstance(type) is TimelapseExtension extension) {
                            extension.FileName = dirname;
                            yield return extension;
                        }
                    }
                }
            }
        }
    }
}

/// <summary>
/// Lock holds the monitor of this object while the action runs, so actions passed to the same
/// LockObj never overlap across threads. A null action is ignored, and because the monitor is
/// reentrant, a nested Lock on the same thread doesn't deadlock.
/// </summary>
public class LockObj {
    private LockObj(){}
    public static LockObj Create() => new LockObj();

    public void Lock(Action a) {
        if (a == null) {
            return;   
        }
        lock (this) {
            a();
        }
    }
}
