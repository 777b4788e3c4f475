/*
 * Builds a settings dialog from the fields of api.Model, lets the user edit them, and on Save
 * writes them back and calls api.SaveModel. Per-extension permission rows are built once from
 * api._frameHandlers and shared through coll with FrameHandlerSettingsForm, which edits them in
 * place. The two global permission flags live in captured locals, because their check boxes exist
 * only while that sub-dialog is open. The Save handler reads those locals, the controls and the
 * rows, and is the only place the model changes, apart from installing extensions.
 */
using Eto.Drawing;
using Eto.Forms;
using System.Collections.Generic;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using TimelapseApi;
using System;
using System.Diagnostics;

namespace TimelapseApi
{
    /// <summary>
    /// Changes stay in local variables and controls until Save is pressed; closing any other way
    /// drops them.
    /// </summary>
    class TimelapseSettings : Dialog
    {
        public TimelapseSettings(Api api)
        {
            Width = 320;
            Height = 240;
            Title = "Settings";
            // These locals are captured by both the frame handler button and the Save handler, so
            // a choice made in the sub-dialog survives until Save even though its check boxes are
            // thrown away.
            bool overLayBoxState = api.Model.canOverlayVideo;
            bool blockBoxState = api.Model.canBlockFrames;

            List<FrameHandlerSettingsForm.FrameHandlerSettings> ls = new List<FrameHandlerSettingsForm.FrameHandlerSettings>();
            List<TimelapseExtension> lsExt = new List<TimelapseExtension>();
            // coll holds the same list object as ls, so rows added below are the rows the
            // sub-dialog shows and the Save handler reads.
            FrameHandlerSettingsForm.FrameHandlerSettingsCollection coll = new FrameHandlerSettingsForm.FrameHandlerSettingsCollection(ls);

            // Only one row per extension is kept, labelled with its first handler name, because
            // permissions are stored per extension Id.
            foreach (var i in api._frameHandlers) 
            {
                // For example, handlers (A, "h1"), (A, "h2") and (B, "h3") give two rows: A
                // labelled "h1" and B labelled "h3".
                if (!lsExt.Contains(i.Item3)) 
                { 
                    // A box starts ticked unless the extension's Id is in the matching denied
                    // list, so ticked means allowed.
                    ls.Add(new FrameHandlerSettingsForm.FrameHandlerSettings(i.Item3, i.Item2, !api.Model.deniedOverlayExtensions.Contains(i.Item3.Id), !api.Model.deniedBlockExtensions.Contains(i.Item3.Id))); 
                    lsExt.Add(i.Item3); 
                } 
            }
            // lsExt served only to detect repeats while the rows were built.
            lsExt.Clear();
            Button frameHandlerSettingsButton = new Button { Text = "Frame Handler Settings" };
            Button configFolderButton = new Button { Text = "Configuration folder" };
            Button installExtensionsButton = new Button { Text = "Install Extension" };
            CheckBox addEnabledOnInstallBox = new CheckBox { Text = "Add extensions on install" };
            addEnabledOnInstallBox.Checked = api.Model.addExtensionOnInstall;
            CheckBox useCustomFilePickerForNativeFS = new CheckBox { Text = "Use Custom File Picker For Native FileSystem" };
            useCustomFilePickerForNativeFS.Checked = api.Model.useCustomFilePickerForNativeFS;
            // Files are installed one after another. The enable flag comes from the check box as
            // it is now, so an unsaved tick still applies.
            installExtensionsButton.Click += async (sender, e) =>
            {
                using (var ofd = new OpenFileDialog())
                {
                    ofd.MultiSelect = true;
                    ofd.Filters.Add(new FileFilter("Timelapse Extension", ".tle", ".zip"));
                    if (ofd.ShowDialog(this) == DialogResult.Ok)
                    {
                        foreach (var file in ofd.Filenames)
                        {
                            // Installing takes effect right away and does not wait for Save.
                            await ExtensionLoader.InstallExtension(file, addEnabledOnInstallBox.Checked ?? false);
                        }
                    }
                }
            };
            CheckBox enableWebserver = new CheckBox() { Text = "Enable webserver" };
            enableWebserver.Checked = api.Model.enableWebServer;
            configFolderButton.Click += (sender, e) =>
            {
                using (Process p = new Process())
                {
                    // With shell execute the operating system opens the path with its default
                    // handler. Disposing the Process object releases only its handle, not the
                    // program it started.
                    p.StartInfo = new ProcessStartInfo(Api.GetInternalFile())
                    {
                        UseShellExecute = true
                    };
                    p.Start();
                }
            };
            // New check boxes are made on every open, seeded from the local state, and copied back
            // after the modal dialog closes.
            frameHandlerSettingsButton.Click += (sender, e) =>
            {
                coll.OverlayEnabled = new CheckBox();
                coll.BlockEnabled = new CheckBox();
                coll.OverlayEnabled.Checked = overLayBoxState;
                coll.BlockEnabled.Checked = blockBoxState;

                // ShowModal returns only after the sub-dialog closes, so the reads below see the
                // user's final ticks.
                using (var dg = new FrameHandlerSettingsForm(coll))
                {
                    dg.ShowModal(this);
                }
                // A null tri-state value counts as unchecked.
                overLayBoxState = coll.OverlayEnabled.Checked ?? false;
                blockBoxState = coll.BlockEnabled.Checked ?? false;
            };
            // g puts the scrollable settings above and the Save button below it, so the button
            // stays visible however far the content scrolls.
            DynamicLayout g = new DynamicLayout();
            var layout = new Scrollable();
            GroupBox blankCameraSize = new GroupBox() { Text = "Blank camera size" };
            // The steppers impose these bounds in the UI only; the model itself accepts any int.
            NumericStepper blankWidth = new NumericStepper() { Value = api.Model.blankCameraWidth, MinValue = 120, MaxValue = 65535 };
            NumericStepper blankHeight = new NumericStepper() { Value = api.Model.blankCameraHeight, MinValue = 90, MaxValue = 65535 };
            DynamicLayout blankSizeContent = new DynamicLayout();
            blankSizeContent.BeginVertical();
            blankSizeContent.BeginHorizontal();
            blankSizeContent.Add(blankWidth, true, false);
            blankSizeContent.Add(blankHeight, true, false);
            blankSizeContent.EndHorizontal();
            blankSizeContent.EndVertical();
            blankCameraSize.Content = blankSizeContent;
            DynamicLayout content = new DynamicLayout();
            layout.Content = content;
            content.BeginVertical();
            content.AddRow(frameHandlerSettingsButton);
            content.AddRow(configFolderButton);
            StackLayout stk = new StackLayout();
            stk.Orientation = Orientation.Horizontal;
            stk.Items.Add(enableWebserver);
            NumericStepper portStepper = new NumericStepper();
            // The range matches ushort, so the cast on save cannot overflow.
            portStepper.MinValue = 0;
            portStepper.MaxValue = ushort.MaxValue;
            // The stepper holds a double, and Save casts it back to ushort.
            portStepper.Value = api.Model.timelapsePort;
            stk.Items.Add(portStepper);
            content.AddRow(stk);
            content.AddRow(installExtensionsButton);
            content.AddRow(addEnabledOnInstallBox);
            content.AddRow(useCustomFilePickerForNativeFS);
            content.AddRow(blankCameraSize);
            // A null row fills the leftover height, so the rows above stay packed at the top.
            content.AddRow(null);
            content.EndVertical();

            g.BeginVertical();
            g.BeginHorizontal();
            g.Add(layout, true, true);
            Button btn = new Button { Text = "Save" };
            btn.Click += (sender, e) =>
            {
                // The fields of api.Model are assigned only here, so cancelling the dialog leaves
                // the model untouched.
                api.Model.canBlockFrames = blockBoxState;
                api.Model.canOverlayVideo = overLayBoxState;
                // Casting to int truncates any fraction in the stepper's double value.
                api.Model.blankCameraWidth = (int)blankWidth.Value;
                api.Model.blankCameraHeight = (int)blankHeight.Value;
                // Both denied lists are rebuilt from the grid rows, so extensions with no frame
                // handler lose any earlier denial.
                api.Model.deniedBlockExtensions.Clear();
                api.Model.deniedOverlayExtensions.Clear();
                api.Model.enableWebServer = enableWebserver.Checked ?? false;
                api.Model.timelapsePort = (ushort)portStepper.Value;
                api.Model.addExtensionOnInstall = addEnabledOnInstallBox.Checked ?? false;
                api.Model.useCustomFilePickerForNativeFS = useCustomFilePickerForNativeFS.Checked ?? false;
                // If the sub-dialog was never opened, each row still holds its starting ticks, so
                // the denials for these extensions are rebuilt unchanged.
                foreach (var i in coll.Items)
                {
                    if (!i.OverlayChecked)
                    {
                        api.Model.deniedOverlayExtensions.Add(i.Guid);
                    }
                    if (!i.BlockChecked)
                    {
                        api.Model.deniedBlockExtensions.Add(i.Guid);
                    }
                }
                // The model is persisted before the dialog closes. If SaveModel throws, the dialog
                // stays open with the model already changed in memory.
                api.SaveModel();
                this.Close();
            };
            g.EndBeginHorizontal();
            g.Add(btn, true, false);
            g.EndHorizontal();
            g.EndVertical();
            Content = g;
        }
    }

    /// <summary>
    /// Persisted settings; a new model allows overlay and blocking for all extensions and leaves
    /// the web server off.
    /// </summary>
    public class TimelapseSettingsModel
    {
        public TimelapseSettingsModel()
        {
            canOverlayVideo = true;
            deniedOverlayExtensions = new List<Guid>();
            deniedBlockExtensions = new List<Guid>();
            enableWebServer = false;
            timelapsePort = 49290;
            canBlockFrames = true;
            addExtensionOnInstall = true;
            blankCameraHeight = 720;
            blankCameraWidth = 1280;
        }
        public int blankCameraWidth { get; set; }
        public int blankCameraHeight { get; set; }
        /// <summary>
        /// Not set in the constructor, so a new model has this false.
        /// </summary>
        public bool useCustomFilePickerForNativeFS { get; set; }
        public bool addExtensionOnInstall { get; set; } //Automatically add extensions on install.
        public bool canOverlayVideo { get; set; }
        public bool canBlockFrames { get; set; }
        public List<Guid> deniedOverlayExtensions { get; set; }
        public List<Guid> deniedBlockExtensions { get; set; }
        public bool enableWebServer { get; set; }
        /// <summary>
        /// A ushort matches the port stepper's 0 to 65535 range. The default of 49290 lies inside
        /// it.
        /// </summary>
        public ushort timelapsePort { get; set; }
    }
}
