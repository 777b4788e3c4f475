/*
 * Edits a TimeSpan through four number steppers for days, hours, minutes and seconds, laid out in
 * two rows, and raises ValueChanged whenever any stepper changes. Value builds a TimeSpan from the
 * stepper values on each read and splits one back into them on write.
 */
using Eto.Forms;
using System;

namespace Timelapse.Desktop
{
    
    public class TimeSpanControl : StackLayout
    {
        NumericStepper[] steppers;
        Label[] lbls;

        public event EventHandler<EventArgs> ValueChanged;

        public TimeSpanControl() : base()
        {
            // Minutes and seconds allow up to 60; the TimeSpan constructor carries the overflow,
            // so 0 h 60 min 0 s reads as 1 hour.
            steppers = new NumericStepper[]
            {
                new NumericStepper()
                {
                    // Days stop one below TimeSpan's largest day count, so any hours, minutes and
                    // seconds added to them still fit in the TimeSpan that Value reads.
                    MinValue = 0,
                    MaxValue = TimeSpan.MaxValue.Days - 1,
                },
                new NumericStepper()
                {
                    MinValue = 0,
                    MaxValue = 23
                },
                new NumericStepper()
                {
                    MinValue = 0,
                    MaxValue = 60
                },
                new NumericStepper()
                {
                    MinValue = 0,
                    MaxValue = 60
                }
            };
            lbls = new Label[]
            {
                new Label()
                {
                    Text = "Days:      ",
                },
                new Label()
                {
                    Text = "Hours:     ",
                },
                new Label()
                {
                    Text = "Minutes:   ",
                },
                new Label()
                {
                    Text="Seconds:   "
                },
            };
            // Every stepper forwards to the same event with this control as sender, so listeners
            // reread Value rather than learn which field moved.
            foreach (var item in steppers)
            {
                item.ValueChanged += (sender, e) =>
                {
                    ValueChanged?.Invoke(this, EventArgs.Empty);
                };
            }
            // Days and hours share the first row, minutes and seconds the second.
            Orientation = Orientation.Vertical;
            var sl = new StackLayout()
            {
                Orientation = Orientation.Horizontal
            };
            sl.Items.Add(lbls[0]);
            sl.Items.Add(steppers[0]);
            sl.Items.Add(lbls[1]);
            sl.Items.Add(steppers[1]);
            Items.Add(sl);
            sl = new StackLayout()
            {
                Orientation = Orientation.Horizontal
            };
            sl.Items.Add(lbls[2]);
            sl.Items.Add(steppers[2]);
            sl.Items.Add(lbls[3]);
            sl.Items.Add(steppers[3]);
            Items.Add(sl);
        }

        public TimeSpan Value
        {
            // The casts drop any fraction in a stepper value.
            get => new TimeSpan((int)steppers[0].Value, (int)steppers[1].Value, (int)steppers[2].Value, (int)steppers[3].Value);
            // Milliseconds and smaller are not kept, so 1.5 seconds written here reads back as 1
            // second.
            set
            {
                steppers[0].Value = value.Days;
                steppers[1].Value = value.Hours;
                steppers[2].Value = value.Minutes;
                steppers[3].Value = value.Seconds;
            }
        }

        private void OnStepperValueChanged(object sender, EventArgs e)
        {
            ValueChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
