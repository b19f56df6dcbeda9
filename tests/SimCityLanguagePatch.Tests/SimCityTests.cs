using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Microsoft.Win32;
using s3pi.Interfaces;
using s3pi.Package;
using s3pi.WrapperDealer;
using Xunit;

namespace SimCityLanguagePatch.Tests
{
    // On the stand-ins: a copy of stubs/SimCity as the install, stubs/update-server behind http_proxy (tests/run).
    public class SimCityTests
    {
        const string Installed = "SimCity/SimCityData/Locale/en-us/Data.package";
        /// <summary>
        /// Climbs five levels above the test binary's base directory. The package found there is
        /// both the source copied into work and the unpatched reference the tests compare against.
        /// </summary>
        static readonly string Stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs"));
        /// <summary>
        /// Each test instance gets its own GUID-named directory, so a package patched by one test
        /// never reaches another.
        /// </summary>
        readonly string work = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        readonly StringWriter output = new StringWriter();
        readonly TextWriter console;

        public SimCityTests()
        {
            // File.Copy does not create missing folders, so the whole chain down to en-us must
            // exist first.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(work, Installed)));
            File.Copy(Path.Combine(Stubs, Installed), Path.Combine(work, Installed));
            // Later relative paths resolve under work: the unpacked "<name>.dll" files and
            // Locale/cs-cz/Data.package.
            Directory.SetCurrentDirectory(work);
            RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Maxis\SimCity");
            key.SetValue("Locale", "en_US");
            // Ends with a slash. The registry test expects this exact string back from
            // install_dir.
            key.SetValue("Install Dir", work + "/SimCity/");
            // Any ReadLine gets null at once instead of waiting for a key.
            Console.SetIn(new StringReader(""));
            // Output locks this same synchronized wrapper, so a read never overlaps a write made
            // from another thread.
            Console.SetOut(console = TextWriter.Synchronized(output));
        }

        string WaitForOutput(string text)
        {
            // Gives up after 300 polls of 100 ms, about 30 seconds. It returns the output either
            // way, so the caller's Assert.Contains shows the whole text on failure.
            for (int i = 0; i < 300 && !Output().Contains(text); i++)
                Thread.Sleep(100);
            return Output();
        }

        string Output()
        {
            lock (console) return output.ToString();
        }

        static byte[] Bytes(IPackage package, IResourceIndexEntry entry)
        {
            return WrapperDealer.GetResource(0, package, entry).AsBytes;
        }

        [Fact]
        public void StartUnpacksLibrariesReadsRegistryAndNewestBuild()
        {
            Program.UnpackDlls();
            foreach (string dll in new[] { "SevenZipSharp", "7z", "s3pi.Interfaces", "s3pi.Package", "s3pi.WrapperDealer", "s3pi.Settings", "s3pi.TextResource" })
                Assert.True(new FileInfo(dll + ".dll").Length > 0, dll);
            // A request for a culture's resources assembly is expected to resolve to null.
            Assert.Null(Program.CurrentDomain_AssemblyResolve(null, new ResolveEventArgs("SimCityLanguagePatch.resources, Culture=de")));

            SimCity sc = new SimCity();
            Assert.Equal("211245678", sc.buildversion);
            // current_locale and install_dir are private, so they are read by reflection.
            Assert.Equal("en_US", typeof(SimCity).GetField("current_locale", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(sc));
            Assert.Equal(work + "/SimCity/", typeof(SimCity).GetField("install_dir", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(sc));
        }

        [Fact]
        public void DownloadLocaleReplacesTheJsonResourcesThatTheLocaleHas()
        {
            new SimCity().DownloadLocale("CSCZ");
            Assert.Contains("All resources patched, have fun !", WaitForOutput("All resources patched"));

            IPackage original = Package.OpenPackage(0, Path.Combine(Stubs, Installed));
            IPackage czech = Package.OpenPackage(0, Path.Combine(work, "Locale/cs-cz/Data.package"));
            IPackage patched = Package.OpenPackage(0, Path.Combine(work, Installed));
            var expected = original.FindAll(e => true).Select(e =>
            {
                // Only entries of type 0x0A98EAF0 whose instance also exists in the Czech package
                // take the Czech bytes. Every other entry keeps its original bytes. Assert.Equal
                // compares the two sequences element by element, so index order and count must
                // match too.
                IResourceIndexEntry cz = e.ResourceType == 0x0A98EAF0 ? czech.Find(x => x.Instance == e.Instance) : null;
                return cz != null ? Bytes(czech, cz) : Bytes(original, e);
            });
            Assert.Equal(expected, patched.FindAll(e => true).Select(e => Bytes(patched, e)));
        }

        [Fact]
        public void MissingRegistryKeyStopsTheStart()
        {
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Maxis\SimCity");
            // Any exception type passes; the check that matters is the error message printed
            // before it.
            Assert.ThrowsAny<Exception>(() => new SimCity());
            Assert.Contains("Error in getting registry information.", Output());
        }

        [Fact]
        public void LocaleMissingOnTheServerLeavesThePackage()
        {
            new SimCity().DownloadLocale("NONO");
            Assert.Contains("Download Failed, please try again", WaitForOutput("Download Failed"));
            // Byte-for-byte equality with the stub copy shows the package was not saved.
            Assert.Equal(File.ReadAllBytes(Path.Combine(Stubs, Installed)), File.ReadAllBytes(Path.Combine(work, Installed)));
        }
    }
}
