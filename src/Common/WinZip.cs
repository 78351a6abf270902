using System.IO;
using System.IO.Compression;

namespace SC.Common
{
    /// <summary>
    /// Zip archives (System.IO.Compression).
    /// </summary>
    public static class WinZip
    {
        /// <summary>
        /// Extracts a zip file into a folder, overwriting files already there.
        /// </summary>
        public static void Decompress(string zipFilePath, string targetDirectory)
        {
            using (ZipArchive archive = ZipFile.OpenRead(zipFilePath))
            {
                Extract(archive, targetDirectory);
            }
        }

        /// <summary>
        /// Extracts zip content into a folder, overwriting files already there.
        /// </summary>
        public static void Decompress(byte[] zipContent, string targetDirectory)
        {
            using (var archive = new ZipArchive(new MemoryStream(zipContent), ZipArchiveMode.Read))
            {
                Extract(archive, targetDirectory);
            }
        }

        /// <summary>
        /// Zip of the given files, each stored by its file name at the top of the archive.
        /// </summary>
        public static byte[] CompressFiles(string[] filePaths)
        {
            using (var stream = new MemoryStream())
            {
                using (var archive = new ZipArchive(stream, ZipArchiveMode.Create, true))
                {
                    foreach (string filePath in filePaths)
                    {
                        archive.CreateEntryFromFile(filePath, Path.GetFileName(filePath));
                    }
                }
                return stream.ToArray();
            }
        }

        private static void Extract(ZipArchive archive, string targetDirectory)
        {
            Directory.CreateDirectory(targetDirectory);
            foreach (ZipArchiveEntry entry in archive.Entries)
            {
                string path = Path.Combine(targetDirectory, entry.FullName);
                if (entry.Name.Length == 0)
                {
                    Directory.CreateDirectory(path);
                    continue;
                }
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                entry.ExtractToFile(path, true);
            }
        }
    }
}
