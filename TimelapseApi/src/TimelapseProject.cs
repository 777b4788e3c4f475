/*
 * Keeps a timelapse project's settings and writes its captured frames as numbered PNGs under
 * Sections/<SectionName> in the project folder. Save and Open store the settings as JSON in
 * "<folder name>.tlnp" in the folder's parent, and Open attaches the folder afterwards since
 * ProjectLocation is not serialized. Frame numbers are worked out lazily: the section folder's
 * PNGs are counted when the section name changes, and each frame saved after that takes the next
 * number. TimelapseInterval holds either a fixed capture interval or one derived from project and
 * video lengths.
 */
using Newtonsoft.Json;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using System;
using System.IO;
using System.Threading.Tasks;

namespace TimelapseApi
{
    public class TimelapseProject
    {
        /// <summary>
        /// Next frame number in the section named by _SectionForFrame, or -1 while no project
        /// folder is set.
        /// </summary>
        [JsonIgnore]
        private int _cframe;
        /// <summary>
        /// The section whose PNG files _cframe was last counted from.
        /// </summary>
        [JsonIgnore]
        private string _SectionForFrame = "";
        [JsonIgnore]
        public SubFileSystem? ProjectLocation { get; set; }
        [JsonIgnore]
        private int CurrentFrame 
        { 
            // Each read hands out the current number and advances it, so reading it twice skips a
            // frame number.
            get
            {
                UpdateFrameCounter();
                return _cframe++;
            }
        }
        /// <summary>
        /// Reading this doesn't advance the counter, and with no project folder it gives -1. Since
        /// it lacks JsonIgnore, serializing the project reads it too, which can create the section
        /// folder.
        /// </summary>
        public int FrameCount
        {
            get 
            {
                UpdateFrameCounter();
                return _cframe; 
            }
        }
        [JsonIgnore]
        public DateTime LastFrameTaken { get; set; }
        public string SectionName { get; set; }
        public TimelapseInterval Interval { get; set; }
        public TimelapseProject()
        {
            SectionName = "Default";
            Interval = TimeSpan.FromSeconds(1);
        }
        public void Save()
        {
            if(ProjectLocation!=null)
            {
                // A project at "/Projects/Sky" is written as "Sky.tlnp" in "/Projects".
                string name = Path.GetFileName(ProjectLocation.CurrentDirectory);

                (ProjectLocation - 1).WriteAllText($"{name}.tlnp", JsonConvert.SerializeObject(this));
            }
        }
        public static TimelapseProject? Open(SubFileSystem fs)
        {
            TimelapseProject? proj;

            string name = Path.GetFileName(fs.CurrentDirectory);
            proj = JsonConvert.DeserializeObject<TimelapseProject>((fs - 1).ReadAllText($"{name}.tlnp"));
            // A null from deserialization is returned as is, so callers must check it before use.
            if(proj == null)
            {
                return proj;
            }
            proj.ProjectLocation = fs;
            return proj;
        }
        private void UpdateFrameCounter()
        {
            if(ProjectLocation == null)
            {
                _cframe = -1;
                return;
            }
            // The count is redone only when SectionName differs, case-sensitively, from the last
            // counted section, so files added meanwhile by other code aren't seen until the
            // section changes.
            if (!SectionName.Equals(_SectionForFrame, StringComparison.Ordinal))
            {
                _SectionForFrame = SectionName;
                if (!ProjectLocation.DirectoryExists($"Sections/{SectionName}"))
                {
                    ProjectLocation.CreateDirectory($"Sections/{SectionName}");
                }
                // With 0.png to 4.png present the count is 5, so the next frame is saved as 5.png.
                _cframe = ProjectLocation.GetNumberOfFiles($"Sections/{SectionName}", "*.png");
            }
        }
        public async Task Save(Image<Rgb24> img)
        {
            if(ProjectLocation == null)
            {
                return;
            }
            // The frame number is taken before the existence check, so an existing file keeps its
            // content but its number is still used up.
            string name = $"Sections/{SectionName}/{CurrentFrame}.png";
            if (!ProjectLocation.FileExists(name))
            {
                using (Stream stream = ProjectLocation.Open(name, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    await img.SaveAsPngAsync(stream);
                }
            }
        }
    }
    public class TimelapseInterval
    {
        public TimelapseInterval()
        {
            UseEstimated = false;
            EstimatedVideoLength = TimeSpan.FromSeconds(1);
            EstimatedProjectLength = TimeSpan.FromSeconds(1);
        }
        public TimelapseInterval(TimeSpan estVidLen, TimeSpan estProjLen)
        {
            UseEstimated = true;
            EstimatedVideoLength = estVidLen;
            EstimatedProjectLength = estProjLen;
        }
        /// <summary>
        /// In fixed mode GetTimeSpan returns EstimatedVideoLength, so the given interval is stored
        /// there; EstimatedProjectLength is set to one second.
        /// </summary>
        public TimelapseInterval(TimeSpan interval)
        {
            UseEstimated = false;
            EstimatedVideoLength = interval;
            EstimatedProjectLength = TimeSpan.FromSeconds(1);
        }

        public bool UseEstimated { get; set; }
        public TimeSpan EstimatedVideoLength { get; set; }
        public TimeSpan EstimatedProjectLength { get; set; }
        public TimeSpan GetTimeSpan()
        {
            if(UseEstimated)
            {
                // Estimated mode gives project length divided by video length, e.g. 3600 s over 60
                // s gives a 60 s interval. A zero video length falls back to
                // EstimatedVideoLength.
                if(EstimatedVideoLength.TotalSeconds != 0)
                {
                    return TimeSpan.FromSeconds(EstimatedProjectLength.TotalSeconds/EstimatedVideoLength.TotalSeconds);
                }
            }
            return EstimatedVideoLength;
        }

        public static explicit operator double(TimelapseInterval interval)
        {
            return interval.GetTimeSpan().TotalSeconds;
        }
        public static implicit operator TimeSpan(TimelapseInterval interval)
        {
            return interval.GetTimeSpan();
        }

        /// <summary>
        /// Tuple order is (project, video); the conversion back hands them to the two-TimeSpan
        /// constructor as (video, project), so a round trip keeps both values.
        /// </summary>
        public static implicit operator (TimeSpan, TimeSpan)(TimelapseInterval span)
        {
            return (span.EstimatedProjectLength, span.EstimatedVideoLength);
        }
        public static implicit operator TimelapseInterval(TimeSpan span) 
        {
            return new TimelapseInterval(span);
        }
        public static implicit operator TimelapseInterval((TimeSpan, TimeSpan) span)
        {
            return new TimelapseInterval(span.Item2, span.Item1);
        }
    }
}
