/*
 * Dialog that returns a TimelapseCamera pairing a capture device with one of its video formats, or
 * null. Devices come from FlashCap's CaptureDevices. Choosing a device fills and enables the
 * format list, choosing a format enables Select, and Select stores the result and closes. Closing
 * any other way resets the result to null through the close flag.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Eto.Forms;
using FlashCap;

namespace Timelapse.Desktop
{
    public class SelectCamera : Dialog<TimelapseCamera?>
    {
        public SelectCamera()
        {
            Title = "Select Camera";
            var accept = new Button()
            {
                Text = "Select",
                Enabled = false
            };
            var cameraSelector = new DropDown();
            var characteristicsSelector = new DropDown();

            CaptureDevices captureDevices = new CaptureDevices();

            List<CameraObject> cameras = new List<CameraObject>();

            ObservableCollection<CharacteristicsObject> formats = new ObservableCollection<CharacteristicsObject>();

            // Devices reporting no formats are left out, so dropdown indices refer to the cameras
            // list, not to the enumeration order.
            foreach (var desc in captureDevices.EnumerateDescriptors())
            {
                if (desc.Characteristics.Length > 0)
                {
                    cameras.Add(new CameraObject(desc));
                }
            }

            cameraSelector.DataStore = cameras;

            characteristicsSelector.DataStore = formats;
            characteristicsSelector.Enabled = false;
            characteristicsSelector.SelectedIndexChanged += (_, _) =>
            {
                accept.Enabled = characteristicsSelector.SelectedIndex > -1;
            };

            cameraSelector.SelectedIndexChanged += (_, _) =>
            {
                if (cameraSelector.SelectedIndex > -1)
                {
                    characteristicsSelector.Enabled = true;
                    // Cleared first so the list holds only the current device's formats; because
                    // the collection is observable, the dropdown refreshes as items are added.
                    formats.Clear();
                    foreach (var item in cameras[cameraSelector.SelectedIndex].Descriptor.Characteristics)
                    {
                        formats.Add(new CharacteristicsObject(item));
                    }
                }
            };
            // close is set only by the Select handler just before Close, letting the Closing
            // handler tell a real selection from a dismissal.
            bool close = false;
            accept.Click += (_, _) =>
            {
                var cameraIndex = cameraSelector.SelectedIndex;
                var formatIndex = characteristicsSelector.SelectedIndex;
                // Both lists are checked for entries as well as for a selection before they are
                // indexed.
                if (cameraIndex > -1 && cameras.Count > 0 && formatIndex > -1 && formats.Count > 0)
                {
                    Result = new TimelapseCamera(cameras[cameraIndex].Descriptor, formats[formatIndex].Characteristics);
                    close = true;
                    this.Close();
                }
            };
            Closing += (_, _) =>
            {
                if (!close)
                {
                    // Makes a dismissed dialog yield null rather than depend on the default
                    // Result.
                    Result = null;
                }
            };
            var bg = new DynamicLayout();
            bg.BeginVertical();
            bg.BeginHorizontal();
            bg.Add(cameraSelector, true);
            bg.EndBeginHorizontal();
            bg.Add(characteristicsSelector);
            bg.EndBeginHorizontal();
            bg.Add(accept);
            bg.EndHorizontal();
            bg.EndVertical();
            Content = bg;
        }

        /// <summary>
        /// Wraps a descriptor so the dropdown shows the device name through ToString.
        /// </summary>
        public class CameraObject
        {
            public CameraObject(CaptureDeviceDescriptor desc)
            {
                Descriptor = desc;
            }
            public CaptureDeviceDescriptor Descriptor { get; set; }

            public override string ToString()
            {
                return Descriptor.Name;
            }
        }

        /// <summary>
        /// Wraps a format; its dropdown text is whatever VideoCharacteristics.ToString returns.
        /// </summary>
        public class CharacteristicsObject
        {
            public CharacteristicsObject(VideoCharacteristics chr)
            {
                Characteristics = chr;
            }
            public VideoCharacteristics Characteristics { get; set; }

            public override string ToString()
            {
                return Characteristics.ToString();
            }
        }
    }


    /// <summary>
    /// Result of the dialog: the chosen device descriptor and the format picked for it.
    /// </summary>
    public class TimelapseCamera
    {
        public TimelapseCamera(CaptureDeviceDescriptor desc, VideoCharacteristics characteristics)
        {
            DeviceDescriptor = desc;
            VideoCharacteristics = characteristics;
        }

        public CaptureDeviceDescriptor DeviceDescriptor { get; set; }
        public VideoCharacteristics VideoCharacteristics { get; set; }
    }
}
