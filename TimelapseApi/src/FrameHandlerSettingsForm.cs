/*
 * Shows a settings dialog for frame handlers, with two caller-made checkboxes above a grid whose
 * rows are the collection's FrameHandlerSettings items. The two checkbox columns are bound by
 * property name to OverlayChecked and BlockChecked, so ticking a cell changes that item, while the
 * two name columns are read-only. The OK button only closes the dialog, and the caller reads the
 * items and the checkbox states afterwards.
 */
using Eto.Drawing;
using Eto.Forms;
using System;
using System.Collections.Generic;

namespace TimelapseApi
{
    class FrameHandlerSettingsForm : Dialog
    {
        public FrameHandlerSettingsForm(FrameHandlerSettingsCollection col)
        {
            // Both checkboxes must be set before construction; if either is null, the dialog is
            // left with no size, title or content.
            if(col.OverlayEnabled == null || col.BlockEnabled == null)
            {
                return;
            }
            Width = 640;
            Height = 240;
            Resizable = true;
            Title = "Frame Handler Settings";

            Button btn = new Button { Text = "OK" };
            btn.Click += (sender, e) => this.Close();
            var layout = new DynamicLayout();
            { 
                GridView<FrameHandlerSettings> view = new GridView<FrameHandlerSettings>();

                // Each column names its property with nameof, so renaming a property keeps the
                // binding in step.
                view.Columns.Add(new GridColumn
                {
                    HeaderText = "HandlerName",
                    DataCell = new TextBoxCell(nameof(FrameHandlerSettings.HandlerName)),
                    Editable = false
                }
                );
                view.Columns.Add(new GridColumn
                {
                    HeaderText = "Extension Name",
                    DataCell = new TextBoxCell(nameof(FrameHandlerSettings.ExtensionName)),
                    Editable = false
                }
                );
                view.Columns.Add(new GridColumn
                {
                    HeaderText = "Allow Overlay",
                    DataCell = new CheckBoxCell(nameof(FrameHandlerSettings.OverlayChecked)),
                    Editable = true,
                }
                );
                view.Columns.Add(new GridColumn
                {
                    HeaderText = "Allow Block from Recording frame",
                    DataCell = new CheckBoxCell(nameof(FrameHandlerSettings.BlockChecked)),
                    Editable = true,
                }
                );
                // The grid is given the caller's own list, so edits land in those item objects.
                view.DataStore = col.Items;
                col.OverlayEnabled.Text = "Allow Overlay";
                col.BlockEnabled.Text = "Allow Block from Recording frame";
                // Rows from top to bottom are the overlay checkbox, the block checkbox, the grid
                // (the only row that stretches vertically) and the OK button.
                layout.BeginVertical();
                layout.BeginHorizontal();
                layout.Add(col.OverlayEnabled, true, false);
                layout.EndBeginHorizontal();
                layout.Add(col.BlockEnabled, true, false);
                layout.EndBeginHorizontal();
                layout.Add(view, true, true);
                layout.EndBeginHorizontal();
                layout.Add(btn, true, false);
                layout.EndHorizontal();
                layout.EndVertical();
            }
            Content = layout;
        }
        internal class FrameHandlerSettingsCollection
        {
            public FrameHandlerSettingsCollection(List<FrameHandlerSettings> items)
            {
                Items = items;
            }
            /// <summary>
            /// Created by the caller; this form only sets their Text and places them in the layout.
            /// </summary>
            public CheckBox OverlayEnabled { get; set; }
            public CheckBox BlockEnabled { get; set; }
            public List<FrameHandlerSettings> Items { get; set; }
        }
        internal class FrameHandlerSettings
        {
            /// <summary>
            /// Copied from the extension's Id and shown in no column.
            /// </summary>
            public Guid Guid;
            public FrameHandlerSettings(TimelapseExtension ext, string handlerName, bool overlay, bool block)
            {
                ExtensionName = ext.Name;
                Guid = ext.Id;
                HandlerName = handlerName;
                OverlayChecked = overlay;
                BlockChecked = block;
            }
            public string HandlerName { get; set; }
            public string ExtensionName { get; set; }
            public bool OverlayChecked { get; set; }
            public bool BlockChecked { get; set; }
        }
    }
}
