/*
 * Builds the main window of the timelapse desktop app: it shows live camera frames, offers
 * commands to create, open, export, share and configure projects, and keeps the Record and Real
 * Time check commands in step with the Api object. The constructor creates GuiData and Api and
 * links them to each other. CreateMenu then wires the events and builds the menus, and OnShown
 * asks for a camera, starts the web server thread and starts a frame source. Each frame, whether
 * from the capture device or from a blank-frame loop, goes through FrameChanged, which passes it
 * to the Api and then raises NewFrame so NewFrameEvent posts it to the picture box.
 */
using Eto.Forms;
using Eto.Drawing;
using TimelapseApi;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Timelapse.Desktop;
using MimeTypes;
using System.IO;
using FlashCap;
using FlashCap.Utilities;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

/// <summary>
/// Main application window. It holds the Api instance, the GUI data shared with it, the open
/// capture device and the two check commands that mirror the recording and real-time state.
/// </summary>
public class MainForm : Form
{
    private TimelapseWebServer svr;
    private string[] args;
    /// <summary>
    /// NewFrameEvent uses this to post frame updates to the UI thread. Nothing in this class
    /// assigns it, so it stays null until it is set from outside, and while it is null frames are
    /// not shown.
    /// </summary>
    public SynchronizationContext synchContext;
    public GuiData Gui { get; set; }
    public Api Instance { get; set; }
    private CaptureDevice captureDevice;
    private PictureBox pictureBox;
    private CheckCommand record;
    private CheckCommand oneX;
    public MainForm(string[] args)
    {
        // The icon is read from an embedded resource. If the resource is absent, the stream is
        // null and the default window icon stays.
        var ico = System.Reflection.Assembly.GetExecutingAssembly()
        .GetManifestResourceStream("Timelapse.ServerFiles.favicon.ico");
        if (ico is not null)
        {
            Icon = new Eto.Drawing.Icon(ico);
        }
        // These check commands are created in the constructor because the toolbar and the Project
        // menu in CreateMenu both bind to the same instances, so checking one item checks the
        // other.
        this.record = new CheckCommand()
        {
            MenuText = "&Record",
            ToolBarText = "Record",
        };
        this.oneX = new CheckCommand()
        {
            MenuText = "&Real Time",
            ToolBarText = "Real Time",
        };
        this.args = args;
        this.Gui = new GuiData();
        // Api and GuiData refer to each other: Api receives the GuiData in its constructor, and
        // GuiData.Instance is set back to the Api right after.
        this.Instance = new Api(this.Gui);
        this.Gui.Instance = this.Instance;
        // The first file system is selected before Set runs. Set is awaited synchronously with
        // Wait, so the constructor blocks until it finishes.
        this.Gui.CurrentFSIndex = 0;
        this.Gui.Set().Wait();
        pictureBox = new PictureBox();
        this.Content = pictureBox;
        this.SizeChanged += MainForm_SizeChanged;
    }
    /// <summary>
    /// Builds the menu bar and toolbar and subscribes all the event handlers. Because the handlers
    /// are attached here rather than in the constructor, this is meant to run once; a second call
    /// would attach each handler again and rebuild the menus.
    /// </summary>
    public void CreateMenu()
    {
        var quitCommand = new Command
        {
            MenuText = "&Exit",
        };
        // Ends the process at once with exit code 0.
        quitCommand.Executed += (sender, e) => Environment.Exit(0);

        Instance.RealTimeChanged += RealTime_Changed;
        Instance.RecordingChanged += Recording_Changed;
        Instance.ProjectOpened += ProjectOpened;
        Instance.ProjectClosed += ProjectClosed;
        record.CheckedChanged += Record_CheckedChanged;
        oneX.CheckedChanged += RealTime_CheckedChanged;
        NewFrame += NewFrameEvent;

        var mnuExport = new Command(async (sender, e) =>
        {
            using var x = new ExportWindow(this, this.Instance, this.Gui, false);
            await x.ShowModalAsync(this);
        })
        {
            MenuText = "&Export Project",
            ToolBarText = "Export",

        };

        var mnuShare = new Command(async (sender, e) =>
        {
            using var x = new ExportWindow(this, this.Instance, this.Gui, true);
            await x.ShowModalAsync(this);
        })
        {
            MenuText = "&Share Project",
            ToolBarText = "Share",
        };

        // While its settings dialog is open, the project is detached from the Api. It is then
        // saved and assigned back, so the Api sees it again only after the edits are written.
        var mnuProjectSettings = new Command(async (sender, e) => {
            var project = this.Instance.Project;
            if (project is not null)
            {
                this.Instance.Project = null;
                using var settings = new TimelapseProjectSettings(project);
                await settings.ShowModalAsync(this);
                project.Save();
                this.Instance.Project = project;
            }
        })
        {
            MenuText = "&Project Settings",
            ToolBarText = "Project",
        };

        var mnuNew = new Command(async (sender, e) =>
        {
            var fs = this.Gui.CurrentFileSystem;
            if (fs is not null)
            {
                var file = fs.ShowSaveDialog(this, new FileFilter[] { new FileFilter("Timelapse Project", ".tlnp") }, "");
                if (!string.IsNullOrWhiteSpace(file))
                {
                    // Path.ChangeExtension with an empty extension keeps a trailing period, which
                    // the Substring then drops. For example, "clips.tlnp" becomes "clips." and
                    // then "clips", the project directory name.
                    var fname = Path.ChangeExtension(file, "");
                    if (!string.IsNullOrWhiteSpace(fname))
                    {
                        var newDir = fs + fname.Substring(0, fname.Length - 1);
                        if (newDir is not null)
                        {
                            TimelapseProject proj = new TimelapseProject();
                            proj.ProjectLocation = newDir;
                            using var settings = new TimelapseProjectSettings(proj);
                            await settings.ShowModalAsync(this);
                            proj.Save();
                            this.Instance.Project = proj;
                        }
                    }
                }
            }
        })
        {
            MenuText = "&New Project",
            ToolBarText = "New",
        };


        var mnuOpen = new Command((sender, e) => {
            var fs = this.Gui.CurrentFileSystem;
            if (fs is not null)
            {
                var file = fs.ShowOpenDialog(this, new FileFilter[] { new FileFilter("Timelapse Project", ".tlnp") }, "");
                if (!string.IsNullOrWhiteSpace(file))
                {
                    // Opening differs from New only in two ways: it checks that the chosen file
                    // exists, and it loads the project with TimelapseProject.Open instead of
                    // creating and configuring a new one.
                    if (fs.FileExists(file))
                    {
                        var fname = Path.ChangeExtension(file, "");
                        if (!string.IsNullOrWhiteSpace(fname))
                        {
                            var newDir = fs + fname.Substring(0, fname.Length - 1);
                            if (newDir is not null)
                            {
                                this.Instance.Project = TimelapseProject.Open(newDir);
                            }
                        }
                    }
                }
            }
        })
        {
            MenuText = "&Open Project",
            ToolBarText = "Open",
        };



        var mnuFileSystem = new ButtonMenuItem() { Text = "File System" };
        if (Gui.FileSystems is not null)
        {
            int index = 0;
            foreach (var item in Gui.FileSystems)
            {
                // The index is copied into j for each item so that each radio item's handler keeps
                // its own position. Capturing index itself would give every handler the final
                // count.
                var j = index++;
                var mi = new RadioMenuItem();
                mi.Text = item.Item2;
                mi.CheckedChanged += (sender, e) =>
                {
                    // CheckedChanged fires both when an item is checked and when another radio
                    // item unchecks it. Only the newly checked item updates the index and notifies
                    // GuiData.
                    if (mi.Checked)
                    {
                        Gui.CurrentFSIndex = j;
                        Gui.FSChanged();
                    }
                };
                mnuFileSystem.Items.Add(mi);
            }
        }

        var mnuExtension = new ButtonMenuItem() { Text = "Extension Settings" };
        // Settings entries are grouped by their extension, so each extension gets one submenu,
        // named after it, that holds all of its entries.
        var dict = new Dictionary<TimelapseExtension, List<ButtonMenuItem>>();
        if (Gui.ExtensionSettings is not null)
        {
            foreach (var item in Gui.ExtensionSettings)
            {
                if (!dict.ContainsKey(item.extension))
                {
                    dict.Add(item.extension, new List<ButtonMenuItem>());
                }
                var mi = new ButtonMenuItem() { Text = item.name };
                mi.Click += async (sender, e) =>
                {
                    try
                    {
                        // item.func builds a new dialog on each click, and the dialog is disposed
                        // after it closes.
                        using var dlg = item.func();
                        await dlg.ShowModalAsync(this);
                    }
                    catch (Exception)
                    {

                    }
                };
                dict[item.extension].Add(mi);
            }
            foreach (var item in dict)
            {
                var extensionItem = new ButtonMenuItem() { Text = item.Key.Name };
                foreach (var item2 in item.Value)
                {
                    extensionItem.Items.Add(item2);
                }
                mnuExtension.Items.Add(extensionItem);
            }
        }

        // create toolbar			
        this.ToolBar = new ToolBar();
        // Open, New, Export, Share and Project Settings appear in both the toolbar and the menus
        // through the same Command objects.
        this.ToolBar.Items.Add(new ButtonToolItem(mnuOpen));
        this.ToolBar.Items.Add(new ButtonToolItem(mnuNew));
        this.ToolBar.Items.Add(new SeparatorToolItem());
        this.ToolBar.Items.Add(new ButtonToolItem(mnuExport));
        this.ToolBar.Items.Add(new ButtonToolItem(mnuShare));
        this.ToolBar.Items.Add(new SeparatorToolItem());
        this.ToolBar.Items.Add(new ButtonToolItem(mnuProjectSettings));
        this.ToolBar.Items.Add(new CheckToolItem(record));
        this.ToolBar.Items.Add(new CheckToolItem(oneX));
        // create menu
        this.Menu = new MenuBar
        {
            QuitItem = new ButtonMenuItem(quitCommand),
            ApplicationItems =
            {
                new ButtonMenuItem( mnuOpen ),
                new ButtonMenuItem( mnuNew ),
                new SeparatorMenuItem(),
                new ButtonMenuItem( mnuExport ),
                new ButtonMenuItem( mnuShare ),
            },
            Items =
            {
                new ButtonMenuItem()
                {
                    Text = "&Project",
                    Items =
                    {
                        new CheckMenuItem(record),
                        new CheckMenuItem(oneX),
                        new ButtonMenuItem(mnuProjectSettings
                        )
                    },
                },
                new ButtonMenuItem()
                {
                    Text = "&Options",
                    Items =
                    {
                        mnuFileSystem,
                        mnuExtension,
                    }
                },
                
            },
        };
    }
    private void NewFrameEvent(object? sender, NewFrameEventArgs e)
    {
        // The frame arrives on a capture or background thread, so the picture box update is posted
        // to the UI thread.
        this.synchContext?.Post(_ =>
        {
            pictureBox.Image = e.Image;
            pictureBox.Image.Dispose();
        }, null);
    }
    /// <summary>
    /// Camera selection waits until the form is shown, because the selection dialog opens modally
    /// over this window.
    /// </summary>
    protected override async void OnShown(EventArgs e)
    {
        await SetCamera();
    }
    public event EventHandler<NewFrameEventArgs>? NewFrame;
    /// <summary>
    /// Each frame goes to the Api before any NewFrame listener sees it. The Api's handling of the
    /// frame is awaited first, and only then does the frame reach the display.
    /// </summary>
    public async Task FrameChanged(Image<Rgb24> image)
    {
        await this.Instance.SendFrame(image);
        NewFrame?.Invoke(this, new NewFrameEventArgs(image));
    }
    public async Task SetCamera()
    {
        // cam stays null if the selection dialog returns nothing, which selects the blank-frame
        // path below.
        TimelapseCamera cam = null;
        using (var camera = new SelectCamera())
        {
            cam = await camera.ShowModalAsync(this);
        }
        // The web server listens on its own thread whether or not a camera is chosen; it is a
        // background thread, so it ends with the program.
        svr = new TimelapseWebServer(this);
        Thread thread = new Thread(() =>
        {
            svr.Listen();
        });
        thread.IsBackground = true;
        thread.Start();
        // HasCamera tells the Api whether frames come from a real device or from the blank
        // generator.
        Instance.HasCamera = cam is not null;
        if (cam is null)
        {
            // Without a camera, a black frame of the model's blank size is produced roughly every
            // 50 ms, so the rest of the pipeline still receives frames. The thread is never
            // stopped; as a background thread it ends with the program.
            Thread th = new Thread(async () =>
            {
                while (true)
                {
                    // Each pass builds a new image sized from Instance.Model, so a change to the
                    // blank size takes effect on the next frame.
                    var image = new Image<Rgb24>(
                        Instance.Model.blankCameraWidth,
                        Instance.Model.blankCameraHeight,
                        new Rgb24(0, 0, 0));
                    await FrameChanged(image);
                    Thread.Sleep(50);
                }
            });
            th.IsBackground = true;
            th.Start();
        }
        else
        {
            // A camera is opened only when both its descriptor and its video characteristics are
            // set; otherwise no frame source starts.
            if (cam.DeviceDescriptor is not null && cam.VideoCharacteristics is not null)
            {
                captureDevice = await cam.DeviceDescriptor.OpenAsync(
                        cam.VideoCharacteristics, OnPixelBufferArrived);
                captureDevice.Start();
            }
        }
    }
    /// <summary>
    /// The camera is stopped and released when the window closes, so the device is not held.
    /// </summary>
    protected override void OnClosed(EventArgs e)
    {
        // Stop is called before Dispose, so capture ends before the device is released.
        base.OnClosed(e);
        captureDevice?.Stop();
        captureDevice?.Dispose();
    }
    /// <summary>
    /// Runs for each buffer the capture device delivers. ReferImage gives a segment that points
    /// into the capture buffer rather than a copy, so the frame is decoded and passed on before
    /// ReleaseNow hands the buffer back.
    /// </summary>
    private async void OnPixelBufferArrived(PixelBufferScope bufferScope)
    {
        ArraySegment<byte> image = bufferScope.Buffer.ReferImage();

        using (var stream = image.AsStream())
        {
            Image<Rgb24> frame = SixLabors.ImageSharp.Image.Load<Rgb24>(stream);
            await FrameChanged(frame);
            bufferScope.ReleaseNow();
        }
    }
    /// <summary>
    /// Shows the export window in non-sharing mode, the same steps as the Export command built in
    /// CreateMenu.
    /// </summary>
    private async void mnuExport_Executed(object? sender, EventArgs e)
    {
        using var x = new ExportWindow(this, this.Instance, this.Gui, false);
        await x.ShowModalAsync(this);
    }

    /// <summary>
    /// Shows the same export window with its sharing flag set to true.
    /// </summary>
    private async void mnuShare_Executed(object? sender, EventArgs e)
    {
        using var x = new ExportWindow(this, this.Instance, this.Gui, true);
        await x.ShowModalAsync(this);
    }

    /// <summary>
    /// Same steps as the Project Settings command in CreateMenu: detach the project, edit it, save
    /// it, then assign it back.
    /// </summary>
    private async void mnuProjectSettings_Executed(object? sender, EventArgs e)
    {
        var project = this.Instance.Project;
        if (project is not null)
        {
            this.Instance.Project = null;
            using var settings = new TimelapseProjectSettings(project);
            await settings.ShowModalAsync(this);
            project.Save();
            this.Instance.Project = project;
        }
    }

    /// <summary>
    /// Same steps as the New Project command in CreateMenu: pick a save path, derive the project
    /// directory from it, configure the project, save it and make it current.
    /// </summary>
    private async void mnuNew_Executed(object? sender, EventArgs e)
    {
        var fs = this.Gui.CurrentFileSystem;
        if(fs is not null)
        {
            var file = fs.ShowSaveDialog(this, new FileFilter[] { new FileFilter("Timelapse Project", ".tlnp") }, "");
            if (!string.IsNullOrWhiteSpace(file))
            {
                var fname = Path.ChangeExtension(file, "");
                if (!string.IsNullOrWhiteSpace(fname))
                {
                    var newDir = fs + fname.Substring(0, fname.Length - 1);
                    if (newDir is not null)
                    {
                        TimelapseProject proj = new TimelapseProject();
                        proj.ProjectLocation = newDir;
                        using var settings = new TimelapseProjectSettings(proj);
                        await settings.ShowModalAsync(this);
                        proj.Save();
                        this.Instance.Project = proj;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Same steps as the Open Project command in CreateMenu.
    /// </summary>
    private void mnuOpen_Executed(object? sender, EventArgs e)
    {
        var fs = this.Gui.CurrentFileSystem;
        if (fs is not null)
        {
            var file = fs.ShowOpenDialog(this, new FileFilter[] { new FileFilter("Timelapse Project", ".tlnp") }, "");
            if (!string.IsNullOrWhiteSpace(file))
            {
                if(fs.FileExists(file))
                {
                    var fname = Path.ChangeExtension(file, "");
                    if (!string.IsNullOrWhiteSpace(fname))
                    {
                        var newDir = fs + fname.Substring(0, fname.Length - 1);
                        if (newDir is not null)
                        {
                            this.Instance.Project = TimelapseProject.Open(newDir);
                        }
                    }
                }
            }
        }
    }

    #region EVENT_TOGGLE
    /// <summary>
    /// Sets the Api recording state from the check command. Recording_Changed is unhooked around
    /// the assignment so that a change event raised by the Api does not set record.Checked again
    /// and loop back into this handler.
    /// </summary>
    private void Record_CheckedChanged(object? sender, EventArgs args)
    {
        Instance.RecordingChanged -= Recording_Changed;
        Instance.Recording = record.Checked;
        Instance.RecordingChanged += Recording_Changed;
    }

    private void RealTime_CheckedChanged(object? sender, EventArgs args)
    {
        Instance.RealTimeChanged -= RealTime_Changed;
        Instance.RealTime = oneX.Checked;
        Instance.RealTimeChanged += RealTime_Changed;
    }

    /// <summary>
    /// Updates the check command from the Api. Record_CheckedChanged is unhooked around the update
    /// so the change does not write back to the Api.
    /// </summary>
    private void Recording_Changed(object sender, EventArgs args)
    {
        record.CheckedChanged -= Record_CheckedChanged;
        record.Checked = Instance.Recording;
        record.CheckedChanged += Record_CheckedChanged;
    }
    /// <summary>
    /// Updates the Real Time check from the Api. RealTime_CheckedChanged is unhooked around the
    /// update so the change is not written back.
    /// </summary>
    private void RealTime_Changed(object sender, EventArgs args)
    {
        oneX.CheckedChanged -= RealTime_CheckedChanged;
        oneX.Checked = Instance.RealTime;
        oneX.CheckedChanged += RealTime_CheckedChanged;
    }

    public void ProjectClosed(object? sender, EventArgs args)
    {

    }

    /// <summary>
    /// When a project is present after opening, recording is switched off, so recording is off when
    /// a project opens.
    /// </summary>
    public void ProjectOpened(object? sender, EventArgs args)
    {
        if(Instance.Project is not null)
        {
            Instance.Recording = false;
        }
    }
    #endregion

    /// <summary>
    /// Stretches the picture box over the client area below and to the right of its position. For
    /// an 800×600 client area with the box at (0, 40), it becomes 800 wide and 560 high.
    /// </summary>
    private void MainForm_SizeChanged(object? sender, EventArgs e)
    {
        pictureBox.Height = this.ClientSize.Height - pictureBox.Location.Y;
        pictureBox.Width = this.ClientSize.Width - pictureBox.Location.X;
    }
}
