using System.IO;
using System.Collections.Generic;

namespace JALVOTRO.AstroPM.Services
{
    /// <summary>
    /// Detects Windows Cloud-Files / Files-On-Demand placeholder files (e.g. Dropbox smart
    /// sync, OneDrive) via FILE_ATTRIBUTE_RECALL_ON_OPEN (0x40000) and
    /// FILE_ATTRIBUTE_RECALL_ON_DATA_ACCESS (0x400000) in raw attribute bits, and walks
    /// directory trees without failing on inaccessible directories.
    /// </summary>
    public static class CloudFileHelper
    {
        // FILE_ATTRIBUTE_RECALL_ON_OPEN (0x40000) and
        // FILE_ATTRIBUTE_RECALL_ON_DATA_ACCESS (0x400000); either one indicates a
        // cloud-only placeholder whose bytes haven't been hydrated locally yet.
        const FileAttributes RecallOnOpen       = (FileAttributes)0x40000;
        const FileAttributes RecallOnDataAccess = (FileAttributes)0x400000;

        public static bool IsCloudPlaceholder(FileAttributes attr)
        {
            // Either bit alone marks a placeholder; a normal local file has neither.
            return (attr & (RecallOnDataAccess | RecallOnOpen)) != 0;
        }

        public static bool IsCloudPlaceholder(string path)
        {
            // Unreadable or missing paths count as not a placeholder, so callers treat them as
            // ordinary files.
            try { return IsCloudPlaceholder(File.GetAttributes(path)); }
            catch { return false; }
        }

        /// <summary>
        /// Walks a directory tree with behaviors a plain Directory.GetFiles(root, "*",
        /// SearchOption.AllDirectories) does NOT have: per-directory try/catch so
        /// unauthorized subdirectories (System Volume Information, $Recycle.Bin, etc.) get
        /// skipped but siblings get scanned, and reparse points with a link target are not
        /// followed, which avoids symlink loops. Cloud placeholders are not filtered here;
        /// the caller can check IsCloudPlaceholder(file) for each returned path.
        /// </summary>
        public static IEnumerable<string> EnumerateFilesSafe(string root)
        {
            bool exists;
            // A null, empty or unreachable root yields an empty sequence instead of throwing.
            try { exists = !string.IsNullOrEmpty(root) && Directory.Exists(root); }
            catch { yield break; }
            if (!exists) yield break;

            // IgnoreInaccessible drops entries that cannot be read; the try/catch blocks below
            // cover whole directories that fail.
            var opts = new EnumerationOptions
            {
                IgnoreInaccessible = true,
                AttributesToSkip = FileAttributes.None  // reparse points are skipped per directory below
            };

            // An explicit stack replaces recursion, so deep trees cannot exhaust the call stack;
            // the visit order is depth-first but otherwise unspecified.
            var pending = new Stack<string>();
            pending.Push(root);

            while (pending.Count > 0)
            {
                var dir = pending.Pop();

                string[] files;
                // Files in an unreadable directory are skipped, but its subdirectories are still
                // attempted.
                try { files = Directory.GetFiles(dir, "*", opts); }
                catch { files = System.Array.Empty<string>(); }

                // Files are yielded lazily, so a caller that stops early avoids scanning the rest
                // of the tree.
                foreach (var f in files) yield return f;

                string[] subs;
                try { subs = Directory.GetDirectories(dir, "*", opts); }
                catch { continue; }

                foreach (var sub in subs)
                {
                    try
                    {
                        var info = new DirectoryInfo(sub);
                        // A reparse point without a link target, such as a cloud-synced folder, is
                        // still descended into.
                        if ((info.Attributes & FileAttributes.ReparsePoint) != 0
                            && info.LinkTarget != null) continue; // symlink / mount point
                        pending.Push(sub);
                    }
                    catch { }
                }
            }
        }
    }
}
