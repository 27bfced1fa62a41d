namespace BackupLib {
    using System;
    using System.IO;


    [Serializable]
    public class BackupEventArgs : EventArgs {
        public string Message;
        public string Details;
    }

    [Serializable]
    public class BackupFileEventArgs : BackupEventArgs {
        public bool Failed = false;
        public string Path;
        public double Progress;
    }

    [Serializable]
    public class BackupFinishedEventArgs : BackupEventArgs {
        public Int32 Failed;
        public Int32 Successful;
        public Int32 Ignored;
    }



    /// <summary>
    /// Utility class for relative paths.
    /// </summary>
    public class PathUtil {
        /// <summary>
        /// Returns a relative path from one path to another.
        /// </summary>
        /// <param name="fromDirectory">The base directory.</param>
        /// <param name="toPath">The path to make relative.</param>
        /// <returns>The relative path, or the toPath if the paths don't share the same root.</returns>
        public static string RelativePathTo(string fromDirectory, string toPath) {
            // Both arguments are required; empty strings are allowed.
            if (fromDirectory == null)
                throw new ArgumentNullException("fromDirectory");

            if (toPath == null)
                throw new ArgumentNullException("toPath");

            bool isRooted = Path.IsPathRooted(fromDirectory) && Path.IsPathRooted(toPath);

            if (isRooted) {
                // Roots are compared case-insensitively; paths on different volumes cannot be made
                // relative, so the full path is returned.
                bool isDifferentRoot = string.Compare(GetPathRoot(fromDirectory), GetPathRoot(toPath), true) != 0;

                if (isDifferentRoot)
                    return toPath;
            }

            System.Collections.Specialized.StringCollection relativePath = new System.Collections.Specialized.StringCollection();
            string[] fromDirectories = fromDirectory.Split(Path.DirectorySeparatorChar);
            string[] toDirectories = toPath.Split(Path.DirectorySeparatorChar);

            int length = Math.Min(fromDirectories.Length, toDirectories.Length);

            int lastCommonRoot = -1;

            // find common root
            for (int x = 0; x < length; x++) {
                // Segment comparison is case-insensitive. Example: "C:\data" and
                // "C:\data\sub\f.txt" give "sub\f.txt".
                if (string.Compare(fromDirectories[x], toDirectories[x], true) != 0)
                    break;

                lastCommonRoot = x;
            }

            if (lastCommonRoot == -1)
                return toPath;

            // add relative folders in from path
            for (int x = lastCommonRoot + 1; x < fromDirectories.Length; x++)
                if (fromDirectories[x].Length > 0)
                    relativePath.Add("..");

            // add to folders to path
            for (int x = lastCommonRoot + 1; x < toDirectories.Length; x++)
                relativePath.Add(toDirectories[x]);

            // create relative path
            string[] relativeParts = new string[relativePath.Count];
            relativePath.CopyTo(relativeParts, 0);

            string newPath = string.Join(Path.DirectorySeparatorChar.ToString(), relativeParts);

            return newPath;
        }


        /// <summary>
        /// Takes the text up to the first volume separator, so "C:\x" gives "C:\"; a path without
        /// one, such as a share "\\server\share\x", has the framework's root.
        /// </summary>
        public static String GetPathRoot(String path) {
            int i = path.IndexOf(Path.VolumeSeparatorChar);
            if (i < 0)
                return Path.GetPathRoot(path);
            return path.Substring(0, i) + Path.VolumeSeparatorChar + Path.DirectorySeparatorChar;
        }

        /// <summary>
        /// Trailing separators are trimmed first, so "C:\a\b\" gives "C:\a\"; a path with no
        /// separator makes Substring throw.
        /// </summary>
        public static String GetParentDirectory(String path) {
            path = path.TrimEnd(Path.DirectorySeparatorChar);
            int index = path.LastIndexOf(Path.DirectorySeparatorChar);
            return path.Substring(0, index) + Path.DirectorySeparatorChar;
        }
    }
}
