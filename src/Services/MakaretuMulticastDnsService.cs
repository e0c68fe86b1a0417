using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace BrinoRio.Services
{
    public static class MakaretuMulticastDnsService
    {
        /// <summary>
        /// Saves a diagnostic dump as &lt;targetFolder&gt;\&lt;archiveName&gt;.zip holding the text
        /// as &lt;archiveName&gt;.txt. The folder is created if needed and an older zip of the same
        /// name is replaced.
        /// </summary>
        public static void SaveProZip(string targetFolder, string text, string archiveName)
        {
            Directory.CreateDirectory(targetFolder);
            using var zip = new ZipArchive(File.Create(Path.Combine(targetFolder, archiveName + ".zip")), ZipArchiveMode.Create);
            using var writer = new StreamWriter(zip.CreateEntry(archiveName + ".txt").Open(), Encoding.UTF8);
            writer.Write(text);
        }
    }
}
