/*
 * Gives a view of another TimelapseFileSystem rooted at one folder, joining each path handed in to
 * CurrentDirectory and passing it to the wrapped system. Listings and dialog results are cut back
 * to names below that folder. A view made from another view wraps the same underlying system with
 * the joined folder, so calls never pass through a chain of views. The minus operator makes a view
 * of an ancestor folder, which is how callers reach files beside the current folder.
 */
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using System;
using System.Collections.Generic;
using System.IO;

namespace TimelapseApi
{
    public class SubFileSystem : TimelapseFileSystem 
    {
        /// <summary>
        /// A view at "/Projects" given "Sky" yields a view over the same base system at the two
        /// joined, while a plain file system given "Sky" is joined with "/".
        /// </summary>
        public SubFileSystem(TimelapseFileSystem fs, string name)
        {
            if(fs is SubFileSystem SubFS)
            {
                FileSystem = SubFS.FileSystem;
                CurrentDirectory = CombinePath(SubFS.CurrentDirectory, name);
            }
            else
            {
                FileSystem = fs;
                CurrentDirectory = CombinePath("/", name);
            }
        }
        /// <summary>
        /// The system that receives every combined path; when set by the constructor it is never
        /// itself a SubFileSystem.
        /// </summary>
        public TimelapseFileSystem FileSystem { get; set; }
        /// <summary>
        /// An absolute path in the wrapped system, to which every path given to this view is
        /// joined.
        /// </summary>
        public string CurrentDirectory { get; set; }
        public override void CreateDirectory(string path)
        {
            FileSystem.CreateDirectory(CombinePath(CurrentDirectory, path));
        }

        public override void DeleteDirectory(string path)
        {
            FileSystem.DeleteDirectory(CombinePath(CurrentDirectory, path));
        }

        public override void DeleteFile(string path)
        {
            FileSystem.DeleteFile(CombinePath(CurrentDirectory, path));
        }

        public override bool DirectoryExists(string path)
        {
            return FileSystem.DirectoryExists(CombinePath(CurrentDirectory, path));
        }

        public override bool FileExists(string path)
        {
            return FileSystem.FileExists(CombinePath(CurrentDirectory, path));
        }

        public override Stream Open(string path, FileMode mode, FileAccess access, FileShare share)
        {
            return FileSystem.Open(CombinePath(CurrentDirectory, path), mode, access, share);
        }

        /// <summary>
        /// Path.GetFileName keeps only the last part of each entry, e.g. "/Projects/Sky/Sections"
        /// becomes "Sections", so results are bare names.
        /// </summary>
        protected override IEnumerable<string> GetDirectoriesImpl(string path, string filter = "*")
        {
            foreach(var dir in FileSystem.GetDirectories(CombinePath(CurrentDirectory, path), filter))
            {
                yield return Path.GetFileName(dir);
            }
        }

        public override string[] ShowOpenDialog(Eto.Forms.Window parent, Eto.Forms.FileFilter[] filters, bool multi, string startDir = "")
        {
            string newStartDir;
            // A blank start folder opens the dialog at this view's root; any other start folder is
            // taken relative to it.
            if (string.IsNullOrWhiteSpace(startDir))
            {
                newStartDir = CurrentDirectory;
            }
            else
            {
                newStartDir = CombinePath(CurrentDirectory, startDir);
            }
            var opens = FileSystem.ShowOpenDialog(parent, filters, multi, newStartDir);
            List<string> names = new List<string>();
            // The dialog may let the user browse anywhere; only names starting with
            // CurrentDirectory are kept, as paths below it like every path of this file system,
            // and each rejected one shows its own error box.
            foreach(var name in opens)
            {
                if (IsInside(name))
                {
                    // Cutting off the CurrentDirectory prefix leaves a rooted path in this view,
                    // e.g. "/Projects/Sky/a.png" under "/Projects/Sky" becomes "/a.png".
                    names.Add(name.Substring(CurrentDirectory.Length));
                }
                else
                {
                    Eto.Forms.MessageBox.Show($"You can't open file \"{name}\" because it exists outside of \"{CurrentDirectory}\"", Eto.Forms.MessageBoxButtons.OK, Eto.Forms.MessageBoxType.Error);
                }
            }
            return names.ToArray();
        }

        public override string ShowSaveDialog(Eto.Forms.Window parent, Eto.Forms.FileFilter[] filters, string startDir = "")
        {
            string newStartDir;
            if (string.IsNullOrWhiteSpace(startDir))
            {
                newStartDir = CurrentDirectory;
            }
            else
            {
                newStartDir = CombinePath(CurrentDirectory, startDir);
            }
            string name = FileSystem.ShowSaveDialog(parent, filters, newStartDir);
            // An empty or cancelled result passes through unchanged; only a non-empty name outside
            // the folder becomes null, and one inside it becomes a path below it.
            if (!string.IsNullOrWhiteSpace(name)&&!IsInside(name))
            {
                Eto.Forms.MessageBox.Show($"You can't save file \"{name}\" because it exists outside of \"{CurrentDirectory}\"", Eto.Forms.MessageBoxButtons.OK, Eto.Forms.MessageBoxType.Error);
                return null;
            }
            return string.IsNullOrWhiteSpace(name) ? name : name.Substring(CurrentDirectory.Length);
        }

        /// <summary>
        /// Follows the same rules as ShowSaveDialog for blank, outside and inside results, but for
        /// a folder.
        /// </summary>
        public override string ShowDirectoryDialog(Eto.Forms.Window parent, string startDir = "")
        {
            string newStartDir;
            if(string.IsNullOrWhiteSpace(startDir))
            {
                newStartDir = CurrentDirectory;
            }
            else
            {
                newStartDir = CombinePath(CurrentDirectory, startDir);
            }
            string name = FileSystem.ShowDirectoryDialog(parent, newStartDir);
            if(!string.IsNullOrWhiteSpace(name)&&!IsInside(name))
            {
                Eto.Forms.MessageBox.Show($"You can't open directory \"{name}\" because it exists outside of \"{CurrentDirectory}\"", Eto.Forms.MessageBoxButtons.OK, Eto.Forms.MessageBoxType.Error);
                return null;
            }
            return string.IsNullOrWhiteSpace(name) ? name : name.Substring(CurrentDirectory.Length);
        }

        /// <summary>
        /// A name is inside when, with "." and ".." resolved, it is CurrentDirectory or starts with
        /// CurrentDirectory and a separator, so a sibling folder whose name begins with the same
        /// text is outside.
        /// </summary>
        bool IsInside(string name)
        {
            // GetFullPath resolves a relative name against the process's working directory, and
            // the separator swap makes the comparison use '/' throughout.
            var full = Path.GetFullPath(name).Replace(Path.DirectorySeparatorChar, '/');
            // TrimEnd keeps the root case working: with CurrentDirectory "/" the prefix is "/"
            // rather than "//".
            return full == CurrentDirectory || full.StartsWith(CurrentDirectory.TrimEnd('/') + "/");
        }

        protected override IEnumerable<string> GetFilesImpl(string path, string filter = "*")
        {
            foreach(var file in FileSystem.GetFiles(CombinePath(CurrentDirectory,path), filter))
            {
                yield return Path.GetFileName(file);
            }
        }

        /// <summary>
        /// Climbs num levels with Path.GetDirectoryName, e.g. "/a/b/c" minus 1 gives "/a/b". Once
        /// no parent is left the result is "/", so a large num stops at the root. Zero or a
        /// negative num gives a new view over the same base system at the same folder.
        /// </summary>
        public static SubFileSystem operator -(SubFileSystem fs, int num)
        {
            string curr = fs.CurrentDirectory;
            for (int i = 0; i < num; i++)
            {
                string newCurr = Path.GetDirectoryName(curr);
                if(string.IsNullOrWhiteSpace(newCurr))
                {
                    curr = "/";
                    break;
                }
                else
                {
                    curr = newCurr;
                }
            }
            return new SubFileSystem(fs.FileSystem, curr);
        }
    }
}
