/*
 * Builds a dialog where the user picks one of the exporters named in guiData.Export and, when
 * share is true, one of the targets in guiData.Share. It then runs instance.Export and hands the
 * produced file to the chosen target. The accept button opens up step by step. In plain mode,
 * choosing an export enables it directly. In share mode, choosing an export refills and enables
 * the share list, and accept stays disabled until a share target is also chosen. Nothing is
 * exported until accept is clicked.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using Eto.Forms;
using Eto.Drawing;
using SixLabors.ImageSharp.Processing;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp;
using TimelapseApi;

namespace Timelapse.Desktop
{
    class ExportWindow : Dialog
    {
        public ExportWindow(Form main,Api instance,GuiData guiData,bool share)
        {
            Title = share ? "Export and Share" : "Export";
            var bg = new DynamicLayout();
            bg.BeginHorizontal();
            
            bg.BeginVertical();
            Button acceptBtn = new Button()
            {
                Text = share ? "Export and Share" : "Export",
                Enabled=false
            };
            // shares is observable, so refilling it on each export selection updates shareDD's
            // list in place.
            ObservableCollection<Share> shares = new ObservableCollection<Share>();
            List<Export> exports = new List<Export>();
            DropDown export = new DropDown();
            bg.Add(export,true);
            DropDown shareDD = new DropDown() {
                Enabled = false,
                DataStore = shares
            };
            if (share)
            {
                bg.EndBeginHorizontal();
                bg.Add(shareDD);
            }
            bg.EndHorizontal();

            bg.EndBeginVertical();
            bg.AddSpace(true, true);
            bg.BeginHorizontal();
            bg.AddSpace();
            bg.Add(acceptBtn);
            bg.EndHorizontal();
            bg.EndVertical();
            Content = bg;
            // When guiData.Export is null, no handlers are attached, so the dialog shows an empty
            // list and accept stays disabled.
            if (guiData.Export != null)
            {
                foreach (var exporter in guiData.Export)
                {
                    exports.Add(new Export(exporter.text));
                }
                
                
                export.DataStore = exports;
                export.SelectedIndexChanged += (_, _) =>
                {
                    if(export.SelectedIndex > -1 && exports.Count > 0)
                    {
                        if (share)
                        {
                            acceptBtn.Enabled = false;
                            shareDD.Enabled = true;
                            // The target list is cleared and rebuilt on every export change, so
                            // targets are never duplicated, and accept stays off until a target is
                            // picked again.
                            shares.Clear();
                            if (guiData.Share != null)
                            {
                                foreach (var target in guiData.Share)
                                {
                                    shares.Add(new Share(target.text, target.show));
                                }
                            }

                        }
                        else
                        {
                            acceptBtn.Enabled = true;
                        }
                       
                    }
                    else
                    {
                        acceptBtn.Enabled = false;
                        shareDD.Enabled = false;
                    }
                    
                };
                shareDD.SelectedIndexChanged += delegate
                {
                    acceptBtn.Enabled = shareDD.SelectedIndex > -1 && shares.Count > 0 ;
                    
                };
                acceptBtn.Click += async (_, _) =>
                {
                    // exports is filled in guiData.Export order, so the selected index goes to
                    // instance.Export as a position in that list.
                    var idx = export.SelectedIndex;
                    Func<Window, string, Task>? dlg = null;
                    if (share)
                    {
                        dlg = shares[shareDD.SelectedIndex].ShowDialog;
                    }
                    var file = await instance.Export(main, idx);
                    // Sharing runs only when the export returned a nonblank path to an existing
                    // file; a blank or missing path skips the share dialog.
                    if (share && dlg != null && !string.IsNullOrWhiteSpace(file) && File.Exists(file))
                    {
                        await dlg(main, file);
                    }
                };
            }
        }

        public class Export
        {
            public Export(string text)
            {
                Text = text;
            }

            public string Text { get; set; }

            public override string ToString()
            {
                return Text;
            }
        }

        /// <summary>
        /// Pairs a target's display text with the callback that receives the owner window and the
        /// exported file's path.
        /// </summary>
        public class Share
        {
            public Func<Window,string,Task> ShowDialog { get; set; }
            public string Text { get; set; }

            public Share(string text, Func<Window,string,Task> show)
            {
                ShowDialog = show;
                Text = text;
            }
            public override string ToString()
            {
                return Text;
            }
        }
    }
}
