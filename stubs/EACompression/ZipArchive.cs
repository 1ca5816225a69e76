// Stand-in for the EACompression ZIP library (outside code, not shipped here): the members that
// DaltaLix and sysaNor call, doing the work with System.IO.Compression. The licence key given to
// the constructor is taken and never checked. Encrypted archives are not supported.
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace EACompression
{
    public class ArchiveFile
    {
        public string FullName { get; internal set; }
    }

    public class ZipArchive
    {
        private string archivePath;

        public ZipArchive(string licenceKey)
        {
        }

        public ArchiveFile[] Files { get; private set; } = new ArchiveFile[0];

        // Reads the entries of an existing archive; a missing or damaged file throws.
        public void Load(string path)
        {
            using (var zip = ZipFile.OpenRead(path))
                Files = zip.Entries.Select(e => new ArchiveFile { FullName = e.FullName }).ToArray();
            archivePath = path;
        }

        // Writes an empty archive at path.
        public void Create(string path, bool overwrite)
        {
            using (var stream = new FileStream(path, overwrite ? FileMode.Create : FileMode.CreateNew))
            using (new System.IO.Compression.ZipArchive(stream, ZipArchiveMode.Create)) { }
            archivePath = path;
            Files = new ArchiveFile[0];
        }

        // Adds a file under folder inside the archive (the root when folder is empty).
        public void AddFile(string path, string folder, string password)
        {
            string name = Path.Combine(folder ?? "", Path.GetFileName(path)).Replace('\\', '/');
            using (var zip = ZipFile.Open(archivePath, ZipArchiveMode.Update))
                zip.CreateEntryFromFile(path, name);
            Load(archivePath);
        }

        // Extracts one entry into targetFolder, keeping its folders inside the archive when usePaths is set.
        public void ExtractTo(ArchiveFile file, string password, string targetFolder, bool overwrite, bool usePaths)
        {
            using (var zip = ZipFile.OpenRead(archivePath))
            {
                var entry = zip.GetEntry(file.FullName);
                string target = Path.Combine(targetFolder, usePaths ? file.FullName : Path.GetFileName(file.FullName));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                if (!file.FullName.EndsWith("/"))
                    entry.ExtractToFile(target, overwrite);
            }
        }
    }
}
