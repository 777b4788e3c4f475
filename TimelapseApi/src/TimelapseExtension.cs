using System;
using System.IO;
using System.Threading.Tasks;

namespace TimelapseApi {
    /// <summary>
    /// Base class for add-ons. The host creates it with a parameterless constructor, then sets
    /// FileName and Instance before creation runs.
    /// </summary>
    public abstract class TimelapseExtension : IDisposable {
        /// <summary>
        /// The Name of the Extension
        /// </summary>
        public abstract string Name { get; }
        /// <summary>
        /// The ID of the Extension
        /// </summary>
        public abstract Guid Id { get; }

        /// <summary>
        ///  The instance of the Api
        /// </summary>
        public Api Instance { get; internal set; }

        /// <summary>
        /// Owner used for built-in registrations. Its empty Guid matches no installed add-on in the
        /// deny lists.
        /// </summary>
        private class NullExtension : TimelapseExtension {
            public override string Name => "Timelapse";

            public override Guid Id => Guid.Empty;
        }

        /// <summary>
        /// A null Instance of TimelapseExtension
        /// </summary>
        public static TimelapseExtension Null => _null;

        private static NullExtension _null = new NullExtension();

        /// <summary>
        /// Internal file name.
        /// </summary>
        public string FileName { get; internal set; }

        /// <summary>
        /// Called on Create (Initialize your extension here)
        /// </summary>
        /// <param name="features">ExtensionFeatures</param>
        protected virtual async Task OnCreateAsync(ExtensionFeatures features) {
            await Task.FromResult(true);
        }

        /// <summary>
        /// Called on Create (Initialize your extension here)
        /// </summary>
        /// <param name="features">ExtensionFeatures</param>
        protected virtual void OnCreate(ExtensionFeatures features) {
        }

        /// <summary>
        /// Gets the Folder where extensions save their data
        /// </summary>
        public string GetExtensionFolder() {
            // The folder is keyed by Id rather than by name, so data survives a rename. It is
            // created on every call.
            var ret =
                Api.GetInternalFile($"ExtensionData/{Id}");
            Directory.CreateDirectory(ret);
            return ret;
        }

        /// <summary>
        /// Returns null when no project or project location is open. It creates the
        /// ExtensionData/{Id} folders inside the project first.
        /// </summary>
        public TimelapseFileSystem? GetProjectSpecificLocation() {
            if (Instance != null && Instance.Project != null && Instance.Project.ProjectLocation != null) {
                Instance.Project.ProjectLocation.CreateDirectory("ExtensionData");
                Instance.Project.ProjectLocation.CreateDirectory($"ExtensionData/{Id}");
                return new Protect(Instance.Project.ProjectLocation + $"ExtensionData/{Id}");
            }

            return null;
        }

        /// <summary>
        /// Runs the async hook first and then the sync hook, on the same features object. Closing
        /// the object afterwards makes any Register call from later code do nothing.
        /// </summary>
        internal async Task _Create() {
            ExtensionFeatures features = new ExtensionFeatures(this);
            await OnCreateAsync(features);
            OnCreate(features);
            features.Close();
        }

        /// <summary>
        /// Disposing only calls OnDestroy. The host does not remove registrations, so the add-on
        /// must remove its own.
        /// </summary>
        public void Dispose() {
            this.OnDestroy();
        }

        /// <summary>
        /// Called on Destroy. If you register any Feature, please unregister it here.
        /// </summary>
        protected virtual void OnDestroy() {
        }
    }
}
