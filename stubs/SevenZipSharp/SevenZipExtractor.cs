// Stand-in for SevenZipSharp: only the members that SimCityLanguagePatch calls.
// 7-Zip's native 7z.dll can't be loaded here; the archive is decoded by SharpCompress.
using System;
using SharpCompress.Archives;
using SharpCompress.Archives.SevenZip;
using SharpCompress.Common;

namespace SevenZip
{
    public abstract class SevenZipBase
    {
        protected static string LibraryPath;

        /// <summary>
        /// Stores the path but never uses it, whereas SevenZipSharp loads its native library from
        /// it.
        /// </summary>
        public static void SetLibraryPath(string libraryPath)
        {
            LibraryPath = libraryPath;
        }
    }

    public sealed class SevenZipExtractor : SevenZipBase, IDisposable
    {
        private readonly SevenZipArchive archive;

        public SevenZipExtractor(string archiveFullName)
        {
            archive = SevenZipArchive.Open(archiveFullName);
        }

        public void ExtractArchive(string directory)
        {
            archive.WriteToDirectory(directory, new ExtractionOptions { ExtractFullPath = true, Overwrite = true });
        }

        public void Dispose()
        {
            archive.Dispose();
        }
    }
}
