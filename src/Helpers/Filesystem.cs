using System;
using System.IO;
using torneTec.SetupGen.Helpers.Logging;

namespace torneTec.SetupGen.Helpers
{
    /// <summary>
    /// File system helpers: path composition, unique temporary directories and recursive removal.
    /// </summary>
    public static class Filesystem
    {
        #region Methods (static)
        /// <summary>
        /// Returns the path with a trailing directory separator. An empty path stays empty.
        /// </summary>
        /// <param name="path">Directory path</param>
        /// <returns>The path ending with a directory separator</returns>
        public static string EndWithPathSeperator(string path)
        {
            if (String.IsNullOrEmpty(path)
                || path.EndsWith(Path.DirectorySeparatorChar.ToString())
                || path.EndsWith(Path.AltDirectorySeparatorChar.ToString()))
            {
                return path;
            }

            return path + Path.DirectorySeparatorChar;
        }

        /// <summary>
        /// Creates a new, empty directory with a unique name.
        /// </summary>
        /// <param name="parent">Parent directory; the system temporary directory when null</param>
        /// <param name="prefix">Prefix of the directory name</param>
        /// <param name="suffix">Suffix of the directory name</param>
        /// <returns>The created directory</returns>
        public static DirectoryInfo CreateUniqueDirectory(DirectoryInfo parent, string prefix, string suffix)
        {
            string parentPath = (null == parent) ? Path.GetTempPath() : parent.FullName;

            while (true)
            {
                string candidate = Path.Combine(parentPath, prefix + Guid.NewGuid().ToString("N").Substring(0, 8) + suffix);
                if (!Directory.Exists(candidate) && !File.Exists(candidate))
                {
                    DirectoryInfo created = Directory.CreateDirectory(candidate);
                    Log.Logger.Trace("Created unique directory \"{0}\".", created.FullName);
                    return created;
                }
            }
        }

        /// <summary>
        /// Deletes a directory with all its files and subdirectories. Read-only files are deleted too.
        /// </summary>
        /// <param name="directory">Directory to delete</param>
        public static void DeleteDirectory(DirectoryInfo directory)
        {
            if (null == directory)
            {
                throw new ArgumentNullException("directory", "Parameter directory must not be null.");
            }

            directory.Refresh();
            if (!directory.Exists)
            {
                return;
            }

            foreach (FileInfo file in directory.GetFiles("*", SearchOption.AllDirectories))
            {
                file.IsReadOnly = false;
            }
            directory.Delete(true);
        }

        /// <summary>
        /// Deletes the files of a folder (not of its subfolders) that match the pattern, e.g. "*.xml".
        /// </summary>
        /// <param name="folder">Folder to search</param>
        /// <param name="pattern">Search pattern of the files to delete</param>
        public static void DeleteFilesByExtensionName(string folder, string pattern)
        {
            foreach (string file in Directory.GetFiles(folder, pattern, SearchOption.TopDirectoryOnly))
            {
                Log.Logger.Trace("Delete file \"{0}\".", file);
                File.SetAttributes(file, FileAttributes.Normal);
                File.Delete(file);
            }
        }
        #endregion
    }
}
