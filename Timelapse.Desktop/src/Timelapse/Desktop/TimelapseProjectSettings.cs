/*
 * Dialog that edits a TimelapseProject in place. Each control writes its value back into proj as
 * soon as it changes, so Save only closes the dialog, and closing it any other way keeps the edits
 * too. It offers a section name with suggestions from the project's Sections folder. Two tabs
 * decide, by which one is selected, whether the project uses estimated lengths or a fixed
 * interval.
 */
using Eto.Forms;
using TimelapseApi;
using Eto.Drawing;

namespace Timelapse.Desktop
{
    public class TimelapseProjectSettings : Dialog
    {
        public TimelapseProjectSettings(TimelapseProject proj) : base()
        {
            Title = "Project Settings";

            var button = new Button()
            {
                Text = "Save"
            };

            var comboBox = new ComboBox();

            // Without a project location or a Sections folder, the box has no suggestions but
            // still accepts typed text.
            if (proj.ProjectLocation is not null && proj.ProjectLocation.DirectoryExists("Sections"))
            {
                foreach (var item in proj.ProjectLocation.GetDirectories("Sections", "*"))
                {
                    comboBox.Items.Add(item);
                }
            }
            // The starting text and values are set before each change handler is attached, so
            // filling the controls does not write back into proj.
            comboBox.Text = proj.SectionName;

            comboBox.TextChanged += (sender, e) =>
            {
                proj.SectionName = comboBox.Text;
            };

            var lay = new DynamicLayout();
            lay.BeginVertical();
            lay.BeginHorizontal();
            lay.Add(new Label()
            {
                Text="Section name:"
            });
            lay.EndBeginHorizontal();
            lay.Add(comboBox,true);
            lay.EndBeginHorizontal();

            TabControl tabControl = new TabControl();

            var intervalSelector = new TimeSpanControl();
            intervalSelector.Value = proj.Interval;
            intervalSelector.ValueChanged += (sender, e) =>
            {
                // Writes the stepper value into proj.Interval; the estimated-length handlers below
                // read proj.Interval at event time, so they act on whatever it holds then.
                proj.Interval = intervalSelector.Value;
            };

            var estimatedStuff = new StackLayout();
            estimatedStuff.Orientation = Orientation.Vertical;
            estimatedStuff.Items.Add(new Label() { Text = "Estimated Project Length:" });
            var estProjLen = new TimeSpanControl();
            estProjLen.Value = proj.Interval.EstimatedProjectLength;
            estProjLen.ValueChanged += (sender, e) =>
            {
                proj.Interval.EstimatedProjectLength = estProjLen.Value;
            };
            estimatedStuff.Items.Add(estProjLen);
            estimatedStuff.Items.Add(new Label() { Text = "Estimated Video Length:" });
            var estVidLen = new TimeSpanControl();
            estVidLen.Value = proj.Interval.EstimatedVideoLength;
            estVidLen.ValueChanged += (sender, e) =>
            {
                proj.Interval.EstimatedVideoLength = estVidLen.Value;
            };
            estimatedStuff.Items.Add(estVidLen);
            tabControl.Pages.Add(new TabPage()
            {
                Content = estimatedStuff,
                Text="Estimated"
            });
            tabControl.Pages.Add(new TabPage()
            {
                Content = intervalSelector,
                Text="Interval"
            });
            // Tab 0 is Estimated and tab 1 is Interval, following the order the pages are added
            // above; this mapping and the one in the handler below must match.
            tabControl.SelectedIndex = proj.Interval.UseEstimated ? 0 : 1;
            tabControl.SelectedIndexChanged += (sender, e) =>
            {
                proj.Interval.UseEstimated = tabControl.SelectedIndex == 0;
            };
            
            lay.Add(tabControl, true);
            lay.EndHorizontal();
            lay.EndBeginVertical();

            lay.BeginHorizontal();
            lay.AddSpace();
            lay.Add(button);
            lay.EndHorizontal();
            lay.EndVertical();

            button.Click += (sender, e) =>
            {
                Close();
            };

            Content = lay;
            Resizable = true;
        }
    }
}
