using System;
using System.Linq;
using System.IO;

namespace SGSCore
{
    public static class MdSerializer
    {
        /// <summary>
        /// Number of matching .md files tolerated before the oldest are removed at the next save.
        /// </summary>
        static public int maxBackups = 5;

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
            string filename = Path.GetFileName( path );
            string fileNameOnly = Path.GetFileNameWithoutExtension(path);
            string pathOnly = Path.GetDirectoryName( path );
            string[] otherFilesInDirectory = Directory.GetFiles(pathOnly);
            // Any .md file whose name starts with the base name counts, including the main file
            // and backups of other sheets sharing that prefix.
            string[] backups = otherFilesInDirectory.Where(x => x.EndsWith(".md")).Where(x => Path.GetFileNameWithoutExtension(x).StartsWith(fileNameOnly)).ToArray();
            // Deletes down to maxBackups before writing, so maxBackups + 1 files remain after the
            // save.
            int remaining = (backups.Length - maxBackups);
            if (remaining > 0)
            {
                for (int i = 0; i < remaining; i++)
                {
                    // Deletes in the order Directory.GetFiles returns, which is not guaranteed to
                    // be oldest first.
                    File.Delete(backups[i]);
                }
            }
            // Each save writes a new timestamped copy; the file at path itself is never written
            // here.
            string backupPath = Path.Combine(pathOnly, fileNameOnly + " " + DateTime.Now.ToString("yyyy-M-dd HH-mm-ss") + ".md");
            SerializeToMdFile(backupPath, storage);

        }
             
     
    }   
}
