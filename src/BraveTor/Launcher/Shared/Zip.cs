/*
 * Extracts a zip archive into a folder beside the archive, overwriting any files already there.
 */
using System.IO;
using System.IO.Compression;

namespace BraveTor.Launcher.Shared
{
    public class Zip
    {
        string _zipPath;

        public Zip(string zipPath)
        {
            _zipPath = zipPath;
        }

        public void Make(string folder)
        {
            // An empty folder name extracts straight into the archive's own directory.
            string target = Path.Combine(Path.GetDirectoryName(_zipPath), folder);
            using (ZipArchive archive = ZipFile.OpenRead(_zipPath))
            {
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    string path = Path.Combine(target, entry.FullName);
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    // Entries with an empty Name are directory entries. Creating the directory
                    // above is all they need.
                    if (entry.Name != "")
                    {
                        entry.ExtractToFile(path, true);
                    }
                }
            }
        }
    }
}
