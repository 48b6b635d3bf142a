using System;
using System.Linq;
using System.IO;
using System.Globalization;

namespace SGSCore
{
    public static class MdSerializer
    {
        /// <summary>
        /// Number of a sheet's timestamped backups kept; the oldest are removed at the next save.
        /// </summary>
        static public int maxBackups = 5;
        const string stamp = "yyyy-M-dd HH-mm-ss";

        static public void SerializeToMdFile(string path, Storage storage )
        {
            string serialized = storage.ToString();
            File.WriteAllText( path, serialized );
        }

        static public Storage DeserlializeToStorage(string path)
        {
            Storage storage;
            if ( File.Exists(path) )
            {
                string serialized = File.ReadAllText(path);
                storage = new Storage(serialized);
                
            }
            else
            {
                storage = new Storage();
            }
            // Enables automatic recalculation before the first pass, so values are filled in even
            // for a new empty store.
            storage.SetAutoRecalcAll(true);
            storage.RecalculateWithDepth(3);
            return storage;
        }

        static public void IterativeSave(string path, Storage storage)
        {
            string fileNameOnly = Path.GetFileNameWithoutExtension(path);
            // A relative path has no directory part, so the directory comes from the full path.
            string pathOnly = Path.GetDirectoryName( Path.GetFullPath(path) );
            // Each save writes a new timestamped copy; the file at path itself is never written
            // here.
            string backupPath = Path.Combine(pathOnly, fileNameOnly + " " + DateTime.Now.ToString(stamp) + ".md");
            SerializeToMdFile(backupPath, storage);
            string[] otherFilesInDirectory = Directory.GetFiles(pathOnly);
            // Only this sheet's own backups, "<name> <yyyy-M-dd HH-mm-ss>.md", count, oldest first.
            string[] backups = otherFilesInDirectory.Where(x => x.EndsWith(".md") && BackupTime(x, fileNameOnly) != null).OrderBy(x => BackupTime(x, fileNameOnly)).ToArray();
            // The new backup is already written, so maxBackups files remain after the save.
            int remaining = backups.Length - maxBackups;
            if (remaining > 0)
            {
                for (int i = 0; i < remaining; i++)
                {
                    File.Delete(backups[i]);
                }
            }

        }

        static DateTime? BackupTime(string file, string fileNameOnly)
        {
            string name = Path.GetFileNameWithoutExtension(file);
            if (name.StartsWith(fileNameOnly + " ") && DateTime.TryParseExact(name.Substring(fileNameOnly.Length + 1), stamp, CultureInfo.InvariantCulture, DateTimeStyles.None, out var time))
                return time;
            return null;
        }
    }   
}
